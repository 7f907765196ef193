using System.Collections.Immutable;

namespace QXLib;

/// <summary>
/// A list whose Values is a snapshot, so items may be replaced while it is enumerated.
/// </summary>
public class QXImmutableList<T>
{
    private ImmutableList<T> _values = ImmutableList<T>.Empty;

    public IEnumerable<T> Values => _values;

    public void Add(T item)
    {
        _values = _values.Add(item);
    }

    public void Clear()
    {
        _values = ImmutableList<T>.Empty;
    }

    public void Replace(T oldItem, T newItem)
    {
        _values = _values.Replace(oldItem, newItem);
    }
}
