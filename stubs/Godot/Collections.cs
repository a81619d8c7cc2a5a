// Stand-in for the Godot engine API (Godot.Collections), written from the client's calls; not Godot's code.
#nullable disable
using System.Collections;

namespace Godot.Collections;

public sealed class Array : IEnumerable<Variant>
{
    readonly List<Variant> _items = new();

    public void Add(Variant item) => _items.Add(item);

    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Array<T> : IEnumerable<T>
{
    readonly List<T> _items;

    internal Array(IEnumerable<T> items) { _items = items.ToList(); }

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
