/*
 * Checks that ExtractKit unpacks the kit embedded in the launcher and returns the same folder on a
 * second call. It also checks that SyncKit makes a destination match the kit, overwriting changed
 * files, adding missing ones and deleting extra ones.
 */
namespace lollipop.Tests;

public class LauncherPackageTests {
    [Fact]
    public void TheEmbeddedKitUnpacksOnceAndSyncsIntoAFolder() {
        using Temporary folder = new();
        string kit = LauncherPackage.ExtractKit(folder["source"]);
        Assert.Equal(kit, LauncherPackage.ExtractKit(folder["source"]));
        Assert.Contains("out_directory_path", File.ReadAllText(Path.Combine(kit, "lollipop_manifest.toml")));

        string destination = folder["out/source"];
        Directory.CreateDirectory(Path.Combine(destination, "patches"));
        File.WriteAllText(Path.Combine(destination, "patches/rexglue-fixes.patch"), "changed");
        // The kit has no such file, so SyncKit should delete it.
        File.WriteAllText(Path.Combine(destination, "stale.txt"), "gone");
        LauncherPackage.SyncKit(kit, destination);
        Assert.Equal(File.ReadAllText(Path.Combine(kit, "patches/rexglue-fixes.patch")),
            File.ReadAllText(Path.Combine(destination, "patches/rexglue-fixes.patch")));
        Assert.True(File.Exists(Path.Combine(destination, "patches/rexglue-shader-precompile.patch")));
        Assert.False(File.Exists(Path.Combine(destination, "stale.txt")));
    }
}
