/*
 * Tests how releases are checked and how the launcher updates itself. Versions are compared, the
 * latest release is read as JSON served by a LocalServer, and the launcher asset is chosen and
 * downloaded with size and hash checks. Completing an update swaps the launcher file and starts
 * the new one.
 */
using System.Diagnostics;
using System.Text;

namespace lollipop.Tests;

public class ReleasesTests {
    [Theory]
    [InlineData("v1.4.1", "v1.4.0", true)]
    [InlineData("v1.10.0", "v1.9.9", true)]
    [InlineData("1.4.0.0", "v1.4", false)]
    [InlineData("v1.4.0", "1.4.0.1", false)]
    [InlineData("2.0.0-beta+abc", "1.9", true)]
    public void IsNewerComparesTagsAndVersionsByNumber(string version, string than, bool newer) =>
        Assert.Equal(newer, Releases.IsNewer(version, than));

    [Fact]
    public void TheLatestReleaseIsReadFromTheApiAndItsLauncherAssetDownloaded() {
        using Temporary folder = new();
        using LocalServer server = new();
        // Points the release lookup at the local server; with nothing served yet the request gets
        // 404, and Latest returns null instead of throwing.
        Environment.SetEnvironmentVariable("LOLLIPOP_RELEASES_API", server.Address);
        Assert.Null(Releases.Latest());

        byte[] launcher = "a newer launcher"u8.ToArray();
        string hash = Tools.Hash(new MemoryStream(launcher));
        string url = "https://github.com/solroro/lollipop-chainsaw-recomp/releases/download/v9.0.0/" + LauncherUpdate.AssetName;
        // Size and digest (Tools.Hash after sha256:) match the launcher bytes, so the download
        // below passes both checks.
        server.Files["/repos/solroro/lollipop-chainsaw-recomp/releases/latest"] = Encoding.UTF8.GetBytes($$"""
            {"tag_name": "v9.0.0", "body": "## Notes", "assets": [
              {"name": "{{LauncherUpdate.AssetName}}", "browser_download_url": "{{url}}", "size": {{launcher.Length}}, "digest": "sha256:{{hash}}"}]}
            """);
        Release release = Releases.Latest()!;
        Assert.Equal("## Notes", release.Body);
        Assert.True(Releases.IsNewer(release.Tag, Releases.GameVersion));
        ReleaseAsset asset = LauncherUpdate.Asset(release);
        Assert.Equal(url, asset.Url);
        // Changing only the tag, so it no longer matches the one in the asset URL, makes Asset
        // throw, as does a duplicated asset.
        Assert.Throws<InvalidDataException>(() => LauncherUpdate.Asset(release with { Tag = "v9.0.1" }));
        Assert.Throws<InvalidDataException>(() => LauncherUpdate.Asset(release with { Assets = [asset, asset] }));

        // The asset's own address is GitHub's; here the same file comes from this machine.
        server.Files["/launcher.exe"] = launcher;
        Tools tools = new(new Reports(), _ => { });
        string downloaded = LauncherUpdate.Download(asset with { Url = server.Address + "/launcher.exe" }, tools, folder["updates"]);
        Assert.Equal(launcher, File.ReadAllBytes(downloaded));
        // Size 1 disagrees with the bytes served, so the download is refused.
        Assert.Throws<InvalidDataException>(() => LauncherUpdate.Download(asset with { Url = server.Address + "/launcher.exe", Size = 1 }, tools, folder["updates"]));
    }

    [Fact]
    public void CompletingAnUpdateReplacesTheOldLauncherAndStartsTheNewOne() {
        using Temporary folder = new();
        // The new launcher is a shell script that writes started.txt in the temporary folder when
        // run.
        File.WriteAllText(folder["new.exe"], "#!/bin/sh\necho started > started.txt\n");
        File.SetUnixFileMode(folder["new.exe"], UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(folder["Launcher.exe"], "old");
        string hash = Tools.HashFile(folder["new.exe"]);
        using Process exited = Process.Start("true")!;
        exited.WaitForExit();
        string pid = exited.Id.ToString();

        // A wrong hash or a relative launcher path is refused, leaving the old launcher untouched.
        Assert.Throws<InvalidDataException>(() => LauncherUpdate.Complete([LauncherUpdate.Command, folder["Launcher.exe"], pid, folder["new.exe"], new string('0', 64)]));
        Assert.Throws<InvalidDataException>(() => LauncherUpdate.Complete([LauncherUpdate.Command, "Launcher.exe", pid, folder["new.exe"], hash]));
        Assert.Equal("old", File.ReadAllText(folder["Launcher.exe"]));

        LauncherUpdate.Complete([LauncherUpdate.Command, folder["Launcher.exe"], pid, folder["new.exe"], hash]);
        Assert.Equal(hash, Tools.HashFile(folder["Launcher.exe"]));
        // started.txt may appear only after Complete returns, so the test polls 50 times at 100
        // ms, about five seconds.
        for (int wait = 0; wait < 50 && !File.Exists(folder["started.txt"]); wait++) Thread.Sleep(100);
        Assert.True(File.Exists(folder["started.txt"]));
        Assert.Empty(Directory.GetFiles(folder.Path, "*.tmp"));
    }
}
