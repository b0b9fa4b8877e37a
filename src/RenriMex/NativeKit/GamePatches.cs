using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.NativeKit;

/// <summary>What kind of symbol a [GamePatch] Member names.</summary>
public enum GamePatchKind { Method, Getter, Setter, Constructor }

/// <summary>Applies every [GamePatch] class of an assembly, nested ones too.</summary>
public static class GamePatches
{
    // The patch methods a class may hold, in the order Harmony's Patch takes them.
    static readonly string[] Roles = { "Prefix", "Postfix", "Transpiler", "Finalizer" };

    /// <summary>
    /// Patches through the loader's copy of Harmony when it is loaded, unless a patch method names
    /// a type of our own copy; else through the Harmony handed in. Returns how many patches took.
    /// A patch that fails is left out; HarmonyGuard names it.
    /// </summary>
    public static int Apply(Harmony harmony, Assembly assembly)
    {
        var copy = LoaderCopy.TryCreate(harmony.Id);
        int n = 0;
        foreach (var (type, patch) in All(assembly))
        {
            try
            {
                var original = Target(patch);
                var methods = Methods(type);
                if (copy != null && !methods.Any(LoaderCopy.TouchesOwnHarmony))
                    copy.Patch(original, methods);
                else
                    harmony.Patch(original, Wrap(methods[0]), Wrap(methods[1]), Wrap(methods[2]), Wrap(methods[3]));
                n++;
            }
            catch (Exception) { }
        }
        return n;
    }

    // GetTypes lists nested types too.
    internal static IEnumerable<(Type Type, GamePatchAttribute Patch)> All(Assembly assembly) =>
        assembly.GetTypes().SelectMany(t => t.GetCustomAttributes<GamePatchAttribute>(false).Select(p => (t, p)));

    internal static MethodBase Target(GamePatchAttribute p)
    {
        try
        {
            MethodBase m = p.Kind switch
            {
                GamePatchKind.Getter => AccessTools.PropertyGetter(p.Type, p.Member),
                GamePatchKind.Setter => AccessTools.PropertySetter(p.Type, p.Member),
                GamePatchKind.Constructor => AccessTools.Constructor(p.Type, p.Args),
                _ => AccessTools.Method(p.Type, p.Member, p.Args),
            };
            return m ?? throw new MissingMemberException(p.Type?.FullName, p.Member ?? ".ctor");
        }
        catch (Exception e)
        {
            throw new GamePatchException($"{p.Type?.Name}.{p.Member ?? "ctor"} ({p.Kind}) cannot be patched", e);
        }
    }

    // One slot per role; a role the class lacks is null.
    internal static MethodInfo[] Methods(Type t) =>
        Roles.Select(r => t.GetMethod(r, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)).ToArray();

    static HarmonyMethod Wrap(MethodInfo m) => m == null ? null : new HarmonyMethod(m);
}

/// <summary>Checks after the start that every [GamePatch] is in place.</summary>
public static class HarmonyGuard
{
    /// <summary>Logs each patch that is not in place and returns how many there are.</summary>
    public static int Check(Assembly assembly, Action<string> log)
    {
        int missing = 0;
        foreach (var (type, patch) in GamePatches.All(assembly))
        {
            string why;
            try
            {
                var info = Harmony.GetPatchInfo(GamePatches.Target(patch));
                var applied = info == null ? new HashSet<MethodInfo>()
                    : new HashSet<MethodInfo>(info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers)
                        .Concat(info.Finalizers).Select(p => p.PatchMethod));
                var absent = GamePatches.Methods(type).Where(m => m != null && !applied.Contains(m)).ToList();
                if (absent.Count == 0) continue;
                why = "not applied: " + string.Join(", ", absent.Select(m => m.Name));
            }
            catch (Exception e) { why = e.Message; }
            missing++;
            log?.Invoke($"patch {type.Name} on {patch.Type?.Name}.{patch.Member ?? "ctor"} is not in place ({why})");
        }
        return missing;
    }
}
