/*
 * Works out trade schemes (so many units sold, so many given free) for sales lines and turns them
 * into free quantities, lump discounts and grid or print labels. A received scheme is read from
 * the last matching purchase or sales line and reduced to its lowest whole-number ratio by
 * NormalizeScheme. That ratio then drives one of two paths. TryAutoApplyFullFree sets free units
 * only when the billed qty is an exact multiple and batch free stock allows it. ApplyHalfScheme
 * and ApplyNetScheme turn the scheme into a Discount3 amount plus a despatched free figure.
 * Results come back as SchemeApplyResult values, and only ApplyFreeColumnDisplayInput writes to a
 * line directly, taking out any Half/Net discount before it stores a typed free qty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    /// <summary>Last received purchase scheme for an item/batch (PUR / PURR).</summary>
    public sealed class ReceivedSchemeInfo
    {
        /// <summary>
        /// Raw sale half as read, taken from the line's scheme qty or, when that is not positive,
        /// from its plain qty; it is kept unreduced next to the normalized pair.
        /// </summary>
        public decimal SchemeSaleQty { get; init; }
        public decimal SchemeFreeQty { get; init; }

        /// <summary>HO displays received scheme as 10+2, 5+1 — both halves reduced by their common divisor.</summary>
        public decimal NormalizedSaleQty { get; init; }

        /// <summary>
        /// Reduced free half. NormalizeScheme works in thousandths and returns whole-number ratios,
        /// so a 2.5+1 scheme is held here as 5+2.
        /// </summary>
        public decimal NormalizedFreeQty { get; init; }

        /// <summary>
        /// Callers such as TryAutoApplyFullFree and BuildLineContextReceivedSchemeText treat false
        /// the same as having no received scheme at all.
        /// </summary>
        public bool HasPurchaseScheme =>
            NormalizedSaleQty > 0m && NormalizedFreeQty > 0m;

        /// <summary>
        /// This is the text shown after "Rcvd:" in the line preview; formatting of the reduced pair
        /// is left to TransactionEntrySummaryHelper.
        /// </summary>
        public string NormalizedDisplay =>
            TransactionEntrySummaryHelper.FormatScheme(NormalizedSaleQty, NormalizedFreeQty);
    }

    /// <summary>Outcome of applying a scheme option on a sales line.</summary>
    public sealed class SchemeApplyResult
    {
        /// <summary>
        /// False from ApplyHalfScheme or ApplyNetScheme when the computed discount is zero;
        /// TryAutoApplyFullFree returns null instead of a failed result.
        /// </summary>
        public bool Success { get; init; }
        public string Message { get; init; } = string.Empty;
        public SchemeApplicationMode Mode { get; init; }
        /// <summary>
        /// Free units to put on the line. Only the F path sets it; H and N leave it at 0 because
        /// their benefit goes into the discount instead.
        /// </summary>
        public decimal FreeQty { get; init; }
        /// <summary>
        /// In H and N results this equals SchemeDiscountAmount. Keeping the scheme part separately
        /// lets ApplyFreeColumnDisplayInput strip it from Discount3 later.
        /// </summary>
        public decimal Discount3 { get; init; }
        public decimal SchemeDiscountAmount { get; init; }
        /// <summary>
        /// The given pair is the reduced ratio, e.g. 5 and 1 for a received 10+2, and it feeds
        /// FormatGivenSchemeDisplay.
        /// </summary>
        public decimal GivenSchemeSaleQty { get; init; }
        public decimal GivenSchemeFreeQty { get; init; }
        public bool IsSchemeClaim { get; init; }

        /// <summary>Despatched free units shown in Wk.Qty column.</summary>
        public decimal SchemeDespatchFreeQty { get; init; }

        /// <summary>Claim free qty (excess only).</summary>
        public decimal ClaimFreeQty { get; init; }
    }

    /// <summary>Applies F / H / N / M / CLM scheme modes to sales lines.</summary>
    public static class SalesSchemeApplicationService
    {
        /// <summary>
        /// HO context scheme: most recent purchase for Item + Batch (PUR/PURR).
        /// Prefers sale+free; falls back to qty+free on the purchase line.
        /// </summary>
        public static ReceivedSchemeInfo ResolveReceivedScheme(
            IDatabaseManager databaseManager,
            int productId,
            string? batchNo)
        {
            // The result can be null when no line matches or the line has no positive sale and
            // free pair, so callers test for it.
            var line = SalesLineSchemeHelper.GetLastPurchaseSchemeLine(databaseManager, productId, batchNo);
            return FromPurchaseLine(line);
        }

        /// <summary>Received scheme for sales grid lines — same item + batch + bill party only.</summary>
        public static ReceivedSchemeInfo? ResolveReceivedSalesScheme(
            IDatabaseManager databaseManager,
            int productId,
            string? batchNo,
            int? partyId = null) =>
            FromPurchaseLine(SalesLineSchemeHelper.GetLastSalesSchemeLine(databaseManager, productId, batchNo, partyId));

        /// <summary>
        /// Each half falls back on its own: a line with SchemeQty 0, Qty 12 and SchemeFreeQty 2
        /// yields 12+2, which reduces to 6+1.
        /// </summary>
        private static ReceivedSchemeInfo? FromPurchaseLine(SalesLineSchemeHelper.PurchaseSchemeLine? line)
        {
            if (line == null) return null;

            var sale = line.SchemeQty > 0m ? line.SchemeQty : line.Qty;
            var free = line.SchemeFreeQty > 0m ? line.SchemeFreeQty : line.FreeQty;
            // A pair with a missing half is not a scheme, so null is returned rather than a
            // zero-filled info.
            if (sale <= 0m || free <= 0m) return null;

            var (normSale, normFree) = NormalizeScheme(sale, free);
            return new ReceivedSchemeInfo
            {
                SchemeSaleQty = sale,
                SchemeFreeQty = free,
                NormalizedSaleQty = normSale,
                NormalizedFreeQty = normFree
            };
        }

        /// <summary>Batch closing free stock from stock_batches (actual free balance, not scheme).</summary>
        public static decimal GetBatchClosingFreeQty(IDatabaseManager databaseManager, int productId, string? batchNo)
        {
            // Without a product or batch there is no row to match. The 0 returned here is treated
            // by TryAutoApplyFullFree as no stock limit.
            if (productId <= 0 || string.IsNullOrWhiteSpace(batchNo))
                return 0m;

            // The context is disposed when the method ends, and AsNoTracking keeps this read-only
            // lookup out of change tracking.
            using var db = databaseManager.GetActiveYearContext();
            // Trimmed so that padded batch input still matches the stored batch number.
            var trimmed = batchNo.Trim();
            // Only the Primary stock row counts; when no row matches, the coalesce yields 0.
            return db.StockBatches.AsNoTracking()
                .Where(b => b.ProductId == productId
                    && b.BatchNo == trimmed
                    && b.StockType == "Primary")
                .Select(b => (decimal?)b.ClosingFreeQty)
                .FirstOrDefault() ?? 0m;
        }

        /// <summary>Normalize e.g. 10+2 → 5+1; zero free → (sale, 0) for no-scheme orders.</summary>
        public static (decimal Sale, decimal Free) NormalizeScheme(decimal schemeSale, decimal schemeFree)
        {
            // The order of checks matters. Both halves non-positive is handled first, then a
            // single missing half passes through unreduced, so a no-scheme order of 12 with free 0
            // stays 12+0.
            if (schemeSale <= 0m && schemeFree <= 0m)
                return (0m, 0m);
            if (schemeFree <= 0m)
                return (schemeSale > 0m ? schemeSale : 0m, 0m);
            if (schemeSale <= 0m)
                return (0m, schemeFree);

            // Scaling to thousandths with away-from-zero rounding lets fractional schemes reduce
            // with an integer GCD: 2.5 and 1 become 2500 and 1000, GCD 500, giving 5+2.
            var saleMills = (long)Math.Round(schemeSale * 1000m, MidpointRounding.AwayFromZero);
            var freeMills = (long)Math.Round(schemeFree * 1000m, MidpointRounding.AwayFromZero);
            // Values under half a thousandth round to 0 mills, so the pair is returned as given
            // rather than collapsing one half to zero.
            if (saleMills <= 0 || freeMills <= 0)
                return (schemeSale, schemeFree);

            // The result is in whole ratio units, not thousandths: 10000 and 2000 share GCD 2000,
            // which gives 5+1.
            var g = Gcd(saleMills, freeMills);
            return (saleMills / g, freeMills / g);
        }

        /// <summary>Bill qty must be exact multiple of normalized sale qty.</summary>
        public static bool CanAutoApplyFullFree(decimal billQty, decimal schemeSaleQty)
        {
            // A non-positive qty or scheme sale never qualifies, which also keeps the modulo below
            // from dividing by zero.
            if (billQty <= 0m || schemeSaleQty <= 0m)
                return false;
            // This is a decimal remainder test: 10 % 5 is 0, so 10 at 5+1 qualifies, while 12 % 5
            // is 2 and does not.
            return billQty % schemeSaleQty == 0m;
        }

        /// <summary>Full free = (billQty / schemeSale) * schemeFree.</summary>
        public static decimal CalculateFullFreeQty(decimal billQty, decimal schemeSaleQty, decimal schemeFreeQty)
        {
            if (!CanAutoApplyFullFree(billQty, schemeSaleQty))
                return 0m;
            // Truncating to long is exact because the guard above ensures an exact multiple; 10 at
            // 5+1 gives 2 sets and 2 free.
            var completeSets = (long)(billQty / schemeSaleQty);
            return completeSets * schemeFreeQty;
        }

        /// <summary>Entitled free = Qty * schemeFree / schemeSale.</summary>
        public static decimal CalculateEntitledFreeQty(
            decimal billQty,
            decimal schemeSaleQty,
            decimal schemeFreeQty)
        {
            // Any non-positive input means no entitlement, rather than a negative or
            // divide-by-zero result.
            if (billQty <= 0m || schemeSaleQty <= 0m || schemeFreeQty <= 0m)
                return 0m;
            // The result is proportional and may be fractional: 12 at 5+1 gives 12 × 1 / 5 = 2.4,
            // unlike CalculateFullFreeQty, which needs whole sets.
            return billQty * schemeFreeQty / schemeSaleQty;
        }

        /// <summary>
        /// Claim only when typed Free &gt; entitled for billed qty.
        /// Without a received scheme, any free qty is a manual claim.
        /// </summary>
        public static decimal CalculateClaimFreeQty(
            decimal givenFree,
            decimal billQty,
            decimal schemeSaleQty,
            decimal schemeFreeQty,
            bool hasPurchaseScheme)
        {
            if (givenFree <= 0m)
                return 0m;

            // With no received scheme there is nothing to be entitled to, so the whole typed free
            // qty counts as the claim.
            if (!hasPurchaseScheme)
                return givenFree;

            var entitled = CalculateEntitledFreeQty(billQty, schemeSaleQty, schemeFreeQty);
            // Example: 3 free typed on 12 billed at 5+1 gives an entitlement of 2.4 and a claim of
            // 0.6. Typing 2.4 or less yields 0, never a negative claim.
            return Math.Max(0m, givenFree - entitled);
        }

        /// <summary>Despatched free qty for Wk.Qty column.</summary>
        public static decimal CalculateSchemeDespatchFreeQty(
            SchemeApplicationMode mode,
            decimal billQty,
            decimal schemeSaleQty,
            decimal schemeFreeQty)
        {
            // This guard keeps the N denominator and the entitled calculation away from zero or
            // negative values.
            if (billQty <= 0m || schemeSaleQty <= 0m || schemeFreeQty <= 0m)
                return 0m;

            // H despatches half the entitled free (10 at 5+1 gives 2 / 2 = 1). N spreads the free
            // share over the combined sale+free pack (12 at 5+1 gives 12 × 1 / 6 = 2). Every other
            // mode despatches nothing here.
            return mode switch
            {
                SchemeApplicationMode.HalfAmount =>
                    CalculateEntitledFreeQty(billQty, schemeSaleQty, schemeFreeQty) / 2m,
                SchemeApplicationMode.NetAmount =>
                    billQty * schemeFreeQty / (schemeSaleQty + schemeFreeQty),
                _ => 0m
            };
        }

        /// <summary>H mode: Rate * Qty * Fsch/Tsch.</summary>
        public static decimal CalculateHalfSchemeAmount(
            decimal billQty,
            decimal rate,
            decimal schemeSaleQty,
            decimal schemeFreeQty)
        {
            if (billQty <= 0m || rate <= 0m || schemeSaleQty <= 0m || schemeFreeQty <= 0m)
                return 0m;

            // The scheme qty equals the entitled free qty. For example, bill 10, rate 50 and
            // scheme 5+1 give 2 units and a discount of 100.00.
            var schQty = billQty * schemeFreeQty / schemeSaleQty;
            // Math.Round(decimal, int) uses banker's rounding by default, so a midpoint such as
            // 2.125 becomes 2.12.
            return Math.Round(rate * schQty, 2);
        }

        /// <summary>N mode: Rate * Fsch/(Tsch+Fsch) * Qty.</summary>
        public static decimal CalculateNetSchemeAmount(
            decimal billQty,
            decimal rate,
            decimal schemeSaleQty,
            decimal schemeFreeQty)
        {
            if (billQty <= 0m || rate <= 0m || schemeSaleQty <= 0m || schemeFreeQty <= 0m)
                return 0m;

            var denom = schemeSaleQty + schemeFreeQty;
            // The amount is the free share of the pack times rate times qty. Rate 60 at 5+1 on 12
            // gives 60 × 1 / 6 × 12 = 120.00, rounded the same way as the H amount.
            return Math.Round(rate * schemeFreeQty / denom * billQty, 2);
        }

        /// <summary>Auto full scheme (F) — sets free qty only; no discount change.</summary>
        public static SchemeApplyResult? TryAutoApplyFullFree(
            IDatabaseManager databaseManager,
            int productId,
            string? batchNo,
            decimal billQty,
            decimal rate)
        {
            // This path reads the purchase-side scheme with no party filter. A missing, incomplete
            // or non-multiple case returns null so the caller leaves the line as it is.
            var received = ResolveReceivedScheme(databaseManager, productId, batchNo);
            if (received == null || !received.HasPurchaseScheme)
                return null;

            if (!CanAutoApplyFullFree(billQty, received.NormalizedSaleQty))
                return null;

            // The reduced pair is used, so a received 10+2 scheme lets a bill of 5 get 1 free
            // rather than needing 10.
            var free = CalculateFullFreeQty(billQty, received.NormalizedSaleQty, received.NormalizedFreeQty);
            if (free <= 0m)
                return null;

            var batchFreeBal = GetBatchClosingFreeQty(databaseManager, productId, batchNo);
            // Zero or unknown free stock does not block. Only a positive balance smaller than the
            // computed free qty rejects the auto apply, e.g. a balance of 1 against 2 free.
            if (batchFreeBal > 0m && free > batchFreeBal)
                return null;

            // F mode sets no discount, and the despatch and claim quantities keep their default of
            // 0.
            return new SchemeApplyResult
            {
                Success = true,
                Mode = SchemeApplicationMode.AutoFull,
                FreeQty = free,
                Discount3 = 0m,
                SchemeDiscountAmount = 0m,
                GivenSchemeSaleQty = received.NormalizedSaleQty,
                GivenSchemeFreeQty = received.NormalizedFreeQty,
                IsSchemeClaim = false
            };
        }

        /// <summary>H — half scheme discount on lump (Tlmp). <paramref name="isSchemeClaim"/> = received scheme (CLM on display).</summary>
        public static SchemeApplyResult ApplyHalfScheme(
            decimal billQty,
            decimal rate,
            decimal schemeSaleQty,
            decimal schemeFreeQty,
            bool isSchemeClaim)
        {
            // The amount comes from the pair as passed, while the given pair and the despatch qty
            // use the reduced ratio shown on the grid.
            var discount = CalculateHalfSchemeAmount(billQty, rate, schemeSaleQty, schemeFreeQty);
            var (sale, free) = NormalizeScheme(schemeSaleQty, schemeFreeQty);
            var despatch = CalculateSchemeDespatchFreeQty(SchemeApplicationMode.HalfAmount, billQty, sale, free);
            // FreeQty stays 0 because the benefit goes into Discount3. Success and Message let the
            // caller report a zero amount, as happens when qty, rate or either scheme half is not
            // positive.
            return new SchemeApplyResult
            {
                Success = discount > 0m,
                Message = discount > 0m ? string.Empty : "Cannot calculate half scheme for this qty.",
                Mode = SchemeApplicationMode.HalfAmount,
                FreeQty = 0m,
                Discount3 = discount,
                SchemeDiscountAmount = discount,
                GivenSchemeSaleQty = sale,
                GivenSchemeFreeQty = free,
                IsSchemeClaim = isSchemeClaim,
                SchemeDespatchFreeQty = despatch,
                ClaimFreeQty = 0m
            };
        }

        /// <summary>N — net scheme discount on lump (Tlmp). <paramref name="isSchemeClaim"/> = received scheme (CLM on display).</summary>
        public static SchemeApplyResult ApplyNetScheme(
            decimal billQty,
            decimal rate,
            decimal schemeSaleQty,
            decimal schemeFreeQty,
            bool isSchemeClaim)
        {
            // Same shape as ApplyHalfScheme; only the amount formula and the despatch rule for N
            // differ.
            var discount = CalculateNetSchemeAmount(billQty, rate, schemeSaleQty, schemeFreeQty);
            var (sale, free) = NormalizeScheme(schemeSaleQty, schemeFreeQty);
            var despatch = CalculateSchemeDespatchFreeQty(SchemeApplicationMode.NetAmount, billQty, sale, free);
            return new SchemeApplyResult
            {
                Success = discount > 0m,
                Message = discount > 0m ? string.Empty : "Cannot calculate net scheme for this qty.",
                Mode = SchemeApplicationMode.NetAmount,
                FreeQty = 0m,
                Discount3 = discount,
                SchemeDiscountAmount = discount,
                GivenSchemeSaleQty = sale,
                GivenSchemeFreeQty = free,
                IsSchemeClaim = isSchemeClaim,
                SchemeDespatchFreeQty = despatch,
                ClaimFreeQty = 0m
            };
        }

        /// <summary>Wk.Qty label: "10+2 F", "5+1 H", "10+1 N", "10+2 CLM".</summary>
        public static string FormatGivenSchemeDisplay(
            SchemeApplicationMode mode,
            decimal givenSaleQty,
            decimal givenFreeQty,
            bool isSchemeClaim)
        {
            // A line with no scheme gets no label at all, even if its quantities are set.
            if (mode == SchemeApplicationMode.None)
                return string.Empty;

            var schemeText = TransactionEntrySummaryHelper.FormatScheme(givenSaleQty, givenFreeQty);
            if (string.IsNullOrWhiteSpace(schemeText))
                return string.Empty;

            // Any mode not listed falls through to no tag, leaving only the bare pair.
            var tag = mode switch
            {
                SchemeApplicationMode.AutoFull => " F",
                SchemeApplicationMode.HalfAmount => " H",
                SchemeApplicationMode.NetAmount => " N",
                SchemeApplicationMode.ManualFree => " M",
                SchemeApplicationMode.Claim => " CLM",
                _ => string.Empty
            };

            // A received scheme appends CLM to the mode tag, e.g. "5+1 H CLM". Claim mode already
            // carries the tag, so this check prevents "CLM CLM".
            if (isSchemeClaim && mode != SchemeApplicationMode.Claim)
                tag += " CLM";

            return schemeText + tag;
        }

        /// <summary>Wk.Qty column — shows "Half"/"Net" when line uses amount-based scheme; otherwise despatched free qty.</summary>
        public static string FormatFreeColumnDisplay(SchemeApplicationMode mode, decimal freeQty) =>
            mode switch
            {
                SchemeApplicationMode.HalfAmount => "Half",
                SchemeApplicationMode.NetAmount => "Net",
                _ => freeQty == 0m ? string.Empty : QtyDecimalPolicy.Format(freeQty)
            };

        /// <summary>Bill print FreeQty column — Half/Net labels only for scheme lines.</summary>
        public static string FormatFreeColumnForPrint(SchemeApplicationMode mode, decimal freeQty) =>
            mode switch
            {
                SchemeApplicationMode.HalfAmount => "Half",
                SchemeApplicationMode.NetAmount => "Net",
                _ => freeQty == 0m ? string.Empty : QtyDecimalPolicy.Format(freeQty)
            };

        /// <summary>Apply manual Free Qty entry; never overwrites Half/Net display with qty text.</summary>
        public static void ApplyFreeColumnDisplayInput(ISalesSchemeLineTarget line, string? value)
        {
            // Null is treated like blank input.
            var text = (value ?? string.Empty).Trim();
            // The grid shows Half or Net in this column for amount-based lines, so committing that
            // text (or H or N) back must not be read as a qty or clear the scheme.
            if (IsHalfNetFreeLabel(text))
                return;

            if (string.IsNullOrEmpty(text))
            {
                // Clearing the cell on a scheme line removes the whole scheme application through
                // SalesSchemeGridHelper, not just the free qty.
                if (line.SchemeApplicationMode is SchemeApplicationMode.AutoFull
                    or SchemeApplicationMode.HalfAmount
                    or SchemeApplicationMode.NetAmount
                    or SchemeApplicationMode.ManualFree
                    or SchemeApplicationMode.Claim)
                {
                    SalesSchemeGridHelper.ClearSchemeApplication(line);
                    return;
                }

                // A plain line just drops its free qty, and the notify call makes dependent
                // displays refresh.
                line.FreeQty = 0m;
                line.NotifySchemePropertiesChanged();
                return;
            }

            // The current culture is tried first without group separators, then the invariant
            // culture with them. Text that neither accepts is ignored and the line stays
            // unchanged.
            if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.CurrentCulture, out var qty)
                && !decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out qty))
            {
                return;
            }

            // A typed qty on an H or N line replaces the amount scheme: its discount is taken out
            // of Discount3 and the line drops back to mode None. F, M and CLM lines keep their
            // mode and only change FreeQty.
            if (line.SchemeApplicationMode is SchemeApplicationMode.HalfAmount
                or SchemeApplicationMode.NetAmount)
            {
                // Only the scheme part is removed, so Discount3 150 with a scheme amount of 100
                // leaves 50. If Discount3 has fallen below the scheme amount, it is zeroed.
                if (line.SchemeDiscountAmount > 0m && line.Discount3 >= line.SchemeDiscountAmount)
                    line.Discount3 = Math.Max(0m, line.Discount3 - line.SchemeDiscountAmount);
                else if (line.SchemeDiscountAmount > 0m)
                    line.Discount3 = 0m;

                line.SchemeDiscountAmount = 0m;
                line.SchemeDespatchFreeQty = 0m;
                line.SchemeApplicationMode = SchemeApplicationMode.None;
                line.IsSchemeClaim = false;
            }

            line.FreeQty = qty;
            line.NotifySchemePropertiesChanged();
        }

        /// <summary>
        /// The match is exact and case-insensitive, so "half" matches but "Half 2" does not.
        /// </summary>
        private static bool IsHalfNetFreeLabel(string text) =>
            text.Equals("Half", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("H", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("Net", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("N", StringComparison.OrdinalIgnoreCase);

        /// <summary>Line preview text: received scheme and batch free stock.</summary>
        public static string BuildLineContextSchemeText(
            ReceivedSchemeInfo? received,
            decimal batchClosingFreeQty)
        {
            // Example output: "Rcvd: 5+1  |  Free stk: 12"; a missing scheme shows a dash after
            // "Rcvd:".
            var parts = new List<string>
            {
                $"Rcvd: {BuildLineContextReceivedSchemeText(received)}",
                $"Free stk: {FormatFreeStockQty(batchClosingFreeQty)}"
            };
            return string.Join("  |  ", parts);
        }

        /// <summary>
        /// A null or incomplete scheme shows a dash; otherwise the reduced pair, such as 5+1, is
        /// shown.
        /// </summary>
        public static string BuildLineContextReceivedSchemeText(ReceivedSchemeInfo? received)
        {
            if (received == null || !received.HasPurchaseScheme)
                return "—";
            return received.NormalizedDisplay;
        }

        public static string FormatFreeStockQty(decimal batchClosingFreeQty)
        {
            // Zero or negative stock both show 0, while FormatLastFreeQty shows a dash for the
            // same values.
            if (batchClosingFreeQty <= 0m)
                return "0";
            return batchClosingFreeQty.ToString("g0");
        }

        public static string FormatLastFreeQty(decimal lastFreeQty)
        {
            if (lastFreeQty <= 0m)
                return "—";
            return lastFreeQty.ToString("g0");
        }

        /// <summary>
        /// Effective discount column value for print and ledger aggregation.
        /// Returns Discount3 as stored on the line.
        /// </summary>
        public static decimal ResolveEffectiveLumpDiscount(
            decimal discount3,
            SchemeApplicationMode mode,
            decimal schemeDiscountAmount) =>
            discount3;

        /// <summary>Parse "10+2", "10 + 2" → sale 10, free 2. Returns false if not a scheme pair.</summary>
        public static bool TryParseSchemeInput(string? input, out decimal saleQty, out decimal freeQty)
        {
            saleQty = 0m;
            freeQty = 0m;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            // Spaces are stripped so that "10 + 2" becomes "10+2" before splitting.
            var normalized = input.Trim().Replace(" ", string.Empty);
            // A leading + (index 0) or no + at all means there is no sale half, so the input is
            // rejected; only the first + splits the text.
            var plusIndex = normalized.IndexOf('+');
            if (plusIndex <= 0)
                return false;

            var saleText = normalized[..plusIndex];
            var freeText = normalized[(plusIndex + 1)..];
            // Both halves are parsed with the current culture. Inputs such as "10+" or "10+2+1"
            // fail here because one half is empty or not a number.
            if (!decimal.TryParse(saleText, out saleQty) || !decimal.TryParse(freeText, out freeQty))
                return false;

            // Free may be 0 (as in "10+0"), but sale must be positive. On false, the out values
            // may still hold what was parsed, e.g. 0 and 2 for "0+2".
            return saleQty > 0m && freeQty >= 0m;
        }

        /// <summary>
        /// Euclid's algorithm on thousandths. NormalizeScheme only calls it with both arguments
        /// positive, so the result is at least 1.
        /// </summary>
        private static long Gcd(long a, long b)
        {
            while (b != 0)
            {
                var t = b;
                b = a % b;
                a = t;
            }

            return Math.Abs(a);
        }
    }
}
