using System.Collections.Concurrent;
using System.IO.Compression;

namespace FileStorage.Core.Helpers;

/// <summary>
/// The shared cache of the decompressed archives.
/// Every open gets its own read only access stream to the shared temporary file,
/// therefore, the positions are never shared, the temporary file is opened with
/// the read sharing, so the consumers do not have to be aware about the caching at all.
/// </summary>
internal static class DecompressedFileCache
{
    /// <summary>The decompressed file, which is not accessed so long, is deleted.</summary>
    private static readonly TimeSpan IdleTime = TimeSpan.FromMinutes(5.0);

    private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(1.0);

    private static readonly ConcurrentDictionary<string, CacheItem> Items = new ConcurrentDictionary<string, CacheItem>(StringComparer.Ordinal);

    private static readonly string CacheDirectory = CreateCacheDirectory();

    private static readonly Timer CleanupTimer = new(_ => Cleanup(), null, CleanupInterval, CleanupInterval);

    /// <returns>The new read only stream of the archive content.</returns>
    public static Stream Open(FileInfo archive, ZipArchiveEntry entry)
    {
        while (true)
        {
            var item = Items.GetOrAdd(archive.FullName, _ => new CacheItem());

            lock (item)
            {
                if (item.IsRemoved) continue;

                if (item.FileName == null
                    || item.ArchiveWriteTime != archive.LastWriteTimeUtc
                    || item.ArchiveLength != archive.Length
                    || !File.Exists(item.FileName))
                {
                    var fileName = Path.Combine(CacheDirectory, Guid.NewGuid().ToString("N"));
                    try
                    {
                        using var source = entry.Open();
                        using var destination = new FileStream(fileName, FileMode.CreateNew, FileAccess.Write, FileShare.None, 0x14000);
                        source.CopyTo(destination);
                    }
                    catch
                    {
                        FileArchive.TryDelete(fileName);
                        throw;
                    }

                    FileArchive.TryDelete(item.FileName);
                    item.FileName = fileName;
                    item.ArchiveWriteTime = archive.LastWriteTimeUtc;
                    item.ArchiveLength = archive.Length;
                }

                item.LastAccess = DateTime.UtcNow;
                return new FileStream(item.FileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 0x14000);
            }
        }
    }

    private static void Cleanup()
    {
        var expiredTime = DateTime.UtcNow - IdleTime;
        foreach (var pair in Items)
        {
            var item = pair.Value;
            lock (item)
            {
                if (item.LastAccess > expiredTime) continue;

                item.IsRemoved = true;
                FileArchive.TryDelete(item.FileName);
                Items.TryRemove(pair.Key, out _);
            }
        }
    }

    private static string CreateCacheDirectory()
    {
        // The leftover directory of a previous process with the same id is stale, every run recreates it.
        var directory = Path.Combine(Path.GetTempPath(), "filestorage-archives", Environment.ProcessId.ToString());
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
        Directory.CreateDirectory(directory);

        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try
            {
                Directory.Delete(directory, true);
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
            {
            }
        };
        return directory;
    }

    private sealed class CacheItem
    {
        public string FileName { get; set; }

        public DateTime ArchiveWriteTime { get; set; }

        public long ArchiveLength { get; set; }

        public DateTime LastAccess { get; set; }

        public bool IsRemoved { get; set; }
    }
}
