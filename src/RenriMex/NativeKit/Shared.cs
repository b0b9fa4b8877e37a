using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit;

/// <summary>
/// A blackboard mods read each other's capabilities from, by owner, name and version. It lives in
/// the AppDomain data, as LoaderRequired's list does, so every copy of this kit in the process
/// shares one board; it holds only plain delegates for that reason.
/// </summary>
public static class Shared
{
    const string Key = "renrimex.nativekit.shared";
    const string DevKey = "renrimex.nativekit.devSession";

    static Dictionary<string, Func<object>> Board()
    {
        // Taken under the AppDomain type's lock, the same object in every copy.
        lock (typeof(AppDomain))
        {
            if (AppDomain.CurrentDomain.GetData(Key) is not Dictionary<string, Func<object>> board)
                AppDomain.CurrentDomain.SetData(Key, board = new Dictionary<string, Func<object>>());
            return board;
        }
    }

    static string Id(string owner, string name, int version) => $"{owner}/{name}@{version}";

    /// <summary>Publishes a capability; each read calls read afresh. A second publish replaces the first.</summary>
    public static void Publish(string owner, string name, int version, Func<object> read)
    {
        var board = Board();
        lock (typeof(AppDomain)) board[Id(owner, name, version)] = read;
    }

    /// <summary>True when the capability is published at exactly this version and reads as a T now.</summary>
    public static bool TryRead<T>(string owner, string name, int version, out T value)
    {
        value = default;
        Func<object> read;
        var board = Board();
        lock (typeof(AppDomain))
            if (!board.TryGetValue(Id(owner, name, version), out read)) return false;
        if (read?.Invoke() is not T t) return false;
        value = t;
        return true;
    }

    public static bool TryRead(string owner, string name, int version, out Dictionary<string, object> value) =>
        TryRead<Dictionary<string, object>>(owner, name, version, out value);

    /// <summary>Whether the host marked this a developer's session.</summary>
    public static bool DevSession => AppDomain.CurrentDomain.GetData(DevKey) is true;
}
