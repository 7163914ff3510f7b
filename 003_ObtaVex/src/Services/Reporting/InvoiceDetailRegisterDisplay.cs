/*
 * Orders invoice register display rows by bill and then blanks fields that would repeat on every
 * line of the same bill. SortByBill must run first, because Walk compares each data row only with
 * the previous data row. Lines of one bill therefore form a section only when they are adjacent.
 * The two public blanking methods pick whether header amounts or header text are cleared.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>Stable grouping for invoice/sales/return register display rows.</summary>
internal static class InvoiceDetailRegisterDisplay
{
    public static void SortByBill(List<ReportDisplayRow> rows)
    {
        // List.Sort is not stable, so the comparer uses four keys: date, document id, entry type
        // ignoring case, then line number. Nullable.Compare puts rows with no DocumentDate before
        // dated rows.
        rows.Sort((left, right) =>
        {
            var date = Nullable.Compare(left.DocumentDate, right.DocumentDate);
            if (date != 0)
                return date;

            var doc = left.DocumentId.CompareTo(right.DocumentId);
            if (doc != 0)
                return doc;

            var type = string.Compare(left.EntryType, right.EntryType, StringComparison.OrdinalIgnoreCase);
            if (type != 0)
                return type;

            return left.LineNo.CompareTo(right.LineNo);
        });
    }

    /// <summary>Screen / published-print grids: repeated header amounts per bill section.</summary>
    public static void BlankRepeatedHeaderAmounts(IReadOnlyList<ReportDisplayRow> rows)
        => Walk(rows, clearText: false, clearHeaderAmounts: true);

    /// <summary>Printed reports: repeated header text only.</summary>
    public static void BlankRepeatedHeaderText(IReadOnlyList<ReportDisplayRow> rows)
        => Walk(rows, clearText: true, clearHeaderAmounts: false);

    private static void Walk(
        IReadOnlyList<ReportDisplayRow> rows,
        bool clearText,
        bool clearHeaderAmounts)
    {
        // Both trackers start null, so the first data row is never blanked.
        int? previousDocumentId = null;
        string? previousEntryType = null;

        foreach (var row in rows)
        {
            // Non-data rows are skipped without resetting the trackers, so a subtotal row between
            // two lines of the same bill does not start a new section.
            if (row.RowKind != ReportRowKind.Data)
                continue;

            // A null entry type counts as empty, so null and "" match each other.
            var entryType = row.EntryType ?? string.Empty;
            if (previousDocumentId == row.DocumentId &&
                string.Equals(previousEntryType, entryType, StringComparison.OrdinalIgnoreCase))
            {
                if (clearText)
                    ClearText(row);
                if (clearHeaderAmounts)
                    ClearHeaderAmounts(row);
            }

            // entryType was captured before ClearText emptied row.EntryType, so the next row still
            // compares against the real type.
            previousDocumentId = row.DocumentId;
            previousEntryType = entryType;
        }
    }

    private static void ClearText(ReportDisplayRow row)
    {
        row.EntryType = string.Empty;
        row.DocumentNo = string.Empty;
        row.DocumentDate = null;
        row.PartyName = string.Empty;
        row.City = string.Empty;
        row.BillType = string.Empty;
    }

    private static void ClearHeaderAmounts(ReportDisplayRow row)
    {
        // Setting these to zero makes a column sum over a bill count its amount and payments once,
        // on the first line.
        row.BillAmount = 0m;
        row.Pay1 = 0m;
        row.Pay2 = 0m;
        row.Pay3 = 0m;
        row.Pay4 = 0m;
        row.Pay5 = 0m;
    }
}
