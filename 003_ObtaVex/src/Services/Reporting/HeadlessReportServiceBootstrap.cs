/*
 * Builds a standalone dependency-injection container once per process, holding database, settings,
 * accounting, report and delivery services so reports can run without a UI host. EnsureInitialized
 * runs the setup under a lock. It sets the Npgsql legacy timestamp switch, creates the master and
 * year DbContext options and initialises PostgreSQL. It then builds the container, loads settings
 * and activates the latest financial year when any exist. The Services property and
 * GetRequiredService both call EnsureInitialized first, so the first access pays the setup cost
 * and later ones reuse the same provider. Every registration is a singleton.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Initializes PostgreSQL + report services without a UI host.
/// </summary>
public static class HeadlessReportServiceBootstrap
{
    /// <summary>
    /// Gate serialises initialisation. _initialized is set only after every step succeeds, so an
    /// attempt that throws is repeated in full on the next call.
    /// </summary>
    private static readonly object Gate = new();
    private static IServiceProvider? _services;
    private static bool _initialized;

    public static IServiceProvider Services
    {
        get
        {
            EnsureInitialized();
            // EnsureInitialized either assigns _services or throws, so the null-forgiving operator
            // holds here.
            return _services!;
        }
    }

    public static void EnsureInitialized()
    {
        lock (Gate)
        {
            if (_initialized)
                return;

            // This switch is process-wide and is set before any Npgsql context or query is
            // created.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

            var masterOptions = YearDbContextFactory.CreateMasterOptions();
            var yearOptions = YearDbContextFactory.CreateOptions();
            // Task.Run moves the async setup onto a thread-pool thread and this call blocks until
            // it finishes; exceptions from the setup surface here.
            Task.Run(() => PostgreSqlBootstrapService.InitializeAsync(masterOptions, yearOptions)).GetAwaiter().GetResult();

            _services = BuildServices(masterOptions, yearOptions);
            // Settings are loaded before any year or report service is resolved from the
            // container.
            _services.GetRequiredService<ISettingsService>().LoadSettings();

            var db = _services.GetRequiredService<IDatabaseManager>();
            // With no years configured, activation is skipped and the container is still marked
            // ready; FinancialYearReportScope.Resolve will then throw.
            if (db.GetAvailableYears().Count > 0)
                Task.Run(() => FinancialYearStartupService.ActivateLatestFinancialYearAsync(db)).GetAwaiter().GetResult();

            _initialized = true;
        }
    }

    public static T GetRequiredService<T>() where T : notnull
        => Services.GetRequiredService<T>();

    private static IServiceProvider BuildServices(
        DbContextOptions<MasterDbContext> masterOptions,
        DbContextOptions<YearDbContext> yearOptions)
    {
        var services = new ServiceCollection();

        services.AddSingleton(masterOptions);
        services.AddSingleton(yearOptions);
        // One MasterDbContext instance is shared by every consumer for the container's lifetime.
        services.AddSingleton(sp => new MasterDbContext(sp.GetRequiredService<DbContextOptions<MasterDbContext>>()));
        // DatabaseManager receives the options rather than a context.
        services.AddSingleton<IDatabaseManager>(sp => new DatabaseManager(
            sp.GetRequiredService<DbContextOptions<MasterDbContext>>(),
            sp.GetRequiredService<DbContextOptions<YearDbContext>>()));
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IFirmContextService, FirmContextService>();
        services.AddSingleton<ISystemLedgerAccountService, SystemLedgerAccountService>();
        services.AddSingleton<IGSTEngine>(sp => new GSTEngine(
            sp.GetRequiredService<IDatabaseManager>(),
            sp.GetRequiredService<IFirmContextService>()));
        services.AddSingleton<IAccountingEngine, AccountingEngine>();
        services.AddSingleton<IStockEngine, StockEngine>();

        services.AddSingleton<DapperReportConnectionFactory>();
        services.AddSingleton<DapperReportExecutor>();
        services.AddSingleton<MonthwiseReportBuilder>();
        services.AddSingleton<YearComparisonReportBuilder>();
        services.AddSingleton<IReportQueryService, ReportQueryService>();
        services.AddSingleton<IReportEngine, ReportEngine>();
        services.AddSingleton<IReportPrinterSettingsService, ReportPrinterSettingsService>();
        services.AddSingleton<IReportSmtpSettingsService, ReportSmtpSettingsService>();
        services.AddSingleton<IReportTelegramSettingsService, ReportTelegramSettingsService>();
        services.AddSingleton<IReportWhatsAppSettingsService, ReportWhatsAppSettingsService>();
        services.AddSingleton<IWhatsAppLaunchService, WhatsAppLaunchService>();
        services.AddSingleton<ITwilioWhatsAppSettingsService, TwilioWhatsAppSettingsService>();
        services.AddSingleton<ITwilioWhatsAppService, TwilioWhatsAppService>();
        services.AddSingleton<IMetaWhatsAppApiClient, MetaWhatsAppApiClient>();
        services.AddSingleton<IWhatsAppFeatureGate, WhatsAppFeatureGate>();
        services.AddSingleton<DeliveryUsageService>();
        services.AddSingleton<IWhatsAppOutboundService, WhatsAppOutboundService>();
        services.AddSingleton<IReportRecipientSplitter, ReportRecipientSplitter>();
        services.AddSingleton<IReportEmailService, ReportEmailService>();
        services.AddSingleton<IReportTelegramService, ReportTelegramService>();
        services.AddSingleton<IReportTelegramChatResolver, ReportTelegramChatResolver>();
        services.AddSingleton<IReportDeliveryOrchestrator, ReportDeliveryOrchestrator>();
        services.AddSingleton<ReportWpfPrintService>();
        services.AddSingleton<IReportPrintService, FastReportPrintService>();
        services.AddSingleton<IDocumentSeriesService, DocumentSeriesService>();

        // The provider is stored in a static field and is not disposed in the code here.
        return services.BuildServiceProvider();
    }
}
