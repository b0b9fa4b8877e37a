// Stand-in for Godot's object model: objects, nodes and the scene tree, the engine clock, and
// resources. The host drives frames through SceneTree.Iterate; the clock moves only with them,
// so a run repeats.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class GodotObject
{
    internal bool Freed;

    public void Free() => Freed = true;

    public static bool IsInstanceValid(GodotObject o) => o != null && !o.Freed;
}

public sealed class StringName
{
    readonly string _name;
    public StringName(string name) { _name = name; }
    public static implicit operator StringName(string s) => s == null ? null : new StringName(s);
    public static implicit operator string(StringName s) => s?._name;
    public override string ToString() => _name;
    public override bool Equals(object o) => o is StringName s && s._name == _name;
    public override int GetHashCode() => _name?.GetHashCode() ?? 0;
    public static bool operator ==(StringName a, string b) => (string)a == b;
    public static bool operator !=(StringName a, string b) => (string)a != b;
}

// A value in a Godot collection.
public readonly struct Variant
{
    public enum Type { Nil, Object }

    readonly object _value;
    public Variant(object value) { _value = value; }

    public Type VariantType => _value == null ? Type.Nil : Type.Object;
    public Vector3[] AsVector3Array() => _value as Vector3[] ?? System.Array.Empty<Vector3>();
    public int[] AsInt32Array() => _value as int[] ?? System.Array.Empty<int>();
    public object Obj => _value;

    public static implicit operator Variant(Vector3[] v) => new(v);
    public static implicit operator Variant(int[] v) => new(v);
    public static implicit operator Variant(Color[] v) => new(v);
    public static implicit operator Variant(GodotObject v) => new(v);
}

public class Node : GodotObject
{
    readonly List<Node> _children = new();
    Node _parent;

    public StringName Name { get; set; } = "";

    public static class MethodName
    {
        public static readonly StringName AddChild = "AddChild";
    }

    public void AddChild(Node child)
    {
        child._parent?._children.Remove(child);
        child._parent = this;
        _children.Add(child);
        if (string.IsNullOrEmpty(child.Name)) child.Name = child.GetType().Name;
    }

    public void RemoveChild(Node child)
    {
        if (_children.Remove(child)) child._parent = null;
    }

    public Node GetParent() => _parent;
    public int GetIndex() => _parent?._children.IndexOf(this) ?? -1;
    public IEnumerable<Node> GetChildren(bool includeInternal = false) => _children.ToList();

    public void MoveChild(Node child, int to)
    {
        if (!_children.Remove(child)) return;
        _children.Insert(Math.Max(0, Math.Min(to, _children.Count)), child);
    }

    public void Reparent(Node newParent, bool keepGlobalTransform = true) => newParent.AddChild(this);

    public Node GetNodeOrNull(string path)
    {
        Node n = this;
        foreach (var part in path.Split('/'))
        {
            n = n?._children.FirstOrDefault(c => c.Name == part && IsInstanceValid(c));
            if (n == null) return null;
        }
        return n;
    }

    public T GetNodeOrNull<T>(string path) where T : class => GetNodeOrNull(path) as T;

    // Inside the tree: hanging under the scene tree's root.
    public bool IsInsideTree()
    {
        var n = this;
        while (n._parent != null) n = n._parent;
        return ReferenceEquals(n, SceneTree.Current.Root);
    }

    // Freed at the end of the frame, with everything under it.
    public void QueueFree() => SceneTree.Current.Queue(() => FreeTree(this));

    static void FreeTree(Node n)
    {
        n._parent?._children.Remove(n);
        n._parent = null;
        foreach (var c in n._children.ToList()) FreeTree(c);
        n.Free();
    }

    // Called at the end of the frame, by name.
    public void CallDeferred(StringName method, params Variant[] args) =>
        SceneTree.Current.Queue(() => GetType().GetMethod(method, args.Select(a => a.Obj.GetType()).ToArray())
            ?.Invoke(this, args.Select(a => a.Obj).ToArray()));
}

public class Node3D : Node
{
    public Vector3 Position { get; set; }
    public Vector3 Rotation { get; set; }
    public Vector3 Scale { get; set; } = new(1, 1, 1);
    public bool Visible { get; set; } = true;

    // Positions add up the parents' offsets; the stand-in keeps no rotation in the transform.
    public Vector3 GlobalPosition
    {
        get => GetParent() is Node3D p ? p.GlobalPosition + Position : Position;
        set => Position = GetParent() is Node3D p ? value - p.GlobalPosition : value;
    }

    public void RotateY(float angle) => Rotation = new Vector3(Rotation.X, Rotation.Y + angle, Rotation.Z);

    public void LookAt(Vector3 target, Vector3 up)
    {
        var d = target - GlobalPosition;
        Rotation = new Vector3(Rotation.X, MathF.Atan2(-d.X, -d.Z), Rotation.Z);
    }
}

public class MainLoop : GodotObject { }

public sealed class SceneTree : MainLoop
{
    internal static readonly SceneTree Current = new();
    readonly List<Action> _deferred = new();

    public Node Root { get; } = new Node { Name = "root" };

    public event Action ProcessFrame;

    internal ulong Frames, Msec;
    internal double Fps;

    internal void Queue(Action a) => _deferred.Add(a);

    /// <summary>
    /// One frame of delta seconds: the clock moves on, ProcessFrame is raised, the nodes process,
    /// then the deferred calls and frees run.
    /// </summary>
    public void Iterate(double delta, Action process = null)
    {
        Frames++;
        Msec += (ulong)Math.Round(delta * 1000);
        Fps = delta > 0 ? 1 / delta : 0;
        ProcessFrame?.Invoke();
        process?.Invoke();
        while (_deferred.Count > 0)
        {
            var now = _deferred.ToList();
            _deferred.Clear();
            foreach (var a in now) a();
        }
    }
}

public static class Engine
{
    public static MainLoop GetMainLoop() => SceneTree.Current;
    public static ulong GetProcessFrames() => SceneTree.Current.Frames;
    public static double GetFramesPerSecond() => SceneTree.Current.Fps;
}

public static class Time
{
    public static ulong GetTicksMsec() => SceneTree.Current.Msec;
}

public static class GD
{
    public static void Print(string what) => Console.WriteLine(what);
}

public class Resource : GodotObject
{
    public string ResourcePath { get; set; } = "";
}

public class PackedScene : Resource
{
    // What the scene holds when instanced.
    public Node Content { get; set; }
}

/// <summary>
/// Loads resources by path. A res:// path is first looked up among the resources the host has
/// registered, then as a file under the folder registered for its first part: a PNG loads as a
/// texture, a GLB as a packed scene holding one mesh instance.
/// </summary>
public static class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace }

    static readonly Dictionary<string, Resource> Known = new();
    static readonly Dictionary<string, string> Folders = new();

    public static void Register(string path, Resource r) { r.ResourcePath = path; Known[path] = r; }

    // res://<name>/ maps to this folder.
    public static void MapFolder(string name, string folder) => Folders[name] = folder;

    static string FileOf(string path)
    {
        if (path == null || !path.StartsWith("res://")) return null;
        var rest = path.Substring(6);
        int slash = rest.IndexOf('/');
        if (slash < 0 || !Folders.TryGetValue(rest.Substring(0, slash), out var dir)) return null;
        var file = System.IO.Path.Combine(dir, rest.Substring(slash + 1));
        return System.IO.File.Exists(file) ? file : null;
    }

    public static bool Exists(string path, string typeHint = "") => Known.ContainsKey(path) || FileOf(path) != null;

    public static Resource Load(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse)
    {
        if (Known.TryGetValue(path, out var r)) return r;
        var file = FileOf(path);
        if (file == null) return null;
        if (file.EndsWith(".png")) r = new Texture2D();
        else if (file.EndsWith(".glb")) r = new PackedScene { Content = new MeshInstance3D { Mesh = new ArrayMesh() } };
        else return null;
        if (cacheMode != CacheMode.Ignore) Register(path, r);
        r.ResourcePath = path;
        return r;
    }

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
        Load(path, typeHint, cacheMode) as T;
}
