/*
 * Unpacks the SDK archive that is embedded in the launcher into out/tools/sdk of the destination.
 * The folder is named by GameUpdate.SdkId, so it changes with the commit the kit pins and with
 * either patch. Tools.Get stages the archive and moves it into place, and an SDK already unpacked
 * under that name is reused. The SDK holds bin/ (rexglue.exe and the C++ runtime DLLs) and
 * lib/cmake/rexglue.
 */
namespace lollipop;

internal static class SdkPackage {
    internal static string Install(string kit, string destination) {
        string commit = File.ReadAllText(Path.Combine(kit, "sdk-commit.txt")).Trim();
        using Stream stream = LauncherPackage.Resource("rexglue-sdk.zip");
        Package sdk = new(GameUpdate.SdkId(kit, commit), "rexglue-sdk.zip", Tools.Hash(stream), "bin/rexglue.exe");
        string marker = new Tools(new Progress<InstallProgress>(), _ => { }).Get(sdk, Path.Combine(destination, "out/tools/sdk"), false, stream);
        // The marker lies two levels below the SDK folder.
        return Path.GetDirectoryName(Path.GetDirectoryName(marker))!;
    }
}
