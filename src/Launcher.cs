/*
 * Drives the launcher's single main window: it wires every button to a handler and keeps a small
 * state machine that decides what the window shows. The Screen values are Install, Update, Ready,
 * Busy and Failure, and Show() repaints all controls from that value, while RefreshPage() handles
 * the page tabs and the help overlay on top of it. Home() picks the screen from the state of the
 * chosen game folder. Long work (installing, playing, updating the launcher, checking releases)
 * runs on the thread pool and reports back through Progress<T> callbacks on the UI thread. The
 * Busy flag blocks new work and blocks closing until that work ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace lollipop;

internal sealed class Launcher {
    internal readonly Window Window;
    private readonly string kit;
    private readonly string executable;
    private readonly string locationFile;
    /// <summary>
    /// Ticks while a game step runs and redraws the step label with the time since that step began.
    /// </summary>
    private readonly DispatcherTimer timer = new();
    /// <summary>
    /// Restarted at each new step, so the shown time is per step, not for the whole run.
    /// </summary>
    private readonly Stopwatch elapsed = new();
    private Release? latest;
    private IInputElement? helpReturnFocus;
    private string stepLabel = string.Empty;
    /// <summary>
    /// Holds one of Install, Update, Ready, Busy or Failure. Show() sets it, and the click handlers
    /// branch on it.
    /// </summary>
    internal string Screen = string.Empty;
    internal string CurrentPage = "Home";
    internal string? Source;
    internal string? Destination;
    /// <summary>
    /// Set for the whole of an install, play or launcher update. Closing, new runs and folder
    /// changes are refused while it is true.
    /// </summary>
    internal bool Busy;
    internal bool CheckingUpdates;
    internal readonly GraphicsSettings Settings;

    /// <summary>
    /// When locationFile is given it replaces the default location file, and the legacy location
    /// file is then never read.
    /// </summary>
    internal Launcher(string kit, string executable, string? locationFile = null) {
        this.kit = kit;
        this.executable = executable;
        this.locationFile = locationFile ?? GameLocation.DefaultFile;
        var window = new MainWindow();
        Window = window;
        FitWorkArea(SystemParameters.WorkArea.Size);
        window.Icon = Image("lollipop.png");
        Find<Image>("BrandIcon").Source = window.Icon;
        Find<Image>("GameTitle").Source = Image("title-logo.png");
        Find<ImageBrush>("Cover").ImageSource = Image("hero.png");
        Find<TextBlock>("RecompVersion").Text = Releases.GameVersion;
        Find<TextBlock>("LauncherVersion").Text = "Launcher version: " + Releases.LauncherVersion;
        Find<TextBlock>("BundledVersion").Text = "Bundled recomp version: " + Releases.GameVersion;
        Find<TextBlock>("RepairDescription").Text = "Build recomp " + Releases.GameVersion + " from this launcher. Saves and settings are kept.";
        // Links in the notes go through OpenPath, so a failure to open one shows a message box
        // instead of throwing.
        Find<RichTextBox>("ReleaseNotes").Document = MarkdownNotes.Render(
            Releases.Resource("CHANGELOG.md"),
            uri => OpenPath(uri.AbsoluteUri));

        Find<Button>("Minimize").Click += (_, _) => window.WindowState = WindowState.Minimized;
        Find<Button>("Maximize").Click += (_, _) => window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
        Find<Button>("CloseWindow").Click += (_, _) => window.Close();
        Find<Button>("HomeNav").Click += (_, _) => SetPage("Home");
        Find<Button>("ManageNav").Click += (_, _) => SetPage("Manage");
        Find<Button>("SettingsNav").Click += (_, _) => SetPage("Settings");
        Find<Button>("UpdatesNav").Click += (_, _) => SetPage("Updates");
        Find<Button>("ManageShortcut").Click += (_, _) => SetPage("Manage");
        Find<Button>("SettingsShortcut").Click += (_, _) => SetPage("Settings");
        Find<Button>("UpdatesShortcut").Click += (_, _) => SetPage("Updates");
        Find<Button>("ChooseIso").Click += (_, _) => {
            var dialog = new OpenFileDialog {
                Title = "Choose your Xbox 360 disc image",
                Filter = "Xbox 360 disc image (*.iso)|*.iso"
            };
            if (dialog.ShowDialog(window) == true) {
                Source = dialog.FileName;
                Home();
            }
        };
        Find<Button>("ChooseFolder").Click += (_, _) => ChooseDestination();
        Find<Hyperlink>("CppTerms").Click += (_, _) => OpenPath("https://visualstudio.microsoft.com/license-terms/vs2022-ga-diagnosticbuildtools/");
        Find<Hyperlink>("SdkTerms").Click += (_, _) => OpenPath("https://aka.ms/WinSDKLicenseURL");
        // Primary has several meanings, decided by Screen. On Failure it goes back Home. On
        // Install it first moves to the Manage page. Otherwise it runs Start, for example Ready
        // gives Start(true, false, false) to play, and Install on the Manage page gives
        // Start(false, false, false) for a fresh install.
        Find<Button>("Primary").Click += (_, _) => {
            if (Screen == "Failure") {
                Home();
            } else if (Screen == "Install" && CurrentPage != "Manage") {
                SetPage("Manage");
            } else {
                Start(Screen == "Ready", false, Screen == "Update");
            }
        };
        Find<Button>("Precompile").Click += (_, _) => Start(true, true);
        Find<Button>("Update").Click += (_, _) => Start(false, false, true);
        Find<Button>("Secondary").Click += (_, _) => {
            if (Screen == "Failure") {
                OpenPath(LogPath);
            } else {
                ChooseDestination();
            }
        };
        Find<Button>("OpenInstall").Click += (_, _) => OpenPath(Destination!);
        Find<Button>("OpenSaves").Click += (_, _) => OpenPath(Path.Combine(Destination!, "user"));
        Find<Button>("CreateDesktopShortcut").Click += (_, _) => CreateDesktopShortcut();
        Find<Button>("CheckUpdates").Click += (_, _) => CheckUpdates();
        Find<Button>("UpdateLauncher").Click += (_, _) => UpdateLauncher();
        // The tag is escaped because it becomes a path segment in the release address.
        Find<Button>("ViewRelease").Click += (_, _) => OpenPath(latest is null
            ? "https://github.com/solroro/lollipop-chainsaw-recomp/releases"
            : "https://github.com/solroro/lollipop-chainsaw-recomp/releases/tag/" + Uri.EscapeDataString(latest.Tag));
        Find<Button>("Help").Click += (_, _) => SetHelp(true);
        Find<Button>("HelpClose").Click += (_, _) => SetHelp(false);
        Find<Button>("HelpDone").Click += (_, _) => SetHelp(false);
        window.PreviewKeyDown += (_, args) => {
            if (args.Key == Key.Escape && Find<Border>("HelpOverlay").Visibility == Visibility.Visible) {
                SetHelp(false);
                args.Handled = true;
            }
        };
        // Cancelling here keeps the window open mid-step. Code that must close while busy clears
        // Busy first.
        window.Closing += (_, args) => {
            if (!Busy) {
                return;
            }
            args.Cancel = true;
            MessageBox.Show(window, "Keep the launcher open until the current step finishes. " +
                "If the game is running, close its window first.", "Launcher is busy");
        };

        timer.Interval = TimeSpan.FromMilliseconds(300);
        // hh\:mm\:ss shows elapsed time such as 00:02:15. The label is "Starting" until the first
        // step report arrives.
        timer.Tick += (_, _) => Find<TextBlock>("StepStatus").Text = $"{stepLabel}  /  {elapsed.Elapsed:hh\\:mm\\:ss}";
        Settings = new GraphicsSettings(this);
        var folder = Path.GetDirectoryName(executable)!;
        // A launcher that sits inside a ready or repairable game folder uses that folder.
        // Otherwise it falls back to the remembered location.
        Destination = Installer.Ready(folder) || GameUpdate.CanUpdate(folder)
            ? folder : GameLocation.Load(this.locationFile,
                locationFile is null ? GameLocation.LegacyFile : null);
        Home();
    }

    /// <summary>
    /// Throws instead of returning null, so a control renamed in the window markup fails loudly the
    /// first time it is looked up.
    /// </summary>
    internal T Find<T>(string name) where T : class =>
        Window.FindName(name) as T ?? throw new InvalidOperationException("Missing launcher control: " + name);

    /// <summary>
    /// Shrinks the window, including its minimums, to fit the work area. For example, a height of
    /// 800 on a 720-high work area becomes 720, while widths that already fit are kept.
    /// </summary>
    internal void FitWorkArea(Size area) {
        Window.MinWidth = Math.Min(Window.MinWidth, area.Width);
        Window.MinHeight = Math.Min(Window.MinHeight, area.Height);
        Window.Width = Math.Min(Window.Width, area.Width);
        Window.Height = Math.Min(Window.Height, area.Height);
    }

    private string LogPath => Path.Combine(Destination!, "out/launcher/latest.log");

    /// <summary>
    /// OnLoad decodes the whole image before the stream is disposed. Freeze makes the bitmap
    /// immutable so WPF can share it.
    /// </summary>
    private static BitmapSource Image(string name) {
        using var stream = LauncherPackage.Resource(name);
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }

    internal void SetHelp(bool open) {
        var overlay = Find<Border>("HelpOverlay");
        // Requests for the state the overlay is already in do nothing, so the focus remembered on
        // opening is not overwritten.
        if ((overlay.Visibility == Visibility.Visible) == open) {
            return;
        }
        if (open) {
            // Remembers where focus was so closing the dialog can put the user back there.
            helpReturnFocus = Keyboard.FocusedElement ?? Find<Button>("Help");
        }
        // Disables the content behind the overlay so keyboard and mouse input stays inside the
        // dialog.
        Find<Grid>("LauncherContent").IsEnabled = !open;
        overlay.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Refreshing clears the Enter-default buttons while help is open, so Enter cannot trigger
        // Primary or SaveSettings behind the dialog.
        RefreshPage();
        if (open) {
            Find<ScrollViewer>("HelpScroll").ScrollToTop();
            FocusManager.SetFocusedElement(Find<Border>("HelpDialog"), Find<Button>("HelpDone"));
            Find<Button>("HelpDone").Focus();
            return;
        }
        // The remembered element may have been hidden or disabled meanwhile. In that case focus
        // goes to the Help button.
        if (helpReturnFocus is UIElement target && target.IsEnabled && target.IsVisible) {
            target.Focus();
        } else {
            Find<Button>("Help").Focus();
        }
        helpReturnFocus = null;
    }

    private void ChooseDestination() {
        if (Busy) {
            return;
        }
        var dialog = new OpenFolderDialog {
            Title = "Choose an existing game folder, or an empty folder for a new installation.",
            InitialDirectory = Destination ?? ""
        };
        if (dialog.ShowDialog(Window) == true) {
            Destination = dialog.FolderName;
            Home();
        }
    }

    private void OpenPath(string path) {
        try {
            // A blank path, such as a location not yet chosen, is turned into an exception so it
            // is reported through the same message box as a failed launch.
            if (string.IsNullOrWhiteSpace(path)) {
                throw new IOException("This location is not available yet.");
            }
            // Shell execution lets the system open folders in the file browser and web addresses
            // in the default browser.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        } catch (Exception error) {
            MessageBox.Show(Window, error.Message, "Could not open location");
        }
    }

    internal void SetPage(string page) {
        // Pages cannot be switched during a run, so the progress view stays visible.
        if (Screen == "Busy") {
            return;
        }
        CurrentPage = page;
        RefreshPage();
        Find<ScrollViewer>("PageScroll").ScrollToTop();
    }

    private void RefreshPage() {
        var help = Find<Border>("HelpOverlay").Visibility == Visibility.Visible;
        // Only one button gets Enter as its default. Settings gets SaveSettings, and every other
        // page gets Primary.
        Find<Button>("Primary").IsDefault = !help && CurrentPage != "Settings";
        Find<Button>("SaveSettings").IsDefault = !help && CurrentPage == "Settings" && Screen != "Busy";
        foreach (var page in new[] { "Home", "Manage", "Settings", "Updates" }) {
            Find<FrameworkElement>(page + "Page").Visibility =
                CurrentPage == page ? Visibility.Visible : Visibility.Collapsed;
            Find<Button>(page + "Nav").Tag = CurrentPage == page ? "Selected" : null;
        }
        Find<ScrollViewer>("PageScroll").Visibility =
            CurrentPage == "Settings" ? Visibility.Collapsed : Visibility.Visible;
        // On the Settings page the status texts are hidden unless a run's progress or a failure
        // needs to stay visible.
        foreach (var name in new[] { "Heading", "Description", "Location" }) {
            Find<TextBlock>(name).Visibility = CurrentPage == "Settings" &&
                Screen != "Busy" && Screen != "Failure"
                ? Visibility.Collapsed : Visibility.Visible;
        }
        Find<TextBlock>("PageHeading").Text = CurrentPage == "Home" ? "Overview" :
            CurrentPage == "Manage" ? "Manage game" :
            CurrentPage == "Settings" ? "Game settings" : "Updates";
        // Only the Install screen changes Primary by page. On Manage it says Install game and
        // needs both a disc image and a folder, and elsewhere it just leads to Manage.
        if (Screen == "Install") {
            Find<Button>("Primary").Content = CurrentPage == "Manage" ? "Install game" : "Set up game";
            Find<Button>("Primary").IsEnabled = CurrentPage != "Manage" || (Source is not null && Destination is not null);
        }
    }

    /// <summary>
    /// Central repaint. It sets Screen and every state-dependent control, clears the log and step
    /// text left from earlier runs, and finally refreshes settings and the page. Callers that
    /// change text afterwards must do so after calling it.
    /// </summary>
    internal void Show(string state, string title, string body, string? action, string? alternative, string? detail) {
        Screen = state;
        var busy = state == "Busy";
        Find<TextBlock>("Heading").Text = title;
        Find<TextBlock>("Description").Text = body;
        Find<TextBlock>("Location").Text = detail ?? "";
        Find<TextBlock>("Location").ToolTip = detail;
        Find<StackPanel>("Inputs").Visibility = state == "Install" ? Visibility.Visible : Visibility.Collapsed;
        Find<StackPanel>("GameActions").Visibility = state == "Ready" ? Visibility.Visible : Visibility.Collapsed;
        Find<CheckBox>("DesktopShortcut").IsEnabled = !busy;
        Find<CheckBox>("DesktopShortcut").Visibility =
            state is "Install" or "Update" ? Visibility.Visible : Visibility.Collapsed;
        Find<Button>("CreateDesktopShortcut").IsEnabled = state == "Ready";
        Find<TextBlock>("ShortcutStatus").Text = "";
        var precompile = Find<Button>("Precompile");
        // Shader preparation is offered only when the installed build has written its ready marker
        // file.
        precompile.IsEnabled = Destination is not null && File.Exists(Path.Combine(
            Destination, "out/build/win-amd64-release/shader-precompile-v1.ready"));
        precompile.ToolTip = precompile.IsEnabled
            ? "Prepare recorded shaders before playing to reduce compilation pauses."
            : "Apply this launcher build to enable shader preparation.";
        Find<Button>("Update").Visibility = state == "Ready" && GameUpdate.CanUpdate(Destination)
            ? Visibility.Visible : Visibility.Collapsed;
        foreach (var name in new[] { "ChooseIso", "ChooseFolder", "HomeNav", "ManageNav", "SettingsNav", "UpdatesNav",
            "ManageShortcut", "SettingsShortcut", "UpdatesShortcut" }) {
            Find<Button>(name).IsEnabled = !busy;
        }
        Find<Button>("CheckUpdates").IsEnabled = !busy && !CheckingUpdates;
        Find<Button>("UpdateLauncher").IsEnabled = !busy && !CheckingUpdates;
        Find<Button>("OpenInstall").IsEnabled = !busy && Directory.Exists(Destination);
        Find<Button>("OpenSaves").IsEnabled = !busy && Destination is not null &&
            Directory.Exists(Path.Combine(Destination, "user"));
        Find<TextBlock>("GameStatus").Text = state == "Ready" ? "Ready to play" :
            state == "Update" ? "Repair needed" :
            busy ? "Working" : state == "Failure" ? "Needs attention" : "Not installed";
        Find<System.Windows.Shapes.Ellipse>("StatusDot").Fill = new SolidColorBrush(state == "Ready" ?
            Color.FromRgb(127, 227, 176) : Color.FromRgb(255, 133, 186));
        Find<TextBlock>("InstalledBuildVersion").Text = "Installed recomp version: " + (state == "Install"
            ? "Not installed" : Releases.InstalledVersion(Destination));
        var primary = Find<Button>("Primary");
        // A null action means a run is in progress, so the button shows "Working..." and is
        // disabled.
        primary.Content = action ?? "Working...";
        primary.IsEnabled = !busy;
        Find<Button>("Secondary").Content = alternative;
        Find<Button>("Secondary").Visibility = alternative is null ? Visibility.Collapsed : Visibility.Visible;
        Find<ProgressBar>("Progress").Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Each run starts indeterminate until Progress reports a percentage.
        Find<ProgressBar>("Progress").IsIndeterminate = true;
        Find<TextBlock>("StepStatus").Visibility = Find<ProgressBar>("Progress").Visibility;
        Find<TextBlock>("StepStatus").Text = "";
        Find<Expander>("ErrorLog").Visibility = Visibility.Collapsed;
        Find<TextBox>("LogText").Clear();
        Settings.Refresh(Destination, busy);
        RefreshPage();
    }

    /// <summary>
    /// Checks the folder in priority order: a ready game first, then one that can be repaired, and
    /// install otherwise. Then it remembers the folder for the next launch.
    /// </summary>
    internal void Home() {
        Find<TextBlock>("IsoName").Text = Source is null ? "Select an ISO file" : Path.GetFileName(Source);
        Find<TextBlock>("FolderName").Text = Destination ?? "Select a game folder";
        Find<Button>("ChooseIso").ToolTip = Source;
        Find<Button>("ChooseFolder").ToolTip = Destination;
        if (Installer.Ready(Destination)) {
            Show("Ready", "Ready when you are.", "Jump back into San Romero.", "Play", "Locate game", null);
        } else if (GameUpdate.CanUpdate(Destination)) {
            Show("Update", "Let's finish your installation.",
                "Repair using this launcher build. Your imported disc, saves and settings are kept.",
                "Repair game", "Locate game", null);
        } else {
            Show("Install", "Your game starts here.", "Install your Xbox 360 copy, or locate a game you've already installed.",
                "Set up game", "Locate game", null);
        }
        if (Destination is not null && !GameLocation.Save(locationFile, Destination)) {
            // Appended after Show so it extends the description Show has just set rather than
            // being cleared by it.
            Find<TextBlock>("Description").Text += " Couldn't remember this folder for next time.";
        }
    }

    /// <summary>
    /// A negative percent means unknown: the bar turns indeterminate and keeps its last value. For
    /// example, 42 gives "activity  /  status  (42%)", and -1 drops the percentage.
    /// </summary>
    internal void Progress(string activity, string status, int percent) {
        var progress = Find<ProgressBar>("Progress");
        progress.IsIndeterminate = percent < 0;
        if (percent >= 0) {
            progress.Value = percent;
        }
        var text = activity + "  /  " + status + (percent < 0 ? "" : "  (" + percent + "%)");
        Find<TextBlock>("Location").Text = text;
        Find<TextBlock>("Location").ToolTip = text;
    }

    internal void Failure(string message) {
        // The log lives inside the game folder, so it can only be offered when a folder is known
        // and the file exists.
        var hasLog = Destination is not null && File.Exists(LogPath);
        Show("Failure", "Needs attention", message, "Back to game",
            hasLog ? "Open launcher log" : null, null);
        if (!hasLog) {
            return;
        }
        try {
            Find<TextBox>("LogText").Text = File.ReadAllText(LogPath);
        } catch (IOException error) {
            Find<TextBox>("LogText").Text = "Could not read the log: " + error.Message;
        }
        Find<Expander>("ErrorLog").Visibility = Visibility.Visible;
        Find<Expander>("ErrorLog").IsExpanded = true;
    }

    /// <summary>
    /// Null means no published release: the button then opens the release list, and the notes fall
    /// back to the bundled changelog.
    /// </summary>
    internal void ShowRelease(Release? release) {
        latest = release;
        Find<Button>("ViewRelease").Content = release is null ? "All releases" : "View release";
        Find<TextBlock>("UpdateStatus").Text = release is null
            ? "No public releases yet."
            : Releases.IsNewer(release.Tag, Releases.GameVersion)
                ? "Recomp " + release.Tag + " is available."
                : "You're up to date with the latest stable release.";
        Find<TextBlock>("UpdateDetail").Text = release is null
            ? "You're using a development build. Published releases will appear here when available."
            : "Latest stable: " + release.Tag + ". Select Update launcher to download and restart. " +
                "Apply its game build from Manage game. Saves and settings are kept.";
        Find<TextBlock>("NotesHeading").Text = release is null
            ? "What's new in this build" : "Release notes / " + release.Tag;
        var notes = release is null
            ? Releases.Resource("CHANGELOG.md")
            : string.IsNullOrWhiteSpace(release.Body)
                ? "No release notes provided." : release.Body;
        Find<RichTextBox>("ReleaseNotes").Document = MarkdownNotes.Render(notes, uri => OpenPath(uri.AbsoluteUri));
    }

    internal async void CheckUpdates() {
        var button = Find<Button>("CheckUpdates");
        // The button's enabled state is the guard, so clicks during a run or during another check
        // do nothing.
        if (!button.IsEnabled) {
            return;
        }
        CheckingUpdates = true;
        Find<Button>("UpdateLauncher").IsEnabled = false;
        button.IsEnabled = false;
        button.Content = "Checking...";
        Find<TextBlock>("UpdateStatus").Text = "Checking GitHub for a stable release...";
        try {
            // The network call runs off the UI thread, and the await resumes on the dispatcher, so
            // ShowRelease can touch controls.
            var release = await Task.Run(Releases.Latest);
            ShowRelease(release);
        } catch (Exception error) {
            Find<TextBlock>("UpdateStatus").Text = "Couldn't check for updates.";
            Find<TextBlock>("UpdateDetail").Text = "Check your connection and try again, or browse All releases. " + error.Message;
        } finally {
            CheckingUpdates = false;
            button.Content = "Check for updates";
            // Re-enables only if no run started while the check was in flight.
            button.IsEnabled = !Busy;
            Find<Button>("UpdateLauncher").IsEnabled = !Busy;
        }
    }

    internal async void UpdateLauncher() {
        if (Busy || CheckingUpdates) {
            return;
        }
        // Unsaved settings are saved first, because the launcher may close. If saving fails, the
        // update stops and the Settings page is shown.
        if (Settings.Dirty && !Settings.Save()) {
            SetPage("Settings");
            return;
        }
        Busy = true;
        Show("Busy", "Updating launcher", "Downloading the latest stable launcher. It will restart when ready.", null, null, null);
        var progress = new Progress<InstallProgress>(update => Progress(update.Activity, update.Status, update.Percent));
        try {
            var downloaded = await Task.Run(() => {
                var release = Releases.Latest() ?? throw new IOException("No stable launcher release is available yet.");
                var asset = LauncherUpdate.Asset(release);
                // The asset digest without its first seven characters is compared with the hash of
                // the running executable. If they match, the launcher is already current and null
                // is returned, so nothing is downloaded.
                if (Tools.HashFile(executable) == asset.Digest[7..]) {
                    return ((string, string)?)null;
                }
                var tools = new Tools(progress, _ => { });
                var folder = Path.Combine(GameLocation.DataDirectory, "updates");
                var path = LauncherUpdate.Download(asset, tools, folder);
                // The downloaded file's version is checked against the running launcher before
                // anything is replaced.
                LauncherUpdate.CheckVersion(path, Releases.LauncherVersion);
                return (path, asset.Digest[7..]);
            });
            if (downloaded is not null) {
                // Busy is cleared before Close, because the Closing handler would otherwise cancel
                // the close and the replacement could not take over.
                using (LauncherUpdate.StartReplacement(downloaded.Value.Item1, executable, downloaded.Value.Item2)) {
                    Busy = false;
                    Window.Close();
                }
                return;
            }
            Busy = false;
            Home();
            SetPage("Updates");
            Find<TextBlock>("UpdateStatus").Text = "You have the latest stable launcher.";
        } catch (Exception error) {
            Busy = false;
            Home();
            SetPage("Updates");
            Find<TextBlock>("UpdateStatus").Text = "Couldn't update the launcher.";
            Find<TextBlock>("UpdateDetail").Text = error.Message;
        } finally {
            Busy = false;
        }
    }

    /// <summary>
    /// desktopDirectory overrides where the shortcut goes and defaults to the user's desktop. It
    /// does nothing while busy or when the folder has no ready game.
    /// </summary>
    internal void CreateDesktopShortcut(string? desktopDirectory = null) {
        if (Busy || !Installer.Ready(Destination)) {
            return;
        }
        try {
            // Holds an exclusive lock on the folder's lock file while copying the launcher and
            // writing the shortcut. If another process holds it, opening throws and the error is
            // shown instead.
            using var _ = new FileStream(Path.Combine(Destination!, "out/launcher/launcher.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // A launcher copy is installed into the game folder only if one is not already there,
            // and the shortcut then targets that copy.
            if (!File.Exists(LauncherInstallation.PathFor(Destination!))) {
                LauncherInstallation.Install(executable, Destination!);
            }
            LauncherInstallation.CreateShortcut(Destination!,
                desktopDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            Find<TextBlock>("ShortcutStatus").Text = "Desktop shortcut created.";
        } catch (Exception error) {
            Find<TextBlock>("ShortcutStatus").Text = "Couldn't create the desktop shortcut. " + error.Message;
        }
    }

    internal async void Start(bool play, bool shaders, bool updateGame = false) {
        if (Busy) {
            return;
        }
        if (Destination is null) {
            Failure("Choose a game folder first.");
            return;
        }
        // Pending settings must be on disk before the game builds or runs. A failed save returns
        // to the Settings page without starting.
        if (Settings.Dirty && !Settings.Save()) {
            SetPage("Settings");
            return;
        }
        // Read before the run starts. A shortcut is offered only for installs and for repairs of
        // folders that were not yet ready, never for playing.
        var createDesktopShortcut = !play && !(updateGame && Installer.Ready(Destination)) &&
            Find<CheckBox>("DesktopShortcut").IsChecked == true;
        Busy = true;
        Show("Busy", play ? "Getting ready to play" : "Preparing your game", "Keep the launcher open while this finishes.",
            null, null, null);
        elapsed.Restart();
        stepLabel = "Starting";
        timer.Start();
        var progress = new Progress<InstallProgress>(update => {
            // Step 0 marks an update within the current step. Any other value starts a new step,
            // restarting the step timer and setting a label such as "Step 2 of 5".
            if (update.Step != 0) {
                elapsed.Restart();
                stepLabel = "Step " + update.Step + " of " + update.Total;
                Find<TextBlock>("Heading").Text = update.Activity;
                Find<TextBlock>("Description").Text = update.Status;
                // While the game runs, the bar is hidden and the button reads Running, because no
                // further progress will be reported until it exits.
                if (update.Activity == "Game is running") {
                    Find<Button>("Primary").Content = "Running";
                    Find<TextBlock>("GameStatus").Text = "In game";
                    Find<ProgressBar>("Progress").Visibility = Visibility.Collapsed;
                }
            }
            Progress(update.Activity, update.Status, update.Percent);
        });
        try {
            var installer = new Installer(kit, Destination, executable, progress);
            await Task.Run(() => installer.Run(Source, play, shaders, updateGame));
            // Busy is cleared before Home and the shortcut, because CreateDesktopShortcut returns
            // early while busy.
            Busy = false;
            // Reloads settings from disk because the run may have changed them.
            Settings.Reload();
            Home();
            // Runs after Home, because Show clears ShortcutStatus and would wipe the result
            // message.
            if (createDesktopShortcut) {
                CreateDesktopShortcut();
            }
            if (shaders) {
                // Overrides Home's description so the user sees that shader preparation finished.
                Find<TextBlock>("Description").Text = "Shader preparation complete. Ready when you are.";
            }
        } catch (Exception error) {
            Failure(error.Message);
        } finally {
            // The finally block clears Busy and stops the timer on both paths, including after
            // Failure has repainted the screen.
            Busy = false;
            timer.Stop();
        }
    }
}
