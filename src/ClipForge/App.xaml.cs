/*
 * Starts the WinUI app by creating and showing the main window when it launches.
 */
using Microsoft.UI.Xaml;

namespace ClipForge;

public partial class App : Application
{
    private Window? window;

    public App() => InitializeComponent();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        window = new MainWindow();
        window.Activate();
    }
}
