/*
 * Checks whether requested product quantities can be taken from stock batches in the active year
 * database, returning the first failure message or null when every line passes. Lines are filtered
 * to positive totals, given the "GENERAL" batch in single-batch mode when blank, then merged per
 * product and batch using a case-insensitive key. One query loads the matching "Primary" stock
 * batches into a dictionary keyed the same way, and each merged line is checked in turn against
 * hold state and closing quantities under the negative-billing settings. A financial-year range
 * resolver and a receipt rate snapshot that fills in missing derived rates sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class StockEngine : IStockEngine
    {
        /// <summary>
        /// Treats product id plus batch number as one key, with the batch compared ordinally
        /// ignoring case; hashing the upper-invariant batch keeps "ab1" and "AB1" in the same
        /// bucket, consistent with Equals.
        /// </summary>
        private sealed class BatchKeyComparer : IEqualityComparer<(int ProductId, string BatchNo)>
        {
            /// <summary>
            /// Shared stateless instance, used both for grouping lines and for the batch dictionary
            /// so lookups match the grouping.
            /// </summary>
            public static readonly BatchKeyComparer Instance = new();
            public bool Equals((int ProductId, string BatchNo) x, (int ProductId, string BatchNo) y) =>
                x.ProductId == y.ProductId &&
                string.Equals(x.BatchNo, y.BatchNo, StringComparison.OrdinalIgnoreCase);
            public int GetHashCode((int ProductId, string BatchNo) obj) =>
                HashCode.Combine(obj.ProductId, obj.BatchNo.ToUpperInvariant());
        }

        /// <summary>
        /// Throws InvalidOperationException when the id is absent. The stored start and end dates,
        /// with time dropped, are the fallback; a positive StartYear N overrides the start to April
        /// 1 of N, and a positive EndYear M overrides the end to March 31 of M.
        /// </summary>
        private static async System.Threading.Tasks.Task<(DateTime FyStart, DateTime FyEnd)> ResolveActiveFinancialYearRangeAsync(
            MasterDbContext masterContext,
            int financialYearId)
        {
            var fy = await masterContext.FinancialYears.AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == financialYearId);
            if (fy == null)
                throw new InvalidOperationException($"Financial year id {financialYearId} not found.");

            var fyStart = fy.StartDate.Date;
            var fyEnd = fy.EndDate.Date;
            if (fy.StartYear > 0)
                fyStart = new DateTime(fy.StartYear, 4, 1);
            if (fy.EndYear > 0)
                fyEnd = new DateTime(fy.EndYear, 3, 31);

            return (fyStart, fyEnd);
        }

        /// <summary>
        /// Rate data for one receipt line; only PurchaseRate, Epr and Npr are settable, so
        /// CompleteCalculatedRates can fill them after construction.
        /// </summary>
        private sealed class ReceiptRateSnapshot
        {
            public int ProductId { get; init; }
            public string BatchNo { get; init; } = string.Empty;
            public DateTime DocumentDate { get; init; }
            public DateTime CreatedDate { get; init; }
            public int DocumentId { get; init; }
            public int ItemId { get; init; }
            public DateTime? ExpiryDate { get; init; }
            public decimal Qty { get; init; }
            public decimal FreeQty { get; init; }
            public bool IsReplacement { get; init; }
            public decimal Rate { get; init; }
            public decimal Discount1 { get; init; }
            public decimal Discount2 { get; init; }
            public decimal Discount3 { get; init; }
            public decimal Mrp { get; init; }
            public decimal PurchaseRate { get; set; }
            public decimal Epr { get; set; }
            public decimal Npr { get; set; }
            public decimal SaleRate1 { get; init; }
            public decimal SaleRate2 { get; init; }
            public decimal SaleRate3 { get; init; }
            public decimal SaleRate4 { get; init; }

            /// <summary>
            /// Zero or negative values count as missing. Epr must be filled before Npr because Npr
            /// is derived from it, and free quantity is passed as zero for replacement lines.
            /// PurchaseRate falls back to Rate.
            /// </summary>
            public void CompleteCalculatedRates()
            {
                if (PurchaseRate <= 0) PurchaseRate = Rate;
                if (Epr <= 0)
                {
                    Epr = TransactionDiscountService.CalculateEpr(
                        Qty,
                        Rate,
                        Discount3,
                        Discount1,
                        Discount2,
                        0m);
                }
                if (Npr <= 0)
                {
                    Npr = new RateCalculationService().CalculateNPR(
                        Epr,
                        Rate,
                        Qty,
                        IsReplacement ? 0m : FreeQty);
                }
            }
        }

        /// <summary>
        /// A line whose quantity plus free quantity is not positive is filtered out downstream, so
        /// it returns true.
        /// </summary>
        public bool ValidateStockAvailability(int productId, string batchNo, decimal qty, decimal freeQty)
        {
            return GetFirstStockAvailabilityFailure(new[]
            {
                new StockAvailabilityLine(productId, batchNo, qty, freeQty)
            }) == null;
        }

        public string? GetFirstStockAvailabilityFailure(IEnumerable<StockAvailabilityLine> lines)
        {
            // If nothing positive remains, there is nothing to check and no failure.
            var needs = lines.Where(l => l.Qty + l.FreeQty > 0).ToList();
            if (needs.Count == 0) return null;

            // For products with blank batches, the system batch is ensured once per distinct
            // positive product id before those lines are relabelled "GENERAL", so the later lookup
            // can find it.
            if (InventoryLabelSettings.UseSingleBatchMode)
            {
                foreach (var productId in needs
                             .Where(l => l.ProductId > 0 && string.IsNullOrWhiteSpace(l.BatchNo))
                             .Select(l => l.ProductId)
                             .Distinct())
                {
                    TransactionEntryBatchHelper.EnsureSystemBatch(_databaseManager, productId);
                }

                needs = needs.Select(line => new StockAvailabilityLine(
                    line.ProductId,
                    string.IsNullOrWhiteSpace(line.BatchNo) ? "GENERAL" : line.BatchNo,
                    line.Qty,
                    line.FreeQty)).ToList();
            }

            // Outside single-batch mode, blank batches fail here; in single-batch mode none remain
            // after relabelling.
            foreach (var line in needs)
            {
                if (string.IsNullOrWhiteSpace(line.BatchNo))
                    return $"Batch number is required for product {line.ProductId}.";
            }

            // Sum quantities per (Product, Batch) - POS can post same lot on multiple lines.
            needs = needs.GroupBy(line => (line.ProductId, BatchNo: line.BatchNo.Trim()),
                        BatchKeyComparer.Instance)
                .Select(group => new StockAvailabilityLine(
                    group.Key.ProductId,
                    group.Key.BatchNo,
                    group.Sum(line => line.Qty),
                    group.Sum(line => line.FreeQty)))
                .ToList();

            // The two lists drive Contains filters, which can also fetch cross combinations such
            // as one product's batch number under another product; the exact-key dictionary lookup
            // ignores those extras.
            var productIds = needs.Select(l => l.ProductId).Distinct().ToList();
            var batchNos = needs.Select(l => l.BatchNo.Trim())
                .Where(b => !string.IsNullOrEmpty(b))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            using var yearContext = _databaseManager.GetActiveYearContext();
            var stockBatches = yearContext.StockBatches.AsNoTracking()
                .Where(sb => productIds.Contains(sb.ProductId) &&
                             batchNos.Contains(sb.BatchNo) &&
                             sb.StockType == "Primary")
                .ToList()
                .ToDictionary(
                    b => (b.ProductId, b.BatchNo),
                    b => b,
                    BatchKeyComparer.Instance);

            // Settings are read once and apply to every line.
            var allowNegativeQty = _settingsService.AllowNegativeBillingQty;
            var allowNegativeFree = _settingsService.AllowNegativeFreeBilling;

            foreach (var line in needs)
            {
                var batchNo = line.BatchNo.Trim();
                var requested = line.Qty + line.FreeQty;

                // A missing product and batch pair stops the check with the combined requested
                // quantity.
                if (!stockBatches.TryGetValue((line.ProductId, batchNo), out var sb))
                {
                    return $"Batch '{batchNo}' does not exist for this product. " +
                           $"Press F1 on Batch and pick a valid lot. Requested qty: {requested}.";
                }

                // A held batch fails outright, whatever quantities are available.
                if (sb.IsOnHold)
                {
                    var reason = string.IsNullOrWhiteSpace(sb.HoldReason) ? string.Empty : " Reason: " + sb.HoldReason;
                    return $"Batch {batchNo} for product {line.ProductId} is on hold.{reason}";
                }

                // Available = Closing − Hold.
                var availableQty = Math.Max(0m, sb.ClosingQty - sb.HoldQty);
                // Applies only when some quantity is held, and regardless of the negative-billing
                // settings. For example, closing 10 and hold 4 leave 6 available, so a request of
                // 7 fails.
                if (sb.HoldQty > 0 && availableQty < requested)
                {
                    return $"Insufficient available stock for product {line.ProductId}, batch {batchNo}. " +
                           $"Closing: {sb.ClosingQty:N3}, Hold: {sb.HoldQty:N3}, " +
                           $"Available: {availableQty:N3}, Requested: {requested:N3}.";
                }

                // Closing quantity is compared with paid plus free quantity combined.
                if (!allowNegativeQty && sb.ClosingQty < requested)
                {
                    return $"Insufficient stock for product {line.ProductId}, batch {batchNo}. " +
                           $"Requested: {requested}.";
                }
                // Free quantity is checked separately against the batch's closing free stock.
                if (!allowNegativeFree && line.FreeQty > 0 && sb.ClosingFreeQty < line.FreeQty)
                {
                    return $"Insufficient free stock for product {line.ProductId}, batch {batchNo}. " +
                           $"Requested free: {line.FreeQty}.";
                }
            }

            // Reached only when every merged line passed. Checking stops at the first failing
            // line.
            return null;
        }
    }
}
