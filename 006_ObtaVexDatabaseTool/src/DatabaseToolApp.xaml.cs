/*
 * Shows the tool window as the main window, blocks in the message loop, then returns 0.
 */
using System.Windows;

namespace ObtaVex.DatabaseTool;

public partial class DatabaseToolApp : Application
{
    public int RunGui()
    {
        var window = new DatabaseToolWindow();
        MainWindow = window;
        window.Show();
        Run();
        return 0;
    }
}
