/*
 * Stores the chosen game folder as a single UTF-8 path in a small text file and reads it back with
 * strict checks. Load falls back to the older per-user file when the current one is missing and
 * returns null for anything unreadable or no longer valid. Save writes through a temporary file
 * and reports success as a bool.
 */
using System;
using System.IO;
using System.Text;

namespace lollipop;

internal static class GameLocation {
    internal static readonly string LegacyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lollipop Chainsaw Recomp", "launcher", "game-location.txt");
    internal static readonly string DataDirectory = Path.Combine(AppContext.BaseDirectory, "launcher-data");
    internal static readonly string DefaultFile = Path.Combine(DataDirectory, "game-location.txt");
    /// <summary>
    /// Caps the file at 128 KiB; a larger file is treated as invalid and is not read.
    /// </summary>
    private const int MaximumSize = 131072;

    internal static string? Load(string file, string? legacyFile = null) {
        // The fallback recurses once with no legacy file, so it cannot chain further.
        if (!File.Exists(file) && legacyFile is not null) {
            return Load(legacyFile);
        }
        try {
            if (new FileInfo(file).Length > MaximumSize) {
                return null;
            }
            // The strict decoder throws on invalid UTF-8; that exception is an ArgumentException,
            // so Load returns null.
            string folder = File.ReadAllText(file, new UTF8Encoding(false, true));
            // The text must be exactly one absolute path, so a trailing newline or a relative path
            // is rejected; this matches what Save writes.
            if (!Path.IsPathFullyQualified(folder) || folder.IndexOfAny(['\0', '\r', '\n']) >= 0) {
                return null;
            }
            folder = Path.GetFullPath(folder);
            return Directory.Exists(folder) ? folder : null;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
            return null;
        }
    }

    internal static bool Save(string file, string folder) {
        try {
            folder = Path.GetFullPath(folder);
            if (!Directory.Exists(folder)) {
                return false;
            }
            // Returns early without rewriting when the file already holds this exact path.
            if (File.Exists(file) && new FileInfo(file).Length <= MaximumSize && File.ReadAllText(file) == folder) {
                return true;
            }
            file = Path.GetFullPath(file);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The text is written to a uniquely named temporary file, which then replaces the
            // target or becomes it, so a failed write leaves the old file in place. The finally
            // block removes the temporary file if it is left behind.
            string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temporary, folder, new UTF8Encoding(false));
                if (File.Exists(file)) {
                    File.Replace(temporary, file, null);
                } else {
                    File.Move(temporary, file);
                }
            } finally {
                File.Delete(temporary);
            }
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
            return false;
        }
    }
}
