/*
 * Fills in blank product sale rates from the newest primary stock batch sale rate in the active
 * financial year. FillBlankSaleRates picks products with a positive id and a SaleRate1 of zero or
 * less, then gets the database manager from the app service provider. It writes each matching rate
 * into those same product objects. RatesForYear supplies a ProductId-to-rate map, which is cached
 * in static fields per active year id and guarded by a lock.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// After master item filter, fills blank product list Sale Rate from latest primary transaction sale rate (Product Help only).
/// </summary>
public static class ProductHelpRateDisplay
{
    private static readonly object Gate = new();
    private static int _cachedYearId = -1;
    private static Dictionary<int, decimal> _cachedRates = new();

    public static void FillBlankSaleRates(IEnumerable<Product> products)
    {
        var needFill = products.Where(p => p.Id > 0 && p.SaleRate1 <= 0).ToList();
        if (needFill.Count == 0)
        {
            return;
        }

        IDatabaseManager? database;
        try
        {
            database = AppServiceProvider.Current?.GetService<IDatabaseManager>();
        }
        catch
        {
            // If resolving the service throws, the products are left unchanged and no error
            // reaches the caller.
            return;
        }

        if (database is null)
        {
            return;
        }

        var rates = RatesForYear(database);
        foreach (var product in needFill)
        {
            if (rates.TryGetValue(product.Id, out var rate))
            {
                product.SaleRate1 = rate;
            }
        }
    }

    private static Dictionary<int, decimal> RatesForYear(IDatabaseManager database)
    {
        var yearId = database.ActiveFinancialYearId;
        lock (Gate)
        {
            // A value of -1 means nothing is cached yet. Once filled, the same map is reused until
            // the active year id changes, so batches added later in that year are not seen.
            if (_cachedYearId == yearId)
            {
                return _cachedRates;
            }
        }

        try
        {
            using var ctx = database.GetActiveYearContext();
            var schema = "transactions";
            // DISTINCT ON keeps the first row for each ProductId under this ordering. That row is
            // the batch with the latest ModifiedDate, or CreatedDate when ModifiedDate is null,
            // with the higher Id breaking ties. This keeps the keys unique for ToDictionary.
            var sql =
                $"SELECT DISTINCT ON (b.\"ProductId\") b.\"ProductId\" AS \"ProductId\", b.\"SaleRate\" AS \"SaleRate\" " +
                $"FROM {schema}.\"StockBatches\" AS b " +
                "WHERE b.\"StockType\" = 'Primary' AND b.\"SaleRate\" > 0 " +
                "ORDER BY b.\"ProductId\", COALESCE(b.\"ModifiedDate\", b.\"CreatedDate\") DESC, b.\"Id\" DESC";
            var rows = ctx.Database.SqlQueryRaw<ProductPtrRow>(sql).ToList();
            var dict = rows.ToDictionary(row => row.ProductId, row => row.SaleRate);

            lock (Gate)
            {
                _cachedYearId = yearId;
                _cachedRates = dict;
                return _cachedRates;
            }
        }
        catch
        {
            // The empty map is not cached, so the next call runs the query again.
            return new Dictionary<int, decimal>();
        }
    }

    /// <summary>
    /// The property names match the query's column aliases so that SqlQueryRaw can map each row.
    /// </summary>
    private sealed class ProductPtrRow
    {
        public int ProductId { get; set; }
        public decimal SaleRate { get; set; }
    }
}
