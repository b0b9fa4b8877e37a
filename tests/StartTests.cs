/*
 * Checks that the weather mod started through the loader route, and that the started message
 * counts as many patches as there are GamePatch attributes on the mod's types. Also checks that
 * shared values are read back only with a matching owner, name, version and type.
 */
using RenriMex.NativeKit;

namespace AshWeather.Tests;

public class StartTests
{
    [Fact]
    public void TheLoaderRoutePatchesEveryGamePatchThroughTheLoadersCopy()
    {
        string log = Play.Log;
        var mod = typeof(WeatherMod).Assembly;
        // Only attributes declared directly on each type are counted, since inherit is false.
        int attributes = mod.GetTypes().Sum(t => t.GetCustomAttributes(typeof(GamePatchAttribute), false).Length);
        Assert.Contains($"Weather started through the loader route: {attributes} patches", log);
        Assert.True(WeatherMod.Started);
        var missing = new List<string>();
        Assert.Equal(0, HarmonyGuard.Check(mod, missing.Add));
        Assert.Empty(missing);
        Assert.NotNull(LoaderCopy.TryCreate("probe"));
    }

    [Fact]
    public void SharedReadsByOwnerNameAndVersion()
    {
        var table = new Dictionary<string, object> { ["Potato"] = "frost" };
        object current = table;
        // A getter is published rather than a value, so every read calls it and sees later changes
        // to current.
        Shared.Publish("test.owner", "table", 2, () => current);
        Assert.True(Shared.TryRead("test.owner", "table", 2, out var read));
        Assert.Same(table, read);
        // A wrong version, a wrong owner or a wrong type each make the read fail.
        Assert.False(Shared.TryRead("test.owner", "table", 1, out _));
        Assert.False(Shared.TryRead("other.owner", "table", 2, out _));
        Assert.False(Shared.TryRead<string>("test.owner", "table", 2, out _));
        // Each read asks afresh: a null answer reads as nothing.
        current = null;
        Assert.False(Shared.TryRead("test.owner", "table", 2, out _));
    }
}
