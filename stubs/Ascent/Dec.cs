// Stand-in for the Dec definitions library the game uses: named definitions, one database per
// type, filled from the XML files the game loads (see Ascent.Engine.DecLoader).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dec;

public class Dec
{
    public string DecName { get; set; }

    public override string ToString() => DecName;
}

public static class Database<T> where T : Dec
{
    static readonly Dictionary<string, T> Named = new(StringComparer.Ordinal);

    public static IEnumerable<T> List => Named.Values.ToList();

    public static T Get(string name) => name != null && Named.TryGetValue(name, out var d) ? d : null;

    internal static void Add(T dec) => Named[dec.DecName] = dec;
}

public static class Database
{
    // A new definition of its type, under a name, in the database.
    public static T Create<T>(string name) where T : Dec, new()
    {
        var d = new T { DecName = name };
        Add(d);
        return d;
    }

    // Files it under its own type and every Dec type above it, so a lookup by a base type finds it.
    public static void Add(Dec dec)
    {
        for (var t = dec.GetType(); t != null && typeof(Dec).IsAssignableFrom(t); t = t.BaseType)
        {
            var db = typeof(Database<>).MakeGenericType(t);
            db.GetMethod("Add", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                .Invoke(null, new object[] { dec });
        }
    }
}
