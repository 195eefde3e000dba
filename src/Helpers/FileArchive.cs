using System.IO.Compression;
using FileStorage.Core.Interfaces;
using FileStorage.Core.Interfaces.Settings;

namespace FileStorage.Core.Helpers;

/// <summary>
/// The transparent compression of the stored files.
/// The compressed file content - the zip archive with the single entry - is stored under the same name with the <c>.zip</c> extension.
/// </summary>
internal static class FileArchive
{
    public const string Extension = ".zip";

    /// <summary>The compressed files are buffered in the memory till this size, the larger ones are decompressed to the temporary file.</summary>
    private const long MemoryThreshold = 0x100000L;

    public static string GetArchiveName(string fileName) => fileName + Extension;

    /// <returns>The original name of the stored file.</returns>
    public static string GetStoredName(string fileName)
    {
        if (!fileName.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) return fileName;

        return fileName.Substring(0, fileName.Length - Extension.Length);
    }

    /// <returns><see langword="true" /> when the source file was stored to the archive, <see langword="false" /> when it should be stored as is.</returns>
    public static bool TryCompress(string source, string archive, string entryName, FileCompressionSettings settings, ILocalLogger logger)
    {
        if (settings == null || !settings.Enabled) return false;

        long sourceLength;
        try
        {
            sourceLength = new FileInfo(source).Length;
            if (sourceLength < settings.MinSize || sourceLength > settings.MaxSize || !IsCompressible(source, settings))
            {
                return false;
            }

            using (var fs = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None, 0x14000))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            using (var destination = zip.CreateEntry(entryName, settings.Level).Open())
            using (var sourceFile = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 0x14000))
            {
                sourceFile.CopyTo(destination);
            }

            // The archive is kept only when the compression saves enough space.
            if (new FileInfo(archive).Length <= sourceLength * settings.MaxRatio) return true;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            if (logger != null) logger.Error($"Can not compress {source}", exc);
        }

        TryDelete(archive);
        return false;
    }

    /// <returns>The original length when the file is the valid archive of the single entry, <c>-1</c> otherwise.</returns>
    public static long GetLength(string archive)
    {
        try
        {
            using var zip = ZipFile.OpenRead(archive);
            return zip.Entries.Count == 1 ? zip.Entries[0].Length : -1;
        }
        catch (InvalidDataException)
        {
            return -1;
        }
    }

    /// <summary>
    /// The content of the single archived file as the random read access stream.
    /// The larger contents are decompressed once into the shared temporary file (see <see cref="DecompressedFileCache" />),
    /// so the repeated reads do not decompress the file again.
    /// </summary>
    /// <returns><see langword="null" /> when the archive does not have a single file.</returns>
    public static Stream OpenRead(string archive)
    {
        var archiveInfo = new FileInfo(archive);
        using var zip = ZipFile.OpenRead(archive);

        if (zip.Entries.Count != 1) return null;

        var entry = zip.Entries[0];
        if (entry.Length > MemoryThreshold)
        {
            return DecompressedFileCache.Open(archiveInfo, entry);
        }

        var memoryStream = new MemoryStream((int)entry.Length);
        using (var entryStream = entry.Open())
        {
            entryStream.CopyTo(memoryStream);
        }

        memoryStream.Position = 0;
        return memoryStream;
    }

    public static void Extract(string archive, string target)
    {
        using var zip = ZipFile.OpenRead(archive);
        if (zip.Entries.Count != 1) throw new InvalidDataException($"{archive} is not an archive of a stored file");

        using var source = zip.Entries[0].Open();
        using var destination = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 0x14000);
        source.CopyTo(destination);
    }

    private static bool IsCompressible(string fileName, FileCompressionSettings settings)
    {
        var signature = FileSignatureDetector.Detect(fileName);
        if (signature != null)
        {
            return settings.Extensions?.Contains(signature.Extension) == true;
        }

        return settings.CompressUnknown;
    }

    internal static void TryDelete(string fileName)
    {
        try
        {
            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName)) File.Delete(fileName);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
        }
    }
}
