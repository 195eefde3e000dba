/*
 * Checks FileSignatureDetector on hand-built byte samples, mostly through Detect(Stream) over a
 * MemoryStream, plus a path case and a non-seekable stream. Container rows cover leading
 * signatures and the refinement of generic containers by what follows, such as zip entry names and
 * RIFF or ftyp types; text rows cover byte-order marks, markup, JSON, separated lines and control
 * or invalid bytes. A null expected extension means Detect returns null.
 */
using System.Buffers.Binary;
using System.Text;
using FileStorage.Core.Helpers;

namespace FileStorage.Core.Tests;

public class FileSignatureDetectorTests
{
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0 };

    [Fact]
    public void DetectsFromStreamRestoringPositionAndFromPath()
    {
        using var stream = new MemoryStream(new byte[] { 0 }.Concat(Png).ToArray());
        // Starting at 1, past a leading zero, shows Detect reads from the current position and
        // restores it.
        stream.Position = 1;

        Assert.Equal(new FileSignature("image/png", "png"), FileSignatureDetector.Detect(stream));
        Assert.Equal(1, stream.Position);

        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, Png);
            Assert.Equal(new FileSignature("image/png", "png"), FileSignatureDetector.Detect(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Zip puts the names after a 30-byte header, so the mimetype value or entry path picks the
    /// document kind and a plain entry stays zip; META-INF/MANIFEST.MF gives jar, or apk with
    /// AndroidManifest.xml. The unlisted RIFF type CDXA gives null. Sync rows need 0x47 at offsets
    /// 0, 188 and 376; two are not enough. Bmp needs zero reserved bytes and a DIB header size of
    /// 40.
    /// </summary>
    public static TheoryData<byte[], string> Containers => new()
    {
        { Latin1("%PDF-1.7\n"), "pdf" },
        { Zip("mimetype", "application/epub+zip"), "epub" },
        { Zip("mimetype", "application/vnd.oasis.opendocument.text"), "odt" },
        { Zip("word/document.xml"), "docx" },
        { Zip("xl/workbook.xml"), "xlsx" },
        { Zip("ppt/presentation.xml"), "pptx" },
        { Zip("META-INF/MANIFEST.MF", "AndroidManifest.xml"), "apk" },
        { Zip("META-INF/MANIFEST.MF"), "jar" },
        { Zip("data.bin"), "zip" },
        { Latin1("RIFF\0\0\0\0WAVEfmt "), "wav" },
        { Latin1("RIFF\0\0\0\0AVI LIST"), "avi" },
        { Latin1("RIFF\0\0\0\0WEBPVP8 "), "webp" },
        { Latin1("RIFF\0\0\0\0CDXA\0\0"), null },
        { Latin1("\0\0\0\u0014ftypqt  "), "mov" },
        { Latin1("\0\0\0\u0014ftypM4A "), "m4a" },
        { Latin1("\0\0\0\u0014ftypheic"), "heic" },
        { Latin1("\0\0\0\u0014ftypavif"), "avif" },
        { Latin1("\0\0\0\u0014ftyp3gp4"), "3gp" },
        { Latin1("\0\0\0\u0014ftypisom"), "mp4" },
        { Latin1("\u001A\u0045\u00DF\u00A3\u0042\u0082\u0084webm"), "webm" },
        { Latin1("\u001A\u0045\u00DF\u00A3\u0042\u0082\u0088matroska"), "mkv" },
        { Latin1("OggS\0\u0002\0\0\u0080theora"), "ogv" },
        { Latin1("OggS\0\u0002\0\0\u0001vorbis"), "ogg" },
        { Latin1("\u00FF\u00FB\u0090\0"), "mp3" },
        { Latin1("\u00FF\u00F1\u0050\u0080"), "aac" },
        { Latin1("\u00FF\u00E1\u0050\u0080"), null },
        { Sync(400, 0, 188, 376), "ts" },
        { Sync(400, 0, 188), null },
        { Bmp(reserved: 0, dibHeaderSize: 40), "bmp" },
        { Bmp(reserved: 1, dibHeaderSize: 40), null },
        { Bmp(reserved: 0, dibHeaderSize: 41), null },
    };

    public static TheoryData<byte[], string> TextRules => new()
    {
        { Latin1("\u00FF\u00FEA\0B\0\r\0\n\0"), "txt" },
        { Latin1("\u00FE\u00FF\0A\0B"), "txt" },
        { Latin1("\u00EF\u00BB\u00BF<?xml version=\"1.0\"?><a/>"), "xml" },
        { Latin1("\u00EF\u00BB\u00BF"), null },
        { Latin1("<?xml version=\"1.0\"?>\n<svg/>"), "svg" },
        { Latin1("\r\n<!DOCTYPE html><p>"), "html" },
        { Latin1(" {\"a\": [1]}\n"), "json" },
        { Latin1("[1, 2"), "txt" },
        { Latin1("a;b;c\n1"), "csv" },
        { Latin1("a;b\n1;2;3"), "txt" },
        { Latin1("\u001B[1mbold\f"), "txt" },
        { Latin1("text\u0001"), null },
        { Latin1("caf\u00E9"), null },
        { Encoding.UTF8.GetBytes(new string('中', 2731)), "txt" },
        { Encoding.UTF8.GetBytes("[" + new string('中', 2731)), "json" },
        { Array.Empty<byte>(), null },
        { new byte[] { 0, 1, 2, 3 }, null },
    };

    [Theory]
    [MemberData(nameof(Containers))]
    [MemberData(nameof(TextRules))]
    public void DetectsTypeFromContent(byte[] content, string extension)
    {
        Assert.Equal(extension, FileSignatureDetector.Detect(new MemoryStream(content))?.Extension);
    }

    [Theory]
    [InlineData(9, 0, 1024, 512, "Workbook", "xls")]
    [InlineData(12, 1, 12288, 8320, "PowerPoint Document", "ppt")]
    [InlineData(12, 5, 12288, 8192, "Workbook", "doc")]
    [InlineData(9, 0, 1024, 512, "Unknown", "doc")]
    public void RefinesOleCompoundFilesByTheirDirectory(int sectorShift, int directorySector, int length, int nameOffset, string name, string extension)
    {
        // Names are placed where a compound file's directory sector starts, (sector + 1) << shift:
        // 1 << 9 = 512, and 2 << 12 = 8192 with the name in the second 128-byte entry at 8320.
        // Sector 5 would start at 24576, past the 12288-byte content, so that Workbook row and the
        // unknown name both fall back to doc.
        var content = new byte[length];
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(content, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(content.AsSpan(30), (ushort)sectorShift);
        BinaryPrimitives.WriteInt32LittleEndian(content.AsSpan(48), directorySector);
        Encoding.Unicode.GetBytes(name).CopyTo(content, nameOffset);
        using var stream = new MemoryStream(content);

        Assert.Equal(extension, FileSignatureDetector.Detect(stream)?.Extension);
        Assert.Equal(0, stream.Position);
    }

    [Fact]
    public void DetectsIsoByItsMarkerBeyondTheSample()
    {
        // The 5-byte marker fills offsets 32769 to 32773; cutting the stream to 32773 bytes drops
        // its last byte, so detection fails.
        var content = new byte[32774];
        "CD001"u8.CopyTo(content.AsSpan(32769));

        Assert.Equal("iso", FileSignatureDetector.Detect(new MemoryStream(content))?.Extension);
        Assert.Null(FileSignatureDetector.Detect(new MemoryStream(content, 0, 32773)));
    }

    [Fact]
    public void DetectsFromNonSeekableStream()
    {
        Assert.Equal("png", FileSignatureDetector.Detect(new NonSeekableStream(Png))?.Extension);
    }

    private static byte[] Latin1(string text) => Encoding.Latin1.GetBytes(text);

    /// <summary>
    /// The signature plus 26 zero bytes fill the 30-byte zip local header, so the names sit where
    /// the first entry's file name goes.
    /// </summary>
    private static byte[] Zip(params string[] names) => Latin1("PK\u0003\u0004" + new string('\0', 26) + string.Concat(names));

    private static byte[] Sync(int length, params int[] offsets)
    {
        var content = new byte[length];
        foreach (var offset in offsets) content[offset] = 0x47;
        return content;
    }

    private static byte[] Bmp(uint reserved, uint dibHeaderSize)
    {
        var content = new byte[54];
        "BM"u8.CopyTo(content);
        BinaryPrimitives.WriteUInt32LittleEndian(content.AsSpan(6), reserved);
        BinaryPrimitives.WriteUInt32LittleEndian(content.AsSpan(14), dibHeaderSize);
        return content;
    }

    /// <summary>
    /// Reports CanSeek false, so Detect must work without seeking or restoring the position.
    /// </summary>
    private sealed class NonSeekableStream(byte[] content) : MemoryStream(content)
    {
        public override bool CanSeek => false;
    }
}
