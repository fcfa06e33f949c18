/*
 * Tests how GameUpdate moves a staged build into the release folder and how it recovers when that
 * move was cut short. Publish refuses a stage that lacks a required library, and it keeps settings
 * files that exist only in the old release. After publishing, the installed version is recorded
 * and the stage and launcher-folder leftovers are gone. Recover reads a publish.pending record
 * naming the folder the old release was moved to, puts a release back in place and clears the
 * markers, so Installer.Ready holds again.
 */
namespace lollipop.Tests;

public class GameUpdateTests {
    private static string Release(string destination) => Path.Combine(destination, "out/build/win-amd64-release");

    /// <summary>
    /// Creates the stage folder and writes the text new into each named file, so the published
    /// build can be told apart from the old one.
    /// </summary>
    private static void StageBuild(string destination, params string[] names) {
        Directory.CreateDirectory(GameUpdate.Stage(destination));
        foreach (string name in names) File.WriteAllText(Path.Combine(GameUpdate.Stage(destination), name), "new");
    }

    [Fact]
    public void PublishReplacesTheReleaseKeepingItsSettingsAndRecordsTheVersion() {
        using Temporary folder = new();
        string destination = Installation.Ready(folder.Path);
        File.WriteAllText(Path.Combine(Release(destination), "graphics.toml"), "mine");
        Assert.Equal("Unknown", Releases.InstalledVersion(destination));
        StageBuild(destination, "lollipop.exe", "rexruntime.dll");
        // Without rexgpu-xenos.dll the stage is refused and the old executable stays in place.
        Assert.Throws<IOException>(() => GameUpdate.Publish(destination, true));
        Assert.NotEqual("new", File.ReadAllText(Path.Combine(Release(destination), "lollipop.exe")));

        StageBuild(destination, "lollipop.exe", "rexruntime.dll", "rexgpu-xenos.dll");
        GameUpdate.Publish(destination, true);
        Assert.Equal("new", File.ReadAllText(Path.Combine(Release(destination), "lollipop.exe")));
        // graphics.toml exists only in the old release, yet it survives the swap.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Release(destination), "graphics.toml")));
        Assert.Equal(Releases.GameVersion, Releases.InstalledVersion(destination));
        Assert.False(Directory.Exists(GameUpdate.Stage(destination)));
        // Only install.id remains in the launcher folder, so the moved-aside old release and the
        // pending markers are gone.
        Assert.Equal(["install.id"], Directory.GetFileSystemEntries(Path.Combine(destination, "out/launcher")).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RecoverFinishesAPublishThatWasInterrupted(bool newBuildArrived) {
        using Temporary folder = new();
        string destination = Installation.Ready(folder.Path);
        string launcher = Path.Combine(destination, "out/launcher");
        // The record holds the name of the folder the old release was moved to, followed by the
        // word ready on the next line.
        string id = Guid.NewGuid().ToString("N");
        File.WriteAllText(Path.Combine(launcher, "setup.pending"), "Updating");
        File.WriteAllText(Path.Combine(launcher, "publish.pending"), id + "\nready");
        // The publish stopped after moving the old release aside, and maybe after moving the new one in.
        Directory.Move(Release(destination), Path.Combine(launcher, id));
        if (newBuildArrived) {
            StageBuild(destination, "lollipop.exe");
            Directory.Move(GameUpdate.Stage(destination), Release(destination));
        }
        // With the markers and the moved release still present, the installation does not count as
        // ready.
        Assert.False(Installer.Ready(destination));

        GameUpdate.Recover(destination);
        Assert.True(Installer.Ready(destination));
        // Recover keeps the new build when it had arrived and otherwise moves the old release
        // back.
        Assert.Equal(newBuildArrived, File.ReadAllText(Path.Combine(Release(destination), "lollipop.exe")) == "new");
        Assert.Equal(["install.id"], Directory.GetFileSystemEntries(launcher).Select(Path.GetFileName));

        // A record Recover cannot parse makes it throw an IOException.
        File.WriteAllText(Path.Combine(launcher, "publish.pending"), "not a record");
        Assert.Throws<IOException>(() => GameUpdate.Recover(destination));
    }
}
