/*
 * Reads a line-based `name = value` settings profile, checks every entry against fixed rules and
 * exposes the graphics subset, filling in defaults. The constructor parses and validates the whole
 * text and keeps it as `original`. `Save` needs that text: it refuses to write if the file on disk
 * no longer matches it. `Save` rewrites matching lines in place, keeps every other line byte for
 * byte, appends keys that were absent, then swaps the result in through a temporary file. `Save`
 * holds an exclusive lock on `launcher.lock` and requires the game to be closed.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace lollipop;

internal sealed record GraphicsField(
    string Name,
    string Label,
    string Help,
    string Default,
    string[] Choices);

internal sealed class GameSettings
{
    /// <summary>
    /// Each option is written as `value|label`. `window_size` is not a key in the profile: it
    /// stands for the `window_width` and `window_height` pair. `Default` is used when a key is
    /// absent.
    /// </summary>
    internal static readonly GraphicsField[] Fields =
    [
        new("window_size", "Window resolution",
            "Borderless fullscreen uses your desktop resolution.", "2560x1440",
            ["1280x720|1280 × 720", "1600x900|1600 × 900", "1920x1080|1920 × 1080",
             "2560x1440|2560 × 1440", "3840x2160|3840 × 2160"]),
        new("fullscreen", "Display mode", "Use a window or fill the desktop.", "true",
            ["false|Windowed", "true|Borderless fullscreen"]),
        new("vsync", "Vertical sync", "Reduces screen tearing.", "true",
            ["false|Off", "true|On"]),
        new("present_letterbox", "Aspect ratio", "Keep the original picture proportions.", "true",
            ["true|Original proportions", "false|Stretch to window"]),
        new("resolution_scale", "Render resolution", "Higher internal resolution increases GPU usage.", "2",
            ["1|1280 × 720 / Native", "2|2560 × 1440 / 2x", "3|3840 × 2160 / 3x"]),
        new("swap_post_effect", "Anti-aliasing", "Smooths jagged edges.", "none",
            ["none|Off", "fxaa|FXAA", "fxaa_extreme|FXAA / Strong"]),
        new("anisotropic_override", "Texture filtering", "Sharper textures at an angle.", "5",
            ["-1|Original", "0|Off", "2|2x", "3|4x", "4|8x", "5|16x"]),
        new("lollipop_fps", "Frame rate limit", "90 and 120 FPS gameplay is still experimental.", "60",
            ["30|30 FPS / Original", "60|60 FPS", "90|90 FPS", "120|120 FPS"]),
        new("present_dither", "Color dithering", "Reduces color banding.", "false",
            ["false|Off", "true|On"]),
    ];

    private readonly string original;
    internal readonly Dictionary<string, string> Values = [];
    /// <summary>
    /// Needs at least one whitespace character before `=`, so `a=1` is rejected. The value is
    /// either a double-quoted string with backslash escapes or an unquoted run with no whitespace
    /// or quotes. The trailing `\s*` absorbs the `\r` left by splitting CRLF text on `\n`.
    /// </summary>
    private static readonly Regex Assignment = new(
        "\\A\\s*([A-Za-z_]\\w*)\\s+=\\s*(?:\"((?:\\\\.|[^\"\\\\])*)\"|([^\\s\"]+))\\s*\\z");

    internal GameSettings(string text)
    {
        original = text;
        Dictionary<string, string> known = new();
        // A missing file arrives as null and is parsed as empty, so every value comes from the
        // defaults.
        foreach (string line in (text ?? "").Split('\n'))
            if (ReadLine(line, out string name, out string value))
            {
                // `ReadLine` renames the legacy key first, so a profile holding both
                // `lollipop_60fps` and `lollipop_fps` is rejected here as a duplicate.
                if (known.ContainsKey(name))
                    throw new InvalidDataException("The game settings profile contains a duplicate setting: " + name);
                Validate(name, value);
                known.Add(name, value);
            }
        // Width 1920 with no height gives `1920x1440`. The composed size need not be one of the
        // listed options.
        foreach (GraphicsField field in Fields)
            Values[field.Name] = field.Name == "window_size"
                ? (known.ContainsKey("window_width") ? known["window_width"] : "2560")
                    + "x" + (known.ContainsKey("window_height") ? known["window_height"] : "1440")
                : known.TryGetValue(field.Name, out string value) ? value : field.Default;
    }

    private static bool ReadLine(string line, out string name, out string value)
    {
        name = value = "";
        // Only blank lines and `#` lines are skipped. Any other line that fails the pattern
        // rejects the whole profile.
        if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) return false;
        Match match = Assignment.Match(line);
        if (!match.Success)
            throw new InvalidDataException("The game settings profile is malformed. The original file was kept.");
        name = match.Groups[1].Value;
        // A quoted value has each backslash escape reduced to the escaped character, so `a\"b`
        // becomes `a"b`. Unquoted values are taken verbatim.
        value = match.Groups[2].Success
            ? Regex.Replace(match.Groups[2].Value, "\\\\(.)", "$1")
            : match.Groups[3].Value;
        // The legacy on/off key is mapped to a frame rate: `true` becomes 60 and `false` becomes
        // 30.
        if (name == "lollipop_60fps") {
            if (value != "true" && value != "false")
                throw new InvalidDataException("The legacy frame rate setting is invalid.");
            name = "lollipop_fps";
            value = value == "true" ? "60" : "30";
        }
        return true;
    }

    private static void Validate(string name, string value)
    {
        // A name not matched by an earlier arm falls to the last arm, which accepts only the
        // listed toggles with `true` or `false`. Any other key therefore fails. For the float
        // settings, the pattern rules out forms such as `1,5` before parsing. For example,
        // `mnk_sensitivity` 0.005 fails, and a deadzone must lie between 0 and 1.
        bool valid = name switch
        {
            "window_width" => Integer(value, 640, 8192),
            "window_height" => Integer(value, 480, 8192),
            "resolution_scale" => Integer(value, 1, 8),
            "anisotropic_override" => Integer(value, -1, 5),
            "lollipop_fps" => new[] { "30", "60", "90", "120" }.Contains(value),
            "swap_post_effect" => new[] { "none", "fxaa", "fxaa_extreme" }.Contains(value),
            "mnk_sensitivity" or "left_stick_deadzone_percentage" or "right_stick_deadzone_percentage"
                => Regex.IsMatch(value, "\\A-?(?:\\d+(?:\\.\\d*)?|\\.\\d+)(?:[eE][+-]?\\d+)?\\z")
                && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                && !double.IsNaN(number) && !double.IsInfinity(number)
                && (name == "mnk_sensitivity" ? number >= 0.01 && number <= 50 : number >= 0 && number <= 1),
            "lollipop_music_volume" or "lollipop_sfx_volume" => Integer(value, 0, 10),
            _ => new[] { "fullscreen", "vsync", "present_letterbox", "present_dither",
                      "mnk_mouse", "vibration", "lollipop_subtitles", "audio_mute",
                      "lollipop_camera_invert_y", "lollipop_camera_invert_x", "lollipop_manual_aim" }
                  .Contains(name)
                  && (value == "true" || value == "false"),
        };
        if (!valid)
            throw new InvalidDataException("Unsupported game setting: " + name + " = " + value
                + ". The original file was kept.");
    }

    /// <summary>
    /// The pattern rejects forms such as `+5` or ` 5`, and values beyond the `int` range fail
    /// `TryParse`.
    /// </summary>
    private static bool Integer(string text, int minimum, int maximum) =>
        Regex.IsMatch(text ?? "", "\\A-?\\d+\\z") && int.TryParse(text, out int value)
        && value >= minimum && value <= maximum;

    internal static string PathFor(string destination) =>
        Path.Combine(destination, "user/pc-settings.toml");

    /// <summary>
    /// Returns null when the file is absent. The decoder throws on invalid UTF-8 instead of
    /// substituting characters.
    /// </summary>
    private static string Read(string path) =>
        File.Exists(path)
            ? File.ReadAllText(path, new UTF8Encoding(false, true)) : null;

    internal static GameSettings Load(string destination) =>
        new(Read(PathFor(destination)));

    internal void Save(string destination, string launcher, IDictionary<string, string> selected)
    {
        // `selected` must hold exactly the keys in `Fields`. `window_size` is split on `x`:
        // `1920x1080` yields width 1920 and height 1080, while `1920` or `1x2x3` is rejected.
        if (selected.Count != Fields.Length || Fields.Any(field => !selected.ContainsKey(field.Name)))
            throw new InvalidDataException("Choose valid graphics and display settings.");
        Dictionary<string, string> updates = [];
        foreach (var item in selected)
            if (item.Key == "window_size")
            {
                string[] size = (item.Value ?? "").Split('x');
                if (size.Length != 2)
                    throw new InvalidDataException("Choose a valid window resolution.");
                updates.Add("window_width", size[0]);
                updates.Add("window_height", size[1]);
            }
            else updates.Add(item.Key, item.Value ?? throw new InvalidDataException("Choose a valid setting."));
        // Every value is validated before anything on disk is touched.
        foreach (var update in updates)
            Validate(update.Key, update.Value);
        if (!Installer.Ready(destination) && !GameUpdate.CanUpdate(destination))
            throw new IOException("Locate an installed game before saving settings.");

        // The `using` keeps this exclusive handle until `Save` returns. Opening it throws
        // `IOException` while another holder has the file open.
        string launcherDir = Path.Combine(destination, "out/launcher");
        Directory.CreateDirectory(launcherDir);
        using FileStream exclusive = File.Open(Path.Combine(launcherDir, "launcher.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try { GameUpdate.CheckClosed(destination, launcher); }
        catch (IOException exception)
        { throw new IOException("Close the game and its other launcher before saving settings.", exception); }
        string path = PathFor(destination);
        // A missing file reads as null, so it matches only if the profile was also missing at load
        // time.
        if (Read(path) != original)
            throw new IOException("The game settings changed outside this page. Reload them before saving.");
        StringBuilder text = new();
        HashSet<string> seen = [];
        // The newline style follows the loaded text: CRLF if it contains any, otherwise LF.
        string newline = original != null && original.Contains("\r\n") ? "\r\n" : "\n";
        // The lookbehind split keeps each `\n` at the end of its piece, so untouched lines are
        // copied exactly. An updated line is rewritten as `name = "value"`, and a legacy
        // `lollipop_60fps` line becomes `lollipop_fps`.
        foreach (string line in Regex.Split(original ?? "", "(?<=\n)"))
            if (ReadLine(line, out string name, out _) && updates.ContainsKey(name))
            {
                text.Append(name + " = \"" + updates[name] + "\"");
                if (line.EndsWith("\n")) text.Append(newline);
                seen.Add(name);
            }
            else text.Append(line);
        foreach (var update in updates)
            if (!seen.Contains(update.Key))
            {
                // Keys not present in the file are appended, after first ending an unterminated
                // last line.
                if (text.Length > 0 && text[^1] != '\n') text.Append(newline);
                text.Append(update.Key + " = \"" + update.Value + "\"" + newline);
            }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The unique temporary name keeps the complete text off `path` until `File.Replace` or
        // `File.Move` swaps it in. `File.Delete` in the `finally` removes a leftover after a
        // failure and does nothing once the file has been moved.
        string transient = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(transient, text.ToString(), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(transient, path, null);
            else File.Move(transient, path);
        }
        finally { File.Delete(transient); }
    }
}
