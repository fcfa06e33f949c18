/*
 * Installs, updates and starts the game inside one destination folder. Run is the entry point: it
 * picks a mode (install from an ISO, update an existing installation, or play), takes an exclusive
 * lock file under out/launcher and opens latest.log. Play mode starts the built executable and
 * returns. The other modes write setup.pending, unpack the SDK, import and verify the disc,
 * prepare the toolchain, generate code, build, stage runtime files and publish. Ready accepts a
 * folder only while no setup.pending exists, so an interrupted setup leaves the folder
 * non-startable. The tools and toolchain fields are set inside Run before the private steps that
 * use them.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace lollipop;

sealed class Installer
{
    /// <summary>
    /// ValidateGame compares this against Tools.HashFile of default.xex, and any other executable
    /// is rejected.
    /// </summary>
    const string GameHash = "a687f47d537b011600146c665e59f5d2b4d4243284799d84fee7da45cdd2df26";
    readonly string kit;
    readonly string destination;
    readonly string executable;
    readonly IProgress<InstallProgress> progress;
    /// <summary>
    /// Both fields are assigned in Run; Import, BuildGame and Play read them, so they only work
    /// after Run has set them.
    /// </summary>
    Tools tools = null!;
    BuildToolchain toolchain = null!;
    /// <summary>
    /// Never reset, so each Step call on this instance reports the next number; the install path's
    /// four calls report 1 to 4 of 4.
    /// </summary>
    int step;
    string Game => Path.Combine(destination, "game");
    string Build => Path.Combine(destination, "out/build/win-amd64-release");
    string Packages => Path.Combine(destination, "out/tools/packages");

    internal Installer(string kit, string destination, string executable, IProgress<InstallProgress> progress)
    {
        this.kit = kit;
        // Resolved once against the current directory, so every derived path and every tool
        // argument built from it is absolute.
        this.destination = Path.GetFullPath(destination);
        this.executable = executable;
        this.progress = progress;
    }

    /// <summary>
    /// Returns false for a null or empty folder; otherwise every file and directory check must pass
    /// and setup.pending must be absent.
    /// </summary>
    internal static bool Ready(string folder) => !string.IsNullOrEmpty(folder) &&
        File.Exists(Path.Combine(folder, "out/build/win-amd64-release/lollipop.exe")) &&
        File.Exists(Path.Combine(folder, "game/default.xex")) &&
        Directory.Exists(Path.Combine(folder, "game/AshGame")) &&
        Directory.Exists(Path.Combine(folder, "game/Engine")) &&
        !File.Exists(Path.Combine(folder, "out/launcher/setup.pending"));

    /// <summary>
    /// Repeating this on an owned folder is harmless, because a matching install.id returns early
    /// before the emptiness check, even when out and game already exist there. A folder with any
    /// listed entry but no matching marker throws, and only an accepted folder gets the marker
    /// written.
    /// </summary>
    internal static void Initialize(string folder)
    {
        const string Identifier = "Lollipop Chainsaw Recomp v1";
        var marker = Path.Combine(folder, "out/launcher/install.id");
        if (File.Exists(marker) && File.ReadAllText(marker) == Identifier) return;
        foreach (var existing in new[] { "out", "game", "user", "cache", "Lollipop Chainsaw Launcher.exe", "Play Lollipop Chainsaw.exe" })
        {
            var path = Path.Combine(folder, existing);
            if (File.Exists(path) || Directory.Exists(path))
                throw new IOException("This folder already contains game or setup files. Choose a new folder for this installation.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        File.WriteAllText(marker, Identifier);
    }

    internal static void ValidateGame(string folder)
    {
        // The Xbox 360-only game's executable must be build
        // 0.0.0.2 from media ID 31BE13D9; reject coincidentally
        // named AshGame/Engine folders from another build.
        var executable = Path.Combine(folder, "default.xex");
        // Checking existence first keeps HashFile from being called on a missing file.
        if (!File.Exists(executable) || Tools.HashFile(executable) != GameHash)
            throw new InvalidDataException("This disc does not match the supported Xbox 360 edition (media ID 31BE13D9, version 0.0.0.2).");
        // Only the presence of these directories is checked, not their contents.
        foreach (var directory in new[] { "AshGame", "Engine" })
            if (!Directory.Exists(Path.Combine(folder, directory)))
                throw new InvalidDataException("Missing game directory: " + directory + ". Check that your disc was fully extracted.");
    }

    /// <summary>
    /// Each report carries the caller's title, description and total together with the incremented
    /// counter.
    /// </summary>
    void Step(string title, string description, int total)
    {
        step++;
        progress.Report(new InstallProgress
        {
            Activity = title,
            Status = description,
            Step = step,
            Total = total
        });
    }

    /// <summary>
    /// Install mode requires an .iso source and claims the folder with Initialize; play mode
    /// requires Ready; update mode rejects play and shaders. Shaders only takes effect in play
    /// mode.
    /// </summary>
    internal void Run(string source, bool play, bool shaders, bool update = false)
    {
        // Captured before anything changes; Publish receives it, and the catch block uses it to
        // decide whether the old installation is startable again.
        var current = Ready(destination);
        if (update)
        {
            // The selected setup must update its own installation, never
            // import or play anything, and must prove that the installation
            // exists as one unit rather than relying on an individual file.
            if (play || shaders || !GameUpdate.CanUpdate(destination))
                throw new IOException("Choose an installation created by this setup to update or repair it.");
        }
        else if (!play)
        {
            // A playback-only launch must not recreate the installation's
            // ownership marker.
            if (!File.Exists(source) || !string.Equals(Path.GetExtension(source), ".iso", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Choose an Xbox 360 ISO file to install.");
            Initialize(destination);
        }
        else if (!Ready(destination)) throw new IOException("This installation is incomplete. Run setup first.");
        var state = Path.Combine(destination, "out/launcher");
        // The lock file lives in this directory, so it has to exist before the file is opened.
        Directory.CreateDirectory(state);
        FileStream exclusive;
        try
        {
            // FileShare.None makes a second Run on the same folder fail here, and it receives the
            // friendly message below.
            exclusive = File.Open(Path.Combine(state, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new IOException("This installation is already in use or the folder is not writable. Close the other launcher or choose another folder.");
        }
        // Stream disposal on the normal and exception paths releases the
        // launcher's exclusive installation lock.
        using (exclusive)
        {
            // Overwritten on each run; AutoFlush writes every line immediately, so the log is
            // complete up to a failure.
            using var log = new StreamWriter(Path.Combine(state, "latest.log"), false, new UTF8Encoding(false)) { AutoFlush = true };
            tools = new Tools(progress, line =>
            {
                // The lock keeps lines from overlapping callback calls from interleaving.
                lock (log) log.WriteLine(line);
            });
            try
            {
                log.WriteLine("Lollipop Chainsaw Recomp — standalone setup");
                if (update)
                {
                    // CheckClosed runs before recovery, and Ready is then re-evaluated because
                    // Recover can change which installation is in place.
                    GameUpdate.CheckClosed(destination, executable);
                    GameUpdate.Recover(destination);
                    // Rollback/recovery can restore or rename the complete
                    // installation. Revalidate its invariant before replacing it.
                    current = Ready(destination);
                    // An update reuses the imported disc, so that disc must still match the
                    // supported executable.
                    ValidateGame(Game);
                }
                if (play)
                {
                    // A plain launcher shortcut starts the already-built game
                    // immediately; useful tools are downloaded during setup.
                    if (!BuildToolchain.RuntimeAvailable(Build))
                        BuildToolchain.CopyRuntime(BuildToolchain.PrepareRuntime(tools, Packages, true), Build);
                    Step(shaders ? "Preparing shaders" : "Game is running",
                        shaders ? "Compiling the recorded shader inventory for your graphics settings." : "Close the game window to return to the launcher.",
                        1);
                    Play(shaders);
                    // Returning here skips setup.pending, so playing never marks the installation
                    // incomplete.
                    return;
                }
                // A pending setup keeps this installation non-startable even
                // if it already contains a previously playable executable.
                var pending = Path.Combine(state, "setup.pending");
                // Written before any change, so Ready reports false until the final delete.
                File.WriteAllText(pending, update ? "Updating" : "Installing");
                Step("Preparing game tools", "Unpacking the bundled SDK and runtime libraries.", 4);
                var sdkDirectory = SdkPackage.Install(kit, destination);
                var tooldir = Path.Combine(sdkDirectory, "bin");
                // Putting the SDK bin directory first means child processes find its tools ahead
                // of any others on the system PATH.
                tools.EnvironmentVariables["PATH"] = tooldir + ";" + Environment.GetEnvironmentVariable("PATH");
                // When game already exists, Import validates and reuses it instead of extracting
                // again.
                Step(Directory.Exists(Game) ? "Checking imported disc" : "Reading your disc", "Extracting and verifying your disc files.", 4);
                Import(source, tooldir);
                Step("Preparing build tools", "Reusing compatible installed tools. Missing tools are downloaded into this game folder.", 4);
                toolchain = BuildToolchain.Prepare(tools, Packages, destination, tooldir, true);
                Step("Building your game", "Compiling your Windows game and preparing its runtime files.", 4);
                BuildGame(sdkDirectory, toolchain.CMake, toolchain.Ninja, toolchain.Compiler);
                // The side-by-side DLLs are selected by the SDK version, so
                // this also refreshes files from an older runtime package.
                BuildToolchain.CopyRuntime(tooldir, GameUpdate.Stage(destination));
                // The build writes into the update stage directory, so a missing executable there
                // stops the install before publishing.
                if (!File.Exists(Path.Combine(GameUpdate.Stage(destination), "lollipop.exe"))) throw new IOException("The build did not produce a playable game.");
                LauncherInstallation.Install(executable, destination);
                // A journaled transaction; a failure leaves the original
                // complete installation authoritative after startup recovery.
                GameUpdate.Publish(destination, current);
                // Deleted only after Publish succeeds, which is what makes Ready true again.
                File.Delete(pending);
                tools.Report("Installation complete", "Ready to play", 100);
            }
            catch (Exception error)
            {
                // setup.pending is removed only for an update that began from a complete
                // installation, whose executable is back in Build and has no publish.pending left.
                // A failed first install keeps setup.pending, so Ready stays false.
                log.WriteLine(error.ToString());
                // Recovery restored the previous complete installation.
                if (update && current && File.Exists(Path.Combine(Build, "lollipop.exe")) &&
                    !File.Exists(Path.Combine(state, "publish.pending")))
                    File.Delete(Path.Combine(state, "setup.pending"));
                throw;
            }
        }
    }

    void Import(string source, string runtime)
    {
        // An existing game folder wins over source, which is then ignored.
        if (Directory.Exists(Game))
        {
            ValidateGame(Game);
            return;
        }
        if (string.IsNullOrWhiteSpace(source))
            throw new IOException("Choose an Xbox 360 ISO file to import.");
        var disc = tools.Get(Tools.Disc, Packages, true);
        // Copying the SDK runtime next to the extraction tool lets it start with those libraries.
        BuildToolchain.CopyRuntime(runtime, Path.GetDirectoryName(disc)!);
        // Extract to an unused temporary path and publish atomically. A failed
        // or interrupted extraction must never leave a half-populated Game.
        var partial = Path.Combine(destination, "import-" + Guid.NewGuid().ToString("N"));
        try
        {
            tools.Run(disc, destination, ["-x", "-s", "-d", partial, source], true);
            ValidateGame(partial);
        }
        catch
        {
            // A rejected or partial extraction is removed so a retry leaves no copy behind.
            Tools.DeleteStage(partial, destination);
            throw;
        }
        // Game does not exist at this point, so the validated folder appears under its final name
        // in a single move.
        Directory.Move(partial, Game);
    }

    /// <summary>
    /// Example: a line game_root = "old" becomes game_root = "C:/x/game", with backslashes turned
    /// into forward slashes. The evaluator inserts the path literally, so a $ in a path is not read
    /// as a group reference. Keys absent from the template are not added.
    /// </summary>
    internal static string Manifest(string template, string game, string generated)
    {
        var values = new Dictionary<string, string>
        {
            ["game_root"] = Path.GetFullPath(game).Replace('\\', '/'),
            ["file_path"] = Path.GetFullPath(Path.Combine(game, "default.xex")).Replace('\\', '/'),
            ["out_directory_path"] = Path.GetFullPath(generated).Replace('\\', '/')
        };
        // Replace only the complete top-level assignments so applying this
        // deterministic transformation to its own output is an exact no-op.
        foreach (var pair in values)
            template = Regex.Replace(template, "(?m)^" + pair.Key + @"\s*=.*$",
                match => pair.Key + " = \"" + pair.Value + "\"");
        return template;
    }

    /// <summary>
    /// Example: if CMakeCache.txt records D:/old/out/source and source is now C:/new/out/source,
    /// --fresh is added. With no cache, or no home entry in it, only the regeneration flag is
    /// returned.
    /// </summary>
    internal static List<string> GameConfigureOptions(string source, string build)
    {
        var options = new List<string> { "-DCMAKE_SUPPRESS_REGENERATION=ON" };
        var cache = Path.Combine(build, "CMakeCache.txt");
        if (File.Exists(cache))
        {
            // \r? and Trim strip line endings so the path comparison sees only the recorded
            // directory.
            var home = Regex.Match(File.ReadAllText(cache), @"(?m)^CMAKE_HOME_DIRECTORY:INTERNAL=(.+)\r?$");
            if (home.Success && !string.Equals(Path.GetFullPath(home.Groups[1].Value.Trim()), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase)) options.Add("--fresh");
        }
        return options;
    }

    void BuildGame(string sdk, string cmake, string ninja, string clangxx)
    {
        ValidateGame(Game);
        var source = LauncherPackage.SyncKit(kit, Path.Combine(destination, "out/source"));
        var build = Path.Combine(destination, "out/build/game-compile");
        Directory.CreateDirectory(build);
        var generated = Path.Combine(destination, "out/generated");
        var localManifest = Path.Combine(build, "codegen.toml");
        var manifest = Manifest(File.ReadAllText(Path.Combine(source, "lollipop_manifest.toml")), Game, generated);
        // Rewriting only when the content differs leaves the file's timestamp alone on an
        // unchanged rebuild.
        if (!File.Exists(localManifest) || File.ReadAllText(localManifest) != manifest)
            File.WriteAllText(localManifest, manifest, new UTF8Encoding(false));
        // Code generation writes into the generated directory before CMake configures the project
        // that compiles it.
        tools.Run(Path.Combine(sdk, "bin/rexglue.exe"), destination, ["codegen", localManifest], true, null, null, "Translating game code");
        // No project variable affects generated Ninja rules, so changing only
        // the game directory must not delete the reusable object directory.
        var configure = GameConfigureOptions(source, build);
        configure.AddRange(["-S", source, "-B", build,
            "-G", "Ninja", "-DCMAKE_MAKE_PROGRAM=" + ninja, "-DCMAKE_CXX_COMPILER=" + clangxx,
            "-DCMAKE_PREFIX_PATH=" + sdk, "-Drexglue_DIR=" + Path.Combine(sdk, "lib/cmake/rexglue"),
            "-DLOLLIPOP_GAME_DIR=" + Game, "-DLOLLIPOP_GENERATED_DIR=" + generated,
            "-DLOLLIPOP_MANIFEST=" + localManifest, "-DBUILD_TESTING=OFF",
            // The stable update contract: CMake/Visual Studio place every
            // configuration's executable in an existing ordinary directory.
            "-DCMAKE_RUNTIME_OUTPUT_DIRECTORY=" + GameUpdate.Stage(destination), "-DCMAKE_BUILD_TYPE=Release"]);
        // Toolchain-specific arguments follow the fixed ones.
        configure.AddRange(toolchain.ConfigureArguments);
        tools.Run(cmake, destination, configure, true, null, null, "Configuring the game");
        // Only the lollipop target is built, with six parallel jobs.
        tools.Run(cmake, destination, ["--build", build, "--target", "lollipop", "--parallel", "6"], true, null, null, "Building the game");
    }

    void Play(bool shaders)
    {
        var cache = Path.Combine(destination, "cache");
        // The play and shader modes share these arguments; shader mode appends its own.
        var arguments = new List<string> { "--game_data_root=" + Game, "--user_data_root=" + Path.Combine(destination, "user"), "--cache_root=" + cache,
            "--d3d12_pipeline_creation_threads=4", "--render_target_path_d3d12=rov" };
        var report = Path.Combine(cache, "shader-precompile-progress.txt");
        string previous = "";
        Action? watcher = null;
        if (shaders)
        {
            if (!File.Exists(Path.Combine(Build, "shader-precompile-v1.ready")))
                throw new IOException("Update or rebuild this installation before preparing shaders.");
            Directory.CreateDirectory(cache);
            // Emptying the report means a Complete line left from an earlier run cannot satisfy
            // the final check.
            File.WriteAllText(report, "");
            arguments.AddRange(["--window_hidden=true", "--lollipop_precompile_only=true",
                "--lollipop_shader_progress=" + report, "--log_file=" + Path.Combine(cache, "shader-precompile.log")]);
            // Handed to tools.Run as a callback; it skips unreadable or unchanged content and
            // reports only full well-formed lines.
            watcher = () =>
            {
                // The game writes atomically; a torn or missing read is normal.
                string text;
                try { using var reader = new StreamReader(File.Open(report, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)); text = reader.ReadToEnd(); }
                catch (IOException) { return; }
                if (text == previous) return;
                previous = text;
                // Expected form: done, total, a third number, then a status and a newline. For
                // example "120 480 0 Compiling\n" reports 25 percent with status "120 / 480".
                var match = Regex.Match(text, @"^(\d+) (\d+) (\d+) ([^\r\n]+)\r?\n$");
                if (!match.Success) return;   // never show a torn or old report as current state
                var total = double.Parse(match.Groups[2].Value);
                // A zero total reports -1 rather than dividing by zero, and Math.Min caps the
                // value at 100.
                tools.Report(match.Groups[4].Value, match.Groups[1].Value + " / " + match.Groups[2].Value, total > 0 ? (int)Math.Min(100, 100 * double.Parse(match.Groups[1].Value) / total) : -1);
            };
        }
        tools.Run(Path.Combine(Build, "lollipop.exe"), destination, arguments, true, null, watcher);
        // After the process exits, the report must show the third number as 0 and the status
        // Complete; anything else counts as unfinished.
        if (shaders && !Regex.IsMatch(File.ReadAllText(report), @"^\d+ \d+ 0 Complete\r?\n$"))
            throw new IOException("Shader preparation did not finish. Check cache/shader-precompile.log before retrying.");
    }
}
