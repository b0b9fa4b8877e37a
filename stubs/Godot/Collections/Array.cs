// Stand-in for Godot.Collections.Array: a list of variants.
using System.Collections.Generic;

namespace Godot.Collections;

public sealed class Array
{
    readonly List<Variant> _items = new();

    /// <summary>
    /// Resize returns nothing here; Godot's Resize returns an Error.
    /// </summary>
    public void Resize(int size)
    {
        while (_items.Count < size) _items.Add(default);
        if (_items.Count > size) _items.RemoveRange(size, _items.Count - size);
    }

    public Variant this[int i] { get => _items[i]; set => _items[i] = value; }
    public int Count => _items.Count;
}
