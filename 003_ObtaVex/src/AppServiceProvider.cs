namespace ObtaVex;

/// <summary>
/// The service provider that App builds at start-up. It is held outside the WPF Application class,
/// so the services, data and view-model code reach it without loading WPF.
/// </summary>
public static class AppServiceProvider
{
    public static IServiceProvider? Current { get; set; }
}
