using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.EInvoiceProvider.StandIn;
using ObtaVex.MobileApi.StandIn;
using ObtaVex.MobileContracts;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.ServiceHost;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Tests.Data;
using ObtaVex.Tests.Jobs;
using Xunit;

namespace ObtaVex.Tests.ServiceHost;

/// <summary>
/// ServiceHost commands (jobs.md, part 002) run as Program.Main runs them, with servicehost.json
/// saved by ServiceHostSettings.Save beforehand and the outside servers replaced by the stand-ins.
/// </summary>
[Collection("PostgreSQL")]
public sealed class ServiceHostCommandTests
{
    private const string FirmGstin = "27AABCU9603R1ZN";
    private const string PartyGstin = "27AAPFU0939F1ZV";
    private readonly IServiceProvider _services;

    public ServiceHostCommandTests(BootstrappedDatabase database) => _services = database.Services;

    // Jobs: backup-now (a pg_dump of the database is written into the configured backup folder and
    // the backup time is kept), status (shows the database and that folder).
    [Fact]
    public void BackupNowThenStatus_WritesADumpAndReportsItsFolder()
    {
        var folder = NewFolder();
        SaveSettings(s => s.AutoBackup.BackupDirectory = folder);

        Run("backup-now");
        var dump = Assert.Single(Directory.GetFiles(folder, "*.backup", SearchOption.AllDirectories));
        Assert.StartsWith("manual_", Path.GetFileName(Path.GetDirectoryName(dump)));
        Assert.True(new FileInfo(dump).Length > 0);
        using (var state = JsonDocument.Parse(File.ReadAllText(SharedInstallPaths.GetServiceHostStatePath())))
            Assert.True(state.RootElement.GetProperty("LastBackupUtc").GetDateTime() > DateTime.UtcNow.AddMinutes(-5));

        var output = Run("status");
        Assert.Contains($"Database: {DatabaseConnectionSettings.GetDatabaseName()}", output);
        Assert.Contains($"Backup folder: {BackupService.GetBackupDirectory(folder)}", output);
        Directory.Delete(folder, recursive: true);
    }

    // Jobs: email-now (dry run: the report job runs over the saved sale and is kept as done for
    // today). A real send attaches a PDF exported through FastReportPrintService.ExportPdf, which
    // needs WPF and does not load off Windows.
    [Fact]
    public async Task EmailNow_DryRun_RunsTheReportJobAndRecordsItAsSent()
    {
        await SaveSaleAsync("SHE1", partyGstin: null);
        var statePath = SharedInstallPaths.GetServiceHostEmailStatePath();
        File.Delete(statePath); // no report counts as sent today
        SaveSettings(s =>
        {
            s.Email.DryRun = true;
            s.Email.Jobs = [new AutoEmailJobSettings { Enabled = true, ReportKey = "SalesRegister", UseDivisionCycle = false }];
        });

        var output = Run("email-now");

        Assert.Contains("SalesRegister: Dry run completed.", output);
        var state = JsonSerializer.Deserialize<ServiceHostEmailState>(File.ReadAllText(statePath))!;
        Assert.Contains(state.CompletedKeys, k => k.StartsWith("SalesRegister|"));
    }

    // Jobs: sync-now (the catalog is pushed to the mobile API, and an order waiting there is pulled
    // in as an Open Sales Order, at the phone's quantity and rate, and acknowledged).
    [Fact]
    public async Task SyncNow_PushesCatalogAndPullsAnOrder()
    {
        var (customer, _, product) = await EntryJobsTests.CreateMastersAsync("SHS1");
        using var api = new MobileApiStandIn("SHOP1", "syncagent", "sync-pass");
        api.QueueOrder(new MobileOrderDto
        {
            Id = 501, ExternalRef = "MOB-SHS1", LocalPartyId = customer, OrderDate = DateTime.Today,
            Lines = [new MobileOrderLineDto { LocalProductId = product, Qty = 3, Rate = 50 }]
        });
        SaveSettings(s =>
        {
            s.MobileSync.EndpointUrl = api.BaseAddress;
            s.MobileSync.ClientCode = "SHOP1";
            s.MobileSync.Username = "syncagent";
            s.MobileSync.Password = "sync-pass";
            s.MobileSync.PushOutstanding = false;
        });

        Run("sync-now");

        Assert.True(api.Products.ContainsKey(product));
        Assert.True(api.Parties.ContainsKey(customer));
        var ack = Assert.Single(api.Acknowledgements, a => a.Id == 501);
        Assert.True(ack.Imported, ack.Message);
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        var order = await year.SalesOrders.Include(o => o.Items).SingleAsync(o => o.ExternalRef == "MOB-SHS1");
        Assert.Equal(ack.LocalOrderNo, order.OrderNo);
        var line = Assert.Single(order.Items);
        Assert.Equal((3m, 50m), (line.Qty, line.Rate)); // as the phone sent them
    }

    // Jobs: einvoice-now (ManualJson: the queued invoice's IRP JSON is exported into the export
    // folder; a portal response dropped into the response folder is imported onto the invoice).
    [Fact]
    public async Task EInvoiceNow_ManualJson_ExportsPendingJsonAndImportsTheResponse()
    {
        var (export, responses) = (NewFolder(), NewFolder());
        SaveSettings(s =>
        {
            s.EInvoice.Enabled = true;
            s.EInvoice.ProviderMode = "ManualJson";
            s.EInvoice.ExportDirectory = export;
            s.EInvoice.ResponseDirectory = responses;
            s.EInvoice.BulkIrnExportEnabled = false;
        });
        var (invoice, outboxId) = await QueueB2BInvoiceAsync("SHM1");

        Run("einvoice-now");
        var row = await OutboxAsync(outboxId);
        Assert.True(row.Status == "Exported", row.LastErrorMessage);
        var file = Assert.Single(Directory.GetFiles(export, $"einvoice-GenerateEInvoice-{invoice.Id}-*.json"));
        Assert.Equal(Path.GetFileName(file), row.ExportedFilePath);
        Assert.Contains(invoice.InvoiceNo, await File.ReadAllTextAsync(file));

        var irn = new string('a', 64);
        await File.WriteAllTextAsync(Path.Combine(responses, $"irn-outbox-{outboxId}.json"),
            $$"""{"Irn":"{{irn}}","AckNo":"112610000000001","AckDt":"{{DateTime.Now:yyyy-MM-dd HH:mm:ss}}"}""");
        Run("einvoice-now");

        var saved = await InvoiceAsync(invoice.Id);
        Assert.Equal((irn, "112610000000001", "Completed"), (saved.Irn, saved.AckNo, saved.EInvoiceStatus));
        Assert.Equal("Completed", (await OutboxAsync(outboxId)).Status);
        Assert.Single(Directory.GetFiles(Path.Combine(responses, "processed")));
    }

    // Jobs: einvoice-now (ManualJson: a portal reply refusing an e-Way Bill cancel, dropped into the response
    // folder, marks the cancel work Failed and leaves the bill Generated).
    [Fact]
    public async Task EInvoiceNow_ManualJson_ARefusedEWayCancelLeavesTheBillGenerated()
    {
        var responses = NewFolder();
        SaveSettings(s =>
        {
            s.EInvoice.Enabled = true;
            s.EInvoice.ProviderMode = "ManualJson";
            s.EInvoice.ExportDirectory = NewFolder();
            s.EInvoice.ResponseDirectory = responses;
        });
        var (invoice, _) = await QueueB2BInvoiceAsync("SHC1");
        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
            await year.SalesInvoices.Where(i => i.Id == invoice.Id).ExecuteUpdateAsync(s => s
                .SetProperty(i => i.EwayBillNo, "331000000101").SetProperty(i => i.EwayBillStatus, "Generated"));
        var cancelId = await new GstComplianceQueueService(_services.GetRequiredService<IDatabaseManager>())
            .QueueEWayBillOperationAsync(invoice.Id, "CancelEWayBill", """{"ewbNo":331000000101,"cancelRsnCode":2}""");
        await File.WriteAllTextAsync(Path.Combine(responses, $"ewb-outbox-{cancelId}.json"),
            """{"ewbNo":"331000000101","ErrorCode":"312","ErrorMessage":"This eway bill is either not generated by you or cancelled"}""");

        Run("einvoice-now");

        var row = await OutboxAsync(cancelId);
        Assert.Equal(("Failed", "312"), (row.Status, row.LastErrorCode));
        Assert.Equal("Generated", (await InvoiceAsync(invoice.Id)).EwayBillStatus);
    }

    // Jobs: einvoice-now (WhiteBooks provider mode, the provider switched off as its settings screen
    // saves it by default: the queued invoice is not sent and stays pending). Sending needs the provider
    // switched on, and that needs its credentials, which are DPAPI-protected (Windows only); the
    // provider's generation of IRNs and e-Way Bills is followed by reading.
    [Fact]
    public async Task EInvoiceNow_WhiteBooksSwitchedOff_SendsNothing()
    {
        using var provider = new EInvoiceProviderStandIn();
        var whiteBooks = SharedInstallPaths.GetWhiteBooksConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(whiteBooks)!);
        await File.WriteAllTextAsync(whiteBooks, JsonSerializer.Serialize(WhiteBooksProviderSettings.CreateDefault()));
        SaveSettings(s =>
        {
            s.EInvoice.Enabled = true;
            s.EInvoice.ProviderMode = "WhiteBooks";
            s.EInvoice.ApiBaseUrl = provider.BaseAddress;
            s.EInvoice.Gstin = FirmGstin;
        });
        var (invoice, outboxId) = await QueueB2BInvoiceAsync("SHW1");

        var output = Run("einvoice-now");

        Assert.Equal("e-Invoice WhiteBooks: the provider is switched off in the WhiteBooks settings; nothing was sent.", output.Trim());
        Assert.Empty(provider.Generated);
        Assert.Equal(("Pending", 0), ((await OutboxAsync(outboxId)).Status, (await InvoiceAsync(invoice.Id)).EInvoiceAttemptCount));
    }

    // Jobs (002): whatsapp-now (dry run: the WhatsApp report job runs over the saved sale, plans its
    // recipients and is kept as done for today; Manual delivery is refused once the dry run is off).
    // A real send goes through ReportDeliveryOrchestrator.SendReportWhatsApp, which asks with a WPF
    // MessageBox and attaches a PDF from FastReportPrintService; neither loads off Windows.
    [Fact]
    public async Task WhatsAppNow_DryRun_PlansTheReportJobAndManualDeliveryIsRefused()
    {
        await SaveSaleAsync("SHA1", partyGstin: null);
        var statePath = SharedInstallPaths.GetServiceHostWhatsAppStatePath();
        File.Delete(statePath); // no WhatsApp report counts as sent today
        void Settings(bool dryRun) => SaveSettings(s =>
        {
            (s.WhatsApp.Provider, s.WhatsApp.DryRun) = ("Manual", dryRun);
            s.WhatsApp.Jobs = [new AutoEmailJobSettings { Enabled = true, ReportKey = "SalesRegister", UseDivisionCycle = false }];
        });

        Settings(dryRun: true);
        var output = Run("whatsapp-now");

        Assert.Contains("DRY RUN WhatsApp Sales Register: ", output);
        Assert.Contains("SalesRegister: Dry run completed.", output);
        var state = JsonSerializer.Deserialize<ServiceHostEmailState>(File.ReadAllText(statePath))!;
        Assert.Contains(state.CompletedKeys, k => k.StartsWith("wa|SalesRegister|"));

        Settings(dryRun: false);
        Assert.Contains("Scheduled WhatsApp cannot use Manual delivery.", Run("whatsapp-now"));
    }

    // Jobs (002): --help (usage naming every command, exit 0); an unknown command is no error: like
    // "run" it starts the console host, which exits 0 when a host already holds the single-instance mutex.
    [Fact]
    public void HelpPrintsUsage_AndAnUnknownCommandFallsToTheConsoleHost()
    {
        var help = Run("--help");
        Assert.Contains("Usage:", help);
        foreach (var command in new[] { "run", "backup-now", "email-now", "whatsapp-now", "sync-now", "einvoice-now",
                     "process-queue [--document-id=N] [--now]", "settings", "restart", "status", "install-shortcuts" })
            Assert.Contains("ObtaVex.ServiceHost.exe " + command, help);

        using var runningHost = new Mutex(true, Program.SingleInstanceMutexName, out var created);
        Assert.True(created);
        var output = Run("frobnicate");
        runningHost.ReleaseMutex();
        Assert.Equal("ObtaVex background service is already running.", output.Trim());
    }

    /// <summary>
    /// A B2B sale (firm and party with GSTIN, address, PIN and state; product with HSN) queued for
    /// IRN generation as the sales screen queues it after save.
    /// </summary>
    private async Task<(SalesInvoice Invoice, long OutboxId)> QueueB2BInvoiceAsync(string tag)
    {
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            var state = await master.States.FirstAsync(s => s.GSTCode == "27");
            var firm = await master.MainFirms.OrderBy(f => f.Id).FirstAsync();
            (firm.GSTNo, firm.AddressLine1, firm.Pin, firm.StateId) = (FirmGstin, "1 Market Road", "411001", state.Id);
            await master.SaveChangesAsync();
        }

        _services.GetRequiredService<IFirmContextService>().InvalidateCache();
        HeadlessReportServiceBootstrap.GetRequiredService<IFirmContextService>().InvalidateCache();
        var invoice = await SaveSaleAsync(tag, PartyGstin);
        var queued = await new GstComplianceQueueService(_services.GetRequiredService<IDatabaseManager>())
            .TryQueueSalesInvoiceAsync(invoice.Id, force: true);
        Assert.True(queued.Queued, queued.Reason);
        return (invoice, queued.OutboxId!.Value);
    }

    private async Task<SalesInvoice> SaveSaleAsync(string tag, string? partyGstin)
    {
        await JobServices.SignInAsync(_services);
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync(tag);
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            var state = await master.States.FirstAsync(s => s.GSTCode == "27");
            var party = await master.Parties.SingleAsync(p => p.Id == customer);
            (party.GSTIN, party.AddressLine1, party.PinCode, party.StateId) = (partyGstin, "2 Station Road", "411002", state.Id);
            var hsn = await master.HSNs.FirstOrDefaultAsync(h => h.Code == "30049099") ?? master.HSNs.Add(new HSN { Code = "30049099" }).Entity;
            await master.SaveChangesAsync();
            await master.Products.Where(p => p.Id == product).ExecuteUpdateAsync(s => s.SetProperty(p => p.HSNId, hsn.Id));
        }

        var engine = _services.GetRequiredService<ITransactionEngine>();
        var today = DateTime.Today;
        await engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = $"SUP-{tag}", PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = tag, ExpiryDate = today.AddYears(2),
                Qty = 10, Rate = 40, GSTRate = 12, Mrp = 90, SaleRate1 = 70 }],
        });
        return await engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = today, PartyId = customer,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = tag, ExpiryDate = today.AddYears(2),
                Qty = 2, Rate = 70, GSTRate = 12, Mrp = 90 }],
        });
    }

    /// <summary>Settings saved as the ServiceHost screen saves them; the scheduled tasks are off.</summary>
    internal static void SaveSettings(Action<ServiceHostSettings> change)
    {
        var settings = new ServiceHostSettings();
        settings.AutoBackup.Enabled = false;
        change(settings);
        ServiceHostSettings.Save(settings);
    }

    internal static string Run(params string[] args)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Program.Main(args));
        }
        finally
        {
            Console.SetOut(previous);
        }

        return output.ToString();
    }

    private static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obtavex-servicehost-" + Guid.NewGuid().ToString("N"))).FullName;

    private static async Task<SalesInvoice> InvoiceAsync(int id)
    {
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        return await year.SalesInvoices.AsNoTracking().SingleAsync(i => i.Id == id);
    }

    private static async Task<GstComplianceOutbox> OutboxAsync(long id)
    {
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        return await year.GstComplianceOutbox.AsNoTracking().SingleAsync(o => o.Id == id);
    }
}
