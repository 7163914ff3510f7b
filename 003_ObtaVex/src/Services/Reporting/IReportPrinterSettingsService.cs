using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Printer choice kept in a local settings file at GetSettingsFilePath.
/// </summary>
public interface IReportPrinterSettingsService
{
    ReportPrinterSettings GetSettings();
    void SaveSettings(ReportPrinterSettings settings);
    string GetSettingsFilePath();

    /// <summary>
    /// Configures the dialog to use the configured printer if it matches one of
    /// the system printers. No-op (leaves userPrintTicket null) if the saved
    /// printer is blank or not currently reachable.
    /// </summary>
    void ConfigurePrintDialog(System.Windows.Controls.PrintDialog dialog);
}
