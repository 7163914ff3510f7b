/*
 * Finds the newest purchase or sales invoice line for a product that carries a scheme, meaning
 * some paid quantity plus some free quantity, and formats a scheme display scaled to a sale
 * quantity. Both lookups search the given batch first and fall back to any line of the product.
 * Purchase results, including "not found" results stored as null, are cached per product and
 * trimmed batch for two minutes in a process-wide concurrent dictionary. Sales lookups query the
 * database on every call.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public static class SalesLineSchemeHelper
{
    /// <summary>
    /// The key uses the output of NormalizeBatchKey, so null, blank and padded batch numbers share
    /// an entry with their trimmed form.
    /// </summary>
    private static readonly ConcurrentDictionary<(int ProductId, string BatchKey), CacheEntry>
        PurchaseSchemeCache = new();

    /// <summary>
    /// Expiry is checked only when an entry is read. Stale entries stay in memory until they are
    /// read or the cache is cleared.
    /// </summary>
    private static readonly TimeSpan SchemeCacheTtl = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Empties every key, so the next purchase lookup for any product goes to the database.
    /// </summary>
    public static void ClearPurchaseSchemeCache() => PurchaseSchemeCache.Clear();

    private static string NormalizeBatchKey(string? batchNo) =>
        string.IsNullOrWhiteSpace(batchNo) ? string.Empty : batchNo.Trim();

    private static bool TryGetCachedPurchaseScheme(int productId, string batchKey, out PurchaseSchemeLine? line)
    {
        line = null;
        if (!PurchaseSchemeCache.TryGetValue((productId, batchKey), out var entry))
            return false;

        // An entry cached three minutes ago is older than the two-minute limit, so it is removed
        // and treated as a miss. An entry exactly two minutes old still counts as fresh.
        if (DateTime.UtcNow.Ticks - entry.CachedAtTicks > SchemeCacheTtl.Ticks)
        {
            PurchaseSchemeCache.TryRemove((productId, batchKey), out _);
            return false;
        }

        line = entry.Line;
        return true;
    }

    /// <summary>
    /// This overwrites any existing entry, and a null line is stored so that a lookup with no match
    /// is not repeated.
    /// </summary>
    private static void CachePurchaseScheme(int productId, string batchKey, PurchaseSchemeLine? line)
    {
        PurchaseSchemeCache[(productId, batchKey)] = new CacheEntry
        {
            Line = line,
            CachedAtTicks = DateTime.UtcNow.Ticks
        };
    }

    private sealed class CacheEntry
    {
        public PurchaseSchemeLine? Line { get; init; }
        public long CachedAtTicks { get; init; }
    }

    /// <summary>
    /// The same shape carries both purchase-side and sales-side results.
    /// </summary>
    public sealed class PurchaseSchemeLine
    {
        public DateTime InvoiceDate { get; init; }
        public decimal Qty { get; init; }
        public decimal FreeQty { get; init; }
        public decimal SchemeQty { get; init; }
        public decimal SchemeFreeQty { get; init; }
    }

    public static string ResolveDisplay(
        IDatabaseManager databaseManager,
        int productId,
        string? batchNo,
        decimal saleQty)
    {
        var received = SalesSchemeApplicationService.ResolveReceivedScheme(databaseManager, productId, batchNo);
        if (received is null || !received.HasPurchaseScheme)
            return string.Empty;

        // A zero or negative quantity returns the received scheme text without scaling.
        if (saleQty <= 0)
            return received.NormalizedDisplay;

        // Scales the free ratio: with a received scheme of 10 plus 1 and a sale of 25, the free
        // quantity is 25 * 1 / 10 = 2.5, which rounds to 3. A zero base quantity yields 0 free
        // goods instead of dividing by zero.
        var freeQty = received.NormalizedSaleQty > 0
            ? decimal.Round(saleQty * received.NormalizedFreeQty / received.NormalizedSaleQty, 0, MidpointRounding.AwayFromZero)
            : 0m;
        return TransactionEntrySummaryHelper.FormatScheme(saleQty, freeQty);
    }

    public static PurchaseSchemeLine? GetLastPurchaseSchemeLine(
        IDatabaseManager databaseManager,
        int productId,
        string? batchNo)
    {
        var normalizedBatch = NormalizeBatchKey(batchNo);
        if (TryGetCachedPurchaseScheme(productId, normalizedBatch, out var cached))
            return cached;

        // The context is disposed when the method returns; each query runs earlier, inside
        // FirstOrDefault.
        using var db = databaseManager.GetUnfilteredYearContext();

        // No firm filter; if no line matches the batch, fall back to the product.
        var query = db.PurchaseInvoiceItems.AsNoTracking()
            .Where(i => i.ProductId == productId);

        PurchaseSchemeLine? result = null;

        // This test matches normalizedBatch being non-empty, so blank batches go straight to the
        // product-wide search.
        if (!string.IsNullOrWhiteSpace(batchNo))
        {
            var trimmedBatch = batchNo.Trim();
            // A line qualifies only with some paid quantity (scheme or regular) and some free
            // quantity. The latest invoice date wins, and ties go to the larger total free
            // quantity.
            result = query
                .Where(i => i.BatchNo == trimmedBatch)
                .Join(db.PurchaseInvoices.AsNoTracking(),
                      i => i.PurchaseInvoiceId,
                      pi => pi.Id,
                      (i, pi) => new PurchaseSchemeLine
                      {
                          InvoiceDate = pi.InvoiceDate,
                          Qty = i.Qty,
                          FreeQty = i.FreeQty,
                          SchemeQty = i.SchemeQty,
                          SchemeFreeQty = i.SchemeFreeQty
                      })
                .OrderByDescending(x => x.InvoiceDate)
                .ThenByDescending(x => x.SchemeFreeQty + x.FreeQty)
                .FirstOrDefault(x => (x.SchemeQty > 0 || x.Qty > 0) && (x.SchemeFreeQty > 0 || x.FreeQty > 0));
        }

        // This runs when the batch is blank or has no qualifying line. The product-wide result is
        // then cached under the batch key.
        result ??= query
            .Join(db.PurchaseInvoices.AsNoTracking(),
                  i => i.PurchaseInvoiceId,
                  pi => pi.Id,
                  (i, pi) => new PurchaseSchemeLine
                  {
                      InvoiceDate = pi.InvoiceDate,
                      Qty = i.Qty,
                      FreeQty = i.FreeQty,
                      SchemeQty = i.SchemeQty,
                      SchemeFreeQty = i.SchemeFreeQty
                  })
            .OrderByDescending(x => x.InvoiceDate)
            .ThenByDescending(x => x.SchemeFreeQty + x.FreeQty)
            .FirstOrDefault(x => (x.SchemeQty > 0 || x.Qty > 0) && (x.SchemeFreeQty > 0 || x.FreeQty > 0));

        // A null result is cached too, so products without schemes skip the query for two minutes.
        CachePurchaseScheme(productId, normalizedBatch, result);
        return result;
    }

    /// <summary>
    /// Last SALES-side scheme for this product/batch (what this firm sold before,
    /// not what it bought).
    /// </summary>
    public static PurchaseSchemeLine? GetLastSalesSchemeLine(
        IDatabaseManager databaseManager,
        int productId,
        string? batchNo,
        int? partyId = null)
    {
        // This lookup has no cache, so every call opens a context and queries.
        using var db = databaseManager.GetUnfilteredYearContext();

        // No firm filter: the last sale is looked up across firms.
        var query = db.SalesInvoiceItems.AsNoTracking()
            .Where(i => i.ProductId == productId);

        if (!string.IsNullOrWhiteSpace(batchNo))
        {
            var trimmedBatch = batchNo.Trim();
            var batchLine = query
                .Where(i => i.BatchNo == trimmedBatch)
                .Join(db.SalesInvoices.AsNoTracking(),
                      i => i.SalesInvoiceId, si => si.Id,
                      (i, si) => new { Item = i, Invoice = si })
                .Where(x => partyId == null || x.Invoice.PartyId == partyId.Value)
                .Select(x => new PurchaseSchemeLine
                {
                    InvoiceDate = x.Invoice.InvoiceDate,
                    Qty = x.Item.Qty,
                    FreeQty = x.Item.FreeQty,
                    SchemeQty = x.Item.SchemeQty,
                    SchemeFreeQty = x.Item.SchemeFreeQty
                })
                .OrderByDescending(x => x.InvoiceDate)
                .ThenByDescending(x => x.SchemeFreeQty + x.FreeQty)
                .FirstOrDefault(x => (x.SchemeQty > 0 || x.Qty > 0) && (x.SchemeFreeQty > 0 || x.FreeQty > 0));

            // If the batch search finds nothing, the code falls through to search every batch of
            // the product.
            if (batchLine is not null)
                return batchLine;
        }

        // Returns null when no sales line of the product, within the party filter, has both paid
        // and free quantity.
        return query
            .Join(db.SalesInvoices.AsNoTracking(),
                  i => i.SalesInvoiceId, si => si.Id,
                  (i, si) => new { Item = i, Invoice = si })
            .Where(x => partyId == null || x.Invoice.PartyId == partyId.Value)
            .Select(x => new PurchaseSchemeLine
            {
                InvoiceDate = x.Invoice.InvoiceDate,
                Qty = x.Item.Qty,
                FreeQty = x.Item.FreeQty,
                SchemeQty = x.Item.SchemeQty,
                SchemeFreeQty = x.Item.SchemeFreeQty
            })
            .OrderByDescending(x => x.InvoiceDate)
            .ThenByDescending(x => x.SchemeFreeQty + x.FreeQty)
            .FirstOrDefault(x => (x.SchemeQty > 0 || x.Qty > 0) && (x.SchemeFreeQty > 0 || x.FreeQty > 0));
    }
}
