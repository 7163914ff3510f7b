/*
 * Builds the application's dependency-injection container from the master and per-year EF Core
 * options passed in by the caller. ConfigureServices adds both option sets to the collection and
 * builds MasterDbContext and DatabaseManager from them through factories. It registers every
 * service as a singleton and lets an optional callback add WPF-bound services part way through. It
 * then returns the built provider. No service is constructed until it is first resolved, except
 * the license options, which are loaded while the collection is being filled.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex
{
    /// <summary>
    /// The services App registers at start-up, kept outside the WPF Application class so that the
    /// container can also be built where WPF cannot load.
    /// </summary>
    public static class AppServiceRegistrations
    {
        /// <summary>
        /// The print service draws with WPF, so App registers it in <paramref name="addWpfServices"/>;
        /// without WPF (the tests) it is left out.
        /// </summary>
        public static IServiceProvider ConfigureServices(
            DbContextOptions<MasterDbContext> masterOptions,
            DbContextOptions<YearDbContext>   yearOptions,
            Action<IServiceCollection>? addWpfServices = null)
        {
            // Each call creates a fresh collection, so calling ConfigureServices twice gives two
            // independent providers, each with its own singleton instances, such as its own
            // MasterDbContext.
            var services = new ServiceCollection();

            // Register the options instances
            services.AddSingleton(masterOptions);
            // Both options objects are stored as ready-made instances, and the factory lambdas
            // below get them back with GetRequiredService. The container therefore never creates
            // them and does not dispose them with the provider. MasterDbContext becomes one shared
            // context for the provider's whole life, and DatabaseManager is the only registration
            // that takes both option sets.
            services.AddSingleton(yearOptions);

            // Register the context itself
            services.AddSingleton(sp => new MasterDbContext(
                sp.GetRequiredService<DbContextOptions<MasterDbContext>>()));

            // DatabaseManager is built from both the master and the per-year options
            services.AddSingleton<IDatabaseManager>(sp =>
                new DatabaseManager(
                    sp.GetRequiredService<DbContextOptions<MasterDbContext>>(),
                    sp.GetRequiredService<DbContextOptions<YearDbContext>>()));


            // StockEngine registered as singleton
            {
                // For these type-based singletons, the container picks a constructor it can
                // satisfy from the other registrations on first resolve and reuses that instance
                // afterwards. A constructor that needs an unregistered type fails when it is
                // resolved, not here.
                services.AddSingleton<IStockEngine, StockEngine>();
                services.AddSingleton<ISystemLedgerAccountService, SystemLedgerAccountService>();
                services.AddSingleton<LedgerAccountService>();
                services.AddSingleton<IAccountingEngine, AccountingEngine>();
                services.AddSingleton<ISettingsService, SettingsService>();
                services.AddSingleton<IFirmContextService, FirmContextService>();

                // Print template designer/runtime.
                services.AddSingleton<ObtaVex.Printing.Contracts.PrintTemplatePackageService>();
                // The template repository and resolver are bound to interfaces, while the package
                // service and the renderer are registered as concrete classes, so consumers must
                // request those two by class.
                services.AddSingleton<ObtaVex.Services.Printing.IPrintTemplateRepository, ObtaVex.Services.Printing.FilePrintTemplateRepository>();
                services.AddSingleton<ObtaVex.Services.Printing.IPrintTemplateResolver, ObtaVex.Services.Printing.PrintTemplateResolver>();
                services.AddSingleton<ObtaVex.Services.Printing.DeclarativeBillRenderer>();

                // Shared transaction bill print/export services.
                addWpfServices?.Invoke(services);
                // The callback has already run, after the template services and before these bill
                // export and messaging services. For a single-instance resolve, the last
                // registration of a service type wins. Anything the callback registers for a type
                // above replaces it, and a later registration here would replace the callback's.
                // With a null callback, as in the tests, the container has no print service.
                services.AddSingleton<ObtaVex.Services.TransactionBillExportService>();
                services.AddSingleton<ObtaVex.Services.TransactionBillEmailService>();
                services.AddSingleton<ObtaVex.Services.TransactionBillWhatsAppService>();
                services.AddSingleton<ObtaVex.Services.TransactionBillTelegramService>();

                // GST helper services.
                services.AddSingleton<IGSTEngine>(sp =>
                    new GSTEngine(
                        sp.GetRequiredService<IDatabaseManager>(),
                        sp.GetRequiredService<IFirmContextService>()));
                // GSTEngine, just above, is built by a factory that passes IDatabaseManager and
                // IFirmContextService explicitly instead of letting the container choose its
                // constructor.
                services.AddSingleton<ObtaVex.Services.GSTReturns.IGstrReturnExportService,
                    ObtaVex.Services.GSTReturns.GstrReturnExportService>();
                services.AddSingleton<ObtaVex.Services.GSTReturns.IGstPortalFilingService,
                    ObtaVex.Services.GSTReturns.GstPortalFilingService>();

                // Registration order among these does not affect wiring: the container resolves
                // whatever ITransactionEngine's constructor needs only when the engine is first
                // requested.
                services.AddSingleton<TransactionFooterCalculator>();
                services.AddSingleton<IDocumentSeriesService, DocumentSeriesService>();
                services.AddSingleton<DocumentNumberService>();
                services.AddSingleton<InventoryPostingCoordinator>();
                services.AddSingleton<IDocumentConversionService, DocumentConversionService>();
                services.AddSingleton<ITransactionEngine, TransactionEngine>();

                // Payroll: one shared instance resolved from IServiceProvider.
                services.AddSingleton<PayrollService>();
                services.AddSingleton<PurchaseDifferenceService>();
                services.AddSingleton<NocCertificateService>();
                services.AddSingleton<AuditTrailService>();
                services.AddSingleton<IBulkMaintenanceEngine, BulkMaintenanceEngine>();
                services.AddSingleton<IChequeBankingEngine, ChequeBankingEngine>();
                services.AddSingleton<ICrossYearHistoryService, CrossYearHistoryService>();
                services.AddSingleton<IYearEndService, YearEndService>();
                // The connection factory and executor are single instances, so every service that
                // takes them shares the same objects.
                services.AddSingleton<ObtaVex.Services.Reporting.DapperReportConnectionFactory>();
                services.AddSingleton<ObtaVex.Services.Reporting.DapperReportExecutor>();
                services.AddSingleton<ObtaVex.Services.Reporting.MonthwiseReportBuilder>();
                services.AddSingleton<ObtaVex.Services.Reporting.YearComparisonReportBuilder>();
                services.AddSingleton<DashboardAnalyticsService>();
                services.AddSingleton<ShopIntelligenceService>();
                services.AddSingleton<BooksIntelligenceService>();

                services.AddSingleton<ObtaVex.Services.Reporting.IReportQueryService, ObtaVex.Services.Reporting.ReportQueryService>();
                services.AddSingleton<ObtaVex.Services.Reporting.IReportPrinterSettingsService, ObtaVex.Services.Reporting.ReportPrinterSettingsService>();
                services.AddSingleton<ObtaVex.Services.Reporting.IReportSmtpSettingsService, ObtaVex.Services.Reporting.ReportSmtpSettingsService>();
                services.AddSingleton<ObtaVex.Services.Reporting.IReportTelegramSettingsService, ObtaVex.Services.Reporting.ReportTelegramSettingsService>();
                services.AddSingleton<ObtaVex.Services.Reporting.IReportWhatsAppSettingsService, ObtaVex.Services.Reporting.ReportWhatsAppSettingsService>();
                services.AddSingleton<ObtaVex.Services.Reporting.IWhatsAppLaunchService, ObtaVex.Services.Reporting.WhatsAppLaunchService>();
                services.AddSingleton<ObtaVex.Services.Reporting.ITwilioWhatsAppSettingsService, ObtaVex.Services.Reporting.TwilioWhatsAppSettingsService>();
                services.AddSingleton<ObtaVex.Services.Reporting.ITwilioWhatsAppService, ObtaVex.Services.Reporting.TwilioWhatsAppService>();
                services.AddSingleton<ObtaVex.Services.Reporting.IMetaWhatsAppApiClient, ObtaVex.Services.Reporting.MetaWhatsAppApiClient>();
                services.AddSingleton<ObtaVex.Services.Reporting.IWhatsAppFeatureGate, ObtaVex.Services.Reporting.WhatsAppFeatureGate>();
                services.AddSingleton<ObtaVex.Services.Reporting.IWhatsAppOutboundService, ObtaVex.Services.Reporting.WhatsAppOutboundService>();
                services.AddSingleton<ObtaVex.Services.Reporting.IReportRecipientSplitter, ObtaVex.Services.Reporting.ReportRecipientSplitter>();
                services.AddSingleton<ObtaVex.Services.Reporting.IReportEmailService, ObtaVex.Services.Reporting.ReportEmailService>();
                services.AddSingleton<ObtaVex.Services.Reporting.IReportTelegramService, ObtaVex.Services.Reporting.ReportTelegramService>();
                services.AddSingleton<ObtaVex.Services.Reporting.IReportTelegramChatResolver, ObtaVex.Services.Reporting.ReportTelegramChatResolver>();
                services.AddSingleton<ObtaVex.Services.Reporting.IReportDeliveryOrchestrator, ObtaVex.Services.Reporting.ReportDeliveryOrchestrator>();
                services.AddSingleton<ObtaVex.Services.Reporting.ReportWpfPrintService>();
                // IReportPrintService resolves to FastReportPrintService, while
                // ReportWpfPrintService can only be obtained by its concrete type.
                services.AddSingleton<ObtaVex.Services.Reporting.IReportPrintService, ObtaVex.Services.Reporting.FastReportPrintService>();
                services.AddSingleton<ObtaVex.Services.Interfaces.IReportEngine, ReportEngine>();
                services.AddSingleton<IMasterModule, MasterModule>();
                services.AddSingleton<INavigationService, MdiNavigationService>();
                services.AddSingleton<ISettingsService, SettingsService>();
                // The factory builds DataMigrationService from IDatabaseManager alone, so it
                // receives the same shared DatabaseManager singleton as every other consumer.
                services.AddSingleton<IDataMigrationService>(sp =>
                    new DataMigrationService(sp.GetRequiredService<IDatabaseManager>()));
                services.AddSingleton<ISalesEntryDataBridge, SalesEntryDataBridge>();
                services.AddSingleton<RetailPharmacyMasterService>();
                services.AddSingleton<SalesReturnLookupService>();
                services.AddSingleton<SelfExpiryQueryService>();
                services.AddSingleton<StockAdjustmentQueryService>();
                services.AddSingleton<PurchaseReturnPoolQueryService>();
                services.AddSingleton<PurchaseReturnChallanClaimQueryService>();
                services.AddSingleton<ExtraSchemeClaimQueryService>();
                services.AddSingleton<SchemeClaimQueryService>();
                services.AddSingleton<SupplierProductMappingService>();
                services.AddSingleton<IPurchaseBillOcrService, WindowsPurchaseBillOcrService>();
                services.AddSingleton<PurchaseBillFreeModelClient>();
                services.AddSingleton<PurchaseBillDocumentExtractor>();
                services.AddSingleton<PurchaseBillFormatService>();
                services.AddSingleton<PurchaseBillImportService>();
                services.AddSingleton<PurchaseImportAuthorizationService>();
                services.AddSingleton<ReminderService>();
                services.AddSingleton<NotesService>();
                services.AddSingleton<IUserAuthenticationService, UserAuthenticationService>();
                services.AddSingleton<IUserManagementService, UserManagementService>();
                services.AddSingleton<UserSessionContext>();
                services.AddSingleton<WhiteBooksProviderSettingsService>();
                // Load runs now, while the collection is being filled, not on first resolve. If it
                // throws, ConfigureServices throws and no provider is returned. The loaded object
                // is then registered as a fixed instance, so every consumer receives this same
                // object.
                var licenseOptions = LicenseServerOptions.Load();
                services.AddSingleton(licenseOptions);
                services.AddSingleton<DeliveryUsageService>();
                services.AddSingleton<LicenseApiClient>();
                services.AddSingleton<ILicenseManagementService, LicenseManagementService>();
                // AI assistant client, order drafts and sales order review.
                services.AddSingleton<AiDesktopClient>();
                services.AddSingleton<AiOrderDraftService>();
                services.AddSingleton<SalesOrderReviewService>();
            } // end IStockEngine registration block

            // The provider is built with default options, without scope or build-time validation,
            // so a missing dependency shows up only when a service is resolved. Singletons the
            // container created itself are disposed when this provider is disposed.
            return services.BuildServiceProvider();
        }
    }
}
