/*
 * Tests IndexedFileList: Add refuses duplicates, Remove and RemoveAll keep Contains in step with
 * the items, and GetRange pages them in insertion order.
 */
namespace FileStorage.Core.Tests;

public class IndexedFileListTests
{
    [Fact]
    public void KeepsFileNames()
    {
        var list = New("a", "b", "c");

        Assert.False(list.Add("a"));
        Assert.True(list.Contains("b"));
        Assert.True(list.Remove("a"));
        Assert.False(list.Remove("a"));
        Assert.False(list.Contains("a"));
        // RemoveAll returns the removed items.
        Assert.Equal(new[] { "b" }, list.RemoveAll(x => x == "b"));
        Assert.Equal(new[] { "c" }, list.GetRange(0, 10));
        list.Clear();
        Assert.Equal(0, list.Count);
        Assert.False(list.Contains("c"));
    }

    [Fact]
    public void RemovingMiddleAndLastItemKeepsIndex()
    {
        var list = New("a", "b", "c", "d");

        Assert.True(list.Remove("b"));
        // After b is gone c and d have shifted, so removing them checks the index followed.
        Assert.True(list.Remove("c"));
        Assert.False(list.Contains("c"));
        Assert.True(list.Remove("d"));

        Assert.Equal(new[] { "a" }, list.GetRange(0, 10));
    }

    [Fact]
    public void RemoveAllRebuildsIndex()
    {
        var list = New("a", "b", "c", "d");

        Assert.Equal(new[] { "a", "c" }, list.RemoveAll(x => x is "a" or "c"));
        // Finding b afterwards shows the index was rebuilt after the bulk removal.
        Assert.True(list.Remove("b"));

        Assert.Equal(new[] { "d" }, list.GetRange(0, 10));
    }

    [Fact]
    public void GetRangeClampsNegativeOffsetAndEndsEmpty()
    {
        var list = New("a", "b", "c");

        // Offset -5 clamps to 0, a count past the end is cut, and an offset at Count gives
        // nothing.
        Assert.Equal(new[] { "a", "b" }, list.GetRange(-5, 2));
        Assert.Equal(new[] { "c" }, list.GetRange(2, 5));
        Assert.Empty(list.GetRange(3, 1));
    }

    private static IndexedFileList New(params string[] items)
    {
        var list = new IndexedFileList(items.Length);
        // Every Add must succeed, so the items must be distinct.
        foreach (var item in items) Assert.True(list.Add(item));
        return list;
    }
}
