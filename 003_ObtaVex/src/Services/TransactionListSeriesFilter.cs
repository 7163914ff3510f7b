/*
 * Keeps one chosen document series per transaction list, persisted as a key-to-Id map in a JSON
 * file in the application config folder, and turns it into a SQL filter. A list key maps to a
 * document type and a retail/general flag, which together pick the series offered. The saved Id is
 * read back on every Apply call and compared with each row's series Id. An Id of 0 or below means
 * no filter and is never stored.
 */
using System.IO;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Toolbar series filter per transaction list. Applied in the SQL WHERE, never in row loops.
/// </summary>
public static class TransactionListSeriesFilter
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static bool TryGetDocumentType(string listStorageKey, out DocumentType documentType)
    {
        // Unknown keys leave the enum's default value, so callers must rely on the returned bool,
        // which is true for exactly the keys that have an arm here; keys are compared
        // case-sensitively.
        documentType = listStorageKey switch
        {
            "SalesInvoice" or "RetailSalesInvoice" => DocumentType.SalesInvoice,
            "SalesReturn" or "RetailSalesReturn" => DocumentType.CreditNote,
            "PurchaseInvoice" => DocumentType.PurchaseInvoice,
            "PurchaseReturn" => DocumentType.DebitNote,
            "SalesChallan" => DocumentType.SalesChallan,
            "PurchaseChallan" => DocumentType.PurchaseChallan,
            "SalesReturnChallan" => DocumentType.SalesReturnChallan,
            "PurchaseReturnChallan" => DocumentType.PurchaseReturnChallan,
            "SalesOrder" => DocumentType.SalesOrder,
            "PurchaseOrder" => DocumentType.PurchaseOrder,
            "SalesQuotation" => DocumentType.SalesQuotation,
            "ReceiptVoucher" => DocumentType.Receipt,
            "PaymentVoucher" => DocumentType.Payment,
            "JournalVoucher" => DocumentType.Journal,
            "AccountCreditNote" => DocumentType.AccountCreditNote,
            "AccountDebitNote" => DocumentType.AccountDebitNote,
            "PurchaseExpenseVoucher" => DocumentType.PurchaseExpense,
            "SchemeClaim" => DocumentType.SchemeClaim,
            "StockAdjustment" => DocumentType.StockEntry,
            "SelfExpiry" => DocumentType.SelfExpiryWriteOff,
            _ => default
        };

        return listStorageKey is
            "SalesInvoice" or "SalesChallan" or "RetailSalesInvoice"
            or "SalesReturnChallan" or "SalesReturn" or "SchemeClaim"
            or "RetailSalesReturn" or "AccountCreditNote"
            or "PurchaseInvoice" or "PurchaseChallan" or "StockAdjustment"
            or "PurchaseReturn" or "SalesQuotation"
            or "ReceiptVoucher" or "PaymentVoucher" or "JournalVoucher" or "PurchaseReturnChallan"
            or "SalesOrder" or "SelfExpiry" or "PurchaseOrder"
            or "AccountDebitNote" or "PurchaseExpenseVoucher";
    }

    /// <summary>true = retail series only, false = general series only; null = show both.</summary>
    public static bool? RetailSeriesOnly(string listStorageKey) =>
        listStorageKey switch
        {
            "RetailSalesInvoice" or "RetailSalesReturn" => true,
            "SalesInvoice" or "SalesReturn" => false,
            _ => null
        };

    public static int Load(string listStorageKey)
    {
        var settings = LoadAll();
        // A list with no saved entry returns 0, which Apply and LabelFor treat as All.
        return settings.TryGetValue(listStorageKey, out var id) ? id : 0;
    }

    public static void Save(string listStorageKey, int seriesId)
    {
        var settings = LoadAll();
        // Saving 0 or a negative Id deletes the key, so the file holds only active filters; the
        // whole map is read, changed and rewritten each time, and the folder is created if needed.
        if (seriesId <= 0)
            settings.Remove(listStorageKey);
        else
            settings[listStorageKey] = seriesId;

        var path = GetSettingsFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
    }

    public static string LabelFor(int seriesId, IEnumerable<DocumentSeries> series)
    {
        // Ids of 0 or below show "All"; an Id not found among the series, or one whose prefix is
        // blank, shows "Series"; otherwise the trimmed prefix is shown.
        if (seriesId <= 0)
            return "All";

        var match = series.FirstOrDefault(s => s.Id == seriesId);
        if (!string.IsNullOrWhiteSpace(match?.Prefix))
            return match.Prefix!.Trim();

        return "Series";
    }

    public static List<DocumentSeries> LoadChoices(string listStorageKey, YearDbContext year)
    {
        if (!TryGetDocumentType(listStorageKey, out var documentType))
            return [];

        var retail = RetailSeriesOnly(listStorageKey);

        // The document type filter runs in SQL and the retail flag in memory: RetailSalesInvoice
        // keeps only retail series, SalesInvoice only general ones, and other keys keep both.
        // Results sort by prefix, then by Id.
        return year.DocumentSeries.AsNoTracking()
            .Where(s => s.DocumentType == documentType)
            .AsEnumerable()
            .Where(s => !retail.HasValue || s.IsRetailSeries == retail.Value)
            .OrderBy(s => s.Prefix)
            .ThenBy(s => s.Id)
            .ToList();
    }

    public static IQueryable<T> Apply<T>(
        IQueryable<T> query,
        System.Linq.Expressions.Expression<Func<T, int?>> seriesIdSelector,
        string listStorageKey)
    {
        var seriesId = Load(listStorageKey);
        if (seriesId <= 0)
            return query;

        // Builds row => seriesIdSelector(row) == (int?)seriesId on the selector's own parameter;
        // with a saved Id of 7 only rows whose series Id is 7 remain, and rows with a null series
        // Id are excluded.
        var param = seriesIdSelector.Parameters[0];
        var body = System.Linq.Expressions.Expression.Equal(
            seriesIdSelector.Body,
            System.Linq.Expressions.Expression.Constant(seriesId, typeof(int?)));

        var predicate = System.Linq.Expressions.Expression.Lambda<Func<T, bool>>(body, param);
        return query.Where(predicate);
    }

    private static Dictionary<string, int> LoadAll()
    {
        var path = GetSettingsFilePath();
        // A missing file, unreadable content, invalid JSON or a JSON null all yield an empty map,
        // so no filter applies and the next Save rewrites the file from that empty map.
        if (!File.Exists(path))
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<Dictionary<string, int>>(json, JsonOptions)
                   ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static string GetSettingsFilePath() =>
        AppPaths.GetApplicationConfigFile("TransactionListSeriesFilters.json");
}
