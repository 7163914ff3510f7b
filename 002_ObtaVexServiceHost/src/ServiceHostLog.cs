using System;
using System.IO;
using ObtaVex.Services;

namespace ObtaVex.ServiceHost;

public static class ServiceHostLog
{
    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level} {message}";
        Console.WriteLine(line);

        try
        {
            // Each call reopens and appends to the file, so a failed write loses only that line;
            // the console copy is already written by then.
            File.AppendAllText(SharedInstallPaths.GetServiceHostLogPath(), line + Environment.NewLine);
        }
        catch
        {
            // Logging must never take down the service host.
        }
    }
}
