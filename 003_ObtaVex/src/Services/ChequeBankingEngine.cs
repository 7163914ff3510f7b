/*
 * Manages the life of bank cheques. Cheque books are kept in the master database, and cheque
 * leaves (instruments), deposit slips, vouchers and reconciliation sessions are kept in the active
 * financial-year database. Issued leaves are checked against earlier leaves for the same bank and
 * against closed books. A leaf moves from Open to Deposited when a payment, a receipt or a deposit
 * slip posts a voucher through the transaction engine, and the instrument and voucher are then
 * linked both ways. Bounce, cancel, clear and slip delete undo or finish those steps. Each public
 * method opens and disposes its own database contexts.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Holds no database context between calls; every method asks the database manager for new master
/// or year contexts, so no tracked state is shared from one call to the next.
/// </summary>
public sealed class ChequeBankingEngine : IChequeBankingEngine
{
    /// <summary>
    /// Source of every master and active-year context used here; nearly every method opens a
    /// context from it and disposes that context when the method ends.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Posts and deletes the receipt and payment vouchers that presenting, depositing, bouncing and
    /// slip deletion create or reverse.
    /// </summary>
    private readonly ITransactionEngine _transactionEngine;
    /// <summary>
    /// Used only by SaveDepositSlipAsync, to allocate the slip number after all the cheques have
    /// passed validation.
    /// </summary>
    private readonly DocumentNumberService _documentNumberService;

    public ChequeBankingEngine(
        IDatabaseManager databaseManager,
        ITransactionEngine transactionEngine,
        DocumentNumberService documentNumberService)
    {
        _databaseManager = databaseManager;
        _transactionEngine = transactionEngine;
        _documentNumberService = documentNumberService;
    }

    /// <summary>
    /// Runs the master schema upgrade before the read, then returns every book untracked, grouped
    /// by bank ledger and, within each bank, ordered by first leaf number.
    /// </summary>
    public async Task<IReadOnlyList<ChequeBook>> ListChequeBooksAsync()
    {
        using var master = _databaseManager.GetMasterContext();
        MasterDatabaseSchemaUpgrader.EnsureUpToDate(master);
        return await master.ChequeBooks.AsNoTracking()
            .OrderBy(b => b.OurBankLedgerId).ThenBy(b => b.FirstNumber)
            .ToListAsync();
    }

    /// <summary>
    /// Works out for each book how many leaves have been used and which number is next. Used
    /// numbers come from two places in the year database: issued cheque instruments and cheque-mode
    /// payment vouchers for the banks that have books.
    /// </summary>
    public async Task<IReadOnlyList<ChequeBookAvailability>> ListChequeBookAvailabilityAsync()
    {
        var books = await ListChequeBooksAsync();
        // With no books there is nothing to measure, so the year context is never opened.
        if (books.Count == 0) return Array.Empty<ChequeBookAvailability>();
        // Distinct bank ids narrow both year queries to the banks that own at least one book.
        var bankIds = books.Select(b => b.OurBankLedgerId).Distinct().ToArray();
        using var year = _databaseManager.GetActiveYearContext();
        var issued = await year.ChequeInstruments.AsNoTracking()
            .Where(c => c.Direction == ChequeDirection.Issued
                        && c.OurBankLedgerId.HasValue
                        && bankIds.Contains(c.OurBankLedgerId.Value))
            .Select(c => new { BankId = c.OurBankLedgerId!.Value, c.ChequeNo })
            .ToListAsync();
        // Payment voucher numbers are appended to the instrument numbers without removing
        // duplicates, so a payment linked to an instrument can contribute its number twice.
        // IgnoreQueryFilters stops any global filter on payment vouchers from narrowing this list.
        issued.AddRange(await year.PaymentVouchers.AsNoTracking().IgnoreQueryFilters()
            .Where(v => v.Mode == PaymentMode.Cheque && v.BankPartyId.HasValue
                        && bankIds.Contains(v.BankPartyId.Value) && v.ChequeNo != null)
            .Select(v => new { BankId = v.BankPartyId!.Value, ChequeNo = v.ChequeNo! })
            .ToListAsync());
        return books.Select(book =>
        {
            // Each book receives every used number for its bank, including numbers from other
            // books of that bank. ChequeBookNumbering.Availability does the matching against this
            // book's range.
            var (issuedCount, nextNumber) = ChequeBookNumbering.Availability(
                book,
                issued.Where(c => c.BankId == book.OurBankLedgerId).Select(c => c.ChequeNo));
            return new ChequeBookAvailability(book, issuedCount, nextNumber);
        }).ToList();
    }

    /// <summary>
    /// Registers a numbered range of leaves for one bank ledger. Input is validated before any
    /// database work. The bank is then checked, and the overlap test and the insert run in one
    /// serializable transaction.
    /// </summary>
    public async Task<ChequeBook> CreateChequeBookAsync(int bankId, string prefix, long first, long last, int width, string? remark)
    {
        UserAuthorization.EnsureCanCreateTransactions("cheque books");
        // The prefix is normalised before its length check, so the 20-character limit applies to
        // the trimmed upper-case form. A null prefix is not accepted here.
        prefix = prefix.Trim().ToUpperInvariant();
        // The width must hold the last number in full. For example, last 150000 needs width 6 or
        // more, so width 5 is rejected. The 1 to 18 range keeps the width within the digits a long
        // can hold.
        if (bankId <= 0 || prefix.Length > 20 || first <= 0 || last < first || width is < 1 or > 18 || last.ToString(CultureInfo.InvariantCulture).Length > width)
            throw new InvalidOperationException("Select a bank and enter a valid numbered cheque-leaf range and width.");
        // A null remark passes. Otherwise only the trimmed text is measured, which matches the
        // trimmed value stored below.
        if (remark?.Trim().Length > 200) throw new InvalidOperationException("Cheque book remark cannot exceed 200 characters.");

        using var master = _databaseManager.GetMasterContext();
        MasterDatabaseSchemaUpgrader.EnsureUpToDate(master);
        var bank = await master.Parties.AsNoTracking().Include(p => p.LedgerAccountGroup)
            .FirstOrDefaultAsync(p => p.Id == bankId && p.IsActive);
        // The ledger must exist and be active, must not sit in the group with code 1700, and must
        // be among the ids CashBankAccountHelper returns. Failing any of these gives the same
        // message.
        if (bank is null || bank.LedgerAccountGroup?.Code == "1700"
            || !CashBankAccountHelper.GetCashAndBankPartyIds(master).Contains(bankId))
            throw new InvalidOperationException("Select an active bank ledger, not a cash or trading account.");
        // With serializable isolation, no other transaction can add a conflicting row to the range
        // read by the overlap check before this insert commits.
        using var tx = await master.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        // Two ranges overlap when each one starts no later than the other ends. With an existing
        // book 100–199, a new 150–250 passes both tests and is rejected, while 200–299 fails
        // LastNumber >= first and is allowed. A different prefix never conflicts.
        if (await master.ChequeBooks.AnyAsync(b => b.OurBankLedgerId == bankId && b.Prefix == prefix && b.FirstNumber <= last && b.LastNumber >= first))
            throw new InvalidOperationException("This cheque range overlaps an existing book for the same bank.");
        var book = new ChequeBook
        {
            OurBankLedgerId = bankId,
            Prefix = prefix,
            FirstNumber = first,
            LastNumber = last,
            NumberWidth = width,
            Remark = remark?.Trim()
        };
        master.ChequeBooks.Add(book);
        await master.SaveChangesAsync();
        await tx.CommitAsync();
        // The activity log is written only after commit, so a failed insert is never logged. The
        // entry names the book by its formatted first leaf and records the formatted range.
        UserActivityLogWriter.Write("Create", "ChequeBook", book.Id, ChequeBookNumbering.Format(book, book.FirstNumber), $"Bank ledger #{bankId}: {ChequeBookNumbering.Format(book, first)}–{ChequeBookNumbering.Format(book, last)}");
        return book;
    }

    /// <summary>
    /// Sets or clears the closed flag on one book and logs either change. The current value is not
    /// checked first, so closing an already closed book still saves and logs.
    /// </summary>
    public async Task SetChequeBookClosedAsync(int bookId, bool closed)
    {
        UserAuthorization.EnsureCanEditTransactions("cheque books");
        using var master = _databaseManager.GetMasterContext();
        var book = await master.ChequeBooks.FindAsync(bookId)
                   ?? throw new InvalidOperationException("Cheque book not found.");
        // A closed book still appears in lists, but SaveAdvanceChequeAsync and
        // SaveSecurityChequesAsync refuse to record issued leaves whose numbers fall in its range.
        book.IsClosed = closed;
        await master.SaveChangesAsync();
        UserActivityLogWriter.Write("Update", "ChequeBook", book.Id, ChequeBookNumbering.Format(book, book.FirstNumber),
            closed ? "Closed cheque book" : "Reopened cheque book");
    }

    /// <summary>
    /// Creates or edits a single advance or blank security cheque. A draft with isNew set or Id at
    /// zero or below is treated as new and needs create rights; anything else is an edit and needs
    /// edit rights.
    /// </summary>
    public async Task<ChequeInstrument> SaveAdvanceChequeAsync(ChequeInstrument draft, bool isNew)
    {
        if (draft is null) throw new ArgumentNullException(nameof(draft));
        if (isNew || draft.Id <= 0) UserAuthorization.EnsureCanCreateTransactions("advance cheques");
        else UserAuthorization.EnsureCanEditTransactions("advance cheques");

        // Field rules are checked before any context opens, so a bad draft fails without touching
        // the database.
        ValidateInstrument(draft);

        using var year = _databaseManager.GetActiveYearContext();
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
        // The duplicate-leaf check and the final save run in one serializable transaction on the
        // year context. The master-side bank and book checks below are outside it.
        using var issueTx = await year.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        // Stored numbers are compared by upper-casing them in the query, so this upper-case form
        // matches regardless of how a number was first typed.
        var chequeNumber = draft.ChequeNo.Trim().ToUpperInvariant();
        // Applies only to issued cheques with a bank. Every status counts, Cancelled included, and
        // the draft's own Id is excluded so that saving an edit does not collide with itself.
        // Received cheques are not checked for duplicates.
        if (draft.Direction == ChequeDirection.Issued && draft.OurBankLedgerId is { } bankId
            && await year.ChequeInstruments.AsNoTracking().AnyAsync(c =>
                c.Id != draft.Id && c.Direction == ChequeDirection.Issued && c.OurBankLedgerId == bankId && c.ChequeNo.ToUpper() == chequeNumber))
            throw new InvalidOperationException("This bank's cheque leaf number has already been recorded, including cancelled leaves.");
        if (draft.Direction == ChequeDirection.Issued && draft.OurBankLedgerId is { } selectedBank)
        {
            using var master = _databaseManager.GetMasterContext();
            MasterDatabaseSchemaUpgrader.EnsureUpToDate(master);
            var bank = await master.Parties.AsNoTracking().Include(p => p.LedgerAccountGroup)
                .FirstOrDefaultAsync(p => p.Id == selectedBank && p.IsActive);
            if (bank is null || bank.LedgerAccountGroup?.Code == "1700"
                || !CashBankAccountHelper.GetCashAndBankPartyIds(master).Contains(selectedBank))
                throw new InvalidOperationException("Select an active bank ledger, not a cash or trading account.");
            // All books of the bank are loaded and TryMatch is run on each one in memory. A leaf
            // that matches only open books, or no book at all, is accepted.
            if ((await master.ChequeBooks.AsNoTracking().Where(b => b.OurBankLedgerId == selectedBank).ToListAsync())
                .Any(b => b.IsClosed && ChequeBookNumbering.TryMatch(b, chequeNumber, out _)))
                throw new InvalidOperationException("This cheque leaf belongs to a closed book; reopen the book before issuing it.");
        }
        ChequeInstrument entity;
        // New rows start as Open with the current time. Direction and purpose are copied again
        // from the draft below, along with the other fields.
        if (isNew || draft.Id <= 0)
        {
            entity = new ChequeInstrument
            {
                Direction = draft.Direction,
                Purpose = draft.Purpose,
                Status = ChequeStatus.Open,
                CreatedDate = DateTime.Now
            };
            year.ChequeInstruments.Add(entity);
        }
        else
        {
            // Only an Open cheque that is not linked to any voucher can be edited. Once a voucher
            // links it, only the linking flows change it.
            entity = await year.ChequeInstruments.FirstOrDefaultAsync(c => c.Id == draft.Id)
                     ?? throw new InvalidOperationException("Cheque not found.");
            if (entity.Status != ChequeStatus.Open || entity.LinkedVoucherId is not null)
                throw new InvalidOperationException("Only an unposted Open cheque can be edited.");
        }

        // These checks throw before SaveChangesAsync and without committing, so a newly added
        // entity is dropped with the context. Issued drafts already need a bank from
        // ValidateInstrument, so the second check matters only in that it names the blank-security
        // case.
        if (draft.Purpose == ChequePurpose.BlankSecurity && draft.Direction != ChequeDirection.Issued)
            throw new InvalidOperationException("Blank security leaves must be issued cheques.");
        if (draft.Purpose == ChequePurpose.BlankSecurity && (draft.OurBankLedgerId is null or <= 0))
            throw new InvalidOperationException("Our bank ledger is required for a blank security cheque.");
        entity.Direction = draft.Direction;
        entity.Purpose = draft.Purpose;
        entity.ChequeNo = chequeNumber;
        // Both dates are stored without their time part. Status and link fields are not copied
        // from the draft, so an edit cannot change them.
        entity.ChequeDate = draft.ChequeDate.Date;
        entity.MaturityDate = draft.MaturityDate?.Date;
        entity.Amount = draft.Amount;
        entity.PartyId = draft.PartyId;
        // A division id of zero or below is stored as no division.
        entity.CompanyDivisionId = draft.CompanyDivisionId is > 0 ? draft.CompanyDivisionId : null;
        entity.OurBankLedgerId = draft.OurBankLedgerId;
        // Blank texts become null, and longer texts are cut to the column sizes used throughout
        // this class.
        entity.PartyBankName = Truncate(draft.PartyBankName, 200);
        entity.FavouringName = Truncate(draft.FavouringName, 200);
        entity.Remark = Truncate(draft.Remark, 500);
        entity.ModifiedDate = DateTime.Now;

        // Saving before commit gives a new entity its Id, which the caller receives in the
        // returned instance.
        await year.SaveChangesAsync();
        await issueTx.CommitAsync();
        return entity;
    }

    /// <summary>
    /// Records from 1 to 30 blank security leaves for one bank in a single serializable
    /// transaction. Each leaf shares the template's party, date, division and texts and has its own
    /// number. Either all leaves are saved or none are.
    /// </summary>
    public async Task<IReadOnlyList<ChequeInstrument>> SaveSecurityChequesAsync(
        ChequeInstrument template, IReadOnlyList<string> chequeNumbers)
    {
        if (template is null) throw new ArgumentNullException(nameof(template));
        if (chequeNumbers is null || chequeNumbers.Count is < 1 or > 30)
            throw new InvalidOperationException("Save between 1 and 30 security leaves at a time.");
        UserAuthorization.EnsureCanCreateTransactions("advance cheques");

        // A null entry becomes an empty string and is then rejected by the blank check on the next
        // line.
        var numbers = chequeNumbers.Select(n => (n ?? "").Trim().ToUpperInvariant()).ToList();
        // Duplicates are found after normalising. For example, "a1" and " A1 " both become "A1",
        // Distinct leaves one value for two entries, and the batch is rejected.
        if (numbers.Any(string.IsNullOrWhiteSpace) || numbers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != numbers.Count)
            throw new InvalidOperationException("Each security leaf needs its own cheque number.");
        // The caller's template is changed in place into a valid blank-security shape, with zero
        // amount, issued direction and the first number as its cheque number, so that
        // ValidateInstrument can check the shared fields once.
        template.Purpose = ChequePurpose.BlankSecurity;
        template.Direction = ChequeDirection.Issued;
        template.Amount = 0m;
        template.ChequeNo = numbers[0];
        template.CompanyDivisionId = template.CompanyDivisionId is > 0 ? template.CompanyDivisionId : null;
        ValidateInstrument(template);

        using var year = _databaseManager.GetActiveYearContext();
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
        using var issueTx = await year.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        using var master = _databaseManager.GetMasterContext();
        MasterDatabaseSchemaUpgrader.EnsureUpToDate(master);
        // The value is always present here, because ValidateInstrument rejects an issued cheque
        // that has no bank.
        var bankId = template.OurBankLedgerId!.Value;
        var bank = await master.Parties.AsNoTracking().Include(p => p.LedgerAccountGroup)
            .FirstOrDefaultAsync(p => p.Id == bankId && p.IsActive);
        if (bank is null || bank.LedgerAccountGroup?.Code == "1700"
            || !CashBankAccountHelper.GetCashAndBankPartyIds(master).Contains(bankId))
            throw new InvalidOperationException("Select an active bank ledger, not a cash or trading account.");
        // A division id that remains after the clean-up must belong to an active division. Its
        // name is copied onto the template and so onto every leaf.
        if (template.CompanyDivisionId is { } divisionId)
        {
            var division = await master.CompanyDivisions.AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == divisionId && d.IsActive);
            if (division is null)
                throw new InvalidOperationException("Select an active company division, or leave the division blank.");
            template.CompanyDivisionName = division.Name;
        }
        var books = await master.ChequeBooks.AsNoTracking()
            .Where(b => b.OurBankLedgerId == bankId).ToListAsync();
        // Every issued number already stored for this bank, in any status, goes into a
        // case-insensitive set. Duplicates inside the batch were rejected earlier, so Add fails
        // only on a clash with a stored leaf.
        var existing = new HashSet<string>((await year.ChequeInstruments.AsNoTracking()
            .Where(c => c.Direction == ChequeDirection.Issued && c.OurBankLedgerId == bankId)
            .Select(c => c.ChequeNo).ToListAsync()).Select(n => n.ToUpperInvariant()), StringComparer.OrdinalIgnoreCase);
        var saved = new List<ChequeInstrument>(numbers.Count);
        foreach (var number in numbers)
        {
            // A throw partway through the loop leaves earlier leaves added to the context but
            // unsaved. The transaction is never committed, so none of them persist.
            if (!existing.Add(number))
                throw new InvalidOperationException($"Cheque {number} is already recorded for this bank, including cancelled leaves.");
            // Uses the same closed-book test as SaveAdvanceChequeAsync, with the books loaded once
            // for the whole batch.
            if (books.Any(b => b.IsClosed && ChequeBookNumbering.TryMatch(b, number, out _)))
                throw new InvalidOperationException($"Cheque {number} belongs to a closed book. Reopen that book before issuing it.");
            var instrument = new ChequeInstrument
            {
                Direction = ChequeDirection.Issued,
                Purpose = ChequePurpose.BlankSecurity,
                Status = ChequeStatus.Open,
                CreatedDate = DateTime.Now,
                ChequeNo = number,
                ChequeDate = template.ChequeDate.Date,
                Amount = 0m,
                PartyId = template.PartyId,
                CompanyDivisionId = template.CompanyDivisionId,
                OurBankLedgerId = bankId,
                FavouringName = Truncate(template.FavouringName, 200),
                Remark = Truncate(template.Remark, 500),
                ModifiedDate = DateTime.Now,
                PartyName = template.PartyName,
                CompanyDivisionName = template.CompanyDivisionName,
                OurBankName = template.OurBankName
            };
            // The leaves are only tracked here; one SaveChangesAsync after the loop inserts them
            // all inside the transaction.
            year.ChequeInstruments.Add(instrument);
            saved.Add(instrument);
        }
        await year.SaveChangesAsync();
        await issueTx.CommitAsync();
        return saved;
    }

    /// <summary>
    /// Ties a cheque-mode receipt to a received cheque instrument, finding one or creating it, and
    /// writes the instrument's id back onto the stored receipt. A receipt with another mode, or
    /// with a blank cheque number, is ignored.
    /// </summary>
    public async Task LinkFromReceiptAsync(ReceiptVoucher voucher)
    {
        if (voucher == null || voucher.Mode != PaymentMode.Cheque || string.IsNullOrWhiteSpace(voucher.ChequeNo))
            return;

        using var year = _databaseManager.GetActiveYearContext();
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
        var number = voucher.ChequeNo!.Trim().ToUpperInvariant();

        // The receipt's own ChequeInstrumentId is tried first, whatever that instrument's
        // direction or status. An id that finds nothing falls through to the search by party and
        // number.
        ChequeInstrument? instrument = null;
        if (voucher.ChequeInstrumentId is int existingId && existingId > 0)
        {
            instrument = await year.ChequeInstruments.FirstOrDefaultAsync(c => c.Id == existingId);
        }
        // The fallback takes an Open, unlinked received cheque with the same party and number
        // whose bank is either unset or equal to the receipt's bank.
        instrument ??= await year.ChequeInstruments.FirstOrDefaultAsync(c =>
            c.Direction == ChequeDirection.Received && c.PartyId == voucher.PartyId
            && c.ChequeNo.ToUpper() == number && c.Status == ChequeStatus.Open
            && c.LinkedVoucherId == null
            && (!c.OurBankLedgerId.HasValue || c.OurBankLedgerId == voucher.BankPartyId));

        // When nothing matches, a new instrument is created already Deposited on the voucher date.
        // Its purpose is Advance if the receipt has bill allocations, otherwise OnAccount.
        if (instrument == null)
        {
            instrument = new ChequeInstrument
            {
                Direction = ChequeDirection.Received,
                Purpose = voucher.BillAllocations?.Count > 0 ? ChequePurpose.Advance : ChequePurpose.OnAccount,
                Status = ChequeStatus.Deposited,
                DepositedDate = voucher.VoucherDate.Date,
                CreatedDate = DateTime.Now
            };
            year.ChequeInstruments.Add(instrument);
        }

        // The voucher's values overwrite the instrument's number, amount, party, bank and link.
        // See ApplyVoucherToInstrument for when the cheque date is kept.
        ApplyVoucherToInstrument(instrument, voucher.ChequeNo!, voucher.VoucherDate, voucher.NetAmount,
            voucher.PartyId, voucher.BankPartyId, voucher.PartyBankName,
            DocumentType.Receipt, voucher.Id, voucher.VoucherNo);
        // A matched Open cheque becomes Deposited on the voucher date, but a deposit date that is
        // already set is kept.
        if (instrument.Status == ChequeStatus.Open)
        {
            instrument.Status = ChequeStatus.Deposited;
            instrument.DepositedDate ??= voucher.VoucherDate.Date;
        }

        // This first save gives a new instrument its Id, which is needed before it can be written
        // onto the receipt row.
        await year.SaveChangesAsync();

        // The receipt row is read from this context. If it is not found, the instrument still
        // links to the receipt but the receipt does not link back.
        var receiptEntity = await year.ReceiptVouchers.FirstOrDefaultAsync(r => r.Id == voucher.Id);
        if (receiptEntity is not null)
        {
            receiptEntity.ChequeInstrumentId = instrument.Id;
            await year.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Does for issued cheques and payments what LinkFromReceiptAsync does for receipts. In
    /// addition, a matched blank security leaf is turned into a completed cheque.
    /// </summary>
    public async Task LinkFromPaymentAsync(PaymentVoucher voucher)
    {
        if (voucher == null || voucher.Mode != PaymentMode.Cheque || string.IsNullOrWhiteSpace(voucher.ChequeNo))
            return;

        using var year = _databaseManager.GetActiveYearContext();
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
        var number = voucher.ChequeNo!.Trim().ToUpperInvariant();

        ChequeInstrument? instrument = null;
        if (voucher.ChequeInstrumentId is int existingId && existingId > 0)
        {
            instrument = await year.ChequeInstruments.FirstOrDefaultAsync(c => c.Id == existingId);
        }
        // The matching rules are those of the receipt path, but the search is for issued cheques.
        instrument ??= await year.ChequeInstruments.FirstOrDefaultAsync(c =>
            c.Direction == ChequeDirection.Issued && c.PartyId == voucher.PartyId
            && c.ChequeNo.ToUpper() == number && c.Status == ChequeStatus.Open
            && c.LinkedVoucherId == null
            && (!c.OurBankLedgerId.HasValue || c.OurBankLedgerId == voucher.BankPartyId));

        if (instrument == null)
        {
            instrument = new ChequeInstrument
            {
                Direction = ChequeDirection.Issued,
                Purpose = voucher.BillAllocations?.Count > 0 ? ChequePurpose.Advance : ChequePurpose.OnAccount,
                Status = ChequeStatus.Deposited,
                DepositedDate = voucher.VoucherDate.Date,
                // The payment's own creation time marks the leaf as made by it, for its delete.
                CreatedDate = voucher.CreatedDate
            };
            year.ChequeInstruments.Add(instrument);
        }

        // This must run before the purpose change below. While the purpose is still BlankSecurity,
        // ApplyVoucherToInstrument replaces the leaf's date with the payment date.
        ApplyVoucherToInstrument(instrument, voucher.ChequeNo!, voucher.VoucherDate, voucher.NetAmount,
            voucher.PartyId, voucher.BankPartyId, voucher.PartyBankName,
            DocumentType.Payment, voucher.Id, voucher.VoucherNo);
        // A used security leaf takes Advance or OnAccount from the payment's bill allocations, and
        // WasBlankSecurity keeps a record of what it was before.
        if (instrument.Purpose == ChequePurpose.BlankSecurity)
        {
            instrument.Purpose = voucher.BillAllocations?.Count > 0 ? ChequePurpose.Advance : ChequePurpose.OnAccount;
            instrument.WasBlankSecurity = true;
        }
        if (instrument.Status == ChequeStatus.Open)
        {
            instrument.Status = ChequeStatus.Deposited;
            instrument.DepositedDate ??= voucher.VoucherDate.Date;
        }

        // The instrument is saved before the payment row is read, so a new instrument's Id exists
        // by then.
        await year.SaveChangesAsync();

        var paymentEntity = await year.PaymentVouchers.FirstOrDefaultAsync(p => p.Id == voucher.Id);
        if (paymentEntity is not null)
        {
            paymentEntity.ChequeInstrumentId = instrument.Id;
            await year.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Marks one deposited cheque as Cleared on the given date, or on today when no date is given.
    /// </summary>
    public async Task ClearAsync(int instrumentId, DateTime? clearedDate = null)
    {
        UserAuthorization.EnsureCanEditTransactions("cheques");
        using var year = _databaseManager.GetActiveYearContext();
        var instrument = await year.ChequeInstruments.FirstOrDefaultAsync(c => c.Id == instrumentId)
                         ?? throw new InvalidOperationException("Cheque not found.");
        if (instrument.Status == ChequeStatus.Cancelled)
            throw new InvalidOperationException($"Cannot clear a {instrument.Status} cheque.");
        if (instrument.Purpose == ChequePurpose.BlankSecurity)
            throw new InvalidOperationException("A blank security leaf cannot be cleared. Complete it first.");
        // Clearing an already cleared cheque does nothing, so repeated reconciliation marks are
        // harmless. The order matters: Cancelled and blank-security cheques are rejected
        // first.
        if (instrument.Status == ChequeStatus.Cleared)
            return;

        // Open and Bounced cheques reach this check and are refused. Only Deposited cheques are
        // cleared.
        if (instrument.Status != ChequeStatus.Deposited)
            throw new InvalidOperationException("Deposit or present the cheque before clearing it.");

        instrument.Status = ChequeStatus.Cleared;
        // Any time part of the given date is dropped.
        instrument.ClearedDate = (clearedDate?.Date) ?? DateTime.Today;
        instrument.ModifiedDate = DateTime.Now;

        await year.SaveChangesAsync();
    }

    /// <summary>
    /// Marks a cheque Cancelled and optionally replaces its remark. Cleared cheques and cheques
    /// still linked to a voucher are refused. Open, Bounced and unlinked Deposited cheques can be
    /// cancelled.
    /// </summary>
    public async Task CancelAsync(int instrumentId, string? reason = null)
    {
        UserAuthorization.EnsureCanEditTransactions("cheques");
        using var year = _databaseManager.GetActiveYearContext();
        var instrument = await year.ChequeInstruments.FirstOrDefaultAsync(c => c.Id == instrumentId)
                         ?? throw new InvalidOperationException("Cheque not found.");
        if (instrument.Status == ChequeStatus.Cleared)
            throw new InvalidOperationException("Cannot cancel a cleared cheque.");
        if (instrument.LinkedVoucherId is not null && instrument.LinkedVoucherId > 0)
            throw new InvalidOperationException("Cancel/delete the linked voucher first, or bounce after deposit.");

        instrument.Status = ChequeStatus.Cancelled;
        // A blank reason keeps the existing remark, which is still re-trimmed and cut to 500
        // characters.
        instrument.Remark = Truncate(string.IsNullOrWhiteSpace(reason) ? instrument.Remark : reason, 500);
        instrument.ModifiedDate = DateTime.Now;

        await year.SaveChangesAsync();
    }

    /// <summary>
    /// Marks a deposited or cleared cheque as Bounced after deleting the voucher that posted it.
    /// </summary>
    public async Task BounceAsync(int instrumentId, string? reason = null)
    {
        UserAuthorization.EnsureCanEditTransactions("cheques");
        using var year = _databaseManager.GetActiveYearContext();
        var instrument = await year.ChequeInstruments.FirstOrDefaultAsync(c => c.Id == instrumentId)
                         ?? throw new InvalidOperationException("Cheque not found.");
        if (instrument.Status != ChequeStatus.Deposited && instrument.Status != ChequeStatus.Cleared)
            throw new InvalidOperationException("Only deposited/cleared cheques can be bounced.");

        // The linked voucher is deleted before the cheque is marked, so its ledger effect is
        // reversed. If a receipt's delete throws, the cheque stays unchanged.
        if (instrument.LinkedVoucherType == DocumentType.Receipt && instrument.LinkedVoucherId is int receiptId)
        {
            await _transactionEngine.DeleteReceiptVoucher(receiptId);
        }
        else if (instrument.LinkedVoucherType == DocumentType.Payment && instrument.LinkedVoucherId is int paymentId)
        {
            // Unlinked first, so the payment's delete neither removes nor blanks the bounced leaf.
            instrument.LinkedVoucherId = null;
            await year.SaveChangesAsync();
            await _transactionEngine.DeletePaymentVoucher(paymentId);
        }

        // FirstAsync throws if the row no longer exists after the voucher delete.
        instrument = await year.ChequeInstruments.FirstAsync(c => c.Id == instrumentId);
        // Bouncing clears all link, slip, deposit and clearing data. This leaves a cheque with no
        // linked voucher, which CancelAsync will then accept.
        instrument.Status = ChequeStatus.Bounced;
        instrument.BounceDate = DateTime.Today;
        instrument.BounceReason = Truncate(reason, 500);
        instrument.LinkedVoucherId = null;
        instrument.LinkedVoucherNo = null;
        instrument.LinkedVoucherType = null;
        instrument.DepositSlipId = null;
        instrument.DepositedDate = null;
        instrument.ClearedDate = null;
        instrument.ModifiedDate = DateTime.Now;

        await year.SaveChangesAsync();
    }

    /// <summary>
    /// Post an issued advance cheque as the bank payment that releases cash and consumes the leaf.
    /// </summary>
    public async Task<ChequeInstrument> PresentIssuedAsync(int instrumentId, DateTime? presentDate = null)
    {
        // Only an Open, issued, completed cheque with a positive amount and a bank can be
        // presented.
        UserAuthorization.EnsureCanCreateTransactions("advance cheques");
        using var year = _databaseManager.GetActiveYearContext();
        var instrument = await year.ChequeInstruments.FirstOrDefaultAsync(c => c.Id == instrumentId)
                         ?? throw new InvalidOperationException("Cheque not found.");
        if (instrument.Direction != ChequeDirection.Issued)
            throw new InvalidOperationException("Present applies to issued cheques only.");
        if (instrument.Status != ChequeStatus.Open)
            throw new InvalidOperationException("Only Open issued cheques can be presented.");
        if (instrument.Purpose == ChequePurpose.BlankSecurity || instrument.Amount <= 0)
            throw new InvalidOperationException("Complete the blank security cheque in Cheque Register before presenting it.");
        if (instrument.OurBankLedgerId is not > 0)
            throw new InvalidOperationException("Our bank is required to present the cheque.");

        // Presenting defaults to today, and only the date part is used both for the maturity test
        // and for the payment.
        var date = (presentDate ?? DateTime.Today).Date;
        if (!ChequeMaturityRules.IsReady(instrument, date))
            throw new InvalidOperationException("A post-dated cheque cannot be presented before its cheque/maturity date.");
        // The payment carries the instrument's id and is posted through the transaction engine,
        // which saves it with its own logic. The instrument is read and linked only after the
        // payment has been saved.
        var payment = await _transactionEngine.SavePayment(new PaymentDto
        {
            VoucherDate = date,
            PartyId = instrument.PartyId,
            Amount = instrument.Amount,
            Mode = PaymentMode.Cheque,
            ChequeNo = instrument.ChequeNo,
            BankPartyId = instrument.OurBankLedgerId!.Value,
            PartyBankName = instrument.PartyBankName,
            Narration = instrument.Remark ?? $"Advance cheque {instrument.ChequeNo}",
            CashBankAmount = instrument.Amount,
            ChequeInstrumentId = instrument.Id
        });

        // FirstAsync throws if the row no longer exists. The instrument is then set to Deposited
        // on the present date and linked to the new payment.
        instrument = await year.ChequeInstruments.FirstAsync(c => c.Id == instrumentId);
        instrument.Status = ChequeStatus.Deposited;
        instrument.DepositedDate = date;
        instrument.LinkedVoucherType = DocumentType.Payment;
        instrument.LinkedVoucherId = payment.Id;
        instrument.LinkedVoucherNo = payment.VoucherNo;
        instrument.ModifiedDate = DateTime.Now;
        // The link is set on both the returned payment object and the stored payment row. Only the
        // stored row is saved by SaveChangesAsync below.
        payment.ChequeInstrumentId = instrument.Id;
        var paymentEntity = await year.PaymentVouchers.FirstAsync(p => p.Id == payment.Id);
        paymentEntity.ChequeInstrumentId = instrument.Id;
        await year.SaveChangesAsync();
        return instrument;
    }

    /// <summary>
    /// Deposits received Open cheques onto one slip for a bank. The slip is saved first, then one
    /// receipt is posted per cheque, and each instrument is linked in a fresh context.
    /// </summary>
    public async Task<BankDepositSlip> SaveDepositSlipAsync(
        DateTime slipDate,
        int ourBankLedgerId,
        IReadOnlyList<int> chequeInstrumentIds,
        string? narration = null)
    {
        UserAuthorization.EnsureCanCreateTransactions("bank deposit slips");
        if (ourBankLedgerId <= 0)
            throw new InvalidOperationException("Our bank is required.");
        if (chequeInstrumentIds == null || chequeInstrumentIds.Count == 0)
            throw new InvalidOperationException("Select at least one cheque to deposit.");

        using var year = _databaseManager.GetActiveYearContext();
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);

        // Duplicate ids are removed before counting, so a shortfall means unknown ids. For
        // example, [5, 5, 7] becomes [5, 7], and if only 5 exists the counts 1 and 2 differ and
        // the call throws.
        var ids = chequeInstrumentIds.Distinct().ToList();
        var cheques = await year.ChequeInstruments.Where(c => ids.Contains(c.Id)).ToListAsync();
        if (cheques.Count != ids.Count)
            throw new InvalidOperationException("One or more cheques were not found.");

        // Every cheque is checked before anything is written, so a single unsuitable cheque
        // rejects the whole slip.
        foreach (var c in cheques)
        {
            if (c.Direction != ChequeDirection.Received)
                throw new InvalidOperationException($"Cheque {c.ChequeNo} is not a received cheque.");
            if (c.Status != ChequeStatus.Open)
                throw new InvalidOperationException($"Cheque {c.ChequeNo} is not Open.");
            if (!ChequeMaturityRules.IsReady(c, slipDate))
                throw new InvalidOperationException($"Post-dated cheque {c.ChequeNo} cannot be deposited before its cheque/maturity date.");
        }

        // The number is allocated only after validation has passed, so a rejected slip does not
        // take a number.
        var slipNo = _documentNumberService.AllocateNumber(DocumentType.BankDepositSlip, null, null, true);
        // The total is the sum of the cheque amounts, and each line repeats its cheque's amount.
        var slip = new BankDepositSlip
        {
            SlipNo = slipNo,
            SlipDate = slipDate.Date,
            OurBankLedgerId = ourBankLedgerId,
            TotalAmount = cheques.Sum(c => c.Amount),
            Narration = Truncate(narration, 500),
            CreatedDate = DateTime.Now,
            Lines = cheques.Select(c => new BankDepositSlipLine
            {
                ChequeInstrumentId = c.Id,
                Amount = c.Amount
            }).ToList()
        };
        year.BankDepositSlips.Add(slip);
        // Saving here assigns slip.Id, which each instrument stores as its DepositSlipId below.
        await year.SaveChangesAsync();

        foreach (var c in cheques)
        {
            // Each receipt is posted separately. If one fails, the slip and the receipts already
            // posted stay saved.
            var receipt = await _transactionEngine.SaveReceipt(new ReceiptDto
            {
                VoucherDate = slipDate.Date,
                PartyId = c.PartyId,
                Amount = c.Amount,
                Mode = PaymentMode.Cheque,
                ChequeNo = c.ChequeNo,
                BankPartyId = ourBankLedgerId,
                PartyBankName = c.PartyBankName,
                Narration = $"Deposit slip {slip.SlipNo} / Chq {c.ChequeNo}",
                CashBankAmount = c.Amount,
                ChequeInstrumentId = c.Id
            });

            // A new context for each cheque means each instrument is read after its own receipt
            // has been posted.
            using var postYear = _databaseManager.GetActiveYearContext();
            var instrument = await postYear.ChequeInstruments.FirstAsync(x => x.Id == c.Id);
            instrument.Status = ChequeStatus.Deposited;
            instrument.DepositedDate = slipDate.Date;
            instrument.DepositSlipId = slip.Id;
            // The slip's bank replaces whatever bank the received cheque had recorded.
            instrument.OurBankLedgerId = ourBankLedgerId;
            instrument.LinkedVoucherType = DocumentType.Receipt;
            instrument.LinkedVoucherId = receipt.Id;
            instrument.LinkedVoucherNo = receipt.VoucherNo;
            instrument.ModifiedDate = DateTime.Now;
            var receiptEnt = await postYear.ReceiptVouchers.FirstAsync(r => r.Id == receipt.Id);
            receiptEnt.ChequeInstrumentId = instrument.Id;
            await postYear.SaveChangesAsync();
        }

        return slip;
    }

    /// <summary>
    /// Deletes the receipts posted by a slip, returns its cheques to Open, and then removes the
    /// slip.
    /// </summary>
    public async Task DeleteDepositSlipAsync(int slipId)
    {
        UserAuthorization.EnsureCanDeleteTransactions("bank deposit slips");
        using var year = _databaseManager.GetActiveYearContext();
        var slip = await year.BankDepositSlips.Include(s => s.Lines).FirstOrDefaultAsync(s => s.Id == slipId)
                   ?? throw new InvalidOperationException("Deposit slip not found.");

        // Only the slip's own lines decide which cheques are touched.
        var chequeIds = slip.Lines.Select(l => l.ChequeInstrumentId).ToList();
        var cheques = await year.ChequeInstruments.Where(c => chequeIds.Contains(c.Id)).ToListAsync();
        foreach (var c in cheques)
        {
            if (c.LinkedVoucherType == DocumentType.Receipt && c.LinkedVoucherId is int receiptId)
            {
                // Receipts are deleted through the transaction engine, one per cheque that still
                // links to one.
                await _transactionEngine.DeleteReceiptVoucher(receiptId);
            }
        }

        // A second context reads the slip and cheques fresh, after the receipt deletes.
        using var year2 = _databaseManager.GetActiveYearContext();
        var slip2 = await year2.BankDepositSlips.Include(s => s.Lines).FirstAsync(s => s.Id == slipId);
        foreach (var c in await year2.ChequeInstruments.Where(x => slip2.Lines.Select(l => l.ChequeInstrumentId).Contains(x.Id)).ToListAsync())
        {
            // Cheques go back to Open so they can be put on another slip. Bounced or cancelled
            // cheques keep their status.
            if (c.Status == ChequeStatus.Bounced || c.Status == ChequeStatus.Cancelled) continue;
            c.Status = ChequeStatus.Open;
            c.DepositSlipId = null;
            c.DepositedDate = null;
            c.LinkedVoucherId = null;
            c.LinkedVoucherNo = null;
            c.LinkedVoucherType = null;
            c.ModifiedDate = DateTime.Now;
        }

        // The slip is removed in the same save that resets the cheques.
        year2.BankDepositSlips.Remove(slip2);
        await year2.SaveChangesAsync();
    }

    /// <summary>
    /// Creates or replaces a bank reconciliation session together with all its statement lines.
    /// </summary>
    public async Task<BankReconSession> SaveReconSessionAsync(BankReconSession session)
    {
        UserAuthorization.EnsureCanCreateTransactions("bank reconciliation");
        if (session == null) throw new ArgumentNullException(nameof(session));
        if (session.OurBankLedgerId <= 0)
            throw new InvalidOperationException("Bank ledger is required.");

        using var year = _databaseManager.GetActiveYearContext();
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);

        BankReconSession entity;
        // An Id of zero or below means a new session with the current creation time.
        if (session.Id <= 0)
        {
            entity = new BankReconSession { CreatedDate = DateTime.Now };
            year.BankReconSessions.Add(entity);
        }
        else
        {
            entity = await year.BankReconSessions.Include(s => s.StatementLines)
                         .FirstOrDefaultAsync(s => s.Id == session.Id)
                     ?? throw new InvalidOperationException("Reconciliation session not found.");
            // On an update, every stored statement line is deleted, and the full list from the
            // caller is inserted again below.
            year.BankReconStatementLines.RemoveRange(entity.StatementLines);
            entity.StatementLines.Clear();
        }

        entity.OurBankLedgerId = session.OurBankLedgerId;
        entity.FromDate = session.FromDate.Date;
        entity.ToDate = session.ToDate.Date;
        entity.OpeningBalance = session.OpeningBalance;
        entity.ClosingBalanceBook = session.ClosingBalanceBook;
        entity.ClosingBalanceStatement = session.ClosingBalanceStatement;
        entity.Remark = Truncate(session.Remark, 200);
        entity.ModifiedDate = DateTime.Now;

        // Lines are copied field by field without their Ids, so every line is inserted as a new
        // row. A null list saves the session with no lines.
        entity.StatementLines = (session.StatementLines ?? new List<BankReconStatementLine>()).Select(l =>
            new BankReconStatementLine
            {
                StatementDate = l.StatementDate.Date,
                ChequeNo = Truncate(l.ChequeNo, 50),
                Narration = Truncate(l.Narration, 500),
                DebitAmount = l.DebitAmount,
                CreditAmount = l.CreditAmount,
                Balance = l.Balance,
                MatchedLedgerPostingId = l.MatchedLedgerPostingId,
                MatchedChequeInstrumentId = l.MatchedChequeInstrumentId,
                IsMatched = l.IsMatched
            }).ToList();

        await year.SaveChangesAsync();
        return entity;
    }

    /// <summary>
    /// Flags each given ledger posting as reconciled on the date part of reconciledOn. A null or
    /// empty list returns without opening a context.
    /// </summary>
    public async Task MarkLedgerPostingsReconciledAsync(IReadOnlyList<int> ledgerPostingIds, DateTime reconciledOn)
    {
        if (ledgerPostingIds == null || ledgerPostingIds.Count == 0)
            return;

        using var year = _databaseManager.GetActiveYearContext();
        // Ids with no matching posting are skipped without error.
        var postings = await year.LedgerPostings.Where(p => ledgerPostingIds.Contains(p.Id)).ToListAsync();
        foreach (var posting in postings)
        {
            posting.IsReconciled = true;
            posting.ReconciledOn = reconciledOn.Date;
        }

        await year.SaveChangesAsync();
    }

    /// <summary>
    /// Clears each distinct cheque through ClearAsync, one context and one save per cheque. A
    /// failure stops the loop and leaves the cheques already cleared saved.
    /// </summary>
    public async Task MarkChequesClearedAsync(IReadOnlyList<int> chequeInstrumentIds, DateTime clearedOn)
    {
        if (chequeInstrumentIds == null || chequeInstrumentIds.Count == 0)
            return;

        foreach (var id in chequeInstrumentIds.Distinct())
            await ClearAsync(id, clearedOn);
    }

    /// <summary>
    /// Copies a voucher's cheque details and link onto an instrument; the callers then save.
    /// </summary>
    private static void ApplyVoucherToInstrument(
        ChequeInstrument instrument,
        string chequeNo,
        DateTime voucherDate,
        decimal amount,
        int partyId,
        int? bankPartyId,
        string? partyBankName,
        DocumentType voucherType,
        int voucherId,
        string voucherNo)
    {
        instrument.ChequeNo = chequeNo.Trim().ToUpperInvariant();
        // A new instrument, or a blank security leaf, takes the voucher date as its cheque date.
        // An existing completed cheque keeps its own date, so a matched post-dated cheque keeps
        // the date written on it.
        if (instrument.Id <= 0 || instrument.Purpose == ChequePurpose.BlankSecurity)
            instrument.ChequeDate = voucherDate.Date;
        instrument.Amount = amount;
        instrument.PartyId = partyId;
        // The bank is set even when the voucher has none, which clears any bank on the instrument.
        instrument.OurBankLedgerId = bankPartyId;
        instrument.PartyBankName = Truncate(partyBankName, 200);
        instrument.LinkedVoucherType = voucherType;
        instrument.LinkedVoucherId = voucherId;
        instrument.LinkedVoucherNo = voucherNo;
        instrument.ModifiedDate = DateTime.Now;
    }

    /// <summary>
    /// Shared field rules for advance and security cheques, checked before any database work.
    /// </summary>
    private static void ValidateInstrument(ChequeInstrument draft)
    {
        if (string.IsNullOrWhiteSpace(draft.ChequeNo))
            throw new InvalidOperationException("Cheque number is required.");
        // A blank security leaf must have an amount of exactly zero, and any other purpose needs a
        // positive amount. So a security leaf of 500 is rejected, and so is an advance cheque of
        // 0.
        if (draft.Purpose == ChequePurpose.BlankSecurity
            ? draft.Amount != 0m
            : draft.Amount <= 0)
            throw new InvalidOperationException("Blank security leaves must have no amount; other cheques require a positive amount.");
        if (draft.PartyId <= 0)
            throw new InvalidOperationException("Party is required.");
        if (draft.Direction == ChequeDirection.Issued && (draft.OurBankLedgerId is null or <= 0))
            throw new InvalidOperationException("Select our bank ledger before recording an issued cheque.");
        // Only the date parts are compared, so a maturity later on the same day as the cheque date
        // passes.
        if (draft.MaturityDate is not null && draft.MaturityDate.Value.Date < draft.ChequeDate.Date)
            throw new InvalidOperationException("Maturity cannot be earlier than the cheque date.");
    }

    /// <summary>
    /// Turns null, empty or whitespace-only text into null, trims the rest, and keeps at most max
    /// characters. For example, "  abcd  " with max 3 becomes "abc".
    /// </summary>
    private static string? Truncate(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        return value.Length <= max ? value : value[..max];
    }
}
