/*
 * Gives ledger entry types a same-day rank and sorts display rows by day, then that rank, then
 * time and identifying fields.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Ledger viewer ordering: calendar day, then Sales/Purchase, returns and notes, other lines, and receipts/payments last.
/// </summary>
public static class LedgerReportOrdering
{
    /// <summary>
    /// Trimmed and upper-cased before matching, so " receipt " ranks 3. Null or unknown types such
    /// as "Journal" rank 2.
    /// </summary>
    public static int Priority(string? type) => type?.Trim().ToUpperInvariant() switch
    {
        "SALE" or "SALES" or "PURCHASE" or "SALES CHALLAN" or "PURCHASE CHALLAN" => 0,
        "ACCOUNTDEBITNOTE" or "SALES RETURN" or "PURCHASE RETURN" or "CREDIT NOTE" or "DEBIT NOTE" or "CREDITNOTE" or "DEBITNOTE" or "ACCOUNTCREDITNOTE" or "ACCOUNT CREDIT NOTE" or "ACCOUNT DEBIT NOTE" => 1,
        "RECEIPT" or "PAYMENT" => 3,
        _ => 2
    };

    /// <summary>
    /// The day comes before the rank and the full timestamp after it, so a 10:00 receipt still
    /// follows a 15:00 sale on the same day. Rows with no date sort first.
    /// </summary>
    public static List<ReportDisplayRow> Sort(IEnumerable<ReportDisplayRow> rows) =>
        rows.OrderBy(r => r.DocumentDate?.Date)
            .ThenBy(r => Priority(r.EntryType))
            .ThenBy(r => r.DocumentDate)
            .ThenBy(r => r.EntryType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.DocumentNo, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.DocumentId)
            .ToList();
}
