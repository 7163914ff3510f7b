using System.Windows;

namespace ObtaVex.ServiceHost;

/// <summary>
/// ServiceHost's own WPF application: Program creates it for the tray, the settings window and the
/// queue picker, so the desktop program's App and its start-up never run here.
/// </summary>
public sealed class App : Application
{
}
