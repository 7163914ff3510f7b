/*
 * Integration tests that save one fixed set of masters and bills under a short tag, run each
 * report with its catalog options narrowed to today, and look for a row naming the tag's party,
 * product, area or bill that holds the expected figure. Every report row is flattened into a
 * path-to-value dictionary, from either DataRowView columns or JSON-serialized objects, so one
 * lookup serves every report shape. Mismatches and exceptions go into _failures instead of failing
 * at once, so one run lists every failing report, and each test asserts the list is empty at its
 * end. Totals that other tests' bills also feed are snapshotted before saving and compared
 * afterwards by their change.
 */
using System.Collections;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>
/// Report families (jobs.md, part 003, Reports) run by ReportCatalogService.RunWithOptions with the report's
/// ReportOptionsCatalog options (the run ModernReportView and the scheduled report jobs share) over
/// documents saved through ITransactionEngine.
/// Each check finds the row naming the test's party/product/area and asks for the saved figure in it;
/// aggregate reports are checked by the change the saved documents make.
/// </summary>
[Collection("PostgreSQL")]
public sealed class ReportFamiliesJobsTests
{
    /// <summary>
    /// Comes from the shared BootstrappedDatabase fixture, so all tests in the collection write to
    /// the same database.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// xUnit builds a new instance for each test, so this list starts empty in every test and
    /// collects that test's failure messages only.
    /// </summary>
    private readonly List<string> _failures = [];

    /// <summary>
    /// Each test reaches the database only through the fixture's service provider.
    /// </summary>
    public ReportFamiliesJobsTests(BootstrappedDatabase database) => _services = database.Services;

    // Jobs: SalesRegister, InvoiceDetailRegister, SalesReturnRegister, QuotationRegister, PartyWiseSales,
    // ProductWiseSales, CompanyWiseSales, CompanyItemPartySales, CompanyPartyItemSales, PartyItemSales,
    // ItemPartySales, AreaWiseSales, SalesmanWiseSales, SalesmanPerformance, TopParties, TopProducts,
    // MonthlySalesComparison, DailySalesSummary, DailySalesReturnSummary, DailyItemSaleStockSummary,
    // MonthwiseStatement, DynamicTradeReport (sale 5 x 70 + 12 % = 392, return 1 = 78.40, quotation 3 = 235.20;
    // the Sales and Invoice Detail Registers take the return off: -70 taxable, -78.40 net),
    // and the report screens' Excel export (ReportFormattedExportService).
    [Fact]
    public async Task SalesSideReports_ShowTheSavedSaleReturnAndQuotation()
    {
        // These day summaries add up every bill dated today, including other tests' bills, so they
        // are captured before saving and checked later by the change.
        var monthly = await SnapshotAsync("MonthlySalesComparison");
        var daily = await SnapshotAsync("DailySalesSummary");
        var dailyReturn = await SnapshotAsync("DailySalesReturnSummary");
        // The tag "RS" keeps this test's masters apart from other tests' masters, for example
        // "Customer RS" and batch "RS1".
        var d = await SaveDocumentsAsync(_services, "RS");

        // The invoice row: 5 x 70 = 350 taxable, plus 12 % GST of 42, gives 392.
        await CheckAsync("SalesRegister", d.InvoiceNo, "NetTotal", 392m);
        // The return row carries the customer's name and a negative total: 1 x 70 = 70, plus 8.40
        // GST, gives -78.40.
        await CheckAsync("SalesRegister", d.Customer, "NetTotal", -78.4m);
        await CheckAsync("InvoiceDetailRegister", d.InvoiceNo, "Qty", 5m);
        // Taxable value of the returned strip, taken off: -70.
        await CheckAsync("InvoiceDetailRegister", d.Customer, "SubTotal", -70m);
        await CheckAsync("InvoiceDetailRegister", d.Customer, "NetTotal", -78.4m);
        // The return register lists the same note as a positive 78.40.
        await CheckAsync("SalesReturnRegister", d.Customer, "NetTotal", 78.4m);
        // Quotation of 3 x 70 = 210, plus 25.20 GST, gives 235.20.
        await CheckAsync("QuotationRegister", d.Customer, "NetTotal", 235.2m);
        await CheckAsync("PartyWiseSales", d.Customer, "TotalNet", 392m);
        await CheckAsync("ProductWiseSales", d.Product, "TotalQty", 5m);
        await CheckAsync("CompanyWiseSales", d.Company, "TotalAmount", 392m);
        // The four party/item cross reports take the same check: the product's row must show the 5
        // sold.
        foreach (var key in new[] { "CompanyItemPartySales", "CompanyPartyItemSales", "PartyItemSales", "ItemPartySales" })
            await CheckAsync(key, d.Product, "Qty", 5m);
        await CheckAsync("AreaWiseSales", d.Area, "TotalAmount", 392m);
        await CheckAsync("SalesmanWiseSales", d.Salesman, "TotalAmount", 392m);
        await CheckAsync("SalesmanPerformance", d.Salesman, "TotalSales", 392m);
        // Other tests' bills share the database: the top list is widened so it holds this one.
        await CheckAsync("TopParties", d.Customer, "TotalAmount", 392m, o => (o.Runtime ??= new ReportRuntimeOptions()).TopN = 1000);
        // ??= creates runtime options when the catalog has none, so TopN can always be set.
        await CheckAsync("TopProducts", d.Product, "TotalQty", 5m, o => (o.Runtime ??= new ReportRuntimeOptions()).TopN = 1000);
        await CheckAsync("DailyItemSaleStockSummary", d.Product, "SaleQty", 5m);
        // This report's figures come back under column names with spaces, matched exactly by
        // Figure.
        await CheckAsync("MonthwiseStatement", d.Customer, "Total Qty", 5m);
        // The dynamic trade report only has columns once a layout is applied; "Party-wise" gives
        // the party rows and the "Total • Qty" column.
        await CheckAsync("DynamicTrade", d.Customer, "Total • Qty", 5m, o => ObtaVex.Views.Reports.DynamicTradeLayouts.Apply("Party-wise", o.DynamicTrade ??= new DynamicTradeReportOptions()));
        // The sale must add 392 to the current-year amount in some row of the monthly comparison.
        await CheckChangeAsync("MonthlySalesComparison", monthly, "CurrentYearAmount", 392m);
        await CheckChangeAsync("DailySalesSummary", daily, "TotalAmount", 392m);
        await CheckChangeAsync("DailySalesReturnSummary", dailyReturn, "TotalAmount", 78.4m);
        // Report checks are asserted before the export, so a report failure shows the full list
        // instead of an export error.
        Assert.True(_failures.Count == 0, string.Join("\n", _failures));

        // Export (Excel), as ModernReportView.Export_Click hands the grid rows to the formatted export.
        var options = ReportOptionsCatalog.LoadForReport("SalesRegister");
        var rows = await RunReportAsync("SalesRegister");
        // A new GUID in the name keeps runs from writing to the same temporary file.
        var file = Path.Combine(Path.GetTempPath(), $"sales-register-{Guid.NewGuid():N}.xlsx");
        try
        {
            // The rows go in exactly as RunReportAsync returns them, without flattening.
            new ReportFormattedExportService().ExportExcel("Sales Register", rows, options.Columns, null, file,
                _services.GetRequiredService<IFirmContextService>().GetPrintDetails(), options);
            using var book = new ClosedXML.Excel.XLWorkbook(file);
            // Reads the file back and requires some used cell on the first sheet to equal the
            // invoice number.
            Assert.Contains(book.Worksheet(1).CellsUsed(), c => c.GetString() == d.InvoiceNo);
        }
        finally
        {
            // Runs even when the assertion fails, so the temporary workbook does not pile up.
            File.Delete(file);
        }
    }

    // Jobs: SalesmanWiseSales and BillPendingReceivable with pending challans included (a delivery note of 2 x 70 + 12 %
    // = 156.80 by the customer's salesman): another salesman's report leaves it out; with no party picked (PartyId 0,
    // all parties for the bills) the bill-wise pending report lists it.
    [Fact]
    public async Task PendingChallans_FollowTheSalesmanAndPartyChoice()
    {
        // Saves the standard documents under "RC"; its customer is linked to salesman "M-RC".
        var d = await SaveDocumentsAsync(_services, "RC");
        int salesman, other;
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            // SingleAsync throws unless exactly one salesman has this code.
            salesman = await master.Salesmen.Where(s => s.Code == "M-RC").Select(s => s.Id).SingleAsync();
            // A second salesman with no bills, used only as the filter that must exclude the
            // challan.
            var another = new Salesman { Code = "M-RC2", Name = "Salesman RC2" };
            master.Add(another);
            await master.SaveChangesAsync();
            other = another.Id;
        }
        // Challan for 2 x 70 = 140 plus 16.80 GST, giving 156.80, booked to the customer's own
        // salesman.
        var challan = await _services.GetRequiredService<ITransactionEngine>().SaveSalesChallan(new SalesChallanDto
        {
            ChallanDate = DateTime.Today, PartyId = d.CustomerId, SalesmanId = salesman,
            Items = [new SalesChallanItemDto { ProductId = d.ProductId, BatchNo = d.Batch, ExpiryDate = DateTime.Today.AddYears(2),
                Qty = 2, Rate = 70, GSTRate = 12 }],
        });

        // Filters on the other salesman with pending challans turned on.
        var rows = await RunReportAsync("SalesmanWiseSales", o => { o.Filter.SalesmanId = other; o.Filter.IncludePendingChallan = true; });
        // Checked by value only: no row of the other salesman's report may carry the challan's
        // 156.80.
        Assert.DoesNotContain(rows.Cast<object>().Select(Flatten), r => Figure(r, "TotalAmount") == 156.8m);
        // The challan must appear as a pending bill with its full amount when no single party is
        // picked.
        await CheckAsync("BillPendingReceivable", challan.ChallanNo, "OutstandingAmount", 156.8m,
            o => { o.Filter.PartyId = 0; o.Filter.IncludePendingChallan = true; });
        Assert.True(_failures.Count == 0, string.Join("\n", _failures));
    }

    // Jobs: PurchaseRegister, PurchaseReturnRegister, PartyWisePurchase, ProductWisePurchase, CompanyWisePurchase,
    // PartyItemPurchase, ItemPartyPurchase, DueDatePayable, RateComparison, SupplierOutstanding,
    // DailyPurchaseSummary, DailyPurchaseReturnSummary (purchase 23 units = 1,030 after round-off, return 2 = 89.60).
    [Fact]
    public async Task PurchaseSideReports_ShowTheSavedPurchaseAndReturn()
    {
        // Snapshots are taken before saving for the same reason as in the sales test: the daily
        // totals include other bills.
        var daily = await SnapshotAsync("DailyPurchaseSummary");
        var dailyReturn = await SnapshotAsync("DailyPurchaseReturnSummary");
        var d = await SaveDocumentsAsync(_services, "RP");

        // 20 + 3 units at 40 = 920, plus 110.40 GST, gives 1,030.40; the register shows the
        // rounded 1,030.
        await CheckAsync("PurchaseRegister", d.Supplier, "NetTotal", 1030m);
        // 2 x 40 = 80, plus 9.60 GST, gives 89.60.
        await CheckAsync("PurchaseReturnRegister", d.Supplier, "NetAmount", 89.6m);
        await CheckAsync("PartyWisePurchase", d.Supplier, "TotalNet", 1030m);
        await CheckAsync("ProductWisePurchase", d.Product, "TotalQty", 23m);
        // The company report totals the lines before round-off, so it expects 1,030.40, not 1,030.
        await CheckAsync("CompanyWisePurchase", d.Company, "TotalAmount", 1030.4m);
        await CheckAsync("PartyItemPurchase", d.Product, "Qty", 23m);
        await CheckAsync("ItemPartyPurchase", d.Product, "Qty", 23m);
        await CheckAsync("DueDatePayable", d.Supplier, "Amount", 1030m);
        // The rate comparison runs for one product, so the product filter is set to this test's
        // product.
        await CheckAsync("RateComparison", d.Supplier, "Rate", 40m, o => o.Filter.ProductId = d.ProductId);
        // The expected outstanding equals the bill's rounded net total.
        await CheckAsync("SupplierOutstanding", d.Supplier, "OutstandingAmount", 1030m);
        await CheckChangeAsync("DailyPurchaseSummary", daily, "TotalAmount", 1030m);
        await CheckChangeAsync("DailyPurchaseReturnSummary", dailyReturn, "TotalAmount", 89.6m);
        Assert.True(_failures.Count == 0, string.Join("\n", _failures));
    }

    // Jobs: StockSummary, StockValuation (Value at NPR, as the closing stock line opens it: 17 x 40 = 680), BatchWiseStock,
    // NearExpiry, ExpiredStock, StockSalesStatement, StockMovement, StockLedger (both IReportEngine.GenerateStockMovement),
    // SlowFastMoving, ProductStatus, MinStockAlert (minimum 50 against 17 in stock), NonMovingStock (an item bought,
    // never sold: 4), NegativeStock (6 of that item's 4 then sold: -2)
    // (batch 1: 20 in, 5 out, 1 back, 2 returned = 14; batch 2 of 3 expires in 5 days).
    [Fact]
    public async Task StockAndExpiryReports_ShowTheSavedBatches()
    {
        // Batch 1 ends at 14 and batch 2 at 3, so the product holds 17.
        var d = await SaveDocumentsAsync(_services, "RK");

        await CheckAsync("StockSummary", d.Product, "ClosingQty", 17m);
        // Valued at the purchase rate: 17 x 40 = 680.
        await CheckAsync("StockValuation", d.Product, "StockValue", 680m, o => o.StockValueBasis = ReportValuationBasis.Npr);
        // The catalog key for batch-wise stock; batch 1 holds 20 - 5 + 1 - 2 = 14.
        await CheckAsync("BatchStockDetail", d.Batch, "ClosingQty", 14m);
        // The second batch of 3 expires in 5 days, so the expiry reports find it by its batch
        // number.
        await CheckAsync("NearExpiry", d.ExpiringBatch, "Quantity", 3m);
        await CheckAsync("ExpiredStock", d.ExpiringBatch, "Quantity", 3m);
        await CheckAsync("StockSalesStatement", d.Product, "ClosingQty", 17m);
        // The movement report runs for one product; the sale's row shows the 5 that went out.
        await CheckAsync("StockMovement", d.InvoiceNo, "OutwardQty", 5m, o => o.Filter.ProductId = d.ProductId);
        // The moving-items report's key; the product's sales total is the 5 units sold.
        await CheckAsync("MovingItems", d.Product, "TotalSales", 5m);
        // Writes MinStock straight to the database, with no tracked entity, so the 17 in stock
        // falls below the minimum of 50.
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            await master.Products.Where(p => p.Id == d.ProductId).ExecuteUpdateAsync(s => s.SetProperty(p => p.MinStock, 50m));
        await CheckAsync("MinStockAlert", d.Product, "ClosingQty", 17m);
        // A second set of masters under "RN"; its product has no movement yet, so it can be
        // non-moving and then negative.
        var (customer, supplier, idle) = await EntryJobsTests.CreateMastersAsync("RN");
        var engine = _services.GetRequiredService<ITransactionEngine>();
        await engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = DateTime.Today, PartyId = supplier, PartyBillNo = "SUP-RN", PartyBillDate = DateTime.Today,
            Items = [new PurchaseInvoiceItemDto { ProductId = idle, BatchNo = "RN1", ExpiryDate = DateTime.Today.AddYears(2),
                Qty = 4, Rate = 40, GSTRate = 12, Mrp = 90, SaleRate1 = 70 }],
        });
        // The name is spelled out because this product is not part of SavedDocuments; its 4 units
        // were bought and none sold.
        await CheckAsync("NonMovingStock", "Item RN", "ClosingQty", 4m);
        // Selling 6 of the 4 in stock leaves the batch at -2.
        await engine.SaveSalesInvoice(new SalesInvoiceDto // minus billing is allowed by default (Settings → Billing)
        {
            InvoiceDate = DateTime.Today, PartyId = customer,
            Items = [new SalesInvoiceItemDto { ProductId = idle, BatchNo = "RN1", ExpiryDate = DateTime.Today.AddYears(2),
                Qty = 6, Rate = 70, GSTRate = 12, Mrp = 90 }],
        });
        await CheckAsync("NegativeStock", "Item RN", "Quantity", -2m);
        // Product status comes from its own service, not the catalog, so the loaded snapshot
        // object is flattened and checked directly.
        var product = await new ProductStatusService(_services.GetRequiredService<IDatabaseManager>(),
            _services.GetRequiredService<ISalesEntryDataBridge>()).LoadSnapshotAsync(d.ProductId);
        CheckObject("ProductStatus", product, "ClosingQty", 17m);
        Assert.True(_failures.Count == 0, string.Join("\n", _failures));
    }

    // Jobs: TrialBalance, ProfitAndLoss, BalanceSheet, TradingAccount, DayBook, CashBankBook, LedgerReport,
    // BalanceConfirmation, CustomerOutstanding, OutstandingReport, BillWisePending, DailyReceiptSummary,
    // DailyPaymentSummary, DailyTransactionSummary, PartyStatus (customer 392 - 78.40 - 100 = 213.60 Dr, supplier 880.40 Cr,
    // sales 350, net profit: sales 280 - purchases 840 + closing stock 680 + round-off 0.40 = 120.40).
    [Fact]
    public async Task AccountsReports_ShowTheSavedBillsAndVouchers()
    {
        // All six are totals that other tests' vouchers also feed, so each is captured before the
        // documents are saved.
        var trading = await SnapshotAsync("TradingAccount");
        var profitLoss = await SnapshotAsync("ProfitLoss");
        var cash = await SnapshotAsync("CashBankBook");
        var receipts = await SnapshotAsync("DailyReceiptSummary");
        var payments = await SnapshotAsync("DailyPaymentSummary");
        var transactions = await SnapshotAsync("DailyTransactionSummary");
        var d = await SaveDocumentsAsync(_services, "RA");

        // Customer balance: 392 sale - 78.40 return - 100 receipt = 213.60 debit.
        await CheckAsync("TrialBalance", d.Customer, "ClosingDebit", 213.6m);
        await CheckAsync("BalanceSheet", d.Customer, "Amount", 213.6m);
        // Supplier balance: 1,030 purchase - 89.60 return - 60 payment = 880.40 credit.
        await CheckAsync("BalanceSheet", d.Supplier, "Amount", 880.4m);
        await CheckAsync("DayBook", d.InvoiceNo, "DebitAmount", 392m);
        // The ledger runs for one party, so the customer's id is set as the filter.
        await CheckAsync("Ledger", d.InvoiceNo, "DebitAmount", 392m, o => o.Filter.PartyId = d.CustomerId);
        // The running balance on the receipt line is the customer's balance after the receipt:
        // 213.60.
        await CheckAsync("PartyConfirmation", "Receipt", "RunningBalance", 213.6m, o => o.Filter.PartyId = d.CustomerId);
        await CheckAsync("CustomerOutstanding", d.InvoiceNo, "OutstandingAmount", 392m);
        await CheckAsync("Outstanding", d.InvoiceNo, "OutstandingAmount", 392m);
        await CheckAsync("BillPendingReceivable", d.InvoiceNo, "OutstandingAmount", 392m);
        // Party status is loaded from its own service and checked with CheckObject, like product
        // status.
        var party = await new PartyStatusService(_services.GetRequiredService<IDatabaseManager>(),
            _services.GetRequiredService<IDocumentConversionService>()).LoadSnapshotAsync(d.CustomerId);
        CheckObject("PartyStatus", party, "ClosingBalance", 213.6m);
        // Sales side of the trading account grows by the invoice's taxable 350.
        await CheckChangeAsync("TradingAccount", trading, "RightAmount", 350m);
        // Net profit traced: sales 350 - 70 returned = 280, purchases 920 - 80 returned = 840, and
        // 280 - 840 + 680 closing stock + 0.40 round-off = 120.40.
        await CheckChangeAsync("ProfitLoss", profitLoss, "LeftAmount", 120.4m);
        // Only the cash receipt of 100 is a receipt entry in the cash book.
        await CheckChangeAsync("CashBankBook", cash, "ReceiptAmount", 100m);
        await CheckChangeAsync("DailyReceiptSummary", receipts, "TotalAmount", 100m);
        // The cash payment to the supplier is 60.
        await CheckChangeAsync("DailyPaymentSummary", payments, "TotalAmount", 60m);
        // The sale invoice's 392 shows up in some row of the day's transaction summary.
        await CheckChangeAsync("DailyTransactionSummary", transactions, "TotalAmount", 392m);
        Assert.True(_failures.Count == 0, string.Join("\n", _failures));
    }

    // Jobs: ProfitReportDatewise, ProfitReportItemwise, ProfitReportAreawise, ProfitReportCitywise,
    // ProfitReportRoutewise, ProfitReportDivisionwise (MainWindow.OpenProfitReport: "ProductProfit" grouped),
    // BillWiseProfit (sale taxable 350 less cost 5 x 40 = 150 gross profit).
    [Fact]
    public async Task ProfitReports_ShowTheSavedSale()
    {
        // Tag "RF" gives this test its own masters, so its invoice number and figures stay apart
        // from other tests.
        var d = await SaveDocumentsAsync(_services, "RF");
        // Each level is run as a separate one-level grouping of the product profit report, one run
        // for each level.
        foreach (var level in new[] { ReportGroupLevel.Date, ReportGroupLevel.Product, ReportGroupLevel.Area,
                     ReportGroupLevel.City, ReportGroupLevel.Route, ReportGroupLevel.Division })
        {
            // Gross profit on the invoice: taxable 350 - cost 5 x 40 = 200, giving 150.
            await CheckAsync("ProductProfit", d.InvoiceNo, "GrossProfit", 150m, o =>
            {
                o.GroupHierarchy = [level];
                // Shows group headings and a grand total on each grouped run.
                o.GroupDisplay = ReportGroupDisplay.Heading;
                o.ShowGrandTotal = true;
            });
        }
        await CheckAsync("BillWiseProfit", d.InvoiceNo, "GrossProfit", 150m);
        Assert.True(_failures.Count == 0, string.Join("\n", _failures));
    }

    // Jobs: PartyMasterList, ProductMasterList, MasterListReport (AreaMasterList), DepartmentalReport
    // (ScheduleHSale, ScheduleHStock for a Schedule H product).
    [Fact]
    public async Task MasterListsAndDepartmentalReports_ShowTheSavedMastersAndSale()
    {
        var d = await SaveDocumentsAsync(_services, "RM");
        // Passing no column and no value only requires some row to name the master.
        await CheckAsync("PartyMasterList", d.Customer, null, null);
        await CheckAsync("ProductMasterList", d.Product, null, null);
        await CheckAsync("AreaMasterList", d.Area, null, null);
        // The product is marked Schedule H in SaveDocumentsAsync, so its sale shows up in the
        // Schedule H sale report.
        await CheckAsync("ScheduleHSale", d.Customer, "Qty", 5m);
        // The Schedule H stock report is expected to show 14, the closing quantity of batch 1.
        await CheckAsync("ScheduleHStock", d.Product, "ClosingQty", 14m);
        Assert.True(_failures.Count == 0, string.Join("\n", _failures));
    }

    // Jobs: SaleGstRegister, SaleTaxWiseGst, SaleHsnWiseGst, HSNSummary (same key), SalePartyWiseGst, PartyWiseGST
    // (same key), PurchaseGstRegister, PurchaseTaxWiseGst, PurchaseHsnWiseGst, PurchasePartyWiseGst (sale taxable
    // 350 + GST 42 = 392, return -70; purchase lines 800 + 120 taxable, GST 110.40, 1,030.40 before round-off).
    [Fact]
    public async Task GstRegisters_ShowTheSavedSaleAndPurchase()
    {
        var d = await SaveDocumentsAsync(_services, "RG");
        // Sale net: 350 taxable + 42 GST = 392.
        await CheckAsync("SaleGstRegister", d.InvoiceNo, "NetTotal", 392m);
        await CheckAsync("SaleTaxWiseGst", d.InvoiceNo, "TaxableAmount", 350m);
        await CheckAsync("SaleHsnWiseGst", d.Product, "TaxableAmount", 350m);
        // Any named row may match, so the sale row can meet the GST check and the return row the
        // -70 taxable check.
        await CheckAsync("SalePartyWiseGst", d.Customer, "GSTAmount", 42m);
        await CheckAsync("SalePartyWiseGst", d.Customer, "TaxableAmount", -70m);
        // The GST register shows the purchase before round-off: 920 + 110.40 = 1,030.40.
        await CheckAsync("PurchaseGstRegister", d.Supplier, "NetTotal", 1030.4m);
        // Both purchase lines together: 800 + 120 = 920 taxable.
        await CheckAsync("PurchaseTaxWiseGst", d.Supplier, "TaxableAmount", 920m);
        // The HSN-wise purchase report is expected to show 800, the first line's taxable value (20
        // x 40).
        await CheckAsync("PurchaseHsnWiseGst", d.Product, "TaxableAmount", 800m);
        await CheckAsync("PurchasePartyWiseGst", d.Supplier, "GSTAmount", 110.4m);
        Assert.True(_failures.Count == 0, string.Join("\n", _failures));
    }

    // Jobs: SalesYearComparison, PurchaseYearComparison, StockYearComparison, BalanceSheetYearComparison,
    // ProfitLossYearComparison, OutstandingYearComparison, AccountHeadYearComparison (the active year against
    // the one before it, a closed year with no bills, so each change is the active year's figure: sales net of
    // the return 313.60, purchases net 940.40, net profit +120.40, Sundry Debtors +213.60).
    [Fact]
    public async Task YearComparisonReports_ShowTheSavedBillsInTheActiveYear()
    {
        // Ids of the active year and the year before it, given to every comparison run.
        var years = await ActiveAndPreviousYearsAsync(_services);
        // Comparison options are created when the catalog has none, and then set to compare the
        // two years.
        void Compare(ReportRunOptions o)
        {
            o.Comparison ??= new YearComparisonOptions();
            o.Comparison.FinancialYearIds = years;
        }
        void CompareWithStock(ReportRunOptions o)
        {
            Compare(o);
            // Profit and loss across years includes closing stock, so the 680 closing value counts
            // toward the 120.40 profit.
            o.IncludeClosingStock = true;
        }
        // Only the totals that other tests also feed are snapshotted; the rest are found by the
        // tag's name.
        var profitLoss = await SnapshotAsync("ProfitLossYearComparison", CompareWithStock);
        var heads = await SnapshotAsync("AccountHeadYearComparison", Compare);
        var d = await SaveDocumentsAsync(_services, "RY");

        // Sales net of the return: 392 - 78.40 = 313.60.
        await CheckAsync("SalesYearComparison", d.Customer, "Change Amt", 313.6m, Compare);
        // Purchases net of the return: 1,030 - 89.60 = 940.40.
        await CheckAsync("PurchaseYearComparison", d.Supplier, "Change Amt", 940.4m, Compare);
        // The previous year has no bills, so the change equals this year's 17 in stock.
        await CheckAsync("StockYearComparison", d.Product, "Change Qty", 17m, Compare);
        await CheckAsync("BalanceSheetYearComparison", d.Customer, "Change Amt", 213.6m, Compare);
        await CheckChangeAsync("ProfitLossYearComparison", profitLoss, "Change Amt", 120.4m, CompareWithStock);
        // The change is the invoice's full 392.
        await CheckAsync("OutstandingYearComparison", d.Customer, "Change Amt", 392m, Compare);
        await CheckChangeAsync("AccountHeadYearComparison", heads, "Change Amt", 213.6m, Compare);
        Assert.True(_failures.Count == 0, string.Join("\n", _failures));
    }

    /// <summary>The active year and the closed year before it (added once, with no bills), as the year comparisons take them.</summary>
    internal static async Task<List<int>> ActiveAndPreviousYearsAsync(IServiceProvider services)
    {
        // The manager supplies the active year and the list of years.
        var manager = services.GetRequiredService<IDatabaseManager>();
        // Single throws if the active year is not in the available list.
        var active = manager.GetAvailableYears().Single(y => y.FinancialYearId == manager.ActiveFinancialYearId);
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            // The previous year is added only once, so repeat runs on the same database reuse it.
            if (!await master.FinancialYears.AnyAsync(y => y.StartYear == active.StartYear - 1))
            {
                // For an active year starting in Y, the name is Y-1, a dash, and Y as two digits;
                // the year runs from 1 April of Y-1 to 31 March of Y and is closed and read-only.
                master.FinancialYears.Add(new FinancialYear
                {
                    Name = $"{active.StartYear - 1}-{active.StartYear % 100:00}", StartYear = active.StartYear - 1, EndYear = active.StartYear,
                    StartDate = new DateTime(active.StartYear - 1, 4, 1), EndDate = new DateTime(active.StartYear, 3, 31),
                    IsReadOnly = true, ClosedDate = new DateTime(active.StartYear, 4, 1),
                });
                await master.SaveChangesAsync();
            }
        }
        // Clears the manager's cached year list so the new year shows up in the next
        // GetAvailableYears call.
        manager.InvalidateYearsCache();
        // Returns every year starting from the one before the active year onward, as ids.
        return manager.GetAvailableYears().Where(y => y.StartYear >= active.StartYear - 1).Select(y => y.FinancialYearId).ToList();
    }

    /// <summary>
    /// Ids for setting filters, plus the names, batch numbers and invoice number that CheckAsync
    /// searches report rows for.
    /// </summary>
    internal sealed record SavedDocuments(int CustomerId, int SupplierId, int ProductId, string Customer, string Supplier,
        string Product, string Company, string Area, string Salesman, string Batch, string ExpiringBatch, string InvoiceNo,
        int InvoiceId);

    /// <summary>
    /// Masters named by the tag (customer in Sundry Debtors with area, city, route and salesman; supplier
    /// in Sundry Creditors; a Schedule H product of its own company), then a purchase of two batches
    /// (20 + 3 at 40, the second expiring in 5 days), a sale of 5 at 70 (costed at 40, as the entry screen
    /// takes it from the batch), a sales return of 1,
    /// a purchase return of 2, a cash receipt of 100, a cash payment of 60 and a quotation of 3.
    /// <paramref name="completeMasters"/> may set more on the masters before the bills are saved.
    /// </summary>
    internal static async Task<SavedDocuments> SaveDocumentsAsync(IServiceProvider services, string tag,
        Func<MasterDbContext, Task>? completeMasters = null)
    {
        // Signs in before any master or bill is saved.
        await JobServices.SignInAsync(services);
        // The customer, supplier and product come from the entry tests' helper, under the same
        // tag.
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync(tag);
        int salesmanId;
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            var area = new Area { Code = $"A-{tag}", Name = $"Area {tag}" };
            var city = new City { Code = $"Y-{tag}", Name = $"City {tag}" };
            // Routes are stored in the Root entity set.
            var route = new Root { Code = $"R-{tag}", Name = $"Route {tag}" };
            var salesman = new Salesman { Code = $"M-{tag}", Name = $"Salesman {tag}" };
            var company = new MainCompany { Code = $"K-{tag}", Name = $"Company {tag}" };
            master.AddRange(area, city, route, salesman, company);
            // Saved first so the company id exists for the division and the other ids exist for
            // the party update.
            await master.SaveChangesAsync();
            // Needs company.Id, which is set only after the first save.
            var division = new CompanyDivision { Code = $"D-{tag}", Name = $"Company {tag}", MainCompanyId = company.Id };
            master.Add(division);
            await master.SaveChangesAsync();
            // Returns null when no group has the code; the SetProperty calls below then write
            // null.
            int? Group(string code) => master.LedgerAccountGroups.Where(g => g.Code == code).Select(g => (int?)g.Id).FirstOrDefault();
            var debtors = Group("2000");
            var creditors = Group("1000");
            // Bulk update writes straight to the database and leaves no tracked entity behind.
            await master.Parties.Where(p => p.Id == customer).ExecuteUpdateAsync(s => s
                .SetProperty(p => p.LedgerAccountGroupId, debtors).SetProperty(p => p.AreaId, area.Id)
                .SetProperty(p => p.CityId, city.Id).SetProperty(p => p.RootId, route.Id)
                .SetProperty(p => p.SalesmanId, salesman.Id));
            await master.Parties.Where(p => p.Id == supplier).ExecuteUpdateAsync(s => s.SetProperty(p => p.LedgerAccountGroupId, creditors));
            await master.Products.Where(p => p.Id == product).ExecuteUpdateAsync(s => s
                .SetProperty(p => p.CompanyDivisionId, division.Id).SetProperty(p => p.ScheduleH, true));
            salesmanId = salesman.Id;
            // The callback runs before the context is disposed, so it can use the same context.
            if (completeMasters != null) await completeMasters(master);
        }

        var engine = services.GetRequiredService<ITransactionEngine>();
        var today = DateTime.Today;
        // Two batches at 40: batch 1 with 20 units and two years to expiry, batch X with 3 units
        // expiring in 5 days.
        await engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = $"SUP-{tag}", PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = $"{tag}1", ExpiryDate = today.AddYears(2),
                    Qty = 20, Rate = 40, GSTRate = 12, Mrp = 90, SaleRate1 = 70 },
                new PurchaseInvoiceItemDto { ProductId = product, BatchNo = $"{tag}X", ExpiryDate = today.AddDays(5),
                    Qty = 3, Rate = 40, GSTRate = 12, Mrp = 90, SaleRate1 = 70 }],
        });
        // Purchase rates of 40 are set on the line so the sale is costed at the batch's rate.
        var invoice = await engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = today, PartyId = customer, SalesmanId = salesmanId,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = $"{tag}1", ExpiryDate = today.AddYears(2),
                Qty = 5, Rate = 70, GSTRate = 12, Mrp = 90, PurchaseRate = 40, NetPurchaseRate = 40, EffectivePurchaseRate = 40 }],
        });
        // A salable return puts the 1 unit back into batch 1.
        await engine.SaveSalesReturn(new SalesReturnDto
        {
            NoteDate = today, PartyId = customer, Reason = "Damaged strip",
            Items = [new SalesReturnItemDto { ProductId = product, BatchNo = $"{tag}1", ExpiryDate = today.AddYears(2),
                Qty = 1, Rate = 70, GSTRate = 12, Mrp = 90, ReturnDisposition = SalesReturnDisposition.Salable }],
        });
        // The 2 units returned to the supplier leave batch 1.
        await engine.SavePurchaseReturn(new PurchaseReturnDto
        {
            NoteDate = today, PartyId = supplier, Reason = "Near expiry",
            Items = [new PurchaseReturnItemDto { ProductId = product, BatchNo = $"{tag}1", Qty = 2, Rate = 40, GSTRate = 12 }],
        });
        await engine.SaveReceipt(new ReceiptDto { VoucherDate = today, PartyId = customer, Amount = 100, Mode = PaymentMode.Cash });
        await engine.SavePayment(new PaymentDto { VoucherDate = today, PartyId = supplier, Amount = 60, Mode = PaymentMode.Cash });
        // The quotation must not move stock: the stock figures expected elsewhere leave it out.
        await engine.SaveSalesQuotation(new SalesQuotationDto
        {
            QuotationDate = today, PartyId = customer,
            Items = [new SalesQuotationItemDto { ProductId = product, BatchNo = $"{tag}1", Qty = 3, Rate = 70, GSTRate = 12 }],
        });
        // The text fields are the names the masters were given under the tag, so reports can be
        // searched by them.
        return new SavedDocuments(customer, supplier, product, $"Customer {tag}", $"Supplier {tag}", $"Item {tag}",
            $"Company {tag}", $"Area {tag}", $"Salesman {tag}", $"{tag}1", $"{tag}X", invoice.InvoiceNo, invoice.Id);
    }

    /// <summary>
    /// A report key's saved options over today, run by ReportCatalogService.RunWithOptions.
    /// </summary>
    private async Task<IList> RunReportAsync(string key, Action<ReportRunOptions>? adjust = null)
    {
        // Starts from the report's saved catalog options, the same ones the screen and scheduled
        // jobs use.
        var options = ReportOptionsCatalog.LoadForReport(key);
        // Narrows the run to today, the date of every document these tests save.
        options.Filter.FromDate = options.Filter.ToDate = DateTime.Today;
        // Applied after the dates, so a caller can change any option, dates included.
        adjust?.Invoke(options);
        var result = await ReportCatalogService.RunWithOptions(key, _services.GetRequiredService<IReportEngine>(), options, _services);
        // Final accounts show group totals in the grid; their accounts stand in the hierarchy the screen drills into.
        return result.FinalAccountHierarchy is { } h
            ? new List<object>([.. result.Items.Cast<object>(), .. h.Assets, .. h.Liabilities, .. h.Debit, .. h.Credit])
            : result.Items;
    }

    /// <summary>Some row naming <paramref name="needle"/> must hold <paramref name="value"/> in its <paramref name="column"/>.</summary>
    private async Task CheckAsync(string key, string needle, string? column, decimal? value, Action<ReportRunOptions>? adjust = null)
    {
        // Any exception becomes a failure message, so one broken report does not stop the
        // remaining checks.
        try
        {
            // Rows are flattened so DataRowView and object rows are searched the same way.
            var rows = (await RunReportAsync(key, adjust)).Cast<object>().Select(Flatten).ToList();
            // A row is named when any of its string values contains the needle as a substring.
            var named = rows.Where(r => r.Values.OfType<string>().Any(s => s.Contains(needle))).ToList();
            // With no value, any named row passes; otherwise some named row needs an exact decimal
            // match, and a missing column gives null, which fails.
            if (!named.Any(r => value is null || Figure(r, column!) == value))
                _failures.Add($"{key}: no row naming '{needle}' with {column} {value}; {rows.Count} rows, named: "
                    + string.Join(" | ", (named.Count > 0 ? named : rows).Take(3).Select(Show)));
        }
        catch (Exception ex)
        {
            // The inner exception's message is added because report errors often carry the
            // database error inside.
            _failures.Add($"{key}: {ex.GetType().Name}: {ex.Message} {ex.InnerException?.Message}");
        }
    }

    /// <summary>
    /// For services that return one object instead of rows; a null object counts as a failure.
    /// </summary>
    private void CheckObject(string job, object? status, string field, decimal value)
    {
        if (status is null || Figure(Flatten(status), field) != value)
            _failures.Add($"{job}: no {field} {value} in {(status is null ? "null" : Show(Flatten(status)))}");
    }

    /// <summary>
    /// Returns the flattened rows, or an empty list on error after noting the failure.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> SnapshotAsync(string key, Action<ReportRunOptions>? adjust = null)
    {
        try
        {
            return (await RunReportAsync(key, adjust)).Cast<object>().Select(Flatten).ToList();
        }
        catch (Exception ex)
        {
            // An empty snapshot makes CheckChangeAsync compare each row against zero.
            _failures.Add($"{key} (before): {ex.GetType().Name}: {ex.Message}");
            return [];
        }
    }

    /// <summary>The report's <paramref name="column"/> must have grown by <paramref name="change"/> in some row since the snapshot.</summary>
    private async Task CheckChangeAsync(string key, List<Dictionary<string, object?>> before, string column, decimal change,
        Action<ReportRunOptions>? adjust = null)
    {
        // Runs the report again with the same adjustments as the snapshot.
        var after = await SnapshotAsync(key, adjust);
        // Rows are paired by position, so row order must stay the same between runs; a figure
        // missing on either side counts as 0, and new rows compare against 0. Example: 500 before
        // and 892 after in row 0 gives a change of 392.
        var changes = after.Select((row, i) => (Figure(row, column) ?? 0m) - (i < before.Count ? Figure(before[i], column) ?? 0m : 0m)).ToList();
        // The change must match exactly; the message lists up to 12 distinct non-zero changes.
        if (!changes.Contains(change))
            _failures.Add($"{key}: no {column} grew by {change}; changes: {string.Join(",", changes.Where(c => c != 0).Distinct().Take(12))}");
    }

    /// <summary>The figure a flattened row holds in <paramref name="column"/> (its path without the leading dot).</summary>
    private static decimal? Figure(Dictionary<string, object?> row, string column) =>
        row.FirstOrDefault(f => f.Key.TrimStart('.') == column).Value as decimal?;

    /// <summary>
    /// IgnoreCycles keeps back-references in entity graphs from making serialization throw; named
    /// literals let NaN or Infinity serialize.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
        { ReferenceHandler = ReferenceHandler.IgnoreCycles, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    /// <summary>A report row's strings and figures by path (nested objects included).</summary>
    private static Dictionary<string, object?> Flatten(object row)
    {
        // Keys are paths; later writes to the same path replace earlier ones.
        var fields = new Dictionary<string, object?>();
        // DataTable rows use plain column names with no leading dot.
        if (row is DataRowView view)
        {
            // Numeric values become decimals; DBNull, strings, dates and booleans are kept as
            // their string form.
            foreach (DataColumn column in view.Row.Table.Columns)
                fields[column.ColumnName] = view[column.ColumnName] is IConvertible c and not DBNull and not string and not DateTime and not bool
                    ? Convert.ToDecimal(c) : view[column.ColumnName]?.ToString();
            return fields;
        }

        // Paths start from an empty root, so keys look like ".Name" or ".Lines[0].Qty"; Figure
        // trims the leading dot, so only top-level fields match a plain column name.
        void Walk(JsonElement e, string path)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var p in e.EnumerateObject()) Walk(p.Value, path + "." + p.Name);
                    break;
                case JsonValueKind.Array:
                    var i = 0;
                    foreach (var item in e.EnumerateArray()) Walk(item, path + "[" + i++ + "]");
                    break;
                // Numbers that do not fit a decimal are left out.
                case JsonValueKind.Number when e.TryGetDecimal(out var n):
                    fields[path] = n;
                    break;
                // Empty strings are left out, and so are booleans and nulls, which match no case.
                case JsonValueKind.String when e.GetString() is { Length: > 0 } s:
                    fields[path] = s;
                    break;
            }
        }

        // Serializes by the runtime type, so properties of a derived row class are included.
        Walk(JsonSerializer.SerializeToElement(row, row.GetType(), Json), "");
        return fields;
    }

    /// <summary>
    /// Zero and null fields are dropped and at most 40 are kept, so failure messages stay readable.
    /// </summary>
    private static string Show(Dictionary<string, object?> row) =>
        string.Join(", ", row.Where(f => f.Value is not (0m or null)).Take(40).Select(f => $"{f.Key}={f.Value}"));
}
