/*
 * Updates the launcher using two processes. The running launcher accepts exactly one release asset
 * and checks its URL, size and digest format. It then downloads and rehashes the file, rejects
 * builds failing the version check, copies its own executable beside the download as updater.exe,
 * and starts that copy with five arguments. Complete expects exactly those arguments: it validates
 * them, rehashes the download, waits for the old process to exit, swaps the file in through
 * Replace and starts the new launcher. The hash is rechecked at each hand-off between steps.
 */
using System.Text.RegularExpressions;

namespace lollipop;

/// <summary>Verifies and replaces a portable launcher after the current one exits.</summary>
internal static class LauncherUpdate {
    internal const string Command = "--finish-launcher-update";
    internal const string AssetName = "Lollipop-Chainsaw-Launcher.exe";

    /// <summary>Uses this release's SHA-256-pinned GitHub asset.</summary>
    internal static ReleaseAsset Asset(Release release) {
        // A null asset list counts as empty, and null entries are skipped; requiring exactly one
        // match also rejects duplicate names.
        ReleaseAsset[] matches = (release.Assets ?? [])
            .Where(asset => asset?.Name == AssetName)
            .ToArray();
        if (matches.Length != 1)
            throw new InvalidDataException("This release does not contain a Windows launcher. Open View release to check its downloads.");
        var asset = matches[0];
        // The URL must match this tag's download path exactly; for example, tag v1.2 gives
        // …/releases/download/v1.2/Lollipop-Chainsaw-Launcher.exe.
        string expected = "https://github.com/solroro/lollipop-chainsaw-recomp/releases/download/" + Uri.EscapeDataString(release.Tag) + "/" + AssetName;
        // The digest must be "sha256:" followed by exactly 64 lowercase hex characters; \A and \z
        // anchor the whole string, so even a trailing newline fails.
        if (asset.Url != expected || asset.Size <= 0 || asset.Digest is null || !Regex.IsMatch(asset.Digest, @"\Asha256:[0-9a-f]{64}\z"))
            throw new InvalidDataException("The launcher download has no valid GitHub URL or SHA-256. The current launcher was kept.");
        return asset;
    }

    internal static string Download(ReleaseAsset asset, Tools tools, string cache) {
        // Stripping the prefix leaves the 64-character hex that is compared with Tools.HashFile
        // output here and passed on to the updater.
        string hash = asset.Digest!["sha256:".Length..];
        var package = new Package("Launcher", asset.Url, hash, LauncherInstallation.FileName);
        string path = tools.Get(package, cache, false);
        if (new FileInfo(path).Length != asset.Size || Tools.HashFile(path) != hash) {
            string directory = Path.GetDirectoryName(path)!;
            // A download that fails the check is moved out of the folder it was stored in before
            // the error is raised.
            Directory.Move(directory, directory + ".invalid-" + Guid.NewGuid().ToString("N"));
            throw new InvalidDataException("The launcher download failed its integrity check. Retry the update; the current launcher was kept.");
        }
        return path;
    }

    internal static void CheckVersion(string downloaded, string current) {
        string? version = System.Diagnostics.FileVersionInfo.GetVersionInfo(downloaded).ProductVersion;
        // The current version is cut at its first '-' or '+', so "1.4.0-beta+abc" becomes "1.4.0";
        // a missing ProductVersion also throws.
        if (version is null || Releases.IsNewer(current.Split('-', '+')[0], version))
            throw new InvalidDataException("The latest published launcher is older than this build. The current launcher was kept.");
    }

    internal static System.Diagnostics.Process StartReplacement(string downloaded, string target, string hash) {
        if (Tools.HashFile(downloaded) != hash)
            throw new InvalidDataException("The downloaded launcher changed before the update.");
        string updater = Path.Combine(Path.GetDirectoryName(downloaded)!, "updater.exe");
        // Running a copy instead of this executable leaves the target file free to be replaced
        // once this process exits.
        File.Copy(Environment.ProcessPath!, updater, true);
        var start = new System.Diagnostics.ProcessStartInfo(updater) { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { Command, Path.GetFullPath(target) } };
        // The argument order (command, target, process id, download, hash) must match the indexes
        // that Complete reads.
        start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        start.ArgumentList.Add(Path.GetFullPath(downloaded));
        start.ArgumentList.Add(hash);
        return System.Diagnostics.Process.Start(start) ?? throw new IOException("Could not start the launcher update.");
    }

    internal static void Complete(string[] arguments) {
        // NumberStyles.None rejects signs and whitespace in the process id, and a download path
        // equal to the target is refused, since it would replace a file with itself.
        if (arguments.Length != 5 || arguments[0] != Command
            || !int.TryParse(arguments[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int pid) || pid <= 0 || pid == Environment.ProcessId
            || !Regex.IsMatch(arguments[4], @"\A[0-9a-f]{64}\z") || !Path.IsPathFullyQualified(arguments[1])
            || !Path.IsPathFullyQualified(arguments[3]) || !string.Equals(Path.GetExtension(arguments[1]), ".exe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFullPath(arguments[3]), Path.GetFullPath(arguments[1]), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid launcher update request.");
        if (Tools.HashFile(arguments[3]) != arguments[4])
            throw new InvalidDataException("The downloaded launcher failed its integrity check.");
        System.Diagnostics.Process? process = null;
        // GetProcessById throws ArgumentException when no such process is running, which counts as
        // already exited.
        try { process = System.Diagnostics.Process.GetProcessById(pid); } catch (ArgumentException) { }
        using (process)
            if (process is not null && !process.WaitForExit(60000))
                throw new IOException("Close the previous launcher before retrying the update.");
        Replace(arguments[3], arguments[1], arguments[4]);
        // The using statement disposes only the Process handle; the started launcher keeps
        // running.
        using var replacement = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(arguments[1]) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(arguments[1])! })
            ?? throw new IOException("The launcher was updated. Open it again to continue.");
    }

    internal static void Replace(string downloaded, string target, string hash) {
        string next = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.Copy(downloaded, next);
            // The temporary copy is hashed before the swap, so a copy that differs from the
            // verified download never reaches the target.
            if (Tools.HashFile(next) != hash) throw new InvalidDataException("The launcher copy failed its integrity check.");
            File.Replace(next, target, null);
        } finally {
            File.Delete(next);
        }
    }
}
