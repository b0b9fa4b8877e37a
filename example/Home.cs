/*
 * Builds the demo World on one 20 by 4 by 16 map and returns it with the clock at 8 hours. The
 * map's tiles are set first. Room then walls and roofs two rooms on level 1, sharing one wall
 * dictionary so a common wall is spawned only once. The remaining level-1 tiles become a single
 * outdoor room. Colonists, a grow zone, plants and buildings follow: every plant and building is
 * spawned through Put at the centre of a level-1 tile.
 */
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace AshWeather.Example;

/// <summary>
/// The one small home map: ground, a finished room (walled and roofed) and an unfinished one next door,
/// three colonists, crops in a grow zone, wild plants and trees, solar panels, a campfire in the
/// open, a brazier, an electric heater and a cooler, a cooking station, beds, and a stack of wood.
/// </summary>
public static class Home
{
    /// <summary>
    /// Width runs along x, Height counts levels on y and Depth runs along z; the loops in Build use
    /// these as exclusive bounds.
    /// </summary>
    public const int Width = 20, Height = 4, Depth = 16;

    public static World Build()
    {
        // The fixed seed makes every draw that is taken from this map's seed repeat from run to
        // run.
        var map = new Map
        {
            Data = new MapData
            {
                Seed = 20261214, Biome = Database<BiomeDec>.Get("TemperateForest"),
                Topography = Topography.Flat, Bounds = new Vector3I(Width, Height, Depth),
            },
        };
        for (int x = 0; x < Width; x++)
            for (int z = 0; z < Depth; z++)
            {
                // Level 0 gets false and every level above gets true; Room later sets level 2 over
                // its tiles to false, which Session.Colonists reads as a roof.
                map.SetTile(new Vector3I(x, 0, z), false);
                for (int y = 1; y < Height; y++) map.SetTile(new Vector3I(x, y, z), true);
            }
        // Room A is finished; room B, next door, is missing a row of roof.
        var walls = new Dictionary<(int, int, Wall.WallOrientation), Wall>();
        // Room A covers x 2..6 and z 2..5, roofed over all five columns. Room B covers x 7..10,
        // but roofTo 9 leaves its x = 10 column open. A's east wall is keyed (7, z, Vertical), the
        // same key as B's west wall, so both rooms list the same four walls.
        var a = Room(map, walls, 2, 6, 2, 5, roofTo: 6);
        var b = Room(map, walls, 7, 10, 2, 5, roofTo: 9);
        // The outdoor room gets 20 × 16 = 320 tiles less A's 20 and B's 16, so 284; it passes true
        // where the walled rooms pass false.
        var inside = a.Tiles().Concat(b.Tiles()).ToHashSet();
        var open = new List<Vector3I>();
        for (int x = 0; x < Width; x++)
            for (int z = 0; z < Depth; z++)
                if (!inside.Contains(new Vector3I(x, 1, z))) open.Add(new Vector3I(x, 1, z));
        map.RoomManager.Add(new Room(open, Array.Empty<Wall>(), true));

        // Ada starts inside room A; Bo and Cy start outdoors, since their z is beyond both rooms'
        // z 2..5.
        Colonist(map, "Ada Stone", "Ada", 4, 3);
        Colonist(map, "Bo Reyes", "Bo", 8, 9);
        Colonist(map, "Cy Lind", "Cy", 15, 10);
        // The zone spans 6 by 4 = 24 tiles, but only x 3..6 on rows 11 and 12 are sown, leaving 8
        // crops and 16 bare zone tiles.
        for (int x = 3; x <= 8; x++)
            for (int z = 10; z <= 13; z++) map.GetTileAt(new Vector3I(x, 1, z)).Zones.Add(new GrowZone());
        for (int x = 3; x <= 6; x++)
        {
            Sow(map, "Potato", x, 11, 0.3f);
            Sow(map, "Cotton", x, 12, 0.3f);
        }
        Sow(map, "Grass", 16, 3, 0.5f); Sow(map, "Grass", 17, 4, 0.5f);
        Sow(map, "BerryBush", 18, 12, 0.6f);
        // Oaks are placed at growth 1, while crops start at 0.3 and wild plants at 0.5 or 0.6.
        foreach (var (x, z) in new[] { (1, 14), (12, 14), (18, 14) }) Sow(map, "Oak", x, z, 1);
        Put(map, "SolarPanel", 14, 8); Put(map, "SolarPanel", 16, 8);
        Put(map, "Campfire", 9, 12);
        // The brazier, heater, bed and cooking station all fall inside room A; the cooler is in
        // room B, and the smokehouse at x = 10 stands in B's unroofed column.
        Put(map, "AshWeather_Brazier", 3, 4);
        Put(map, "AshWeather_ElectricHeater", 5, 2);
        Put(map, "AshWeather_ElectricCooler", 8, 3);
        Put(map, "Smokehouse", 10, 5);
        Put(map, "Bed", 6, 5);
        Put(map, "CookingStation", 2, 2);
        Put(map, "SleepingSpot", 12, 10);
        ((Item)Put(map, "Wood", 8, 6)).StackCount = 30;
        // HomeMap and ActiveMap are the same map; Session reads ActiveMap for everything it looks
        // up.
        var world = new World { HomeMap = map, ActiveMap = map };
        world.Time.CurrentTime = TimeSpan.FromHours(8);
        return world;
    }

    /// <summary>
    /// Put returns the spawned entity so that callers can cast it to the subtype the dec makes, as
    /// Sow and the wood stack do.
    /// </summary>
    static Entity Put(Map map, string dec, int x, int z)
    {
        var e = Database<EntityDec>.Get(dec).MakeEntity();
        e.Spawn(map, new Vector3I(x, 1, z).ToWorldSpace());
        return e;
    }

    static void Sow(Map map, string dec, int x, int z, float growth) => ((Plant)Put(map, dec, x, z)).Growth = growth;

    // A walled room on level 1 from x0..x1 and z0..z1, roofed up to roofTo on x; a wall already
    // standing between two rooms serves both.
    static Room Room(Map map, Dictionary<(int, int, Wall.WallOrientation), Wall> built, int x0, int x1, int z0, int z1, int roofTo)
    {
        var tiles = new List<Vector3I>();
        var walls = new List<Wall>();
        for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
            {
                tiles.Add(new Vector3I(x, 1, z));
                // Only columns up to roofTo get the level-2 tile directly above the floor set,
                // which is what the room counts as a roof.
                if (x <= roofTo) map.SetTile(new Vector3I(x, 2, z), false);
            }
        // At returns the wall already stored under (x, z, orientation). Otherwise it spawns one,
        // and the assignment expression both stores it and yields it.
        Wall At(int x, int z, Wall.WallOrientation o) =>
            built.TryGetValue((x, z, o), out var w) ? w : built[(x, z, o)] = Wall(map, x, z, o);
        // Horizontal walls go at z0 and z1 + 1 for each column, and vertical walls at x0 and x1 +
        // 1 for each row. A w × d room therefore lists 2w + 2d walls, 18 for room A.
        for (int x = x0; x <= x1; x++)
        {
            walls.Add(At(x, z0, Ascent.Entities.Wall.WallOrientation.Horizontal));
            walls.Add(At(x, z1 + 1, Ascent.Entities.Wall.WallOrientation.Horizontal));
        }
        for (int z = z0; z <= z1; z++)
        {
            walls.Add(At(x0, z, Ascent.Entities.Wall.WallOrientation.Vertical));
            walls.Add(At(x1 + 1, z, Ascent.Entities.Wall.WallOrientation.Vertical));
        }
        var room = new Room(tiles, walls, false);
        map.RoomManager.Add(room);
        return room;
    }

    static Wall Wall(Map map, int x, int z, Wall.WallOrientation o)
    {
        var w = (Wall)Database<EntityDec>.Get("Wall").MakeEntity();
        // The orientation is set before Spawn, so the wall is placed with it already set.
        w.Orientation = o;
        w.Spawn(map, new Vector3I(x, 1, z).ToWorldSpace());
        return w;
    }

    public static Human Colonist(Map map, string full, string shortName, int x, int z)
    {
        var h = new Human
        {
            Name = new Name { FullName = full, ShortName = shortName },
            Faction = FactionDecOf.Player,
        };
        // The health tracker is handed the colonist's own Stats object, so both read the same
        // stats.
        h.Health = new ComplexHealthTracker
        {
            Props = new HealthProps { Body = Database<BodyDec>.Get("Human") }, Stats = h.Stats,
        };
        // Priorities are added in list order, with Hauling first and Cooking last.
        foreach (var w in new[] { "Hauling", "Construction", "Growing", "Felling", "Cooking" })
            h.Priorities.Order.Add(Database<WorkCategoryDec>.Get(w));
        h.Inventory.EquippedApparel.Add((Apparel)Database<EntityDec>.Get("WorkClothes").MakeEntity());
        h.Spawn(map, new Vector3I(x, 1, z).ToWorldSpace());
        return h;
    }
}
