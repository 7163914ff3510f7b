/*
 * Filters already loaded transaction rows of any type by reflection. A row passes only if it has a
 * positive int Id, its date (when it has one) lies inside the range, and, when search text is
 * given, that text appears in its party name, document number, patient name, narration or remarks.
 * Property names are tried from fixed lists, and the first filled property in each list is used.
 */
namespace ObtaVex.Services;

/// <summary>
/// Client-side row filtering for transaction lists (search box, already loaded data).
/// </summary>
public static class TransactionListRowFilter
{
    private static readonly string[] DateNames =
    [
        "InvoiceDate", "VoucherDate", "NoteDate", "ChallanDate", "OrderDate", "QuotationDate",
        "EntryDate", "DocumentDate", "AdjustmentDate", "TransferDate", "BillDate"
    ];

    private static readonly string[] NumberNames =
    [
        "InvoiceNo", "VoucherNo", "NoteNo", "ChallanNo", "OrderNo", "QuotationNo",
        "EntryNo", "DocumentNo", "TransferNo", "AdjustmentNo"
    ];

    private static readonly string[] NameNames =
        ["PartyName", "PatientName", "AccountName", "SupplierName"];

    public static bool TryReadId(object item, out int id)
    {
        id = 0;
        var val = item.GetType().GetProperty("Id")?.GetValue(item);
        // A missing or non-int Id property returns false; an Id of 0 or below is still copied out
        // but reports false.
        if (val is int i)
        {
            id = i;
            return i > 0;
        }

        return false;
    }

    public static bool Matches(object item, DateTime fromDate, DateTime toDate, string? searchText)
    {
        if (!TryReadId(item, out _))
            return false;

        var rowDate = ReadDate(item);
        // Rows with no DateTime value in any listed property skip the date check. The comparison
        // uses whole days, so with a range from the 1st to the 31st a row stamped 31st 23:59 still
        // passes.
        if (rowDate.HasValue)
        {
            var d = rowDate.Value.Date;
            if (d < fromDate.Date || d > toDate.Date)
                return false;
        }

        if (string.IsNullOrWhiteSpace(searchText))
            return true;

        var needle = searchText.Trim();
        if (Contains(ReadPartyName(item), needle) ||
            Contains(ReadNumber(item), needle))
            return true;

        // These are checked only after party name and number fail; the first case-insensitive
        // substring hit returns true.
        foreach (var name in new[] { "PatientName", "Narration", "Remarks" })
        {
            if (Contains(ReadDirect(item, name), needle))
                return true;
        }

        return false;
    }

    private static bool Contains(string? value, string needle) =>
        !string.IsNullOrEmpty(value) && value.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private static DateTime? ReadDate(object item)
    {
        foreach (var name in DateNames)
        {
            // A DateTime? property holding a value also matches here, since it boxes as DateTime;
            // a null one is skipped.
            if (item.GetType().GetProperty(name)?.GetValue(item) is DateTime dt)
                return dt;
        }

        return null;
    }

    private static string ReadNumber(object item)
    {
        foreach (var name in NumberNames)
        {
            var value = ReadDirect(item, name);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return string.Empty;
    }

    private static string ReadPartyName(object item)
    {
        foreach (var name in NameNames)
        {
            var value = ReadDirect(item, name);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        // With no filled name property, the Party object's Name and Code are joined: Name "North
        // Depot" and Code "P01" give "North Depot P01", so a search can match either part.
        var party = item.GetType().GetProperty("Party")?.GetValue(item);
        if (party == null)
            return string.Empty;

        var pName = ReadDirect(party, "Name");
        var pCode = ReadDirect(party, "Code");
        return string.IsNullOrWhiteSpace(pCode) ? pName : $"{pName} {pCode}";
    }

    private static string ReadDirect(object item, string propertyName) =>
        item.GetType().GetProperty(propertyName)?.GetValue(item)?.ToString()?.Trim() ?? string.Empty;
}
