using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Tests.Data;
using Xunit;
using static ObtaVex.Tests.Jobs.EntryJobsTests;

namespace ObtaVex.Tests.Jobs;

/// <summary>
/// Posting rules of sales, purchase and voucher entry (part 003) with ordinary input: the ledger
/// amounts of bills and returns with discounts, the repost utility, edits (series stock, party
/// state, both parties' balances), order fulfilment on invoice delete and the cheque of a deleted
/// payment.
/// </summary>
[Collection("PostgreSQL")]
public sealed class PostingRulesTests
{
    private readonly IServiceProvider _services;
    private readonly ITransactionEngine _engine;

    public PostingRulesTests(BootstrappedDatabase database)
    {
        _services = database.Services;
        _engine = _services.GetRequiredService<ITransactionEngine>();
    }

    private static DateTime Today => DateTime.Today;

    private static YearDbContext Year() => new(YearDbContextFactory.CreateOptions());

    private int Ledger(SystemLedgerRole role) => _services.GetRequiredService<ISystemLedgerAccountService>().GetPartyId(role);

    /// <summary>The party's net on these postings: debit positive, credit negative.</summary>
    private static decimal Net(List<LedgerPosting> postings, int partyId) =>
        postings.Where(p => p.PartyId == partyId).Sum(p => p.DebitAmount - p.CreditAmount);

    private static async Task<decimal> ClosingAsync(int partyId)
    {
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        return await master.Parties.Where(p => p.Id == partyId).Select(p => p.ClosingBalance).SingleAsync();
    }

    private Task<PurchaseInvoice> PurchaseAsync(int supplier, int product, string batch, decimal qty, decimal rate, decimal gstRate, decimal footerDiscount = 0, decimal adjustment = 0) =>
        _engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = Today, PartyId = supplier, PartyBillNo = $"SUP-{batch}", PartyBillDate = Today, FooterDiscount = footerDiscount, Adjustment = adjustment,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = batch, ExpiryDate = Today.AddYears(2),
                Qty = qty, Rate = rate, GSTRate = gstRate, Mrp = 150, SaleRate1 = 120 }],
        });

    // Jobs: PurchaseInvoice (10 x 100 less a 50 bill discount: purchase at 1000, discount received 50;
    // a -4 adjustment sent without levy lines comes off the bill),
    // DebitNote (10 x 100 less 10 % at 12 %: purchase return at 900), CreditNote (saved and edited:
    // Disc4 5 % carried, 950 + 114, the discount kept on the line), RetailSalesReturn (saved and
    // edited: the discount the screen worked out is not taken twice, 180 + 21.60), Utilities
    // (repost: a journal posted once, the debit note still at 900). No round off on any of them.
    [Fact]
    public async Task BillAndReturnPostings_TakeEachDiscountOnce_AndRepostKeepsThem()
    {
        await JobServices.SignInAsync(_services);
        var (customer, supplier, product) = await CreateMastersAsync("PR1");
        var roundOff = Ledger(SystemLedgerRole.RoundingAccount);

        var purchase = await PurchaseAsync(supplier, product, "PR1A", 10, 100, 0, footerDiscount: 50);
        var postings = await PostingsAsync(purchase.InvoiceNo);
        Assert.Equal((1000m, -50m, -950m, 0m), (Net(postings, Ledger(SystemLedgerRole.PurchaseAccount)),
            Net(postings, Ledger(SystemLedgerRole.DiscountReceivedAccount)), Net(postings, supplier), Net(postings, roundOff)));
        var adjusted = await PurchaseAsync(supplier, product, "PR1C", 10, 100, 0, adjustment: -4);
        Assert.Equal((-4m, 996m), (adjusted.Adjustment, adjusted.NetTotal));

        var debitNote = await _engine.SavePurchaseReturn(new PurchaseReturnDto
        {
            NoteDate = Today, PartyId = supplier, Reason = "Damaged",
            Items = [new PurchaseReturnItemDto { ProductId = product, BatchNo = "PR1A", Qty = 10, Rate = 100, Discount1 = 10, GSTRate = 12 }],
        });
        postings = await PostingsAsync(debitNote.NoteNo);
        Assert.Equal((-900m, 1008m, 0m), (Net(postings, Ledger(SystemLedgerRole.PurchaseReturnAccount)), Net(postings, supplier), Net(postings, roundOff)));

        await PurchaseAsync(supplier, product, "PR1B", 20, 50, 12);
        var sale = await _engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = Today, PartyId = customer,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "PR1B", ExpiryDate = Today.AddYears(2),
                Qty = 10, Rate = 100, Discount4 = 5, GSTRate = 12, Mrp = 150 }],
        });
        Assert.Equal((114m, 1064m), (sale.GSTAmount, sale.NetTotal));
        // Saved, then saved again from the return screen unchanged.
        async Task<(CreditNote Saved, CreditNote Edited)> SaveAndEditAsync(SalesReturnDto dto)
        {
            var saved = await _engine.SaveSalesReturn(dto);
            dto.Id = saved.Id;
            return (saved, await _engine.UpdateSalesReturn(dto));
        }
        var (creditNote, editedNote) = await SaveAndEditAsync(new SalesReturnDto
        {
            NoteDate = Today, PartyId = customer, Reason = "Returned",
            Items = [new SalesReturnItemDto { ProductId = product, BatchNo = "PR1B", ExpiryDate = Today.AddYears(2),
                Qty = 10, Rate = 100, Disc4 = 5, GSTRate = 12, Mrp = 150, ReturnDisposition = SalesReturnDisposition.Salable }],
        });
        Assert.Equal((950m, 114m, 5m), (creditNote.Amount, creditNote.GSTAmount, Assert.Single(creditNote.Items).Discount4));
        Assert.Equal((950m, 114m), (editedNote.Amount, editedNote.GSTAmount));
        postings = await PostingsAsync(creditNote.NoteNo);
        Assert.Equal((-1064m, 0m), (Net(postings, customer), Net(postings, roundOff)));

        // DiscountAmount and NetAmount as the return screen fills them (SalesReturnEditControl): the
        // discount it worked out from Disc1, and the bill's total.
        var (retail, editedRetail) = await SaveAndEditAsync(new SalesReturnDto
        {
            NoteDate = Today, PartyId = customer, IsRetailSale = true, Reason = "Unused strip", NetAmount = 201.60m,
            DocumentSeriesId = _services.GetRequiredService<ISalesEntryDataBridge>().GetCreditNoteSeries(true)[0].Id,
            PaymentLines = [new RetailPaymentLineDto { SlotIndex = 0, Label = "Cash", PartyId = Ledger(SystemLedgerRole.CashAccount), Amount = 201.60m }],
            Items = [new SalesReturnItemDto { ProductId = product, BatchNo = "PR1B", ExpiryDate = Today.AddYears(2),
                Qty = 2, Rate = 112, Disc1 = 10, DiscountAmount = 20, GSTRate = 12, Mrp = 150, ReturnDisposition = SalesReturnDisposition.Salable }],
        });
        Assert.Equal((180m, 21.60m, 180m, 21.60m), (retail.Amount, retail.GSTAmount, editedRetail.Amount, editedRetail.GSTAmount));
        Assert.Equal(0m, Net(await PostingsAsync(retail.NoteNo), roundOff));

        var (debtor, creditor, _) = await CreateMastersAsync("PR1J");
        var journal = await _engine.SaveJournal(new JournalDto
        {
            VoucherDate = Today, Narration = "Transfer PR1",
            Items = [new JournalItemDto { PartyId = debtor, DebitAmount = 500 }, new JournalItemDto { PartyId = creditor, CreditAmount = 500 }],
        });
        await _services.GetRequiredService<IAccountingEngine>().RepostAllInvoiceLedgerPostingsAsync();
        Assert.Equal(2, (await PostingsAsync(journal.VoucherNo)).Count);
        Assert.Equal((500m, -500m), (await ClosingAsync(debtor), await ClosingAsync(creditor)));
        Assert.Equal(-900m, Net(await PostingsAsync(debitNote.NoteNo), Ledger(SystemLedgerRole.PurchaseReturnAccount)));
    }

    // Jobs: SalesInvoice (edit in a series without stock effect: the batch is left alone; the
    // party changed to another state's: IGST as on a fresh save), PurchaseInvoice (the same party
    // change), ReceiptVoucher and PaymentVoucher (moved to another party: the first party's balance
    // back to 0).
    [Fact]
    public async Task Edits_KeepSeriesStock_TakeTheNewPartysState_AndRefreshBothParties()
    {
        await JobServices.SignInAsync(_services);
        var (customer, supplier, product) = await CreateMastersAsync("PR2");
        var (outOfState, outOfStateSupplier, _) = await CreateMastersAsync("PR2X");
        var masters = _services.GetRequiredService<IMasterModule>();
        var firm = (await masters.GetAllActiveAsync<MainFirm>()).FirstOrDefault()
                   ?? await masters.CreateAsync(new MainFirm { Code = "JT", Name = "Jobs Test Pharma" });
        firm.GSTNo = "27AABCU9603R1ZN";
        await masters.UpdateAsync(firm);
        _services.GetRequiredService<IFirmContextService>().InvalidateCache();
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            await master.Parties.Where(p => p.Id == outOfState).ExecuteUpdateAsync(s => s.SetProperty(p => p.GSTIN, "29AAPFU0939F1ZV"));
            await master.Parties.Where(p => p.Id == outOfStateSupplier).ExecuteUpdateAsync(s => s.SetProperty(p => p.GSTIN, "29AAACS1234A1Z2"));
        }
        // A sales series with account effect only, as added in the Document Series master.
        var series = new DocumentSeries { DocumentType = DocumentType.SalesInvoice, Prefix = "ZNS", PadLength = 5,
            ResetFrequency = SeriesResetFrequency.FinancialYear, AccountEffect = true, StockEffect = false, IsActive = true };
        await using (var year = Year())
        {
            year.DocumentSeries.Add(series);
            await year.SaveChangesAsync();
        }

        var purchaseDto = new PurchaseInvoiceDto
        {
            InvoiceDate = Today, PartyId = supplier, PartyBillNo = "SUP-PR2", PartyBillDate = Today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "PR2", ExpiryDate = Today.AddYears(2),
                Qty = 20, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
        };
        var purchase = await _engine.SavePurchaseInvoice(purchaseDto);
        var sale = new SalesInvoiceDto
        {
            InvoiceDate = Today, PartyId = customer, DocumentSeriesId = series.Id,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "PR2", ExpiryDate = Today.AddYears(2),
                Qty = 5, Rate = 80, GSTRate = 12, Mrp = 100 }],
        };
        var invoice = await _engine.SaveSalesInvoice(sale);
        Assert.Equal(20m, (await BatchAsync(product, "PR2")).ClosingQty);
        (sale.Id, sale.InvoiceNo) = (invoice.Id, invoice.InvoiceNo);
        await _engine.UpdateSalesInvoice(sale);
        Assert.Equal(20m, (await BatchAsync(product, "PR2")).ClosingQty);

        sale.PartyId = outOfState;
        Assert.True((await _engine.UpdateSalesInvoice(sale)).IsInterState);
        var postings = await PostingsAsync(invoice.InvoiceNo);
        Assert.Equal((-48m, 0m, 0m), (Net(postings, Ledger(SystemLedgerRole.IgstAccount)),
            Net(postings, Ledger(SystemLedgerRole.CgstAccount)), Net(postings, Ledger(SystemLedgerRole.SgstAccount))));
        (purchaseDto.Id, purchaseDto.InvoiceNo, purchaseDto.PartyId) = (purchase.Id, purchase.InvoiceNo, outOfStateSupplier);
        Assert.True((await _engine.UpdatePurchaseInvoice(purchaseDto)).IsInterState);
        postings = await PostingsAsync(purchase.InvoiceNo);
        Assert.Equal((120m, 0m), (Net(postings, Ledger(SystemLedgerRole.IgstAccount)), Net(postings, Ledger(SystemLedgerRole.CgstAccount))));

        var receiptDto = new ReceiptDto { VoucherDate = Today, PartyId = customer, Amount = 1000, Mode = PaymentMode.Cash };
        var receipt = await _engine.SaveReceipt(receiptDto);
        Assert.Equal(-1000m, await ClosingAsync(customer));
        (receiptDto.Id, receiptDto.PartyId) = (receipt.Id, outOfState);
        await _engine.UpdateReceipt(receiptDto);
        Assert.Equal(0m, await ClosingAsync(customer));
        var paymentDto = new PaymentDto { VoucherDate = Today, PartyId = customer, Amount = 700, Mode = PaymentMode.Cash };
        var payment = await _engine.SavePayment(paymentDto);
        (paymentDto.Id, paymentDto.PartyId) = (payment.Id, outOfState);
        await _engine.UpdatePayment(paymentDto);
        Assert.Equal(0m, await ClosingAsync(customer));
    }

    // Jobs: SalesOrder and SalesQuotation converted into invoices; deleting the quotation's invoice
    // gives back the quotation line only, not the order line that has the same id.
    [Fact]
    public async Task QuotationInvoiceDelete_LeavesTheOrderWithTheSameLineIdFulfilled()
    {
        await JobServices.SignInAsync(_services);
        var (customer, supplier, product) = await CreateMastersAsync("PR3");
        var conversion = _services.GetRequiredService<IDocumentConversionService>();
        await PurchaseAsync(supplier, product, "PR3", 50, 50, 12);
        Task<SalesOrder> OrderAsync() => _engine.SaveSalesOrder(new SalesOrderDto { OrderDate = Today, PartyId = customer,
            Items = [new SalesOrderItemDto { ProductId = product, BatchNo = "PR3", Qty = 3, Rate = 80, GSTRate = 12 },
                     new SalesOrderItemDto { ProductId = product, BatchNo = "PR3", Qty = 3, Rate = 80, GSTRate = 12 }] });
        Task<SalesQuotation> QuotationAsync() => _engine.SaveSalesQuotation(new SalesQuotationDto { QuotationDate = Today, PartyId = customer,
            Items = [new SalesQuotationItemDto { ProductId = product, BatchNo = "PR3", Qty = 3, Rate = 80, GSTRate = 12 }] });

        // Order and quotation lines are numbered in their own tables; documents are added until an
        // order line and a quotation line of another document id share an id.
        var order = await OrderAsync();
        var quotation = await QuotationAsync();
        while (order.Items.Max(i => i.Id) != quotation.Items[0].Id || order.Id == quotation.Id)
        {
            if (order.Items.Max(i => i.Id) > quotation.Items[0].Id) quotation = await QuotationAsync();
            else order = await OrderAsync();
        }

        // In the series the Sales Invoice screen preselects; the delete resyncs that series' counter.
        async Task<SalesInvoice> InvoiceAsync(SalesInvoiceDto dto)
        {
            dto.Items.ForEach(i => i.ExpiryDate ??= Today.AddYears(2));
            dto.DocumentSeriesId = _services.GetRequiredService<ISalesEntryDataBridge>().GetSalesInvoiceSeries()[0].Id;
            return await _engine.SaveSalesInvoice(dto);
        }
        await InvoiceAsync(await conversion.ConvertOrdersToSalesInvoice([order.Id]));
        var fromQuotation = await InvoiceAsync(await conversion.ConvertQuotationsToSalesInvoice([quotation.Id]));
        await _engine.DeleteSalesInvoice(fromQuotation.Id);

        await using var year = Year();
        var storedOrder = await year.SalesOrders.AsNoTracking().Include(o => o.Items).SingleAsync(o => o.Id == order.Id);
        Assert.Equal((OrderStatus.FullyFulfilled, 0m), (storedOrder.Status, storedOrder.Items.Sum(i => i.PendingQty)));
        Assert.Equal(3m, (await year.SalesQuotationItems.AsNoTracking().SingleAsync(i => i.Id == quotation.Items[0].Id)).PendingQty);
    }

    // Jobs: AdvanceChequeGiven (an Open leaf paid with a payment voucher: Deposited; the payment
    // deleted: the leaf Open and free again).
    [Fact]
    public async Task PaymentDelete_PutsItsChequeBackOpen()
    {
        await JobServices.SignInAsync(_services);
        var (_, supplier, _) = await CreateMastersAsync("PR5");
        var bank = Ledger(SystemLedgerRole.BankAccount);
        var cheques = _services.GetRequiredService<IChequeBankingEngine>();
        var leaf = await cheques.SaveAdvanceChequeAsync(new ChequeInstrument
            { Direction = ChequeDirection.Issued, ChequeNo = "775501", ChequeDate = Today, Amount = 600, PartyId = supplier, OurBankLedgerId = bank }, true);
        var payment = await _engine.SavePayment(new PaymentDto { VoucherDate = Today, PartyId = supplier, Amount = 600, Mode = PaymentMode.Cheque,
            ChequeNo = "775501", BankPartyId = bank, CashBankAmount = 600, ChequeInstrumentId = leaf.Id });
        async Task<ChequeInstrument> LeafAsync()
        {
            await using var year = Year();
            return await year.ChequeInstruments.AsNoTracking().SingleAsync(c => c.Id == leaf.Id);
        }
        var deposited = await LeafAsync();
        Assert.Equal((ChequeStatus.Deposited, payment.Id), (deposited.Status, deposited.LinkedVoucherId));

        await _engine.DeletePaymentVoucher(payment.Id);
        var reopened = await LeafAsync();
        Assert.Equal((ChequeStatus.Open, null, null), (reopened.Status, reopened.LinkedVoucherId, reopened.DepositedDate));
    }

    // Jobs: PaymentVoucher (a cheque payment of 300 with no leaf recorded makes its own; the payment
    // deleted: the leaf is gone), BlankChequeGiven (a security leaf completed by a payment of 250; the
    // payment deleted: blank security again, Open, no amount, unlinked).
    [Fact]
    public async Task PaymentDelete_RemovesTheLeafItMade_AndBlanksTheSecurityLeafAgain()
    {
        await JobServices.SignInAsync(_services);
        var (_, supplier, _) = await CreateMastersAsync("PR6");
        var bank = Ledger(SystemLedgerRole.BankAccount);
        var made = await _engine.SavePayment(new PaymentDto { VoucherDate = Today, PartyId = supplier, Amount = 300, Mode = PaymentMode.Cheque,
            ChequeNo = "776601", BankPartyId = bank, CashBankAmount = 300 });
        var blank = (await _services.GetRequiredService<IChequeBankingEngine>().SaveSecurityChequesAsync(
            new ChequeInstrument { PartyId = supplier, OurBankLedgerId = bank, ChequeDate = Today }, ["776602"]))[0];
        var completing = await _engine.SavePayment(new PaymentDto { VoucherDate = Today, PartyId = supplier, Amount = 250, Mode = PaymentMode.Cheque,
            ChequeNo = "776602", BankPartyId = bank, CashBankAmount = 250, ChequeInstrumentId = blank.Id });
        await _engine.DeletePaymentVoucher(made.Id);
        await _engine.DeletePaymentVoucher(completing.Id);

        await using var year = Year();
        var leaf = Assert.Single(await year.ChequeInstruments.AsNoTracking().Where(c => c.ChequeNo == "776601" || c.ChequeNo == "776602").ToListAsync());
        Assert.Equal((blank.Id, ChequePurpose.BlankSecurity, ChequeStatus.Open, 0m, null),
            (leaf.Id, leaf.Purpose, leaf.Status, leaf.Amount, leaf.LinkedVoucherId));
    }
}
