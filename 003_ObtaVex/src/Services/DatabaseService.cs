/*
 * Finds the project or application folder and hands out connection strings and DbContext options
 * by passing each call on to the shared settings and factory classes.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;

namespace ObtaVex.Services;

public class DatabaseService
{
    private ThemeService _themeService;

    public DatabaseService()
    {
        _themeService = new ThemeService();
    }

    public static string GetProjectRootDirectory()
    {
        return GetDevelopmentProjectDirectory();
    }

    /// <summary>Repo / solution folder when running from bin (walks up to find *.csproj).</summary>
    public static string GetDevelopmentProjectDirectory()
    {
        var exePath = Assembly.GetExecutingAssembly().Location;
        var dir = Path.GetDirectoryName(exePath);
        // An empty assembly Location, as in single-file deployment, falls back to the app base
        // directory.
        if (string.IsNullOrEmpty(exePath) || string.IsNullOrEmpty(dir))
            dir = AppDomain.CurrentDomain.BaseDirectory;

        var di = new DirectoryInfo(dir);
        // Checks the start folder and at most five parents, so bin\Debug\<target folder> reaches
        // the project folder three levels up. If no .csproj turns up, the application root is
        // used.
        for (int i = 0; i < 6 && di != null; i++, di = di.Parent)
        {
            if (di.GetFiles("*.csproj").Length > 0)
                return di.FullName;
        }
        return AppPaths.GetApplicationRootDirectory();
    }

    public static string GetConnectionString()
    {
        return DatabaseConnectionSettings.GetConnectionString();
    }

    public static DbContextOptions<MasterDbContext> CreateMasterOptions() =>
        YearDbContextFactory.CreateMasterOptions();

    public static DbContextOptions<YearDbContext> CreateYearOptions() =>
        YearDbContextFactory.CreateOptions();

    public string GetConnectionStringInstance()
    {
        return GetConnectionString();
    }
}
