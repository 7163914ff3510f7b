/*
 * Turns an AI's JSON reading of a purchase bill into a PurchaseBillExtractionResult with header
 * fields and item rows. Each value passes through small tolerant parsers that return null or zero
 * for missing, mistyped or out-of-range input. Read throws only when the lines array is missing,
 * too long, or holds an out-of-range quantity. Tax-summary rows are skipped, each line's taxable
 * and GST amounts are computed from qty, rate, discount and GST percent, and header totals read as
 * zero are filled from those line sums.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class PurchaseBillAiMapper
{
    /// <summary>
    /// Checked against the raw array length, before blank and tax-summary rows are skipped.
    /// </summary>
    public const int MaxLines = 200;

    public static bool IsTaxSummaryLine(string? name)
        => IsTaxSummaryProductName(name);

    public static PurchaseBillExtractionResult Read(JsonElement bill)
    {
        var result = new PurchaseBillExtractionResult
        {
            Provider = "AI",
            SupplierName = Text(bill, "supplierName"),
            SupplierGstin = Gstin(Text(bill, "supplierGstin")),
            BillNumber = Text(bill, "billNumber"),
            BillDate = Date(Text(bill, "billDate")),
            DueDate = Date(Text(bill, "dueDate")),
            TaxableAmount = Money(bill, "taxableAmount"),
            CgstAmount = Money(bill, "cgstAmount"),
            SgstAmount = Money(bill, "sgstAmount"),
            IgstAmount = Money(bill, "igstAmount"),
            RoundOff = Money(bill, "roundOff"),
            NetAmount = Money(bill, "netAmount")
        };
        // Header GST is the sum of the three reported parts; if that is zero, it is rebuilt from
        // the line sums further down.
        result.GstAmount = result.CgstAmount + result.SgstAmount + result.IgstAmount;
        if (!bill.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("The AI reading did not include item lines.");
        if (lines.GetArrayLength() > MaxLines) throw new InvalidOperationException($"AI returned more than {MaxLines} item lines.");
        foreach (var line in lines.EnumerateArray())
        {
            var product = Text(line, "product");
            // Rows without a product name, or that look like tax or total lines, are dropped
            // rather than failing the reading.
            if (string.IsNullOrWhiteSpace(product) || IsTaxSummaryLine(product)) continue;
            var qty = Money(line, "qty");
            var freeQty = Money(line, "freeQty");
            var rate = Money(line, "rate");
            var amount = Money(line, "amount");
            // A quantity outside 0 to 100000 fails the whole reading, not just this row.
            if (qty < 0 || qty > 100000 || freeQty < 0 || freeQty > 100000)
                throw new InvalidOperationException("AI returned a quantity outside the allowed range.");
            var gst = Percent(line, "gstPercent");
            // Without a combined percent, the split percents are summed; for example cgst 6 plus
            // sgst 6 gives 12. A sum above 100 is ignored and GST stays 0.
            if (gst == 0)
            {
                var split = Percent(line, "cgstPercent") + Percent(line, "sgstPercent") + Percent(line, "igstPercent");
                if (split > 0 && split <= 100) gst = split;
            }
            // The taxable amount is recomputed rather than read: qty 10, rate 50 and a 10%
            // discount give 10 × 50 × 0.9 = 450.00, and it is 0 unless both rate and qty are
            // positive.
            result.Items.Add(new PurchaseBillImportItem
            {
                PrintedProductName = product.Length <= 300 ? product : product[..300],
                PrintedPack = Text(line, "pack"),
                BatchNo = Text(line, "batch"),
                ExpiryDate = Date(Text(line, "expiry")),
                Qty = qty,
                FreeQty = freeQty,
                Mrp = Money(line, "mrp"),
                SaleRate1 = Money(line, "ptr"),
                Rate = rate,
                Discount1 = Percent(line, "discountPercent"),
                GSTRate = gst,
                Amount = amount,
                TaxableAmount = rate > 0 && qty > 0
                    ? Math.Round(qty * rate * (1 - Percent(line, "discountPercent") / 100), 2)
                    : 0
            });
        }
        foreach (var item in result.Items)
        {
            // Line GST rounds to 2 places, so 450.00 at 12% gives 54.00.
            if (item.GSTRate > 0 && item.TaxableAmount > 0)
                item.GstAmount = Math.Round(item.TaxableAmount * item.GSTRate / 100, 2);
        }
        // Header totals fall back to line sums only when the reading gave zero or an unparseable
        // value; net then becomes taxable plus GST plus round-off.
        if (result.GstAmount == 0) result.GstAmount = result.Items.Sum(item => item.GstAmount);
        if (result.TaxableAmount == 0) result.TaxableAmount = result.Items.Sum(item => item.TaxableAmount);
        if (result.NetAmount == 0) result.NetAmount = result.TaxableAmount + result.GstAmount + result.RoundOff;
        // Success requires at least one item row to survive the filtering.
        result.Success = result.Items.Count > 0;
        result.Message = result.Success
            ? $"AI read {result.Items.Count} item row(s). Review supplier, batch, expiry, rates and totals before marking the import ready. Nothing is posted until the purchase bill is saved."
            : "AI did not find item rows on this file.";
        // Serialized after Success and Message are set, so RawJson includes them.
        result.RawJson = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
        return result;
    }

    /// <summary>
    /// Returns the trimmed string, or null when the property is missing, is not a JSON string, or
    /// is blank after trimming.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() is { Length: > 0 } text ? text : null
            : null;

    private static string? Gstin(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Keeps only letters and digits in upper case; any result that is not exactly 15
        // characters becomes null.
        var text = new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return text.Length == 15 ? text : null;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string in invariant culture; NumberStyles.Number allows
    /// thousands separators such as "1,250.50".
    /// </summary>
    private static decimal Money(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value)) return 0;
        var number = value.ValueKind == JsonValueKind.String
            ? decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0
            : value.ValueKind == JsonValueKind.Number
                ? value.GetDecimal()
                : 0;
        // Values at or beyond ±100,000,000 become 0, as do unparseable values.
        return number is > -100000000 and < 100000000 ? number : 0;
    }

    private static decimal Percent(JsonElement element, string name)
    {
        var value = Money(element, name);
        // Percentages outside 0 to 100 become 0, so a bad discount leaves the rate undiscounted.
        return value is >= 0 and <= 100 ? value : 0;
    }

    private static DateTime? Date(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Formats are tried against invariant culture; the month-year forms MM/yyyy and M/yy parse
        // to day 1 of that month.
        string[] formats = ["yyyy-MM-dd", "dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy", "MM/yyyy", "M/yy"];
        return DateTime.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var parsed) ? parsed : null;
    }

    private static bool IsTaxSummaryProductName(string? name)
    {
        var value = name!.Trim();
        // A name counts as a summary line if it starts with one of these words as a whole word,
        // such as "Round Off", or contains cgst, sgst or igst followed by a percentage anywhere,
        // such as "Output IGST: 18%".
        return Regex.IsMatch(value, @"^(cgst|sgst|igst|gst|cess|tcs|tds|vat|total|sub\s*total|round|freight|transport|discount|taxable)\b", RegexOptions.IgnoreCase)
            || Regex.IsMatch(name, @"\b(cgst|sgst|igst)\s*[:\-]?\s*\d+(\.\d+)?\s*%", RegexOptions.IgnoreCase);
    }
}
