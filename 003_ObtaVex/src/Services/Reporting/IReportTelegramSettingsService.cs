/*
 * Reads and saves report Telegram settings; also gives their file path.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public interface IReportTelegramSettingsService
{
    ReportTelegramSettings GetSettings();

    void SaveSettings(ReportTelegramSettings settings);

    string GetSettingsFilePath();
}
