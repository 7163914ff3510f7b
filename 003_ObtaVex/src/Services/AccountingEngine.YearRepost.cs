/*
 * Rebuilds the ledger postings of the active financial year from its source vouchers inside one
 * database transaction. The method deletes every posting dated in the year, counts the vouchers
 * for progress text, and stops if the year holds non-return credit or debit notes. It then walks
 * ten voucher kinds in Id order, building postings and queueing them in a shared pending list. The
 * local FlushPendingAsync writes that list in batches and shares pending, reposted and
 * totalVouchers with the loop. It commits only if the active year is unchanged, then recalculates
 * party balances outside the transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.DocumentPosting;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services
{
    public partial class AccountingEngine : IAccountingEngine
    {
        /// <summary>
        /// Returns the number of vouchers handled, and that number includes vouchers skipped for
        /// being in a non-accounting series. Progress text goes to the optional reporter, and
        /// nothing is reported when it is null.
        /// </summary>
        public async Task<int> RepostCurrentFinancialYearLedgerAsync(IProgress<string>? progress = null)
        {
            FinancialYearReportScope fy = FinancialYearReportScope.Resolve(_databaseManager);
            // FyEndDate is used as the inclusive last day, so adding one day gives an exclusive
            // bound. A record stamped at midday on the last day is still below that bound and is
            // included.
            DateTime fyEndExclusive = fy.FyEndDate.AddDays(1);
            // This method owns the context, and the finally block disposes it on every path,
            // including thrown exceptions.
            YearDbContext context = _databaseManager.GetUnfilteredYearContext();

            try
            {
                // The delete and every insert below share this transaction. If any exception
                // leaves the try before CommitAsync, disposing the transaction rolls the work back
                // and the old postings stay in place.
                await using var ledgerTransaction = await context.Database.BeginTransactionAsync();

                // The initial capacity matches the 500-posting flush threshold used by
                // FlushPendingAsync.
                List<LedgerPosting> pending = new List<LedgerPosting>(500);
                int reposted = 0;

                void Report(string status)
                {
                    progress?.Report(status);
                }

                Report($"Clearing ledger postings for {fy.DisplayName}…");
                // EF Core turns the {0} and {1} placeholders into parameters. Rows are removed by
                // date range, not by voucher, so every posting dated in the year goes, whatever
                // its source.
                await context.Database.ExecuteSqlRawAsync(
                    "DELETE FROM transactions.\"LedgerPostings\" " +
                    "WHERE \"PostingDate\" >= {0} AND \"PostingDate\" < {1}",
                    fy.FyStartDate, fyEndExclusive);

                Report("Counting vouchers in active financial year…");
                // This total only shapes progress messages. Sales and purchase invoices are
                // counted by FinancialYearId and every other kind by date range, matching the
                // queries that load them below.
                int totalVouchers =
                    await context.SalesInvoices.CountAsync(i => i.FinancialYearId == fy.FinancialYearId) +
                    await context.PurchaseInvoices.CountAsync(i => i.FinancialYearId == fy.FinancialYearId) +
                    await context.CreditNotes.CountAsync(c => c.NoteDate >= fy.FyStartDate && c.NoteDate < fyEndExclusive) +
                    await context.DebitNotes.CountAsync(n => n.NoteDate >= fy.FyStartDate && n.NoteDate < fyEndExclusive) +
                    await context.ReceiptVouchers.CountAsync(v => v.VoucherDate >= fy.FyStartDate && v.VoucherDate < fyEndExclusive) +
                    await context.PaymentVouchers.CountAsync(v => v.VoucherDate >= fy.FyStartDate && v.VoucherDate < fyEndExclusive) +
                    await context.JournalVouchers.CountAsync(v => v.VoucherDate >= fy.FyStartDate && v.VoucherDate < fyEndExclusive) +
                    await context.AccountCreditNotes.CountAsync(n => n.NoteDate >= fy.FyStartDate && n.NoteDate < fyEndExclusive) +
                    await context.AccountDebitNotes.CountAsync(n => n.NoteDate >= fy.FyStartDate && n.NoteDate < fyEndExclusive) +
                    await context.PurchaseExpenseVouchers.CountAsync(v => v.VoucherDate >= fy.FyStartDate && v.VoucherDate < fyEndExclusive);

                // The check runs after the delete but inside the transaction, so the throw below
                // also rolls back the cleared postings.
                bool hasLegacyNonReturnNotes =
                    await context.CreditNotes.AnyAsync(c => c.NoteDate >= fy.FyStartDate &&
                        c.NoteDate < fyEndExclusive && !c.IsSalesReturn) ||
                    await context.DebitNotes.AnyAsync(n => n.NoteDate >= fy.FyStartDate &&
                        n.NoteDate < fyEndExclusive && !n.IsPurchaseReturn);

                if (hasLegacyNonReturnNotes)
                {
                    throw new InvalidOperationException(
                        "This financial year contains legacy non-return Credit/Debit Notes. Repost was rolled back; contact support to map their posting rules before rebuilding.");
                }

                // Writes the queued postings once 500 have gathered, or whatever is queued when
                // forced, inside the open transaction, and then clears the change tracker.
                async Task FlushPendingAsync(bool force = false)
                {
                    // With 499 queued and no force, nothing is written. At 500, or with force and
                    // at least one posting, the whole list is saved. An empty list is never saved.
                    if (pending.Count == 0 || (!force && pending.Count < 500))
                        return;

                    context.LedgerPostings.AddRange(pending);
                    await context.SaveChangesAsync();
                    // Clearing the tracker detaches the saved postings and the loaded vouchers, so
                    // tracking does not grow across batches. The loaded lists stay usable as plain
                    // objects.
                    context.ChangeTracker.Clear();
                    pending.Clear();
                    // reposted counts vouchers, not postings, so the message compares like with
                    // like against totalVouchers.
                    Report(reposted >= totalVouchers
                        ? $"Saved postings for all {totalVouchers:N0} vouchers…"
                        : $"Saved postings for {reposted:N0} of {totalVouchers:N0} vouchers…");
                }

                Report("Posting sales invoices…");
                // Invoices, receipts and payments whose series is in this set produce no postings
                // but still advance reposted.
                var postingSeriesIds = StockOnlySeriesHelper.Load(context).NonAccountingSeriesIds;
                // Items and LevyLines are loaded so the builder receives complete invoices.
                // Ordering by Id keeps the posting order the same on every run.
                var salesInvoices = await context.SalesInvoices.Where(i => i.FinancialYearId == fy.FinancialYearId)
                    .Include(i => i.Items).Include(i => i.LevyLines).OrderBy(i => i.Id).ToListAsync();
                foreach (var inv in salesInvoices)
                {
                    // A skipped invoice is still counted, so reposted can reach totalVouchers even
                    // when some vouchers post nothing.
                    if (inv.DocumentSeriesId.HasValue &&
                        postingSeriesIds.Contains(inv.DocumentSeriesId.Value))
                    {
                        reposted++;
                        continue;
                    }
                    var built = _invoicePostingBuilder.BuildSalesInvoicePostings(inv);
                    // EnsureBalanced is called before anything is queued, with the invoice number
                    // passed for identification.
                    EnsureBalanced(built, inv.InvoiceNo);
                    pending.AddRange(built.Postings);
                    reposted++;
                    await FlushPendingAsync();
                    // This gives a progress message every 250 vouchers and one when the running
                    // count equals the total.
                    if (reposted % 250 == 0 || reposted == totalVouchers)
                        Report("Reposting ledger vouchers…");
                }
                // The forced flush writes the remainder, so batches from different voucher kinds
                // never mix in one SaveChanges.
                await FlushPendingAsync(force: true);

                Report("Posting purchase invoices…");
                var purchaseInvoices = await context.PurchaseInvoices.Where(i => i.FinancialYearId == fy.FinancialYearId)
                    .Include(i => i.Items).Include(i => i.LevyLines).OrderBy(i => i.Id).ToListAsync();
                foreach (var inv in purchaseInvoices)
                {
                    if (inv.DocumentSeriesId.HasValue &&
                        postingSeriesIds.Contains(inv.DocumentSeriesId.Value))
                    {
                        reposted++;
                        continue;
                    }
                    var built = _invoicePostingBuilder.BuildPurchaseInvoicePostings(inv);
                    EnsureBalanced(built, inv.InvoiceNo);
                    pending.AddRange(built.Postings);
                    reposted++;
                    await FlushPendingAsync();
                    if (reposted % 250 == 0 || reposted == totalVouchers)
                        Report("Reposting ledger vouchers…");
                }
                await FlushPendingAsync(force: true);

                Report("Posting credit notes…");
                var creditNotes = await context.CreditNotes.Where(c => c.NoteDate >= fy.FyStartDate &&
                    c.NoteDate < fyEndExclusive).Include(c => c.Items).OrderBy(c => c.Id).ToListAsync();
                // Credit notes get no series check. Every note in the date range is reshaped and
                // posted.
                foreach (var cn in creditNotes)
                {
                    // The note is rebuilt as a sales-return shape. Its inter-state flag comes from
                    // the party before the builder runs, and the builder also receives that flag
                    // as an argument.
                    var sales = BuildSalesReturnShape(cn);
                    sales.IsInterState = DetermineInterState(cn.PartyId);
                    var built = _invoicePostingBuilder.BuildSalesReturnPostings(sales, sales.IsInterState);
                    EnsureBalanced(built, cn.NoteNo);
                    pending.AddRange(built.Postings);
                    reposted++;
                    await FlushPendingAsync();
                }
                await FlushPendingAsync(force: true);

                Report("Posting debit notes…");
                var debitNotes = await context.DebitNotes.Where(n => n.NoteDate >= fy.FyStartDate &&
                    n.NoteDate < fyEndExclusive).Include(n => n.Items).OrderBy(n => n.Id).ToListAsync();
                foreach (var dn in debitNotes)
                {
                    // Debit notes mirror the credit-note path: a reversal purchase-invoice shape
                    // is built, its inter-state flag is taken from the party, and then
                    // purchase-return postings are built.
                    var pseudo = BuildReversalPurchaseInvoiceFromDebitNote(dn);
                    pseudo.IsInterState = DetermineInterState(dn.PartyId);
                    var built = _invoicePostingBuilder.BuildPurchaseReturnPostings(pseudo, pseudo.IsInterState);
                    EnsureBalanced(built, dn.NoteNo);
                    pending.AddRange(built.Postings);
                    reposted++;
                    await FlushPendingAsync();
                }
                await FlushPendingAsync(force: true);

                Report("Posting receipts…");
                var receipts = await context.ReceiptVouchers.Where(v => v.VoucherDate >= fy.FyStartDate &&
                    v.VoucherDate < fyEndExclusive).OrderBy(v => v.Id).ToListAsync();
                foreach (var rv in receipts)
                {
                    if (rv.DocumentSeriesId.HasValue &&
                        postingSeriesIds.Contains(rv.DocumentSeriesId.Value))
                    {
                        reposted++;
                        continue;
                    }
                    // Receipt postings come from BuildReceiptPostings and are queued directly.
                    // Unlike invoices and notes, EnsureBalanced is not called here.
                    pending.AddRange(BuildReceiptPostings(rv));
                    reposted++;
                    await FlushPendingAsync();
                }
                await FlushPendingAsync(force: true);

                Report("Posting payments…");
                var payments = await context.PaymentVouchers.Where(v => v.VoucherDate >= fy.FyStartDate &&
                    v.VoucherDate < fyEndExclusive).OrderBy(v => v.Id).ToListAsync();
                foreach (var pv in payments)
                {
                    if (pv.DocumentSeriesId.HasValue &&
                        postingSeriesIds.Contains(pv.DocumentSeriesId.Value))
                    {
                        reposted++;
                        continue;
                    }
                    // Payments follow the receipt path, with the same series skip and no
                    // EnsureBalanced call.
                    pending.AddRange(BuildPaymentPostings(pv));
                    reposted++;
                    await FlushPendingAsync();
                }
                await FlushPendingAsync(force: true);

                Report("Posting journals…");
                var journals = await context.JournalVouchers.Where(v => v.VoucherDate >= fy.FyStartDate &&
                    v.VoucherDate < fyEndExclusive).Include(v => v.Items).OrderBy(v => v.Id).ToListAsync();
                foreach (var jv in journals)
                {
                    // Journals have Items loaded and no series check. Their postings are queued as
                    // built, without an EnsureBalanced call.
                    pending.AddRange(BuildJournalPostings(jv));
                    reposted++;
                    await FlushPendingAsync();
                }
                await FlushPendingAsync(force: true);

                Report("Posting account credit notes…");
                var accountCreditNotes = await context.AccountCreditNotes.Where(n => n.NoteDate >= fy.FyStartDate &&
                    n.NoteDate < fyEndExclusive).OrderBy(n => n.Id).ToListAsync();
                foreach (var n in accountCreditNotes)
                {
                    // Account credit and debit notes and purchase expense vouchers go through the
                    // account voucher builder. Each is checked with EnsureBalanced before
                    // queueing.
                    var built = _accountVoucherPostingBuilder.BuildAccountCreditNotePostings(n);
                    EnsureBalanced(built, n.NoteNo);
                    pending.AddRange(built.Postings);
                    reposted++;
                    await FlushPendingAsync();
                }
                await FlushPendingAsync(force: true);

                Report("Posting account debit notes…");
                var accountDebitNotes = await context.AccountDebitNotes.Where(n => n.NoteDate >= fy.FyStartDate &&
                    n.NoteDate < fyEndExclusive).OrderBy(n => n.Id).ToListAsync();
                foreach (var n in accountDebitNotes)
                {
                    var built = _accountVoucherPostingBuilder.BuildAccountDebitNotePostings(n);
                    EnsureBalanced(built, n.NoteNo);
                    pending.AddRange(built.Postings);
                    reposted++;
                    await FlushPendingAsync();
                }
                await FlushPendingAsync(force: true);

                Report("Posting purchase expense vouchers…");
                var purchaseExpenseVouchers = await context.PurchaseExpenseVouchers.Where(v => v.VoucherDate >= fy.FyStartDate &&
                    v.VoucherDate < fyEndExclusive).Include(v => v.Items).OrderBy(v => v.Id).ToListAsync();
                foreach (var v in purchaseExpenseVouchers)
                {
                    var built = _accountVoucherPostingBuilder.BuildPurchaseExpenseVoucherPostings(v);
                    EnsureBalanced(built, v.VoucherNo);
                    pending.AddRange(built.Postings);
                    reposted++;
                    await FlushPendingAsync();
                }
                await FlushPendingAsync(force: true);

                // Throwing here, before the commit, rolls back both the delete and every flushed
                // insert. Postings built for one year are therefore never committed after another
                // year has become active.
                if (_databaseManager.ActiveFinancialYearId != fy.FinancialYearId)
                    throw new InvalidOperationException("The active financial year changed during repost. No postings were replaced.");

                // Every batch flushed so far becomes permanent in one step here.
                await ledgerTransaction.CommitAsync();

                Report("Recalculating party balances…");
                // This runs after the commit, so if it fails, the rebuilt ledger stays saved while
                // the balance recalculation is incomplete.
                await RecalculateAllPartyBalances();
                Report($"Ledger repost complete — {reposted:N0} vouchers.");

                return reposted;
            }
            finally
            {
                // The transaction is disposed first, when its await using scope ends inside the
                // try, and the context is then disposed here.
                context.Dispose();
            }
        }
    }
}
