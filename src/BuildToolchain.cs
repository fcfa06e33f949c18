/*
 * Assembles a private clang-based C++ toolchain for CMake and Ninja builds without installing
 * anything system-wide. When allowed, Prepare takes each component from an existing Visual Studio
 * or Windows SDK install. Otherwise it uses a hash-pinned package obtained through Tools.Get into
 * the cache. It then writes PATH, INCLUDE, LIB and related variables into the shared Tools
 * environment and records the CMake configure arguments. PrepareRuntime and CopyRuntime separately
 * locate the C++ runtime DLLs and copy them to a destination folder. With useInstalled false, the
 * installed-tool checks here are skipped and the user's PATH is left out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;

namespace lollipop;

internal sealed class BuildToolchain {
    /// <summary>
    /// Every SDK path below, installed or packaged, is built under this exact version folder, so an
    /// installed SDK without it is not used.
    /// </summary>
    private const string SdkVersion = "10.0.26100.0";
    /// <summary>
    /// Each Package names a download, its expected hash and a marker file inside it. Callers below
    /// walk up from the path Tools.Get returns by exactly the marker's depth.
    /// </summary>
    internal static readonly Package CMakePackage = new(
        "CMake",
        "https://github.com/Kitware/CMake/releases/download/v3.31.8/cmake-3.31.8-windows-x86_64.zip",
        "81aa9964dbabd71fe02e7ec50472fd3ad56138c49944515ece9001efbff8d719",
        "cmake-3.31.8-windows-x86_64/bin/cmake.exe");
    internal static readonly Package NinjaPackage = new(
        "Ninja",
        "https://github.com/ninja-build/ninja/releases/download/v1.12.1/ninja-win.zip",
        "f550fec705b6d6ff58f2db3c374c2277a37691678d6aba463adcbb129108467a",
        "ninja.exe");
    internal static readonly Package HeadersPackage = new(
        "MSVCHeaders",
        "https://download.visualstudio.microsoft.com/download/pr/c610cd8c-801b-44b8-a80a-82cc382aeb43/852382a9aa73502b7849c1bcadfb603ba7175c4e8b60e6aba03c7de711d4ece5/Microsoft.VC.14.44.17.14.CRT.Headers.base.vsix",
        "852382a9aa73502b7849c1bcadfb603ba7175c4e8b60e6aba03c7de711d4ece5",
        "Contents/VC/Tools/MSVC/14.44.35207/include/vector");
    internal static readonly Package LibrariesPackage = new(
        "MSVCLibraries",
        "https://download.visualstudio.microsoft.com/download/pr/67cf767c-5e71-47c2-a54a-cd5631e28942/50d68caa9bba363d6209bf5fc8a572f013c9f370f6e203f36f04e3d84f5083ca/Microsoft.VC.14.44.17.14.CRT.x64.OneCore.Desktop.base.vsix",
        "50d68caa9bba363d6209bf5fc8a572f013c9f370f6e203f36f04e3d84f5083ca",
        "Contents/VC/Tools/MSVC/14.44.35207/lib/onecore/x64/msvcrt.lib");
    internal static readonly Package SdkHeadersPackage = new(
        "WindowsSDKHeaders",
        "https://api.nuget.org/v3-flatcontainer/microsoft.windows.sdk.cpp/10.0.26100.7705/microsoft.windows.sdk.cpp.10.0.26100.7705.nupkg",
        "ff455660bee071a744715a9665666fa29c07681579d3d815959a9eec5a556424",
        "c/Include/10.0.26100.0/um/Windows.h");
    internal static readonly Package SdkLibrariesPackage = new(
        "WindowsSDKLibraries",
        "https://api.nuget.org/v3-flatcontainer/microsoft.windows.sdk.cpp.x64/10.0.26100.7705/microsoft.windows.sdk.cpp.x64.10.0.26100.7705.nupkg",
        "ad6ce90ff94010699d29548b3c2b1e52c89eb81143e2199155d9a5c38001b52b",
        "c/um/x64/kernel32.Lib");
    internal static readonly Package RuntimePackage = new(
        "CppRuntime",
        "https://download.visualstudio.microsoft.com/download/pr/45d3b8dd-bced-4b37-9974-142f748d710c/4aaf54db0bfc9435f7c3660e1a00237a4b556042bfeea64bde44c2e0194e6ee5/Microsoft.VC.14.44.17.14.CRT.Redist.X64.base.vsix",
        "4aaf54db0bfc9435f7c3660e1a00237a4b556042bfeea64bde44c2e0194e6ee5",
        "Contents/VC/Redist/MSVC/14.44.35112/x64/Microsoft.VC143.CRT/msvcp140.dll");
    /// <summary>
    /// These are all the runtime DLLs that CopyRuntime copies when present; only those in
    /// RequiredRuntimeNames must exist.
    /// </summary>
    private static readonly string[] RuntimeNames = [
        "msvcp140.dll", "msvcp140_1.dll", "msvcp140_2.dll", "msvcp140_atomic_wait.dll", "msvcp140_codecvt_ids.dll",
        "vcruntime140.dll", "vcruntime140_1.dll", "vcruntime140_threads.dll", "concrt140.dll"
    ];
    private static readonly string[] RequiredRuntimeNames = ["msvcp140.dll", "msvcp140_atomic_wait.dll", "vcruntime140.dll", "vcruntime140_1.dll"];
    /// <summary>
    /// Prepare fills these with the full paths to clang++, cmake and ninja and with the -D
    /// arguments for configuring CMake.
    /// </summary>
    internal string Compiler = "";
    internal string CMake = "";
    internal string Ninja = "";
    internal readonly List<string> ConfigureArguments = [];

    /// <summary>
    /// Walks up count directory levels, so Parent("c/um/x64/kernel32.Lib", 3) gives "c".
    /// </summary>
    private static string Parent(string file, int count = 1) {
        for (int level = 0; level < count; level++) {
            file = Path.GetDirectoryName(file)!;
        }
        return file;
    }

    /// <summary>
    /// True only if all four required DLLs exist and each file version, compared on major, minor
    /// and build, is at least 14.44.35211. A 14.42 file or a 14.44.35112 file fails, so an older
    /// system runtime forces the packaged one.
    /// </summary>
    internal static bool RuntimeAvailable(string directory) {
        return RequiredRuntimeNames.All(name => {
            string file = Path.Combine(directory, name);
            if (!File.Exists(file)) {
                return false;
            }
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(file);
            return new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart) >= new Version(14, 44, 35211);
        });
    }

    /// <summary>
    /// Prefers the system directory when its runtime is new enough and leaves it untouched.
    /// Otherwise it returns the folder that holds msvcp140.dll in the downloaded redistributable.
    /// </summary>
    internal static string PrepareRuntime(Tools tools, string cache, bool useInstalled = true) {
        if (useInstalled && RuntimeAvailable(Environment.SystemDirectory)) {
            tools.Report("C++ runtime", "Using installed runtime files without changing the system", 100);
            return Environment.SystemDirectory;
        }
        return Parent(tools.Get(RuntimePackage, cache, false), 1);
    }

    internal static void CopyRuntime(string source, string destination) {
        // The check runs before anything is copied, so an incomplete source fails with nothing
        // copied. Optional DLLs are then copied only if present, overwriting existing copies.
        if (!RequiredRuntimeNames.All(name => File.Exists(Path.Combine(source, name)))) {
            throw new IOException("The C++ runtime files are incomplete. Retry to download the missing runtime package.");
        }
        Directory.CreateDirectory(destination);
        foreach (string name in RuntimeNames) {
            string file = Path.Combine(source, name);
            if (File.Exists(file)) {
                File.Copy(file, Path.Combine(destination, name), true);
            }
        }
    }

    /// <summary>
    /// Asks vswhere for every Visual Studio install that has the x64 C++ tools and keeps only the
    /// reported paths that exist. Without vswhere it returns none.
    /// </summary>
    private static string[] VisualStudios(Tools tools, string directory) {
        string tool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft Visual Studio/Installer/vswhere.exe");
        if (!File.Exists(tool)) {
            return [];
        }
        return tools.Capture(tool, directory, "-all", "-products", "*", "-requires", "Microsoft.VisualStudio.Component.VC.Tools.x86.x64", "-property", "installationPath")
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Where(Directory.Exists)
            .ToArray();
    }

    internal static BuildToolchain Prepare(Tools tools, string cache, string directory, string runtime, bool useInstalled = true) {
        BuildToolchain result = new();
        // With useInstalled off, the base PATH holds only the system and Windows folders, so the
        // user's own PATH entries are excluded.
        string fixedPath = useInstalled
            ? Environment.GetEnvironmentVariable("PATH") ?? ""
            : Environment.SystemDirectory + ";" + Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string[] installations = useInstalled ? VisualStudios(tools, directory) : [];
        string cmakeDirectories = string.Join(';', installations.SelectMany(vs => new[] {
            Path.Combine(vs, "Common7/IDE/CommonExtensions/Microsoft/CMake/CMake/bin"),
            Path.Combine(vs, "Common7/IDE/CommonExtensions/Microsoft/CMake/Ninja")
        }));
        // This first PATH puts the runtime and Visual Studio's bundled CMake and Ninja folders
        // ahead of the base. It is in effect during the Get calls below and is overwritten once
        // the chosen tool folders are known.
        tools.EnvironmentVariables["PATH"] = runtime + ";" + cmakeDirectories + ";" + fixedPath;
        // The clang package comes from an embedded resource, so its expected hash is computed from
        // the same stream that is then handed to Get.
        using (Stream stream = LauncherPackage.Resource("llvm.tar.xz")) {
            Package llvm = new("LLVM", "llvm.tar.xz", Tools.Hash(stream), "bin/clang++.exe");
            result.Compiler = tools.Get(llvm, cache, useInstalled, stream);
        }
        result.CMake = tools.Get(CMakePackage, cache, useInstalled);
        result.Ninja = tools.Get(NinjaPackage, cache, useInstalled);
        // Picks an installed 14.44 toolset that has both include/vector and x64 msvcrt.lib. Names
        // are compared as text, so 14.44.35211 wins over 14.44.35207. If none qualifies, the
        // headers and libraries packages are used instead.
        string? msvc = installations
            .Select(vs => Path.Combine(vs, "VC/Tools/MSVC"))
            .Where(Directory.Exists)
            .SelectMany(Directory.GetDirectories)
            .Where(path => {
                string version = Path.GetFileName(path);
                return version.StartsWith("14.44.") && File.Exists(Path.Combine(path, "include/vector")) && File.Exists(Path.Combine(path, "lib/x64/msvcrt.lib"));
            })
            .OrderByDescending(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        string includeDirectory = msvc is null ? Parent(tools.Get(HeadersPackage, cache, false), 1) : Path.Combine(msvc, "include");
        string libraryDirectory = msvc is null ? Parent(tools.Get(LibrariesPackage, cache, false), 1) : Path.Combine(msvc, "lib/x64");
        string? sdk = null;
        // An installed SDK counts only if its headers, its libraries and the rc and mt tools all
        // exist for SdkVersion. Otherwise both SDK halves come from packages.
        if (useInstalled) {
            using RegistryKey? installed = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Kits\Installed Roots");
            if (installed?.GetValue("KitsRoot10") is string kits && File.Exists(Path.Combine(kits, "Include", SdkVersion, "um/Windows.h")) && File.Exists(Path.Combine(kits, "Include", SdkVersion, "ucrt/stdlib.h")) && File.Exists(Path.Combine(kits, "Lib", SdkVersion, "um/x64/kernel32.lib")) && File.Exists(Path.Combine(kits, "Lib", SdkVersion, "ucrt/x64/ucrt.lib")) && File.Exists(Path.Combine(kits, "bin", SdkVersion, "x64/rc.exe")) && File.Exists(Path.Combine(kits, "bin", SdkVersion, "x64/mt.exe"))) {
                sdk = kits;
            }
        }
        // Four levels above um/Windows.h is the package root, so the Include/SdkVersion paths
        // below resolve the same way as under an installed kits root. Three levels above
        // um/x64/kernel32.Lib plays the same role for libraries.
        string sdkHeaders = sdk ?? Parent(tools.Get(SdkHeadersPackage, cache, false), 4);
        string sdkLibraries = sdk is null ? Parent(tools.Get(SdkLibrariesPackage, cache, false), 3) : Path.Combine(sdk, "Lib", SdkVersion);
        // Clang's builtin headers come first, found two levels above clang++.exe. The MSVC headers
        // and the SDK subfolders follow.
        string[] includes = [Path.Combine(Parent(result.Compiler, 2), "lib/clang/20/include"), includeDirectory, ..new[] { "ucrt", "shared", "um", "winrt", "cppwinrt" }.Select(name => Path.Combine(sdkHeaders, "Include", SdkVersion, name))];
        string[] libraries = [libraryDirectory, Path.Combine(sdkLibraries, "um/x64"), Path.Combine(sdkLibraries, "ucrt/x64")];
        tools.EnvironmentVariables["INCLUDE"] = string.Join(';', includes);
        tools.EnvironmentVariables["LIB"] = string.Join(';', libraries);
        tools.EnvironmentVariables["LIBPATH"] = "";
        // One level above the include folder is the toolset root.
        tools.EnvironmentVariables["VCToolsInstallDir"] = Parent(includeDirectory, 1);
        tools.EnvironmentVariables["VCINSTALLDIR"] = "";
        tools.EnvironmentVariables["WindowsSdkDir"] = sdkHeaders;
        tools.EnvironmentVariables["WindowsSDKVersion"] = SdkVersion;
        // These variables are set to empty in the build environment, so any values the user has
        // for these compiler and linker option variables are replaced.
        foreach (string variable in new[] { "CL", "_CL_", "LINK", "_LINK_", "CFLAGS", "CXXFLAGS", "LDFLAGS", "RCFLAGS" }) {
            tools.EnvironmentVariables[variable] = "";
        }
        // The final PATH puts the runtime, clang, CMake, Ninja and SDK tool folders ahead of the
        // base, so these copies are found before others with the same name.
        tools.EnvironmentVariables["PATH"] = string.Join(';', runtime, Parent(result.Compiler, 1), Parent(result.CMake, 1), Parent(result.Ninja, 1), Path.Combine(sdkHeaders, "bin", SdkVersion, "x64"), fixedPath);
        // -nostdinc drops clang's default header search, leaving only the -isystem list built from
        // includes. The link flags likewise select lld and only the listed library folders.
        string compile = "-nostdinc -fms-compatibility-version=19.44 -fms-runtime-lib=dll " + string.Join(' ', includes.Select(path => "-isystem " + Tools.Quote(path)));
        string link = "-nostdlib -fuse-ld=lld " + string.Join(' ', libraries.Select(path => "-Wl,/libpath:" + Tools.Quote(path)));
        // Disabling both package registries keeps find_package from using packages registered on
        // this machine.
        result.ConfigureArguments.AddRange([
            "-DCMAKE_FIND_USE_PACKAGE_REGISTRY=OFF",
            "-DCMAKE_FIND_USE_SYSTEM_PACKAGE_REGISTRY=OFF",
            "-DCMAKE_C_FLAGS=" + compile,
            "-DCMAKE_CXX_FLAGS=" + compile,
            "-DCMAKE_EXE_LINKER_FLAGS=" + link,
            "-DCMAKE_SHARED_LINKER_FLAGS=" + link,
            "-DCMAKE_MODULE_LINKER_FLAGS=" + link,
            "-DCMAKE_LINKER=" + Path.Combine(Parent(result.Compiler, 1), "lld-link.exe"),
            "-DCMAKE_RC_COMPILER=" + Path.Combine(sdkHeaders, "bin", SdkVersion, "x64/rc.exe"),
            "-DCMAKE_MT=" + Path.Combine(sdkHeaders, "bin", SdkVersion, "x64/mt.exe")
        ]);
        // CMake treats backslashes in -D values as escapes, so every argument is rewritten with
        // forward slashes; C:\cache\bin becomes C:/cache/bin.
        for (int index = 0; index < result.ConfigureArguments.Count; index++) {
            result.ConfigureArguments[index] = result.ConfigureArguments[index].Replace('\\', '/');
        }
        tools.Report("Build tools ready", "Using existing tools and private packages; no system installation", 100);
        return result;
    }
}
