// Stand-in for the game's main loop: the main menu until a world loads, then frames that move
// the game clock on, run each system the game runs (power, lighting, colonists' tasks, moods,
// plants, rendering, the HUD) and raise the engine's frame.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace Ascent;

public static class Game
{
    // Each frame is this much engine time and this much game time.
    public const double FrameSeconds = 0.05;
    public const double GameSecondsPerFrame = 30;

    /// <summary>The game tick that mods hook, run once a frame.</summary>
    public static event Action OnTick;

    static LightingCelestial _celestial;
    static Node[] _lights = Array.Empty<Node>();
    static int _frame;
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Agent, Body> Bodies = new();

    // An agent's animation tree and rig, and what they showed last frame.
    sealed class Body
    {
        public readonly AgentAnimationTree Tree = new();
        public readonly RigNode Rig = new();
        public AttachmentData Attached;
    }

    /// <summary>The clip an agent plays and what shows in its hands, as of the last frame.</summary>
    public static (ActionAnimType Clip, DisplayToolDec Tool, Item Hauled) Shown(Agent a) =>
        Bodies.TryGetValue(a, out var b) ? (b.Tree.State.ActionType, b.Attached.Tool, b.Attached.HauledItem) : default;

    /// <summary>What the alerts panel shows, by label.</summary>
    public static readonly List<string> AlertsShown = new();

    /// <summary>The game starts: its definitions, then each folder of mod definitions; the main menu opens.</summary>
    public static void Boot(params string[] decFolders)
    {
        GameDecs.Register();
        GameDecs.RegisterResources();
        foreach (var f in decFolders) Dec.DecXml.LoadFolder(f);
        foreach (var t in Dec.Database<TaskDec>.List)
        {
            if (t.TaskWorker != null) t.TaskWorker.TaskDec = t;
            if (t.Category != null && !t.Category.Tasks.Contains(t)) t.Category.Tasks.Add(t);
        }
        foreach (var m in Dec.Database<MoodConditionDec>.List)
            if (m.Worker != null) m.Worker.Dec = m;
        var root = ((SceneTree)Godot.Engine.GetMainLoop()).Root;
        GameRoot.MainNode = new Node3D { Name = "Main" };
        root.AddChild(GameRoot.MainNode);
        GameUI.Instance = new GameUI { Name = "GameUI" };
        root.AddChild(GameUI.Instance);
        CameraManager.Target = new CameraTarget { Name = "CameraTarget" };
        GameRoot.MainNode.AddChild(CameraManager.Target);
        CameraManager.Main = new Camera3D { Name = "Camera", Position = new Vector3(0, 30, 20) };
        CameraManager.Target.AddChild(CameraManager.Main);
        MainMenu.IsOpen = true;
    }

    /// <summary>A world loads: its active map is lit and the HUD is built.</summary>
    public static void StartWorld(World world)
    {
        World.Active = world;
        MainMenu.IsOpen = false;
        var env = new WorldEnvironment { Name = "Environment", Environment = new Godot.Environment() };
        var sun = new DirectionalLight3D { Name = "Sun" };
        var moon = new DirectionalLight3D { Name = "Moon" };
        _lights = new Node[] { env, sun, moon };
        foreach (var n in _lights) GameRoot.MainNode.AddChild(n);
        _celestial = new LightingCelestial(world.ActiveMap, sun, moon, env);
        TimeDisplay.Create();
    }

    /// <summary>Back to the main menu.</summary>
    public static void CloseWorld()
    {
        foreach (var e in World.Active?.ActiveMap?.GetSpawnedEntities<Entity>() ?? Enumerable.Empty<Entity>()) e.Renderer?.Free();
        World.Active = null;
        _celestial = null;
        foreach (var c in GameUI.Instance.GetChildren().Concat(_lights)) c.QueueFree();
        MainMenu.IsOpen = true;
    }

    // One frame: the engine raises it, then the game processes.
    public static void Frame() => ((SceneTree)Godot.Engine.GetMainLoop()).Iterate(FrameSeconds, Process);

    static void Process()
    {
        _frame++;
        var world = World.Active;
        var map = world?.ActiveMap;
        if (map != null)
        {
            world.Time.CurrentTime += TimeSpan.FromSeconds(GameSecondsPerFrame);
            map.ElectricGrid.Update();
            _celestial?.Update();
            foreach (var h in map.GetSpawnedEntities<Human>()) Act(h);
            if (_frame % 20 == 0)
                foreach (var h in map.GetSpawnedEntities<Human>().Where(h => !h.Health.IsDead)) h.Mood.Update();
            foreach (var p in map.GetSpawnedEntities<Plant>()) Grow(p);
            // A new entity's node is built once, when it first shows.
            foreach (var e in map.GetSpawnedEntities<Entity>())
                if (e.Renderer is { HasNode: false } r) r.GetRenderNode();
        }
        OnTick?.Invoke();
        if (GameUI.Instance != null) WidgetMaker.Refresh(GameUI.Instance);
        AlertsShown.Clear();
        if (map != null)
            foreach (var a in Dec.Database<AlertDec>.List)
                if (a.Worker != null && a.Worker.ShouldDisplay()) AlertsShown.Add(a.Label);
    }

    // A colonist's frame: a task from the behaviour tree when it has none, then a step of it.
    static void Act(Human h)
    {
        if (h.Health == null || h.Health.IsDead || h.Health.IsDowned) { h.ActiveTask = null; return; }
        h.Needs.AddValue(NeedDecOf.Sleep, -(float)(GameSecondsPerFrame / 86400 * 0.5));
        if (h.ActiveTask == null || h.ActiveTask.IsDone)
        {
            h.ActiveTask = null;
            if (Dec.Database<BehaviorTreeDec>.Get("Human") is { } tree && tree.TryGetTaskFor(h, out var task)) h.ActiveTask = task;
        }
        h.ActiveTask?.Step(FrameSeconds);
        // The body follows: the clip of the toil under way, and what shows on the rig.
        if (!Bodies.TryGetValue(h, out var body))
        {
            Bodies.Add(h, body = new Body());
            body.Tree.Initialize(h);
            body.Rig.TrackedAgent = h;
        }
        var toil = h.ActiveTask?.CurrentToil;
        var state = new AnimStateData { IsDowned = h.Health.IsDowned, IsDead = h.Health.IsDead, ActionType = toil?.AnimType, ActionTime = toil?.Progress ?? 0 };
        body.Tree.UpdateParams(ref state);
        body.Attached = body.Rig.GetCurrentAttachments();
    }

    // Plants grow by the game's small steps, and fruit from half grown.
    static void Grow(Plant p)
    {
        if (p.PlantDec == null) return;
        float step = (float)(p.PlantDec.GrowthPerDay * GameSecondsPerFrame / 86400);
        if (p.Growth < 1f) p.Growth += step;
        if (p.Growth >= 0.5f && p.TryGetComponent<FruitCarrierComp>(out var f) && f.FruitGrowth < 1f) f.FruitGrowth += step;
    }
}
