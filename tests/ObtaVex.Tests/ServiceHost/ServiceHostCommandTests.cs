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
    // in as an Open Sales Order and acknowledged).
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
        Assert.Equal(3m, Assert.Single(order.Items).Qty);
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

    // Jobs: einvoice-now (WhiteBooks provider mode: an e-Invoice is generated for the saved sales
    // invoice by the provider, and its IRN and acknowledgement are saved on the invoice).
    [Fact]
    public async Task EInvoiceNow_WhiteBooks_GeneratesTheIrnThroughTheProvider()
    {
        using var provider = new EInvoiceProviderStandIn();
        // The WhiteBooks settings as saved by its settings screen; credentials stay blank (they are
        // DPAPI-protected, which only Windows has) and the ServiceHost base URL points at the stand-in.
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

        Assert.True(provider.Generated.Count > 0, output);
        var issued = Assert.Single(provider.Generated, g => g.DocumentNumber == invoice.InvoiceNo);
        var saved = await InvoiceAsync(invoice.Id);
        Assert.Equal((issued.Irn, issued.AckNo, "Completed"), (saved.Irn, saved.AckNo, saved.EInvoiceStatus));
        Assert.NotNull(saved.EInvoiceSignedQr);
        Assert.Equal(1, saved.EInvoiceAttemptCount);
        var row = await OutboxAsync(outboxId);
        Assert.Equal(("Completed", issued.Irn, 1), (row.Status, row.ProviderTransactionId, row.AttemptCount));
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
    private static void SaveSettings(Action<ServiceHostSettings> change)
    {
        var settings = new ServiceHostSettings();
        settings.AutoBackup.Enabled = false;
        settings.License.Enabled = false;
        change(settings);
        ServiceHostSettings.Save(settings);
    }

    private static string Run(string command)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Program.Main([command]));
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
