using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>003's start: App's service registrations and MainWindow's menu.</summary>
[Collection("PostgreSQL")]
public sealed class AppStartTests
{
    private readonly BootstrappedDatabase _database;

    public AppStartTests(BootstrappedDatabase database) => _database = database;

    // App.ConfigureServices: every service App registers is built from the container on the bootstrapped
    // database. Without the WPF runtime (tests) the services that draw or navigate with WPF cannot load:
    // the bill export/e-mail/WhatsApp/Telegram services (built on the WPF-only TransactionBillPrintService
    // that App adds through the callback) and the MDI navigation; those are named, and nothing else may fail.
    [Fact]
    public void AppServiceRegistrations_EveryRegisteredServiceResolves()
    {
        _ = _database.Services; // App's start-up steps have run on this database
        IServiceCollection? registrations = null;
        var provider = AppServiceRegistrations.ConfigureServices(
            YearDbContextFactory.CreateMasterOptions(), YearDbContextFactory.CreateOptions(), s => registrations = s);

        var failures = new List<string>();
        var wpfOnly = new List<string>();
        foreach (var serviceType in registrations!.Select(d => d.ServiceType).Distinct())
        {
            try { Assert.NotNull(provider.GetRequiredService(serviceType)); }
            catch (Exception ex) when (ex.GetBaseException() is FileNotFoundException { FileName: { } file }
                                       && (file.StartsWith("Presentation") || file.StartsWith("WindowsBase")))
            { wpfOnly.Add(serviceType.Name); }
            catch (Exception ex) { failures.Add($"{serviceType.FullName}: {ex.GetBaseException().Message}"); }
        }

        Assert.Equal(94, registrations.Count); // the AddSingleton calls of AppServiceRegistrations
        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
        Assert.Equal(["INavigationService", "TransactionBillEmailService", "TransactionBillExportService",
            "TransactionBillTelegramService", "TransactionBillWhatsAppService"], wpfOnly.Order());
        (provider as IDisposable)?.Dispose();
    }

    // Jobs: Start (the first-run database setup saves the chosen database; the restarted program, with no
    // connection in its environment, reads the settings file and connects to that database on the same server).
    [Fact]
    public void FirstRunSetup_RestartedProgramConnectsToTheChosenDatabase()
    {
        var settingsPath = DatabaseConnectionSettings.GetSettingsFilePath();
        var savedSettings = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : null;
        var connection = Environment.GetEnvironmentVariable("PHARMA_DB_CONNECTION");
        try
        {
            ClientDatabaseSetupService.SaveDatabaseName("shop1");
            Environment.SetEnvironmentVariable("PHARMA_DB_CONNECTION", null);
            Assert.Equal(new Npgsql.NpgsqlConnectionStringBuilder(connection) { Database = "shop1" }.ConnectionString,
                DatabaseConnectionSettings.GetConnectionString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PHARMA_DB_CONNECTION", connection);
            if (savedSettings is null) File.Delete(settingsPath);
            else File.WriteAllText(settingsPath, savedSettings);
        }
    }

    // Jobs: About, Calculator, CascadeWindows, TileHorizontal, TileVertical, CloseAllWindows, Exit,
    // MainToolbarButton, KeyboardShortcuts (a fixed list in its window), MenuSearch (its catalog is the WPF
    // menu itself): jobs that are only a window, each a menu item (or, for the toolbar's buttons, a Click
    // wired in code) whose handler exists; every *_Click handler in MainWindow*.cs is one of those and every
    // Click= in MainWindow.xaml has its handler; every toolbar action is a case of InvokeToolbarAction or a report.
    [Fact]
    public void MainWindowMenu_HoldsAMenuItemForEveryClickHandler()
    {
        var src = Path.Combine(RepoRoot(), "003_ObtaVex", "src");
        var code = string.Concat(Directory.GetFiles(src, "MainWindow*.cs").Select(File.ReadAllText));
        var handlers = Regex.Matches(code, @"void\s+(\w+_Click)\s*\(").Select(m => m.Groups[1].Value).ToHashSet();
        var xaml = File.ReadAllText(Path.Combine(src, "MainWindow.xaml"));
        var menuClicks = Regex.Matches(xaml, @"<MenuItem\b[^>]*?\bClick=""(\w+)""")
            .Concat(Regex.Matches(code, @"\.Click\s*\+=\s*(\w+_Click)\b"))
            .Select(m => m.Groups[1].Value).ToHashSet();
        var allClicks = Regex.Matches(xaml, @"\bClick=""(\w+)""").Select(m => m.Groups[1].Value).ToHashSet();

        Assert.Equal(223, handlers.Count);
        Assert.Empty(handlers.Except(menuClicks));
        Assert.Empty(allClicks.Except(handlers));
        foreach (var job in new[] { "About", "Calculator", "CascadeWindows", "TileHorizontal", "TileVertical",
                     "CloseAllWindows", "Exit", "MainToolbarButton", "KeyboardShortcuts", "MenuSearch" })
            Assert.Contains(job + "_Click", menuClicks);
        Assert.Empty(MainToolbarConfigService.GetActionCatalog().Keys.Where(id => id != "Separator"
            && !code.Contains($"case \"{id}\":") && !ReportCatalogService.TryGet(id, out _)));
    }

    private static string RepoRoot([CallerFilePath] string sourceFile = "")
    {
        foreach (var start in new[] { Path.GetDirectoryName(sourceFile), AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            for (var dir = start is null ? null : new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "ObtaVex.sln")))
                    return dir.FullName;
        }
        throw new DirectoryNotFoundException("ObtaVex.sln not found above the tests.");
    }
}
