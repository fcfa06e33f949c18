/*
 * The entry point. A replaced launcher is started with LauncherUpdate.Command and its arguments,
 * which finish the update; any other start opens the launcher window.
 */
using System.Windows;

namespace lollipop;

internal static class Program {
    [STAThread]
    internal static void Main(string[] arguments) {
        if (arguments.Length > 0 && arguments[0] == LauncherUpdate.Command) {
            LauncherUpdate.Complete(arguments);
            return;
        }
        new Application().Run(new Launcher(LauncherPackage.ExtractKit(), Environment.ProcessPath!).Window);
    }
}
