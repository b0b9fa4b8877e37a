// Stand-in for the Dec library's XML reading: each element under <Decs> is a definition of the
// type it is named after, with decName as its name; each child element sets the member of that
// name (public or not). A value is text (numbers, bools, enums, "x,y,z" tiles), the name of
// another definition, <li> items for a list, or an object of the type its class attribute names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Dec;

public static class DecXml
{
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>Reads every .xml file in a folder; returns the definitions made.</summary>
    public static List<Dec> LoadFolder(string folder)
    {
        var made = new List<(Dec Dec, XElement Xml)>();
        foreach (var file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
            foreach (var x in XDocument.Load(file).Root!.Elements())
            {
                var type = TypeNamed(x.Name.LocalName) ?? throw new InvalidDataException($"{file}: no definition type {x.Name.LocalName}");
                var d = (Dec)Activator.CreateInstance(type)!;
                d.DecName = (string)x.Attribute("decName") ?? throw new InvalidDataException($"{file}: a {type.Name} without decName");
                Database.Add(d);
                made.Add((d, x));
            }
        // Members are set once every definition exists, so they can name each other.
        foreach (var (d, x) in made) Fill(d, x);
        return made.Select(m => m.Dec).ToList();
    }

    static Type TypeNamed(string name) =>
        AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes)
            .FirstOrDefault(t => t.FullName == name || (t.Name == name && typeof(Dec).IsAssignableFrom(t)));

    static IEnumerable<Type> SafeTypes(Assembly a)
    {
        try { return a.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null)!; }
    }

    static void Fill(object target, XElement x)
    {
        foreach (var child in x.Elements())
        {
            var (type, set) = MemberOf(target.GetType(), child.Name.LocalName)
                ?? throw new InvalidDataException($"{target.GetType().Name} has no member {child.Name.LocalName}");
            set(target, Value(type, child));
        }
    }

    static (Type, Action<object, object>)? MemberOf(Type t, string name)
    {
        for (var at = t; at != null; at = at.BaseType)
        {
            var f = at.GetField(name, Members | BindingFlags.DeclaredOnly);
            if (f != null) return (f.FieldType, f.SetValue);
            var p = at.GetProperty(name, Members | BindingFlags.DeclaredOnly);
            if (p != null && p.GetSetMethod(true) != null) return (p.PropertyType, p.SetValue);
        }
        return null;
    }

    static object Value(Type type, XElement x)
    {
        if (typeof(Dec).IsAssignableFrom(type)) return Named(type, x.Value.Trim());
        if (type != typeof(string) && typeof(IList).IsAssignableFrom(type))
        {
            var list = (IList)Activator.CreateInstance(type)!;
            var item = type.GetGenericArguments()[0];
            foreach (var li in x.Elements("li")) list.Add(Value(item, li));
            return list;
        }
        var cls = x.Attribute("class");
        if (cls != null || x.HasElements)
        {
            var made = Activator.CreateInstance(cls != null ? TypeNamed(cls.Value) ?? throw new InvalidDataException("no class " + cls.Value) : type, true)!;
            Fill(made, x);
            return made;
        }
        string s = x.Value.Trim();
        if (type == typeof(string)) return s;
        if (type == typeof(Type)) return TypeNamed(s);
        if (type.IsEnum) return Enum.Parse(type, s);
        if (type == typeof(Godot.Vector3I))
        {
            var n = s.Trim('(', ')').Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new Godot.Vector3I(n[0], n[1], n[2]);
        }
        return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
    }

    // Another definition by name, of the member's type.
    static object Named(Type type, string name)
    {
        var get = typeof(Database<>).MakeGenericType(type).GetMethod("Get")!;
        return get.Invoke(null, new object[] { name }) ?? throw new InvalidDataException($"no {type.Name} named {name}");
    }
}
