/*
 * Turns vouchers into double-entry LedgerPosting rows in the active year's database and keeps
 * party balances in step with those rows. Invoice and return postings come from
 * InvoiceLedgerPostingBuilder, and account credit notes, debit notes and purchase expenses come
 * from AccountVoucherLedgerPostingBuilder; EnsureBalanced checks each result before anything is
 * written. Receipts, payments and journals are built by private methods here. Account-voucher
 * posting replaces the rows stored under a voucher type and id, then refreshes the affected
 * parties. Each party refresh runs while PostgreSQL session advisory locks are held; they are
 * taken in ascending key order and released in reverse order in a finally block.
 * RepostAllInvoiceLedgerPostingsAsync loads every voucher first, deletes the existing rows,
 * rebuilds them all, saves once and refreshes every party whose rows changed.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Data;
using ObtaVex.Services.DocumentPosting;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ObtaVex.Services
{
    public partial class AccountingEngine : IAccountingEngine
    {
        /// <summary>
        /// Each public operation opens its own active-year context from this and disposes it when
        /// the method ends. DetermineInterState also uses it to reach the master context.
        /// </summary>
        private readonly IDatabaseManager _databaseManager;
        /// <summary>
        /// Shared with both posting builders, which the constructor creates from it.
        /// </summary>
        private readonly ISystemLedgerAccountService _systemLedgerAccounts;
        /// <summary>
        /// Created in the constructor rather than injected. It also receives the database manager,
        /// which the account-voucher builder does not.
        /// </summary>
        private readonly InvoiceLedgerPostingBuilder _invoicePostingBuilder;
        private readonly AccountVoucherLedgerPostingBuilder _accountVoucherPostingBuilder;
        /// <summary>
        /// Used here only to read the active firm's GSTIN for the inter-state decision.
        /// </summary>
        private readonly IFirmContextService _firmContext;
        /// <summary>
        /// Builds and balance-checks the postings before a context is opened, so an unbalanced note
        /// throws without touching the database. Calling this again for the same note is repeatable
        /// because the earlier rows stored under "AccountCreditNote" and the note id are removed
        /// first.
        /// </summary>
        public async Task PostAccountCreditNoteEntriesAsync(AccountCreditNote note)
        {
            if (note == null)
            {
                throw new ArgumentNullException(nameof(note));
            }

            var buildResult = _accountVoucherPostingBuilder.BuildAccountCreditNotePostings(note);
            EnsureBalanced(buildResult, note.NoteNo);

            using var context = _databaseManager.GetActiveYearContext();
            // The type string must match the one used by ReverseAccountCreditNoteEntriesAsync, or
            // a reversal would not find these rows.
            await ReplaceAccountVoucherPostingsAsync(context, "AccountCreditNote", note.Id, buildResult.Postings);
        }

        /// <summary>
        /// Same flow as the credit note, keyed by "AccountDebitNote" and the note id.
        /// </summary>
        public async Task PostAccountDebitNoteEntriesAsync(AccountDebitNote note)
        {
            if (note == null)
            {
                throw new ArgumentNullException(nameof(note));
            }

            var buildResult = _accountVoucherPostingBuilder.BuildAccountDebitNotePostings(note);
            EnsureBalanced(buildResult, note.NoteNo);

            using var context = _databaseManager.GetActiveYearContext();
            await ReplaceAccountVoucherPostingsAsync(context, "AccountDebitNote", note.Id, buildResult.Postings);
        }

        /// <summary>
        /// Same flow, keyed by "PurchaseExpense" and the voucher id.
        /// </summary>
        public async Task PostPurchaseExpenseVoucherEntriesAsync(PurchaseExpenseVoucher voucher)
        {
            if (voucher == null)
            {
                throw new ArgumentNullException(nameof(voucher));
            }

            var buildResult = _accountVoucherPostingBuilder.BuildPurchaseExpenseVoucherPostings(voucher);
            EnsureBalanced(buildResult, voucher.VoucherNo);

            using var context = _databaseManager.GetActiveYearContext();
            await ReplaceAccountVoucherPostingsAsync(context, "PurchaseExpense", voucher.Id, buildResult.Postings);
        }

        /// <summary>
        /// Passing null as the replacement only deletes the note's rows and then refreshes the
        /// parties those rows referenced.
        /// </summary>
        public async Task ReverseAccountCreditNoteEntriesAsync(AccountCreditNote note)
        {
            if (note == null)
            {
                throw new ArgumentNullException(nameof(note));
            }

            using var context = _databaseManager.GetActiveYearContext();
            await ReplaceAccountVoucherPostingsAsync(context, "AccountCreditNote", note.Id, null);
        }

        public async Task ReverseAccountDebitNoteEntriesAsync(AccountDebitNote note)
        {
            if (note == null)
            {
                throw new ArgumentNullException(nameof(note));
            }

            using var context = _databaseManager.GetActiveYearContext();
            await ReplaceAccountVoucherPostingsAsync(context, "AccountDebitNote", note.Id, null);
        }

        public async Task ReversePurchaseExpenseVoucherEntriesAsync(PurchaseExpenseVoucher voucher)
        {
            if (voucher == null)
            {
                throw new ArgumentNullException(nameof(voucher));
            }

            using var context = _databaseManager.GetActiveYearContext();
            await ReplaceAccountVoucherPostingsAsync(context, "PurchaseExpense", voucher.Id, null);
        }

        /// <summary>
        /// Swaps the stored rows for one voucher type and id with a new set; a null or empty
        /// replacement means delete only. Both sets of party ids are gathered before any change,
        /// the delete and insert go out in one SaveChangesAsync, and balances are refreshed only
        /// after that save.
        /// </summary>
        private async Task ReplaceAccountVoucherPostingsAsync(YearDbContext context, string voucherType, int voucherId, IReadOnlyList<LedgerPosting>? replacement)
        {
            // Loads tracked rows so that RemoveRange can delete them through this same context.
            var existing = await context.LedgerPostings
                .Where(p => p.VoucherType == voucherType && p.VoucherId == voucherId)
                .ToListAsync();

            // Uses parties from both the old and the new rows, so a party that loses every posting
            // is still refreshed. For example, old rows on party 7 and new rows on parties 7 and 9
            // give [7, 9]. Null and non-positive ids are dropped.
            var partyIds = existing
                .Select(p => p.PartyId)
                .Concat((replacement ?? Array.Empty<LedgerPosting>()).Select(p => p.PartyId))
                .Where(id => id.HasValue && id.Value > 0)
                .Select(id => id!.Value)
                .Distinct()
                .ToArray();

            if (existing.Count > 0)
            {
                context.LedgerPostings.RemoveRange(existing);
            }

            if (replacement != null && replacement.Count > 0)
            {
                context.LedgerPostings.AddRange(replacement);
            }

            // Skips the database round trip when there was nothing to delete and nothing to add.
            if (existing.Count > 0 || (replacement != null && replacement.Count > 0))
            {
                await context.SaveChangesAsync();
            }

            // UpdatePartyBalances opens its own context, so it must run after SaveChangesAsync to
            // see the new rows.
            if (partyIds.Length > 0)
            {
                await UpdatePartyBalances(partyIds);
            }
        }

        /// <summary>
        /// All three dependencies are required. The two builders are built here from the same
        /// system ledger account service, so they resolve system ledgers the same way.
        /// </summary>
        public AccountingEngine(IDatabaseManager databaseManager, ISystemLedgerAccountService systemLedgerAccounts, IFirmContextService firmContext)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            _systemLedgerAccounts = systemLedgerAccounts ?? throw new ArgumentNullException(nameof(systemLedgerAccounts));
            _firmContext = firmContext ?? throw new ArgumentNullException(nameof(firmContext));
            _invoicePostingBuilder = new InvoiceLedgerPostingBuilder(_databaseManager, _systemLedgerAccounts);
            _accountVoucherPostingBuilder = new AccountVoucherLedgerPostingBuilder(_systemLedgerAccounts);
        }

        /// <summary>
        /// Appends the invoice's rows without removing rows already stored for it, and does not
        /// call UpdatePartyBalances. The balance check runs before the context is opened.
        /// </summary>
        public async Task PostSalesEntries(SalesInvoice invoice)
        {
            if (invoice == null)
            {
                throw new ArgumentNullException(nameof(invoice));
            }

            var buildResult = _invoicePostingBuilder.BuildSalesInvoicePostings(invoice);
            EnsureBalanced(buildResult, invoice.InvoiceNo);

            using var context = _databaseManager.GetActiveYearContext();
            context.LedgerPostings.AddRange(buildResult.Postings);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Purchase counterpart of PostSalesEntries: the postings are built, balance-checked and
        /// appended, with no removal of earlier rows and no party refresh.
        /// </summary>
        public async Task PostPurchaseEntries(PurchaseInvoice invoice)
        {
            if (invoice == null)
            {
                throw new ArgumentNullException(nameof(invoice));
            }

            var buildResult = _invoicePostingBuilder.BuildPurchaseInvoicePostings(invoice);
            EnsureBalanced(buildResult, invoice.InvoiceNo);

            using var context = _databaseManager.GetActiveYearContext();
            context.LedgerPostings.AddRange(buildResult.Postings);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// BuildReceiptPostings returns a plain list rather than a build result, so EnsureBalanced
        /// is not called on this path.
        /// </summary>
        public async Task PostReceiptEntries(ReceiptVoucher voucher)
        {
            if (voucher == null)
            {
                throw new ArgumentNullException(nameof(voucher));
            }

            using var context = _databaseManager.GetActiveYearContext();
            context.LedgerPostings.AddRange(BuildReceiptPostings(voucher));
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Payment counterpart of PostReceiptEntries: the rows are built by BuildPaymentPostings,
        /// appended and saved in one call.
        /// </summary>
        public async Task PostPaymentEntries(PaymentVoucher voucher)
        {
            if (voucher == null)
            {
                throw new ArgumentNullException(nameof(voucher));
            }

            using var context = _databaseManager.GetActiveYearContext();
            context.LedgerPostings.AddRange(BuildPaymentPostings(voucher));
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// The empty and balance checks run here before a context is opened. BuildJournalPostings
        /// repeats them because the repost path calls it directly.
        /// </summary>
        public async Task PostJournalEntries(JournalVoucher voucher)
        {
            if (voucher == null)
            {
                throw new ArgumentNullException(nameof(voucher));
            }

            if (voucher.Items == null || !voucher.Items.Any())
            {
                throw new InvalidOperationException("Journal voucher must have at least one item.");
            }

            decimal totalDebits = voucher.Items.Sum(i => i.DebitAmount);
            decimal totalCredits = voucher.Items.Sum(i => i.CreditAmount);
            // Allows a difference of up to 0.01. Debits of 100.00 against credits of 99.995 pass
            // with a difference of 0.005, while credits of 99.98 leave 0.02 and throw.
            if (Math.Abs(totalDebits - totalCredits) > 0.01m)
            {
                throw new InvalidOperationException($"Journal voucher is unbalanced. Total debits ({totalDebits:F2}) must equal total credits ({totalCredits:F2}).");
            }

            using var context = _databaseManager.GetActiveYearContext();
            context.LedgerPostings.AddRange(BuildJournalPostings(voucher));
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Builds sales-return postings from the invoice itself, using its stored IsInterState, and
        /// adds them next to the invoice's existing rows; nothing is deleted.
        /// </summary>
        public async Task ReverseSalesEntries(SalesInvoice invoice)
        {
            if (invoice == null)
            {
                throw new ArgumentNullException(nameof(invoice));
            }

            var buildResult = _invoicePostingBuilder.BuildSalesReturnPostings(invoice, invoice.IsInterState);
            EnsureBalanced(buildResult, invoice.InvoiceNo);

            using var context = _databaseManager.GetActiveYearContext();
            context.LedgerPostings.AddRange(buildResult.Postings);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Purchase counterpart of ReverseSalesEntries, using the invoice's stored IsInterState.
        /// </summary>
        public async Task ReversePurchaseEntries(PurchaseInvoice invoice)
        {
            if (invoice == null)
            {
                throw new ArgumentNullException(nameof(invoice));
            }

            var buildResult = _invoicePostingBuilder.BuildPurchaseReturnPostings(invoice, invoice.IsInterState);
            EnsureBalanced(buildResult, invoice.InvoiceNo);

            using var context = _databaseManager.GetActiveYearContext();
            context.LedgerPostings.AddRange(buildResult.Postings);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Single-party wrapper; a non-positive id ends up as a no-op because UpdatePartyBalances
        /// filters it out.
        /// </summary>
        public Task UpdatePartyBalance(int partyId)
        {
            return UpdatePartyBalances(new[] { partyId });
        }

        /// <summary>
        /// Refreshes balances for a set of parties while holding one advisory lock per party, so
        /// two sessions never refresh the same party at the same time.
        /// </summary>
        public async Task UpdatePartyBalances(IEnumerable<int> partyIds)
        {
            // A null sequence yields null and returns early. Duplicates and ids of zero or less
            // are removed: [5, 5, 0, -1, 3] becomes [5, 3].
            var distinctPartyIds = partyIds?.Distinct().Where(id => id > 0).ToArray();
            if (distinctPartyIds == null || distinctPartyIds.Length == 0)
            {
                return;
            }

            using var yearContext = _databaseManager.GetActiveYearContext();
            // Keys are computed before the try block, so the finally block releases exactly the
            // keys that acquisition was given.
            var lockKeys = BuildPartyBalanceLockKeys(yearContext, distinctPartyIds);
            // The finally block releases the locks and closes the connection even when acquisition
            // or RefreshPartyBalancesAsync throws.
            try
            {
                await AcquirePartyBalanceLocksAsync(yearContext, lockKeys);
                await RefreshPartyBalancesAsync(distinctPartyIds);
            }
            finally
            {
                await ReleasePartyBalanceLocksAsync(yearContext, lockKeys);
            }
        }

        /// <summary>
        /// Party balance refreshes of one party run one at a time across sessions; the keys are
        /// PostgreSQL advisory lock keys offset from this base.
        /// </summary>
        private const long PartyBalanceLockBase = 0x5042_0000_0000L;

        /// <summary>One key per party, in ascending order so every caller takes them in the same order.</summary>
        private static long[] BuildPartyBalanceLockKeys(YearDbContext context, IEnumerable<int> partyIds)
            => partyIds.Distinct().OrderBy(id => id).Select(id => PartyBalanceLockBase + id).ToArray();

        /// <summary>
        /// Session-level advisory locks, so the connection is held open until they are released.
        /// </summary>
        private static async Task AcquirePartyBalanceLocksAsync(YearDbContext context, long[] lockKeys)
        {
            // Session-level advisory locks belong to one database session. Opening the connection
            // explicitly stops EF Core from closing it between commands, so the unlock calls run
            // on the session that holds the locks.
            await context.Database.OpenConnectionAsync();
            // Keys arrive in ascending order, and each pg_advisory_lock call waits until that key
            // is free. Two callers whose sets overlap therefore queue in the same order instead of
            // each holding a lock the other needs.
            foreach (var key in lockKeys)
                await context.Database.ExecuteSqlRawAsync("SELECT pg_advisory_lock({0})", key);
        }

        /// <summary>
        /// Unlocks every key passed in, even when acquisition stopped partway, and then closes the
        /// connection that was opened for the locks.
        /// </summary>
        private static async Task ReleasePartyBalanceLocksAsync(YearDbContext context, long[] lockKeys)
        {
            try
            {
                // Releases the keys in the reverse of acquisition order; for keys [base+3,
                // base+5], base+5 is unlocked first.
                foreach (var key in Enumerable.Reverse(lockKeys))
                    await context.Database.ExecuteSqlRawAsync("SELECT pg_advisory_unlock({0})", key);
            }
            finally
            {
                // Closing in the finally block hands the connection back even if an unlock call
                // throws.
                await context.Database.CloseConnectionAsync();
            }
        }

        /// <summary>
        /// Reads only the ids, untracked, and passes them to a single UpdatePartyBalances call.
        /// That call locks every party at once in ascending order for the whole refresh.
        /// </summary>
        public async Task RecalculateAllPartyBalances()
        {
            using var yearContext = _databaseManager.GetActiveYearContext();
            var partyIds = await yearContext.Set<Party>()
                .AsNoTracking()
                .Select(p => p.Id)
                .ToListAsync();

            await UpdatePartyBalances(partyIds);
        }

        /// <summary>
        /// Calls the full repost with no progress reporter, so the returned voucher count is the
        /// same.
        /// </summary>
        public async Task<int> RepostAllSalesLedgerPostingsAsync()
        {
            return await RepostAllInvoiceLedgerPostingsAsync();
        }

        /// <summary>
        /// LedgerPosting.VoucherType values written by the posting builders and this engine.
        /// </summary>
        private static class VoucherTypes
        {
            public const string SalesInvoice = "Sales";
            public const string PurchaseInvoice = "Purchase";
            /// <summary>
            /// Returns are stored under the note names. Account credit notes, account debit notes,
            /// purchase expenses and journals use string literals written elsewhere in this class.
            /// </summary>
            public const string SalesReturn = "CreditNote";
            public const string PurchaseReturn = "DebitNote";
            public const string Receipt = "Receipt";
            public const string Payment = "Payment";
            public const string Settlement = "Settlement";
        }

        /// <summary>
        /// Rebuilds every invoice, return, receipt, payment and settlement row in the active year,
        /// then the journal rows. Returns the count of vouchers posted, not the count of rows.
        /// </summary>
        public async Task<int> RepostAllInvoiceLedgerPostingsAsync(IProgress<string>? progress = null)
        {
            // One context serves the whole repost: the loads, the delete and the final insert. The
            // party refreshes run in their own contexts.
            using var yearContext = _databaseManager.GetActiveYearContext();
            // Collects every party touched by the deleted rows or by the rebuilt rows, with no
            // duplicates, for the final refresh.
            var affectedPartyIds = new HashSet<int>();
            int repostedVoucherCount = 0;

            // With a null reporter the messages are simply dropped.
            void EmitProgress(string message)
            {
                progress?.Report(message);
            }

            EmitProgress("Loading purchase invoices...");
            // All source vouchers are loaded before any rows are deleted. Each set is ordered by
            // date and then id, so the per-date progress messages appear once per date in
            // sequence.
            var purchaseInvoices = await yearContext.PurchaseInvoices
                .Include(i => i.Items)
                .AsNoTracking()
                .OrderBy(i => i.InvoiceDate)
                .ThenBy(i => i.Id)
                .ToListAsync();

            EmitProgress($"Purchase invoice load complete: {purchaseInvoices.Count} records");

            EmitProgress("Loading sales invoices...");
            var salesInvoices = await yearContext.SalesInvoices
                .Include(i => i.Items)
                .AsNoTracking()
                .OrderBy(i => i.InvoiceDate)
                .ThenBy(i => i.Id)
                .ToListAsync();

            EmitProgress($"Sales invoice load complete: {salesInvoices.Count} records");

            EmitProgress("Loading purchase returns...");
            // Every debit note is reposted, returns and rate differences alike, as every credit
            // note is below.
            var purchaseReturns = await yearContext.DebitNotes
                .Include(n => n.Items)
                .AsNoTracking()
                .OrderBy(n => n.NoteDate)
                .ThenBy(n => n.Id)
                .ToListAsync();

            EmitProgress($"Purchase return load complete: {purchaseReturns.Count} records");

            EmitProgress("Loading sales returns...");
            var salesReturns = await yearContext.CreditNotes
                .Include(n => n.Items)
                .OrderBy(n => n.NoteDate)
                .ThenBy(n => n.Id)
                .ToListAsync();

            EmitProgress($"Sales return load complete: {salesReturns.Count} records");

            EmitProgress("Loading receipts...");
            var receipts = await yearContext.ReceiptVouchers
                .AsNoTracking()
                .OrderBy(v => v.VoucherDate)
                .ThenBy(v => v.Id)
                .ToListAsync();

            EmitProgress($"Receipt load complete: {receipts.Count} records");

            EmitProgress("Loading payments...");
            var payments = await yearContext.PaymentVouchers
                .AsNoTracking()
                .OrderBy(v => v.VoucherDate)
                .ThenBy(v => v.Id)
                .ToListAsync();

            EmitProgress($"Payment load complete: {payments.Count} records");

            EmitProgress("Clearing existing voucher ledger postings...");
            // Journal rows are deleted too, as every journal is reposted further down.
            var existingInvoicePostings = yearContext.LedgerPostings
                .Where(p => (p.VoucherType == VoucherTypes.PurchaseInvoice || p.VoucherType == VoucherTypes.SalesInvoice || p.VoucherType == VoucherTypes.PurchaseReturn || p.VoucherType == VoucherTypes.SalesReturn || p.VoucherType == VoucherTypes.Receipt || p.VoucherType == VoucherTypes.Payment || p.VoucherType == VoucherTypes.Settlement || p.VoucherType == "Journal")
                                && p.VoucherId != null)
                .ToList();

            // Party ids are taken from the old rows before they are deleted, so a party whose rows
            // are not rebuilt still gets refreshed at the end.
            affectedPartyIds.UnionWith(existingInvoicePostings
                .Select(p => p.PartyId)
                .Where(id => id.HasValue && id.Value > 0)
                .Select(id => id!.Value));

            // The deletion is saved and balances are refreshed straight away, before rebuilding
            // starts. Rows with a null VoucherId, and rows of any type not in the filter (such as
            // "AccountCreditNote" or "PurchaseExpense"), are left untouched.
            if (existingInvoicePostings.Count > 0)
            {
                yearContext.LedgerPostings.RemoveRange(existingInvoicePostings);
                await yearContext.SaveChangesAsync();
                await UpdatePartyBalances(affectedPartyIds);
            }

            EmitProgress("Building purchase invoice ledger postings...");
            // A message is emitted only when the date changes: invoices dated the 1st, the 1st and
            // the 2nd give two messages.
            DateTime? previousPurchaseDate = null;
            foreach (var invoice in purchaseInvoices)
            {
                if (invoice.InvoiceDate != previousPurchaseDate)
                {
                    previousPurchaseDate = invoice.InvoiceDate;
                    EmitProgress($"Reposting purchases for {invoice.InvoiceDate:yyyy-MM-dd}...");
                }

                // An unbalanced invoice throws here. The earlier deletion is already saved, and
                // the rows built in these loops reach the database only at the single
                // SaveChangesAsync at the end.
                var buildResult = _invoicePostingBuilder.BuildPurchaseInvoicePostings(invoice);
                EnsureBalanced(buildResult, invoice.InvoiceNo);
                yearContext.LedgerPostings.AddRange(buildResult.Postings);
                repostedVoucherCount++;
                foreach (var posting in buildResult.Postings.Where(posting => posting.PartyId.HasValue && posting.PartyId.Value > 0))
                {
                    affectedPartyIds.Add(posting.PartyId!.Value);
                }
            }

            EmitProgress("Building sales invoice ledger postings...");
            DateTime? previousSalesDate = null;
            foreach (var invoice in salesInvoices)
            {
                if (invoice.InvoiceDate != previousSalesDate)
                {
                    previousSalesDate = invoice.InvoiceDate;
                    EmitProgress($"Reposting sales for {invoice.InvoiceDate:yyyy-MM-dd}...");
                }

                // Recomputes inter-state from the party's and the firm's GSTINs instead of using
                // the stored flag. The invoice was loaded with AsNoTracking, so the new value only
                // affects the postings and is not saved back.
                invoice.IsInterState = DetermineInterState(invoice.PartyId);
                var buildResult = _invoicePostingBuilder.BuildSalesInvoicePostings(invoice);
                EnsureBalanced(buildResult, invoice.InvoiceNo);
                yearContext.LedgerPostings.AddRange(buildResult.Postings);
                repostedVoucherCount++;
                foreach (var posting in buildResult.Postings.Where(posting => posting.PartyId.HasValue && posting.PartyId.Value > 0))
                {
                    affectedPartyIds.Add(posting.PartyId!.Value);
                }
            }

            EmitProgress("Building purchase return ledger postings...");
            DateTime? previousPurchaseReturnDate = null;
            foreach (var debitNote in purchaseReturns)
            {
                if (debitNote.NoteDate != previousPurchaseReturnDate)
                {
                    previousPurchaseReturnDate = debitNote.NoteDate;
                    EmitProgress($"Reposting purchase returns for {debitNote.NoteDate:yyyy-MM-dd}...");
                }

                // The debit note is copied into a PurchaseInvoice so that the purchase-return
                // builder can post it, with inter-state recomputed the same way as for sales.
                var returnShape = BuildReversalPurchaseInvoiceFromDebitNote(debitNote);
                returnShape.IsInterState = DetermineInterState(debitNote.PartyId);
                var buildResult = _invoicePostingBuilder.BuildPurchaseReturnPostings(returnShape, returnShape.IsInterState);
                EnsureBalanced(buildResult, debitNote.NoteNo);
                yearContext.LedgerPostings.AddRange(buildResult.Postings);
                repostedVoucherCount++;
                foreach (var posting in buildResult.Postings.Where(posting => posting.PartyId.HasValue && posting.PartyId.Value > 0))
                {
                    affectedPartyIds.Add(posting.PartyId!.Value);
                }
            }

            EmitProgress("Building sales return ledger postings...");
            DateTime? previousSalesReturnDate = null;
            foreach (var creditNote in salesReturns)
            {
                if (creditNote.NoteDate != previousSalesReturnDate)
                {
                    previousSalesReturnDate = creditNote.NoteDate;
                    EmitProgress($"Reposting sales returns for {creditNote.NoteDate:yyyy-MM-dd}...");
                }

                // Credit notes go through a SalesInvoice copy and the sales-return builder;
                // inter-state is set on the copy, not on the note.
                var returnShape = BuildSalesReturnShape(creditNote);
                returnShape.IsInterState = DetermineInterState(creditNote.PartyId);
                var buildResult = _invoicePostingBuilder.BuildSalesReturnPostings(returnShape, returnShape.IsInterState);
                EnsureBalanced(buildResult, creditNote.NoteNo);
                yearContext.LedgerPostings.AddRange(buildResult.Postings);
                repostedVoucherCount++;
                foreach (var posting in buildResult.Postings.Where(posting => posting.PartyId.HasValue && posting.PartyId.Value > 0))
                {
                    affectedPartyIds.Add(posting.PartyId!.Value);
                }
            }

            EmitProgress("Building receipt ledger postings...");
            DateTime? previousReceiptDate = null;
            foreach (var receipt in receipts)
            {
                if (receipt.VoucherDate != previousReceiptDate)
                {
                    previousReceiptDate = receipt.VoucherDate;
                    EmitProgress($"Reposting receipts for {receipt.VoucherDate:yyyy-MM-dd}...");
                }

                // Uses the same builder as PostReceiptEntries, so reposted receipts come out with
                // the same rows as freshly posted ones.
                var postings = BuildReceiptPostings(receipt);
                yearContext.LedgerPostings.AddRange(postings);
                repostedVoucherCount++;
                foreach (var posting in postings.Where(posting => posting.PartyId.HasValue && posting.PartyId.Value > 0))
                {
                    affectedPartyIds.Add(posting.PartyId!.Value);
                }
            }

            EmitProgress("Building payment ledger postings...");
            DateTime? previousPaymentDate = null;
            foreach (var payment in payments)
            {
                if (payment.VoucherDate != previousPaymentDate)
                {
                    previousPaymentDate = payment.VoucherDate;
                    EmitProgress($"Reposting payments for {payment.VoucherDate:yyyy-MM-dd}...");
                }

                var postings = BuildPaymentPostings(payment);
                yearContext.LedgerPostings.AddRange(postings);
                repostedVoucherCount++;
                foreach (var posting in postings.Where(posting => posting.PartyId.HasValue && posting.PartyId.Value > 0))
                {
                    affectedPartyIds.Add(posting.PartyId!.Value);
                }
            }

            // The count is a separate query used only for this message. Journals are loaded
            // without ordering, so date messages can repeat when the dates are not in sequence.
            EmitProgress($"Rebuilding journal voucher ledger postings from {yearContext.JournalVouchers.Count()} records...");
            var journalVouchers = await yearContext.JournalVouchers
                .Include(j => j.Items)
                .AsNoTracking()
                .ToListAsync();

            DateTime? previousJournalDate = null;
            foreach (var journal in journalVouchers)
            {
                if (journal.VoucherDate != previousJournalDate)
                {
                    previousJournalDate = journal.VoucherDate;
                    EmitProgress($"Reposting journals for {journal.VoucherDate:yyyy-MM-dd}...");
                }

                // An unbalanced or empty journal throws here, before the final save.
                var postings = BuildJournalPostings(journal);
                yearContext.LedgerPostings.AddRange(postings);
                repostedVoucherCount++;
                foreach (var posting in postings.Where(posting => posting.PartyId.HasValue && posting.PartyId.Value > 0))
                {
                    affectedPartyIds.Add(posting.PartyId!.Value);
                }
            }

            // A single save writes every rebuilt row together.
            await yearContext.SaveChangesAsync();
            EmitProgress("Refreshing affected party balances...");
            // This second refresh covers the parties from both the deleted and the rebuilt rows.
            await UpdatePartyBalances(affectedPartyIds);
            EmitProgress("Re-posting complete.");

            // Counts vouchers processed, one per invoice, note, receipt, payment and journal, not
            // ledger rows.
            return repostedVoucherCount;
        }

        /// <summary>
        /// Debits cash or bank and any short/excess ledger, and credits the party with NetAmount.
        /// With NetAmount 1000, CashBankAmount 990 and ShortExcessAmount 10, the debits are 990 +
        /// 10 = 1000 against a credit of 1000.
        /// </summary>
        private List<LedgerPosting> BuildReceiptPostings(ReceiptVoucher voucher)
        {
            var postings = new List<LedgerPosting>();
            // Each side uses its own narration if set, then the voucher narration, then "Receipt"
            // followed by the voucher number.
            var partyNarration = voucher.PartyLedgerNarration ?? voucher.Narration ?? $"Receipt {voucher.VoucherNo}";
            var cashBankNarration = voucher.CashBankLedgerNarration ?? voucher.Narration ?? $"Receipt {voucher.VoucherNo}";
            // A CashBankAmount of zero or less falls back to NetAmount: 0 with NetAmount 500 posts
            // 500 to cash or bank.
            var cashBankAmount = voucher.CashBankAmount > 0m ? voucher.CashBankAmount : voucher.NetAmount;
            var allocationTotal = voucher.NetAmount;

            // A bank party posts to that party's own ledger. Otherwise GetCashBankRole picks a
            // system ledger from the payment mode.
            if (voucher.BankPartyId.HasValue)
            {
                postings.Add(CreatePosting(voucher.VoucherDate, "Receipt", voucher.Id, voucher.VoucherNo,
                    voucher.BankPartyId.Value, cashBankAmount, 0, cashBankNarration));
            }
            else
            {
                var cashBankRole = GetCashBankRole(voucher.Mode);
                postings.Add(CreateSystemPosting(voucher.VoucherDate, "Receipt", voucher.Id, voucher.VoucherNo,
                    cashBankRole, cashBankAmount, 0, cashBankNarration));
            }

            // Both a positive amount and a party are needed; an amount without a party adds no
            // row. The row uses the cash/bank narration.
            if (voucher.ShortExcessAmount > 0m && voucher.ShortExcessPartyId.HasValue)
            {
                postings.Add(CreatePosting(voucher.VoucherDate, "Receipt", voucher.Id, voucher.VoucherNo,
                    voucher.ShortExcessPartyId.Value, voucher.ShortExcessAmount, 0, cashBankNarration));
            }

            // The party is credited with the full NetAmount, not the cash/bank amount.
            postings.Add(CreatePosting(voucher.VoucherDate, "Receipt", voucher.Id, voucher.VoucherNo,
                voucher.PartyId, 0, allocationTotal, partyNarration));

            return postings;
        }

        /// <summary>
        /// Mirror of the receipt: the party is debited with NetAmount, and the short/excess and
        /// cash/bank sides are credited. With NetAmount 1000, ShortExcessAmount 10 and
        /// CashBankAmount 990, the credits are 10 + 990 = 1000.
        /// </summary>
        private List<LedgerPosting> BuildPaymentPostings(PaymentVoucher voucher)
        {
            var postings = new List<LedgerPosting>();
            var partyNarration = voucher.PartyLedgerNarration ?? voucher.Narration ?? $"Payment {voucher.VoucherNo}";
            var cashBankNarration = voucher.CashBankLedgerNarration ?? voucher.Narration ?? $"Payment {voucher.VoucherNo}";
            var cashBankAmount = voucher.CashBankAmount > 0m ? voucher.CashBankAmount : voucher.NetAmount;
            var allocationTotal = voucher.NetAmount;

            // The party row comes first here, while a receipt adds it last.
            postings.Add(CreatePosting(voucher.VoucherDate, "Payment", voucher.Id, voucher.VoucherNo,
                voucher.PartyId, allocationTotal, 0, partyNarration));

            if (voucher.ShortExcessAmount > 0m && voucher.ShortExcessPartyId.HasValue)
            {
                postings.Add(CreatePosting(voucher.VoucherDate, "Payment", voucher.Id, voucher.VoucherNo,
                    voucher.ShortExcessPartyId.Value, 0, voucher.ShortExcessAmount, cashBankNarration));
            }

            if (voucher.BankPartyId.HasValue)
            {
                postings.Add(CreatePosting(voucher.VoucherDate, "Payment", voucher.Id, voucher.VoucherNo,
                    voucher.BankPartyId.Value, 0, cashBankAmount, cashBankNarration));
            }
            else
            {
                // Without a bank party, the credit goes to the system cash or bank ledger chosen
                // from the payment mode.
                var cashBankRole = GetCashBankRole(voucher.Mode);
                postings.Add(CreateSystemPosting(voucher.VoucherDate, "Payment", voucher.Id, voucher.VoucherNo,
                    cashBankRole, 0, cashBankAmount, cashBankNarration));
            }

            return postings;
        }

        /// <summary>
        /// Validates the journal itself because the repost path calls it without going through
        /// PostJournalEntries.
        /// </summary>
        private List<LedgerPosting> BuildJournalPostings(JournalVoucher voucher)
        {
            if (voucher.Items == null || !voucher.Items.Any())
            {
                throw new InvalidOperationException("Journal voucher must have at least one item.");
            }

            decimal totalDebits = voucher.Items.Sum(i => i.DebitAmount);
            decimal totalCredits = voucher.Items.Sum(i => i.CreditAmount);
            if (Math.Abs(totalDebits - totalCredits) > 0.01m)
            {
                throw new InvalidOperationException(
                    $"Journal voucher is unbalanced. Total debits ({totalDebits:F2}) must equal total credits ({totalCredits:F2}).");
            }

            var postings = new List<LedgerPosting>();
            // Header narration, or "Journal" followed by the voucher number, used for items
            // without their own narration.
            var narration = voucher.Narration ?? $"Journal {voucher.VoucherNo}";

            // Each item becomes exactly one row with the item's party and its debit and credit
            // amounts as given.
            foreach (var item in voucher.Items)
            {
                postings.Add(CreatePosting(
                    voucher.VoucherDate,
                    "Journal",
                    voucher.Id,
                    voucher.VoucherNo,
                    item.PartyId,
                    item.DebitAmount,
                    item.CreditAmount,
                    item.Narration ?? narration));
            }

            return postings;
        }

        private static SalesInvoice BuildSalesReturnShape(CreditNote creditNote)
        {
            // Id and number come from the note, so the rows are stored under the credit note's id.
            // Both Discount and FooterDiscount take the note's FooterDiscount.
            var invoice = new SalesInvoice
            {
                Id = creditNote.Id,
                InvoiceNo = creditNote.NoteNo,
                InvoiceDate = creditNote.NoteDate,
                PartyId = creditNote.PartyId,
                SubTotal = creditNote.Amount,
                Discount = creditNote.FooterDiscount,
                GSTAmount = creditNote.GSTAmount,
                NetTotal = creditNote.NetAmount,
                FooterDiscount = creditNote.FooterDiscount,
                OtherCharges = creditNote.OtherCharges,
                OtherChargesGst = creditNote.OtherChargesGst,
                TcsTds = creditNote.TcsTds,
                Adjustment = creditNote.Adjustment,
                RoundingAmount = creditNote.RoundingAmount,
                Items = new List<SalesInvoiceItem>()
            };

            // A note with null items gives an invoice with an empty item list, not a null one.
            if (creditNote.Items != null)
            {
                foreach (var item in creditNote.Items)
                {
                    invoice.Items.Add(new SalesInvoiceItem
                    {
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo,
                        Qty = item.Qty,
                        Rate = item.Rate,
                        Discount = item.Discount,
                        Amount = item.Amount,
                        GSTAmount = item.GSTAmount
                    });
                }
            }

            return invoice;
        }

        /// <summary>
        /// Only the id, number, date, party and the amount, GST and net totals are copied at header
        /// level. Footer discount, other charges and rounding stay at their defaults.
        /// </summary>
        private static PurchaseInvoice BuildReversalPurchaseInvoiceFromDebitNote(DebitNote debitNote)
        {
            var invoice = new PurchaseInvoice
            {
                Id = debitNote.Id,
                InvoiceNo = debitNote.NoteNo,
                InvoiceDate = debitNote.NoteDate,
                PartyId = debitNote.PartyId,
                SubTotal = debitNote.Amount,
                GSTAmount = debitNote.GSTAmount,
                NetTotal = debitNote.NetAmount,
                Items = new List<PurchaseInvoiceItem>()
            };

            if (debitNote.Items != null)
            {
                foreach (var item in debitNote.Items)
                {
                    // The item discount is derived as Qty × Rate − Amount: 10 × 50 = 500 with an
                    // Amount of 450 gives a Discount of 50.
                    invoice.Items.Add(new PurchaseInvoiceItem
                    {
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo,
                        Qty = item.Qty,
                        Rate = item.Rate,
                        Discount = item.Qty * item.Rate - item.Amount,
                        Amount = item.Amount,
                        GSTRate = item.GSTRate,
                        GSTAmount = item.GSTAmount
                    });
                }
            }

            return invoice;
        }

        /// <summary>
        /// Throws with the builder's difference shown to two decimals. Every invoice, return and
        /// account-voucher path calls it before saving.
        /// </summary>
        private static void EnsureBalanced(LedgerPostingBuildResult result, string documentNo)
        {
            if (!result.IsBalanced)
            {
                throw new InvalidOperationException($"Ledger postings for {documentNo} are out of balance by {result.Difference:F2}.");
            }
        }

        /// <summary>
        /// Determines whether the party is inter-state (IGST) based on party and active firm GSTIN.
        /// </summary>
        private bool DetermineInterState(int partyId)
        {
            // A master context is fetched on every call, and the repost loops call this once per
            // voucher.
            var masterContext = _databaseManager.GetMasterContext();
            var activeFirmGstin = _firmContext.GetActiveFirmGstin();
            return TransactionLevyFooterHelper.DetermineInterState(masterContext, partyId, activeFirmGstin);
        }

        /// <summary>
        /// Saves the allocations and then refreshes the party's balance. Every line must belong to
        /// partyId, have a positive amount and reference a receipt or payment voucher.
        /// </summary>
        public async Task AllocateBills(int partyId, List<BillAllocation> allocations)
        {
            // A null or empty list is rejected before a context is opened.
            if (allocations == null || !allocations.Any())
            {
                throw new ArgumentException("Allocations list cannot be null or empty.", nameof(allocations));
            }

            // The context is opened before validation but is not used until all lines have passed.
            using var yearContext = _databaseManager.GetActiveYearContext();

            // BillAllocation validation per line
            foreach (var allocation in allocations)
            {
                // Validate that the allocation party matches the specified partyId
                if (allocation.BillPartyId != partyId)
                {
                    throw new InvalidOperationException(
                        $"Bill allocation for bill '{allocation.BillNumber}' has PartyId {allocation.BillPartyId} " +
                        $"which doesn't match the specified partyId {partyId}."
                    );
                }

                // Validate amount
                if (allocation.AllocatedAmount <= 0)
                {
                    throw new InvalidOperationException(
                        $"Allocated amount for bill '{allocation.BillNumber}' must be greater than zero."
                    );
                }

                // Validate that at least one of ReceiptVoucherId or PaymentVoucherId is set
                if (!allocation.ReceiptVoucherId.HasValue && !allocation.PaymentVoucherId.HasValue)
                {
                    throw new InvalidOperationException(
                        $"Bill allocation for bill '{allocation.BillNumber}' must reference either a receipt or payment voucher."
                    );
                }
            }

            // Persist all allocations
            yearContext.BillAllocations.AddRange(allocations);
            // All lines are checked before AddRange, so one bad line rejects the whole batch and
            // nothing is saved. The balance refresh runs only after this save.
            await yearContext.SaveChangesAsync();

            // Update party balance bucket after allocations
            await UpdatePartyBalance(partyId);
        }

        /// <summary>
        /// Post a signed-sum levy line as a ledger row: a Debit row with amount = abs(delta)
        /// when delta is negative, and a Credit row with amount = abs(delta) when delta is positive.
        /// Single account per line.
        /// </summary>
        private void PostSignedLevyForSales(List<LedgerPosting> postings, DateTime postingDate,
            string voucherType, int voucherId, string voucherNo,
            string? levyCode, IReadOnlyDictionary<string, int?> levyAccounts,
            SystemLedgerRole fallbackRole, InvoiceLevyPostingHelper.SignedLevyAmount levy,
            string narration)
        {
            // A zero or negative amount adds no row.
            if (levy.Amount <= 0m)
            {
                return;
            }

            // Subtract gives a debit and Add gives a credit. An amount of 18 with Add gives debit
            // 0 and credit 18.
            decimal debit = levy.Sign == LevySign.Subtract ? levy.Amount : 0m;
            decimal credit = levy.Sign == LevySign.Add ? levy.Amount : 0m;
            // CreateLevyPosting receives the levy code, the account map and a fallback system role
            // to pick the ledger for this one row.
            postings.Add(CreateLevyPosting(postingDate, voucherType, voucherId, voucherNo,
                levyCode, levyAccounts, fallbackRole, debit, credit, narration));
        }
    }
}
