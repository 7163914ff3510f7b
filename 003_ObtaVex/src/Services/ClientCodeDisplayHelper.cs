/*
 * Returns the registered client code, trimmed, for display, or "Not registered" when it is blank.
 * Any failure to resolve the service or load the settings gives "Unavailable" instead of an
 * exception.
 */
using ObtaVex.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Services;

internal static class ClientCodeDisplayHelper
{
    public static async Task<string> GetDisplayAsync()
    {
        try
        {
            var svc = AppServiceProvider.Current.GetRequiredService<ILicenseManagementService>();
            var settings = await svc.GetLicenseSettingsAsync();
            return string.IsNullOrWhiteSpace(settings.ClientCode)
                ? "Not registered"
                : settings.ClientCode.Trim();
        }
        catch
        {
            return "Unavailable";
        }
    }
}
