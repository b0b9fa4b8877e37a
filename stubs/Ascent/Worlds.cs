// Stand-in for the game's world (Ascent.Worlds): the active world, its maps, its clock and the
// factions.
using System;
using Ascent.Maps;

namespace Ascent.Worlds;

public class FactionDec : Dec.Dec { }

public static class FactionDecOf
{
    public static FactionDec Player => Dec.Database<FactionDec>.Get("Player");
}

public class GameTime
{
    public TimeSpan CurrentTime { get; set; }
}

public class World
{
    public static World Active { get; set; }

    public Map HomeMap { get; set; }
    public Map ActiveMap { get; set; }
    public GameTime Time { get; } = new();
}
