using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.GSTReturns;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Tests.Data;
using ObtaVex.Tests.ServiceHost;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>
/// GST (jobs.md, part 003): the GST return screen's workspace and exports (GstReturnWorkspaceSource, as
/// GstReturnFilingWindow loads it), GSTR-2B reconciliation, the compliance calendar, the WhiteBooks
/// provider settings rule and the e-Way Bill JSON of a saved sales invoice.
/// </summary>
[Collection("PostgreSQL")]
public sealed class GstJobsTests
{
    private const string FirmGstin = "27AABCU9603R1ZN", CustomerGstin = "27AAPFU0939F1ZV", SupplierGstin = "27AAACS1234A1Z2";
    private readonly IServiceProvider _services;

    public GstJobsTests(BootstrappedDatabase database) => _services = database.Services;

    // Jobs: GSTR1, GSTR2, GSTR3B, GSTR4Quarterly, GSTR4Annual, GSTR9 (books workspace of the saved sale and
    // purchase, 23 at 40 = 920 taxable and GST 12% = 55.20 + 55.20 under the supplier's GSTIN and bill number;
    // the books workpaper and the JSON exports; the official Excel exports fill the government templates under
    // Config/GST/Templates, which are not shipped), GstComplianceCalendar (GSTR-1 due the 11th and GSTR-3B the
    // 20th of the next month).
    [Fact]
    public async Task GstReturns_CarryTheSavedSaleAndPurchase_AndExport()
    {
        var before = GstReturnWorkspaceSource.Create();
        var year = before.Years.Single(y => y.FinancialYearId == before.ActiveYearId);
        var monthIndex = (DateTime.Today.Month + 8) % 12;
        GstReturnRequest Request(GstReturnKind kind, GstReturnPeriodMode mode, int index)
        {
            var (from, to) = GstReturnPeriod.Resolve(year.StartYear, mode, index);
            return new GstReturnRequest(kind, year.FinancialYearId, year.StartYear, from, to);
        }
        var bought = (SupplierGstin, 920m, 55.2m, 55.2m);
        var outwardBefore = (await before.Load(Request(GstReturnKind.Gstr3B, GstReturnPeriodMode.Monthly, monthIndex))).Gstr3B!.OutwardTaxableSupplies.TaxableValue;
        var d = await SaveRegisteredDocumentsAsync("GR");
        var source = GstReturnWorkspaceSource.Create();
        Assert.Equal(FirmGstin, source.Gstin);

        var gstr1 = await source.Load(Request(GstReturnKind.Gstr1, GstReturnPeriodMode.Monthly, monthIndex));
        Assert.True(Holds(gstr1, d.InvoiceNo), "GSTR-1 lacks the saved B2B invoice");
        Assert.Contains(gstr1.Gstr1!.B2B, r => r.InvoiceNo == d.InvoiceNo && r.GSTIN == CustomerGstin && r.InvoiceValue == 392m);
        var gstr2 = await source.Load(Request(GstReturnKind.Gstr2, GstReturnPeriodMode.Monthly, monthIndex));
        Assert.Equal(bought, Purchase(gstr2, d.PurchaseNo));
        var gstr3b = await source.Load(Request(GstReturnKind.Gstr3B, GstReturnPeriodMode.Monthly, monthIndex));
        Assert.True(Holds(gstr3b, d.Supplier), "GSTR-3B supplier purchases lack the saved purchase");
        Assert.Equal(outwardBefore + 280m, gstr3b.Gstr3B!.OutwardTaxableSupplies.TaxableValue); // sale 350 less the return 70
        var quarterly = await source.Load(Request(GstReturnKind.Gstr4Quarterly, GstReturnPeriodMode.Quarterly, monthIndex / 3));
        Assert.Equal(bought, Purchase(quarterly, d.PurchaseNo));
        var gstr9 = await source.Load(Request(GstReturnKind.Gstr9, GstReturnPeriodMode.Annual, 0));
        Assert.Equal(bought, Purchase(gstr9, d.PurchaseNo));
        Assert.Contains(gstr9.Gstr1!.B2B, r => r.InvoiceNo == d.InvoiceNo);
        var gstr4 = await source.Load(Request(GstReturnKind.Gstr4Annual, GstReturnPeriodMode.Annual, 0));
        Assert.Equal(bought, Purchase(gstr4, d.PurchaseNo));

        var dir = Directory.CreateTempSubdirectory("gst-jobs-").FullName;
        try
        {
            gstr1.ExportWorkbook(Path.Combine(dir, "gstr1-workpaper.xlsx"), source.Gstin, source.FirmName);
            using (var book = new ClosedXML.Excel.XLWorkbook(Path.Combine(dir, "gstr1-workpaper.xlsx")))
                Assert.Contains(book.Worksheets.SelectMany(w => w.CellsUsed()), c => c.GetString() == d.InvoiceNo);
            await source.Export.ExportGstr1JsonAsync(gstr1.Gstr1!, Path.Combine(dir, "gstr1.json"), source.Gstin);
            Assert.Contains(d.InvoiceNo, await File.ReadAllTextAsync(Path.Combine(dir, "gstr1.json")));
            await source.Export.ExportGstr3BJsonAsync(gstr3b.Gstr3B!, Path.Combine(dir, "gstr3b.json"), source.Gstin);
            Assert.Contains(FirmGstin, await File.ReadAllTextAsync(Path.Combine(dir, "gstr3b.json")));
            gstr2.ExportWorkbook(Path.Combine(dir, "gstr2.xlsx"), source.Gstin, source.FirmName);
            using (var book = new ClosedXML.Excel.XLWorkbook(Path.Combine(dir, "gstr2.xlsx")))
                Assert.Contains(book.Worksheets.SelectMany(w => w.CellsUsed()), c => c.GetString() == SupplierGstin);
        }
        finally
        {
            Directory.Delete(dir, true);
        }

        var firm = _services.GetRequiredService<IFirmContextService>().GetActiveFirm()!;
        var calendar = new GstComplianceCalendarService();
        var entries = calendar.Build(firm, calendar.GetFirmSettings(calendar.Load(), firm), DateTime.Today, 12);
        var next = DateTime.Today.AddMonths(1);
        Assert.Contains(entries, e => e.ReturnName == "GSTR-1" && e.DueDate == new DateTime(next.Year, next.Month, 11));
        Assert.Contains(entries, e => e.ReturnName == "GSTR-3B" && e.DueDate == new DateTime(next.Year, next.Month, 20));
    }

    // Jobs: GSTR2BReconciliation (a portal GSTR-2B file naming the saved purchase is matched, another
    // document is portal-only), WhiteBooksProviderSettings (refused to a user who is not SuperAdmin; a
    // SuperAdmin's save is read back).
    [Fact]
    public async Task Gstr2BReconciliation_MatchesThePortalFile_AndWhiteBooksSettingsNeedSuperAdmin()
    {
        var d = await SaveRegisteredDocumentsAsync("GB");
        var file = Path.Combine(Path.GetTempPath(), $"gstr2b-{Guid.NewGuid():N}.json");
        var date = DateTime.Today.ToString("dd-MM-yyyy");
        await File.WriteAllTextAsync(file, System.Text.Json.JsonSerializer.Serialize(new
        {
            data = new
            {
                rtnprd = DateTime.Today.ToString("MMyyyy"),
                docdata = new
                {
                    b2b = new[] { new { ctin = SupplierGstin, inv = new[]
                    {
                        new { inum = d.PurchaseNo, dt = date, val = d.PurchaseNet, txval = 920m, cgst = 55.2m, sgst = 55.2m, igst = 0m },
                        new { inum = "GB-ONLY-9", dt = date, val = 500m, txval = 446.43m, cgst = 26.79m, sgst = 26.78m, igst = 0m },
                    } } },
                },
            },
        }));
        try
        {
            var result = await new Gstr2BReconciliationService(_services.GetRequiredService<IDatabaseManager>())
                .ReconcileAsync(file, DateTime.Today, DateTime.Today);
            Assert.Contains(result.Rows, r => r.InvoiceNo == d.PurchaseNo && r.Status == "Matched");
            Assert.Contains(result.Rows, r => r.InvoiceNo == "GB-ONLY-9" && r.Status == "PortalOnly");
        }
        finally
        {
            File.Delete(file);
        }

        var session = _services.GetRequiredService<UserSessionContext>();
        Assert.False(session.IsSuperAdmin);
        var settings = _services.GetRequiredService<WhiteBooksProviderSettingsService>();
        var saved = WhiteBooksProviderSettings.CreateDefault();
        saved.Operations.TimeoutSeconds = 45;
        Assert.Throws<UnauthorizedAccessException>(() => settings.Save(saved, new WhiteBooksCredentialBundle(), session));

        await UtilitySettingsJobsTests.SignInSuperAdminAsync(_services, "jt_super_wb");
        settings.Save(saved, new WhiteBooksCredentialBundle(), session);
        Assert.Equal((45, "jt_super_wb"), (settings.Load(session).Operations.TimeoutSeconds, settings.Load(session).ModifiedByUsername));
        await JobServices.SignInAsync(_services);
    }

    // Jobs: e-Invoice / e-Way Bill JSON export from a saved sales invoice (the portal bulk e-Way upload queued as
    // the e-Way Bill screen queues it, then written by 002's einvoice-now in ManualJson mode, carries both GSTINs,
    // the item's HSN, the invoice number and value; the IRP JSON is ServiceHostCommandTests').
    [Fact]
    public async Task SavedSalesInvoice_QueuedPortalEWayBill_IsExportedAsJson()
    {
        var d = await SaveRegisteredDocumentsAsync("GE");
        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
        {
            // The e-Way part A as the e-Way Bill screen records it on the invoice.
            await year.SalesInvoices.Where(i => i.Id == d.InvoiceId).ExecuteUpdateAsync(s => s
                .SetProperty(i => i.EwayVehicleNo, "MH01AB1234").SetProperty(i => i.EwayDistanceKm, 12));
        }
        var export = Directory.CreateTempSubdirectory("gst-eway-").FullName;
        ServiceHostCommandTests.SaveSettings(s => (s.EInvoice.Enabled, s.EInvoice.EWayBillEnabled, s.EInvoice.ProviderMode,
            s.EInvoice.ExportDirectory) = (true, true, "ManualJson", export));
        HeadlessReportServiceBootstrap.GetRequiredService<IFirmContextService>().InvalidateCache();
        await new GstComplianceQueueService(_services.GetRequiredService<IDatabaseManager>())
            .QueueEWayBillOperationAsync(d.InvoiceId, "GenerateEWayBillPortalUpload", null);

        ServiceHostCommandTests.Run("einvoice-now");
        var json = await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(export,
            $"ewb-GenerateEWayBillPortalUpload-portal-{d.InvoiceId}-*.json", SearchOption.AllDirectories)));
        foreach (var text in new[] { FirmGstin, CustomerGstin, "30049099", d.InvoiceNo, "392" })
            Assert.Contains(text, json);
        Directory.Delete(export, true);
    }

    private sealed record Registered(string InvoiceNo, int InvoiceId, string Supplier, string PurchaseNo, decimal PurchaseNet);

    /// <summary>
    /// The report documents of <see cref="ReportFamiliesJobsTests.SaveDocumentsAsync"/> with GSTINs, addresses and a
    /// state on the firm, customer and supplier and an HSN on the product, all set before the bills are saved.
    /// </summary>
    private async Task<Registered> SaveRegisteredDocumentsAsync(string tag)
    {
        await JobServices.SignInAsync(_services);
        var masters = _services.GetRequiredService<IMasterModule>();
        int stateId;
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            var state = await master.States.FirstOrDefaultAsync(s => s.GSTCode == "27");
            if (state is null)
            {
                state = new State { Code = "MH27", Name = "Maharashtra", GSTCode = "27" };
                master.States.Add(state);
                await master.SaveChangesAsync();
            }
            if (!await master.HSNs.AnyAsync(h => h.Code == "30049099"))
            {
                master.HSNs.Add(new HSN { Code = "30049099", Description = "Medicaments" });
                await master.SaveChangesAsync();
            }
            var firm = (await masters.GetAllActiveAsync<MainFirm>()).FirstOrDefault()
                       ?? await masters.CreateAsync(new MainFirm { Code = "JT", Name = "Jobs Test Pharma" });
            firm.GSTNo = FirmGstin;
            firm.AddressLine1 = "1 Market Road";
            firm.Pin = "400001";
            firm.StateId = state.Id;
            await masters.UpdateAsync(firm);
            _services.GetRequiredService<IFirmContextService>().InvalidateCache();
            stateId = state.Id;
        }

        var d = await ReportFamiliesJobsTests.SaveDocumentsAsync(_services, tag, async master =>
        {
            var hsn = await master.HSNs.Where(h => h.Code == "30049099").Select(h => h.Id).FirstAsync();
            await master.Parties.Where(p => p.Code == $"C-{tag}").ExecuteUpdateAsync(s => s.SetProperty(p => p.GSTIN, CustomerGstin)
                .SetProperty(p => p.AddressLine1, "2 Station Road").SetProperty(p => p.PinCode, "400002").SetProperty(p => p.StateId, stateId));
            await master.Parties.Where(p => p.Code == $"S-{tag}").ExecuteUpdateAsync(s => s.SetProperty(p => p.GSTIN, SupplierGstin)
                .SetProperty(p => p.AddressLine1, "3 Depot Lane").SetProperty(p => p.PinCode, "400003").SetProperty(p => p.StateId, stateId));
            await master.Products.Where(p => p.Code == $"I-{tag}").ExecuteUpdateAsync(s => s.SetProperty(p => p.HSNId, hsn));
        });
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        var purchase = await year.PurchaseInvoices.AsNoTracking().SingleAsync(p => p.PartyId == d.SupplierId);
        return new Registered(d.InvoiceNo, d.InvoiceId, d.Supplier, purchase.PartyBillNo!, purchase.NetTotal);
    }

    /// <summary>The supplier GSTIN, taxable value, CGST and SGST of the purchase row with the supplier's bill number.</summary>
    private static (string, decimal, decimal, decimal) Purchase(GstReturnWorkspace workspace, string billNo) => workspace.Sections
        .SelectMany(s => s.Table.Rows.Cast<DataRow>()).Where(r => r.Table.Columns.Contains("CgstPaid") && r["InvoiceNo"] as string == billNo)
        .Select(r => ((string)r["SupplierGstin"], (decimal)r["TaxableValue"], (decimal)r["CgstPaid"], (decimal)r["SgstPaid"])).Single();

    /// <summary>Any cell of any section of the return's workspace shows the text.</summary>
    private static bool Holds(GstReturnWorkspace workspace, string text) =>
        workspace.Sections.Any(s => s.Table.Rows.Cast<DataRow>().Any(r => r.ItemArray.Any(v => v?.ToString() == text)));
}
