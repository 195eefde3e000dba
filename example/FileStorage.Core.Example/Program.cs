/*
 * Copies each file named on the command line into the storage folder given first, as a zip archive
 * when FileArchive.TryCompress accepts it under default FileCompressionSettings and as a plain
 * copy otherwise, then reads every stored file back and compares it with its source. Files are
 * keyed by bare file name; sources maps each name back to its path for the comparison. The second
 * loop tells the two stored forms apart only by whether the archive exists, so the first loop
 * leaves at most one form per name.
 */
using FileStorage.Core.Helpers;
using FileStorage.Core.Interfaces.Settings;

namespace FileStorage.Core.Example;

/// <summary>
/// Stores the given files into the storage folder, compressed when the settings allow, then reads each back.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // Needs the storage folder and at least one file, otherwise prints usage and exits with 1.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: FileStorage.Core.Example STORAGE_FOLDER FILE...");
            return 1;
        }

        var storage = Directory.CreateDirectory(args[0]).FullName;
        var names = new IndexedFileList(args.Length - 1);
        var sources = new Dictionary<string, string>();
        var settings = new FileCompressionSettings();
        var logger = new ConsoleLogger();

        foreach (var file in args.Skip(1))
        {
            if (!File.Exists(file))
            {
                Console.WriteLine($"{file}: does not exist, skipped");
                continue;
            }

            var name = Path.GetFileName(file);
            // Add returns false for a name already taken, so for a/x.txt and b/x.txt only the
            // first is stored.
            if (!names.Add(name))
            {
                Console.WriteLine($"{file}: {name} is already stored, skipped");
                continue;
            }

            sources[name] = file;
            var signature = FileSignatureDetector.Detect(file);
            var type = signature == null ? "unknown type" : $"{signature.ContentType} ({signature.Extension})";

            var target = Path.Combine(storage, name);
            var archive = FileArchive.GetArchiveName(target);
            if (FileArchive.TryCompress(file, archive, name, settings, logger))
            {
                // Removes a plain copy from an earlier run so only the archive remains.
                FileArchive.TryDelete(target);
                Console.WriteLine($"{file}: {type}, stored as {Path.GetFileName(archive)}");
            }
            else
            {
                // A stale archive would otherwise be read back instead of the fresh plain copy.
                FileArchive.TryDelete(archive);
                File.Copy(file, target, true);
                Console.WriteLine($"{file}: {type}, stored as is");
            }
        }

        foreach (var name in names.GetRange(0, names.Count))
        {
            var target = Path.Combine(storage, name);
            var archive = FileArchive.GetArchiveName(target);
            var isArchive = File.Exists(archive);
            var stored = isArchive ? archive : target;
            // For an archive GetLength gives the uncompressed size, so the original length is
            // printed either way.
            var length = isArchive ? FileArchive.GetLength(archive) : new FileInfo(target).Length;

            var content = new MemoryStream();
            using (var stream = isArchive ? FileArchive.OpenRead(archive) : File.OpenRead(target))
            {
                stream.CopyTo(content);
            }

            var equal = content.ToArray().AsSpan().SequenceEqual(File.ReadAllBytes(sources[name]));
            Console.WriteLine($"{Path.GetFileName(stored)}: stored {new FileInfo(stored).Length} bytes, original {length} bytes, read back {(equal ? "equal to" : "different from")} {sources[name]}");
        }

        return 0;
    }
}
