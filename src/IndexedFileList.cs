namespace FileStorage.Core;

/// <summary>
/// The list of the files with the dictionary of their indexes at the list.
/// This lets to remove any item without searching through the whole list.
/// The indexes must not be stored anywhere. The ordering is not significant at all.
/// </summary>
internal sealed class IndexedFileList
{
    private readonly List<string> _items;

    private readonly Dictionary<string, int> _index;

    public IndexedFileList(int capacity)
    {
        _items = new List<string>(capacity);
        _index = new Dictionary<string, int>(capacity);
    }

    public int Count => _items.Count;

    public bool Contains(string item) => _index.ContainsKey(item);

    /// <returns><see langword="true" /> when the item was added, otherwise <see langword="false" /> if already has been existing.</returns>
    public bool Add(string item)
    {
        if (_index.ContainsKey(item)) return false;
        _index.Add(item, _items.Count);
        _items.Add(item);
        return true;
    }

    /// <returns><see langword="true" /> when the item is existing and has been removed, otherwise <see langword="false" />.</returns>
    public bool Remove(string item)
    {
        if (!_index.TryGetValue(item, out var index)) return false;

        // Swap removal: the last item replaces the removed one,
        // so the items are never shifted or reallocated.
        // The order of the items never matters.
        var lastIndex = _items.Count - 1;
        var last = _items[lastIndex];
        _items[index] = last;
        _index[last] = index;
        _items.RemoveAt(lastIndex);
        _index.Remove(item);

        return true;
    }

    /// <returns>The removed items. The mappings of the others are recreated.</returns>
    public List<string> RemoveAll(Func<string, bool> predicate)
    {
        var removed = _items.Where(predicate).ToList();
        if (removed.Count == 0) return removed;

        _items.RemoveAll(x => predicate(x));
        _index.Clear();
        for (int i = 0; i < _items.Count; i++)
        {
            _index.Add(_items[i], i);
        }

        return removed;
    }

    /// <returns>
    /// The items from the requested index. The negative index of the beginning is set to the <c>0</c>,
    /// the requests after all the values are returned as an empty list.
    /// </returns>
    public List<string> GetRange(int offset, int count)
    {
        if (offset < 0)
        {
            offset = 0;
        }

        if (count <= 0 || offset >= _items.Count)
        {
            return new List<string>();
        }

        return _items.GetRange(offset, Math.Min(count, _items.Count - offset));
    }

    public void Clear()
    {
        _items.Clear();
        _index.Clear();
    }
}
