/*
 * Runs integration tests for sales and purchase documents against the bootstrapped PostgreSQL
 * database. Documents are saved, edited, converted and deleted through ITransactionEngine,
 * IDocumentConversionService, the report engine, the bill import services and the expense voucher
 * helpers. The resulting stock batches, ledger postings and document statuses are then read back
 * through fresh YearDbContext instances. Each async test signs in first and creates its own
 * customer, supplier and product under a distinct suffix, so tests sharing the collection's
 * database do not read each other's rows. Most stock comes from PurchaseAsync at rate 50 with 12%
 * GST, and the expected totals are worked from those rates. A test usually keeps one DTO object,
 * setting its Id or number to edit the saved document and clearing them to save a second one.
 */
using System.Text;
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
using IReportEngine = ObtaVex.Services.Interfaces.IReportEngine;

namespace ObtaVex.Tests.Jobs;

/// <summary>
/// Sales and purchase entry (jobs.md, part 003) beyond EntryJobsTests: retail bills, return and
/// purchase challans, orders, claims, self expiry, bill import and expense vouchers, through the
/// services the entry screens hand over to, with stock batches and ledger postings read back.
/// Print/export of the bill is not tested: TransactionBillPrintService builds WPF FlowDocuments and
/// TransactionBillExportService writes the PDF through a WPF paginator, which need the WPF runtime.
/// </summary>
[Collection("PostgreSQL")]
public sealed class SalesPurchaseEntryJobsTests
{
    /// <summary>
    /// Root provider of the shared fixture; tests resolve their other services from it as needed,
    /// such as the conversion service, report engine and import services.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Resolved once and used for every save, update and delete of entry documents in the class.
    /// </summary>
    private readonly ITransactionEngine _engine;

    /// <summary>
    /// xUnit passes in the fixture of the "PostgreSQL" collection, so every test here works on the
    /// same database and runs one after another; the per-test master suffixes keep their rows
    /// apart.
    /// </summary>
    public SalesPurchaseEntryJobsTests(BootstrappedDatabase database)
    {
        // Later lookups all go through this provider, so they reach the same database the fixture
        // bootstrapped.
        _services = database.Services;
        _engine = _services.GetRequiredService<ITransactionEngine>();
    }

    /// <summary>
    /// Every document is dated today, and the report filters span yesterday to today so they
    /// include those documents.
    /// </summary>
    private static DateTime Today => DateTime.Today;

    /// <summary>
    /// Stocks one batch with a two-year expiry at rate 50, 12% GST, MRP 100 and sale rate 80, and
    /// leaves the document series unset. Later totals build on it: for example, 8 units cost 8 x 50
    /// = 400, plus 48 GST, giving 448. Each caller passes its own party bill number.
    /// </summary>
    private Task<PurchaseInvoice> PurchaseAsync(int supplier, int product, string batch, decimal qty, string billNo) =>
        _engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = Today, PartyId = supplier, PartyBillNo = billNo, PartyBillDate = Today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = batch, ExpiryDate = Today.AddYears(2),
                Qty = qty, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
        });

    /// <summary>
    /// Opens a new context on each call, and callers dispose it. Because nothing is kept between
    /// calls, each read sees what the engine has committed so far.
    /// </summary>
    private static YearDbContext Year() => new(YearDbContextFactory.CreateOptions());

    /// <summary>The series the sales screens preselect (the first of their mode by prefix).</summary>
    private int SalesSeries(bool retail = false) =>
        _services.GetRequiredService<ISalesEntryDataBridge>().GetSalesInvoiceSeries(retail)[0].Id;

    // Jobs: RetailSalesInvoice (save with tax-inclusive rates and a cash tender line, edit, delete:
    // stock out and back, cash debited), RetailSalesReturn (save: stock back, cash tender credited).
    [Fact]
    public async Task RetailSaleAndReturn_TaxInclusive_PostToTenderAndMoveStock()
    {
        // Signs in before any engine call, as every async test in the class does.
        await JobServices.SignInAsync(_services);
        // The "SP1" suffix gives this test its own customer, supplier and product.
        var (customer, supplier, product) = await CreateMastersAsync("SP1");
        // The cash ledger party comes from its system role. The tender line points at it, so the
        // sale is debited to cash rather than to the customer.
        var cash = _services.GetRequiredService<ISystemLedgerAccountService>().GetPartyId(SystemLedgerRole.CashAccount);
        // Puts 10 units into batch RT1, which the sale, edit, return and delete below move up and
        // down.
        await PurchaseAsync(supplier, product, "RT1", 10, "SUP-SP1");

        // Rates are tax-inclusive: 2 x 112 = 224 gross, of which GST is 224 − 224/1.12 = 24 and
        // the taxable part is 200. The single cash tender of 224 equals the net.
        var sale = new SalesInvoiceDto
        {
            InvoiceDate = Today, PartyId = customer, IsRetailSale = true, BillType = BillType.Cash, PatientName = "Walk-in",
            DocumentSeriesId = SalesSeries(retail: true),
            PaymentLines = [new RetailPaymentLineDto { SlotIndex = 0, Label = "Cash", PartyId = cash, Amount = 224 }],
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "RT1", ExpiryDate = Today.AddYears(2),
                Qty = 2, Rate = 112, GSTRate = 12, Mrp = 120 }],
        };
        var invoice = await _engine.SaveSalesInvoice(sale);
        Assert.True(invoice.IsRetailSale);
        Assert.Equal(24m, invoice.GSTAmount);
        Assert.Equal(224m, invoice.NetTotal);
        // The sale takes 2 from the 10 purchased, leaving 8.
        Assert.Equal(8m, (await BatchAsync(product, "RT1")).ClosingQty);
        var postings = await PostingsAsync(invoice.InvoiceNo);
        Assert.Equal(224m, postings.Where(p => p.PartyId == cash).Sum(p => p.DebitAmount));
        // The tender covers the whole bill, so the customer carries no debit.
        Assert.Equal(0m, postings.Where(p => p.PartyId == customer).Sum(p => p.DebitAmount));
        // Whatever accounts the engine posts to, total debits must equal total credits.
        Assert.Equal(postings.Sum(p => p.DebitAmount), postings.Sum(p => p.CreditAmount));

        // Setting the saved Id and number on the same DTO makes the next call an edit of this
        // invoice, not a new one.
        sale.Id = invoice.Id;
        sale.InvoiceNo = invoice.InvoiceNo;
        sale.Items[0].Qty = 3;
        // Raised with the quantity so the tender again equals the new net: 3 x 112 = 336.
        sale.PaymentLines[0].Amount = 336;
        var edited = await _engine.UpdateSalesInvoice(sale);
        Assert.Equal(336m, edited.NetTotal);
        // The edit reverses the old 2 and takes the new 3: 10 − 3 = 7, not 8 − 3 = 5.
        Assert.Equal(7m, (await BatchAsync(product, "RT1")).ClosingQty);
        // The cash debit is 336, not 224 + 336, so the edit replaces the invoice's postings
        // instead of adding to them.
        Assert.Equal(336m, (await PostingsAsync(invoice.InvoiceNo)).Where(p => p.PartyId == cash).Sum(p => p.DebitAmount));

        // Uses the first retail credit-note series. It returns 1 unit at the inclusive rate 112,
        // marked salable so it goes back into the batch.
        var retailReturn = await _engine.SaveSalesReturn(new SalesReturnDto
        {
            NoteDate = Today, PartyId = customer, IsRetailSale = true, Reason = "Unused strip",
            DocumentSeriesId = _services.GetRequiredService<ISalesEntryDataBridge>().GetCreditNoteSeries(true)[0].Id,
            PaymentLines = [new RetailPaymentLineDto { SlotIndex = 0, Label = "Cash", PartyId = cash, Amount = 112 }],
            Items = [new SalesReturnItemDto { ProductId = product, BatchNo = "RT1", ExpiryDate = Today.AddYears(2),
                Qty = 1, Rate = 112, GSTRate = 12, Mrp = 120, ReturnDisposition = SalesReturnDisposition.Salable }],
        });
        Assert.True(retailReturn.IsRetailSale);
        Assert.Equal(112m, retailReturn.NetAmount);
        // The salable return puts 1 back: 7 + 1 = 8.
        Assert.Equal(8m, (await BatchAsync(product, "RT1")).ClosingQty);
        // A retail return credits the cash tender with what it refunds, rather than the customer.
        Assert.Equal(112m, (await PostingsAsync(retailReturn.NoteNo)).Where(p => p.PartyId == cash).Sum(p => p.CreditAmount));

        // The product gains a strip of 10 after the sale: the saved line reloads in its own unit
        // at its saved rate and amount.
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            await master.Products.Where(p => p.Id == product).ExecuteUpdateAsync(s => s.SetProperty(p => p.SecondaryConversion, 10m));
        // Builds the screen's line view model from the stored row, read without tracking, with
        // tax-inclusive rates as the sale used.
        await using (var year = Year())
        {
            var line = new ObtaVex.Windows.SalesInvoiceItemViewModel(await year.SalesInvoiceItems.AsNoTracking().SingleAsync(i => i.SalesInvoiceId == invoice.Id),
                _services.GetRequiredService<IDatabaseManager>(), ratesIncludeTax: true);
            // The edited line of 3 at 112 reloads as factor 1, rate 112 and amount 3 x 112 = 336,
            // even though the product now converts at 10.
            Assert.Equal((1m, 112m, 336m), (line.ConversionFactor, line.Rate, line.Amount));
        }

        // Deleting the invoice returns its 3 units while the return stays: 8 + 3 = 11, and the
        // invoice's postings are removed.
        await _engine.DeleteSalesInvoice(invoice.Id);
        Assert.Equal(11m, (await BatchAsync(product, "RT1")).ClosingQty);
        Assert.Empty(await PostingsAsync(invoice.InvoiceNo));
    }

    // Jobs: SalesChallan (edit, keeping its bill type and dispatch; an edit naming a batch that does not exist is refused and the stock stays;
    // converted into a sales invoice: customer debited, stock not taken twice, challan converted; a bill with a
    // minus line of the challan deleted: the challan open again), SalesQuotation (edit, keeping its bill type, due date and dispatch;
    // converted into a sales order), SalesOrder
    // (converted into a sales invoice: stock out, customer debited, order fulfilled; an edit of that invoice naming a batch
    // that does not exist is refused, and the stock and the order stay).
    [Fact]
    public async Task SalesChallanQuotationAndOrder_ConvertIntoInvoices()
    {
        // Signs in first, as every engine call here runs under the signed-in user.
        await JobServices.SignInAsync(_services);
        // The "SP11" suffix keeps this test's masters apart from the other tests on the shared
        // database.
        var (customer, supplier, product) = await CreateMastersAsync("SP11");
        var conversion = _services.GetRequiredService<IDocumentConversionService>();
        // Puts 20 units into CV1, which the challan and the order-based invoice both draw on.
        await PurchaseAsync(supplier, product, "CV1", 20, "SUP-SP11");

        // A cash-type challan dispatched by courier; both values are checked after the edit.
        var challanDto = new SalesChallanDto
        {
            ChallanDate = Today, PartyId = customer, BillType = BillType.Cash, DispatchThrough = "Courier",
            Items = [new SalesChallanItemDto { ProductId = product, BatchNo = "CV1", ExpiryDate = Today.AddYears(2), Qty = 4, Rate = 80, GSTRate = 12 }],
        };
        // The challan takes stock itself when it is saved. The edit from 4 to 5 leaves 20 − 5 =
        // 15, not 20 − 9.
        var challan = await _engine.SaveSalesChallan(challanDto);
        challanDto.Id = challan.Id;
        challanDto.Items[0].Qty = 5;
        await _engine.UpdateSalesChallan(challanDto);
        Assert.Equal(15m, (await BatchAsync(product, "CV1")).ClosingQty);
        await using (var challanYear = Year())
        {
            var savedChallan = await challanYear.SalesChallans.AsNoTracking().SingleAsync(c => c.Id == challan.Id);
            // The edit DTO still carried these values, and the saved row keeps them.
            Assert.Equal((BillType.Cash, "Courier"), (savedChallan.BillType, savedChallan.DispatchThrough));
        }
        // CV9 was never purchased. The update throws, and CV1 stays at 15, so the refused edit
        // does not leave the old quantity reversed.
        challanDto.Items[0].BatchNo = "CV9";
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.UpdateSalesChallan(challanDto));
        Assert.Equal(15m, (await BatchAsync(product, "CV1")).ClosingQty);
        // Builds an invoice DTO from the challan; the series is then set the way the sales screen
        // preselects it.
        var challanInvoice = await conversion.ConvertChallansToSalesInvoice([challan.Id]);
        challanInvoice.DocumentSeriesId = SalesSeries();
        var fromChallan = await _engine.SaveSalesInvoice(challanInvoice);
        // Billing the challan moves no stock, since the challan already took its 5; the batch
        // stays at 15.
        Assert.Equal(15m, (await BatchAsync(product, "CV1")).ClosingQty);
        // 5 x 80 = 400, plus 12% GST of 48, gives 448, which is debited to the customer.
        Assert.Equal(448m, fromChallan.NetTotal);
        Assert.Equal(448m, (await PostingsAsync(fromChallan.InvoiceNo)).Where(p => p.PartyId == customer).Sum(p => p.DebitAmount));

        // Quotation lines carry no expiry, and a quotation moves no stock.
        var quotationDto = new SalesQuotationDto
        {
            QuotationDate = Today, PartyId = customer, BillType = BillType.Cash, DueDate = Today.AddDays(15), DispatchThrough = "Courier",
            Items = [new SalesQuotationItemDto { ProductId = product, BatchNo = "CV1", Qty = 2, Rate = 80, GSTRate = 12 }],
        };
        var quotation = await _engine.SaveSalesQuotation(quotationDto);
        quotationDto.Id = quotation.Id;
        quotationDto.Items[0].Qty = 3;
        quotationDto.DispatchThrough = "By road";
        // Quantity and dispatch change; the bill type and due date sent again on the DTO must
        // survive the update.
        await _engine.UpdateSalesQuotation(quotationDto);
        await using (var quotationYear = Year())
        {
            var savedQuotation = await quotationYear.SalesQuotations.AsNoTracking().SingleAsync(q => q.Id == quotation.Id);
            Assert.Equal((BillType.Cash, (DateTime?)Today.AddDays(15), "By road"), (savedQuotation.BillType, savedQuotation.DueDate, savedQuotation.DispatchThrough));
        }
        // The quotation becomes a saved sales order, and that order keeps the edited quantity of
        // 3.
        var order = await _engine.SaveSalesOrder(await conversion.ConvertQuotationsToSalesOrder([quotation.Id]));
        Assert.Equal(3m, Assert.Single(order.Items).Qty);
        var invoiceDto = await conversion.ConvertOrdersToSalesInvoice([order.Id]);
        // Fills the expiry only where the order line brought none, since the quotation never had
        // one.
        invoiceDto.Items[0].ExpiryDate ??= Today.AddYears(2);
        invoiceDto.DocumentSeriesId = SalesSeries();
        var fromOrder = await _engine.SaveSalesInvoice(invoiceDto);
        // Only the invoice takes stock: 15 − 3 = 12, because the quotation and the order moved
        // none.
        Assert.Equal(12m, (await BatchAsync(product, "CV1")).ClosingQty);
        Assert.Equal(fromOrder.NetTotal, (await PostingsAsync(fromOrder.InvoiceNo)).Where(p => p.PartyId == customer).Sum(p => p.DebitAmount));
        // Reuses the DTO as an edit of the saved invoice, now pointing at the never-purchased
        // batch CV9.
        invoiceDto.Id = fromOrder.Id;
        invoiceDto.Items[0].BatchNo = "CV9";
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.UpdateSalesInvoice(invoiceDto));
        // The refused edit leaves the batch at 12, and the order's status read below is still
        // fulfilled.
        Assert.Equal(12m, (await BatchAsync(product, "CV1")).ClosingQty);

        // Stays open until the method ends and is reused for the reads after the minus-line bill
        // is saved and deleted. Each of those queries goes to the database, so it sees rows
        // committed later.
        await using var year = Year();
        // The challan billed above is marked converted.
        Assert.Equal(ChallanStatus.Converted, (await year.SalesChallans.AsNoTracking().SingleAsync(c => c.Id == challan.Id)).Status);
        // The order invoiced in full is marked fully fulfilled.
        Assert.Equal(OrderStatus.FullyFulfilled, (await year.SalesOrders.AsNoTracking().SingleAsync(o => o.Id == order.Id)).Status);

        // A challan billed with a second, minus line of the same challan item: deleting the bill
        // gives the challan back all that the bill converted.
        var minusChallan = await _engine.SaveSalesChallan(new SalesChallanDto { ChallanDate = Today, PartyId = customer,
            Items = [new SalesChallanItemDto { ProductId = product, BatchNo = "CV1", ExpiryDate = Today.AddYears(2), Qty = 2, Rate = 80, GSTRate = 12 }] });
        // A fresh 2-unit challan is converted and given the preselected sales series.
        var minusDto = await conversion.ConvertChallansToSalesInvoice([minusChallan.Id]);
        minusDto.DocumentSeriesId = SalesSeries();
        var billed = minusDto.Items[0];
        // The minus line copies the billed line's source links, so both lines tie back to the same
        // challan item; the bill converts 2 − 1 = 1 net.
        minusDto.Items.Add(new SalesInvoiceItemDto { ProductId = product, BatchNo = "CV1", ExpiryDate = billed.ExpiryDate, Qty = -1, Rate = 80, GSTRate = 12,
            SourceItemId = billed.SourceItemId, SourceDocumentId = billed.SourceDocumentId, SourceChallanNo = billed.SourceChallanNo });
        // Saves the bill and deletes it at once; only what the delete gives back to the challan is
        // checked.
        await _engine.DeleteSalesInvoice((await _engine.SaveSalesInvoice(minusDto)).Id);
        var minusLine = await year.SalesChallanItems.AsNoTracking().SingleAsync(i => i.SalesChallanId == minusChallan.Id);
        // All that the bill converted is given back: nothing converted, and all 2 units pending
        // again.
        Assert.Equal((0m, 2m), (minusLine.ConvertedQty, minusLine.PendingQty));
        // With nothing converted, the challan returns to open.
        Assert.Equal(ChallanStatus.Open, (await year.SalesChallans.AsNoTracking().SingleAsync(c => c.Id == minusChallan.Id)).Status);
    }

    // Jobs: SalesQuotation converted into a sales invoice: a line quoted in cases of 10 is billed in
    // cases of 10.
    [Fact]
    public async Task QuotationIntoInvoice_KeepsTheLinePacking()
    {
        // Nothing is purchased, because a quotation needs no stock.
        await JobServices.SignInAsync(_services);
        var (customer, _, product) = await CreateMastersAsync("SPQ");
        // The line is quoted as 2 cases of 10 at 800 a case.
        var quotation = await _engine.SaveSalesQuotation(new SalesQuotationDto { QuotationDate = Today, PartyId = customer,
            Items = [new SalesQuotationItemDto { ProductId = product, BatchNo = "QP1", Qty = 2, Rate = 800, GSTRate = 12, ConversionFactor = 10 }] });
        // Converts straight from quotation to invoice, with no order in between.
        var invoice = await _services.GetRequiredService<IDocumentConversionService>().ConvertQuotationsToSalesInvoice([quotation.Id]);
        // The invoice line keeps factor 10, so it is billed in cases as quoted rather than in
        // single units.
        Assert.Equal(10m, Assert.Single(invoice.Items).ConversionFactor);
    }

    // Jobs: SalesReturnChallan (save: salable stock back, edit, delete; a converted challan is
    // not deleted), CreditNote (the challan converted into a sales return: customer credited,
    // stock not moved twice).
    [Fact]
    public async Task SalesReturnChallan_SaveEditConvertToCreditNote_AndDelete()
    {
        // Signs in before any engine call.
        await JobServices.SignInAsync(_services);
        var (customer, supplier, product) = await CreateMastersAsync("SP2");
        // Purchases 10 units; the sale of 5 below leaves 5 in RC1.
        await PurchaseAsync(supplier, product, "RC1", 10, "SUP-SP2");
        await _engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = Today, PartyId = customer, DocumentSeriesId = SalesSeries(),
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "RC1", ExpiryDate = Today.AddYears(2),
                Qty = 5, Rate = 80, GSTRate = 12, Mrp = 100 }],
        });

        // A 2-unit return marked salable, so it goes back into stock when the challan is saved.
        var dto = new SalesReturnChallanDto
        {
            ChallanDate = Today, PartyId = customer, Reason = "Excess supply",
            Items = [new SalesReturnChallanItemDto { ProductId = product, BatchNo = "RC1", ExpiryDate = Today.AddYears(2),
                Qty = 2, Rate = 80, GSTRate = 12, Mrp = 100, ReturnDisposition = SalesReturnDisposition.Salable }],
        };
        // 5 + 2 = 7.
        var challan = await _engine.SaveSalesReturnChallan(dto);
        Assert.Equal(7m, (await BatchAsync(product, "RC1")).ClosingQty);
        dto.Id = challan.Id;
        dto.Items[0].Qty = 3;
        await _engine.UpdateSalesReturnChallan(dto);
        // The edit from 2 to 3 gives 5 + 3 = 8, so the old 2 are reversed before the new 3 are
        // added.
        Assert.Equal(8m, (await BatchAsync(product, "RC1")).ClosingQty);
        // A return challan moves stock but posts nothing to the ledger.
        Assert.Empty(await PostingsAsync(challan.ChallanNo));

        var conversion = _services.GetRequiredService<IDocumentConversionService>();
        // Builds a sales return DTO from the challan, with the same reason set on it.
        var returnDto = await conversion.ConvertReturnChallansToSalesReturn([challan.Id]);
        returnDto.Reason = "Excess supply";
        var creditNote = await _engine.SaveSalesReturn(returnDto);
        // The credit note moves no stock, because the challan already brought the 3 back; the
        // batch stays at 8.
        Assert.Equal(8m, (await BatchAsync(product, "RC1")).ClosingQty);
        // The full net amount is credited to the customer.
        Assert.Equal(268.80m, creditNote.NetAmount); // 3 x 80 = 240 + GST 12% 28.80
        Assert.Equal(creditNote.NetAmount, (await PostingsAsync(creditNote.NoteNo)).Where(p => p.PartyId == customer).Sum(p => p.CreditAmount));
        await using (var year = Year())
            Assert.Equal(ChallanStatus.Converted, (await year.SalesReturnChallans.AsNoTracking().SingleAsync(c => c.Id == challan.Id)).Status);
        // Once converted, the return challan refuses deletion.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.DeleteSalesReturnChallan(challan.Id));

        // Clearing Id and ChallanNo makes the same DTO save a second, new challan of 3 instead of
        // editing the first.
        dto.Id = null;
        dto.ChallanNo = null;
        var second = await _engine.SaveSalesReturnChallan(dto);
        // 8 + 3 = 11.
        Assert.Equal(11m, (await BatchAsync(product, "RC1")).ClosingQty);
        await _engine.DeleteSalesReturnChallan(second.Id);
        // Deleting the unconverted challan takes its 3 back out, returns the batch to 8, and
        // removes the row.
        Assert.Equal(8m, (await BatchAsync(product, "RC1")).ClosingQty);
        await using (var year = Year())
            Assert.False(await year.SalesReturnChallans.AnyAsync(c => c.Id == second.Id));
    }

    // Jobs: PurchaseChallan (save: stock in, edit, delete; converted into a purchase invoice:
    // supplier credited, no second stock-in, challan converted).
    [Fact]
    public async Task PurchaseChallan_SaveEditDelete_AndConvertToInvoice()
    {
        // Signs in before any engine call.
        await JobServices.SignInAsync(_services);
        var (_, supplier, product) = await CreateMastersAsync("SP3");
        // A purchase challan brings stock in by itself; no invoice comes first.
        var dto = new PurchaseChallanDto
        {
            ChallanDate = Today, PartyId = supplier,
            Items = [new PurchaseChallanItemDto { ProductId = product, BatchNo = "PC1", ExpiryDate = Today.AddYears(2),
                Qty = 10, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
        };
        var challan = await _engine.SavePurchaseChallan(dto);
        // Saving the challan alone creates the 10 in PC1.
        Assert.Equal(10m, (await BatchAsync(product, "PC1")).ClosingQty);
        dto.Id = challan.Id;
        dto.Items[0].Qty = 8;
        await _engine.UpdatePurchaseChallan(dto);
        // The edit sets the batch to 8, and the challan, like the return challan, posts nothing to
        // the ledger.
        Assert.Equal(8m, (await BatchAsync(product, "PC1")).ClosingQty);
        Assert.Empty(await PostingsAsync(challan.ChallanNo));

        // Converts to a purchase invoice; the supplier's bill number and date are added before
        // saving.
        var invoiceDto = await _services.GetRequiredService<IDocumentConversionService>().ConvertChallansToPurchaseInvoice([challan.Id]);
        invoiceDto.PartyBillNo = "SUP-SP3";
        invoiceDto.PartyBillDate = Today;
        var invoice = await _engine.SavePurchaseInvoice(invoiceDto);
        // The invoice adds no second stock-in, so the batch stays at 8, not 16.
        Assert.Equal(8m, (await BatchAsync(product, "PC1")).ClosingQty);
        Assert.Equal(invoice.NetTotal, (await PostingsAsync(invoice.InvoiceNo)).Where(p => p.PartyId == supplier).Sum(p => p.CreditAmount));
        // 8 x 50 = 400, plus 12% GST of 48, gives 448, which is credited to the supplier.
        Assert.Equal(448m, invoice.NetTotal);
        await using (var year = Year())
            Assert.Equal(ChallanStatus.Converted, (await year.PurchaseChallans.AsNoTracking().SingleAsync(c => c.Id == challan.Id)).Status);

        // Clearing Id and ChallanNo turns the DTO into a new challan, on a new batch so its stock
        // is read apart from PC1.
        dto.Id = null;
        dto.ChallanNo = null;
        dto.Items[0].BatchNo = "PC2";
        var second = await _engine.SavePurchaseChallan(dto);
        Assert.Equal(8m, (await BatchAsync(product, "PC2")).ClosingQty);
        await _engine.DeletePurchaseChallan(second.Id);
        // Deleting the unconverted challan takes its 8 units back out.
        Assert.Equal(0m, (await BatchAsync(product, "PC2")).ClosingQty);
    }

    // Jobs: PurchaseOrder (save, edit, delete — no stock; dispatch-through kept; converted into a
    // purchase invoice: stock in, supplier credited, order fulfilled and no longer deletable).
    [Fact]
    public async Task PurchaseOrder_SaveEditDelete_AndConvertToInvoice()
    {
        // Signs in before any engine call.
        await JobServices.SignInAsync(_services);
        var (_, supplier, product) = await CreateMastersAsync("SP4");
        // Order lines carry no batch or expiry, since an order moves no stock.
        var dto = new PurchaseOrderDto
        {
            OrderDate = Today, PartyId = supplier, DispatchThrough = "Courier",
            Items = [new PurchaseOrderItemDto { ProductId = product, Qty = 6, Rate = 50, GSTRate = 12, Mrp = 100 }],
        };
        // The dispatch value is on the returned order straight after saving.
        var order = await _engine.SavePurchaseOrder(dto);
        Assert.Equal("Courier", order.DispatchThrough);
        dto.Id = order.Id;
        // Id and OrderNo together make the next call an edit of this order.
        dto.OrderNo = order.OrderNo;
        dto.DispatchThrough = "Road";
        dto.Items[0].Qty = 5;
        await _engine.UpdatePurchaseOrder(dto);
        await using (var year = Year())
        {
            var saved = await year.PurchaseOrders.AsNoTracking().Include(o => o.Items).SingleAsync(o => o.Id == order.Id);
            Assert.Equal(5m, Assert.Single(saved.Items).Qty);
            Assert.Equal("Road", saved.DispatchThrough);
            // The product is new to this test, so having no batch at all shows that neither the
            // save nor the edit moved stock.
            Assert.False(await year.StockBatches.AnyAsync(b => b.ProductId == product));
        }

        // Converts the edited order to a purchase invoice. The order had no batch or expiry, so
        // the invoice line is given both, plus the supplier's bill details, before saving.
        var invoiceDto = await _services.GetRequiredService<IDocumentConversionService>().ConvertOrdersToPurchaseInvoice([order.Id]);
        invoiceDto.PartyBillNo = "SUP-SP4";
        invoiceDto.PartyBillDate = Today;
        invoiceDto.Items[0].BatchNo = "PO1";
        invoiceDto.Items[0].ExpiryDate = Today.AddYears(2);
        var invoice = await _engine.SavePurchaseInvoice(invoiceDto);
        // The invoice brings in the edited 5 units.
        Assert.Equal(5m, (await BatchAsync(product, "PO1")).ClosingQty);
        Assert.Equal(invoice.NetTotal, (await PostingsAsync(invoice.InvoiceNo)).Where(p => p.PartyId == supplier).Sum(p => p.CreditAmount));
        await using (var year = Year())
            Assert.Equal(OrderStatus.FullyFulfilled, (await year.PurchaseOrders.AsNoTracking().SingleAsync(o => o.Id == order.Id)).Status);
        // Once the order is fully fulfilled, deleting it is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.DeletePurchaseOrder(order.Id));

        // A cleared copy saves a fresh, unconverted order, which can be deleted and leaves no row
        // behind.
        dto.Id = null;
        dto.OrderNo = null;
        var second = await _engine.SavePurchaseOrder(dto);
        await _engine.DeletePurchaseOrder(second.Id);
        await using (var year = Year())
            Assert.False(await year.PurchaseOrders.AnyAsync(o => o.Id == second.Id));
    }

    // Jobs: PurchaseReturnChallan (save: stock out to the supplier; an edit naming a batch that does
    // not exist is refused and the stock stays; delete: stock back),
    // PendingPurchaseReturnChallanClaims (the challan's claim shown pending, then settled by a
    // supplier credit note on a purchase bill), DebitNote (a challan converted into a purchase
    // return: supplier debited, stock not moved twice).
    [Fact]
    public async Task PurchaseReturnChallan_ClaimSettledOnPurchaseBill_AndConvertedToDebitNote()
    {
        // Signs in before any engine call.
        await JobServices.SignInAsync(_services);
        var (_, supplier, product) = await CreateMastersAsync("SP5");
        // Purchases 10 units into PR1, which three separate challans draw on below.
        await PurchaseAsync(supplier, product, "PR1", 10, "SUP-SP5");
        // Builds a new DTO on each call, so the claimed, converted and dropped challans share no
        // object.
        PurchaseReturnChallanDto Challan(decimal qty) => new()
        {
            ChallanDate = Today, PartyId = supplier, Reason = "Breakage",
            Items = [new PurchaseReturnChallanItemDto { ProductId = product, BatchNo = "PR1", Qty = qty, Rate = 50, GSTRate = 12 }],
        };

        // The return challan takes stock out to the supplier when it is saved: 10 − 3 = 7.
        var claimed = await _engine.SavePurchaseReturnChallan(Challan(3));
        Assert.Equal(7m, (await BatchAsync(product, "PR1")).ClosingQty);
        var reports = _services.GetRequiredService<IReportEngine>();
        var filter = new ReportFilter { FromDate = Today.AddDays(-1), ToDate = Today, PartyId = supplier };
        // Runs the report by its catalog name, then picks this challan's row by number from the
        // rows cast to their report type.
        var pending = Assert.Single((await ReportCatalogService.RunAsync("PendingPurchaseReturnChallanClaims", reports, filter, new ReportRuntimeOptions()))
            .Items.Cast<PendingPurchaseReturnChallanClaimRow>(), r => r.ChallanNo == claimed.ChallanNo);
        // The challan's value is 3 x 50 = 150, plus 12% GST of 18; none of it is settled yet.
        Assert.Equal(168m, pending.PendingAmount); // 3 x 50 = 150 + GST 12% 18

        // This purchase of another batch carries the supplier credit note that settles the whole
        // pending amount of the claimed challan.
        var bill = await _engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = Today, PartyId = supplier, PartyBillNo = "SUP-SP5B", PartyBillDate = Today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "PR2", ExpiryDate = Today.AddYears(2),
                Qty = 4, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
            ChallanClaimSettlements = [new PurchaseReturnChallanSettlementDto { PurchaseReturnChallanId = claimed.Id,
                SupplierCreditNoteNo = "SCN-5", SupplierCreditNoteDate = Today, SettledAmount = pending.PendingAmount }],
        });
        // Calls the same report's engine method directly. The row now shows nothing pending and
        // the settled amount, and names the bill that settled it.
        var settled = Assert.Single((await reports.GeneratePendingPurchaseReturnChallanClaims(filter)), r => r.ChallanNo == claimed.ChallanNo);
        Assert.Equal(0m, settled.PendingAmount);
        Assert.Equal(pending.PendingAmount, settled.SettledAmount);
        Assert.Equal(bill.InvoiceNo, settled.PurchaseInvoiceNo);
        // A challan whose claim is settled on a bill refuses deletion.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.DeletePurchaseReturnChallan(claimed.Id));

        // The second challan takes 2 more: 7 − 2 = 5.
        var converted = await _engine.SavePurchaseReturnChallan(Challan(2));
        Assert.Equal(5m, (await BatchAsync(product, "PR1")).ClosingQty);
        var returnDto = await _services.GetRequiredService<IDocumentConversionService>().ConvertPurchaseReturnChallansToPurchaseReturn([converted.Id]);
        returnDto.Reason = "Breakage";
        // The debit note moves no stock, because the challan already took the 2.
        var debitNote = await _engine.SavePurchaseReturn(returnDto);
        Assert.Equal(5m, (await BatchAsync(product, "PR1")).ClosingQty);
        // 2 x 50 = 100, plus 12 GST, gives 112, which is debited to the supplier.
        Assert.Equal(112m, debitNote.NetAmount);
        Assert.Equal(112m, (await PostingsAsync(debitNote.NoteNo)).Where(p => p.PartyId == supplier).Sum(p => p.DebitAmount));

        var dropped = await _engine.SavePurchaseReturnChallan(Challan(1));
        // The third challan takes 1: 5 − 1 = 4.
        Assert.Equal(4m, (await BatchAsync(product, "PR1")).ClosingQty);
        var edit = Challan(1);
        (edit.Id, edit.Items[0].BatchNo) = (dropped.Id, "PR9");
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.UpdatePurchaseReturnChallan(edit));
        // The refused edit leaves the 1 unit still out.
        Assert.Equal(4m, (await BatchAsync(product, "PR1")).ClosingQty);
        await _engine.DeletePurchaseReturnChallan(dropped.Id);
        // Deleting the unconverted, unsettled challan brings the unit back: 4 + 1 = 5.
        Assert.Equal(5m, (await BatchAsync(product, "PR1")).ClosingQty);
    }

    // Jobs: PurchaseInvoice (edit: stock and supplier credit follow the new quantity; delete: stock
    // out again and the postings removed).
    [Fact]
    public async Task PurchaseInvoice_EditAndDelete_MoveStockAndLedger()
    {
        // Signs in before any engine call.
        await JobServices.SignInAsync(_services);
        var (_, supplier, product) = await CreateMastersAsync("SP12");
        int series;
        // Takes the active purchase-invoice series with the lowest prefix. FirstAsync throws if
        // none exists.
        await using (var year = Year()) // the series the Purchase Invoice screen preselects
            series = await year.DocumentSeries.Where(s => s.IsActive && s.DocumentType == DocumentType.PurchaseInvoice)
                .OrderBy(s => s.Prefix).Select(s => s.Id).FirstAsync();
        var dto = new PurchaseInvoiceDto
        {
            InvoiceDate = Today, PartyId = supplier, PartyBillNo = "SUP-SP12", PartyBillDate = Today, DocumentSeriesId = series,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "PI1", ExpiryDate = Today.AddYears(2),
                Qty = 10, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
        };
        // Saves 10 units of PI1, with the series the screen would preselect.
        var invoice = await _engine.SavePurchaseInvoice(dto);

        dto.Id = invoice.Id;
        dto.InvoiceNo = invoice.InvoiceNo;
        dto.Items[0].Qty = 12;
        // Id and InvoiceNo make this call an edit of the saved invoice.
        var edited = await _engine.UpdatePurchaseInvoice(dto);
        // The batch follows the new quantity: 12, not 10 + 12.
        Assert.Equal(12m, (await BatchAsync(product, "PI1")).ClosingQty);
        // 12 x 50 = 600, plus 12% GST of 72, gives 672, which replaces the supplier's earlier
        // credit.
        Assert.Equal(672m, edited.NetTotal);
        Assert.Equal(672m, (await PostingsAsync(invoice.InvoiceNo)).Where(p => p.PartyId == supplier).Sum(p => p.CreditAmount));

        await _engine.DeletePurchaseInvoice(invoice.Id);
        // The delete takes the 12 back out, removes the postings, and removes the invoice row.
        Assert.Equal(0m, (await BatchAsync(product, "PI1")).ClosingQty);
        Assert.Empty(await PostingsAsync(invoice.InvoiceNo));
        await using (var year = Year())
            Assert.False(await year.PurchaseInvoices.AnyAsync(i => i.Id == invoice.Id));
    }

    // Jobs: PurchaseReturn and DebitNote (purchase return saved, then edited: stock and supplier debit
    // follow; deleted: stock back and the postings removed).
    [Fact]
    public async Task DebitNote_EditAndDelete_MoveStockAndLedger()
    {
        // Signs in before any engine call.
        await JobServices.SignInAsync(_services);
        var (_, supplier, product) = await CreateMastersAsync("SP6");
        await PurchaseAsync(supplier, product, "DN1", 10, "SUP-SP6");
        // A purchase return works straight from the batch, with no challan; its lines carry no
        // expiry.
        var dto = new PurchaseReturnDto
        {
            NoteDate = Today, PartyId = supplier, Reason = "Short expiry",
            Items = [new PurchaseReturnItemDto { ProductId = product, BatchNo = "DN1", Qty = 2, Rate = 50, GSTRate = 12 }],
        };
        var note = await _engine.SavePurchaseReturn(dto);
        // 10 − 2 = 8.
        Assert.Equal(8m, (await BatchAsync(product, "DN1")).ClosingQty);

        dto.Id = note.Id;
        dto.Items[0].Qty = 4;
        // The Id makes this an edit: the old 2 are restored and 4 taken, so 10 − 4 = 6.
        var edited = await _engine.UpdatePurchaseReturn(dto);
        Assert.Equal(6m, (await BatchAsync(product, "DN1")).ClosingQty);
        // 4 x 50 = 200, plus 12% GST of 24, gives 224, which is debited to the supplier.
        Assert.Equal(224m, edited.NetAmount);
        Assert.Equal(224m, (await PostingsAsync(note.NoteNo)).Where(p => p.PartyId == supplier).Sum(p => p.DebitAmount));

        await _engine.DeletePurchaseReturn(note.Id);
        // The delete brings all 4 back to 10 and removes the note's postings.
        Assert.Equal(10m, (await BatchAsync(product, "DN1")).ClosingQty);
        Assert.Empty(await PostingsAsync(note.NoteNo));
    }

    // Jobs: ExtraSchemeClaim (sales lines with claimable free quantity listed), SchemeClaim (save
    // from those lines, edit, delete; refused while settled), PendingSchemeClaims (claim pending,
    // then partly settled through a purchase bill).
    [Fact]
    public async Task SchemeClaim_FromExtraSchemeSales_PendingThenSettledOnPurchaseBill()
    {
        // Signs in before any engine call.
        await JobServices.SignInAsync(_services);
        var (customer, supplier, product) = await CreateMastersAsync("SP7");
        int division;
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            // Takes the division with the lowest Id and attaches the product to it, so queries
            // filtered by that division find this product's sale.
            division = await master.CompanyDivisions.OrderBy(d => d.Id).Select(d => d.Id).FirstAsync();
            await master.Products.Where(p => p.Id == product).ExecuteUpdateAsync(s => s.SetProperty(p => p.CompanyDivisionId, division));
        }
        // Puts 20 units into SC1.
        await PurchaseAsync(supplier, product, "SC1", 20, "SUP-SP7");
        // Sells 10 plus 2 free, all 2 of them claimable, so the batch loses 12: 20 − 12 = 8.
        var sale = await _engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = Today, PartyId = customer, DocumentSeriesId = SalesSeries(),
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "SC1", ExpiryDate = Today.AddYears(2),
                Qty = 10, FreeQty = 2, ClaimFreeQty = 2, Rate = 80, GSTRate = 12, Mrp = 100, PurchaseRate = 50, SaleRate1 = 80 }],
        });
        Assert.Equal(8m, (await BatchAsync(product, "SC1")).ClosingQty);

        var reports = _services.GetRequiredService<IReportEngine>();
        var filter = new ReportFilter { FromDate = Today.AddDays(-1), ToDate = Today };
        // Keeps only the data row of this product from the report's display rows.
        var extra = (await ReportCatalogService.RunAsync("ExtraSchemeClaim", reports, filter, new ReportRuntimeOptions()))
            .Items.Cast<ReportDisplayRow>().Single(r => r.ProductId == product && r.RowKind == ReportRowKind.Data);
        Assert.Equal(sale.InvoiceNo, extra.DocumentNo);
        Assert.Equal(2m, extra.FreeQty);
        // The row's net is the 2 free units valued at 50 each.
        Assert.Equal(100m, extra.NetTotal);

        // Lists this division's unclaimed sales lines of the product; exactly one is expected.
        var lines = await _services.GetRequiredService<ExtraSchemeClaimQueryService>().GetExtraSchemeSalesLinesAsync(
            Today.AddDays(-1), Today, new ExtraSchemeClaimQueryFilter { CompanyDivisionId = division, UnclaimedOnly = true, ProductIds = [product] });
        var line = Assert.Single(lines);
        // Copies the sales line into a claim line. The amount is the claimable free quantity times
        // Pts, and the asserted 100 is 2 x 50.
        var dto = new SchemeClaimDto
        {
            ClaimDate = Today, CompanyDivisionId = division, FromDate = Today.AddDays(-1), ToDate = Today,
            Items = [new SchemeClaimItemDto { SourceSalesInvoiceItemId = line.SourceSalesInvoiceItemId, SourceSalesInvoiceId = line.SourceSalesInvoiceId,
                PartyId = line.PartyId, InvoiceNo = line.InvoiceNo, InvoiceDate = line.InvoiceDate, ProductId = product, BatchNo = line.BatchNo,
                Qty = line.Qty, FreeQty = line.FreeQty, ClaimFreeQty = line.ClaimFreeQty, Mrp = line.Mrp, Pts = line.Pts, Ptr = line.Ptr,
                ClaimAmount = line.ClaimFreeQty * line.Pts }],
        };
        var claim = await _engine.SaveSchemeClaim(dto);
        Assert.Equal(100m, claim.ClaimAmount);
        dto.Id = claim.Id;
        dto.Remarks = "Q3 scheme";
        // The Id turns this into an edit that changes only the remarks.
        await _engine.UpdateSchemeClaim(dto);
        // After the claim, the sales line no longer appears among the unclaimed lines.
        Assert.Empty(await _services.GetRequiredService<ExtraSchemeClaimQueryService>().GetExtraSchemeSalesLinesAsync(
            Today.AddDays(-1), Today, new ExtraSchemeClaimQueryFilter { CompanyDivisionId = division, UnclaimedOnly = true, ProductIds = [product] }));
        var pending = Assert.Single(await reports.GeneratePendingSchemeClaims(filter), r => r.ClaimNo == claim.ClaimNo);
        Assert.Equal(100m, pending.PendingAmount);

        // A purchase bill from the supplier settles 40 of the 100 claimed.
        var bill = await _engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = Today, PartyId = supplier, PartyBillNo = "SUP-SP7B", PartyBillDate = Today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "SC2", ExpiryDate = Today.AddYears(2),
                Qty = 5, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
            SchemeClaimSettlements = [new SchemeClaimSettlementDto { SchemeClaimId = claim.Id, SettledAmount = 40 }],
        });
        // The report run by name shows 100 − 40 = 60 still pending, and names the settling bill.
        var partly = Assert.Single((await ReportCatalogService.RunAsync("PendingSchemeClaims", reports, filter, new ReportRuntimeOptions()))
            .Items.Cast<PendingSchemeClaimRow>(), r => r.ClaimNo == claim.ClaimNo);
        Assert.Equal(60m, partly.PendingAmount);
        Assert.Equal(bill.InvoiceNo, partly.PurchaseInvoiceNo);
        await using (var year = Year())
            Assert.Equal(PurchaseReturnChallanClaimStatus.Partial, (await year.SchemeClaims.AsNoTracking().SingleAsync(c => c.Id == claim.Id)).ClaimStatus);
        // A claim with any settlement refuses deletion.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.DeleteSchemeClaim(claim.Id));

        // Reversing the bill's scheme settlements frees the claim, so the next delete succeeds and
        // removes it.
        await _engine.ReverseSchemeClaimSettlementsForInvoiceAsync(bill.Id);
        await _engine.DeleteSchemeClaim(claim.Id);
        await using (var year = Year())
            Assert.False(await year.SchemeClaims.AnyAsync(c => c.Id == claim.Id));
    }

    // Jobs: ExpiryReturn (self expiry / breakage entry: save takes the batch out of stock, edit
    // changes the quantity, an edit naming a batch that does not exist is refused and the stock and
    // pool stay; its return-to-supplier pool is issued on a purchase return challan
    // and then the entry cannot be deleted; once the challan is gone, delete puts the stock back).
    [Fact]
    public async Task ExpiryReturn_SaveEditDelete_MovesStockAndFeedsSupplierReturn()
    {
        // Signs in before any engine call.
        await JobServices.SignInAsync(_services);
        var (_, supplier, product) = await CreateMastersAsync("SP8");
        await PurchaseAsync(supplier, product, "EX1", 10, "SUP-SP8");
        // The disposition chosen both takes the quantity out of the batch and puts it into the
        // return-to-supplier pool.
        var dto = new SelfExpiryEntryDto
        {
            EntryDate = Today, ExpiryUpToMonth = Today.Month, ExpiryUpToYear = Today.Year, Remarks = "Breakage",
            Items = [new SelfExpiryEntryItemDto { ProductId = product, BatchNo = "EX1", ExpiryDate = Today.AddYears(2),
                Qty = 3, Rate = 50, AvailableQty = 10, Disposition = SelfExpiryDisposition.StockLessAndRtsPool }],
        };
        var entry = await _engine.SaveSelfExpiryEntry(dto);
        // 10 − 3 = 7.
        Assert.Equal(7m, (await BatchAsync(product, "EX1")).ClosingQty);

        dto.Id = entry.Id;
        dto.Items[0].Qty = 2;
        await _engine.UpdateSelfExpiryEntry(dto);
        // The edit restores the 3 and takes 2: 10 − 2 = 8.
        Assert.Equal(8m, (await BatchAsync(product, "EX1")).ClosingQty);
        dto.Items[0].BatchNo = "EX9";
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.UpdateSelfExpiryEntry(dto));
        // The edit to the never-purchased batch EX9 is refused, and the batch stays at 8.
        Assert.Equal(8m, (await BatchAsync(product, "EX1")).ClosingQty);
        SelfExpiryPoolEntry pool;
        await using (var year = Year())
        {
            // The entry still holds its single line of 2, and the pool row below still holds 2 as
            // well.
            Assert.Equal(2m, Assert.Single((await year.SelfExpiryEntries.AsNoTracking().Include(e => e.Items).SingleAsync(e => e.Id == entry.Id)).Items).Qty);
            pool = await year.SelfExpiryPoolEntries.AsNoTracking().SingleAsync(p => p.SelfExpiryEntryId == entry.Id);
            Assert.Equal(2m, pool.Qty);
        }

        // The challan draws its 2 units from the pool row, not from the batch.
        var toSupplier = await _engine.SavePurchaseReturnChallan(new PurchaseReturnChallanDto
        {
            ChallanDate = Today, PartyId = supplier, Reason = "Expired",
            Items = [new PurchaseReturnChallanItemDto { ProductId = product, BatchNo = "EX1", Qty = 2, Rate = 50, GSTRate = 12,
                SourceDisposition = PurchaseReturnSourceDisposition.FromSelfExpiryPool, SourceSelfExpiryPoolEntryId = pool.Id }],
        });
        // The batch stays at 8, since the self-expiry entry already took those units out; only the
        // pool row records them as issued.
        Assert.Equal(8m, (await BatchAsync(product, "EX1")).ClosingQty);
        await using (var year = Year())
            Assert.Equal(2m, (await year.SelfExpiryPoolEntries.AsNoTracking().SingleAsync(p => p.Id == pool.Id)).IssuedQty);
        // While its pool quantity is issued on a challan, the entry refuses deletion.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.DeleteSelfExpiryEntry(entry.Id));

        // Deleting the challan leaves the batch at 8, because the challan never moved batch stock.
        await _engine.DeletePurchaseReturnChallan(toSupplier.Id);
        Assert.Equal(8m, (await BatchAsync(product, "EX1")).ClosingQty);
        await _engine.DeleteSelfExpiryEntry(entry.Id);
        // Deleting the entry puts its 2 back: 8 + 2 = 10, and removes the entry.
        Assert.Equal(10m, (await BatchAsync(product, "EX1")).ClosingQty);
        await using (var year = Year())
            Assert.False(await year.SelfExpiryEntries.AnyAsync(e => e.Id == entry.Id));
    }

    // Jobs: PurchaseBillImport (an AIOCD CSV bill read, staged, mapped to the product, marked
    // ready, turned into a purchase invoice: stock in, supplier credited, import transferred;
    // the same file again is refused).
    [Fact]
    public async Task PurchaseBillImport_CsvBill_BecomesPurchaseInvoice()
    {
        // Signs in before any engine call.
        await JobServices.SignInAsync(_services);
        var (_, supplier, product) = await CreateMastersAsync("SP9");
        // A unique temporary file name; the finally block deletes the file however the test ends.
        var file = Path.Combine(Path.GetTempPath(), $"obtavex-import-{Guid.NewGuid():N}.csv");
        // Starts the 30 fields of the item line as empty strings, so fields not set come out as
        // nothing between commas.
        var t = new string[30];
        Array.Fill(t, "");
        (t[0], t[4], t[5], t[6], t[8], t[9], t[10], t[11], t[12], t[15], t[21], t[22], t[23], t[24], t[25]) =
            ("T", "I-SP9", "Item SP9", "10s", "IM1", Today.AddYears(2).ToString("ddMMyyyy"), "80", "50", "100", "6", "300", "6", "18", "6", "18");
        // A header line carrying the bill number, one item line, and a trailer with 336. The
        // assertions below expect batch IM1 with 6 units and a net of 336.
        await File.WriteAllTextAsync(file, $"H,SUPPLIER,BILL-SP9,{Today:ddMMyyyy}\n{string.Join(",", t)}\nF,336\n", Encoding.UTF8);
        try
        {
            var imports = _services.GetRequiredService<PurchaseBillImportService>();
            var extraction = _services.GetRequiredService<PurchaseBillDocumentExtractor>()
                .Extract(await File.ReadAllBytesAsync(file), "text/csv", Path.GetFileName(file), []);
            Assert.Equal("BILL-SP9", extraction.BillNumber);
            // Stages the import with the extraction already made.
            var staged = await imports.CreateFromFileAsync(file, extraction);

            var draft = imports.Get(staged.Id);
            draft.PartyId = supplier;
            // With the supplier set, automatic mapping matches the single item line to this test's
            // product.
            imports.AutoMap(draft);
            Assert.Equal(product, Assert.Single(draft.Items).ProductId);
            imports.MarkReady(draft);
            // The staged import must be claimable for purchase before a purchase draft is built
            // from it.
            Assert.True(imports.ClaimForPurchase(staged.Id));
            var invoiceDto = imports.BuildPurchaseDraft(staged.Id);
            var invoice = await _engine.SavePurchaseInvoice(invoiceDto);
            // Links the staged import to the saved invoice, marking it transferred.
            imports.MarkTransferred(staged.Id, invoice.Id);

            Assert.Equal(6m, (await BatchAsync(product, "IM1")).ClosingQty);
            Assert.Equal(336m, invoice.NetTotal);
            Assert.Equal(336m, (await PostingsAsync(invoice.InvoiceNo)).Where(p => p.PartyId == supplier).Sum(p => p.CreditAmount));
            var stored = imports.Get(staged.Id);
            Assert.Equal(PurchaseBillImportStatus.Transferred, stored.Status);
            Assert.Equal(invoice.Id, stored.PurchaseInvoiceId);
            Assert.Contains(imports.GetList(), r => r.Id == staged.Id && r.Status == PurchaseBillImportStatus.Transferred);
            // Staging the same file again is refused, as is deleting a transferred import.
            await Assert.ThrowsAsync<InvalidOperationException>(() => imports.CreateFromFileAsync(file));
            Assert.Throws<InvalidOperationException>(() => imports.Delete(staged.Id));
        }
        finally
        {
            File.Delete(file);
        }
    }

    // Jobs: PurchaseBillImport of a CSV bill giving each line's taxable amount and GST rate but no rate column
    // (taxable 500 at 12 %: net 560).
    [Fact]
    public void PurchaseBillImport_LineTaxableAndGstRate_GiveTheNet()
    {
        // Uses no sign-in and no database: only the extractor runs, on CSV bytes whose header row
        // names the columns.
        var extraction = _services.GetRequiredService<PurchaseBillDocumentExtractor>().Extract(
            Encoding.UTF8.GetBytes("Item,Qty,Taxable Amount,GST%\nItem SP13,10,500,12\n"), "text/csv", "bill.csv", []);
        // Taxable 500 at 12% GST gives 500 + 60 = 560.
        Assert.Equal(560m, extraction.NetAmount);
    }

    // Jobs: PurchaseExpenseVoucher (save: expense and input GST debited, supplier credited; edit:
    // postings replaced; its delete is WPF code, followed by reading).
    [Fact]
    public async Task PurchaseExpenseVoucher_SaveAndEdit_PostsLedger()
    {
        // Signs in before any engine call.
        await JobServices.SignInAsync(_services);
        var (_, supplier, _) = await CreateMastersAsync("SP10");
        var accounting = _services.GetRequiredService<IAccountingEngine>();
        // Builds an 18% voucher split into two 9% halves. For 1000 taxable, the halves are 90
        // each, GST is 180, and the net is 1180.
        PurchaseExpenseVoucher Voucher(decimal taxable) => new()
        {
            VoucherDate = Today, PartyId = supplier, IsGSTApplicable = true, Narration = "Courier",
            SubTotal = taxable, CGSTAmount = taxable * 0.09m, SGSTAmount = taxable * 0.09m, TotalGSTAmount = taxable * 0.18m,
            NetAmount = taxable * 1.18m,
            Items = [new PurchaseExpenseVoucherItem { Description = "Courier", Qty = 1, Rate = taxable, TaxableAmount = taxable,
                GSTRate = 18, CGSTAmount = taxable * 0.09m, SGSTAmount = taxable * 0.09m, GSTAmount = taxable * 0.18m, NetAmount = taxable * 1.18m }],
        };

        PurchaseExpenseVoucher saved;
        // Saves the voucher through its own context, which is disposed before the accounting
        // engine posts it.
        await using (var year = Year())
            saved = await AccountVoucherPersistenceHelper.SaveExpenseVoucherAsync(year, Voucher(1000), null, null);
        await AccountVoucherPersistenceHelper.RepostExpenseVoucherAsync(accounting, saved, null, null);
        var postings = await PostingsAsync(saved.VoucherNo);
        Assert.Equal(1180m, postings.Where(p => p.PartyId == supplier).Sum(p => p.CreditAmount));
        // The postings balance, with expense and input GST on the debit side against the
        // supplier's credit.
        Assert.Equal(postings.Sum(p => p.DebitAmount), postings.Sum(p => p.CreditAmount));

        await using (var year = Year())
            saved = await AccountVoucherPersistenceHelper.SaveExpenseVoucherAsync(year, Voucher(500), saved.Id, null);
        // The repost passes the supplier's id where the first one passed null.
        await AccountVoucherPersistenceHelper.RepostExpenseVoucherAsync(accounting, saved, supplier, null);
        postings = await PostingsAsync(saved.VoucherNo);
        Assert.Equal(590m, postings.Where(p => p.PartyId == supplier).Sum(p => p.CreditAmount));
        // Total debits are 590, not 1180 + 590, so the repost replaced the first postings rather
        // than adding to them.
        Assert.Equal(590m, postings.Sum(p => p.DebitAmount));
    }
}
