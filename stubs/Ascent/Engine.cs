// Stand-in for the game's engine layer (Ascent.Engine): the main node, rendering of entities,
// animation and small utilities.
using System;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Godot;

namespace Ascent.Engine;

public static class GameRoot
{
    public static Node3D MainNode { get; set; }
}

public static class StringExtensions
{
    public static string CapitalizeFirst(this string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
}

public static class MathUtility
{
    // The yaw that faces from one point to another, as the game's models face -Z.
    public static float CalculateFacingTo(Vector3 from, Vector3 to) => MathF.Atan2(-(to.X - from.X), -(to.Z - from.Z));
}

public static class SceneUtility
{
    // The mesh of the first mesh instance a scene holds.
    public static Mesh GetMeshInstanceFrom(PackedScene scene) => (scene?.Content as MeshInstance3D)?.Mesh;
}

public class RendererProps { }

public class MeshRendererProps : RendererProps
{
    public string MeshPath { get; set; }
}

public class MeshRenderer
{
    public readonly Entity Owner;
    MeshInstance3D RenderNode;

    public MeshRenderer(Entity owner) { Owner = owner; }

    public bool HasNode => RenderNode != null && GodotObject.IsInstanceValid(RenderNode);

    // The node goes with the world; it is built again when the entity next shows.
    public void Free()
    {
        if (HasNode) RenderNode.QueueFree();
        RenderNode = null;
    }

    /// <summary>The entity's mesh node under the main node, made on first ask.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public MeshInstance3D GetRenderNode()
    {
        if (RenderNode != null && GodotObject.IsInstanceValid(RenderNode)) return RenderNode;
        RenderNode = new MeshInstance3D { Name = Owner.Dec?.DecName ?? "Entity", Mesh = Box(Owner.Dec?.Bounds ?? new Vector3I(1, 1, 1)), MaterialOverride = new StandardMaterial3D() };
        GameRoot.MainNode?.AddChild(RenderNode);
        RenderNode.GlobalPosition = Owner.PositionWorld;
        return RenderNode;
    }

    // The model: a box the size of the entity's bounds, half a tile high per level.
    static ArrayMesh Box(Vector3I b)
    {
        float x = b.X, y = b.Y * 0.5f, z = b.Z;
        var v = new[]
        {
            new Vector3(0, 0, 0), new Vector3(x, 0, 0), new Vector3(x, 0, z), new Vector3(0, 0, z),
            new Vector3(0, y, 0), new Vector3(x, y, 0), new Vector3(x, y, z), new Vector3(0, y, z),
        };
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)ArrayMesh.ArrayType.Max);
        arrays[(int)ArrayMesh.ArrayType.Vertex] = v;
        arrays[(int)ArrayMesh.ArrayType.Index] = new[]
        {
            4, 6, 5, 4, 7, 6, 0, 1, 2, 0, 2, 3, 0, 4, 5, 0, 5, 1, 1, 5, 6, 1, 6, 2, 2, 6, 7, 2, 7, 3, 3, 7, 4, 3, 4, 0,
        };
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }
}

public class ActionAnimType : Dec.Dec { }

public static class ActionAnimTypeOf
{
    public static ActionAnimType InteractStanding => Dec.Database<ActionAnimType>.Get("InteractStanding");
}

public class DisplayToolDec : Dec.Dec { }

public struct AnimStateData
{
    public bool IsDowned, IsDead;
    public ActionAnimType ActionType;
    public float ActionTime;
}

public class AgentAnimationTree
{
    public Agent Agent { get; private set; }
    public AnimStateData State;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(Agent agent) => Agent = agent;

    /// <summary>Each frame: what the agent is doing, for the clip that plays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateParams(ref AnimStateData state) => State = state;
}

public struct AttachmentData
{
    public Item HauledItem;
    public DisplayToolDec Tool;
}

public class RigNode
{
    public Agent TrackedAgent { get; set; }

    /// <summary>What shows on the agent: the first item it carries and the tool in its hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AttachmentData GetCurrentAttachments()
    {
        var h = TrackedAgent as Human;
        return new AttachmentData
        {
            HauledItem = h == null ? null : System.Linq.Enumerable.FirstOrDefault(h.Inventory.StoredItems),
            Tool = TrackedAgent?.ActiveTask?.CurrentToil?.HeldTool,
        };
    }
}

public class GeneralSettings
{
    public bool EnableTutorial { get; set; } = true;
}

public class Settings
{
    public static Settings Active { get; } = new();
    public GeneralSettings GeneralSettings { get; } = new();
}
