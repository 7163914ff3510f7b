using System.Globalization;

using ObtaVex.Models;

namespace ObtaVex.Services;

public static class DocumentNumberFormatter
{
    public static string Format(DocumentSeries series, int number, FinancialYear financialYear, string? suffixOverride = null)
    {
        // Takes the last two digits of the start year, zero-padded, so 2025 gives "25" and 2009
        // gives "09".
        var yearPrefix = (financialYear.StartYear % 100).ToString("D2", CultureInfo.InvariantCulture);
        // PadLeft only widens the number and never truncates it. If the sequence has more digits
        // than PadLength, the number comes out longer than the series width.
        var numberPart = number.ToString().PadLeft(series.PadLength, '0');
        var suffix = suffixOverride ?? series.Suffix;
        // A whitespace-only suffix is dropped rather than written into the number.
        var normalizedSuffix = string.IsNullOrWhiteSpace(suffix) ? string.Empty : suffix;
        return $"{yearPrefix}{series.Prefix}{numberPart}{normalizedSuffix}";
    }

    /// <summary>
    /// Formats a document number without a <see cref="DocumentSeries"/> — uses the
    /// document type's default prefix and a configurable pad length.
    /// </summary>
    public static string FormatDefault(DocumentType documentType, int number, FinancialYear financialYear, int padLength = 5)
    {
        var yearPrefix = (financialYear.StartYear % 100).ToString("D2", CultureInfo.InvariantCulture);
        var prefix = GetDefaultPrefix(documentType);
        var numberPart = number.ToString().PadLeft(padLength, '0');
        return $"{yearPrefix}{prefix}{numberPart}";
    }

    public static string GetDefaultPrefix(DocumentType documentType) => documentType switch
    {
        DocumentType.SalesInvoice => "SA",
        DocumentType.PurchaseInvoice => "PU",
        DocumentType.StockEntry => "SE",
        DocumentType.StockTransfer => "ST",
        DocumentType.Receipt => "RV",
        DocumentType.Payment => "PV",
        DocumentType.Journal => "JV",
        DocumentType.CreditNote => "CN",
        DocumentType.DebitNote => "DN",
        DocumentType.AccountCreditNote => "ACN",
        DocumentType.AccountDebitNote => "ADN",
        DocumentType.PurchaseExpense => "PEV",
        DocumentType.SalesChallan => "SC",
        DocumentType.SalesReturnChallan => "SRC",
        DocumentType.PurchaseChallan => "PC",
        DocumentType.SalesOrder => "SO",
        DocumentType.SalesQuotation => "SQ",
        DocumentType.SchemeClaim => "CLM",
        DocumentType.PurchaseOrder => "PO",
        _ => "DOC"
    };

    public static bool TryParseSequenceNumber(string? documentNumber, DocumentSeries series, FinancialYear financialYear, out int sequenceNumber)
    {
        sequenceNumber = 0;
        if (string.IsNullOrWhiteSpace(documentNumber))
        {
            return false;
        }

        var yearPrefix = (financialYear.StartYear % 100).ToString("D2", CultureInfo.InvariantCulture);
        if (!documentNumber.StartsWith(yearPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var remainder = documentNumber[yearPrefix.Length..];
        if (!remainder.StartsWith(series.Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        remainder = remainder[series.Prefix.Length..];
        // The suffix is removed only when it matches exactly. A number formatted with a different
        // suffixOverride keeps its suffix here and relies on the digit read below.
        if (!string.IsNullOrEmpty(series.Suffix) && remainder.EndsWith(series.Suffix, StringComparison.Ordinal))
        {
            remainder = remainder[..^series.Suffix.Length];
        }

        // A remainder shorter than the pad width cannot hold a sequence written by Format.
        if (remainder.Length < series.PadLength)
        {
            return false;
        }

        // Reads every digit after the prefix, at least PadLength characters, and ignores anything
        // after them, so a series with PadLength 5 reads "25SA00042X" as 42 and "25SA123456" as
        // 123456. NumberStyles.None rejects signs and spaces.
        var digitCount = 0;
        while (digitCount < remainder.Length && remainder[digitCount] is >= '0' and <= '9')
        {
            digitCount++;
        }

        return int.TryParse(remainder[..Math.Max(digitCount, series.PadLength)], NumberStyles.None, CultureInfo.InvariantCulture, out sequenceNumber);
    }
}
