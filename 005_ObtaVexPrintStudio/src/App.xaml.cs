using System.Windows;

namespace ObtaVex.PrintStudio;

/// <summary>
/// Print Studio's start: the application opens MainWindow.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
