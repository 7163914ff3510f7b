using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.GSTReturns;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Tests.Data;
using Xunit;
using IReportEngine = ObtaVex.Services.Interfaces.IReportEngine;

namespace ObtaVex.Tests.Jobs;

/// <summary>
/// The figures of the GST return screen (GstReturnWorkspaceSource) and of the trade, profit and balance
/// confirmation reports over bills saved through ITransactionEngine, asked for exactly. Month totals are
/// read as the change the test's own bills make, since other tests bill in the same month.
/// </summary>
[Collection("PostgreSQL")]
public sealed class GstReturnFiguresTests
{
    private const string FirmGstin = "27AABCU9603R1ZN", CustomerGstin = "27AAPFU0939F1ZV", SupplierGstin = "27AAACS1234A1Z2";
    private static DateTime Today => DateTime.Today;
    private readonly IServiceProvider _services;
    private readonly ITransactionEngine _engine;

    public GstReturnFiguresTests(BootstrappedDatabase database)
    {
        _services = database.Services;
        _engine = _services.GetRequiredService<ITransactionEngine>();
    }

    // Jobs: GSTR3B, GSTR2: a local sale of 4 x 95 at 12 % adds 380 taxable and 22.80 + 22.80 central and
    // state tax to 3.1(a) and a purchase of 920 (GST 110.40) adds 55.20 + 55.20 input tax (its GSTR-2 row
    // is GstJobsTests'). GSTR-2 does not list our own sales return.
    [Fact]
    public async Task Gstr3BAndGstr2_OnTheScreen_CarryTheSavedBills()
    {
        var (customer, supplier, product) = await MastersAsync("GT3");
        var before = (await LoadAsync(GstReturnKind.Gstr3B)).Gstr3B!;
        await PurchaseAsync(supplier, product, "SUP-GT3", 23, 40, 12);
        await SaleAsync(customer, product, (4, 95, 12));
        var after = (await LoadAsync(GstReturnKind.Gstr3B)).Gstr3B!;
        decimal Outward(Func<GSTR3BSupplyDetail, decimal> figure) => figure(after.OutwardTaxableSupplies) - figure(before.OutwardTaxableSupplies);
        Assert.Equal((380m, 22.8m, 22.8m), (Outward(s => s.TaxableValue), Outward(s => s.CentralTax), Outward(s => s.StateTax)));
        Assert.Equal(55.2m, after.InputTaxCredit.CGSTAmount - before.InputTaxCredit.CGSTAmount);
        Assert.Equal(55.2m, after.InputTaxCredit.SGSTAmount - before.InputTaxCredit.SGSTAmount);

        var salesReturn = await _engine.SaveSalesReturn(new SalesReturnDto
        {
            NoteDate = Today, PartyId = customer, Reason = "Damaged strip",
            Items = [new SalesReturnItemDto { ProductId = product, BatchNo = "B1", ExpiryDate = Today.AddYears(2), Qty = 1, Rate = 95, GSTRate = 12,
                ReturnDisposition = SalesReturnDisposition.Salable }],
        });
        var gstr2 = await _services.GetRequiredService<IGSTEngine>().GenerateGSTR2(Today, Today);
        Assert.Contains(gstr2.B2B, r => r.InvoiceNo == "SUP-GT3");
        Assert.DoesNotContain(gstr2.CreditDebitNotes, n => n.NoteNo == salesReturn.NoteNo);
    }

    // GSTR-1 tables: a B2B bill of 7 x 30 at 5 % and 3 x 75 at 18 % is 210 and 225 taxable; a local
    // unregistered bill of 100 at 5 % and 300 at 18 % (GST 59) goes to B2CS per rate with CGST and
    // SGST only; an unregistered Karnataka bill of 3,36,000 goes to B2CL with IGST 36,000; HSN rows
    // carry the product's code (5 %: 210 + 100 - a return of 30) and Docs count the sales return
    // as a credit note but not the purchase return.
    [Fact]
    public async Task Gstr1_Tables_SplitByRateAndPlaceTheBills()
    {
        var (customer, supplier, product) = await MastersAsync("GT1");
        var (local, karnataka) = (await UnregisteredAsync("GT1L", "27", "Maharashtra"), await UnregisteredAsync("GT1K", "29", "Karnataka"));
        var before = (await LoadAsync(GstReturnKind.Gstr1)).Gstr1!;
        await PurchaseAsync(supplier, product, "SUP-GT1", 1012, 20, 12);
        var b2b = await SaleAsync(customer, product, (7, 30, 5), (3, 75, 18));
        await SaleAsync(local, product, (1, 100, 5), (1, 300, 18));
        var b2cl = await SaleAsync(karnataka, product, (1000, 300, 12));
        await _engine.SaveSalesReturn(new SalesReturnDto
        {
            NoteDate = Today, PartyId = customer, Reason = "Damaged strip",
            Items = [new SalesReturnItemDto { ProductId = product, BatchNo = "B1", ExpiryDate = Today.AddYears(2), Qty = 1, Rate = 30, GSTRate = 5,
                ReturnDisposition = SalesReturnDisposition.Salable }],
        });
        await _engine.SavePurchaseReturn(new PurchaseReturnDto
        {
            NoteDate = Today, PartyId = supplier, Reason = "Near expiry",
            Items = [new PurchaseReturnItemDto { ProductId = product, BatchNo = "B1", Qty = 1, Rate = 20, GSTRate = 12 }],
        });
        var after = (await LoadAsync(GstReturnKind.Gstr1)).Gstr1!;

        Assert.Equal([(5m, 210m), (18m, 225m)], after.B2B.Where(r => r.InvoiceNo == b2b.InvoiceNo).Select(r => (r.GSTRate, r.TaxableAmount)).OrderBy(r => r.GSTRate));
        decimal Change(decimal rate, Func<GSTR1B2CSmallEntry, decimal> figure) =>
            after.B2CSmall.Where(r => r.GSTRate == rate).Sum(figure) - before.B2CSmall.Where(r => r.GSTRate == rate).Sum(figure);
        Assert.Equal((100m, 2.5m, 2.5m, 0m), (Change(5, r => r.TaxableAmount), Change(5, r => r.CGSTAmount), Change(5, r => r.SGSTAmount), Change(5, r => r.IGSTAmount)));
        Assert.Equal((300m, 27m, 27m, 0m), (Change(18, r => r.TaxableAmount), Change(18, r => r.CGSTAmount), Change(18, r => r.SGSTAmount), Change(18, r => r.IGSTAmount)));
        var large = Assert.Single(after.B2CLarge, r => r.InvoiceNo == b2cl.InvoiceNo);
        Assert.Equal((12m, 300000m, 36000m, 336000m), (large.GSTRate, large.TaxableAmount, large.IGSTAmount, large.InvoiceValue));

        decimal Hsn(decimal rate) => after.HSNSummary.Where(h => h.HSNCode == "30042011" && h.GSTRate == rate).Sum(h => h.TaxableValue)
            - before.HSNSummary.Where(h => h.HSNCode == "30042011" && h.GSTRate == rate).Sum(h => h.TaxableValue);
        Assert.Equal((280m, 300000m, 525m), (Hsn(5), Hsn(12), Hsn(18)));
        int Issued(GSTR1Data data, string type) => data.DocumentSummary.Where(d => d.DocumentType == type).Sum(d => d.TotalIssued);
        Assert.Equal((3, 1), (Issued(after, "Invoices for outward supply") - Issued(before, "Invoices for outward supply"),
            Issued(after, "Credit Note") - Issued(before, "Credit Note")));
    }

    // Jobs: GSTR1, AccountCreditNote: a customer account credit note of 200 at 12 % to a registered
    // buyer is a CDNR credit note of 200 with CGST 12 and SGST 12.
    [Fact]
    public async Task Gstr1_ListsTheCustomerAccountCreditNote()
    {
        var (customer, _, _) = await MastersAsync("GT4");
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        var note = await AccountVoucherPersistenceHelper.SaveCreditNoteAsync(year, AccountsBankingJobsTests.CreditNote(customer, 200), null, null);
        var row = Assert.Single((await LoadAsync(GstReturnKind.Gstr1)).Gstr1!.CreditDebitNotes, n => n.NoteNo == note.NoteNo);
        Assert.Equal(("C", CustomerGstin, 200m, 12m, 12m), (row.NoteType, row.GSTIN, row.TaxableAmount, row.CGSTAmount, row.SGSTAmount));
    }

    // Jobs: GSTR1, SalesReturn: a return of 2 x 50 at 5 % and 2 x 100 at 18 % from a registered buyer
    // is a credit note row per rate: 100 with 2.50 + 2.50 and 200 with 18 + 18.
    [Fact]
    public async Task Gstr1_SplitsACreditNoteByRate()
    {
        var (customer, _, product) = await MastersAsync("GT6");
        var note = await _engine.SaveSalesReturn(new SalesReturnDto
        {
            NoteDate = Today, PartyId = customer, Reason = "Damaged strip",
            Items = [.. new[] { (50m, 5m), (100m, 18m) }.Select(l => new SalesReturnItemDto { ProductId = product, BatchNo = "B1", ExpiryDate = Today.AddYears(2),
                Qty = 2, Rate = l.Item1, GSTRate = l.Item2, ReturnDisposition = SalesReturnDisposition.Salable })],
        });
        Assert.Equal([(5m, 100m, 2.5m, 2.5m), (18m, 200m, 18m, 18m)], (await LoadAsync(GstReturnKind.Gstr1)).Gstr1!.CreditDebitNotes
            .Where(n => n.NoteNo == note.NoteNo).Select(n => (n.GstRate, n.TaxableAmount, n.CGSTAmount, n.SGSTAmount)).OrderBy(n => n.GstRate));
    }

    // Jobs: SalesInvoice, GSTR1 (HSN), GSTR3B: a bill of 10 x 300 at 12 % to an unregistered Karnataka buyer is
    // inter-state on the bill, on the sale screen, in the books (IGST 360) and in the HSN table (IGST 360);
    // our purchase of 10 x 20 at 12 % from him is IGST 24 of GSTR-3B input tax credit.
    [Fact]
    public async Task UnregisteredOtherStateSale_IsIgstInBooksAndReturns()
    {
        var (_, _, product) = await MastersAsync("GT7");
        var karnataka = await UnregisteredAsync("GT7K", "29", "Karnataka");
        decimal Igst(GSTR1Data d) => d.HSNSummary.Where(h => h.HSNCode == "30042011" && h.GSTRate == 12).Sum(h => h.IGSTAmount);
        var before = Igst((await LoadAsync(GstReturnKind.Gstr1)).Gstr1!);
        var itcBefore = (await LoadAsync(GstReturnKind.Gstr3B)).Gstr3B!.InputTaxCredit.IGSTAmount;
        await PurchaseAsync(karnataka, product, "SUP-GT7", 10, 20, 12);
        Assert.Equal(24m, (await LoadAsync(GstReturnKind.Gstr3B)).Gstr3B!.InputTaxCredit.IGSTAmount - itcBefore);
        var bill = await SaleAsync(karnataka, product, (10, 300, 12));
        var igst = _services.GetRequiredService<ISystemLedgerAccountService>().GetPartyId(SystemLedgerRole.IgstAccount);
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        Assert.Equal((true, true, 360m), (bill.IsInterState, TransactionLevyFooterHelper.DetermineInterState(master, karnataka, FirmGstin),
            (await EntryJobsTests.PostingsAsync(bill.InvoiceNo)).Where(p => p.PartyId == igst).Sum(p => p.CreditAmount)));
        Assert.Equal(360m, Igst((await LoadAsync(GstReturnKind.Gstr1)).Gstr1!) - before);
    }

    // Jobs: GSTR1 (HSN): 30042011 at 5 % sold for 200 to a registered buyer and for 200 to a local
    // unregistered one gives a B2B row and a B2C row of 200 each.
    [Fact]
    public async Task Gstr1Hsn_KeepsRegisteredAndUnregisteredSuppliesApart()
    {
        var (customer, supplier, product) = await MastersAsync("GT8");
        var local = await UnregisteredAsync("GT8L", "27", "Maharashtra");
        decimal Hsn(GSTR1Data d, bool registered) => d.HSNSummary.Where(h => h.HSNCode == "30042011" && h.GSTRate == 5 && h.RegisteredSupply == registered).Sum(h => h.TaxableValue);
        var before = (await LoadAsync(GstReturnKind.Gstr1)).Gstr1!;
        await PurchaseAsync(supplier, product, "SUP-GT8", 10, 20, 12);
        await SaleAsync(customer, product, (2, 100, 5));
        await SaleAsync(local, product, (2, 100, 5));
        var after = (await LoadAsync(GstReturnKind.Gstr1)).Gstr1!;
        Assert.Equal((200m, 200m), (Hsn(after, true) - Hsn(before, true), Hsn(after, false) - Hsn(before, false)));
    }

    // Jobs: GSTR2, GSTR9 (Table 18): a purchase of 10 x 50 at 12 % is listed under its product's HSN 30042011.
    [Fact]
    public async Task Gstr2Hsn_TakesTheProductsHsn()
    {
        var (_, supplier, product) = await MastersAsync("GT5");
        decimal Hsn(GstReturnWorkspace w) => w.Gstr2!.HSNSummary.Where(h => h.HSNCode == "30042011" && h.GSTRate == 12).Sum(h => h.TaxableValue);
        var before = Hsn(await LoadAsync(GstReturnKind.Gstr2));
        await PurchaseAsync(supplier, product, "SUP-GT5", 10, 50, 12);
        Assert.Equal(500m, Hsn(await LoadAsync(GstReturnKind.Gstr2)) - before);
    }

    // Jobs: GSTR1 (HSN), GSTR2 (HSN): two products of 30042011 at 12 %, one in bottles, bought for 200 and
    // 300 on one bill and sold for 100 and 300 on one bill, add 500 to the GSTR-2 row and 400 to the GSTR-1 row.
    [Fact]
    public async Task Hsn_AddsEachProductOfOneCodeAndRateOnABill()
    {
        var (customer, supplier, strip) = await MastersAsync("GTH");
        var (_, _, bottle) = await MastersAsync("GTHB");
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            await master.Products.Where(p => p.Id == bottle).ExecuteUpdateAsync(s => s.SetProperty(p => p.PrimaryUnit, "BTL"));
        async Task<(decimal, decimal)> HsnAsync() => ((await LoadAsync(GstReturnKind.Gstr2)).Gstr2!.HSNSummary.Where(h => h.HSNCode == "30042011" && h.GSTRate == 12).Sum(h => h.TaxableValue),
            (await LoadAsync(GstReturnKind.Gstr1)).Gstr1!.HSNSummary.Where(h => h.HSNCode == "30042011" && h.GSTRate == 12).Sum(h => h.TaxableValue));
        var before = await HsnAsync();
        await _engine.SavePurchaseInvoice(new PurchaseInvoiceDto { InvoiceDate = Today, PartyId = supplier, PartyBillNo = "SUP-GTH", PartyBillDate = Today,
            Items = [.. new[] { (strip, 20m), (bottle, 30m) }.Select(l => new PurchaseInvoiceItemDto { ProductId = l.Item1, BatchNo = "B1",
                ExpiryDate = Today.AddYears(2), Qty = 10, Rate = l.Item2, GSTRate = 12, Mrp = 400, SaleRate1 = 300 })] });
        await _engine.SaveSalesInvoice(new SalesInvoiceDto { InvoiceDate = Today, PartyId = customer,
            Items = [.. new[] { (strip, 100m), (bottle, 300m) }.Select(l => new SalesInvoiceItemDto { ProductId = l.Item1, BatchNo = "B1",
                ExpiryDate = Today.AddYears(2), Qty = 1, Rate = l.Item2, GSTRate = 12, Mrp = 400 })] });
        var after = await HsnAsync();
        Assert.Equal((500m, 400m), (after.Item1 - before.Item1, after.Item2 - before.Item2));
    }

    // Jobs: MonthwiseStatement by product, PurchaseYearComparison by product and the Sales/Purchase Year
    // Comparison bill lines, DynamicTrade: line amounts already hold their GST (sale 5 x 70 + 12 % = 392,
    // taxable 350; purchase 800 + 120 + GST 110.40 = 1,030.40, less a return of 89.60).
    [Fact]
    public async Task TradeReports_CountLineGstOnce()
    {
        var manager = _services.GetRequiredService<IDatabaseManager>();
        var active = manager.GetAvailableYears().Single(y => y.FinancialYearId == manager.ActiveFinancialYearId);
        var years = await ReportFamiliesJobsTests.ActiveAndPreviousYearsAsync(_services);
        void ByProduct(ReportRunOptions o)
        {
            o.Comparison!.FinancialYearIds = years;
            o.Comparison.RowDimension = MonthwiseRowDimension.Product;
        }
        var d = await ReportFamiliesJobsTests.SaveDocumentsAsync(_services, "GF");

        Assert.Equal(392m, Field(await RunAsync("MonthwiseStatement", o => o.Monthwise = new() { RowDimension = MonthwiseRowDimension.Product, MeasureMode = MonthwiseMeasureMode.AmountOnly }),
            "Name", d.Product, "Total Amt"));
        Assert.Equal(940.8m, Field(await RunAsync("PurchaseYearComparison", ByProduct), "Name", d.Product, "Change Amt"));
        foreach (var (key, entry, amount) in new[] { ("SalesYearComparison", "Sale", 392m), ("PurchaseYearComparison", "Purchase", 1030.4m) })
        {
            var options = Options(key, ByProduct);
            var lines = await _services.GetRequiredService<YearComparisonReportBuilder>().BuildDetailAsync(options, active.FinancialYearId, d.ProductId, "FY total");
            Assert.Equal(amount, Assert.Single(lines, l => l.EntryType == entry).Amount);
        }
        var trade = await RunAsync("DynamicTrade", o =>
        {
            o.DynamicTrade ??= new DynamicTradeReportOptions();
            o.DynamicTrade.Measures = [TradeMeasure.TaxableAmount, TradeMeasure.NetAmount];
            ObtaVex.Views.Reports.DynamicTradeLayouts.Apply("Party-wise", o.DynamicTrade);
        });
        var party = TradeLabels.Field(TradeField.Party);
        Assert.Equal((350m, 392m), (Field(trade, party, d.Customer, "Total • " + TradeLabels.Measure(TradeMeasure.TaxableAmount)),
            Field(trade, party, d.Customer, "Total • " + TradeLabels.Measure(TradeMeasure.NetAmount))));
    }

    // Jobs: BillWiseProfit on a retail bill (tax-inclusive rate 112 at 12 %, cost 40): sale 100, profit 60.
    [Fact]
    public async Task BillWiseProfit_OfARetailBill_LeavesGstOut()
    {
        await JobServices.SignInAsync(_services);
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync("GP");
        await PurchaseAsync(supplier, product, "SUP-GP", 2, 40, 12);
        var cash = _services.GetRequiredService<ISystemLedgerAccountService>().GetPartyId(SystemLedgerRole.CashAccount);
        var invoice = await _engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = Today, PartyId = customer, IsRetailSale = true, BillType = BillType.Cash, PatientName = "Walk-in",
            DocumentSeriesId = _services.GetRequiredService<ISalesEntryDataBridge>().GetSalesInvoiceSeries(true)[0].Id,
            PaymentLines = [new RetailPaymentLineDto { SlotIndex = 0, Label = "Cash", PartyId = cash, Amount = 112 }],
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "B1", ExpiryDate = Today.AddYears(2), Qty = 1, Rate = 112, GSTRate = 12,
                Mrp = 120, PurchaseRate = 40, NetPurchaseRate = 40, EffectivePurchaseRate = 40 }],
        });
        var rows = await RunAsync("BillWiseProfit", _ => { });
        Assert.Equal((100m, 60m), (Field(rows, "DocumentNo", invoice.InvoiceNo, "SaleValue"), Field(rows, "DocumentNo", invoice.InvoiceNo, "GrossProfit")));
    }

    /// <summary>The active firm as GstJobsTests sets it (GSTIN and state Maharashtra), then a customer and supplier with GSTINs and a product with an HSN.</summary>
    private async Task<(int Customer, int Supplier, int Product)> MastersAsync(string tag)
    {
        await JobServices.SignInAsync(_services);
        var masters = _services.GetRequiredService<IMasterModule>();
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync(tag);
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        var state = await StateAsync(master, "27", "Maharashtra");
        var active = _services.GetRequiredService<IFirmContextService>().GetActiveFirm()?.Id;
        var firm = (await masters.GetAllActiveAsync<MainFirm>()).FirstOrDefault(f => f.Id == active) ?? await masters.CreateAsync(new MainFirm { Code = "JT", Name = "Jobs Test Pharma" });
        firm.GSTNo = FirmGstin;
        firm.StateId = state.Id;
        await masters.UpdateAsync(firm);
        _services.GetRequiredService<IFirmContextService>().InvalidateCache();
        if (!await master.HSNs.AnyAsync(h => h.Code == "30042011"))
        {
            master.HSNs.Add(new HSN { Code = "30042011", Description = "Antibiotics" });
            await master.SaveChangesAsync();
        }
        var hsn = await master.HSNs.Where(h => h.Code == "30042011").Select(h => h.Id).FirstAsync();
        await master.Parties.Where(p => p.Id == customer).ExecuteUpdateAsync(s => s.SetProperty(p => p.GSTIN, CustomerGstin).SetProperty(p => p.StateId, state.Id));
        await master.Parties.Where(p => p.Id == supplier).ExecuteUpdateAsync(s => s.SetProperty(p => p.GSTIN, SupplierGstin).SetProperty(p => p.StateId, state.Id));
        await master.Products.Where(p => p.Id == product).ExecuteUpdateAsync(s => s.SetProperty(p => p.HSNId, hsn));
        return (customer, supplier, product);
    }

    /// <summary>A customer without a GSTIN in the given state.</summary>
    private static async Task<int> UnregisteredAsync(string tag, string stateCode, string stateName)
    {
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        var debtors = await master.LedgerAccountGroups.Where(g => g.Code == "2000").Select(g => (int?)g.Id).FirstAsync();
        var party = new Party { Code = "C-" + tag, Name = "Buyer " + tag, LedgerAccountGroupId = debtors, StateId = (await StateAsync(master, stateCode, stateName)).Id };
        master.Add(party);
        await master.SaveChangesAsync();
        return party.Id;
    }

    private static async Task<State> StateAsync(MasterDbContext master, string code, string name)
    {
        var state = await master.States.FirstOrDefaultAsync(s => s.GSTCode == code);
        if (state is null)
        {
            master.States.Add(state = new State { Code = name[..2].ToUpperInvariant() + code, Name = name, GSTCode = code });
            await master.SaveChangesAsync();
        }
        return state;
    }

    private Task<PurchaseInvoice> PurchaseAsync(int supplier, int product, string billNo, decimal qty, decimal rate, decimal gst) =>
        _engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = Today, PartyId = supplier, PartyBillNo = billNo, PartyBillDate = Today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "B1", ExpiryDate = Today.AddYears(2), Qty = qty, Rate = rate, GSTRate = gst, Mrp = 400, SaleRate1 = 300 }],
        });

    private Task<SalesInvoice> SaleAsync(int party, int product, params (decimal Qty, decimal Rate, decimal Gst)[] lines) =>
        _engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = Today, PartyId = party,
            Items = [.. lines.Select(l => new SalesInvoiceItemDto { ProductId = product, BatchNo = "B1", ExpiryDate = Today.AddYears(2), Qty = l.Qty, Rate = l.Rate, GSTRate = l.Gst, Mrp = 400 })],
        });

    /// <summary>The GST return screen's load (GstReturnFilingWindow) of this month in the active year.</summary>
    private static async Task<GstReturnWorkspace> LoadAsync(GstReturnKind kind)
    {
        var source = GstReturnWorkspaceSource.Create();
        var year = source.Years.Single(y => y.FinancialYearId == source.ActiveYearId);
        var (from, to) = GstReturnPeriod.Resolve(year.StartYear, GstReturnPeriodMode.Monthly, (Today.Month + 8) % 12);
        return await source.Load(new GstReturnRequest(kind, year.FinancialYearId, year.StartYear, from, to));
    }

    /// <summary>A report key's saved options over today.</summary>
    private static ReportRunOptions Options(string key, Action<ReportRunOptions> adjust)
    {
        var options = ReportOptionsCatalog.LoadForReport(key);
        options.Filter.FromDate = options.Filter.ToDate = Today;
        adjust(options);
        return options;
    }

    /// <summary>
    /// A report key run by ReportCatalogService.RunWithOptions, as the report screen and the scheduled e-mail
    /// and WhatsApp jobs run it (and ReportFamiliesJobsTests).
    /// </summary>
    private async Task<ReportScreenResult> RunAsync(string key, Action<ReportRunOptions> adjust) =>
        await ReportCatalogService.RunWithOptions(key, _services.GetRequiredService<IReportEngine>(), Options(key, adjust), _services);

    /// <summary>One figure of the single row whose <paramref name="column"/> reads <paramref name="value"/>.</summary>
    private static decimal Field(ReportScreenResult result, string column, string value, string field)
    {
        static object? Get(object row, string name) => row is DataRowView view ? view[name] : row.GetType().GetProperty(name)!.GetValue(row);
        return Convert.ToDecimal(Get(Assert.Single(result.Items.Cast<object>(), r => Get(r, column)?.ToString() == value), field));
    }

    // Jobs: PartyConfirmation: a supplier's purchase of 7 x 28 without GST leaves 196.00 to his credit.
    [Fact]
    public async Task BalanceConfirmation_OfASupplier_ShowsTheCreditSide()
    {
        var (_, supplier, product) = await MastersAsync("GS6");
        await PurchaseAsync(supplier, product, "SUP-GS6", 7, 28, 0);
        var result = await RunAsync("PartyConfirmation", o => o.Filter.PartyId = supplier);
        Assert.Contains(result.Summary, l => l.Text == "Balance: ₹ 196.00 Cr");
    }
}
