/*
 * Exercises GameSettings, which reads a key = value profile kept inside an installation, exposes
 * each field's value by name and writes edited values back. Load gives each field its default when
 * no profile exists, reads the older lollipop_60fps key as lollipop_fps, and joins window width
 * and height into one size value. Save rewrites edited and renamed lines, keeps comments and
 * untouched lines as written, and adds lines it needs. It refuses to write while the game
 * executable is locked or when the profile on disk no longer matches what was loaded.
 */
namespace lollipop.Tests;

public class GameSettingsTests {
    [Fact]
    public void AMissingProfileLoadsTheRecommendedValues() {
        using Temporary folder = new();
        GameSettings settings = GameSettings.Load(folder.Path);
        Assert.All(GameSettings.Fields, field => Assert.Equal(field.Default, settings.Values[field.Name]));
    }

    [Fact]
    public void SavingRewritesEditedLinesKeepsTheRestAndReloads() {
        using Temporary folder = new();
        Installation.Ready(folder.Path);
        string path = GameSettings.PathFor(folder.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The profile has a comment, an unquoted boolean, the older frame-rate key and an unquoted
        // number, all with CRLF endings that the save keeps.
        File.WriteAllText(path, "# mine\r\nvsync = false\r\nlollipop_60fps = true\r\nmnk_sensitivity = 2\r\n");
        GameSettings settings = GameSettings.Load(folder.Path);
        // The older lollipop_60fps = true reads as a frame rate of 60, and the size is 2560x1440
        // though the profile has no window lines.
        Assert.Equal("60", settings.Values["lollipop_fps"]);
        Assert.Equal("2560x1440", settings.Values["window_size"]);

        Dictionary<string, string> values = new(settings.Values) { ["vsync"] = "true", ["window_size"] = "1920x1080" };
        settings.Save(folder.Path, "launcher.exe", values);
        string saved = File.ReadAllText(path);
        // The edited vsync line is rewritten in place with a quoted value, lollipop_60fps becomes
        // lollipop_fps, and the untouched sensitivity line keeps its original unquoted form.
        Assert.StartsWith("# mine\r\nvsync = \"true\"\r\nlollipop_fps = \"60\"\r\nmnk_sensitivity = 2\r\n", saved);
        // The size is split back into separate width and height lines, which the profile did not
        // have before.
        Assert.Contains("window_width = \"1920\"\r\nwindow_height = \"1080\"\r\n", saved);
        Assert.Equal("1920x1080", GameSettings.Load(folder.Path).Values["window_size"]);
    }

    [Fact]
    public void SavingIsRefusedWhileTheGameRunsOrTheProfileChanged() {
        using Temporary folder = new();
        Installation.Ready(folder.Path);
        GameSettings settings = GameSettings.Load(folder.Path);
        Dictionary<string, string> values = new(settings.Values);
        // A running game holds its executable open.
        using (File.Open(Path.Combine(folder.Path, "out/build/win-amd64-release/lollipop.exe"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Contains("Close the game", Assert.Throws<IOException>(() => settings.Save(folder.Path, "launcher.exe", values)).Message);
        // The refused save leaves no profile behind.
        Assert.False(File.Exists(GameSettings.PathFor(folder.Path)));

        Directory.CreateDirectory(Path.Combine(folder.Path, "user"));
        // Writing the profile after Load makes the loaded copy stale.
        File.WriteAllText(GameSettings.PathFor(folder.Path), "vsync = true\n");
        Assert.Contains("changed outside", Assert.Throws<IOException>(() => settings.Save(folder.Path, "launcher.exe", values)).Message);
        // A size with no height part throws InvalidDataException even though the profile is stale
        // here, so values are checked before the change on disk.
        Assert.Throws<InvalidDataException>(() => settings.Save(folder.Path, "launcher.exe", new Dictionary<string, string>(values) { ["window_size"] = "1920" }));
    }

    /// <summary>
    /// Each text breaks one rule: no spaces around the equals sign, a boolean that is neither true
    /// nor false, a window width of 100, both the new and the older frame-rate keys, and a key no
    /// field knows.
    /// </summary>
    [Theory]
    [InlineData("vsync=true")]
    [InlineData("vsync = maybe")]
    [InlineData("window_width = 100")]
    [InlineData("lollipop_fps = 60\nlollipop_60fps = true")]
    [InlineData("unknown_key = true")]
    public void AnInvalidProfileIsRefused(string text) =>
        Assert.Throws<InvalidDataException>(() => new GameSettings(text));
}
