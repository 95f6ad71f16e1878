using System.Collections;

namespace Evnevan.Core.Social;

/// <summary>A list handed out read-only: the holder keeps the only reference that can change it.</summary>
public sealed class ListView<T>(List<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Count;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>An array handed out read-only, as <see cref="ListView{T}"/> does for a list.</summary>
public sealed class ArrayView<T>(T[] items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
