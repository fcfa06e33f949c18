/*
 * Drives Installer against installations built on disk. In play mode it runs the built game. A
 * shader preparation run reports the game's progress. A fresh install from a disc image unpacks
 * the SDK and then rejects a disc whose default.xex differs. The Playable helper copies runtime
 * DLLs into the tools cache folder derived from the runtime package's name, hash prefix and
 * marker, where play mode finds them. As the calls here use it, Run takes a disc path, a play flag
 * and a shader preparation flag.
 */
using System.Diagnostics;

namespace lollipop.Tests;

public class InstallerTests {
    private static string Build(string destination) => Path.Combine(destination, "out/build/win-amd64-release");

    /// <summary>
    /// A ready installation whose C++ runtime package an earlier setup left in the tools cache, as
    /// play mode needs it where the system has no new enough runtime.
    /// </summary>
    private static string Playable(Temporary folder) {
        string destination = Installation.Ready(folder["install"]);
        Package runtime = BuildToolchain.RuntimePackage;
        // The cache folder name is the package name plus the first 16 characters of its hash, and
        // the DLLs go beside the marker file rather than at the folder root.
        string cached = Path.GetDirectoryName(Path.Combine(destination, "out/tools/packages",
            runtime.Name + "-" + runtime.Hash[..16], runtime.Marker))!;
        Directory.CreateDirectory(cached);
        foreach (string dll in Directory.GetFiles(Path.Combine(Installation.Stubs, "sdk/bin"), "*.dll"))
            File.Copy(dll, Path.Combine(cached, Path.GetFileName(dll)));
        return destination;
    }

    [Fact]
    public void PlayRunsTheBuiltGame() {
        using Temporary folder = new();
        string destination = Playable(folder);
        Reports reports = new();
        new Installer("kit", destination, "launcher.exe", reports).Run("", true, false);
        // Playing writes a shader inventory that lists ./default.xex.
        Assert.Contains("./default.xex", File.ReadAllLines(Path.Combine(destination, "cache/shader-inventory.txt")));
        // The C++ runtime DLLs are copied from the tools cache beside the built game.
        Assert.True(File.Exists(Path.Combine(Build(destination), "msvcp140.dll")));
        // The game's output reaches the launcher log.
        Assert.Contains("lollipop: played", File.ReadAllText(Path.Combine(destination, "out/launcher/latest.log")));
        // Playing is reported as step 1 of 1.
        Assert.Contains(reports.All, report => report.Activity == "Game is running" && report.Step == 1 && report.Total == 1);
    }

    [Fact]
    public void PreparingShadersReportsTheGamesProgressUntilComplete() {
        using Temporary folder = new();
        string destination = Playable(folder);
        Installer installer = new("kit", destination, "launcher.exe", new Reports());
        // Preparing shaders is refused until the build has the shader-precompile-v1.ready marker,
        // and the message points to updating or rebuilding.
        Assert.Contains("Update or rebuild", Assert.Throws<IOException>(() => installer.Run("", true, true)).Message);

        File.WriteAllText(Path.Combine(Build(destination), "shader-precompile-v1.ready"), "");
        new Installer("kit", destination, "launcher.exe", new Reports()).Run("", true, false);
        Reports reports = new();
        new Installer("kit", destination, "launcher.exe", reports).Run("", true, true);
        // Once the marker exists and a play run has happened, preparation ends with a Complete
        // report of 2 / 2 at 100 percent.
        Assert.Contains(reports.All, report => report.Activity == "Complete" && report.Status == "2 / 2" && report.Percent == 100);
    }

    [Fact]
    public void InstallingUnpacksTheSdkExtractsTheDiscAndRefusesAnotherEdition() {
        using Temporary folder = new();
        Directory.CreateDirectory(folder["disc/AshGame"]);
        Directory.CreateDirectory(folder["disc/Engine"]);
        File.WriteAllText(folder["disc/default.xex"], "another edition");
        // tar packs the disc folder into the disc.iso file given to the installer; its layout is
        // as expected but default.xex holds different content.
        Process.Start("tar", ["-cf", folder["disc.iso"], "-C", folder["disc"], "default.xex", "AshGame", "Engine"]).WaitForExit();
        // The disc extraction tool is found on the PATH.
        Directory.CreateDirectory(folder["tools"]);
        File.Copy(Path.Combine(Installation.Stubs, "extract-xiso.exe"), folder["tools/extract-xiso.exe"]);
        // Prepending puts this copy ahead of any other on the PATH, and the change lasts for the
        // rest of the process.
        Environment.SetEnvironmentVariable("PATH", folder["tools"] + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        string destination = folder["install"];
        Reports reports = new();

        // Installing from the plain disc folder with the kit argument kit fails with an
        // IOException.
        Assert.Throws<IOException>(() => new Installer("kit", destination, "launcher.exe", reports).Run(folder["disc"], false, false));
        string kit = LauncherPackage.ExtractKit(folder["source"]);
        InvalidDataException error = Assert.Throws<InvalidDataException>(() =>
            new Installer(kit, destination, "launcher.exe", reports).Run(folder["disc.iso"], false, false));
        // The refusal message contains 31BE13D9.
        Assert.Contains("31BE13D9", error.Message);
        // Both runs share reports, and only the second run's two numbered steps appear, so the
        // first run failed before any step was reported.
        Assert.Equal(["Preparing game tools", "Reading your disc"], reports.All.Where(report => report.Step > 0).Select(report => report.Activity));
        // The SDK stays unpacked after the failure, with exactly one rexglue.exe.
        Assert.Single(Directory.GetFiles(Path.Combine(destination, "out/tools/sdk"), "rexglue.exe", SearchOption.AllDirectories));
        // The refused disc leaves no import-* working folder and no game folder, while
        // setup.pending keeps the installation from counting as ready.
        Assert.Empty(Directory.GetDirectories(destination, "import-*"));
        Assert.False(Directory.Exists(Path.Combine(destination, "game")));
        Assert.True(File.Exists(Path.Combine(destination, "out/launcher/setup.pending")));
        Assert.False(Installer.Ready(destination));
    }
}
