using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Local config for Twilio WhatsApp sending (file under %LocalAppData%\ObtaVex\ObtaVex\reporting).
/// </summary>
public interface ITwilioWhatsAppSettingsService
{
    AutoWhatsAppSettings GetSettings();

    void SaveSettings(AutoWhatsAppSettings settings);

    void Reload();
}
