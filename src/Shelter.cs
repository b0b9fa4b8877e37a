using Ascent;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

using Godot;

namespace AshWeather;

// What makes a tile sheltered, walled or indoors.
internal static class Shelter
{
    // Any solid floor above the tile, read from the floor opacity layer
    // when the map has a data cache, else from the tiles themselves.
    public static bool Sheltered(Map map, Vector3I tile)
    {
        // No map means not sheltered.
        if (map == null)
            return false;
        int height = map.Data.Bounds.Y;
        var cache = map.MapDataCache;
        // The default layer is never read; the tile branch below is used whenever the cache is
        // null.
        var floorOpacity = cache?.GetFloorOpacityLayer() ?? default;
        // Checks every level above the tile up to the map height; a tile at Y 3 on a map 10 high
        // checks levels 4 to 9.
        for (var y = tile.Y + 1; y < height; y++)
        {
            var up = new Vector3I(tile.X, y, tile.Z);
            if (cache != null
                ? floorOpacity.GetAsFloat(up) != 0f
                : map.GetTileAt(up) is { IsEmpty: false })
                return true;
        }
        return false;
    }

    // The room map.RoomManager has assigned to the tile, or null.
    public static Room RoomOf(Map map, Vector3I tile)
    {
        // Null when there is no map, no room manager, or no room data for the tile.
        if (map?.RoomManager == null || !map.RoomManager.TryGetRoomData(tile, out var data))
            return null;
        return data?.parentRoom;
    }

    // In a room that is not the outdoors.
    public static bool Walled(Map map, Vector3I tile)
    {
        Room room = RoomOf(map, tile);
        return room != null && !room.IsOutdoors;
    }

    // Walled and finished.
    public static bool Indoors(Map map, Vector3I tile)
    {
        Room room = RoomOf(map, tile);
        // Indoors is Walled plus a finished room.
        return room != null && !room.IsOutdoors && Rooms.IsComplete(room);
    }

    // A world position's tile, on a loaded map only.
    public static bool TryTileOf(Map map, Vector3 world, out Vector3I tile)
    {
        // On false the tile is left at default.
        tile = default;
        TileData t = map?.GetTileAt(world);
        if (t == null)
            return false;
        tile = t.Coordinates;
        return true;
    }
}
