/*
 * Turns report rows into cell text for on-screen display and into typed values for export. A row
 * can be a ReportDisplayRow, or a DataRow or DataRowView from a table named "DynamicTrade", whose
 * string RowKind column is mapped onto the ReportRowKind enum. FormatCellValue and
 * GetExportCellValue follow the same path. Spacer rows give blanks, and heading rows show a label
 * only in the product or first column. Total rows show their value, or fall back to a label. All
 * other rows go through GetRawValue, then through number, date or boolean formatting. The Excel
 * format helpers use the same decimal rules as the on-screen formatting.
 */
using System;
using System.Data;
using System.Globalization;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

internal static class ReportBindingHelper
{
    /// <summary>
    /// Returns null for any row that is not a DynamicTrade row, so GetSectionLabel falls through to
    /// the display-row fields.
    /// </summary>
    private static string? TradeLabel(object? row)
    {
        DataRow? dataRow = row as DataRow
            ?? (row as DataRowView)?.Row;
        if (dataRow?.Table.TableName != "DynamicTrade")
            return null;
        return dataRow["Name"]?.ToString();
    }

    /// <summary>
    /// Returns null when the row is not a DynamicTrade row or has no RowKind column. Callers treat
    /// that as an ordinary data row.
    /// </summary>
    private static string? TradeRowKind(object? row)
    {
        DataRow? dataRow = row as DataRow
            ?? (row as DataRowView)?.Row;
        if (dataRow?.Table.TableName != "DynamicTrade"
            || !dataRow.Table.Columns.Contains("RowKind"))
            return null;
        return dataRow["RowKind"]?.ToString();
    }

    public static ReportRowKind GetRowKind(object? row)
    {
        if (row is ReportDisplayRow display)
            return display.RowKind;

        // Any other string, or a null, maps to Data.
        return TradeRowKind(row) switch
        {
            "Heading" => ReportRowKind.GroupHeading,
            "Subtotal" => ReportRowKind.SubTotal,
            "Grand" => ReportRowKind.GrandTotal,
            _ => ReportRowKind.Data,
        };
    }

    /// <summary>
    /// A DynamicTrade row counts only via "Heading". A display row counts as a heading for both
    /// group and division headings.
    /// </summary>
    public static bool IsSectionHeadingRow(object? row)
    {
        if (TradeRowKind(row) == "Heading")
            return true;

        return row is ReportDisplayRow display
            && display.RowKind is ReportRowKind.GroupHeading or ReportRowKind.DivisionHeading;
    }

    public static bool IsBlankSpacerRow(object? row) =>
        row is ReportDisplayRow display && display.RowKind == ReportRowKind.BlankSpacer;

    /// <summary>
    /// DateTotal is recognised only on display rows. The DynamicTrade strings have no date-total
    /// form.
    /// </summary>
    public static bool IsTotalRow(object? row)
    {
        if (TradeRowKind(row) is "Subtotal" or "Grand")
            return true;

        return row is ReportDisplayRow display
            && display.RowKind is ReportRowKind.SubTotal or ReportRowKind.GrandTotal or ReportRowKind.DateTotal;
    }

    public static string GetSectionLabel(object? row)
    {
        if (TradeLabel(row) is { } tradeLabel)
            return tradeLabel;

        if (row is not ReportDisplayRow display)
            return string.Empty;

        // Takes the first non-null field. An empty string is returned as it is, not skipped.
        return display.GroupLabel
               ?? display.ProductName
               ?? display.CompanyName
               ?? display.CompanyDivisionName
               ?? display.PartyName
               ?? display.DocumentNo
               ?? string.Empty;
    }

    /// <summary>
    /// The checks run in a fixed order. Blanking rules for ledger and bill columns come first, then
    /// DataRow or DataRowView column lookup, then a case-insensitive public property read. A path
    /// matching nothing gives null.
    /// </summary>
    public static object? GetRawValue(object? row, string bindingPath)
    {
        if (string.IsNullOrWhiteSpace(bindingPath))
            return null;

        // Bill adjustment rows never show debit, credit or running balance, even when the value is
        // non-zero.
        if (row is ReportDisplayRow display
            && bindingPath is nameof(ReportDisplayRow.DebitAmount)
                or nameof(ReportDisplayRow.CreditAmount)
                or nameof(ReportDisplayRow.RunningBalance)
            && display.RowKind == ReportRowKind.BillAdjustment)
        {
            return null;
        }

        if (row is ReportDisplayRow display2
            && bindingPath is nameof(ReportDisplayRow.DebitAmount)
                or nameof(ReportDisplayRow.CreditAmount)
                or nameof(ReportDisplayRow.RunningBalance))
        {
            var hasValue = bindingPath switch
            {
                nameof(ReportDisplayRow.DebitAmount) => display2.DebitAmount != 0,
                nameof(ReportDisplayRow.CreditAmount) => display2.CreditAmount != 0,
                _ => display2.RunningBalance != 0,
            };
            // Only Data rows hide zeros. A credit entry with DebitAmount 0 shows an empty debit
            // cell, while a total row keeps 0 and formats it.
            if (display2.RowKind == ReportRowKind.Data && !hasValue)
                return null;
        }

        // Unsettled entries leave bill, paid and age columns empty.
        if (row is ReportDisplayRow unsettled2 && unsettled2.IsUnsettledEntry
            && bindingPath is nameof(ReportDisplayRow.BillAmount)
                or nameof(ReportDisplayRow.PaidAmount)
                or nameof(ReportDisplayRow.AgeDays))
        {
            return null;
        }

        // DBNull is turned into null so the formatters treat database nulls like missing values.
        if (row is DataRow dataRow && dataRow.Table.Columns.Contains(bindingPath))
        {
            var value = dataRow[bindingPath];
            return value == DBNull.Value ? null : value;
        }

        if (row is DataRowView dataRowView && dataRowView.Row.Table.Columns.Contains(bindingPath))
        {
            var value = dataRowView[bindingPath];
            return value == DBNull.Value ? null : value;
        }

        // Reached for display rows, and for data rows whose table lacks the named column. In that
        // case the property is looked up on the DataRow type itself.
        var property = row!.GetType().GetProperty(bindingPath, System.Reflection.BindingFlags.Public
                                                               | System.Reflection.BindingFlags.Instance
                                                               | System.Reflection.BindingFlags.IgnoreCase);
        return property?.GetValue(row);
    }

    public static string FormatCellValue(
        object? row,
        ReportColumnOption column,
        int columnIndex = 0,
        bool isFirstColumn = false)
    {
        if (row is ReportDisplayRow display && display.RowKind == ReportRowKind.BlankSpacer)
            return string.Empty;

        // A heading writes its label only into the product column or the first column, so it spans
        // the row once.
        if (row is ReportDisplayRow {
                RowKind: ReportRowKind.GroupHeading or ReportRowKind.DivisionHeading } display2)
        {
            var isProductColumn = string.Equals(column.BindingPath, nameof(ReportDisplayRow.ProductName), StringComparison.OrdinalIgnoreCase);
            if (isProductColumn || isFirstColumn)
            {
                return display2.GroupLabel
                       ?? display2.ProductName
                       ?? display2.CompanyDivisionName
                       ?? string.Empty;
            }

            return string.Empty;
        }

        var value = GetRawValue(row, column.BindingPath);

        // A total row shows its value when it has a non-blank one. Otherwise the product or first
        // column carries the group, product or party label, and every other column stays empty.
        if (row is ReportDisplayRow { RowKind: ReportRowKind.SubTotal or ReportRowKind.GrandTotal or ReportRowKind.DateTotal } totals)
        {
            if (value != null && !IsEmptyValue(value))
                return FormatObject(value, FormatForColumn(column));

            var totalFallback = string.Equals(column.BindingPath, nameof(ReportDisplayRow.ProductName), StringComparison.OrdinalIgnoreCase)
                               || isFirstColumn;
            return totalFallback
                ? totals.GroupLabel ?? totals.ProductName ?? totals.PartyName ?? string.Empty
                : string.Empty;
        }

        return FormatObject(value, FormatForColumn(column));
    }

    /// <summary>
    /// When whole quantities are required, any column whose path or header is an entered or free
    /// quantity is forced to Q0, overriding its own format.
    /// </summary>
    private static string FormatForColumn(ReportColumnOption column)
    {
        if (!QtyDecimalPolicy.AllowDecimals
            && (QtyDecimalPolicy.IsEnteredQtyOrFree(column.BindingPath)
                || QtyDecimalPolicy.IsEnteredQtyOrFree(column.Header)))
        {
            return "Q0";
        }

        return column.StringFormat;
    }

    private static bool IsEmptyValue(object? value) =>
        value is string s && string.IsNullOrWhiteSpace(s);

    public static string FormatObject(object? value, string? stringFormat)
    {
        if (value is null)
            return string.Empty;

        if (value is DateTime date)
            return FormatDateTime(date, stringFormat);

        // Integer values default to N0 when the column has no format, so a count of 5 shows
        // without ".00".
        if (value is int or long or short or byte or sbyte or uint or ulong or ushort)
        {
            return FormatNumber(Convert.ToDecimal(value), string.IsNullOrWhiteSpace(stringFormat) ? "N0" : stringFormat);
        }

        if (value is decimal or double or float)
            return FormatNumber(Convert.ToDecimal(value), stringFormat);

        if (value is bool flag)
            return flag ? "Yes" : "No";

        return value.ToString() ?? string.Empty;
    }

    /// <summary>
    /// The MM/yyyy format is routed to the expiry display helper instead of the standard .NET
    /// formatting.
    /// </summary>
    private static string FormatDateTime(DateTime value, string? stringFormat)
    {
        if (!string.IsNullOrWhiteSpace(stringFormat))
        {
            if (string.Equals(stringFormat, "MM/yyyy", StringComparison.OrdinalIgnoreCase))
                return ExpiryDateService.ToDisplayString(value);

            return value.ToString(stringFormat, CultureInfo.CurrentCulture);
        }

        // Default display (dd-MM-yyyy → "20-04-2026").
        return value.ToString("dd-MM-yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Q0 truncates toward zero: 12.7 gives 12 and -3.9 gives -3. "N" with no digits fails to
    /// parse, as does "C2", so both fall to two decimals. "F3" uses plain fixed-point formatting in
    /// the Indian culture instead of Amount.
    /// </summary>
    private static string FormatNumber(decimal value, string? stringFormat)
    {
        if (!string.IsNullOrWhiteSpace(stringFormat))
        {
            if (string.Equals(stringFormat, "Q0", StringComparison.OrdinalIgnoreCase))
                return IndianNumberFormat.Amount(decimal.Truncate(value), 0);
            if (stringFormat.StartsWith("N", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(stringFormat.AsSpan(1), out var decimals))
            {
                return IndianNumberFormat.Amount(value, decimals);
            }
            if (stringFormat.StartsWith("F", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(stringFormat.AsSpan(1), out var fracDigits))
            {
                return value.ToString($"F{fracDigits}", IndianNumberFormat.Culture);
            }
        }

        return IndianNumberFormat.Amount(value, 2);
    }

    /// <summary>
    /// A format counts as numeric if it contains an N or F anywhere, upper or lower case. Otherwise
    /// the column is judged numeric by name fragments in the binding path.
    /// </summary>
    public static bool IsNumericColumn(ReportColumnOption column)
    {
        if (!string.IsNullOrWhiteSpace(column.StringFormat))
        {
            if (column.StringFormat.Contains('N', StringComparison.OrdinalIgnoreCase)
                || column.StringFormat.Contains('F', StringComparison.OrdinalIgnoreCase))
                return true;
        }

        var path = column.BindingPath ?? string.Empty;
        return path.Contains("Amount", StringComparison.OrdinalIgnoreCase)
               || path.Contains("Total", StringComparison.OrdinalIgnoreCase)
               || path.Contains("Qty", StringComparison.OrdinalIgnoreCase)
               || path.Contains("Balance", StringComparison.OrdinalIgnoreCase)
               || path.Contains("Debit", StringComparison.OrdinalIgnoreCase)
               || path.Contains("Credit", StringComparison.OrdinalIgnoreCase)
               || path.Contains("Value", StringComparison.OrdinalIgnoreCase)
               || path.Contains("NPR", StringComparison.OrdinalIgnoreCase)
               || path.Contains("MRP", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A column is a date column if it has one of the three known date formats, or if its path
    /// mentions Date or Expiry.
    /// </summary>
    public static bool IsDateColumn(ReportColumnOption column)
    {
        if (string.Equals(column.StringFormat, "dd-MM-yyyy", StringComparison.OrdinalIgnoreCase)
            || string.Equals(column.StringFormat, "dd-MMM-yy", StringComparison.OrdinalIgnoreCase)
            || string.Equals(column.StringFormat, "MM/yyyy", StringComparison.OrdinalIgnoreCase))
            return true;

        var path = column.BindingPath ?? string.Empty;
        return path.Contains("Date", StringComparison.OrdinalIgnoreCase)
               || path.Contains("Expiry", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Typed cell value for Excel / raw exports (numbers stay numeric where possible).</summary>
    public static object GetExportCellValue(
        object? row,
        ReportColumnOption column,
        int columnIndex = 0,
        bool isFirstColumn = false)
    {
        // Same branching as FormatCellValue, except that values keep their type where possible.
        if (row is ReportDisplayRow display && display.RowKind == ReportRowKind.BlankSpacer)
            return string.Empty;

        if (row is ReportDisplayRow { RowKind: ReportRowKind.GroupHeading or ReportRowKind.DivisionHeading } display2)
        {
            var isProductColumn = string.Equals(
                column.BindingPath,
                nameof(ReportDisplayRow.ProductName),
                StringComparison.OrdinalIgnoreCase);
            if (isProductColumn || isFirstColumn)
            {
                return display2.GroupLabel
                       ?? display2.ProductName
                       ?? display2.CompanyDivisionName
                       ?? string.Empty;
            }

            return string.Empty;
        }

        var value = GetRawValue(row, column.BindingPath);

        if (row is ReportDisplayRow { RowKind: ReportRowKind.SubTotal or ReportRowKind.GrandTotal or ReportRowKind.DateTotal } totals)
        {
            if (value != null && !IsEmptyValue(value))
                return ToExportScalar(value, column)!;

            var totalFallback = string.Equals(column.BindingPath, nameof(ReportDisplayRow.ProductName), StringComparison.OrdinalIgnoreCase)
                               || isFirstColumn;
            return totalFallback
                ? totals.GroupLabel ?? totals.ProductName ?? totals.PartyName ?? string.Empty
                : string.Empty;
        }

        // Null and whitespace-only values become an empty string, so export cells never hold null.
        if (value is null || IsEmptyValue(value))
            return string.Empty;

        return ToExportScalar(value, column)!;
    }

    /// <summary>
    /// Only decimal, double, float, int, long and short become doubles directly. Other types fall
    /// through to the text path below.
    /// </summary>
    private static object? ToExportScalar(object value, ReportColumnOption column)
    {
        if (value is DateTime date)
            return date;

        if (value is decimal or double or float or int or long or short)
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);

        if (value is bool flag)
            return flag ? "Yes" : "No";

        // Parse formatted display strings back to numbers when the column is clearly numeric.
        if (IsNumericColumn(column)
            && decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out var parsed))
        {
            // The text is parsed with the current culture, so a display string with that culture's
            // grouping, such as "1,234.50" where commas group digits, becomes 1234.5.
            return (double)parsed;
        }

        return value.ToString() ?? string.Empty;
    }

    /// <summary>ClosedXML number format for numeric columns (matches on-screen grouping/decimals).</summary>
    public static string? GetExcelNumberFormat(ReportColumnOption column)
    {
        // Returns null for non-numeric columns. Otherwise it repeats FormatForColumn's rules:
        // forced whole quantities get 0 decimals, "N" formats with a digit count use that count,
        // and everything else gets 2, including F formats.
        if (!IsNumericColumn(column))
            return null;

        if (!QtyDecimalPolicy.AllowDecimals
            && (QtyDecimalPolicy.IsEnteredQtyOrFree(column.BindingPath)
                || QtyDecimalPolicy.IsEnteredQtyOrFree(column.Header)))
        {
            return IndianNumberFormat.ExcelNumberFormat(0);
        }

        if (!string.IsNullOrWhiteSpace(column.StringFormat)
            && column.StringFormat.StartsWith("N", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(column.StringFormat.AsSpan(1), out var decimals))
        {
            return IndianNumberFormat.ExcelNumberFormat(decimals);
        }

        return IndianNumberFormat.ExcelNumberFormat(2);
    }

    /// <summary>
    /// Translates the known .NET patterns to Excel codes. Note that MM/yyyy exports as a month-name
    /// and two-digit year code. Date columns found only by their path name get dd-mm-yyyy.
    /// </summary>
    public static string? GetExcelDateFormat(ReportColumnOption column)
    {
        if (!IsDateColumn(column))
            return null;

        if (string.Equals(column.StringFormat, "dd-MMM-yy", StringComparison.OrdinalIgnoreCase))
            return "dd-mmm-yy";

        if (string.Equals(column.StringFormat, "MM/yyyy", StringComparison.OrdinalIgnoreCase))
            return "mmm-yy";

        return "dd-mm-yyyy";
    }

}
