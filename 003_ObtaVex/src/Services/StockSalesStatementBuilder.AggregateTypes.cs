/*
 * Holds per-product and per-batch movement totals and the key that identifies a batch, and adds
 * purchase invoice lines for a date range into those totals. AccumulatePurchaseMovementsAsync
 * first loads two lists of purchase series ids from the year database. It then fetches the invoice
 * lines joined to their invoices and passes each row through KeepMovementSeries. Each kept row is
 * added to the MovementAggregate that GetOrCreate returns for its product and batch, so the caller
 * owns both maps and sees the totals grow in place.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Shared;

namespace ObtaVex.Services;

public sealed partial class StockSalesStatementBuilder
{
    /// <summary>
    /// Running totals for one product or one batch; every property starts at zero and is only ever
    /// increased by the accumulation code, so totals from repeated calls add up.
    /// </summary>
    private sealed class MovementAggregate
    {
        /// <summary>
        /// In purchase totals the Physical figures include free quantity, while the Free figures
        /// hold the free part on its own.
        /// </summary>
        public decimal InwardPhysical { get; set; }
        public decimal InwardFree { get; set; }
        public decimal OutwardPhysical { get; set; }
        public decimal OutwardFree { get; set; }
        public decimal PurchasePhysical { get; set; }
        public decimal PurchaseFree { get; set; }
        public decimal PurchaseAmount { get; set; }
        /// <summary>
        /// StockOnly purchase totals are a subset that is counted a second time, since matching
        /// rows are also added to the plain Purchase totals.
        /// </summary>
        public decimal StockOnlyPurchasePhysical { get; set; }
        public decimal StockOnlyPurchaseFree { get; set; }
        public decimal StockOnlyPurchaseAmount { get; set; }
        public decimal PurchaseReturnPhysical { get; set; }
        public decimal PurchaseReturnFree { get; set; }
        public decimal PurchaseReturnAmount { get; set; }
        public decimal SalesPhysical { get; set; }
        public decimal SalesSpecialPhysical { get; set; }
        public decimal SalesFree { get; set; }
        public decimal SalesAmount { get; set; }
        public decimal SalesDiscount { get; set; }
        public decimal SalesTax { get; set; }
        public decimal SalesPtrAmount { get; set; }
        public decimal SalesFreeAmount { get; set; }
        public decimal SalesChallanPhysical { get; set; }
        public decimal SalesChallanFree { get; set; }
        public decimal StockOnlySalesPhysical { get; set; }
        public decimal StockOnlySalesFree { get; set; }
        public decimal StockOnlySalesAmount { get; set; }
        public decimal StockOnlySalesDiscount { get; set; }
        public decimal StockOnlySalesTax { get; set; }
        public decimal StockOnlySalesPtrAmount { get; set; }
        public decimal StockOnlySalesFreeAmount { get; set; }
        public decimal SalesReturnPhysical { get; set; }
        public decimal SalesReturnFree { get; set; }
        public decimal SalesReturnAmount { get; set; }
        public decimal SalesReturnFreeAmount { get; set; }
        public decimal AdjustedAdd { get; set; }
        public decimal AdjustedLess { get; set; }
    }

    private readonly partial struct BatchKey : IEquatable<BatchKey>
    {
        /// <summary>
        /// Equality and hashing read this field directly, together with ProductId.
        /// </summary>
        private readonly string batchNo;

        public string BatchNo
        {
            get => batchNo;
            init => batchNo = value;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("BatchKey");
            builder.Append(" { ");
            // PrintMembers returns true, so a space always precedes the closing brace, giving text
            // like "BatchKey { ProductId = 5, BatchNo = A1 }".
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("ProductId = ");
            builder.Append(ProductId.ToString());
            builder.Append(", BatchNo = ");
            builder.Append(BatchNo);
            return true;
        }

        public static bool operator !=(BatchKey left, BatchKey right) => !(left == right);

        public static bool operator ==(BatchKey left, BatchKey right) => left.Equals(right);

        public override int GetHashCode()
        {
            // Batch numbers are hashed and compared with the default string comparer, which is
            // ordinal and case-sensitive, so "a1" and "A1" are separate keys; a null batch number
            // is allowed.
            return EqualityComparer<int>.Default.GetHashCode(ProductId) * -1521134295
                + EqualityComparer<string>.Default.GetHashCode(batchNo);
        }

        public override bool Equals(object obj) => obj is BatchKey other && Equals(other);

        public bool Equals(BatchKey other)
        {
            return EqualityComparer<int>.Default.Equals(ProductId, other.ProductId)
                && EqualityComparer<string>.Default.Equals(batchNo, other.batchNo);
        }

        public void Deconstruct(out int ProductId, out string BatchNo)
        {
            ProductId = this.ProductId;
            BatchNo = this.BatchNo;
        }
    }

    /// <summary>
    /// The range is inclusive of from, and to is widened to the end of its calendar day, so a to
    /// value of noon still admits invoices dated later that day.
    /// </summary>
    private static async Task AccumulatePurchaseMovementsAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate> productMap,
        Dictionary<BatchKey, MovementAggregate> batchMap)
    {
        // Invoices in these series are dropped in the query itself, while invoices with no series
        // at all are kept.
        var nonStockSeriesIds = await year.DocumentSeries.AsNoTracking()
            .Where(s => s.DocumentType == DocumentType.PurchaseInvoice && !s.StockEffect)
            .Select(s => s.Id)
            .ToListAsync();
        // Series that affect stock but not accounts; rows in them also feed the StockOnly totals.
        var stockEffectiveSeriesIds = await year.DocumentSeries.AsNoTracking()
            .Where(s => s.DocumentType == DocumentType.PurchaseInvoice
                && !s.AccountEffect
                && s.StockEffect)
            .Select(s => s.Id)
            .ToListAsync();

        var purchaseRows = await year.PurchaseInvoiceItems.AsNoTracking()
            .Where(i => productIds.Contains(i.ProductId) && i.SourceChallanNo == null)
            .Join(
                year.PurchaseInvoices.AsNoTracking()
                    .Where(p => p.InvoiceDate >= from && p.InvoiceDate < to.Date.AddDays(1)
                        && (!p.DocumentSeriesId.HasValue || !nonStockSeriesIds.Contains(p.DocumentSeriesId.Value))),
                i => i.PurchaseInvoiceId,
                p => p.Id,
                (i, p) => new
                {
                    i.ProductId,
                    i.BatchNo,
                    i.Qty,
                    i.FreeQty,
                    i.ConversionFactor,
                    i.Amount,
                    p.DocumentSeriesId
                })
            .ToListAsync();

        foreach (var r in purchaseRows)
        {
            // This is a second series filter on top of the query; a row that fails it adds nothing
            // to either map.
            if (!KeepMovementSeries(r.DocumentSeriesId, stockEffectiveSeriesIds)) continue;
            var agg = GetOrCreate(productMap, batchMap, r.ProductId, r.BatchNo);
            // Quantities are scaled by the normalized factor: Qty 10, FreeQty 2 and factor 12 give
            // phys 144 and freeP 24.
            var cf = ProductUnitConversionService.NormalizeFactor(r.ConversionFactor);
            var phys = (r.Qty + r.FreeQty) * cf;
            var freeP = r.FreeQty * cf;
            agg.PurchasePhysical += phys;
            agg.PurchaseFree += freeP;
            agg.PurchaseAmount += r.Amount;
            // A row with no series never reaches the StockOnly totals, even when it passed the
            // filters above.
            if (r.DocumentSeriesId.HasValue && stockEffectiveSeriesIds.Contains(r.DocumentSeriesId.Value))
            {
                agg.StockOnlyPurchasePhysical += phys;
                agg.StockOnlyPurchaseFree += freeP;
                agg.StockOnlyPurchaseAmount += r.Amount;
            }
        }
    }
}
