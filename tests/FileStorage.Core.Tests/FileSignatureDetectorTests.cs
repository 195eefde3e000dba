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
}
