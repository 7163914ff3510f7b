/*
 * Reads and saves report SMTP settings; also gives their file path.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public interface IReportSmtpSettingsService
{
    ReportSmtpSettings GetSettings();

    void SaveSettings(ReportSmtpSettings settings);

    string GetSettingsFilePath();
}
