/*
 * Exercises FileArchive on real files in a fresh temporary folder per test, which Dispose deletes
 * with its contents. The tests cover archive naming, a single-entry zip under the given entry
 * name, reading back through GetLength, OpenRead and Extract, how FileCompressionSettings decide
 * whether TryCompress compresses, errors going to the caller's logger instead of being thrown, and
 * refusal of archives without exactly one entry. Text yields repetitive ASCII that the default
 * settings compress.
 */
using System.IO.Compression;
using System.Text;
using FileStorage.Core.Helpers;
using FileStorage.Core.Interfaces;
using FileStorage.Core.Interfaces.Settings;

namespace FileStorage.Core.Tests;

public sealed class FileArchiveTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder.
    /// </summary>
    private readonly DirectoryInfo _directory = Directory.CreateTempSubdirectory();

    public void Dispose() => _directory.Delete(true);

    [Fact]
    public void StoresCompressibleFileAsSingleEntryArchive()
    {
        var source = Write("notes.txt", Text(20000));
        var archive = FileArchive.GetArchiveName(source);

        Assert.True(FileArchive.TryCompress(source, archive, "notes.txt", new FileCompressionSettings(), null));

        // The archive name is the full source path plus .zip, and GetStoredName strips it back.
        Assert.Equal(source + ".zip", archive);
        Assert.Equal(source, FileArchive.GetStoredName(archive));
        using var zip = ZipFile.OpenRead(archive);
        Assert.Equal("notes.txt", Assert.Single(zip.Entries).FullName);
    }

    [Fact]
    public void ReadsStoredFileBack()
    {
        var content = Text(20000);
        var archive = Compress(content);
        var target = Path.Combine(_directory.FullName, "extracted.txt");

        // GetLength reports the uncompressed length, 20000, not the archive size.
        Assert.Equal(content.Length, FileArchive.GetLength(archive));
        using (var stream = FileArchive.OpenRead(archive))
        {
            Assert.Equal(content, ReadAll(stream));
        }
        FileArchive.Extract(archive, target);
        Assert.Equal(content, File.ReadAllBytes(target));
    }

    [Fact]
    public void SharesDecompressedFileOfLargeArchiveUntilItIsRewritten()
    {
        // 0x180000 bytes is 1.5 MiB; at this size both opens are expected to be FileStreams over
        // the same file, shown by their equal names.
        var content = Text(0x180000);
        var archive = Compress(content);

        using (var first = Assert.IsType<FileStream>(FileArchive.OpenRead(archive)))
        using (var second = Assert.IsType<FileStream>(FileArchive.OpenRead(archive)))
        {
            Assert.Equal(first.Name, second.Name);
            Assert.Equal(content, ReadAll(first));
            Assert.Equal(content, ReadAll(second));
        }

        // Compress rewrites stored.txt, so the same archive path now holds 0x190000 bytes of other
        // text, and a new open must see that text rather than the earlier shared copy.
        var rewritten = Text(0x190000, "another line\n");
        Compress(rewritten);
        using var third = FileArchive.OpenRead(archive);
        Assert.Equal(rewritten, ReadAll(third));
    }

    /// <summary>
    /// Rows are: unknown content (20000 zero bytes) or text, a change to default settings, and
    /// whether TryCompress compresses. The 20000-byte file falls below MinSize 20001 and above
    /// MaxSize 19999; an extension set of only csv, a MaxRatio of 0.01 or disabling also block it,
    /// and unknown content needs CompressUnknown.
    /// </summary>
    public static TheoryData<bool, Action<FileCompressionSettings>, bool> CompressionRules => new()
    {
        { false, s => s.Enabled = false, false },
        { false, s => s.MinSize = 20001, false },
        { false, s => s.MaxSize = 19999, false },
        { false, s => s.Extensions = new HashSet<string> { "csv" }, false },
        { true, _ => { }, false },
        { true, s => s.CompressUnknown = true, true },
        { false, s => s.MaxRatio = 0.01, false },
    };

    [Theory]
    [MemberData(nameof(CompressionRules))]
    public void CompressesOnlyWhatSettingsAllow(bool unknownType, Action<FileCompressionSettings> configure, bool compressed)
    {
        var source = Write("file", unknownType ? new byte[20000] : Text(20000));
        var archive = FileArchive.GetArchiveName(source);
        var settings = new FileCompressionSettings();
        configure(settings);

        Assert.Equal(compressed, FileArchive.TryCompress(source, archive, "file", settings, null));
        // A declined compression leaves no archive file behind.
        Assert.Equal(compressed, File.Exists(archive));
    }

    [Fact]
    public void ReportsIOErrorThroughCallersLogger()
    {
        var source = Write("notes.txt", Text(20000));
        var logger = new RecordingLogger();

        // The archive's folder does not exist, so writing fails; TryCompress returns false and
        // logs the exception with the source path.
        Assert.False(FileArchive.TryCompress(source, Path.Combine(_directory.FullName, "missing", "notes.txt.zip"), "notes.txt", new FileCompressionSettings(), logger));

        Assert.Equal($"Can not compress {source}", logger.Message);
        Assert.IsType<DirectoryNotFoundException>(logger.Exception);
    }

    [Fact]
    public void ReadsOnlyArchivesOfSingleEntry()
    {
        var plain = Write("plain.txt", Text(100));
        var archive = Path.Combine(_directory.FullName, "two.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            zip.CreateEntry("a");
            zip.CreateEntry("b");
        }

        // -1 marks both a file that is no zip and a zip with two entries; OpenRead gives null for
        // the latter, while Extract throws.
        Assert.Equal(-1, FileArchive.GetLength(plain));
        Assert.Equal(-1, FileArchive.GetLength(archive));
        Assert.Null(FileArchive.OpenRead(archive));
        Assert.Throws<InvalidDataException>(() => FileArchive.Extract(archive, plain));
    }

    private string Write(string name, byte[] content)
    {
        var path = Path.Combine(_directory.FullName, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    private string Compress(byte[] content)
    {
        var source = Write("stored.txt", content);
        var archive = FileArchive.GetArchiveName(source);
        Assert.True(FileArchive.TryCompress(source, archive, "stored.txt", new FileCompressionSettings(), null));
        return archive;
    }

    private static byte[] Text(int length, string line = "a line of the stored text\n")
    {
        // The loop overshoots by less than one line, so this capacity is enough; ToString(0,
        // length) trims to the exact length, and ASCII keeps one byte per character.
        var builder = new StringBuilder(length + line.Length);
        while (builder.Length < length) builder.Append(line);
        return Encoding.ASCII.GetBytes(builder.ToString(0, length));
    }

    private static byte[] ReadAll(Stream stream)
    {
        var content = new MemoryStream();
        stream.CopyTo(content);
        return content.ToArray();
    }

    /// <summary>
    /// Keeps only the last reported error.
    /// </summary>
    private sealed class RecordingLogger : ILocalLogger
    {
        public string Message { get; private set; }

        public Exception Exception { get; private set; }

        public void Error(string message, Exception exception) => (Message, Exception) = (message, exception);
    }
}
