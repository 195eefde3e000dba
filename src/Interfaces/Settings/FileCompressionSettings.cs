using System.IO.Compression;

namespace FileStorage.Core.Interfaces.Settings;

/// <summary>
/// The configuration of the transparent file compression.
/// </summary>
public sealed class FileCompressionSettings
{
    /// <summary>The known extensions of the file types which compress well and should be compressed.</summary>
    public static readonly IReadOnlyCollection<string> DefaultExtensions = new[]
    {
        "txt", "csv", "json", "xml", "html", "svg", "rtf", "ps",
        "doc", "xls", "ppt", "msg",
        "bmp", "tif", "ico", "psd",
        "wav", "tar", "sqlite", "exe", "wasm", "ttf", "otf",
    };

    /// <summary>Set it to <see langword="false" /> to store all the files without the compression at all.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The files smaller than this value are stored without the compression.</summary>
    public long MinSize { get; set; } = 0x1000L;

    /// <summary>The files larger than this value are stored without the compression.</summary>
    public long MaxSize { get; set; } = 0x10000000L;

    /// <summary>
    /// A compressed file is kept only when its size is at most <c>original size * MaxRatio</c>.
    /// Otherwise, the original file is stored instead.
    /// </summary>
    public double MaxRatio { get; set; } = 0.9;

    public CompressionLevel Level { get; set; }

    /// <summary>The extensions, which are compressed.</summary>
    public HashSet<string> Extensions { get; set; } = new HashSet<string>(DefaultExtensions, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When set to <see langword="true" />, the files with the unrecognized type are compressed too.
    /// </summary>
    public bool CompressUnknown { get; set; }
}
