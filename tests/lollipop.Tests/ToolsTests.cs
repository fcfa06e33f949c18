/*
 * Tests how Tools fetches packages and runs programs. Get downloads a package from a LocalServer
 * or reads a given stream, checks its hash and marker file, and unpacks zip or tar.xz archives
 * into a cache, returning the marker's path. Repeat calls reuse the cache, and an installed copy
 * on PATH can be preferred. Run and Capture start processes with the Tools environment, and
 * DeleteStage removes a folder only inside its root.
 */
using System.IO.Compression;

namespace lollipop.Tests;

public class ToolsTests {
    /// <summary>
    /// Zips the content folder itself, so entries sit under bin/ and a marker of bin/&lt;name&gt;
    /// points inside the archive; returns the zip's bytes.
    /// </summary>
    private static byte[] Zip(string folder, string name, string text) {
        Directory.CreateDirectory(Path.Combine(folder, "content/bin"));
        File.WriteAllText(Path.Combine(folder, "content/bin", name), text);
        ZipFile.CreateFromDirectory(Path.Combine(folder, "content"), Path.Combine(folder, "package.zip"));
        return File.ReadAllBytes(Path.Combine(folder, "package.zip"));
    }

    [Fact]
    public void AZipPackageIsDownloadedVerifiedUnpackedAndThenReusedFromTheCache() {
        using Temporary folder = new();
        using LocalServer server = new();
        byte[] zip = Zip(folder.Path, "ninja.exe", "ninja");
        server.Files["/ninja.zip"] = zip;
        // The hash is taken over exactly the served bytes, so verification passes.
        Package package = new("Ninja", server.Address + "/ninja.zip", Tools.Hash(new MemoryStream(zip)), "bin/ninja.exe");
        Reports reports = new();
        Tools tools = new(reports, _ => { });

        // False skips looking for an installed copy, which the PATH test below uses.
        string marker = tools.Get(package, folder["cache"], false);
        Assert.Equal("ninja", File.ReadAllText(marker));
        Assert.StartsWith(folder["cache"], marker);
        Assert.Contains(reports.All, report => report.Activity == "Downloading Ninja");
        // The second Get returns the same path from the cache, so the server sees only 1 request.
        Assert.Equal(marker, tools.Get(package, folder["cache"], false));
        Assert.Equal(1, server.Requests);
        // Nothing but the verified package is left in the cache.
        Assert.Single(Directory.GetDirectories(folder["cache"]));
    }

    [Fact]
    public void APackageWithAnotherHashOrWithoutItsMarkerIsRefused() {
        using Temporary folder = new();
        using LocalServer server = new();
        byte[] zip = Zip(folder.Path, "ninja.exe", "ninja");
        server.Files["/ninja.zip"] = zip;
        Tools tools = new(new Reports(), _ => { });
        Package wrong = new("Ninja", server.Address + "/ninja.zip", new string('0', 64), "bin/ninja.exe");
        // A mismatched hash is reported as an integrity failure.
        Assert.Contains("integrity", Assert.Throws<InvalidDataException>(() => tools.Get(wrong, folder["cache"], false)).Message);
        Package unmarked = wrong with { Hash = Tools.Hash(new MemoryStream(zip)), Marker = "bin/cmake.exe" };
        // A correct hash with a marker absent from the archive is refused too, and neither failure
        // leaves anything in the cache.
        Assert.Throws<InvalidDataException>(() => tools.Get(unmarked, folder["cache"], false));
        Assert.Empty(Directory.GetFileSystemEntries(folder["cache"]));
        // A 404 surfaces as HttpRequestException rather than a data error.
        Assert.Throws<HttpRequestException>(() => tools.Get(wrong with { Url = server.Address + "/missing.zip" }, folder["cache"], false));
    }

    [Fact]
    public void TheBundledClangPackageUnpacksFromItsTarXzStream() {
        using Temporary folder = new();
        using Stream stream = LauncherPackage.Resource("llvm.tar.xz");
        // The Url is only a name here: the embedded stream, handed to Get after Hash has read it,
        // supplies the bytes.
        Package llvm = new("LLVM", "llvm.tar.xz", Tools.Hash(stream), "bin/clang++.exe");
        string compiler = new Tools(new Reports(), _ => { }).Get(llvm, folder["cache"], false, stream);
        Assert.EndsWith("bin/clang++.exe", compiler);
        // The unpacked tree also holds lollipop.exe one level above bin.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(compiler)!, "../lollipop.exe")));
    }

    [Fact]
    public void AnInstalledToolOnThePathIsPreferredAndAPlainFileKeepsTheMarkerName() {
        using Temporary folder = new();
        using LocalServer server = new();
        File.WriteAllText(Directory.CreateDirectory(folder["tools"]).FullName + "/cmake.exe", "installed");
        server.Files["/cmake"] = "downloaded"u8.ToArray();
        Tools tools = new(new Reports(), _ => { });
        // PATH is split on semicolons; the first entry does not exist, and the second holds
        // cmake.exe.
        tools.EnvironmentVariables["PATH"] = folder["elsewhere"] + ";" + folder["tools"];
        Package cmake = new("CMake", server.Address + "/cmake", Tools.HashText("downloaded"), "cmake/bin/cmake.exe");
        // With true, Get returns the copy found on PATH, matched by the marker's file name
        // cmake.exe.
        Assert.Equal(folder["tools/cmake.exe"], tools.Get(cmake, folder["cache"], true));
        // With false the bare file is downloaded and saved under the marker's name, so its path
        // reads back the served text.
        Assert.Equal("downloaded", File.ReadAllText(tools.Get(cmake, folder["cache"], false)));
    }

    [Fact]
    public void RunAppliesTheEnvironmentLogsOutputWatchesAndFailsOnANonZeroExit() {
        using Temporary folder = new();
        List<string> log = [];
        List<string> output = [];
        int watched = 0;
        // Log lines may arrive from other threads, hence the lock.
        Tools tools = new(new Reports(), line => { lock (log) log.Add(line); });
        tools.EnvironmentVariables["LOLLIPOP_VALUE"] = "from the launcher";
        // The stdout line reaches the output callback and the stderr line reaches the log; the 0.6
        // s sleep lets the watch callback fire at least twice.
        IOException error = Assert.Throws<IOException>(() => tools.Run("/bin/sh", folder.Path,
            ["-c", "echo \"$LOLLIPOP_VALUE\"; echo problem >&2; sleep 0.6; exit 3"], true, output.Add, () => watched++));
        Assert.Contains("exit code 3", error.Message);
        Assert.Equal(["from the launcher"], output);
        Assert.Contains("problem", log);
        Assert.True(watched >= 2);
        // With false a non-zero exit raises nothing.
        tools.Run("/bin/sh", folder.Path, ["-c", "exit 3"], false);
        // Capture returns standard output, newline included, under the same environment.
        Assert.Equal("from the launcher\n", tools.Capture("/bin/sh", folder.Path, "-c", "echo \"$LOLLIPOP_VALUE\""));
    }

    [Fact]
    public void AStageIsDeletedOnlyInsideItsRoot() {
        using Temporary folder = new();
        Directory.CreateDirectory(folder["root/stage"]);
        Directory.CreateDirectory(folder["outside"]);
        // Neither a folder outside the root nor the root itself is deleted, and neither call
        // throws.
        Tools.DeleteStage(folder["outside"], folder["root"]);
        Tools.DeleteStage(folder["root"], folder["root"]);
        Assert.True(Directory.Exists(folder["outside"]) && Directory.Exists(folder["root"]));
        Tools.DeleteStage(folder["root/stage"], folder["root"]);
        Assert.False(Directory.Exists(folder["root/stage"]));
    }
}
