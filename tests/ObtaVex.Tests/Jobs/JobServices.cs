using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>
/// 003's services registered by App's own registrations (AppServiceRegistrations), then the startup steps App.OnStartup runs after the
/// bootstrap: system ledgers, levy types, settings, active firm and the latest financial year.
/// The licence check and login are not part of this: tests start behind them.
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
        using (var levyCtx = new MasterDbContext(masterOptions))
            LevyTypeSeedService.EnsureDefaults(levyCtx);
        provider.GetRequiredService<ISettingsService>().LoadSettings();
        provider.GetRequiredService<IFirmContextService>().EnsureActiveFirmConfigured();
        var dbManager = provider.GetRequiredService<IDatabaseManager>();
        if (dbManager.GetAvailableYears().Count > 0)
            FinancialYearStartupService.ActivateLatestFinancialYearAsync(dbManager).GetAwaiter().GetResult();
        return provider;
    }

    /// <summary>
    /// The login screen's hand-over (LoginWindow): built-in users seeded as App does, the admin
    /// authenticated, a session created and set on the UserSessionContext. The licence seat check
    /// that LoginWindow runs before this is left out: tests start behind it.
    /// </summary>
    public static async Task SignInAsync(IServiceProvider services, string username = "admin", string password = "admin123")
    {
        using (var masterDb = MasterDbContextFactory.Create())
            UserSeedService.EnsureBuiltInUsers(masterDb);
        var auth = services.GetRequiredService<IUserAuthenticationService>();
        var result = await auth.AuthenticateAsync(username, password);
        Assert.True(result.Success, result.Message);
        var session = await auth.CreateSessionAsync(result.User.Id, Environment.MachineName, "tests", "127.0.0.1");
        services.GetRequiredService<UserSessionContext>().SetSession(result.User, session);
    }
}
