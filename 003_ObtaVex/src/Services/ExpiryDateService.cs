/*
 * Parses, formats and checks month-and-year batch expiry dates for stock and sales billing.
 * TryParse funnels free-form input through TryNormalizeToMonthYear and its compact-digit helpers,
 * all of which share ExpandTwoDigitYear and the 2000–2099 range check, and stores the result as
 * the last day of that month. IsExpired is the single date comparison used by the sales checks.
 * Those checks (line errors, batch filtering, single-batch errors) only act while
 * InventoryLabelSettings.ShowExpiry is on.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class ExpiryDateService
{
    /// <summary>
    /// Canonical stored form: two-digit month 01–12, a slash, then a four-digit year.
    /// </summary>
    private static readonly Regex ExpiryPattern = new(@"^(0[1-9]|1[0-2])/(\d{4})$", RegexOptions.Compiled);

    /// <summary>
    /// On success, normalized holds the canonical MM/YYYY text and result holds the last calendar
    /// day of that month. On failure, result is default and normalized is empty.
    /// </summary>
    public static bool TryParse(string? input, out DateTime result, out string normalized)
    {
        result = default;
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(input)) return false;

        if (!TryNormalizeToMonthYear(input, out var month, out var year, out normalized))
            return false;

        // Using the month's final day treats the whole month as valid stock. For example, "2/24"
        // becomes 29 Feb 2024 because of the leap year.
        var day = DateTime.DaysInMonth(year, month);
        result = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Unspecified);
        return true;
    }

    /// <summary>
    /// A null date gives an empty string. Invariant culture keeps the slash form regardless of the
    /// machine's locale.
    /// </summary>
    public static string ToDisplayString(DateTime? date) =>
        date.HasValue ? date.Value.ToString("MM/yyyy", CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// Matches either the ExpiryDate property name or the shorter "Expiry", ignoring case.
    /// </summary>
    public static bool IsExpiryProperty(string? propertyName) =>
        !string.IsNullOrWhiteSpace(propertyName) &&
        (propertyName.Equals(nameof(StockBatch.ExpiryDate), StringComparison.OrdinalIgnoreCase) ||
         propertyName.Equals("Expiry", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when the expiry date is on or before the as-of date (not sellable / printable).
    /// </summary>
    public static bool IsExpired(DateTime? expiryDate, DateTime? asOfDate = null)
    {
        // A missing expiry never counts as expired. This lets batches without dates through every
        // check below.
        if (expiryDate == null) return false;
        var asOf = (asOfDate ?? DateTime.Today).Date;
        // Only dates are compared, so a batch with expiry 28 Feb 2026 counts as expired from 28
        // Feb 2026 itself, not just the day after.
        return expiryDate.Value.Date <= asOf;
    }

    /// <summary>
    /// Sales / Sales challan block expired batches whenever <see cref="InventoryLabelSettings.ShowExpiry"/> is on
    /// (same flag as "Show expiry" on inventory labels).
    /// </summary>
    public static bool ShouldEnforceExpiryOnSalesBilling() => InventoryLabelSettings.ShowExpiry;

    /// <summary>
    /// Lines are keyed by product id. Only the first expired line is reported, as one message, and
    /// null means the bill may proceed.
    /// </summary>
    public static string? GetFirstExpiredSalesBillingError(
        IEnumerable<(int ProductId, string? Batch, DateTime? Expiry)> lines,
        DateTime documentDate)
    {
        if (!ShouldEnforceExpiryOnSalesBilling()) return null;
        // Expiry is judged against the document's date rather than today, so a back-dated bill is
        // checked as of its own date.
        var asOf = documentDate.Date;
        foreach (var line in lines)
        {
            if (line.Expiry == null || !IsExpired(line.Expiry, asOf)) continue;
            var batch = string.IsNullOrWhiteSpace(line.Batch) ? "-" : line.Batch.Trim();
            var exp = ToDisplayString(line.Expiry);
            return $"Expired item not allowed on bill. Product #{line.ProductId}, Batch {batch}, Exp {exp}. " +
                   "Expiry is enabled in Settings → Billing — remove or change the expired batch.";
        }

        return null;
    }

    /// <summary>
    /// Same check as the product-id overload, but the message names the item text, falling back to
    /// "item" when it is blank.
    /// </summary>
    public static string? GetFirstExpiredSalesBillingError(
        IEnumerable<(string? ItemName, string? Batch, DateTime? Expiry)> lines,
        DateTime documentDate)
    {
        if (!ShouldEnforceExpiryOnSalesBilling()) return null;
        var asOf = documentDate.Date;
        foreach (var line in lines)
        {
            if (line.Expiry == null || !IsExpired(line.Expiry, asOf)) continue;
            var item = string.IsNullOrWhiteSpace(line.ItemName) ? "item" : line.ItemName.Trim();
            var batch = string.IsNullOrWhiteSpace(line.Batch) ? "-" : line.Batch.Trim();
            var exp = ToDisplayString(line.Expiry);
            return $"Expired item not allowed: {item}, Batch {batch}, Exp {exp}. " +
                   "Expiry is enabled in Settings → Billing — remove or change the expired batch.";
        }

        return null;
    }

    /// <summary>
    /// Batch pickers on Sales / Sales challan: hide expired rows while expiry enforcement is on.
    /// </summary>
    public static List<StockBatch> ExcludeExpiredForSalesBilling(
        IEnumerable<StockBatch>? batches,
        DateTime? asOfDate = null)
    {
        // A null source yields an empty list. Every path returns a list built here, so callers may
        // modify it without touching the input.
        var list = batches?.ToList() ?? new List<StockBatch>();
        if (!ShouldEnforceExpiryOnSalesBilling() || list.Count == 0)
            return list;

        var asOf = (asOfDate ?? DateTime.Today).Date;
        return list.Where(b => !IsExpired(b.ExpiryDate, asOf)).ToList();
    }

    /// <summary>
    /// Non-null when the user explicitly selected an expired batch (e.g. manual id) while enforcement is on.
    /// </summary>
    public static string? GetExpiredBatchSelectionError(StockBatch? batch, DateTime? asOfDate = null)
    {
        // A null asOfDate is passed straight to IsExpired, which falls back to today.
        if (batch == null || !ShouldEnforceExpiryOnSalesBilling()) return null;
        if (!IsExpired(batch.ExpiryDate, asOfDate)) return null;

        var batchLabel = string.IsNullOrWhiteSpace(batch.BatchNo) ? "-" : batch.BatchNo.Trim();
        return $"Expired batch not allowed: {batchLabel}, Exp {ToDisplayString(batch.ExpiryDate)}. " +
               "It still has stock but cannot be selected on Sales / Sales Challan while Expiry is enabled.";
    }

    /// <summary>
    /// Accepts MM/YYYY, MM/YY, and compact MMYYYY (for example 022026 for Feb 2026).
    /// </summary>
    private static bool TryNormalizeToMonthYear(string input, out int month, out int year, out string normalized)
    {
        month = 0;
        year = 0;
        normalized = string.Empty;

        // Dashes and backslashes are turned into slashes, so "02-2026" and "02\2026" take the
        // slash path.
        var raw = (input ?? string.Empty).Trim().Replace('-', '/').Replace('\\', '/');
        if (raw.Contains('/'))
        {
            // More than one separator, as in "1/2/2026", splits into three parts and is rejected.
            var parts = raw.Split('/');
            if (parts.Length != 2) return false;
            // NumberStyles.None accepts digits only, so inner spaces or a sign make the parse
            // fail.
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out month))
                return false;
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out year))
                return false;
            // Only a year written with one or two digits is expanded: "2/26" becomes 02/2026,
            // while "2/026" stays 26 and fails the range check.
            if (parts[1].Length <= 2)
                year = ExpandTwoDigitYear(year);
            if (!IsValidMonthYear(month, year)) return false;
            normalized = $"{month:D2}/{year:D4}";
            return ExpiryPattern.IsMatch(normalized);
        }

        // Without a slash, any non-digit characters are dropped and the remaining digit count
        // picks the layout.
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        return digits.Length switch
        {
            // MMYY (e.g. 0225 = Feb 2025)
            4 => TryParseCompactMmyy(digits, out month, out year, out normalized),
            // MYYYY (e.g. 22025 = Feb 2025)
            5 => TryParseCompactMmy(digits, out month, out year, out normalized),
            // MMYYYY (e.g. 022026 = Feb 2026)
            6 => TryParseCompactMmyyyy(digits, out month, out year, out normalized),
            _ => false
        };
    }

    private static bool TryParseCompactMmyy(string digits, out int month, out int year, out string normalized)
    {
        month = int.Parse(digits[..2], CultureInfo.InvariantCulture);
        year = ExpandTwoDigitYear(int.Parse(digits[2..], CultureInfo.InvariantCulture));
        if (!IsValidMonthYear(month, year))
        {
            normalized = string.Empty;
            return false;
        }
        normalized = $"{month:D2}/{year:D4}";
        return true;
    }

    private static bool TryParseCompactMmyyyy(string digits, out int month, out int year, out string normalized)
    {
        month = int.Parse(digits[..2], CultureInfo.InvariantCulture);
        year = int.Parse(digits[2..], CultureInfo.InvariantCulture);
        if (!IsValidMonthYear(month, year))
        {
            normalized = string.Empty;
            return false;
        }
        normalized = $"{month:D2}/{year:D4}";
        return true;
    }

    private static bool TryParseCompactMmy(string digits, out int month, out int year, out string normalized)
    {
        // One month digit followed by a four-digit year. "12025" therefore reads as January 2025,
        // and months 10–12 cannot be written in this form.
        month = int.Parse(digits[..1], CultureInfo.InvariantCulture);
        // The four-digit year is above 99, so it passes through ExpandTwoDigitYear unchanged.
        year = ExpandTwoDigitYear(int.Parse(digits[1..], CultureInfo.InvariantCulture));
        if (!IsValidMonthYear(month, year))
        {
            normalized = string.Empty;
            return false;
        }
        normalized = $"{month:D2}/{year:D4}";
        return true;
    }

    private static int ExpandTwoDigitYear(int yy)
    {
        // Values outside 0–99 are returned as they are, leaving four-digit years intact for the
        // range check.
        if (yy < 0 || yy > 99) return yy;
        return 2000 + yy;
    }

    /// <summary>
    /// Both the slash and compact parsing paths rely on this check to keep years within 2000–2099.
    /// </summary>
    private static bool IsValidMonthYear(int month, int year) =>
        month is >= 1 and <= 12 && year is >= 2000 and <= 2099;
}
