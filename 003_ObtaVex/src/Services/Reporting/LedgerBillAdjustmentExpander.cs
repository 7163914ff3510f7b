/*
 * Takes ledger display rows that are already built and returns a new list. Every input row is
 * kept, in order, and each sale or purchase data row is followed by its bill settlement history.
 * History is fetched one document at a time from OutstandingBillService, so each qualifying row
 * costs one database call. Inserted rows are BillAdjustment rows at level 1, carrying the parent's
 * party and balance.
 */
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Appends bill-wise settlement history lines after each Sale / Purchase document row in party ledger reports.
/// </summary>
public sealed class LedgerBillAdjustmentExpander
{
    private readonly OutstandingBillService _outstandingBillService;

    public LedgerBillAdjustmentExpander(IDatabaseManager databaseManager)
    {
        _outstandingBillService = new OutstandingBillService(databaseManager);
    }

    public async Task<List<ReportDisplayRow>> ExpandAsync(
        IReadOnlyList<ReportDisplayRow> rows,
        CancellationToken cancellationToken = default)
    {
        var result = new List<ReportDisplayRow>(rows.Count);

        foreach (ReportDisplayRow row in rows)
        {
            result.Add(row);

            // Skips non-data rows, rows without a document number, and entry types other than sale
            // or purchase, such as returns and receipts.
            if (row.RowKind != ReportRowKind.Data ||
                string.IsNullOrWhiteSpace(row.DocumentNo) ||
                !TryResolveBillKind(row.EntryType, out bool isPurchase))
            {
                continue;
            }

            // The number is trimmed before lookup. DocumentId goes along only when positive;
            // otherwise null is passed so the lookup relies on number, party and kind.
            IReadOnlyList<BillSettlementHistoryLine> history =
                await _outstandingBillService.GetBillSettlementHistoryAsync(
                    row.DocumentNo.Trim(),
                    isPurchase,
                    row.PartyId,
                    row.DocumentId > 0 ? row.DocumentId : null);

            if (history.Count == 0)
            {
                continue;
            }

            // Orders adjustments by date, then by document number ignoring case.
            foreach (BillSettlementHistoryLine line in history
                         .OrderBy(h => h.DocumentDate)
                         .ThenBy(h => h.DocumentNo, StringComparer.OrdinalIgnoreCase))
            {
                // RunningBalance and BalanceIsDebit are copied from the parent row, so adjustment
                // rows repeat its balance rather than moving it. DocumentId becomes 0 when the
                // history line has no source id.
                result.Add(new ReportDisplayRow
                {
                    RowKind = ReportRowKind.BillAdjustment,
                    Level = 1,
                    PartyId = row.PartyId,
                    DocumentDate = line.DocumentDate,
                    EntryType = line.SettlementType,
                    DocumentNo = line.DocumentNo,
                    DocumentId = line.SourceDocumentId ?? 0,
                    Particulars = FormatAdjustmentParticulars(line),
                    RunningBalance = row.RunningBalance,
                    BalanceIsDebit = row.BalanceIsDebit,
                    AdjustmentAmount = line.Amount,
                    AdjustmentDocumentKind = line.DocumentKind
                });
            }
        }

        return result;
    }

    /// <summary>
    /// "Sale" or "Sales" (any case) means a sales bill and "Purchase" means a purchase bill. Blank
    /// and any other text return false with isPurchaseBill left false.
    /// </summary>
    private static bool TryResolveBillKind(string? entryType, out bool isPurchaseBill)
    {
        isPurchaseBill = false;
        if (string.IsNullOrWhiteSpace(entryType))
        {
            return false;
        }

        if (string.Equals(entryType, "Sales", StringComparison.OrdinalIgnoreCase)
            || string.Equals(entryType, "Sale", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(entryType, "Purchase", StringComparison.OrdinalIgnoreCase))
        {
            isPurchaseBill = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Starts with four spaces of indent. Settlement type "Receipt", number "R-12" and amount 1500
    /// give "    Adjustment: Receipt R-12 · " plus the formatted amount. A zero amount drops the
    /// part from the separator onward.
    /// </summary>
    private static string FormatAdjustmentParticulars(BillSettlementHistoryLine line) =>
        $"    Adjustment: {line.SettlementType} {line.DocumentNo}" +
        (line.Amount == 0m ? string.Empty : $" · {IndianNumberFormat.Currency(line.Amount)}");
}
