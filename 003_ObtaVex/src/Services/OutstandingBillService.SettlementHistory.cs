/*
 * Builds the settlement history of one bill from the active financial year and provides private
 * helpers for the bill lists. The history method opens its own year context from
 * `_databaseManager` and disposes it before returning. It reads allocation rows to find Receipt
 * and Payment vouchers, then adds credit- and debit-note adjustments from the matching invoice,
 * and returns all lines sorted by date and document number. The helpers filter invoice lists by
 * Stock-only series, sum note adjustments per opening bill, and round amounts to two decimals.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Unsettled bills (invoices, credit/debit notes, and opening balances) with remaining amounts,
/// using <see cref="BillAllocation"/>, <see cref="ReceiptVoucher"/>, and <see cref="PaymentVoucher"/> rows.
/// Also exposes per-bill settlement history (partial and final Receipt / Payment allocations).
/// </summary>
public sealed partial class OutstandingBillService
{
    /// <summary>
    /// Chronological settlements for one bill number (and optionally party) in the active year:
    /// Receipt / Payment vouchers from allocations, plus credit or debit notes applied to the invoice.
    /// </summary>
    /// <param name="billNo">Invoice number or opening bill number.</param>
    /// <param name="isPurchaseBill">True for opening purchase bill list rows.</param>
    /// <param name="partyId">Optional scope (recommended when bill numbers repeat across parties).</param>
    /// <param name="invoiceId">
    /// Optional invoice PK when multiple posted invoices share the same <paramref name="billNo"/> and
    /// <paramref name="partyId"/> (e.g. grid row selection). When set, allocation rows are filtered to it.
    /// </param>
    public async Task<IReadOnlyList<BillSettlementHistoryLine>> GetBillSettlementHistoryAsync(
        string billNo,
        bool isPurchaseBill,
        int? partyId = null,
        int? invoiceId = null)
    {
        // A null, empty or whitespace bill number returns an empty list without opening a year
        // context.
        if (string.IsNullOrWhiteSpace(billNo))
        {
            return Array.Empty<BillSettlementHistoryLine>();
        }

        // Matching below is exact on the trimmed value against BillNumber and InvoiceNo, so stored
        // numbers that carry padding will not match.
        var trimmed = billNo.Trim();
        using var year = _databaseManager.GetActiveYearContext();

        // When only an invoice id is given, the party is taken from that invoice and scopes the
        // allocation query. Both the id and the bill number must match. An id of zero or less
        // skips this lookup.
        if (partyId is null && invoiceId is > 0)
        {
            partyId = isPurchaseBill
                ? await year.PurchaseInvoices.AsNoTracking()
                    .Where(i => i.Id == invoiceId.Value && i.InvoiceNo == trimmed)
                    .Select(i => (int?)i.PartyId)
                    .FirstOrDefaultAsync()
                : await year.SalesInvoices.AsNoTracking()
                    .Where(i => i.Id == invoiceId.Value && i.InvoiceNo == trimmed)
                    .Select(i => (int?)i.PartyId)
                    .FirstOrDefaultAsync();
            // An id that does not belong to this bill number gives an empty history rather than
            // falling back to an unscoped search.
            if (partyId is null)
            {
                return Array.Empty<BillSettlementHistoryLine>();
            }
        }

        var lines = new List<BillSettlementHistoryLine>();

        // Allocations are filtered by bill number and party only. With no party, rows for the same
        // bill number under every party are included.
        var allocations = await year.BillAllocations.AsNoTracking()
            .Where(a => a.BillNumber == trimmed && (!partyId.HasValue || a.BillPartyId == partyId.Value))
            .ToListAsync();

        if (allocations.Count > 0)
        {
            // Distinct ids mean a voucher allocated to this bill in several rows is loaded once.
            // Each allocation row still produces its own line.
            var receiptIds = allocations
                .Where(a => a.ReceiptVoucherId.HasValue)
                .Select(a => a.ReceiptVoucherId!.Value)
                .Distinct()
                .ToList();

            var paymentIds = allocations
                .Where(a => a.PaymentVoucherId.HasValue)
                .Select(a => a.PaymentVoucherId!.Value)
                .Distinct()
                .ToList();

            // The query is skipped when no ids exist, and an empty dictionary keeps the lookup
            // below uniform.
            var receipts = receiptIds.Count == 0
                ? new Dictionary<int, ReceiptVoucher>()
                : await year.ReceiptVouchers.AsNoTracking()
                    .Where(v => receiptIds.Contains(v.Id))
                    .ToDictionaryAsync(v => v.Id);

            var payments = paymentIds.Count == 0
                ? new Dictionary<int, PaymentVoucher>()
                : await year.PaymentVouchers.AsNoTracking()
                    .Where(v => paymentIds.Contains(v.Id))
                    .ToDictionaryAsync(v => v.Id);

            foreach (var allocation in allocations)
            {
                // The receipt side is checked first. An allocation whose voucher is not found in
                // this year's table produces no line.
                if (allocation.ReceiptVoucherId is { } rid && receipts.TryGetValue(rid, out var rv))
                {
                    lines.Add(new BillSettlementHistoryLine
                    {
                        SettlementType = "Receipt",
                        DocumentNo = rv.VoucherNo,
                        DocumentDate = rv.VoucherDate,
                        Amount = allocation.AllocatedAmount,
                        SourceDocumentId = rid,
                        DocumentKind = BillSettlementDocumentKind.Receipt
                    });
                    // This stops an allocation that carries both voucher ids from also being
                    // listed as a Payment.
                    continue;
                }

                if (allocation.PaymentVoucherId is { } pid && payments.TryGetValue(pid, out var pv))
                {
                    lines.Add(new BillSettlementHistoryLine
                    {
                        SettlementType = "Payment",
                        DocumentNo = pv.VoucherNo,
                        DocumentDate = pv.VoucherDate,
                        Amount = allocation.AllocatedAmount,
                        SourceDocumentId = pid,
                        DocumentKind = BillSettlementDocumentKind.Payment
                    });
                }
            }
        }

        // Sales bills get only credit-note lines. Purchase bills in the else branch get both
        // credit- and debit-note lines.
        if (!isPurchaseBill)
        {
            // The invoice id narrows the match only when supplied. Without it, the first invoice
            // matching the number and party is used.
            var invoice = await year.SalesInvoices.AsNoTracking()
                .FirstOrDefaultAsync(si =>
                    si.InvoiceNo == trimmed &&
                    (!partyId.HasValue || si.PartyId == partyId.Value) &&
                    (!invoiceId.HasValue || si.Id == invoiceId.Value));

            if (invoice is not null)
            {
                var cnAdjustments = await year.SalesInvoiceCreditAdjustments.AsNoTracking()
                    .Where(a => a.SalesInvoiceId == invoice.Id)
                    .ToListAsync();

                foreach (var adj in cnAdjustments)
                {
                    lines.Add(new BillSettlementHistoryLine
                    {
                        SettlementType = "Credit Note",
                        DocumentNo = adj.CreditNoteNo,
                        DocumentDate = adj.CreditNoteDate,
                        Amount = adj.AdjustedAmount,
                        SourceDocumentId = adj.CreditNoteId,
                        DocumentKind = BillSettlementDocumentKind.CreditNote
                    });
                }

                // This is a fallback for an invoice that records an applied credit amount but has
                // no adjustment rows. At this point the only CreditNote lines come from the
                // adjustment rows above. For example, AppliedCreditNoteAmount 500.00 with no rows
                // adds one "(on bill)" line of 500.00 dated on the invoice date, with the invoice
                // id as its source.
                if (invoice.AppliedCreditNoteAmount > 0m && !lines.Any(l => l.DocumentKind == BillSettlementDocumentKind.CreditNote))
                {
                    lines.Add(new BillSettlementHistoryLine
                    {
                        SettlementType = "Credit Note",
                        DocumentNo = "(on bill)",
                        DocumentDate = invoice.InvoiceDate,
                        Amount = invoice.AppliedCreditNoteAmount,
                        SourceDocumentId = invoice.Id,
                        DocumentKind = BillSettlementDocumentKind.CreditNote
                    });
                }
            }
        }
        else
        {
            // The purchase lookup uses the same number, party and id scoping as the sales branch.
            var invoice = await year.PurchaseInvoices.AsNoTracking()
                .FirstOrDefaultAsync(pi =>
                    pi.InvoiceNo == trimmed &&
                    (!partyId.HasValue || pi.PartyId == partyId.Value) &&
                    (!invoiceId.HasValue || pi.Id == invoiceId.Value));

            if (invoice is not null)
            {
                var cnAdjustments = await year.PurchaseInvoiceCreditAdjustments.AsNoTracking()
                    .Where(a => a.PurchaseInvoiceId == invoice.Id)
                    .ToListAsync();

                foreach (var adj in cnAdjustments)
                {
                    lines.Add(new BillSettlementHistoryLine
                    {
                        SettlementType = "Credit Note",
                        DocumentNo = adj.CreditNoteNo,
                        DocumentDate = adj.CreditNoteDate,
                        Amount = adj.AdjustedAmount,
                        SourceDocumentId = adj.CreditNoteId,
                        DocumentKind = BillSettlementDocumentKind.CreditNote
                    });
                }

                // Debit-note adjustments are loaded after credit notes, so each kind is appended
                // in its own block before the final sort.
                var dnAdjustments = await year.PurchaseInvoiceDebitAdjustments.AsNoTracking()
                    .Where(a => a.PurchaseInvoiceId == invoice.Id)
                    .ToListAsync();

                foreach (var adj in dnAdjustments)
                {
                    lines.Add(new BillSettlementHistoryLine
                    {
                        SettlementType = "Debit Note",
                        DocumentNo = adj.DebitNoteNo,
                        DocumentDate = adj.DebitNoteDate,
                        Amount = adj.AdjustedAmount,
                        SourceDocumentId = adj.DebitNoteId,
                        DocumentKind = BillSettlementDocumentKind.DebitNote
                    });
                }

                // This is the same credit fallback as the sales side. It is skipped whenever any
                // credit adjustment row exists, even if those rows total less than
                // AppliedCreditNoteAmount.
                if (invoice.AppliedCreditNoteAmount > 0m && !lines.Any(l => l.DocumentKind == BillSettlementDocumentKind.CreditNote))
                {
                    lines.Add(new BillSettlementHistoryLine
                    {
                        SettlementType = "Credit Note",
                        DocumentNo = "(on bill)",
                        DocumentDate = invoice.InvoiceDate,
                        Amount = invoice.AppliedCreditNoteAmount,
                        SourceDocumentId = invoice.Id,
                        DocumentKind = BillSettlementDocumentKind.CreditNote
                    });
                }

                // Debit fallback: it is added only when the invoice records an applied debit
                // amount and no debit adjustment row was found.
                if (invoice.AppliedDebitNoteAmount > 0m && !lines.Any(l => l.DocumentKind == BillSettlementDocumentKind.DebitNote))
                {
                    lines.Add(new BillSettlementHistoryLine
                    {
                        SettlementType = "Debit Note",
                        DocumentNo = "(on bill)",
                        DocumentDate = invoice.InvoiceDate,
                        Amount = invoice.AppliedDebitNoteAmount,
                        SourceDocumentId = invoice.Id,
                        DocumentKind = BillSettlementDocumentKind.DebitNote
                    });
                }
            }
        }

        // The sort is by date and then by document number as a string, so "R10" sorts before "R9"
        // on the same date. OrderBy is stable, so lines with equal date and number keep their
        // insertion order.
        return lines
            .OrderBy(l => l.DocumentDate)
            .ThenBy(l => l.DocumentNo)
            .ToList();
    }
    /// <summary>
    /// Applies the Stock-only split to a list of invoices using their
    /// <c>DocumentSeriesId</c>. <see cref="StockOnlyBillScope.Exclude"/> keeps
    /// non-Stock-only invoices and rows without a series id;
    /// <see cref="StockOnlyBillScope.Only"/> keeps only those belonging to the
    /// supplied set of Stock-only series. <see cref="StockOnlyBillScope.Include"/>
    /// returns the list untouched (split disabled).
    /// </summary>
    private static List<T> FilterStockOnlyInvoices<T>(
        List<T> invoices,
        Func<T, int?> seriesIdSelector,
        HashSet<int> stockOnlyIds,
        StockOnlyBillScope scope)
    {
        // When the Stock-only series set is empty, the Exclude filter is a no-op (every
        // bill survives) and Only would drop everything, so both short-circuit.
        if (stockOnlyIds.Count == 0)
        {
            // Only returns a new empty list. Exclude returns the caller's list instance itself,
            // not a copy.
            return scope == StockOnlyBillScope.Only ? [] : invoices;
        }

        // Any scope value other than Only or Include takes the Exclude branch.
        return scope switch
        {
            StockOnlyBillScope.Only =>
                invoices.Where(i => seriesIdSelector(i) is { } sid && stockOnlyIds.Contains(sid)).ToList(),
            StockOnlyBillScope.Include =>
                invoices,
            _ => // Exclude (default)
                invoices.Where(i => seriesIdSelector(i) is not { } sid || !stockOnlyIds.Contains(sid)).ToList()
        };
    }

    /// <summary>
    /// Sums the credit-note amounts adjusted against each opening bill. Ids with no adjustment
    /// are absent from the result, not zero. For example, two adjustments of 150.00 and 50.00 on
    /// bill 7 give {7: 200.00}.
    /// </summary>
    private static async Task<Dictionary<int, decimal>> LoadOpeningNoteAmountsAsync(
        YearDbContext year,
        IEnumerable<int> openingBillIds)
    {
        // Duplicate ids are removed before building the query's Contains list. An empty input
        // returns without querying.
        var ids = openingBillIds.Distinct().ToArray();
        if (ids.Length == 0)
            return new Dictionary<int, decimal>();

        // Grouping and summing are part of the query itself, so one row per opening bill comes
        // back rather than every adjustment.
        var query = year.OpeningBillNoteAdjustments
            .AsNoTracking()
            .Where(h => ids.Contains(h.LedgerOpeningBillId))
            .GroupBy(h => h.LedgerOpeningBillId)
            .Select(g => new
            {
                OpeningBillId = g.Key,
                Amount = g.Sum(h => h.AdjustedAmount)
            });

        var rows = await query.ToListAsync();
        // Keys are unique because they come from the grouping, so ToDictionary cannot hit a
        // duplicate key.
        return rows.ToDictionary(r => r.OpeningBillId, r => r.Amount);
    }

    /// <summary>
    /// Rounds to two decimals with midpoints away from zero. For example, 2.345 becomes 2.35 and
    /// -2.345 becomes -2.35, where the default banker's rounding would give 2.34.
    /// </summary>
    private static decimal Currency(decimal amount) => decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
}
