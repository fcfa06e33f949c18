/*
 * Places the running launcher executable in a game installation folder and puts a desktop shortcut
 * to it. Install copies the executable to a uniquely named temporary file beside the target, then
 * replaces or moves it over the target. CreateShortcut uses the WScript.Shell COM object the same
 * way: it builds the .lnk under a temporary name and moves it over the final name. Both methods
 * delete their temporary file in a finally block. CreateShortcut refuses to run until the
 * installed executable exists at PathFor(destination).
 */
namespace lollipop;

internal static class LauncherInstallation {
    internal const string FileName = "Lollipop Chainsaw Launcher.exe";
    internal const string LegacyFileName = "Play Lollipop Chainsaw.exe";
    internal static string PathFor(string destination) => Path.Combine(destination, FileName);

    internal static void Install(string executable, string destination) {
        if (!GameUpdate.CanUpdate(destination))
            throw new IOException("Choose an installation created by this launcher.");
        string target = PathFor(destination);
        // When the launcher is already running from the installed path, there is nothing to copy.
        if (string.Equals(Path.GetFullPath(executable), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            return;
        // The random GUID suffix keeps the temporary name from colliding, because File.Copy
        // without overwrite would throw on an existing file.
        string next = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.Copy(executable, next);
            // File.Replace needs an existing target, so a first install moves the temporary file
            // instead.
            if (File.Exists(target)) File.Replace(next, target, null);
            else File.Move(next, target);
        } finally {
            // After a successful replace or move the temporary file is gone and this delete does
            // nothing; after a failure it removes the partial copy.
            File.Delete(next);
        }
    }

    internal static string CreateShortcut(string destination, string desktopDirectory) {
        if (!Installer.Ready(destination) || !File.Exists(PathFor(destination)))
            throw new IOException("Install the launcher before creating its desktop shortcut.");
        if (string.IsNullOrWhiteSpace(desktopDirectory) || !Directory.Exists(desktopDirectory))
            throw new IOException("Your desktop folder could not be found.");
        string target = Path.GetFullPath(PathFor(destination));
        string shortcut = Path.Combine(Path.GetFullPath(desktopDirectory), "Lollipop Chainsaw Recomp.lnk");
        string next = Path.Combine(Path.GetDirectoryName(shortcut)!, Guid.NewGuid().ToString("N") + ".lnk");
        // Late-bound COM: passing true to GetTypeFromProgID makes it throw if WScript.Shell is not
        // registered.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
        try {
            if (File.Exists(shortcut)) {
                dynamic old = shell.CreateShortcut(shortcut);
                try {
                    string oldTarget = old.TargetPath;
                    // An existing shortcut with this name is overwritten only when it points at
                    // this destination's current or legacy executable; any other target is
                    // rejected rather than silently replaced.
                    if (!string.Equals(oldTarget, target, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(oldTarget, Path.GetFullPath(Path.Combine(destination, LegacyFileName)), StringComparison.OrdinalIgnoreCase))
                        throw new IOException("A different desktop shortcut already uses this name. Rename it, then try again.");
                } finally {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(old);
                }
            }
            // The new link is saved under a temporary name in the same folder, so a failed save
            // leaves any existing shortcut untouched.
            dynamic link = shell.CreateShortcut(next);
            try {
                link.TargetPath = target;
                link.Arguments = "";
                link.WorkingDirectory = Path.GetFullPath(destination);
                // The ",0" suffix selects the first icon embedded in the executable.
                link.IconLocation = target + ",0";
                link.Description = "Open the Lollipop Chainsaw Recomp launcher";
                link.Save();
            } finally {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            }
            File.Move(next, shortcut, true);
            return shortcut;
        } finally {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            File.Delete(next);
        }
    }
}
