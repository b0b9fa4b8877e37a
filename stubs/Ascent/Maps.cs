// Stand-in for the game's maps (Ascent.Maps): tiles, rooms, zones, entities on a map, fog of war,
// pathing, lighting and the camera.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Godot;

namespace Ascent.Maps;

public static class MapSpace
{
    // A tile is one unit; a tile's world point is its centre on the floor.
    public static Vector3 ToWorldSpace(this Vector3I t) => new(t.X + 0.5f, t.Y, t.Z + 0.5f);
    public static Vector3I ToMapSpace(this Vector3 v) =>
        new((int)MathF.Floor(v.X), (int)MathF.Floor(v.Y + 0.001f), (int)MathF.Floor(v.Z));
}

public enum Topography { Flat, SmallHills, LargeHills, Mountainous }

public class BiomeDec : Dec.Dec { }

public class MapData
{
    public ulong Seed { get; set; }
    public BiomeDec Biome { get; set; }
    public Topography Topography { get; set; }
    public Vector3I Bounds { get; set; }
}

public class Zone { }

public class GrowZone : Zone { }

public class TileData
{
    public Vector3I Coordinates { get; set; }
    // Empty: no floor or solid block in it.
    public bool IsEmpty { get; set; }
    public List<Zone> Zones { get; } = new();
}

public class Room
{
    readonly HashSet<Vector3I> _tiles;
    readonly Wall[] walls;

    public Room(IEnumerable<Vector3I> tiles, IEnumerable<Wall> walls, bool outdoors)
    {
        _tiles = new HashSet<Vector3I>(tiles);
        this.walls = walls.ToArray();
        IsOutdoors = outdoors;
    }

    public bool IsOutdoors { get; }
    public IEnumerable<Vector3I> Tiles() => _tiles;
    public bool ContainsTile(Vector3I t) => _tiles.Contains(t);
}

public class RoomData
{
    public Room parentRoom;
}

public class RoomManager
{
    readonly List<Room> _rooms = new();

    public void Add(Room r) => _rooms.Add(r);

    public IEnumerable<Room> Rooms(int level) => _rooms.Where(r => r.Tiles().Any(t => t.Y == level)).ToList();

    public bool TryGetRoomData(Vector3I tile, out RoomData data)
    {
        var r = _rooms.FirstOrDefault(x => x.ContainsTile(tile));
        data = r == null ? null : new RoomData { parentRoom = r };
        return r != null;
    }
}

// The map's cached layers; the stand-in keeps none, so readers go to the tiles.
public class MapDataCache
{
    public FloorOpacityLayer GetFloorOpacityLayer() => default;
}

public struct FloorOpacityLayer
{
    public float GetAsFloat(Vector3I tile) => 0;
}

public class FogOfWar
{
    readonly Map map;

    public FogOfWar(Map map) { this.map = map; }

    /// <summary>
    /// A tile is hidden by darkness when it lies past the viewer's vision range, which the light
    /// there shortens: full range in full light, a quarter in the dark.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsConcealedByDarkness(Vector3I tile, Vector3I viewer, float visionRange)
    {
        float light = map.Lighting.GetLightDataAt(tile);
        float range = visionRange * (0.25f + 0.75f * light);
        float dx = tile.X - viewer.X, dz = tile.Z - viewer.Z;
        return MathF.Sqrt(dx * dx + dz * dz) > range;
    }
}

public class Lighting
{
    readonly Map _map;

    public Lighting(Map map) { _map = map; }

    // The player's sun and moon brightness setting.
    public static float Setting_CelestialIntensity { get; set; } = 1f;

    // The light at a tile: daylight by the hour under open sky, a little under a roof.
    public float GetLightDataAt(Vector3I tile)
    {
        double hour = (Worlds.World.Active?.Time.CurrentTime.TotalHours ?? 12) % 24;
        float day = (float)Math.Max(0, Math.Sin(Math.PI * (hour - 6) / 12));
        return Math.Clamp(day * Setting_CelestialIntensity, 0f, 1f);
    }
}

public class LightingCelestial
{
    readonly Map map;
    readonly DirectionalLight3D sun;
    readonly DirectionalLight3D moon;
    readonly WorldEnvironment environment;

    public LightingCelestial(Map map, DirectionalLight3D sun, DirectionalLight3D moon, WorldEnvironment environment)
    {
        this.map = map; this.sun = sun; this.moon = moon; this.environment = environment;
    }

    /// <summary>Each frame: the sun and moon by the hour and the player's intensity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        double hour = (Worlds.World.Active?.Time.CurrentTime.TotalHours ?? 12) % 24;
        float day = (float)Math.Max(0, Math.Sin(Math.PI * (hour - 6) / 12));
        sun.Visible = day > 0;
        sun.LightEnergy = 3f * day * Lighting.Setting_CelestialIntensity;
        sun.LightColor = Colors.White;
        moon.Visible = day <= 0;
        moon.LightEnergy = 0.5f * Lighting.Setting_CelestialIntensity;
        moon.LightColor = new Color(0.7f, 0.75f, 0.9f);
        if (environment.Environment != null) environment.Environment.AmbientLightColor = new Color(0.4f, 0.4f, 0.45f);
    }
}

public class Pathfinder
{
    public enum PathEndBehavior { Normal, Exact, Adjacent }

    readonly Agent _agent;

    public Pathfinder(Agent agent) { _agent = agent; }

    // Reachable: a tile of the agent's map that is walkable, or beside one for Adjacent.
    public bool IsPathReachable(Vector3 to, PathEndBehavior end = PathEndBehavior.Normal)
    {
        var map = _agent.Map;
        if (map == null) return false;
        var t = to.ToMapSpace();
        if (map.Walkable(t)) return true;
        return end == PathEndBehavior.Adjacent && new[] { new Vector3I(1, 0, 0), new Vector3I(-1, 0, 0), new Vector3I(0, 0, 1), new Vector3I(0, 0, -1) }
            .Any(d => map.Walkable(t + d));
    }
}

public class CameraTarget : Node3D { }

public static class CameraManager
{
    public static CameraTarget Target { get; set; }
    public static Camera3D Main { get; set; }
}

public class ElectricGrid
{
    readonly Map _map;

    public ElectricGrid(Map map) { _map = map; }

    public int Production => _map.GetSpawnedEntities<SolarPowerGenerator>().Sum(p => p.GetOutput());
    public int Consumption => _map.GetSpawnedEntities<Entity>()
        .Sum(e => e.TryGetComponent<PoweredComp>(out var p) ? p.Consumption : 0);

    // Power reaches the consumers while the production covers them.
    public void Update()
    {
        bool on = Production >= Consumption;
        foreach (var e in _map.GetSpawnedEntities<Entity>())
            if (e.TryGetComponent<PoweredComp>(out var p)) p.HasPower = on;
    }
}

public class OrderManager
{
    readonly Dictionary<Entity, OrderDec> _orders = new();

    public void SetOrder(Entity e, OrderDec order) => _orders[e] = order;
    public IEnumerable<Entity> Ordered(OrderDec order) => _orders.Where(kv => kv.Value == order).Select(kv => kv.Key).ToList();
}

public static class BuildSiteSpawner
{
    public static void Place(BuildSite site, Vector3 at, Vector3 rotation)
    {
        var map = Worlds.World.Active?.ActiveMap;
        if (map == null) return;
        site.Rotation = rotation;
        site.Spawn(map, at);
    }
}

public class Map
{
    readonly List<Entity> _entities = new();
    readonly Dictionary<Vector3I, TileData> _tiles = new();

    public Map()
    {
        FogOfWar = new FogOfWar(this);
        Lighting = new Lighting(this);
        ElectricGrid = new ElectricGrid(this);
    }

    public MapData Data { get; set; }
    public MapDataCache MapDataCache { get; set; }
    public RoomManager RoomManager { get; set; } = new();
    public FogOfWar FogOfWar { get; }
    public Lighting Lighting { get; }
    public ElectricGrid ElectricGrid { get; }
    public OrderManager OrderManager { get; } = new();
    public double AmbientTemperature { get; set; } = 20;

    public IEnumerable<T> GetSpawnedEntities<T>() where T : Entity => _entities.OfType<T>().ToList();

    internal void Add(Entity e) { if (!_entities.Contains(e)) _entities.Add(e); }
    internal void Remove(Entity e) => _entities.Remove(e);

    public TileData SetTile(Vector3I at, bool empty)
    {
        var t = new TileData { Coordinates = at, IsEmpty = empty };
        _tiles[at] = t;
        return t;
    }

    public TileData GetTileAt(Vector3I at) => _tiles.TryGetValue(at, out var t) ? t : null;
    public TileData GetTileAt(Vector3 world) => GetTileAt(world.ToMapSpace());

    // Walkable: an empty tile over a solid one.
    public bool Walkable(Vector3I t) =>
        GetTileAt(t) is { IsEmpty: true } && GetTileAt(t - new Vector3I(0, 1, 0)) is { IsEmpty: false };
}
