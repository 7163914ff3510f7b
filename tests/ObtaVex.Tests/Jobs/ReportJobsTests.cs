using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.GSTReturns;
using ObtaVex.Services.Interfaces;
using ObtaVex.Tests.Data;
using Xunit;
using IReportEngine = ObtaVex.Services.Interfaces.IReportEngine;

namespace ObtaVex.Tests.Jobs;

/// <summary>Reports and GST (jobs.md, part 003) read back the documents a test saved.</summary>
[Collection("PostgreSQL")]
public sealed class ReportJobsTests
{
    private readonly IServiceProvider _services;

    public ReportJobsTests(BootstrappedDatabase database) => _services = database.Services;

    // Jobs: StockSummary, LedgerReport, CustomerOutstanding / OutstandingReport, SalesRegister.
    [Fact]
    public async Task SavedPurchaseAndSale_ShowInStockSummaryLedgerOutstandingAndSalesRegister()
    {
        await JobServices.SignInAsync(_services);
        var engine = _services.GetRequiredService<ITransactionEngine>();
        var reports = _services.GetRequiredService<IReportEngine>();
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync("R1");
        var today = DateTime.Today;
        await engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = "SUP-R1", PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "R1", ExpiryDate = today.AddYears(2),
                Qty = 20, Rate = 40, GSTRate = 12, Mrp = 90, SaleRate1 = 70 }],
        });
        var invoice = await engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = today, PartyId = customer,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "R1", ExpiryDate = today.AddYears(2),
                Qty = 5, Rate = 70, GSTRate = 12, Mrp = 90 }],
        });
        var filter = new ReportFilter { FromDate = today.AddDays(-1), ToDate = today, PartyId = customer };

        var stock = Assert.Single(await reports.GenerateStockSummary(), r => r.ProductId == product);
        Assert.Equal(15m, stock.ClosingQty);

        var ledger = await reports.GenerateLedger(customer, filter.FromDate, filter.ToDate);
        Assert.Equal(invoice.NetTotal, ledger.TotalDebit);
        Assert.Contains(ledger.Entries, e => e.VoucherNo == invoice.InvoiceNo);

        var outstanding = await reports.GenerateOutstanding(filter);
        var bill = Assert.Single(outstanding.Entries, e => e.InvoiceId == invoice.Id);
        Assert.Equal(invoice.NetTotal, bill.OutstandingAmount);

        var register = await reports.GenerateSalesRegister(filter);
        var row = Assert.Single(register.Entries, e => e.InvoiceId == invoice.Id);
        Assert.Equal(invoice.NetTotal, row.NetTotal);
    }

    // Jobs: MainFirmMaster (firm GSTIN), GSTR1 (B2B row and JSON export file), GSTR3B (outward taxable supplies) from a saved invoice.
    [Fact]
    public async Task SavedB2BInvoice_ShowsInGstr1AndGstr3B_AndGstr1JsonIsWritten()
    {
        await JobServices.SignInAsync(_services);
        var engine = _services.GetRequiredService<ITransactionEngine>();
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync("G1");
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            await master.Parties.Where(p => p.Id == customer)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.GSTIN, "27AAPFU0939F1ZV"));
        }
        // MainFirmMaster: the firm's GSTIN (GSTR-1 is empty without one), then the firm cache is renewed.
        var masters = _services.GetRequiredService<IMasterModule>();
        var firm = (await masters.GetAllActiveAsync<MainFirm>()).FirstOrDefault()
                   ?? await masters.CreateAsync(new MainFirm { Code = "JT", Name = "Jobs Test Pharma" });
        firm.GSTNo = "27AABCU9603R1ZM";
        await masters.UpdateAsync(firm);
        _services.GetRequiredService<IFirmContextService>().InvalidateCache();
        var today = DateTime.Today;
        await engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = "SUP-G1", PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "G1", ExpiryDate = today.AddYears(2),
                Qty = 10, Rate = 40, GSTRate = 12, Mrp = 90, SaleRate1 = 70 }],
        });
        var invoice = await engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = today, PartyId = customer,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "G1", ExpiryDate = today.AddYears(2),
                Qty = 2, Rate = 70, GSTRate = 12, Mrp = 90 }],
        });
        var gst = _services.GetRequiredService<IGSTEngine>();

        var gstr1 = await gst.GenerateGSTR1(today, today);
        var b2b = Assert.Single(gstr1.B2B, r => r.InvoiceNo == invoice.InvoiceNo);
        Assert.Equal("27AAPFU0939F1ZV", b2b.GSTIN);
        Assert.Equal(invoice.NetTotal, b2b.InvoiceValue);
        var gstr3b = await gst.GenerateGSTR3B(today, today);
        var outward = gstr3b.OutwardSupplies; // 3.1(a); other tests' invoices of the day add to it
        Assert.True(outward.TaxableValue >= invoice.SubTotal - invoice.Discount);
        Assert.True(outward.CGSTAmount + outward.SGSTAmount + outward.IGSTAmount >= invoice.GSTAmount);

        var file = Path.Combine(Path.GetTempPath(), $"gstr1-{Guid.NewGuid():N}.json");
        try
        {
            await _services.GetRequiredService<IGstrReturnExportService>().ExportGstr1JsonAsync(gstr1, file, "27AAPFU0939F1ZV");
            Assert.Contains(invoice.InvoiceNo, await File.ReadAllTextAsync(file));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
