/*
 * Builds, for one sub-company and the half-open window [from, to), a flat list of RawLedgerEntry
 * values, using a fresh database context from the injected factory on each call. Sales and
 * purchase invoices, settlement credit and debit notes, and six voucher tables are read first,
 * each document becoming one entry; invoice entries and voucher header entries carry zero amounts.
 * Voucher amounts come afterwards from individual voucher lines, one entry per line, tagged with
 * the owning voucher's SourceKind. A positive main company id turns on a filter that drops
 * amount-carrying lines of posted-invoice vouchers belonging to that main company.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services.Billing;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Single source of truth for ALL ledger data.
///
/// Replaces the union of:
///   - LedgerVoucherHelper.FetchAllForDayCoreAsync           ("vouchers")
///   - AccountingDayProcessor.FetchInvoicesAndMapSale/Purchase ("invoices")
///   - AccountingDayProcessor.FetchLedgerVouchersMapped       ("ledger vouchers")
///   - AccountingDayProcessor.FetchSettlementCreditDebitAsync ("settlement CN/DN")
///   - VoucherPostingService.ReadVoucherLinesAsync            (posting-time re-read)
///
/// Returns the canonical <see cref="RawLedgerEntry"/> list per tenant per business day.
/// Multi-line vouchers are flattened to one entry per debit/credit leg (matches the
/// historic invoice-side behaviour, the only path that ever supported multi-line).
/// </summary>
public partial class AccountingEngine : IAccountingEngine
{
    /// <summary>
    /// Each fetch creates and disposes its own context through this factory rather than sharing one
    /// long-lived context.
    /// </summary>
    private readonly IDbContextFactory<Data.AppDbContext> _factory;

    public AccountingEngine(IDbContextFactory<Data.AppDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Fetch every accounting-relevant transaction in the half-open window
    /// <c>[from, to)</c> for a single tenant. Pass a date-only <paramref name="from"/>
    /// to get a whole business day; pass explicit datetimes for arbitrary windows
    /// (e.g. the existing <c>AccountingDayProcessor.GetOrCreateDayAsync(…, from, to)</c>
    /// signature).
    ///
    /// Settlement notes without a resolvable <c>LedgerId</c> are dropped silently — same
    /// behaviour as the legacy fetchers.
    /// </summary>
    /// <param name="mainCompanyId">MainCompanyId used for inter-company ledger detection.</param>
    public async Task<List<RawLedgerEntry>> FetchEntriesForPeriodAsync(
        DateTime from, DateTime to, int subCompanyId,
        int mainCompanyId = 0,
        IProgress<string>? progress = null)
    {
        // Reported before the context is created, so a progress listener sees the start message
        // even if opening the context then fails.
        progress?.Report($"Reading invoices for {from:dd-MMM-yyyy HH:mm} – {to:dd-MMM-yyyy HH:mm} (Sub:{subCompanyId})...");
        // await using disposes the context when the method leaves, including when a query throws;
        // every query below runs on this one context.
        await using var ctx = await _factory.CreateDbContextAsync();

        // SpecifyKind only relabels the Kind and does not convert the clock value, so a Local
        // 09:00 is compared as 09:00 UTC in every query below; values already marked Utc are left
        // untouched.
        if (from.Kind != DateTimeKind.Utc) from = DateTime.SpecifyKind(from, DateTimeKind.Utc);
        if (to.Kind   != DateTimeKind.Utc) to   = DateTime.SpecifyKind(to,   DateTimeKind.Utc);

        // Started after context creation and the Kind fixes, so the reported time covers only the
        // queries and the mapping into entries.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Entries are appended in a fixed order (sales, purchases, settlement CN, settlement DN,
        // the voucher header groups, then voucher lines) and returned in that order without
        // sorting.
        var allEntries = new List<RawLedgerEntry>();

        // ── 1) Invoices (financial cash/bank legs only) ────────────
        var salesList = await ctx.SalesInvoices
            .Where(s => s.CompanyId == subCompanyId && !s.IsDeleted
                && s.InvoiceDate >= from && s.InvoiceDate < to)
            .Select(s => new { s.InvoiceNumber, s.InvoiceDate })
            .ToListAsync();

        // One marker entry per sales invoice: mode SI, no LedgerId, zero debit and credit. Deleted
        // invoices are excluded, and an invoice dated exactly at `to` falls into the next window
        // because the upper bound is exclusive.
        foreach (var s in salesList)
        {
            allEntries.Add(new RawLedgerEntry
            {
                SubCompanyId = subCompanyId,
                Date = s.InvoiceDate, RefNumber = s.InvoiceNumber,
                Remarks = VoucherNarration.WithOrdinalStamp(VoucherNarration.Compose($"Sales {s.InvoiceNumber}"), s.InvoiceDate),
                ModeCode = "SI", LedgerCode = "", LedgerName = "",
                DebitAmount = 0m, CreditAmount = 0m, SourceType = "Sales", SourceId = 0,
                ProductName = "", ExpenseLedgerName = "",
            });
        }
        progress?.Report($" → Sales: {salesList.Count} transactions");

        var purchaseList = await ctx.PurchaseInvoices
            .Where(p => p.CompanyId == subCompanyId && !p.IsDeleted
                && p.InvoiceDate >= from && p.InvoiceDate < to)
            .Select(p => new { p.InvoiceNumber, p.InvoiceDate })
            .ToListAsync();

        // Same marker shape as sales, with mode PI. The Trim on the narration means a null invoice
        // number yields "Purchase" rather than "Purchase " with a trailing space.
        foreach (var p in purchaseList)
        {
            allEntries.Add(new RawLedgerEntry
            {
                SubCompanyId = subCompanyId,
                Date = p.InvoiceDate, RefNumber = p.InvoiceNumber,
                Remarks = VoucherNarration.WithOrdinalStamp(
                    VoucherNarration.Compose($"Purchase {p.InvoiceNumber}".Trim()), p.InvoiceDate),
                ModeCode = "PI", LedgerCode = "", LedgerName = "",
                DebitAmount = 0m, CreditAmount = 0m, SourceType = "Purchase", SourceId = 0,
                ProductName = "", ExpenseLedgerName = "",
            });
        }
        progress?.Report($" → Purchases: {purchaseList.Count} transactions");

        // ── 2) Settlement CN/DN ───────────────────────────────────
        var snSettlementCns = await ctx.CreditNotes
            .Where(n => n.CompanyId == subCompanyId && !n.IsDeleted
                && n.NoteDate >= from && n.NoteDate < to
                && n.Reason == "Settlement")
            .Select(n => new { n.NoteNumber, n.NoteDate, n.Amount,
                SI = ctx.SalesInvoices.FirstOrDefault(s => s.Id == n.SalesInvoiceId),
                PI = ctx.PurchaseInvoices.FirstOrDefault(p => p.Id == n.PurchaseInvoiceId) })
            .ToListAsync();

        // Only notes whose Reason is exactly "Settlement" reach here; the linked sales and
        // purchase invoices were loaded in the same query, so no per-note round trip is made.
        foreach (var cn in snSettlementCns)
        {
            // The LedgerId comes from the linked sales invoice, falling back to the linked
            // purchase invoice; if that still yields 0 the note is skipped. Example: a note with
            // no sales link whose purchase invoice has LedgerId 42 posts to 42, and a note with
            // neither link is dropped.
            int ledgerId = cn.SI?.LedgerId ?? cn.PI?.LedgerId ?? 0;
            if (ledgerId == 0) continue;
            // The "against" part names the sales invoice number, else the purchase one, else stays
            // empty, so the narration then ends after "against".
            string remarks = VoucherNarration.WithOrdinalStamp(VoucherNarration.Compose($"Settlement CN {cn.NoteNumber} against {cn.SI?.InvoiceNumber ?? cn.PI?.InvoiceNumber ?? ""}"), cn.NoteDate);
            // A settlement credit note posts its full Amount as a credit with zero debit;
            // VoucherId stays null because no voucher row backs it.
            allEntries.Add(new RawLedgerEntry
            {
                SubCompanyId = subCompanyId, VoucherId = null,
                LedgerId = ledgerId, Date = cn.NoteDate, RefNumber = cn.NoteNumber,
                Remarks = remarks, ModeCode = "CN", LedgerCode = "", LedgerName = "",
                DebitAmount = 0m, CreditAmount = cn.Amount,
                SourceType = "CreditNote", SourceId = 0, ProductName = "", ExpenseLedgerName = "",
            });
        }
        // This count includes notes skipped for lacking a ledger, so it can exceed the number of
        // CN entries added.
        progress?.Report($" → Settlement CN: {snSettlementCns.Count}");

        var snSettlementDns = await ctx.DebitNotes
            .Where(n => n.CompanyId == subCompanyId && !n.IsDeleted
                && n.NoteDate >= from && n.NoteDate < to
                && n.Reason == "Settlement")
            .Select(n => new { n.NoteNumber, n.NoteDate, n.Amount,
                SI = ctx.SalesInvoices.FirstOrDefault(s => s.Id == n.SalesInvoiceId),
                PI = ctx.PurchaseInvoices.FirstOrDefault(p => p.Id == n.PurchaseInvoiceId) })
            .ToListAsync();

        foreach (var dn in snSettlementDns)
        {
            // The same ledger resolution as the credit notes: sales invoice first, purchase
            // invoice second, and 0 skips the note.
            int ledgerId = dn.SI?.LedgerId ?? dn.PI?.LedgerId ?? 0;
            if (ledgerId == 0) continue;
            string remarks = VoucherNarration.WithOrdinalStamp(VoucherNarration.Compose($"Settlement DN {dn.NoteNumber} against {dn.SI?.InvoiceNumber ?? dn.PI?.InvoiceNumber ?? ""}"), dn.NoteDate);
            // Mirror of the credit-note case: the note's Amount goes to the debit side and the
            // credit is zero.
            allEntries.Add(new RawLedgerEntry
            {
                SubCompanyId = subCompanyId, VoucherId = null,
                LedgerId = ledgerId, Date = dn.NoteDate, RefNumber = dn.NoteNumber,
                Remarks = remarks, ModeCode = "DN", LedgerCode = "", LedgerName = "",
                DebitAmount = dn.Amount, CreditAmount = 0m,
                SourceType = "DebitNote", SourceId = 0, ProductName = "", ExpenseLedgerName = "",
            });
        }
        // As with credit notes, skipped notes are still counted here.
        progress?.Report($" → Settlement DN: {snSettlementDns.Count}");

        // ── 3) Vouchers ───────────────────────────────────────────
        var ledgerVouchers = await ctx.ReceiptVouchers
            .Where(v => v.CompanyId == subCompanyId && !v.IsDeleted
                && v.VoucherDate >= from && v.VoucherDate < to)
            .ToListAsync();
        // Header entries carry VoucherId, LedgerId and ModeCode but zero amounts; the actual debit
        // and credit figures for these vouchers arrive as separate line entries in step 4.
        foreach (var v in ledgerVouchers)
        {
            allEntries.Add(new RawLedgerEntry
            {
                SubCompanyId = subCompanyId, VoucherId = v.Id, SourceType = "ReceiptVoucher",
                VoucherNumber = v.VoucherNumber, LedgerId = v.LedgerId,
                Date = v.VoucherDate, RefNumber = v.VoucherNumber,
                Remarks = VoucherNarration.WithOrdinalStamp(VoucherNarration.Compose(v.Remarks), v.VoucherDate),
                ModeCode = v.ModeCode, LedgerCode = "", LedgerName = "",
                DebitAmount = 0m, CreditAmount = 0m,
            });
        }
        progress?.Report($" → Receipt vouchers: {ledgerVouchers.Count}");

        var paymentVouchers = await ctx.PaymentVouchers
            .Where(v => v.CompanyId == subCompanyId && !v.IsDeleted
                && v.VoucherDate >= from && v.VoucherDate < to)
            .ToListAsync();
        foreach (var v in paymentVouchers)
        {
            allEntries.Add(new RawLedgerEntry
            {
                SubCompanyId = subCompanyId, VoucherId = v.Id, SourceType = "PaymentVoucher",
                VoucherNumber = v.VoucherNumber, LedgerId = v.LedgerId,
                Date = v.VoucherDate, RefNumber = v.VoucherNumber,
                Remarks = VoucherNarration.WithOrdinalStamp(VoucherNarration.Compose(v.Remarks), v.VoucherDate),
                ModeCode = v.ModeCode, LedgerCode = "", LedgerName = "",
                DebitAmount = 0m, CreditAmount = 0m,
            });
        }
        progress?.Report($" → Payment vouchers: {paymentVouchers.Count}");

        var journalVouchers = await ctx.JournalVouchers
            .Where(v => v.CompanyId == subCompanyId && !v.IsDeleted
                && v.VoucherDate >= from && v.VoucherDate < to)
            .ToListAsync();
        // Journal main vouchers get no header entries; they are fetched only so their ids can feed
        // the voucher-line lookup.
        var journalMainVouchers = await ctx.JournalMainVouchers
            .Where(v => v.CompanyId == subCompanyId && !v.IsDeleted
                && v.VoucherDate >= from && v.VoucherDate < to)
            .ToListAsync();
        foreach (var v in journalVouchers)
        {
            allEntries.Add(new RawLedgerEntry
            {
                SubCompanyId = subCompanyId, VoucherId = v.Id, SourceType = "JournalVoucher",
                VoucherNumber = v.VoucherNumber, LedgerId = v.LedgerId,
                Date = v.VoucherDate, RefNumber = v.VoucherNumber,
                Remarks = VoucherNarration.WithOrdinalStamp(VoucherNarration.Compose(v.Remarks), v.VoucherDate),
                ModeCode = v.ModeCode, LedgerCode = "", LedgerName = "",
                DebitAmount = 0m, CreditAmount = 0m,
            });
        }
        // Counts only JournalVouchers; journal main vouchers are not included in any progress
        // count.
        progress?.Report($" → Journal vouchers: {journalVouchers.Count}");

        var accountCreditNotes = await ctx.AccountCreditNotes
            .Where(v => v.CompanyId == subCompanyId && !v.IsDeleted
                && v.VoucherDate >= from && v.VoucherDate < to)
            .ToListAsync();
        foreach (var v in accountCreditNotes)
        {
            allEntries.Add(new RawLedgerEntry
            {
                SubCompanyId = subCompanyId, VoucherId = v.Id, SourceType = "AccountCreditNote",
                VoucherNumber = v.VoucherNumber, LedgerId = v.LedgerId,
                Date = v.VoucherDate, RefNumber = v.VoucherNumber,
                Remarks = VoucherNarration.WithOrdinalStamp(VoucherNarration.Compose(v.Remarks), v.VoucherDate),
                ModeCode = v.ModeCode, LedgerCode = "", LedgerName = "",
                DebitAmount = 0m, CreditAmount = 0m,
            });
        }
        progress?.Report($" → Account Credit Notes: {accountCreditNotes.Count}");

        var accountDebitNotes = await ctx.AccountDebitNotes
            .Where(v => v.CompanyId == subCompanyId && !v.IsDeleted
                && v.VoucherDate >= from && v.VoucherDate < to)
            .ToListAsync();
        foreach (var v in accountDebitNotes)
        {
            allEntries.Add(new RawLedgerEntry
            {
                SubCompanyId = subCompanyId, VoucherId = v.Id, SourceType = "AccountDebitNote",
                VoucherNumber = v.VoucherNumber, LedgerId = v.LedgerId,
                Date = v.VoucherDate, RefNumber = v.VoucherNumber,
                Remarks = VoucherNarration.WithOrdinalStamp(VoucherNarration.Compose(v.Remarks), v.VoucherDate),
                ModeCode = v.ModeCode, LedgerCode = "", LedgerName = "",
                DebitAmount = 0m, CreditAmount = 0m,
            });
        }
        progress?.Report($" → Account Debit Notes: {accountDebitNotes.Count}");

        var purchaseExpenseVouchers = await ctx.PurchaseExpenseVouchers
            .Where(v => v.CompanyId == subCompanyId && !v.IsDeleted
                && v.VoucherDate >= from && v.VoucherDate < to)
            .ToListAsync();
        foreach (var v in purchaseExpenseVouchers)
        {
            allEntries.Add(new RawLedgerEntry
            {
                SubCompanyId = subCompanyId, VoucherId = v.Id, SourceType = "PurchaseExpenseVoucher",
                VoucherNumber = v.VoucherNumber, LedgerId = v.LedgerId,
                Date = v.VoucherDate, RefNumber = v.VoucherNumber,
                Remarks = VoucherNarration.WithOrdinalStamp(VoucherNarration.Compose(v.Remarks), v.VoucherDate),
                ModeCode = v.ModeCode, LedgerCode = "", LedgerName = "",
                DebitAmount = 0m, CreditAmount = 0m,
            });
        }
        progress?.Report($" → Purchase Expense Vouchers: {purchaseExpenseVouchers.Count}");

        // ── 4) Voucher lines (canonical truth source — replaces invoice legs) ──
        var voucherIds = new List<int>();
        // Ids from every voucher group read above, journal main vouchers included, are gathered so
        // a single query can pull all their lines. The order of the AddRange calls does not
        // matter, and a repeated id is harmless because Contains only tests membership.
        var ledgerVoucherIds = ledgerVouchers.Select(v => v.Id).ToList();
        var paymentVoucherIds = paymentVouchers.Select(v => v.Id).ToList();
        var journalVoucherIds = journalVouchers.Select(v => v.Id).ToList();
        var journalMainVoucherIds = journalMainVouchers.Select(v => v.Id).ToList();
        var accountCreditNoteIds = accountCreditNotes.Select(v => v.Id).ToList();
        var accountDebitNoteIds = accountDebitNotes.Select(v => v.Id).ToList();
        var purchaseExpenseVoucherIds = purchaseExpenseVouchers.Select(v => v.Id).ToList();
        voucherIds.AddRange(ledgerVoucherIds);
        voucherIds.AddRange(paymentVoucherIds);
        voucherIds.AddRange(journalVoucherIds);
        voucherIds.AddRange(journalMainVoucherIds);
        voucherIds.AddRange(accountCreditNoteIds);
        voucherIds.AddRange(accountDebitNoteIds);
        voucherIds.AddRange(purchaseExpenseVoucherIds);

        // Vouchers holding the BASE lines of sales-invoice return steps
        // (sales return, return note, expiry, cashier return); location
        // returns are excluded.
        voucherIds.AddRange(await ctx.VoucherLines
            .Where(l => l.SourceType != null
                && l.SourceType.StartsWith("SalesInvoice.")
                && (l.SourceType == "SalesInvoice.SalesReturn.BASE"
                    || l.SourceType == "SalesInvoice.ReturnNote.BASE"
                    || l.SourceType == "SalesInvoice.Expiry.BASE"
                    || l.SourceType == "SalesInvoice.CashierReturn.BASE")
                && l.VoucherId != null
                && l.Voucher!.CompanyId == subCompanyId
                && l.Voucher!.IsDeleted == false
                && l.Voucher!.VoucherDate >= from && l.Voucher!.VoucherDate < to
                && l.Voucher!.ReturnType != "Location")
            .Select(l => l.VoucherId!.Value)
            .Distinct()
            .ToListAsync());

        // Keeps only lines whose SourceType is null, empty, contains .LEG_R or .LEG_P, or is one
        // of the six Voucher.* types. For the return vouchers added just above, this means the
        // BASE lines themselves are not read; only their other lines that pass this filter come
        // through. EF Core turns the Contains over the id list into an IN test.
        var linesFromTheseVouchers = await ctx.VoucherLines
            .Where(l => l.VoucherId != null && voucherIds.Contains(l.VoucherId.Value)
                && (l.SourceType == null
                    || l.SourceType == ""
                    || l.SourceType.Contains(".LEG_R")
                    || l.SourceType.Contains(".LEG_P")
                    || l.SourceType == "Voucher.Receipt"
                    || l.SourceType == "Voucher.Payment"
                    || l.SourceType == "Voucher.Journal"
                    || l.SourceType == "Voucher.ACN"
                    || l.SourceType == "Voucher.ADN"
                    || l.SourceType == "Voucher.PurchaseExpense"))
            .Select(l => new
            {
                l.VoucherId, l.LedgerId,
                VoucherDate = l.Voucher!.VoucherDate,
                VoucherNumber = l.Voucher.VoucherNumber,
                ModeCode = l.Voucher.ModeCode,
                l.DebitAmount, l.CreditAmount,
                Remarks = l.Voucher.Remarks,
            })
            .ToListAsync();

        // SourceKind + SourceType per VoucherId so PL classification can target
        // and sort each source independently. Populated by VoucherPostingService
        // on every voucher creation.
        var voucherMeta = await ctx.Vouchers
            .Where(v => v.CompanyId == subCompanyId && !v.IsDeleted && v.VoucherDate >= from && v.VoucherDate < to)
            .Select(v => new { v.Id, v.SourceKind, SourceType = v.SourceType ?? "", v.MainCompanyId })
            .ToListAsync();
        // Metadata covers only Vouchers rows of this company that are not deleted and fall inside
        // the window; the second dictionary keeps the whole record for the inter-company check.
        var sourceKindByVid = voucherMeta.ToDictionary(v => v.Id, v => v.SourceKind);
        // Voucher metadata for the inter-company proxy detection below.
        // When the selected mainCompanyId is the voucher's MainCompanyId,
        // the FB credit/debit legs are dropped.
        var voucherFullByVid = voucherMeta.ToDictionary(v => v.Id, v => v);

        foreach (var l in linesFromTheseVouchers)
        {
            // The query already requires a VoucherId, so this only guards the Value access below.
            if (l.VoucherId == null) continue;
            // When the VoucherId has no metadata row, TryGetValue leaves sk at its type's default,
            // and that default's ToString becomes the entry's SourceType.
            sourceKindByVid.TryGetValue(l.VoucherId.Value, out var sk);

            // Each report only has one company's voucher rows in scope,
            // so the cross-post gate checks the voucher's MainCompanyId
            // against the selected mainCompanyId.
            if (mainCompanyId > 0
                && voucherFullByVid.TryGetValue(l.VoucherId.Value, out var vMeta)
                && vMeta.SourceType == "PostedInvoice"
                && vMeta.MainCompanyId == mainCompanyId)
            {
                // When the gate applies, a line is kept only if both amounts are at most 0.01; a
                // null CreditAmount compares false, and a null DebitAmount counts as 0. Example:
                // credit 250 is dropped, while debit 0.005 with credit null is kept. With
                // mainCompanyId at its default of 0, the gate is off and every fetched line is
                // added.
                if (l.CreditAmount > 0.01m) continue;  // FB leg
                if ((l.DebitAmount ?? 0m) > 0.01m) continue; // FB leg
            }

            // One entry per voucher line, so a multi-line voucher contributes one entry per leg;
            // null amounts become 0m.
            allEntries.Add(new RawLedgerEntry
            {
                SubCompanyId = subCompanyId, VoucherId = l.VoucherId, LedgerId = l.LedgerId,
                Date = l.VoucherDate, RefNumber = l.VoucherNumber,
                Remarks = VoucherNarration.WithOrdinalStamp(VoucherNarration.Compose(l.Remarks), l.VoucherDate),
                ModeCode = l.ModeCode ?? "", LedgerCode = "", LedgerName = "",
                DebitAmount = l.DebitAmount ?? 0m, CreditAmount = l.CreditAmount ?? 0m,
                // SourceType retains the ENUM value for backward compat.
                // New Sales/Purchase classification reads SourceKind instead.
                SourceType = sk.ToString(),
                SourceId = 0, ProductName = "", ExpenseLedgerName = "",
            });
        }
        // Reports lines fetched, not entries added, so it exceeds the added count whenever the
        // inter-company gate drops legs.
        progress?.Report($" → Voucher lines: {linesFromTheseVouchers.Count}");

        stopwatch.Stop();
        // The total covers every group, with invoice markers and voucher headers counted alongside
        // the amount-carrying lines.
        progress?.Report($"[READ_ACCOUNTING] Sub:{subCompanyId}, Entries: {allEntries.Count}, Time: {stopwatch.ElapsedMilliseconds}ms");
        // The list is never null; a window with no matching records returns an empty list.
        return allEntries;
    }
}
