using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>
/// Accounts and banking (jobs.md, part 003): vouchers, notes, interest, cheques, deposit slips and
/// reconciliation through the services their screens hand over to, with the ledger postings and
/// cheque states read back.
/// </summary>
[Collection("PostgreSQL")]
public sealed class AccountsBankingJobsTests
{
    /// <summary>
    /// Root provider from the shared fixture; services such as the system ledger lookup behind Bank
    /// are resolved from it on each use.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ITransactionEngine _engine;
    private readonly IChequeBankingEngine _cheques;

    /// <summary>
    /// xUnit supplies the fixture of the "PostgreSQL" collection, so every class in that collection
    /// works on the same database and they do not run in parallel.
    /// </summary>
    public AccountsBankingJobsTests(BootstrappedDatabase database)
    {
        _services = database.Services;
        _engine = _services.GetRequiredService<ITransactionEngine>();
        _cheques = _services.GetRequiredService<IChequeBankingEngine>();
    }

    /// <summary>
    /// Resolved again on each read, so tests copy it into a local before using it repeatedly.
    /// </summary>
    private int Bank => _services.GetRequiredService<ISystemLedgerAccountService>().GetPartyId(SystemLedgerRole.BankAccount);

    // Jobs: ReceiptVoucher (in cash against the customer's pending bill: party credited, cash debited,
    // the bill's pending amount falls; delete: postings removed, the bill pending again), PaymentVoucher
    // (by cheque: party debited, bank credited, the leaf recorded in the cheque register against the
    // payment; delete: postings removed).
    [Fact]
    public async Task BillWiseReceiptAndChequePayment_SaveAndDelete()
    {
        await JobServices.SignInAsync(_services);
        // Masters get the suffix in their names; the printing test later expects the supplier to
        // be called "Supplier AB2".
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync("AB5");
        var today = DateTime.Today;
        // Puts 10 units into batch B-AB5, which the sale of 5 below draws from.
        await _engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = "SUP-AB5", PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "B-AB5", ExpiryDate = today.AddYears(2),
                Qty = 10, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
        });
        var invoice = await _engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = today, PartyId = customer,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "B-AB5", ExpiryDate = today.AddYears(2), Qty = 5, Rate = 80, GSTRate = 12, Mrp = 100 }],
        });
        // Built directly over the database manager rather than taken from the container.
        var bills = new OutstandingBillService(_services.GetRequiredService<IDatabaseManager>());
        // Reads the invoice's receivable bill afresh on each call; Single fails if the bill is
        // missing or appears twice.
        async Task<decimal> PendingAsync() => (await bills.GetReceivableBillsAsync(customer)).Single(b => b.BillNo == invoice.InvoiceNo).PendingAmount;
        Assert.Equal(invoice.NetTotal, await PendingAsync());

        // A receipt of 100 allocated to the invoice's bill, so the pending amount must drop by
        // exactly 100.
        var receipt = await _engine.SaveReceipt(new ReceiptDto
        {
            VoucherDate = today, PartyId = customer, Amount = 100, Mode = PaymentMode.Cash,
            BillAllocations = [new BillAllocationDto { BillNumber = invoice.InvoiceNo, BillDate = today, AllocatedAmount = 100 }],
        });
        Assert.Equal(invoice.NetTotal - 100, await PendingAsync());
        var cash = _services.GetRequiredService<ISystemLedgerAccountService>().GetPartyId(SystemLedgerRole.CashAccount);
        var receiptPostings = await EntryJobsTests.PostingsAsync(receipt.VoucherNo);
        // Both sides of the receipt are checked together: 100 credited to the customer and 100
        // debited to cash.
        Assert.Equal((100m, 100m), (receiptPostings.Where(p => p.PartyId == customer).Sum(p => p.CreditAmount),
            receiptPostings.Where(p => p.PartyId == cash).Sum(p => p.DebitAmount)));
        // Deleting must undo both effects: the bill pending at its full NetTotal again and no
        // postings left under the voucher number.
        await _engine.DeleteReceiptVoucher(receipt.Id);
        Assert.Equal(invoice.NetTotal, await PendingAsync());
        Assert.Empty(await EntryJobsTests.PostingsAsync(receipt.VoucherNo));

        // ChequeNo 559001 must be unique in the year database, because the leaf is found by number
        // alone with SingleAsync.
        var payment = await _engine.SavePayment(new PaymentDto
            { VoucherDate = today, PartyId = supplier, Amount = 400, Mode = PaymentMode.Cheque, ChequeNo = "559001", BankPartyId = Bank, CashBankAmount = 400 });
        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
        {
            var leaf = await year.ChequeInstruments.AsNoTracking().SingleAsync(c => c.ChequeNo == "559001");
            // The register leaf must be Issued, linked to this payment's id and carry its 400.
            Assert.Equal((ChequeDirection.Issued, payment.Id, 400m), (leaf.Direction, leaf.LinkedVoucherId, leaf.Amount));
        }
        var paymentPostings = await EntryJobsTests.PostingsAsync(payment.VoucherNo);
        Assert.Equal((400m, 400m), (paymentPostings.Where(p => p.PartyId == supplier).Sum(p => p.DebitAmount),
            paymentPostings.Where(p => p.PartyId == Bank).Sum(p => p.CreditAmount)));
        // Only the postings are checked after the delete.
        await _engine.DeletePaymentVoucher(payment.Id);
        Assert.Empty(await EntryJobsTests.PostingsAsync(payment.VoucherNo));
    }

    // Jobs: JournalVoucher (save: balanced lines posted; delete: postings removed), AccountAdjustment
    // (interest on the customer's balance posted as one journal; posting again replaces it; a re-post by
    // the Operator, who may not delete journals, is refused and keeps the old journal recorded).
    [Fact]
    public async Task JournalAndInterestAdjustment_PostReplaceAndDelete()
    {
        await JobServices.SignInAsync(_services);
        var (customer, supplier, _) = await EntryJobsTests.CreateMastersAsync("AB3");
        var today = DateTime.Today;
        // A balanced 10,000 transfer: customer debited, supplier credited; this gives the customer
        // the debit balance the interest is worked on.
        var journal = await _engine.SaveJournal(new JournalDto
        {
            VoucherDate = today, Narration = "Transfer AB3",
            Items = [new JournalItemDto { PartyId = customer, DebitAmount = 10000 },
                     new JournalItemDto { PartyId = supplier, CreditAmount = 10000 }],
        });
        var postings = await EntryJobsTests.PostingsAsync(journal.VoucherNo);
        Assert.Equal(10000m, postings.Where(p => p.PartyId == customer).Sum(p => p.DebitAmount));
        Assert.Equal(10000m, postings.Where(p => p.PartyId == supplier).Sum(p => p.CreditAmount));

        var adjustments = new AccountAdjustmentService(_services.GetRequiredService<IDatabaseManager>(), _engine);
        // Sets the customer's interest figure to 12, which the calculation below uses as the
        // yearly rate.
        await adjustments.SaveAccountFigureAsync(customer, AccountAdjustmentService.InterestKind, 12m);
        // The period runs from today to today plus 30, counted as 31 days.
        var to = today.AddDays(30);
        var interest = Assert.Single(await adjustments.CalculateInterestAsync(today, to, [customer]));
        Assert.Equal("Charge", interest.Side);
        // 10,000 × 12 % = 1,200 a year; 1,200 × 31 / 365 = 101.9178…, rounded to 101.92.
        Assert.Equal(101.92m, interest.Amount); // 10,000 Dr for 31 days at 12 % a year of 365 days
        // Posted twice on purpose; the single adjustment record read below shows the second post
        // replaced the first.
        await adjustments.PostInterestAsync(today, to, interest);
        await adjustments.PostInterestAsync(today, to, interest);
        // Signs in as the Operator ("001"), who may not delete journals, so the re-post, which has
        // to replace the old journal, throws.
        await JobServices.SignInAsync(_services, "001", "001");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => adjustments.PostInterestAsync(today, to, interest));
        // Back to the default user so the remaining steps run with full rights.
        await JobServices.SignInAsync(_services);

        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
        {
            // Exactly one interest record for the customer must remain after two posts and one
            // refused post.
            var record = await year.AccountAdjustmentVouchers.AsNoTracking()
                .SingleAsync(v => v.Kind == AccountAdjustmentService.InterestKind && v.PartyId == customer);
            Assert.Equal(interest.Amount, record.Amount);
            var interestNo = await year.JournalVouchers.Where(j => j.Id == record.JournalVoucherId).Select(j => j.VoucherNo).SingleAsync();
            Assert.Equal(interest.Amount, (await EntryJobsTests.PostingsAsync(interestNo)).Where(p => p.PartyId == customer).Sum(p => p.DebitAmount));
            // All Journal debits on the customer outside the transfer add up to one interest
            // amount, so the replaced journal left no postings and the refused one added none.
            Assert.Equal(interest.Amount, await year.LedgerPostings.Where(p => p.PartyId == customer && p.VoucherType == "Journal"
                && p.VoucherId != journal.Id).SumAsync(p => p.DebitAmount));
        }

        await _engine.DeleteJournalVoucher(journal.Id);
        Assert.Empty(await EntryJobsTests.PostingsAsync(journal.VoucherNo));
    }

    // Jobs: AccountCreditNote (save for a customer: customer credited; edit: postings replaced),
    // AccountDebitNote (save for a customer: customer debited).
    [Fact]
    public async Task AccountCreditAndDebitNote_SaveEditRepost()
    {
        await JobServices.SignInAsync(_services);
        var (customer, _, _) = await EntryJobsTests.CreateMastersAsync("AB4");
        var accounting = _services.GetRequiredService<IAccountingEngine>();
        // One context is kept for the saves and the edit below.
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());

        // 1,000 taxable at 12 % gives a net of 1,120, which is the amount credited to the
        // customer.
        var credit = await AccountVoucherPersistenceHelper.SaveCreditNoteAsync(year, CreditNote(customer, 1000), null, null);
        // Saving writes the note; only the repost creates its ledger postings. The third argument
        // is null for a new note and the customer on the edit below.
        await AccountVoucherPersistenceHelper.RepostCreditNoteAsync(accounting, credit, null);
        var postings = await EntryJobsTests.PostingsAsync(credit.NoteNo);
        Assert.Equal(1120m, postings.Where(p => p.PartyId == customer).Sum(p => p.CreditAmount));
        // Postings must balance overall, not only on the customer's side.
        Assert.Equal(postings.Sum(p => p.DebitAmount), postings.Sum(p => p.CreditAmount));

        // Passing the existing id edits the note: the number stays the same and the customer
        // credit becomes 500 × 1.12 = 560.
        var edited = await AccountVoucherPersistenceHelper.SaveCreditNoteAsync(year, CreditNote(customer, 500), credit.Id, null);
        await AccountVoucherPersistenceHelper.RepostCreditNoteAsync(accounting, edited, customer);
        Assert.Equal(credit.NoteNo, edited.NoteNo);
        Assert.Equal(560m, (await EntryJobsTests.PostingsAsync(credit.NoteNo)).Where(p => p.PartyId == customer).Sum(p => p.CreditAmount));

        // 200 taxable at 12 % gives a debit of 224 to the customer.
        var debit = await AccountVoucherPersistenceHelper.SaveDebitNoteAsync(year, DebitNote(customer, 200), null, null);
        await AccountVoucherPersistenceHelper.RepostDebitNoteAsync(accounting, debit, null);
        Assert.Equal(224m, (await EntryJobsTests.PostingsAsync(debit.NoteNo)).Where(p => p.PartyId == customer).Sum(p => p.DebitAmount));
    }

    // Jobs: AdvanceChequeReceived (cheques saved Open, one post-dated), BankDepositSlip (a cheque not
    // yet due is refused; delete: receipt removed, cheque Open again; deposit: receipt posted, cheque
    // Deposited), BankReconciliation (a statement with Dr and Cr columns imported, and a day-first one read
    // day first on a month-first machine; bank posting reconciled, cheque cleared, session saved),
    // ChequeRegister (bounce: the receipt is reversed; deleting the slip afterwards leaves the cheque Bounced).
    [Fact]
    public async Task ReceivedCheques_DepositReconcileAndBounce()
    {
        await JobServices.SignInAsync(_services);
        var (customer, _, _) = await EntryJobsTests.CreateMastersAsync("AB1");
        var today = DateTime.Today;
        var bank = Bank;
        // Saved as "ab1-001" and expected back as "AB1-001", so cheque numbers are stored
        // upper-cased.
        var cheque = await _cheques.SaveAdvanceChequeAsync(new ChequeInstrument
            { Direction = ChequeDirection.Received, ChequeNo = "ab1-001", ChequeDate = today, Amount = 500, PartyId = customer }, true);
        // Dated ten days ahead; this is the post-dated cheque the first deposit attempt trips
        // over.
        var later = await _cheques.SaveAdvanceChequeAsync(new ChequeInstrument
            { Direction = ChequeDirection.Received, ChequeNo = "AB1-002", ChequeDate = today.AddDays(10), Amount = 300, PartyId = customer }, true);
        Assert.Equal(("AB1-001", ChequeStatus.Open), (cheque.ChequeNo, cheque.Status));

        // A slip holding the post-dated cheque is refused as a whole; the next line then deposits
        // the due cheque alone.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _cheques.SaveDepositSlipAsync(today, bank, [cheque.Id, later.Id]));
        var firstSlip = await _cheques.SaveDepositSlipAsync(today, bank, [cheque.Id]);
        // Depositing creates a receipt whose voucher number is kept on the cheque; it is saved
        // here to check that its postings are gone once the slip is deleted.
        var firstReceiptNo = (await ChequeAsync(cheque.Id)).LinkedVoucherNo!;
        await _cheques.DeleteDepositSlipAsync(firstSlip.Id);
        var reopened = await ChequeAsync(cheque.Id);
        Assert.Equal((ChequeStatus.Open, null), (reopened.Status, reopened.DepositSlipId));
        Assert.Empty(await EntryJobsTests.PostingsAsync(firstReceiptNo));

        // The second deposit stands; the post-dated cheque must still be Open afterwards.
        var slip = await _cheques.SaveDepositSlipAsync(today, bank, [cheque.Id]);
        var deposited = await ChequeAsync(cheque.Id);
        Assert.Equal((ChequeStatus.Deposited, slip.Id), (deposited.Status, deposited.DepositSlipId));
        Assert.Equal(ChequeStatus.Open, (await ChequeAsync(later.Id)).Status);
        var postings = await EntryJobsTests.PostingsAsync(deposited.LinkedVoucherNo!);
        Assert.Equal(500m, postings.Where(p => p.PartyId == customer).Sum(p => p.CreditAmount));
        // The bank's 500 debit from this receipt is the posting reconciled against the statement
        // below.
        var bankPosting = Assert.Single(postings, p => p.PartyId == bank && p.DebitAmount == 500m);

        // A unique temporary name, so concurrent runs do not overwrite each other's statement
        // file.
        var statement = Path.Combine(Path.GetTempPath(), $"obtavex-statement-{Guid.NewGuid():N}.csv");
        // The Dr column is empty and Cr holds 500, so the one parsed line carries a CreditAmount
        // of 500.
        await File.WriteAllTextAsync(statement, $"Date,Description,Dr,Cr,Balance\n{today:yyyy-MM-dd},CHQ AB1-001,,500,500\n");
        Assert.Equal(500m, Assert.Single(BankStatementCsvImporter.ParseCsv(statement)).CreditAmount);
        // An Indian bank's day-first statement read on a month-first machine.
        var culture = CultureInfo.CurrentCulture;
        // With en-US, which reads month first, 03/04/2024 must still give 3 April, and 13/04/2024
        // can only be read day first.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        await File.WriteAllTextAsync(statement, "Date,Description,Dr,Cr\n03/04/2024,NEFT,,10\n13/04/2024,NEFT,,20\n");
        Assert.Equal([new DateTime(2024, 4, 3), new DateTime(2024, 4, 13)], BankStatementCsvImporter.ParseCsv(statement).Select(l => l.StatementDate));
        // Puts back the culture the test started with.
        CultureInfo.CurrentCulture = culture;
        File.Delete(statement);
        // Reconciles the bank posting and clears the cheque as separate calls, both dated today;
        // the session saved next only records the match.
        await _cheques.MarkLedgerPostingsReconciledAsync([bankPosting.Id], today);
        await _cheques.MarkChequesClearedAsync([cheque.Id], today);
        var session = await _cheques.SaveReconSessionAsync(new BankReconSession
        {
            OurBankLedgerId = bank, FromDate = today, ToDate = today, ClosingBalanceStatement = 500,
            StatementLines = [new BankReconStatementLine { StatementDate = today, ChequeNo = "AB1-001", CreditAmount = 500,
                MatchedLedgerPostingId = bankPosting.Id, MatchedChequeInstrumentId = cheque.Id, IsMatched = true }],
        });
        Assert.Equal(ChequeStatus.Cleared, (await ChequeAsync(cheque.Id)).Status);
        Assert.True((await EntryJobsTests.PostingsAsync(deposited.LinkedVoucherNo!)).Single(p => p.Id == bankPosting.Id).IsReconciled);
        // Reloads the session with its lines to show the matched cheque id was stored.
        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
            Assert.Equal(cheque.Id, (await year.BankReconSessions.Include(s => s.StatementLines).SingleAsync(s => s.Id == session.Id))
                .StatementLines.Single().MatchedChequeInstrumentId);

        // Bouncing reverses the receipt: the cheque loses its voucher link and the receipt's
        // postings are removed.
        await _cheques.BounceAsync(cheque.Id, "Funds insufficient");
        var bounced = await ChequeAsync(cheque.Id);
        Assert.Equal((ChequeStatus.Bounced, null), (bounced.Status, bounced.LinkedVoucherId));
        Assert.Empty(await EntryJobsTests.PostingsAsync(deposited.LinkedVoucherNo!));
        // Unlike the first slip delete, which reopened the cheque, deleting the slip after a
        // bounce leaves it Bounced.
        await _cheques.DeleteDepositSlipAsync(slip.Id);
        Assert.Equal(ChequeStatus.Bounced, (await ChequeAsync(cheque.Id)).Status);
    }

    // Jobs: AdvanceChequeGiven (the cheque book's next leaf taken and saved, then presented from the
    // register: payment posted; a leaf of a closed book is refused),
    // ChequePrinting (the bank payment's cheque resolved with its payee; amount in words; the print is counted),
    // BlankChequeGiven (security leaves saved blank; a leaf number used twice is refused),
    // ChequeRegister (present, cancel).
    [Fact]
    public async Task IssuedCheques_PresentPrintAndSecurityLeaves()
    {
        await JobServices.SignInAsync(_services);
        var (_, supplier, _) = await EntryJobsTests.CreateMastersAsync("AB2");
        var today = DateTime.Today;
        var bank = Bank;
        // Book with prefix "AB" and leaves 200001 to 200020, so its leaf numbers read like
        // "AB200001".
        var book = await _cheques.CreateChequeBookAsync(bank, "AB", 200001, 200020, 6, "Jobs AB2");
        // The next unused leaf of this book, taken from the availability listing; it is typed as
        // nullable.
        async Task<string?> NextLeafAsync() => (await _cheques.ListChequeBookAvailabilityAsync()).Single(b => b.Book.Id == book.Id).NextLeaf;
        var given = await _cheques.SaveAdvanceChequeAsync(new ChequeInstrument
            { Direction = ChequeDirection.Issued, ChequeNo = (await NextLeafAsync())!, ChequeDate = today, Amount = 750, PartyId = supplier, OurBankLedgerId = bank }, true);
        // Saving the first leaf moves the book's next leaf on from AB200001 to AB200002.
        Assert.Equal(("AB200001", "AB200002"), (given.ChequeNo, await NextLeafAsync()));

        // Presenting an issued cheque posts a payment, marks the cheque Deposited and links it to
        // that voucher.
        var presented = await _cheques.PresentIssuedAsync(given.Id, today);
        Assert.Equal((ChequeStatus.Deposited, (DocumentType?)DocumentType.Payment), (presented.Status, presented.LinkedVoucherType));
        var postings = await EntryJobsTests.PostingsAsync(presented.LinkedVoucherNo!);
        Assert.Equal(750m, postings.Where(p => p.PartyId == supplier).Sum(p => p.DebitAmount));
        Assert.Equal(750m, postings.Where(p => p.PartyId == bank).Sum(p => p.CreditAmount));

        // Both contexts are needed: the payment is in the year database and the payee name is
        // looked up in the master database.
        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            var payment = await year.PaymentVouchers.AsNoTracking().SingleAsync(v => v.Id == presented.LinkedVoucherId);
            var toPrint = PaymentChequePrintHelper.ResolveForVoucher(year, master, payment);
            Assert.Equal((given.Id, "Supplier AB2", 750m), (toPrint.Id, toPrint.PartyName, toPrint.Amount));
        }
        // The cheque print screen's amount in words (AmountToWords is internal to ObtaVex.Windows).
        var words = typeof(PaymentChequePrintHelper).Assembly.GetType("ObtaVex.Windows.AmountToWords")!.GetMethod("Convert")!;
        // 135,750.50 is 1,35,750.50 in lakh grouping, hence "One Lakh Thirty Five Thousand …".
        Assert.Equal("One Lakh Thirty Five Thousand Seven Hundred Fifty Rupees and Fifty Paise Only", words.Invoke(null, [135750.50m]));
        // The count is keyed by the entity name and the cheque's id and number; the stored
        // PrintCount must be 1 after one increment.
        DocumentPrintCountService.TryIncrement(nameof(ChequeInstrument), given.Id, given.ChequeNo);
        Assert.Equal(1, (await ChequeAsync(given.Id)).PrintCount);

        // One template supplies party, bank and date; one blank leaf is saved for each number,
        // with amount 0 and purpose BlankSecurity.
        var leaves = await _cheques.SaveSecurityChequesAsync(
            new ChequeInstrument { PartyId = supplier, OurBankLedgerId = bank, ChequeDate = today }, ["AB2-101", "AB2-102"]);
        foreach (var leaf in leaves)
        {
            var stored = await ChequeAsync(leaf.Id);
            Assert.Equal((ChequePurpose.BlankSecurity, ChequeStatus.Open, 0m), (stored.Purpose, stored.Status, stored.Amount));
        }
        // "ab2-101" matches the saved "AB2-101" once upper-cased, so it is refused as a reused
        // leaf number.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _cheques.SaveAdvanceChequeAsync(new ChequeInstrument
            { Direction = ChequeDirection.Issued, ChequeNo = "ab2-101", ChequeDate = today, Amount = 10, PartyId = supplier, OurBankLedgerId = bank }, true));

        // After closing the book, even its unused leaf AB200005 is refused.
        await _cheques.SetChequeBookClosedAsync(book.Id, true);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _cheques.SaveAdvanceChequeAsync(new ChequeInstrument
            { Direction = ChequeDirection.Issued, ChequeNo = "AB200005", ChequeDate = today, Amount = 10, PartyId = supplier, OurBankLedgerId = bank }, true));

        // Cancels the second security leaf, which must then read back as Cancelled.
        await _cheques.CancelAsync(leaves[1].Id, "Spoilt leaf");
        Assert.Equal(ChequeStatus.Cancelled, (await ChequeAsync(leaves[1].Id)).Status);
    }

    /// <summary>A one-line 12 % customer note as the note screens build it (net = taxable + CGST + SGST).</summary>
    internal static AccountCreditNote CreditNote(int partyId, decimal taxable) => new()
    {
        NoteDate = DateTime.Today, PartyId = partyId, IsForCustomer = true, Reason = "Rate difference",
        SubTotal = taxable, CGSTAmount = taxable * 0.06m, SGSTAmount = taxable * 0.06m, TotalGSTAmount = taxable * 0.12m, NetAmount = taxable * 1.12m,
        Items = [new AccountCreditNoteItem { Description = "Rate difference", Qty = 1, Rate = taxable, TaxableAmount = taxable, GSTRate = 12,
            CGSTAmount = taxable * 0.06m, SGSTAmount = taxable * 0.06m, GSTAmount = taxable * 0.12m, NetAmount = taxable * 1.12m }],
    };

    /// <summary>
    /// Same shape and tax split as CreditNote; 200 taxable gives 12 + 12 of tax and a net of 224.
    /// </summary>
    private static AccountDebitNote DebitNote(int partyId, decimal taxable) => new()
    {
        NoteDate = DateTime.Today, PartyId = partyId, IsForCustomer = true, Reason = "Interest on late payment",
        SubTotal = taxable, CGSTAmount = taxable * 0.06m, SGSTAmount = taxable * 0.06m, TotalGSTAmount = taxable * 0.12m, NetAmount = taxable * 1.12m,
        Items = [new AccountDebitNoteItem { Description = "Interest", Qty = 1, Rate = taxable, TaxableAmount = taxable, GSTRate = 12,
            CGSTAmount = taxable * 0.06m, SGSTAmount = taxable * 0.06m, GSTAmount = taxable * 0.12m, NetAmount = taxable * 1.12m }],
    };

    /// <summary>
    /// Opens a new context on each call, so the row comes from the database and shows what the
    /// engines committed.
    /// </summary>
    private static async Task<ChequeInstrument> ChequeAsync(int id)
    {
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        return await year.ChequeInstruments.AsNoTracking().SingleAsync(c => c.Id == id);
    }
}
