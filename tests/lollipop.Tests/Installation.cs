namespace lollipop.Tests;

/// <summary>Builds installations on disk the way a finished setup leaves them.</summary>
internal static class Installation {
    internal static readonly string Stubs = Path.Combine(AppContext.BaseDirectory, "stubs");

    /// <summary>A folder that Installer.Ready and GameUpdate.CanUpdate accept, with the stand-in game.</summary>
    internal static string Ready(string folder) {
        foreach (string directory in new[] { "game/AshGame", "game/Engine", "out/launcher", "out/build/win-amd64-release" })
            Directory.CreateDirectory(Path.Combine(folder, directory));
        File.WriteAllText(Path.Combine(folder, "game/default.xex"), "xex");
        File.WriteAllText(Path.Combine(folder, "game/AshGame/level.upk"), "level");
        File.WriteAllText(Path.Combine(folder, "out/launcher/install.id"), GameUpdate.Identity);
        File.Copy(Path.Combine(Stubs, "game/lollipop.exe"), Path.Combine(folder, "out/build/win-amd64-release/lollipop.exe"));
        return folder;
    }
}
