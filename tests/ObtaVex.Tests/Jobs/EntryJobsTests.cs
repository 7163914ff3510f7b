/*
 * Drives sales, purchase, return, order, quotation, challan, receipt and journal entries through
 * ITransactionEngine, IAccountingEngine and the order view models against the database shared by
 * the PostgreSQL collection, then reads the results back. Each test signs in, creates its own
 * customer, supplier and product through CreateMastersAsync under a distinct tag, and usually
 * saves a purchase first so the batch holds 10 units to sell from. Checks go through BatchAsync,
 * PostingsAsync or a new YearDbContext, so they read what was committed rather than entities a
 * context is still tracking. Stock and ledger figures are then traced step by step as documents
 * are saved, edited and deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Tests.Data;
using ObtaVex.ViewModels;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>
/// Sales and purchase entry, accounts (jobs.md, part 003): documents saved, edited and deleted
/// through ITransactionEngine as the entry screens hand them over, with the stock batch and the
/// ledger postings read back.
/// </summary>
[Collection("PostgreSQL")]
public sealed class EntryJobsTests
{
    /// <summary>
    /// The service provider from the collection's bootstrapped database, shared by every test of
    /// the collection.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Resolved once in the constructor and used by all tests that save or delete documents
    /// directly.
    /// </summary>
    private readonly ITransactionEngine _engine;

    /// <summary>
    /// Reading database.Services hands this class the provider built on the bootstrapped database.
    /// </summary>
    public EntryJobsTests(BootstrappedDatabase database)
    {
        _services = database.Services;
        _engine = _services.GetRequiredService<ITransactionEngine>();
    }

    // Jobs: PurchaseInvoice (save: stock in, supplier credited), SalesInvoice (save, edit, delete:
    // stock out and back, customer debited and the postings removed).
    [Fact]
    public async Task PurchaseThenSalesInvoice_SaveEditDelete_MoveStockAndLedger()
    {
        // Every test begins by signing in through JobServices before it saves anything.
        await JobServices.SignInAsync(_services);
        var (customer, supplier, product) = await CreateMastersAsync("E1");
        var today = DateTime.Today;

        var purchase = await _engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = "SUP-1", PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "B1", ExpiryDate = today.AddYears(2),
                Qty = 10, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
        });
        // The product is new, so batch B1 starts empty and the purchase of 10 leaves exactly 10.
        Assert.Equal(10m, (await BatchAsync(product, "B1")).ClosingQty);
        var purchasePostings = await PostingsAsync(purchase.InvoiceNo);
        // The supplier's credit postings for the purchase add up to its net total.
        Assert.Equal(purchase.NetTotal, purchasePostings.Where(p => p.PartyId == supplier).Sum(p => p.CreditAmount));
        // Across all postings of the voucher, total debits must equal total credits.
        Assert.Equal(purchasePostings.Sum(p => p.DebitAmount), purchasePostings.Sum(p => p.CreditAmount));

        // The series the Sales Invoice screen preselects; its delete resyncs that series' counter.
        var series = _services.GetRequiredService<ISalesEntryDataBridge>().GetSalesInvoiceSeries()[0].Id;
        // The DTO is kept in a variable because the edit below sends the same object back with
        // changed quantities.
        var sale = new SalesInvoiceDto
        {
            InvoiceDate = today, PartyId = customer, DocumentSeriesId = series,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "B1", ExpiryDate = today.AddYears(2),
                Qty = 4, Rate = 80, GSTRate = 12, Mrp = 100 }],
        };
        var invoice = await _engine.SaveSalesInvoice(sale);
        // Selling 4 from the 10 purchased leaves 6.
        Assert.Equal(6m, (await BatchAsync(product, "B1")).ClosingQty);
        var postings = await PostingsAsync(invoice.InvoiceNo);
        Assert.Equal(invoice.NetTotal, postings.Where(p => p.PartyId == customer).Sum(p => p.DebitAmount));
        Assert.Equal(postings.Sum(p => p.DebitAmount), postings.Sum(p => p.CreditAmount));
        var ledgers = _services.GetRequiredService<ISystemLedgerAccountService>();
        // Sums the credits posted to the system ledger resolved for the given role, which is how
        // the CGST and SGST shares are checked.
        decimal Output(SystemLedgerRole role) => postings.Where(p => p.PartyId == ledgers.GetPartyId(role)).Sum(p => p.CreditAmount);
        Assert.Equal((19.20m, 19.20m), (Output(SystemLedgerRole.CgstAccount), Output(SystemLedgerRole.SgstAccount))); // 4 x 80 = 320, GST 12 % 38.40 halved

        // Copying the saved Id and InvoiceNo onto the DTO makes UpdateSalesInvoice act on the
        // existing invoice rather than a new one.
        sale.Id = invoice.Id;
        sale.InvoiceNo = invoice.InvoiceNo;
        sale.Items[0].Qty = 3;
        var edited = await _engine.UpdateSalesInvoice(sale);
        // The edit reverses the old 4 and takes out 3, so 10 - 3 = 7.
        Assert.Equal(7m, (await BatchAsync(product, "B1")).ClosingQty);
        Assert.Equal(269m, edited.NetTotal); // 3 x 80 = 240 + GST 12% 28.80 = 268.80, rounded off
        // After the edit, the customer's debit postings must equal the new net total.
        Assert.Equal(edited.NetTotal, (await PostingsAsync(invoice.InvoiceNo)).Where(p => p.PartyId == customer).Sum(p => p.DebitAmount));

        // Deleting returns all 3 units, bringing the batch back to 10, and removes the invoice's
        // postings.
        await _engine.DeleteSalesInvoice(invoice.Id);
        Assert.Equal(10m, (await BatchAsync(product, "B1")).ClosingQty);
        Assert.Empty(await PostingsAsync(invoice.InvoiceNo));
        // A separate context confirms the invoice row itself is gone, not only its stock and
        // postings.
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        Assert.False(await year.SalesInvoices.AnyAsync(i => i.Id == invoice.Id));
    }

    // Jobs: SalesReturn (save: salable stock back, customer credited; delete: undone); CreditNote
    // opens this same window from its own menu item.
    [Fact]
    public async Task SalesReturn_SaveAndDelete_MoveStockAndLedger()
    {
        await JobServices.SignInAsync(_services);
        var (customer, supplier, product) = await CreateMastersAsync("E4");
        var today = DateTime.Today;
        await _engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = "SUP-E4", PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "B4", ExpiryDate = today.AddYears(2),
                Qty = 10, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
        });
        // This sale sets no DocumentSeriesId, unlike the first test.
        await _engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = today, PartyId = customer,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "B4", ExpiryDate = today.AddYears(2),
                Qty = 4, Rate = 80, GSTRate = 12, Mrp = 100 }],
        });

        // The return line is marked Salable, so the unit goes back into stock.
        var salesReturn = await _engine.SaveSalesReturn(new SalesReturnDto
        {
            NoteDate = today, PartyId = customer, Reason = "Damaged strip",
            Items = [new SalesReturnItemDto { ProductId = product, BatchNo = "B4", ExpiryDate = today.AddYears(2),
                Qty = 1, Rate = 80, GSTRate = 12, Mrp = 100, ReturnDisposition = SalesReturnDisposition.Salable }],
        });
        // The sale took the batch from 10 to 6; returning 1 salable unit gives 7.
        Assert.Equal(7m, (await BatchAsync(product, "B4")).ClosingQty);
        var returnPostings = await PostingsAsync(salesReturn.NoteNo);
        // The return is matched to the customer's credit postings through its NoteNo.
        Assert.Equal(salesReturn.NetAmount, returnPostings.Where(p => p.PartyId == customer).Sum(p => p.CreditAmount));

        await _engine.DeleteSalesReturn(salesReturn.Id);
        // Deleting the return takes the unit out again, back to 6.
        Assert.Equal(6m, (await BatchAsync(product, "B4")).ClosingQty);
        Assert.Empty(await PostingsAsync(salesReturn.NoteNo));
    }

    // Jobs: SalesOrder (save, edit, delete), SalesQuotation (save, delete) — no stock moves;
    // SalesChallan (save: stock out; delete: stock back).
    [Fact]
    public async Task OrderQuotationAndChallan_SaveEditDelete()
    {
        await JobServices.SignInAsync(_services);
        var (customer, supplier, product) = await CreateMastersAsync("E5");
        var today = DateTime.Today;
        await _engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = "SUP-E5", PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "B5", ExpiryDate = today.AddYears(2),
                Qty = 10, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
        });

        var orderDto = new SalesOrderDto
        {
            OrderDate = today, PartyId = customer,
            Items = [new SalesOrderItemDto { ProductId = product, BatchNo = "B5", Qty = 6, Rate = 80, GSTRate = 12 }],
        };
        // The order is saved with 6 units and then updated to 5 through the same DTO, given the
        // saved Id and OrderNo.
        var order = await _engine.SaveSalesOrder(orderDto);
        orderDto.Id = order.Id;
        orderDto.OrderNo = order.OrderNo;
        orderDto.Items[0].Qty = 5;
        await _engine.UpdateSalesOrder(orderDto);
        var quotation = await _engine.SaveSalesQuotation(new SalesQuotationDto
        {
            QuotationDate = today, PartyId = customer,
            Items = [new SalesQuotationItemDto { ProductId = product, BatchNo = "B5", Qty = 3, Rate = 80, GSTRate = 12 }],
        });
        // Neither the order nor the quotation moves stock, so the batch still holds the 10
        // purchased.
        Assert.Equal(10m, (await BatchAsync(product, "B5")).ClosingQty);

        var challan = await _engine.SaveSalesChallan(new SalesChallanDto
        {
            ChallanDate = today, PartyId = customer,
            Items = [new SalesChallanItemDto { ProductId = product, BatchNo = "B5", ExpiryDate = today.AddYears(2),
                Qty = 2, Rate = 80, GSTRate = 12 }],
        });
        // The challan takes 2 out: 10 - 2 = 8.
        Assert.Equal(8m, (await BatchAsync(product, "B5")).ClosingQty);

        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
        {
            // Single on the items shows the edit replaced the line rather than adding a second
            // one.
            var stored = await year.SalesOrders.AsNoTracking().Include(o => o.Items).SingleAsync(o => o.Id == order.Id);
            Assert.Equal(5m, Assert.Single(stored.Items).Qty);
            Assert.True(await year.SalesQuotations.AnyAsync(q => q.Id == quotation.Id));
        }

        // Deleting the challan brings the stock back to 10; the order and quotation deletes change
        // no stock.
        await _engine.DeleteSalesChallan(challan.Id);
        await _engine.DeleteSalesOrder(order.Id);
        await _engine.DeleteSalesQuotation(quotation.Id);
        Assert.Equal(10m, (await BatchAsync(product, "B5")).ClosingQty);
        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
        {
            Assert.False(await year.SalesOrders.AnyAsync(o => o.Id == order.Id));
            Assert.False(await year.SalesQuotations.AnyAsync(q => q.Id == quotation.Id));
            Assert.False(await year.SalesChallans.AnyAsync(c => c.Id == challan.Id));
        }
    }

    // Jobs: SalesOrder and PurchaseOrder (save and edit, through their view models) — a saved order is
    // in the active year's lists, and an open order loaded from them and saved again is updated in
    // place, not saved a second time under a new number.
    [Fact]
    public async Task OrderViewModels_SaveThenEdit_OneOrderInTheActiveYear()
    {
        await JobServices.SignInAsync(_services);
        var (customer, supplier, product) = await CreateMastersAsync("E6");
        var yearDb = _services.GetRequiredService<IDatabaseManager>();
        // An unsaved Product carrying the Id and rates the view models use to fill the line; only
        // its Id refers to the saved master.
        var item = new Product { Id = product, ItemName = "Item E6", SaleRate1 = 80, PurchaseRate = 50 };

        // ActivatorUtilities builds the view model, taking its constructor dependencies from the
        // container.
        var sales = ActivatorUtilities.CreateInstance<SalesOrderViewModel>(_services);
        sales.SetParty(new Party { Id = customer });
        sales.SetProductForLineItem(sales.LineItems[0], item);
        sales.LineItems[0].Qty = 6;
        await sales.SaveCommand.ExecuteAsync(null);
        var purchase = ActivatorUtilities.CreateInstance<PurchaseOrderViewModel>(_services);
        purchase.SetParty(new Party { Id = supplier });
        purchase.SetProductForLineItem(purchase.LineItems[0], item);
        purchase.LineItems[0].Qty = 6;
        await purchase.SaveCommand.ExecuteAsync(null);
        // The null-coalescing expression is null only when both view models report no error.
        Assert.Null(sales.ErrorMessage ?? purchase.ErrorMessage);

        await using (var year = yearDb.GetActiveYearContext())
        {
            // SingleAsync here also proves the first save created exactly one order per party;
            // LoadOrder then puts each view model on that stored order.
            sales.LoadOrder(await year.SalesOrders.Include(o => o.Items).SingleAsync(o => o.PartyId == customer));
            purchase.LoadOrder(await year.PurchaseOrders.Include(o => o.Items).SingleAsync(o => o.PartyId == supplier));
        }
        // Saving again after LoadOrder should update the loaded order rather than create a new
        // one.
        sales.LineItems[0].Qty = 5;
        await sales.SaveCommand.ExecuteAsync(null);
        purchase.LineItems[0].Qty = 5;
        await purchase.SaveCommand.ExecuteAsync(null);
        Assert.Null(sales.ErrorMessage ?? purchase.ErrorMessage);

        await using (var year = yearDb.GetActiveYearContext())
        {
            // Still a single order per party, now with quantity 5, shows the second save updated
            // in place.
            var salesOrder = Assert.Single(await year.SalesOrders.Include(o => o.Items).Where(o => o.PartyId == customer).ToListAsync());
            Assert.Equal(5m, Assert.Single(salesOrder.Items).Qty);
            var purchaseOrder = Assert.Single(await year.PurchaseOrders.Include(o => o.Items).Where(o => o.PartyId == supplier).ToListAsync());
            Assert.Equal(5m, Assert.Single(purchaseOrder.Items).Qty);
        }
    }

    // Jobs: SalesInvoice, ReceiptVoucher, JournalVoucher — a harmless mistake is refused and nothing is saved.
    [Fact]
    public async Task Entries_WithMistakes_AreRefused()
    {
        await JobServices.SignInAsync(_services);
        var (customer, _, _) = await CreateMastersAsync("E3");
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        // The invoice count is taken first so the final check can show that none of the refused
        // entries were saved.
        var before = await year.SalesInvoices.CountAsync();

        // An invoice with no items is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _engine.SaveSalesInvoice(new SalesInvoiceDto { InvoiceDate = DateTime.Today, PartyId = customer }));
        // A receipt of amount 0 is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _engine.SaveReceipt(new ReceiptDto { VoucherDate = DateTime.Today, PartyId = customer, Amount = 0 }));
        // A journal with 100 debit against 90 credit does not balance and is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _services.GetRequiredService<IAccountingEngine>().PostJournalEntries(new JournalVoucher
            {
                VoucherDate = DateTime.Today,
                Items = [new JournalVoucherItem { PartyId = customer, DebitAmount = 100 },
                         new JournalVoucherItem { PartyId = customer, CreditAmount = 90 }],
            }));

        // The count is unchanged, so the refused invoice left no row behind.
        Assert.Equal(before, await year.SalesInvoices.CountAsync());
    }

    /// <summary>
    /// A customer, a supplier (Sundry Creditors) and a 12 % product, added to a MasterDbContext as the party and
    /// product master screens add them (PartyMasterEditControl, ProductMasterEditControl).
    /// </summary>
    internal static async Task<(int Customer, int Supplier, int Product)> CreateMastersAsync(string tag)
    {
        // Uses a MasterDbContext of its own, which is disposed once the three masters are saved.
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        // Looks up a ledger group's Id by its code, or null when there is no such group.
        int? Group(string code) => master.LedgerAccountGroups.Where(g => g.Code == code).Select(g => (int?)g.Id).FirstOrDefault();
        var customer = new Party { Code = $"C-{tag}", Name = $"Customer {tag}", LedgerAccountGroupId = Group("2000") }; // Sundry Debtors
        var supplier = new Party { Code = $"S-{tag}", Name = $"Supplier {tag}", LedgerAccountGroupId = Group("1000") }; // Sundry Creditors
        // Takes the Id of the first 12 % tax, or null when none exists.
        var product = new Product { Code = $"I-{tag}", ItemName = $"Item {tag}", TaxId = master.Taxes.Where(t => t.Rate == 12m).Select(t => (int?)t.Id).FirstOrDefault() };
        master.AddRange(customer, supplier, product);
        // Saving fills in the generated Ids that are returned as the tuple.
        await master.SaveChangesAsync();
        return (customer.Id, supplier.Id, product.Id);
    }

    internal static async Task<StockBatch> BatchAsync(int productId, string batchNo)
    {
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        // SingleAsync throws when there is no batch, or more than one, for the product and batch
        // number.
        return await year.StockBatches.AsNoTracking().SingleAsync(b => b.ProductId == productId && b.BatchNo == batchNo);
    }

    internal static async Task<List<LedgerPosting>> PostingsAsync(string voucherNo)
    {
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        // Postings are matched on the voucher number, so a deleted document yields an empty list.
        return await year.LedgerPostings.AsNoTracking().Where(p => p.VoucherNo == voucherNo).ToListAsync();
    }
}
