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
    static int _frame;

    /// <summary>What the alerts panel shows, by label.</summary>
    public static readonly List<string> AlertsShown = new();

    /// <summary>The game starts: its definitions, then each folder of mod definitions; the main menu opens.</summary>
    public static void Boot(params string[] decFolders)
    {
        GameDecs.Register();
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
        foreach (var n in new Node[] { env, sun, moon }) GameRoot.MainNode.AddChild(n);
        _celestial = new LightingCelestial(world.ActiveMap, sun, moon, env);
        TimeDisplay.Create();
    }

    /// <summary>Back to the main menu.</summary>
    public static void CloseWorld()
    {
        World.Active = null;
        _celestial = null;
        foreach (var c in GameUI.Instance.GetChildren()) c.QueueFree();
        MainMenu.IsOpen = true;
    }

    public static void Frame()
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
        ((SceneTree)Godot.Engine.GetMainLoop()).Iterate(FrameSeconds);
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
