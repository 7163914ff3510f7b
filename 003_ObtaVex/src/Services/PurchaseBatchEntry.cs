using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

/// <summary>
/// Batch-aware rate auto-fill for ALL purchase vouchers (PIN / PC / PO).
/// Rates come from the product's latest primary stock row, falling back to the
/// most recent purchase line for the product+batch; discounts come from that
/// purchase line. Editing the ItemNo OR the Qty OR the Batch each re-trigger
/// this — the caller decides when (see each window).
///
/// All lookups are AsNoTracking: running them against the tracked voucher
/// context would collide with the entity the caller is editing.
/// </summary>
public static class PurchaseBatchEntry
{
    /// <summary>
    /// Latest numbers for a batch: Rate/MRP/4 sale rates from the product's latest
    /// primary stock row (falling back to the purchase line), the four discounts
    /// from its most recent purchase LINE.
    /// HasRates/HasDiscounts tell callers whether anything was found — a new batch
    /// with zero history must leave the operator's values alone, not wipe them.
    /// </summary>
    public static RateSeed Load(Interfaces.IDatabaseManager database, int productId, string? batchNo = null)
    {
        // Unsaved or unselected products have no id yet; returning default avoids opening a
        // context for them.
        if (productId <= 0) return default;
        try
        {
            using Data.YearDbContext ctx = database.GetActiveYearContext();

            // Latest primary stock row for the product.
            var batch = ctx.StockBatches.AsNoTracking()
                .Where(b => b.ProductId == productId && b.StockType == "Primary")
                .OrderByDescending(b => b.ModifiedDate)
                .ThenByDescending(b => b.CreatedDate)
                .ThenByDescending(b => b.Id)
                .Select(b => new
                {
                    b.PurchaseRate,
                    b.MRP,
                    b.SaleRate,
                    b.SaleRate2,
                    b.SaleRate3,
                    b.SaleRate4
                })
                .FirstOrDefault();

            // Discounts – from the most recent purchase line with this product+batch.
            var purchase = LatestPurchase(ctx, productId, batchNo);

            // Nothing found returns default, where HasRates and HasDiscounts are both false, so
            // every Apply leaves the line untouched.
            if (batch == null && purchase == null)
                return default;

            // Each rate prefers the stock row and falls back to the purchase line only when the
            // stock value is zero or negative. For example, stock MRP 0 and purchase MRP 120.50
            // gives 120.50, and stock SaleRate 95 beats a purchase SaleRate 90.
            return new RateSeed(
                HasRates: batch != null || purchase != null,
                HasDiscounts: purchase != null,
                Rate: Positive(batch?.PurchaseRate ?? 0m, purchase?.Rate ?? 0m),
                Mrp: Positive(batch?.MRP ?? 0m, purchase?.Mrp ?? 0m),
                SaleRate1: Positive(batch?.SaleRate ?? 0m, purchase?.SaleRate1 ?? 0m),
                SaleRate2: Positive(batch?.SaleRate2 ?? 0m, purchase?.SaleRate2 ?? 0m),
                SaleRate3: Positive(batch?.SaleRate3 ?? 0m, purchase?.SaleRate3 ?? 0m),
                SaleRate4: Positive(batch?.SaleRate4 ?? 0m, purchase?.SaleRate4 ?? 0m),
                Discount1: purchase?.Discount1 ?? 0m,
                Discount2: purchase?.Discount2 ?? 0m,
                Discount3: purchase?.Discount3 ?? 0m,
                Discount4: purchase?.Discount4 ?? 0m);
        }
        catch
        {
            // Any lookup failure is treated as "no history", so the operator's values are kept
            // rather than the edit being interrupted.
            return default;
        }
    }

    public static void Apply(Windows.PurchaseInvoiceItemViewModel item, RateSeed seed, bool includeDiscounts)
    {
        // A rate is only written when it is positive, so a zero in the seed never wipes a value
        // the operator typed.
        if (!seed.HasRates) return;
        if (seed.Rate > 0) item.Rate = seed.Rate;
        if (seed.Mrp > 0) item.Mrp = seed.Mrp;
        if (seed.SaleRate1 > 0) item.SaleRate1 = seed.SaleRate1;
        if (seed.SaleRate2 > 0) item.SaleRate2 = seed.SaleRate2;
        if (seed.SaleRate3 > 0) item.SaleRate3 = seed.SaleRate3;
        if (seed.SaleRate4 > 0) item.SaleRate4 = seed.SaleRate4;
        // Discounts are copied as-is, zeros included, because they come from a single real
        // purchase line where zero is a valid discount.
        if (includeDiscounts && seed.HasDiscounts)
        {
            item.Discount1 = seed.Discount1;
            item.Discount2 = seed.Discount2;
            item.Discount3 = seed.Discount3;
            item.Discount4 = seed.Discount4;
        }
    }

    /// <summary>
    /// This mirrors the invoice overload exactly; keep both in step when changing the fill rules.
    /// </summary>
    public static void Apply(Windows.PurchaseChallanItemViewModel item, RateSeed seed, bool includeDiscounts)
    {
        if (!seed.HasRates) return;
        if (seed.Rate > 0) item.Rate = seed.Rate;
        if (seed.Mrp > 0) item.Mrp = seed.Mrp;
        if (seed.SaleRate1 > 0) item.SaleRate1 = seed.SaleRate1;
        if (seed.SaleRate2 > 0) item.SaleRate2 = seed.SaleRate2;
        if (seed.SaleRate3 > 0) item.SaleRate3 = seed.SaleRate3;
        if (seed.SaleRate4 > 0) item.SaleRate4 = seed.SaleRate4;
        if (includeDiscounts && seed.HasDiscounts)
        {
            item.Discount1 = seed.Discount1;
            item.Discount2 = seed.Discount2;
            item.Discount3 = seed.Discount3;
            item.Discount4 = seed.Discount4;
        }
    }

    /// <summary>
    /// PO editor only: the order line takes Rate, MRP and the first sale rate;
    /// no discounts are applied.
    /// </summary>
    public static void Apply(Windows.PurchaseOrderItemViewModel item, RateSeed seed)
    {
        // Order lines take no discounts and no sale rates 2 to 4, even when the seed has them.
        if (!seed.HasRates) return;
        if (seed.Rate > 0) item.Rate = seed.Rate;
        if (seed.Mrp > 0) item.Mrp = seed.Mrp;
        if (seed.SaleRate1 > 0) item.SaleRate1 = seed.SaleRate1;
    }

    /// <summary>
    /// Discounts-only fill for a batch-no change while the product row stays put
    /// (ItemNo didn't change) – the rates stay as the operator set them; only the
    /// discount convenience defaults refresh from the batch's purchase history.
    /// </summary>
    public static void ApplyDiscountsForBatch(Interfaces.IDatabaseManager database, int productId, string? batchNo, Windows.PurchaseInvoiceItemViewModel item)
    {
        // This runs the full Load, stock query included, but only the discounts are used; the
        // rates on the line are left alone.
        var seed = Load(database, productId, batchNo);
        // A batch with no purchase line keeps the current discounts rather than zeroing them.
        if (!seed.HasDiscounts) return;
        item.Discount1 = seed.Discount1;
        item.Discount2 = seed.Discount2;
        item.Discount3 = seed.Discount3;
        item.Discount4 = seed.Discount4;
    }

    /// <summary>
    /// This mirrors the invoice overload above for challan lines.
    /// </summary>
    public static void ApplyDiscountsForBatch(Interfaces.IDatabaseManager database, int productId, string? batchNo, Windows.PurchaseChallanItemViewModel item)
    {
        var seed = Load(database, productId, batchNo);
        if (!seed.HasDiscounts) return;
        item.Discount1 = seed.Discount1;
        item.Discount2 = seed.Discount2;
        item.Discount3 = seed.Discount3;
        item.Discount4 = seed.Discount4;
    }

    /// <summary>Only a genuinely positive number wins—blank/zero stays as-is.</summary>
    private static decimal Positive(decimal preferred, decimal fallback) =>
        preferred > 0 ? preferred : fallback;

    /// <summary>
    /// Most recent purchase record (PIN or PC) for product+batch, compared by
    /// HEADER DATE (header id breaks ties) — so the newest
    /// purchase of the batch wins regardless of which voucher type recorded it.
    /// batchNo may be empty: fall back to the latest record for the product at all.
    /// </summary>
    private static PurchaseSnapshot? LatestPurchase(Data.YearDbContext year, int productId, string? batchNo)
    {
        // Batch match is case-insensitive and ignores surrounding spaces on the input only; a
        // stored BatchNo with padding will not match. A null or blank batchNo drops the batch
        // filter, so the newest line for the product in any batch is used.
        string? batch = string.IsNullOrWhiteSpace(batchNo) ? null : batchNo.Trim().ToLowerInvariant();

        var invoiceItems = year.PurchaseInvoiceItems.AsNoTracking()
            .Where(i => i.ProductId == productId)
            .Where(i => batch == null || (i.BatchNo != null && i.BatchNo.ToLower() == batch));
        // Both header sets are joined on the line's foreign key, so a line without a matching
        // header is never considered.
        var invoiceHeaders = year.PurchaseInvoices.AsNoTracking();
        // Within invoices, the newest header date wins and a higher header id breaks ties. Lines
        // on the same header have no further order, so which one is returned is not fixed.
        var pin = invoiceItems.Join(invoiceHeaders,
            i => i.PurchaseInvoiceId, h => h.Id,
            (i, h) => new PurchaseSnapshot
            {
                Date = h.InvoiceDate,
                HeaderId = h.Id,
                Rate = i.Rate,
                Mrp = i.Mrp,
                SaleRate1 = i.SaleRate1,
                SaleRate2 = i.SaleRate2,
                SaleRate3 = i.SaleRate3,
                SaleRate4 = i.SaleRate4,
                Discount1 = i.Discount1,
                Discount2 = i.Discount2,
                Discount3 = i.Discount3,
                Discount4 = i.Discount4
            })
            .OrderByDescending(x => x.Date)
            .ThenByDescending(x => x.HeaderId)
            .FirstOrDefault();

        // Challans are filtered the same way as invoices so that both sources compete on equal
        // terms.
        var challanItems = year.PurchaseChallanItems.AsNoTracking()
            .Where(i => i.ProductId == productId)
            .Where(i => batch == null || (i.BatchNo != null && i.BatchNo.ToLower() == batch));
        var challanHeaders = year.PurchaseChallans.AsNoTracking();
        var pc = challanItems.Join(challanHeaders,
            i => i.PurchaseChallanId, h => h.Id,
            (i, h) => new PurchaseSnapshot
            {
                Date = h.ChallanDate,
                HeaderId = h.Id,
                Rate = i.Rate,
                Mrp = i.Mrp,
                SaleRate1 = i.SaleRate1,
                SaleRate2 = i.SaleRate2,
                SaleRate3 = i.SaleRate3,
                SaleRate4 = i.SaleRate4,
                Discount1 = i.Discount1,
                Discount2 = i.Discount2,
                Discount3 = i.Discount3,
                Discount4 = i.Discount4
            })
            .OrderByDescending(x => x.Date)
            .ThenByDescending(x => x.HeaderId)
            .FirstOrDefault();

        if (pin == null) return pc;
        if (pc == null) return pin;
        // Ties between the newest invoice and the newest challan go to the invoice, because only a
        // strictly later challan date wins here; header ids are not compared across the two
        // tables.
        return pc.Date > pin.Date ? pc : pin;
    }

    /// <summary>Resolved numbers for one batch — see Load.</summary>
    public readonly record struct RateSeed(
        bool HasRates,
        bool HasDiscounts,
        decimal Rate,
        decimal Mrp,
        decimal SaleRate1,
        decimal SaleRate2,
        decimal SaleRate3,
        decimal SaleRate4,
        decimal Discount1,
        decimal Discount2,
        decimal Discount3,
        decimal Discount4);

    /// <summary>One purchase record (rates + discounts) with its pick order.</summary>
    private sealed class PurchaseSnapshot
    {
        /// <summary>
        /// Date is the voucher header date (invoice or challan date), not the line's creation time.
        /// </summary>
        public DateTime Date { get; init; }
        public int HeaderId { get; init; }
        public decimal Rate { get; init; }
        public decimal Mrp { get; init; }
        public decimal SaleRate1 { get; init; }
        public decimal SaleRate2 { get; init; }
        public decimal SaleRate3 { get; init; }
        public decimal SaleRate4 { get; init; }
        public decimal Discount1 { get; init; }
        public decimal Discount2 { get; init; }
        public decimal Discount3 { get; init; }
        public decimal Discount4 { get; init; }
    }
}
