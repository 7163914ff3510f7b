/*
 * Turns rows of cells from a purchase-bill table into a PurchaseBillExtractionResult without any
 * outside service. FindHeaderRow picks the header row among the first 40 rows. Read then maps each
 * wanted field to a column by trying a list of header spellings, and pulls bill-level fields from
 * the data rows. It builds one item per product row, skipping total and tax-summary rows. Finally
 * it adds up the taxable and GST totals and works out the net amount when the sheet has none.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Reads a purchase-bill table without sending bill contents anywhere.
/// </summary>
public static class PurchaseBillTableReader
{
    public const int MaxExcelRows = 800;
    public const int MaxExcelColumns = 48;

    /// <summary>
    /// A header row must contain one of these and one of MeasureAliases before FindHeaderRow
    /// accepts it. Read also uses this list to choose the product-name column.
    /// </summary>
    private static readonly string[] NameAliases =
    {
        "PrintedProductName", "ProductName", "ItemName", "Item", "Medicine", "MedicineName",
        "MaterialDescription", "Material Description", "ItemDescription", "ProductDescription",
        "Description", "Product", "Particulars", "Goods"
    };

    private static readonly string[] MeasureAliases =
    {
        "Qty", "Quantity", "PurchaseQty", "BilledQty", "Rate", "PurchaseRate", "PTS",
        "P.T.S", "NetRate", "Amount", "LineAmount", "TaxableAmount", "Taxable"
    };

    /// <summary>
    /// The caller supplies rows that are already split into cells. rawText and provider are copied
    /// onto the result whether or not extraction succeeds.
    /// </summary>
    public static PurchaseBillExtractionResult Read(
        IReadOnlyList<string[]> rows,
        string rawText,
        string provider)
    {
        if (rows.Count < 2)
            return PurchaseBillExtractionResult.NotExtracted(
                provider,
                "The file must contain a header row and at least one item row.",
                rawText);

        var headerIndex = FindHeaderRow(rows);
        // Fails when no header row was found or when the header is the last row, since no item row
        // could follow it.
        if (headerIndex < 0 || headerIndex >= rows.Count - 1)
            return PurchaseBillExtractionResult.NotExtracted(
                provider,
                "No item-name column was recognised. Use a header such as Item, Product, "
                + "Description or Medicine, with Qty or Rate. The header can sit below a title.",
                rawText);

        // Maps each normalised header to its column. Duplicate headers keep their leftmost column.
        // Blank headers are dropped, so they can never match an alias.
        var headers = rows[headerIndex]
            .Select((value, index) => new { Key = Normalize(value), Index = index })
            .Where(item => !string.IsNullOrEmpty(item.Key))
            .GroupBy(item => item.Key)
            .ToDictionary(group => group.Key, group => group.First().Index, StringComparer.OrdinalIgnoreCase);

        // Returns the column of the first alias, in list order, that the header row has, or -1
        // when none is present. So the list order sets priority, not the column order: a sheet
        // with both "Item" and "ProductName" uses ProductName.
        int Index(string[] aliases)
        {
            foreach (var alias in aliases)
            {
                if (headers.TryGetValue(Normalize(alias), out var index)) return index;
            }
            return -1;
        }
        // Yields an empty string for index -1 or for a row shorter than the header, so a missing
        // column parses as blank or zero.
        string Cell(string[] row, int index) =>
            index >= 0 && index < row.Length ? row[index].Trim() : string.Empty;

        var nameIndex = Index(NameAliases);
        var result = new PurchaseBillExtractionResult { Provider = provider, RawText = rawText };
        // Fully blank rows are dropped here, so firstRow is the first row that has content.
        var dataRows = rows.Skip(headerIndex + 1).Where(row => row.Any(value => !string.IsNullOrWhiteSpace(value))).ToList();
        var firstRow = dataRows.FirstOrDefault() ?? [];

        // Bill-level fields take the first non-blank value in their column from any data row, so
        // the value may sit on the first item row only.
        result.SupplierName = FirstCell(dataRows, Index(["SupplierName", "Supplier", "VendorName", "Vendor", "PartyName", "Party"]));
        result.SupplierGstin = FirstCell(dataRows, Index(["SupplierGSTIN", "SupplierGST", "VendorGSTIN", "GSTIN", "GSTNo"]));
        result.BillNumber = FirstCell(dataRows, Index(["InvoiceNo", "InvoiceNumber", "BillNo", "BillNumber", "SupplierBillNo", "InvNo"]));
        result.BillDate = ParseDate(FirstCell(dataRows, Index(["InvoiceDate", "BillDate", "SupplierBillDate", "Date"])));
        result.DueDate = ParseDate(FirstCell(dataRows, Index(["DueDate", "PaymentDueDate"])));

        var codeIndex = Index(["SupplierProductCode", "SupplierItemCode", "MaterialCode", "Material", "ItemCode", "ProductCode", "SKU"]);
        var packIndex = Index(["PrintedPack", "Pack", "Packing", "PackSize"]);
        var batchIndex = Index(["BatchNo", "Batch", "BatchNumber", "LotNo", "Lot"]);
        var expiryIndex = Index(["ExpiryDate", "Expiry", "ExpDate", "ExpDt", "Exp"]);
        var qtyIndex = Index(["Qty", "Quantity", "PurchaseQty", "BilledQty", "BilledQuantity"]);
        var freeIndex = Index(["FreeQty", "Free", "SchemeQty", "SchQty", "Scheme"]);
        var saleRateIndex = Index(["PTR", "SaleRate", "SaleRate1", "P.T.R", "SellingRate"]);
        var schemeFlagIndex = Index(["DiscountIsScheme", "IsSchemeDiscount", "SchemeDiscountFlag", "SchemeFlag"]);
        var mrpIndex = Index(["MRP"]);
        var rateIndex = Index(["Rate", "PurchaseRate", "PTS", "P.T.S", "NetRate", "BasicRate", "TradeRate"]);
        var discount1Index = Index(["Discount1", "DiscountPercent", "DiscPercent", "Disc%", "Discount%", "Disc", "Disc1", "CD"]);
        var discount2Index = Index(["Discount2", "Disc2"]);
        var discount3Index = Index(["DiscountAmount", "DiscAmount", "DiscAmt", "SchemeDiscount", "SchemeDiscountAmount", "FreeQtyDiscount"]);
        var schemeDiscountIndex = Index(["SchemeDiscount", "SchemeDiscountAmount", "FreeQtyDiscount"]);
        var combinedGstIndex = Index(["GSTRate", "GSTPercent", "GST%", "GST", "TaxRate", "TaxPercent"]);
        var cgstIndex = Index(["CGSTRate", "CGST%", "CGSTPercent"]);
        var sgstIndex = Index(["SGSTRate", "SGST%", "SGSTPercent"]);
        var igstIndex = Index(["IGSTRate", "IGST%", "IGSTPercent"]);
        var taxableIndex = Index(["TaxableAmount", "Taxable", "NetTaxable", "TaxableValue"]);
        var gstAmountIndex = Index(["GSTAmount", "TaxAmount", "GSTAmt"]);
        var amountIndex = Index(["Amount", "LineAmount", "NetAmount", "NetAmt", "Value"]);

        foreach (var row in dataRows)
        {
            var productName = Cell(row, nameIndex);
            // Rows with no product name, TOTAL or GRAND TOTAL rows, and rows that
            // PurchaseBillAiMapper.IsTaxSummaryLine flags are not items.
            if (string.IsNullOrWhiteSpace(productName) ||
                productName.Equals("TOTAL", StringComparison.OrdinalIgnoreCase) ||
                productName.Equals("GRAND TOTAL", StringComparison.OrdinalIgnoreCase) ||
                PurchaseBillAiMapper.IsTaxSummaryLine(productName))
                continue;

            // A combined GST column wins. If it is zero, blank or outside 0–100, the CGST, SGST
            // and IGST parts are added instead: 6 and 6 give 12. A sum outside 0–100 becomes 0.
            var gstRate = ParseDecimal(Cell(row, combinedGstIndex));
            if (gstRate is < 0 or > 100) gstRate = 0;
            if (gstRate == 0)
            {
                gstRate = ParseDecimal(Cell(row, cgstIndex)) + ParseDecimal(Cell(row, sgstIndex)) + ParseDecimal(Cell(row, igstIndex));
                if (gstRate is < 0 or > 100) gstRate = 0;
            }

            var item = new PurchaseBillImportItem
            {
                SupplierProductCode = NullIfWhiteSpace(Cell(row, codeIndex)),
                PrintedProductName = productName,
                PrintedPack = NullIfWhiteSpace(Cell(row, packIndex)),
                BatchNo = NullIfWhiteSpace(Cell(row, batchIndex)),
                ExpiryDate = ParseExpiry(Cell(row, expiryIndex)) ?? ParseDate(Cell(row, expiryIndex)),
                Qty = ParseDecimal(Cell(row, qtyIndex)),
                FreeQty = ParseDecimal(Cell(row, freeIndex)),
                Mrp = ParseDecimal(Cell(row, mrpIndex)),
                SaleRate1 = ParseDecimal(Cell(row, saleRateIndex)),
                Rate = ParseDecimal(Cell(row, rateIndex)),
                Discount1 = ParseDecimal(Cell(row, discount1Index)),
                Discount2 = ParseDecimal(Cell(row, discount2Index)),
                Discount3 = ParseDecimal(Cell(row, discount3Index)),
                GSTRate = gstRate,
                TaxableAmount = ParseDecimal(Cell(row, taxableIndex)),
                GstAmount = ParseDecimal(Cell(row, gstAmountIndex)),
                Amount = ParseDecimal(Cell(row, amountIndex))
            };
            // Either a true scheme flag or a positive scheme-discount amount hands the item to
            // ConvertSchemeDiscountToFree before it is stored.
            if (ParseBoolean(Cell(row, schemeFlagIndex)) || (schemeDiscountIndex >= 0 && ParseDecimal(Cell(row, schemeDiscountIndex)) > 0))
                PurchaseBillDocumentExtractor.ConvertSchemeDiscountToFree(item);
            result.Items.Add(item);
        }

        // A line's own taxable amount is used when it is non-zero; otherwise LineTaxable works it
        // out from quantity, rate and discounts.
        result.TaxableAmount = result.Items.Sum(item => item.TaxableAmount != 0 ? item.TaxableAmount : LineTaxable(item));
        // Line GST falls back to taxable × rate / 100, rounded to 2 places per line. Taxable 1000
        // at 12 gives 120.00.
        result.GstAmount = result.Items.Sum(item =>
            item.GstAmount != 0 ? item.GstAmount : Math.Round((item.TaxableAmount != 0 ? item.TaxableAmount : LineTaxable(item)) * item.GSTRate / 100m, 2));
        var netAmountIndex = Index(["BillNetAmount", "InvoiceAmount", "InvoiceNetAmount", "NetPayable", "BillAmount"]);
        var adjustmentIndex = Index(["Adjustment", "RoundOff", "RoundOffAmount"]);
        var creditIndex = Index(["CreditNote", "CreditNoteAmount", "CrNote", "CrNt"]);
        var debitIndex = Index(["DebitNote", "DebitNoteAmount", "DrNote", "DrNt"]);
        var tdsIndex = Index(["TDS", "TDSAmount", "TDSDeducted"]);
        // Adjustments, credit and debit notes, TDS and bill net amount are read only from the
        // first non-blank data row.
        result.RoundOff = ParseDecimal(Cell(firstRow, adjustmentIndex));
        result.CreditNoteAmount = ParseDecimal(Cell(firstRow, creditIndex));
        result.DebitNoteAmount = ParseDecimal(Cell(firstRow, debitIndex));
        result.TdsAmount = ParseDecimal(Cell(firstRow, tdsIndex));
        result.NetAmount = ParseDecimal(Cell(firstRow, netAmountIndex));
        // With no net-amount column, the net is worked out. Taxable 1000 + GST 120 − credit 50 +
        // debit 0 − TDS 0 + round-off 0.40 gives 1070.40.
        if (result.NetAmount == 0)
            result.NetAmount = result.TaxableAmount + result.GstAmount
                - result.CreditNoteAmount + result.DebitNoteAmount - result.TdsAmount + result.RoundOff;
        result.Success = result.Items.Count > 0;
        // The header row is reported as a 1-based row number, and only when it is not the first
        // row.
        var headerNote = headerIndex > 0 ? $" Header was on row {headerIndex + 1}." : string.Empty;
        result.Message = result.Success
            ? $"{provider} read {result.Items.Count} item(s).{headerNote}"
            : "Column headers were recognised, but no item rows were found.";
        return result;
    }

    /// <summary>
    /// Looks at up to the first 40 rows and returns the index of the best header, or -1. A row
    /// qualifies only if it has both a name alias and a measure alias. Among qualifying rows the
    /// one with the most distinct non-blank normalised cells wins, and a tie keeps the earlier row.
    /// </summary>
    public static int FindHeaderRow(IReadOnlyList<string[]> rows)
    {
        var best = -1;
        var bestScore = 0;
        var limit = Math.Min(rows.Count, 40);
        for (var rowIndex = 0; rowIndex < limit; rowIndex++)
        {
            var keys = rows[rowIndex].Select(Normalize).Where(key => key.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!NameAliases.Any(alias => keys.Contains(Normalize(alias))) ||
                !MeasureAliases.Any(alias => keys.Contains(Normalize(alias))))
                continue;

            var score = keys.Count;
            if (score <= bestScore) continue;
            bestScore = score;
            best = rowIndex;
        }
        return best;
    }

    private static string FirstCell(IReadOnlyList<string[]> rows, int index)
    {
        if (index < 0) return string.Empty;
        foreach (var row in rows)
            if (index < row.Length && !string.IsNullOrWhiteSpace(row[index])) return row[index].Trim();
        return string.Empty;
    }

    /// <summary>
    /// Uppercases and removes everything but A–Z and 0–9, so "P.T.S", "pts" and "PTS" all match, as
    /// do "Disc %" and "DISC".
    /// </summary>
    private static string Normalize(string value) =>
        Regex.Replace(value?.Trim().ToUpperInvariant() ?? string.Empty, "[^A-Z0-9]", string.Empty);

    private static string? NullIfWhiteSpace(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns 0 for blank or unparsable text. A value wrapped in parentheses is made negative.
    /// Other symbols and comma separators are removed before an invariant-culture parse, so
    /// "(1,250.50)" becomes −1250.50 and "₹1,250" becomes 1250.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        var raw = (value ?? string.Empty).Trim();
        var negative = raw.StartsWith('(') && raw.EndsWith(')');
        raw = Regex.Replace(raw, @"[^\d,.\-+]", string.Empty);
        if (string.IsNullOrWhiteSpace(raw)) return 0;
        raw = raw.Replace(",", string.Empty);
        if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)) return 0;
        return negative ? -Math.Abs(parsed) : parsed;
    }

    /// <summary>
    /// True only for 1, Y, YES, TRUE or SCHEME, in any case. Anything else, null included, is
    /// false.
    /// </summary>
    private static bool ParseBoolean(string value)
    {
        var flag = value?.Trim();
        return string.Equals(flag, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(flag, "Y", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(flag, "YES", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(flag, "TRUE", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(flag, "SCHEME", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Quantity × rate, less both percentage discounts (each clamped to 0–100), less the Discount3
    /// amount. The result is rounded to 2 places and never falls below 0. For example, 10 × 100 at
    /// 10% and 5% gives 855; less 5 that is 850.
    /// </summary>
    private static decimal LineTaxable(PurchaseBillImportItem item)
    {
        var afterDiscount = item.Qty * item.Rate
            * (1 - Math.Clamp(item.Discount1, 0, 100) / 100m)
            * (1 - Math.Clamp(item.Discount2, 0, 100) / 100m);
        return Math.Max(0, Math.Round(afterDiscount - item.Discount3, 2));
    }

    /// <summary>
    /// Tries the listed day-first and ISO formats exactly, then a general invariant-culture parse.
    /// Returns null for blank or unreadable text.
    /// </summary>
    private static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string[] formats = ["dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "dd-MMM-yyyy", "d-MMM-yyyy", "dd-MMM-yy"];
        return DateTime.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : null);
    }

    /// <summary>
    /// Reads month-year expiries and returns the 1st of that month, or null.
    /// </summary>
    private static DateTime? ParseExpiry(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // This form has a three-letter month name, then a dash or slash, then a 2- or 4-digit
        // year, in any case.
        var alphaMatch = Regex.Match(value, @"(?<month>[A-Z]{3})[-/](?<year>\d{2,4})", RegexOptions.IgnoreCase);
        if (alphaMatch.Success && DateTime.TryParseExact(
                $"01-{alphaMatch.Groups["month"].Value}-{alphaMatch.Groups["year"].Value}",
                new[] { "dd-MMM-yy", "dd-MMM-yyyy" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var alphaExpiry))
            return new DateTime(alphaExpiry.Year, alphaExpiry.Month, 1);

        // This form is a numeric month and year. The lookarounds reject a match that sits inside a
        // longer run of digits, slashes or dashes, so a full day-month-year date falls through to
        // ParseDate.
        var match = Regex.Match(value, @"(?<![\d/-])(?<month>\d{1,2})[-/](?<year>\d{2,4})(?![\d/-])");
        if (!match.Success ||
            !int.TryParse(match.Groups["month"].Value, out var month) ||
            !int.TryParse(match.Groups["year"].Value, out var year) ||
            month is < 1 or > 12)
            return null;
        // Two-digit years are taken as 2000 + year.
        if (year < 100) year += 2000;
        return new DateTime(year, month, 1);
    }
}
