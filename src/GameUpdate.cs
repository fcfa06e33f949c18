/*
 * Decides whether a folder holds a recognised install and checks that the game and the other
 * launcher have released their files. It also publishes a staged build through a recorded
 * transaction. `Publish` writes `publish.pending` with a random id and outcome, moves the old
 * release aside under that id, and moves staging into place. `Recover` reads that record after a
 * failure or on a later call, restores or confirms a build, and then clears the record. A record
 * left in place makes the next `Publish` throw at the `File.Move` of the record until `Recover`
 * succeeds.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace lollipop;

internal static class GameUpdate
{
    internal const string Identity = "Lollipop Chainsaw Recomp v1";

    /// <summary>
    /// Returns false for an empty path or an unreadable marker. A missing marker throws
    /// `FileNotFoundException`, an `IOException`. The marker must equal `Identity` exactly, with no
    /// trailing newline.
    /// </summary>
    internal static bool CanUpdate(string destination)
    {
        if (string.IsNullOrEmpty(destination)) return false;
        try
        {
            return File.ReadAllText(Path.Combine(destination, "out/launcher/install.id")) == Identity
                && File.Exists(Path.Combine(destination, "game/default.xex"))
                && Directory.Exists(Path.Combine(destination, "game/AshGame"))
                && Directory.Exists(Path.Combine(destination, "game/Engine"));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// The first 16 characters of a hash over the commit and the hashes of both patch files, so
    /// changing either patch changes the id.
    /// </summary>
    internal static string SdkId(string kit, string commit) =>
        Tools.HashText(commit + "\n"
            + Tools.HashFile(Path.Combine(kit, "patches/rexglue-fixes.patch")) + "\n"
            + Tools.HashFile(Path.Combine(kit, "patches/rexglue-shader-precompile.patch")))[..16];

    internal static string Stage(string destination) =>
        Path.Combine(destination, "out/build/game-staging");

    /// <summary>
    /// Checks each top-level `.exe` and `.dll` in the release folder, plus both launcher
    /// executables. The executable whose full path matches `launcher` (compared case-insensitively)
    /// is skipped.
    /// </summary>
    internal static void CheckClosed(string destination, string launcher)
    {
        string release = Path.Combine(destination, "out/build/win-amd64-release");
        if (Directory.Exists(release))
            foreach (string file in Directory.GetFiles(release))
            {
                string extension = Path.GetExtension(file);
                if (string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(extension, ".dll", StringComparison.OrdinalIgnoreCase))
                    CheckWritable(file);
            }
        foreach (string launcherFile in (string[])["Lollipop Chainsaw Launcher.exe", "Play Lollipop Chainsaw.exe"])
        {
            string file = Path.Combine(destination, launcherFile);
            if (File.Exists(file) && !string.Equals(Path.GetFullPath(file), Path.GetFullPath(launcher),
                StringComparison.OrdinalIgnoreCase)) CheckWritable(file);
        }
    }

    /// <summary>
    /// An exclusive read-write open fails while another process holds the file. The handle is
    /// closed at once. Exceptions other than `IOException` pass through unchanged.
    /// </summary>
    private static void CheckWritable(string path)
    {
        try { using FileStream file = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException)
        { throw new IOException("Close the game and its other launcher window before updating."); }
    }

    internal static void Recover(string destination)
    {
        string root = Path.Combine(destination, "out/launcher");
        string transaction = Path.Combine(root, "publish.pending");
        if (!File.Exists(transaction)) return;
        string text = File.ReadAllText(transaction);
        // The record is 32 lowercase hex digits (the `N` form of a Guid), optionally followed by a
        // newline and an outcome.
        Match match = Regex.Match(text, "\\A([0-9a-f]{32})(?:\\n(ready|incomplete|new))?\\z");
        if (!match.Success)
            throw new IOException("The update recovery record is invalid. Keep your user folder; details are in the setup log.");
        string retained = Path.Combine(root, match.Groups[1].Value);
        string outcome = match.Groups[2].Value;
        string release = Path.Combine(destination, "out/build/win-amd64-release");
        // A retained folder with no release means the new build never arrived, so the old build is
        // moved back.
        bool oldMovedBack = Directory.Exists(retained) && !Directory.Exists(release);
        if (oldMovedBack) Directory.Move(retained, release);
        // Throwing here leaves the record in place, so the next call retries the recovery.
        if (Directory.Exists(retained) && !File.Exists(Path.Combine(release, "lollipop.exe")))
            throw new IOException("The previous game build could not be recovered. Choose Repair game again.");
        // With staging gone and either an old build set aside or a fresh install, the new build is
        // the one in release.
        bool newMovedBack = !oldMovedBack && !Directory.Exists(Stage(destination))
            && (Directory.Exists(retained) || outcome == "new");
        // For example, an `incomplete` outcome whose old build was moved back keeps
        // `setup.pending`.
        if (File.Exists(Path.Combine(release, "lollipop.exe")) && (newMovedBack || outcome == "ready"))
            File.Delete(Path.Combine(root, "setup.pending"));
        // The record is removed before cleanup. A retained folder that cannot be deleted is left
        // behind, and the failure is ignored.
        File.Delete(transaction);
        try { Tools.DeleteStage(retained, root); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static void Publish(string destination, bool hadPlayableBuild)
    {
        string staging = Stage(destination);
        // The three files are checked before anything is moved, so an incomplete stage leaves
        // release untouched.
        if (!File.Exists(Path.Combine(staging, "lollipop.exe"))
            || !File.Exists(Path.Combine(staging, "rexruntime.dll"))
            || !File.Exists(Path.Combine(staging, "rexgpu-xenos.dll")))
            throw new IOException("The updated game is incomplete. The previous build was kept.");
        File.WriteAllText(Path.Combine(staging, "recomp-version.txt"), Releases.GameVersion);
        string root = Path.Combine(destination, "out/launcher");
        string release = Path.Combine(destination, "out/build/win-amd64-release");
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(Path.GetDirectoryName(release));
        // Top-level `.toml` settings from the current release overwrite those in staging. The
        // read-only attribute is cleared first so the copy can replace the file.
        if (Directory.Exists(release))
            foreach (string file in Directory.GetFiles(release, "*.toml"))
            {
                string target = Path.Combine(staging, Path.GetFileName(file));
                if (File.Exists(target)) File.SetAttributes(target, FileAttributes.Normal);
                File.Copy(file, target, true);
            }
        string id = Guid.NewGuid().ToString("N");
        string retained = Path.Combine(root, id);
        string transaction = Path.Combine(root, "publish.pending");
        // `ready` if a release exists that was playable, `incomplete` if one exists that was not,
        // and `new` if there is none.
        string outcome = Directory.Exists(release)
            ? hadPlayableBuild ? "ready" : "incomplete" : "new";
        // Writing to `.tmp` and then moving it means the record is either absent or complete.
        File.WriteAllText(transaction + ".tmp", id + "\n" + outcome);
        File.Move(transaction + ".tmp", transaction);
        if (Directory.Exists(release)) Directory.Move(release, retained);
        // If the move fails, `Recover` restores the old build before the error is rethrown. On
        // success it deletes the retained build.
        try { Directory.Move(staging, release); }
        catch { Recover(destination); throw; }
        Recover(destination);
    }
}
