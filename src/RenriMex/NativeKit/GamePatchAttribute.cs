/*
 * Marks classes with the game members they patch, applies patches through the mod loader's copy of
 * Harmony by reflection, and checks whether that loader is running. When it is not, each mod that
 * calls Check adds its name to one list held in the AppDomain, and the first caller hooks a
 * per-frame handler that waits for the main menu and shows a single notice naming them all. Probe
 * and Armer are public fields, so the loader test and the arming step can be swapped out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace RenriMex.NativeKit;

/// <summary>Declares a game patch.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
sealed class GamePatchAttribute : Attribute
{
    /// <summary>The type to patch.</summary>
    public Type Type { get; }
    /// <summary>The member to patch.</summary>
    public string Member { get; }
    /// <summary>Parameter types of the overload to patch, when the name is ambiguous.</summary>
    public Type[] Args { get; }
    /// <summary>What kind of symbol Member names.</summary>
    public GamePatchKind Kind { get; }

    /// <summary>
    /// Leaves every property at its default, with no target type or member.
    /// </summary>
    public GamePatchAttribute() { }
    public GamePatchAttribute(Type type, string member) : this(type, member, null, GamePatchKind.Method) { }
    public GamePatchAttribute(Type type, string member, Type[] args) : this(type, member, args, GamePatchKind.Method) { }
    public GamePatchAttribute(Type type, string member, GamePatchKind kind) : this(type, member, null, kind) { }
    public GamePatchAttribute(Type type, string member, Type[] args, GamePatchKind kind)
    {
        Type = type;
        Member = member;
        Args = args;
        Kind = kind;
    }
}

/// <summary>The loader's own Harmony, resolved from the loaded AshHarmony assembly, so a
///  patch runs on the loader's copy of Harmony instead of Harmony shipped in the mod.</summary>
sealed class LoaderCopy
{
    readonly object harmony;
    readonly Type methodType;
    readonly MethodInfo patch;

    LoaderCopy(object harmony, Type methodType, MethodInfo patch)
    {
        this.harmony = harmony;
        this.methodType = methodType;
        this.patch = patch;
    }

    internal static LoaderCopy TryCreate(string id)
    {
        try
        {
            var ashHarmony = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "AshHarmony");
            var harmonyType = ashHarmony?.GetType("HarmonyLib.Harmony", false);
            var methodType = ashHarmony?.GetType("HarmonyLib.HarmonyMethod", false);
            // Returns null when the type found is the same one this assembly compiled against,
            // since then there is no separate loader copy to call into.
            if (harmonyType == null || methodType == null || harmonyType == typeof(HarmonyLib.Harmony))
                return null;
            // Takes the first Patch overload whose first parameter is a MethodBase and that has
            // room for at least four patch methods after it.
            var patch = harmonyType.GetMethods()
                .FirstOrDefault(m => m.Name == "Patch" && m.GetParameters().Length >= 5
                    && m.GetParameters()[0].ParameterType == typeof(MethodBase));
            if (patch == null)
                return null;
            return new LoaderCopy(Activator.CreateInstance(harmonyType, id), methodType, patch);
        }
        catch { return null; }
    }

    internal void Patch(MethodBase original, MethodInfo[] methods)
    {
        // Sized to the overload's full parameter count, so any parameters past the fifth stay
        // null.
        object[] args = new object[patch.GetParameters().Length];
        args[0] = original;
        // methods must have at least four entries; each non-null one is wrapped in the loader's
        // HarmonyMethod, in the order the found overload takes them.
        for (int i = 0; i < 4; i++)
            args[i + 1] = methods[i] == null ? null : Activator.CreateInstance(methodType, methods[i]);
        // Unwraps the reflection wrapper so callers see the exception Harmony itself threw.
        try { patch.Invoke(harmony, args); }
        catch (TargetInvocationException x) { throw x.InnerException ?? x; }
    }

    /// <summary>Whether a patch method's signature names a type from our own copy of Harmony.
    ///  Such a patch is bound to that copy, so it must run on it rather than the loader's.</summary>
    internal static bool TouchesOwnHarmony(MethodInfo m)
    {
        if (m == null)
            return false;
        var own = typeof(HarmonyLib.Harmony).Assembly;
        bool isOwn(Type t)
        {
            if (t == null)
                return false;
            // Arrays, by-ref and pointer types are judged by their element type, so a ref
            // parameter of a Harmony type still counts.
            if (t.HasElementType)
                return isOwn(t.GetElementType());
            // Checks generic arguments too: a return type of List<CodeInstruction> from this
            // assembly's Harmony gives true.
            if (t.IsGenericType && t.GetGenericArguments().Any(isOwn))
                return true;
            return t.Assembly == own;
        }
        return isOwn(m.ReturnType) || m.GetParameters().Any(p => isOwn(p.ParameterType));
    }
}

/// <summary>
///   Raised while resolving a [GamePatch] target.
/// </summary>
sealed class GamePatchException : Exception
{
    public GamePatchException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>Checks that the mod loader is running; if not, the mods that need it are named to the
///  player once, at the main menu.</summary>
public static class LoaderRequired
{
    /// <summary>
    /// The AppDomain data slot holding the shared list, so every copy of this class in the process
    /// sees the same names.
    /// </summary>
    const string Key = "renrimex.nativekit.loaderRequired";
    static Godot.SceneTree tree;
    static List<string> pending;
    static Action<string> logger;

    public static bool Check(string modName, Action<string> log)
    {
        bool running;
        try { running = Probe(); }
        catch { running = false; }
        if (running)
            return true;
        List<string> names;
        bool first;
        // typeof(AppDomain) is a lock object every copy of this class shares, so two mods can't
        // both create the list or both become the first.
        lock (typeof(AppDomain))
        {
            names = AppDomain.CurrentDomain.GetData(Key) as List<string>;
            first = names == null;
            if (first)
            {
                names = new List<string>();
                AppDomain.CurrentDomain.SetData(Key, names);
            }
            if (!names.Contains(modName))
                names.Add(modName);
        }
        log?.Invoke(modName + " needs the RenriMex Mod Loader, which is not running: not started this session.");
        // Only the caller that created the list hooks the frame handler; later callers just add
        // their names to it.
        if (first)
            Armer(names, log);
        return false;
    }

    public static (string, string) Notice(IReadOnlyList<string> names)
    {
        // Expects at least one name; with ["A", "B", "C"] this gives "A, B and C" and the plural
        // verb.
        string who = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        string verb = names.Count == 1 ? "needs" : "need";
        string they = names.Count == 1 ? "it is" : "they are";
        return ("RenriMex Mod Loader required",
            $"{who} {verb} the RenriMex Mod Loader, which is not running, so {they} off for this session.\n\n"
            + "Install it with the RenriMex Hub from renrimex.example. After a game update, open the Hub to re-apply it.");
    }

    static void Arm(List<string> names, Action<string> log)
    {
        try
        {
            pending = names;
            logger = log;
            tree = Godot.Engine.GetMainLoop() as Godot.SceneTree;
            if (tree == null)
            {
                log?.Invoke("no scene tree: the loader notice can't be shown.");
                return;
            }
            // The notice waits for a frame where the main menu is open, not for the moment Check
            // runs.
            tree.ProcessFrame += OnFrame;
        }
        catch (Exception x)
        {
            log?.Invoke("the loader notice could not be armed: " + x.Message);
        }
    }

    static void OnFrame()
    {
        if (!Ascent.UI.MainMenu.IsOpen)
            return;
        // Unhooks before showing anything, so the notice appears once even if showing it fails.
        tree.ProcessFrame -= OnFrame;
        List<string> names;
        // Copies under the shared lock because other mods may still be adding names.
        lock (typeof(AppDomain))
            names = pending.ToList();
        var (title, text) = Notice(names);
        try { Ascent.UI.DialogMaker.MakeTextBoxWithConfirm(title, text, () => { }); }
        catch (Exception x) { logger?.Invoke("the loader notice could not be shown: " + x.Message); }
        // Also writes the notice to the Godot console on one line, whether or not the dialog could
        // be shown.
        try { Godot.GD.Print("[RenriMex] " + title + ": " + text.Replace("\n", " ")); }
        catch { }
    }

    public static Func<bool> Probe = () =>
    {
        // A null assembly name counts as empty, so it can't match either name checked.
        var loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name ?? ""));
        return loaded.Contains("AshLoader") && loaded.Contains("AshHarmony");
    };

    public static Action<List<string>, Action<string>> Armer = Arm;
}
