using System.Diagnostics;
using AshWeather.Example;

namespace AshWeather.Tests;

// The example host, run once for the whole test run on the loader route, and driven by commands
// as a player would; and the host run on its own, for the other routes.
static class Play
{
    static readonly StringWriter Out = new();
    static readonly string LogPath = Path.GetTempFileName();
    static readonly Session Session;

    static Play()
    {
        Environment.SetEnvironmentVariable("ASHWEATHER_LOG", LogPath);
        Session = Session.Start("loader", Out);
    }

    public static string Log => File.ReadAllText(LogPath);

    // A plant of the test's own, at a tile on the home map's level.
    public static Ascent.Entities.Plant Sow(string dec, int x, int z, float growth)
    {
        var p = (Ascent.Entities.Plant)Dec.Database<Ascent.Entities.EntityDec>.Get(dec).MakeEntity();
        p.Spawn(Ascent.Worlds.World.Active.ActiveMap, Ascent.Maps.MapSpace.ToWorldSpace(new Godot.Vector3I(x, 1, z)));
        p.Growth = growth;
        return p;
    }

    // Runs the game to the next hour of the day given.
    public static string RunTo(double hour)
    {
        double now = Ascent.Worlds.World.Active.Time.CurrentTime.TotalHours % 24;
        return Do($"run {((hour - now + 24) % 24).ToString(System.Globalization.CultureInfo.InvariantCulture)}");
    }

    // A colonist of the test's own on the home map, outdoors at a tile; drafted ones stay put.
    public static Ascent.Entities.Human Spawn(string name, int x, int z, bool drafted, params string[] work)
    {
        var h = Home.Colonist(Ascent.Worlds.World.Active.ActiveMap, name, name.Split(' ')[0], x, z);
        h.Combat.IsDrafted = drafted;
        if (work.Length > 0)
        {
            h.Priorities.Order.Clear();
            foreach (var w in work) h.Priorities.Order.Add(Dec.Database<Ascent.AI.WorkCategoryDec>.Get(w));
        }
        return h;
    }

    // What the commands printed.
    public static string Do(params string[] lines)
    {
        lock (Out)
        {
            Out.GetStringBuilder().Clear();
            foreach (var l in lines) Session.Run(l);
            return Out.ToString();
        }
    }

    // The host in a process of its own, started by a route, fed these lines.
    public static string Host(string route, params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "AshWeather.Example.dll"), "--route", route })
            start.ArgumentList.Add(a);
        start.Environment["ASHWEATHER_LOG"] = Path.GetTempFileName();
        using var p = Process.Start(start)!;
        foreach (var l in lines) p.StandardInput.WriteLine(l);
        p.StandardInput.WriteLine("quit");
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(60000);
        return output;
    }
}
