// Stand-in for the game's own definitions: factions, stats, needs, the human body, damage,
// work, items, buildings, plants, orders, animations and the behaviour tree.
using System.Collections.Generic;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace Ascent;

public static class GameDecs
{
    static T Add<T>(T d) where T : Dec.Dec
    {
        Database.Add(d);
        return d;
    }

    public static void Register()
    {
        Add(new FactionDec { DecName = "Player" });
        Add(new StatDec { DecName = "MoveSpeed", BaseValue = 2f });
        Add(new StatDec { DecName = "PainSensitivity", BaseValue = 1f });
        Add(new NeedDec { DecName = "Sleep" });
        Add(new DamageTypeDec { DecName = "Blunt", InjuryLabel = "bruise", PainPerSeverity = 0.0125f });
        var parts = new Dictionary<string, BodyPartData>();
        foreach (var (key, label, hp) in new[]
        {
            ("Torso", "torso", 40f), ("Head", "head", 25f), ("LeftArm", "left arm", 20f), ("RightArm", "right arm", 20f),
            ("LeftHand", "left hand", 10f), ("RightHand", "right hand", 10f), ("LeftLeg", "left leg", 25f),
            ("RightLeg", "right leg", 25f), ("LeftFoot", "left foot", 10f), ("RightFoot", "right foot", 10f),
        })
            parts[key] = new BodyPartData { Label = label, MaxHealth = hp };
        Add(new BodyDec { DecName = "Human", AllParts = parts });
        foreach (var w in new[] { "Hauling", "Construction", "Growing", "Felling", "Cooking" }) Add(new WorkCategoryDec { DecName = w });
        foreach (var (task, work, worker) in new (string, string, TaskWorker)[]
        {
            ("Harvest", "Growing", new TaskWorker_Harvest()), ("Chop", "Felling", new TaskWorker_Chop()),
            ("Cook", "Cooking", new TaskWorker_Craft()),
        })
            Add(new TaskDec { DecName = task, Category = Database<WorkCategoryDec>.Get(work), TaskWorker = worker });
        Add(new ItemDec { DecName = "Wood" });
        Add(new ApparelDec { DecName = "WorkClothes" });
        Add(new EntityDec { DecName = "Campfire", HitPoints = 60 });
        Add(new EntityDec { DecName = "Bed", HitPoints = 60 });
        Add(new EntityDec { DecName = "CookingStation", HitPoints = 80 });
        Add(new EntityDec { DecName = "Smokehouse", HitPoints = 80 });
        Add(new EntityDec { DecName = "SleepingSpot" });
        Add(new EntityDec { DecName = "Wall", EntityType = typeof(Wall), Bounds = new Vector3I(1, 2, 1), HitPoints = 200 });
        Add(new EntityDec
        {
            DecName = "SolarPanel", EntityType = typeof(SolarPowerGenerator), Bounds = new Vector3I(2, 1, 1), HitPoints = 80,
            Renderer = new MeshRendererProps { MeshPath = "res://Models/Buildings/SolarPanel" },
        });
        Add(new BuildSiteDec_Floor { DecName = "RoofFloor", EntityType = typeof(BuildSite_Floor) });
        Add(new PlantDec { DecName = "Potato", EntityType = typeof(Plant), IsCrop = true, GrowthPerDay = 0.12f, BearsFruit = true });
        Add(new PlantDec { DecName = "Cotton", EntityType = typeof(Plant), IsCrop = true, GrowthPerDay = 0.1f });
        Add(new PlantDec { DecName = "BerryBush", EntityType = typeof(Plant), IsCrop = true, GrowthPerDay = 0.08f, BearsFruit = true });
        Add(new PlantDec { DecName = "Grass", EntityType = typeof(Plant), GrowthPerDay = 0.2f });
        Add(new PlantDec { DecName = "Oak", EntityType = typeof(Plant), Bounds = new Vector3I(1, 3, 1), GrowthPerDay = 0.02f, HitPoints = 100 });
        Add(new OrderDec { DecName = "Chop" });
        Add(new ActionAnimType { DecName = "InteractStanding" });
        Add(new BiomeDec { DecName = "TemperateForest" });
        Add(new BehaviorTreeDec { DecName = "Human" });
    }

    // The game's own materials that mods may reach for by path.
    public static void RegisterResources()
    {
        const string Sway = "shader_type spatial;\nglobal uniform float game_time;\nuniform float sway_strength_x;\nuniform float sway_strength_z;\n" +
            "void vertex() {\n    VERTEX.x += sin(game_time) * (COLOR.r * sway_strength_x);\n    VERTEX.z += cos(game_time) * (COLOR.r * sway_strength_z);\n}\n" +
            "void fragment() {\n    ALBEDO = vec3(0.3, 0.5, 0.2);\n}\n";
        const string Leaf = "shader_type spatial;\nvoid fragment() {\n    ALBEDO = vec3(0.25, 0.45, 0.2);\n}\n";
        ResourceLoader.Register("res://Textures/Plants/GrassMat.tres", new ShaderMaterial { Shader = new Shader { Code = Sway } });
        var leaf = new Shader { Code = Leaf };
        foreach (var m in new[] { "BroadleafShrubMat", "AridShrubLeafMat", "FernLeafMat", "BerryBushMat", "PricklyPearMat", "PotatoMat", "CottonMat", "CactusMat" })
            ResourceLoader.Register($"res://Textures/Plants/{m}.tres", new ShaderMaterial { Shader = leaf });
        ResourceLoader.Register("res://Textures/Terrain/TerrainMaterial.tres", new StandardMaterial3D());
    }
}
