using System;
using System.IO;
using ObtaVex.Services;

namespace ObtaVex.DatabaseTool;

/// <summary>
/// Appends time-stamped lines to the Database Tool log (Data\Logs\databasetool.log), which the
/// window's Open log button shows.
/// </summary>
internal static class DatabaseToolLog
{
    public static void Info(string message) => Write("INFO", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        try
        {
            File.AppendAllText(SharedInstallPaths.GetDatabaseToolLogPath(),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level} {message}{Environment.NewLine}");
        }
        catch
        {
            // A log that cannot be written must never stop a maintenance command.
        }
    }
}
