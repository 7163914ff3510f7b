/*
 * Reads and saves report WhatsApp settings; also gives their file path.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public interface IReportWhatsAppSettingsService
{
    ReportWhatsAppSettings GetSettings();

    void SaveSettings(ReportWhatsAppSettings settings);

    string GetSettingsFilePath();
}
