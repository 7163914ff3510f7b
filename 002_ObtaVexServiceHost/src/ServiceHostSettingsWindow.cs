namespace ObtaVex.ServiceHost;

/// <summary>
/// Only forwards the settings and the optional worker to the base window.
/// </summary>
public sealed class ServiceHostSettingsWindow : ServiceHostMainWindow
{
    public ServiceHostSettingsWindow(ServiceHostSettings settings, ServiceHostWorker? worker = null)
        : base(settings, worker)
    {
    }
}
