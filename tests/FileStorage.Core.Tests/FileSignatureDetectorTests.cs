using System.Text;
using FileStorage.Core.Helpers;

namespace FileStorage.Core.Tests;

public class FileSignatureDetectorTests
{
    [Fact]
    public void DetectsPngFromStreamAndRestoresPosition()
    {
        using var stream = new MemoryStream(new byte[] { 0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0 });
        stream.Position = 1;

        var signature = FileSignatureDetector.Detect(stream);

        Assert.Equal(new FileSignature("image/png", "png"), signature);
        Assert.Equal(1, stream.Position);
    }

    public static TheoryData<byte[], string> TextRules => new()
    {
        { Latin1("\u00FF\u00FEA\0B\0\r\0\n\0"), "txt" },
        { Latin1("\u00FE\u00FF\0A\0B"), "txt" },
    };

    [Theory]
    [MemberData(nameof(TextRules))]
    public void DetectsText(byte[] content, string extension)
    {
        Assert.Equal(extension, FileSignatureDetector.Detect(new MemoryStream(content))?.Extension);
    }

    private static byte[] Latin1(string text) => Encoding.Latin1.GetBytes(text);
}
