namespace FileStorage.Core.Helpers;

/// <summary>
/// The detected type of the file content, see <see cref="FileSignatureDetector" />.
/// </summary>
public sealed record FileSignature(string ContentType, string Extension);
