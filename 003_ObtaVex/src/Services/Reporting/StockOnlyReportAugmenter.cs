/*
 * Adds display-only memo rows for stock-only documents to a party ledger's row list, then returns
 * the rows re-sorted by date and document number. AugmentAsync acts only for the "Ledger" report
 * with a positive party filter and a series scope other than Accounting. It loads the series id
 * sets once from the active-year context. It then queries one stock-only opening balance and the
 * party's sales, purchases, receipts and payments in the period. AlreadyOnLedger stops a document
 * from being added when a Data row already shows it, and CarryAccountingBalance gives memo rows in
 * a sorted list the balance of the Data row before them.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Appends stock-only ("dotted" SK-series) documents into the party ledger grid
/// as display-only memo rows.
/// </summary>
public static class StockOnlyReportAugmenter
{
    /// <summary>
    /// Shared tail for every memo remark, used both by the opening row and by AppendMemoSuffix, so
    /// that memo rows read as carrying no account effect.
    /// </summary>
    private const string MemoSuffix = " (stock-only — no account effect)";

    /// <summary>
    /// The caller's list is changed in place by Add. The early returns hand back that same list
    /// unsorted, while the full path returns a new list sorted by date.
    /// </summary>
    public static async Task<List<ReportDisplayRow>> AugmentAsync(
        string reportKey,
        ReportRunOptions options,
        List<ReportDisplayRow> rows,
        IDatabaseManager databaseManager,
        CancellationToken cancellationToken = default)
    {
        // Case-insensitive match. Any other report key returns the rows untouched.
        if (!string.Equals(reportKey, "Ledger", StringComparison.OrdinalIgnoreCase))
            return rows;

        var choice = SeriesDocumentChoice.From(options);
        if (choice.Scope == DocumentSeriesScope.Accounting)
            return rows;

        // Without a positive party id there is no single party to look up, so nothing is added.
        if (!options.Filter.PartyId.HasValue || options.Filter.PartyId.Value <= 0)
            return rows;

        var partyId = options.Filter.PartyId.Value;
        var from = options.Filter.FromDate.Date;
        var to = options.Filter.ToDate.Date;
        // A reversed range is swapped rather than rejected, so 31 Mar to 1 Mar becomes 1 Mar to 31
        // Mar.
        if (to < from)
            (from, to) = (to, from);

        // The context is disposed when the method ends. Every query is therefore materialised with
        // ToListAsync before its results are used.
        using var ctx = databaseManager.GetActiveYearContext();
        // Supplies the series id sets that decide which documents each query below picks up.
        var lookup = StockOnlySeriesHelper.Load(ctx);

        // Stock-only opening balance (on or before/in period) → one memo row.
        if (choice.Scope is DocumentSeriesScope.All or DocumentSeriesScope.StockOnly
            || (choice.Scope == DocumentSeriesScope.OneSeries
                && choice.SeriesId is { } sid && lookup.NonAccountingSeriesIds.Contains(sid)))
        {
            // Only the first match is taken, even if several stock-only openings exist for the
            // party. Bills are included so their numbers can go into the remark, and zero amounts
            // are skipped.
            var opening = await ctx.LedgerOpeningBalances
                .AsNoTracking()
                .Include(o => o.Bills)
                .FirstOrDefaultAsync(o =>
                    o.PartyId == partyId && o.IsStockOnly && o.OpeningAmount != 0m, cancellationToken);
            if (opening is not null)
            {
                // An opening dated before the period is shown on its first day. For example, an
                // opening on 1 Apr with a period from 1 Jun is shown on 1 Jun. An opening dated
                // after the period end is dropped by the next check.
                var openingDate = opening.OpeningDate.Date < from ? from : opening.OpeningDate.Date;
                if (openingDate <= to)
                {
                    // No bills gives no extra text. Bills A1 and A2 give " Bills: A1, A2".
                    var billText = opening.Bills.Count == 0
                        ? string.Empty
                        : " Bills: " + string.Join(", ", opening.Bills.Select(b => b.BillNumber));
                    rows.Add(new ReportDisplayRow
                    {
                        RowKind = ReportRowKind.StockOnlyMemo,
                        PartyId = partyId,
                        DocumentDate = openingDate,
                        EntryType = "Stock Opening",
                        DocumentNo = "SK-OPEN",
                        DebitAmount = opening.IsDebit ? opening.OpeningAmount : 0m,
                        CreditAmount = opening.IsDebit ? 0m : opening.OpeningAmount,
                        Remarks = $"Stock-only opening (SKS/SKR/SKP/SKY){billText}{MemoSuffix}"
                    });
                }
            }
        }

        // An empty series set skips the database query entirely.
        if (lookup.StockOnlySalesSeriesIds.Count > 0)
        {
            var numbers = await ctx.SalesInvoices
                .AsNoTracking()
                .Where(si => si.PartyId == partyId
                    && si.InvoiceDate >= from && si.InvoiceDate <= to
                    && si.DocumentSeriesId.HasValue
                    && lookup.StockOnlySalesSeriesIds.Contains(si.DocumentSeriesId.Value))
                .Select(si => new { si.Id, si.InvoiceNo, si.InvoiceDate, si.NetTotal, si.Remarks, si.DocumentSeriesId })
                .ToListAsync(cancellationToken);

            foreach (var n in numbers)
            {
                // Each document is also checked against the report's series choice, with the sales
                // series set passed to Allows.
                if (!choice.Allows(n.DocumentSeriesId, lookup.StockOnlySalesSeriesIds))
                    continue;
                // Skipped if a Data row already has this invoice number, or the same id with entry
                // type "Sales" or "Sale".
                if (AlreadyOnLedger(rows, n.Id, n.InvoiceNo, "Sales", "Sale"))
                    continue;
                // Sales to the party are placed on the debit side. Purchases and receipts go to
                // credit, and payments to debit.
                rows.Add(new ReportDisplayRow
                {
                    RowKind = ReportRowKind.StockOnlyMemo,
                    PartyId = partyId,
                    DocumentDate = n.InvoiceDate,
                    EntryType = "Stock Sale",
                    DocumentNo = n.InvoiceNo,
                    DocumentId = n.Id,
                    DebitAmount = n.NetTotal,
                    Remarks = AppendMemoSuffix(n.Remarks, n.InvoiceNo)
                });
            }
        }

        if (lookup.StockOnlyPurchaseSeriesIds.Count > 0)
        {
            var numbers = await ctx.PurchaseInvoices
                .AsNoTracking()
                .Where(pi => pi.PartyId == partyId
                    && pi.InvoiceDate >= from && pi.InvoiceDate <= to
                    && pi.DocumentSeriesId.HasValue
                    && lookup.StockOnlyPurchaseSeriesIds.Contains(pi.DocumentSeriesId.Value))
                .Select(pi => new { pi.Id, pi.InvoiceNo, pi.InvoiceDate, pi.NetTotal, pi.Remarks, pi.DocumentSeriesId })
                .ToListAsync(cancellationToken);

            foreach (var n in numbers)
            {
                if (!choice.Allows(n.DocumentSeriesId, lookup.StockOnlyPurchaseSeriesIds))
                    continue;
                // Only the entry type "Purchase" counts for the id match here.
                if (AlreadyOnLedger(rows, n.Id, n.InvoiceNo, "Purchase"))
                    continue;
                rows.Add(new ReportDisplayRow
                {
                    RowKind = ReportRowKind.StockOnlyMemo,
                    PartyId = partyId,
                    DocumentDate = n.InvoiceDate,
                    EntryType = "Stock Purchase",
                    DocumentNo = n.InvoiceNo,
                    DocumentId = n.Id,
                    CreditAmount = n.NetTotal,
                    Remarks = AppendMemoSuffix(n.Remarks, n.InvoiceNo)
                });
            }
        }

        // Receipts and payments share this one series set, and both queries run only when it is
        // non-empty.
        if (lookup.SettlementSeriesIds.Count > 0)
        {
            var receipts = await ctx.ReceiptVouchers
                .AsNoTracking()
                .Where(rv => rv.PartyId == partyId
                    && rv.VoucherDate >= from && rv.VoucherDate <= to
                    && rv.DocumentSeriesId.HasValue
                    && lookup.SettlementSeriesIds.Contains(rv.DocumentSeriesId.Value))
                .Select(rv => new { rv.Id, rv.VoucherNo, rv.VoucherDate, rv.NetAmount, rv.Narration, rv.DocumentSeriesId })
                .ToListAsync(cancellationToken);

            foreach (var n in receipts)
            {
                if (!choice.Allows(n.DocumentSeriesId, lookup.SettlementSeriesIds))
                    continue;
                if (AlreadyOnLedger(rows, n.Id, n.VoucherNo, "Receipt"))
                    continue;
                rows.Add(new ReportDisplayRow
                {
                    RowKind = ReportRowKind.StockOnlyMemo,
                    PartyId = partyId,
                    DocumentDate = n.VoucherDate,
                    EntryType = "Stock Receipt",
                    DocumentNo = n.VoucherNo,
                    DocumentId = n.Id,
                    CreditAmount = n.NetAmount,
                    Remarks = AppendMemoSuffix(n.Narration, n.VoucherNo)
                });
            }

            var payments = await ctx.PaymentVouchers
                .AsNoTracking()
                .Where(pv => pv.PartyId == partyId
                    && pv.VoucherDate >= from && pv.VoucherDate <= to
                    && pv.DocumentSeriesId.HasValue
                    && lookup.SettlementSeriesIds.Contains(pv.DocumentSeriesId.Value))
                .Select(pv => new { pv.Id, pv.VoucherNo, pv.VoucherDate, pv.NetAmount, pv.Narration, pv.DocumentSeriesId })
                .ToListAsync(cancellationToken);

            foreach (var n in payments)
            {
                if (!choice.Allows(n.DocumentSeriesId, lookup.SettlementSeriesIds))
                    continue;
                if (AlreadyOnLedger(rows, n.Id, n.VoucherNo, "Payment"))
                    continue;
                rows.Add(new ReportDisplayRow
                {
                    RowKind = ReportRowKind.StockOnlyMemo,
                    PartyId = partyId,
                    DocumentDate = n.VoucherDate,
                    EntryType = "Stock Payment",
                    DocumentNo = n.VoucherNo,
                    DocumentId = n.Id,
                    DebitAmount = n.NetAmount,
                    Remarks = AppendMemoSuffix(n.Narration, n.VoucherNo)
                });
            }
        }

        // Memo rows end up interleaved with the existing rows by date. LINQ ordering is stable, so
        // rows with equal date and number keep their earlier order.
        return rows
            .OrderBy(r => r.DocumentDate)
            .ThenBy(r => r.DocumentNo)
            .ToList();
    }

    /// <summary>
    /// Only Data rows are compared. A trimmed, case-insensitive number match counts whatever the
    /// entry type, so "s-10 " matches "S-10". An id match needs a positive id and one of the given
    /// entry types, because ids from separate document tables can coincide.
    /// </summary>
    private static bool AlreadyOnLedger(
        List<ReportDisplayRow> rows,
        int documentId,
        string? documentNo,
        params string[] voucherTypes)
    {
        var no = documentNo?.Trim();
        foreach (var row in rows)
        {
            if (row.RowKind != ReportRowKind.Data)
                continue;
            if (!string.IsNullOrEmpty(no)
                && string.Equals(row.DocumentNo?.Trim(), no, StringComparison.OrdinalIgnoreCase))
                return true;
            if (documentId > 0
                && row.DocumentId == documentId
                && voucherTypes.Any(t => string.Equals(row.EntryType, t, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Null or whitespace narration falls back to the document number. For example, null with
    /// "SK/5" gives "SK/5 (stock-only — no account effect)".
    /// </summary>
    private static string AppendMemoSuffix(string? narration, string documentNo)
    {
        var baseText = string.IsNullOrWhiteSpace(narration) ? documentNo : narration.Trim();
        return baseText + MemoSuffix;
    }

    /// <summary>
    /// After chronological resorting, derive a <b>row-derived</b> running balance for memo rows
    /// from the last real row before the memo.
    /// </summary>
    public static void CarryAccountingBalance(IList<ReportDisplayRow> rows)
    {
        // Holds the signed balance of the latest Data row seen. Memo rows never change it, so
        // consecutive memos all copy the same value.
        decimal signed = 0m;
        var anyReal = false;
        foreach (var r in rows)
        {
            if (r.RowKind == ReportRowKind.Data)
            {
                // BalanceIsDebit=true → positive; false → negative.
                signed = r.BalanceIsDebit ? r.RunningBalance : -r.RunningBalance;
                anyReal = true;
            }
            else if (r.RowKind == ReportRowKind.StockOnlyMemo && anyReal)
            {
                // A credit balance of 500 becomes -500 and is written back as 500 with
                // BalanceIsDebit false. A zero balance is marked as debit.
                r.RunningBalance = Math.Abs(signed);
                r.BalanceIsDebit = signed >= 0m;
            }
        }
    }
}
