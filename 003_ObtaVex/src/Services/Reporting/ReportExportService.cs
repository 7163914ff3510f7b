/*
 * Builds timestamped export file paths in an Exports/Reports folder under the application base
 * directory, and opens finished exports with the shell's default handler. BuildExportFilePath goes
 * through GetReportsExportFolder, which creates the folder when it is absent, so the returned
 * path's folder exists.
 */
using System.Diagnostics;
using System.IO;

namespace ObtaVex.Services.Reporting;

public static class ReportExportService
{
    public static string GetReportsExportFolder()
    {
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exports", "Reports");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string BuildExportFilePath(string reportTitle, string extension)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters and spaces both become underscores, so "A/B test" becomes
        // "A_B_test".
        string safeTitle = new string(reportTitle.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Replace(' ', '_');
        if (string.IsNullOrWhiteSpace(safeTitle))
        {
            safeTitle = "Report";
        }

        string fileName = $"{safeTitle}_{DateTime.Now:yyyyMMdd_HHmmss}.{extension.TrimStart('.')}";
        return Path.Combine(GetReportsExportFolder(), fileName);
    }

    public static void OpenExportedFile(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
