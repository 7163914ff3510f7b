using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>
/// 003's services registered by App's own registrations (AppServiceRegistrations), then the startup steps App.OnStartup runs after the
/// bootstrap, in its order: system ledgers, levy types, settings, record-action passwords, active firm, the latest financial
/// year and the licence check, which must pass on a fresh install's trial (the re-index prompt is answered No).
/// </summary>
internal static class JobServices
{
    public static IServiceProvider Start()
    {
        var masterOptions = YearDbContextFactory.CreateMasterOptions();
        var yearOptions = YearDbContextFactory.CreateOptions();
        var provider = AppServiceRegistrations.ConfigureServices(masterOptions, yearOptions);
        AppServiceProvider.Current = provider;

        provider.GetRequiredService<ISystemLedgerAccountService>().EnsureDefaults();
        var levyCtx = provider.GetRequiredService<MasterDbContext>();
        LevyTypeSeedService.EnsureDefaults(levyCtx);
        provider.GetRequiredService<ISettingsService>().LoadSettings();
        EditDeletePasswordService.EnsureDefaults();
        provider.GetRequiredService<IFirmContextService>().EnsureActiveFirmConfigured();
        var dbManager = provider.GetRequiredService<IDatabaseManager>();
        if (dbManager.GetAvailableYears().Count > 0)
        {
            FinancialYearStartupService.ActivateLatestFinancialYearAsync(dbManager).GetAwaiter().GetResult();
            FinancialYearStartupService.GetLatestYear(dbManager);
        }

        var licenseSvc = provider.GetRequiredService<ILicenseManagementService>();
        licenseSvc.EnsureInitializedAsync().GetAwaiter().GetResult();
        if (!DemoRecordingMode.IsActive)
            licenseSvc.EnsurePeriodicOnlineValidationAsync().GetAwaiter().GetResult();
        var licStatus = licenseSvc.GetLicenseStatusAsync().GetAwaiter().GetResult();
        Assert.True(licStatus.IsValid, licStatus.Message);
        return provider;
    }

    /// <summary>
    /// The login screen's hand-over (LoginWindow.Login_Click): built-in users seeded as App does, the user
    /// authenticated, the licence's seat check passed, a session created and set on the UserSessionContext,
    /// the name remembered and the login written to the activity log.
    /// </summary>
    public static async Task SignInAsync(IServiceProvider services, string username = "admin", string password = "admin123")
    {
        using (var masterDb = MasterDbContextFactory.Create())
            UserSeedService.EnsureBuiltInUsers(masterDb);
        var auth = services.GetRequiredService<IUserAuthenticationService>();
        var result = await auth.AuthenticateAsync(username, password);
        Assert.True(result.Success, result.Message);
        var machineId = SoftwareLicenseService.GetMachineId();
        var (canLogin, limitMsg) = await services.GetRequiredService<ILicenseManagementService>().CanUserLoginAsync(result.User.Id, machineId);
        Assert.True(canLogin, limitMsg);
        var session = await auth.CreateSessionAsync(result.User.Id, Environment.MachineName, machineId, "127.0.0.1");
        services.GetRequiredService<UserSessionContext>().SetSession(result.User, session);
        LoginWorkstationPreferencesService.SaveLastUsername(result.User.Username);
        UserActivityLogWriter.Write("Login", userId: result.User.Id, username: result.User.Username, description: "Logged in");
    }

    /// <summary>App's container as a restarted program builds it: the settings files are read again.</summary>
    public static IServiceProvider Restart() =>
        AppServiceRegistrations.ConfigureServices(YearDbContextFactory.CreateMasterOptions(), YearDbContextFactory.CreateOptions());
}
