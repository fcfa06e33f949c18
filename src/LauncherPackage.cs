/*
 * Unpacks a zip embedded in the launcher assembly and mirrors its contents into a destination
 * folder. ExtractKit names the extracted folder after the first 16 characters of the package hash,
 * so an unchanged package is extracted only once. It extracts into a random staging folder and
 * then renames that folder into place. SyncKit copies files that are missing or whose hash
 * differs, then deletes destination files the kit lacks.
 */
using System.IO.Compression;
using System.Reflection;

namespace lollipop;

internal static class LauncherPackage {
    internal static readonly Assembly Assembly = typeof(LauncherPackage).Assembly;

    /// <summary>
    /// A missing manifest resource throws InvalidDataException instead of returning null.
    /// </summary>
    internal static Stream Resource(string name)
        => Assembly.GetManifestResourceStream(name) ?? throw new InvalidDataException("Missing launcher resource: " + name);

    /// <summary>Copies changed files from the kit and deletes files the kit no longer has.</summary>
    internal static string SyncKit(string kit, string destination) {
        Directory.CreateDirectory(destination);
        foreach (string source in Directory.GetFiles(kit, "*", SearchOption.AllDirectories)) {
            string target = Path.Combine(destination, Path.GetRelativePath(kit, source));
            if (!File.Exists(target) || Tools.HashFile(source) != Tools.HashFile(target)) {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, true);
                // File.Copy keeps the source's write time, so this line stamps the copy with the
                // time of the sync instead.
                File.SetLastWriteTimeUtc(target, DateTime.UtcNow);
            }
        }
        // This runs after the copy pass, and it removes only files, so emptied folders stay
        // behind.
        foreach (string current in Directory.GetFiles(destination, "*", SearchOption.AllDirectories))
            if (!File.Exists(Path.Combine(kit, Path.GetRelativePath(destination, current))))
                File.Delete(current);
        return destination;
    }

    internal static string ExtractKit(string? directory = null) {
        using Stream package = Resource("kit.zip");
        string sourceRoot = directory ?? Path.Combine(GameLocation.DataDirectory, "source");
        // Hashing reads the stream to its end, which is why it is rewound before the archive opens
        // it.
        string kit = Path.Combine(sourceRoot, Tools.Hash(package)[..16]);
        if (Directory.Exists(kit)) return kit;
        Directory.CreateDirectory(sourceRoot);
        string stage = Path.Combine(sourceRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try {
            package.Position = 0;
            using (var archive = new ZipArchive(package, ZipArchiveMode.Read))
                Tools.Extract(archive, stage);
            // If another process moved its own stage to the same kit name first, the Move fails
            // and the existing kit is accepted.
            try { Directory.Move(stage, kit); } catch (IOException) { if (!Directory.Exists(kit)) throw; }
        } finally { Tools.DeleteStage(stage, sourceRoot); }
        return kit;
    }
}
