/*
 * The code-behind of MainWindow. Launcher wires every control, so this only loads the markup.
 */
using System.Windows;

namespace lollipop;

public partial class MainWindow : Window {
    public MainWindow() {
        InitializeComponent();
    }
}
