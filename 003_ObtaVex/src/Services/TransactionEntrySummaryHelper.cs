/*
 * Turns entry-line values into EntryLineSummarySnapshot objects for the footnote under purchase
 * and sales entry screens, either for one line or totalled over a bill. Discount amounts come from
 * TransactionDiscountService and purchase margins from precomputed PurchaseMarginPreview values.
 * Every GST figure passes through SplitGst, so intra-state tax is halved into CGST and SGST while
 * inter-state tax stays whole as IGST. A second group of helpers resolves rate details (MRP, PTR,
 * PTS, EPR, NPR, scheme) from the product master and stock batch, which ApplyRateFields then
 * copies onto a snapshot. The remaining helpers format the company, division, scheme and
 * closing-quantity text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>Builds line/bill margin and GST footnote snapshots for Purchase and Sales entry screens.</summary>
public static class TransactionEntrySummaryHelper
{
    /// <summary>
    /// Zero or negative GST yields all zeros. For intra-state tax, CGST is the half rounded to two
    /// places and SGST takes the remainder, so the two always add back to the input. For example,
    /// 10.01 halves to 5.005, which the default banker's rounding makes 5.00, leaving SGST at 5.01.
    /// </summary>
    public static (decimal Cgst, decimal Sgst, decimal Igst) SplitGst(decimal gstAmount, bool isInterState)
    {
        if (gstAmount <= 0)
            return (0m, 0m, 0m);

        if (isInterState)
            return (0m, 0m, gstAmount);

        var half = Math.Round(gstAmount / 2m, 2);
        var cgst = half;
        var sgst = gstAmount - half;
        return (cgst, sgst, 0m);
    }

    /// <summary>
    /// Builds the snapshot for one sales line. Per-tier discount amounts come from
    /// SplitDiscountAmounts on the line's qty, rate and lump sum, and GST is split by SplitGst. The
    /// margin percent is stored as passed in, not computed here.
    /// </summary>
    public static EntryLineSummarySnapshot ForSalesLine(
        decimal qty,
        decimal rate,
        decimal lumpSumDiscount,
        decimal disc1,
        decimal disc2,
        decimal disc4,
        decimal discAmt,
        decimal gstAmount,
        decimal marginPercent,
        string company,
        decimal mrp,
        bool isInterState)
    {
        var (disc1Amt, disc2Amt, disc4Amt) =
            TransactionDiscountService.SplitDiscountAmounts(qty, rate, lumpSumDiscount, disc1, disc2, disc4);
        var (cgst, sgst, igst) = SplitGst(gstAmount, isInterState);

        // DiscAmt is the lump-sum discount clamped at zero, so a negative entry shows as 0.
        return new EntryLineSummarySnapshot
        {
            IsLineScope = true,
            Company = company,
            Mrp = mrp,
            Disc1 = disc1,
            Disc2 = disc2,
            Disc4 = disc4,
            Disc1Amt = disc1Amt,
            Disc2Amt = disc2Amt,
            Disc4Amt = disc4Amt,
            DiscAmt = Math.Max(0, lumpSumDiscount),
            Cgst = cgst,
            Sgst = sgst,
            Igst = igst,
            MarginPercent = marginPercent
        };
    }

    /// <summary>
    /// Totals a sales bill. Tier discount amounts are summed from unrounded line values and rounded
    /// once at the end, so the result can differ from adding separately rounded line figures.
    /// </summary>
    public static EntryLineSummarySnapshot ForSalesBill(
        IEnumerable<(decimal Qty, decimal Rate, decimal GstAmount, decimal Disc1, decimal Disc2, decimal Disc4, decimal LumpSumDiscount, decimal Epr, decimal Npr)> lines,
        decimal freightGst,
        bool isInterState)
    {
        var list = lines.ToList();
        decimal disc1Sum = 0, disc2Sum = 0, disc4Sum = 0;
        foreach (var l in list)
        {
            var (d1, d2, d4) = TransactionDiscountService.SplitDiscountAmounts(
                l.Qty, l.Rate, l.LumpSumDiscount, l.Disc1, l.Disc2, l.Disc4);
            disc1Sum += d1;
            disc2Sum += d2;
            disc4Sum += d4;
        }

        // Lump-sum discounts are summed as entered, without the zero clamp used for a single line.
        var discAmt = list.Sum(l => l.LumpSumDiscount);
        // Freight GST is added to the per-line Npr sum before the split, so freight tax lands in
        // the bill's CGST/SGST or IGST.
        var totalGst = list.Sum(l => l.Npr) + freightGst;
        var (cgst, sgst, igst) = SplitGst(totalGst, isInterState);

        decimal totalPurchase = 0, totalSelling = 0;
        foreach (var l in list)
        {
            var epr = TransactionDiscountService.CalculateEpr(l.Qty, l.Rate, l.LumpSumDiscount, l.Disc1, l.Disc2, l.Disc4);
            // A line without a positive GstAmount uses its EPR as the selling figure, which adds
            // equal amounts to both totals and so nothing to the margin difference.
            var npr = l.GstAmount > 0 ? l.GstAmount : epr;
            totalPurchase += l.Qty * epr;
            totalSelling += l.Qty * npr;
        }

        // Margin is (purchase − selling) / purchase × 100, rounded to two places. It is 0 unless
        // both totals are positive. For example, a purchase total of 100 and a selling total of 80
        // give 20.00.
        var marginPercent = totalPurchase > 0 && totalSelling > 0
            ? Math.Round((totalPurchase - totalSelling) / totalPurchase * 100m, 2)
            : 0m;

        return new EntryLineSummarySnapshot
        {
            IsLineScope = false,
            Disc1Amt = Math.Round(disc1Sum, 2),
            Disc2Amt = Math.Round(disc2Sum, 2),
            Disc4Amt = Math.Round(disc4Sum, 2),
            DiscAmt = Math.Round(discAmt, 2),
            Cgst = cgst,
            Sgst = sgst,
            Igst = igst,
            MarginPercent = marginPercent
        };
    }

    /// <summary>
    /// Purchase line snapshot. Margin figures are copied from the supplied preview rather than
    /// computed, with MarginPercent mirroring the wholesaler percent. The footer text is formatted
    /// from the preview together with the loaded settings. Unlike the sales line, DiscAmt is the
    /// discAmt argument as passed.
    /// </summary>
    public static EntryLineSummarySnapshot ForPurchaseLine(
        decimal qty,
        decimal rate,
        decimal lumpSumDiscount,
        decimal disc1,
        decimal disc2,
        decimal disc4,
        decimal discAmt,
        decimal gstAmount,
        PurchaseMarginPreview marginPreview,
        string company,
        decimal mrp,
        bool isInterState)
    {
        var settings = PurchaseMarginPreviewSettingsService.Get();

        var (disc1Amt, disc2Amt, disc4Amt) =
            TransactionDiscountService.SplitDiscountAmounts(qty, rate, lumpSumDiscount, disc1, disc2, disc4);
        var (cgst, sgst, igst) = SplitGst(gstAmount, isInterState);
        var summaryText = PurchaseMarginPreviewService.FormatFooterSummary(marginPreview, settings);

        return new EntryLineSummarySnapshot
        {
            IsLineScope = true,
            Company = company,
            Mrp = mrp,
            Disc1 = disc1,
            Disc2 = disc2,
            Disc4 = disc4,
            Disc1Amt = disc1Amt,
            Disc2Amt = disc2Amt,
            Disc4Amt = disc4Amt,
            DiscAmt = discAmt,
            Cgst = cgst,
            Sgst = sgst,
            Igst = igst,
            MarginPercent = marginPreview.Wholesaler.MarginPercent,
            WholesalerMarginPercent = marginPreview.Wholesaler.MarginPercent,
            WholesalerMarginAmount = marginPreview.Wholesaler.MarginAmount,
            RetailerMarginPercent = marginPreview.RetailerPrimary.MarginPercent,
            RetailerMarginAmount = marginPreview.RetailerPrimary.MarginAmount,
            MarginSummaryText = summaryText
        };
    }

    /// <summary>
    /// Bill-level purchase footer built from per-line margin previews. The wholesaler percent is
    /// total wholesaler margin over total qty × net rate, so qty 10 at a net rate of 8 with a
    /// margin of 20 gives 25.00%. An empty bill or zero purchase total gives 0%.
    /// </summary>
    public static EntryLineSummarySnapshot ForPurchaseBill(
        IEnumerable<(PurchaseMarginPreview Margin, decimal Qty, decimal NetRate, decimal LumpSumDiscount, decimal GstLineAmount)> lines,
        decimal freightGst,
        bool isInterState)
    {
        var list = lines.ToList();
        var totalGst = list.Sum(l => l.GstLineAmount) + freightGst;
        var (cgst, sgst, igst) = SplitGst(totalGst, isInterState);

        var totalPurchase = list.Sum(l => l.Qty * l.NetRate);
        var totalMarginAmt = list.Sum(l => l.Margin.Wholesaler.MarginAmount);
        var footerPercent = totalPurchase > 0
            ? Math.Round(totalMarginAmt / totalPurchase * 100m, 2)
            : 0m;

        // Retailer figures use the primary scheme's SellUnit times quantity as the base, so this
        // percent is measured against selling value rather than cost. A zero selling total gives
        // 0% instead of a division error.
        var totalRtlSelling = list.Sum(l => l.Qty * l.Margin.RetailerPrimary.SellUnit);
        var totalRtlMargin = list.Sum(l => l.Margin.RetailerPrimary.MarginAmount);
        var retailerFooterPercent = totalRtlSelling > 0
            ? Math.Round(totalRtlMargin / totalRtlSelling * 100m, 2)
            : 0m;

        var settings = PurchaseMarginPreviewSettingsService.Get();
        var summaryText = $"WSL Bill: {footerPercent:N2}% / ₹ {totalMarginAmt:N2}" +
                          $"  |  RTL Bill: {retailerFooterPercent:N2}% / ₹ {totalRtlMargin:N2}";
        // The composite retailer segment is appended only when the setting asks for both schemes
        // and the summed composite margin is positive. Lines without a composite scheme count as
        // zero in both composite totals.
        if (settings.ShowBothRetailerSchemes)
        {
            var totalCompositeSelling = list.Sum(l =>
                l.Qty * (l.Margin.RetailerComposite?.SellUnit ?? 0m));
            var totalCompositeMargin = list.Sum(l =>
                l.Margin.RetailerComposite?.MarginAmount ?? 0m);
            if (totalCompositeMargin > 0)
            {
                var compositeFooterPercent = totalCompositeSelling > 0
                    ? Math.Round(totalCompositeMargin / totalCompositeSelling * 100m, 2)
                    : 0m;
                summaryText += $"  |  RTL Cmp Bill: {compositeFooterPercent:N2}% / ₹ {totalCompositeMargin:N2}";
            }
        }

        // At bill scope only the lump-sum total, margins, footer text and GST split are filled;
        // tier discount amounts, company and rates are left unset here.
        return new EntryLineSummarySnapshot
        {
            IsLineScope = false,
            DiscAmt = list.Sum(l => l.LumpSumDiscount),
            MarginPercent = footerPercent,
            WholesalerMarginPercent = footerPercent,
            WholesalerMarginAmount = totalMarginAmt,
            RetailerMarginPercent = retailerFooterPercent,
            RetailerMarginAmount = totalRtlMargin,
            MarginSummaryText = summaryText,
            Cgst = cgst,
            Sgst = sgst,
            Igst = igst
        };
    }

    /// <summary>
    /// Overload for raw line values. Each line's margin preview is built through
    /// PurchaseLineMarginAccessor from its rates, GST, taxable amount, free quantity and scheme,
    /// and the sequence is then handed to the preview-based overload.
    /// </summary>
    public static EntryLineSummarySnapshot ForPurchaseBill(
        IEnumerable<(decimal Qty, decimal Rate, decimal LumpSumDiscount, decimal Disc1, decimal Disc2, decimal Disc4, decimal MRP, decimal Epr, decimal Npr, decimal GstAmount, decimal TaxableAmt, decimal FreeQty, decimal Scheme)> lines,
        decimal freightGst,
        bool isInterState)
    {
        // Select is lazy; the previews are computed when the other overload materialises the
        // sequence with ToList.
        var converted = lines.Select(l =>
        {
            var margin = PurchaseLineMarginAccessor.GetPreview(
                PurchaseLineMarginAccessor.BuildInput(
                    l.Qty, l.Rate, l.MRP,
                    l.Epr, l.Npr, l.GstAmount,
                    l.TaxableAmt, l.FreeQty, l.Scheme, l.Disc1));
            return (margin, l.Qty, l.Disc1, l.Disc2, l.Disc4);
        });

        return ForPurchaseBill(converted, freightGst, isInterState);
    }

    /// <summary>Loads rate details for a stock batch, falling back to product master for missing fields.</summary>
    public static LineRateDetails ResolveLineRateDetails(
        IDatabaseManager databaseManager,
        int productId,
        string batchNo,
        decimal fallbackEpr,
        decimal fallbackNpr,
        decimal schemeQty,
        decimal schemeFreeQty)
    {
        // Fallback EPR/NPR and the scheme text are set first, so a missing product id or failed
        // lookup still returns them.
        var details = new LineRateDetails
        {
            Epr = fallbackEpr,
            Npr = fallbackNpr,
            Scheme = FormatScheme(schemeQty, schemeFreeQty)
        };

        // A non-positive product id skips both database lookups.
        if (productId <= 0)
            return details;

        using var master = databaseManager.GetMasterContext();
        var product = master.Products.AsNoTracking().FirstOrDefault(p => p.Id == productId);
        if (product != null)
        {
            // Product master values fill MRP, PTR and PTS first. The batch below overrides these,
            // plus EPR and NPR, but only with its own positive values.
            ApplyProductRates(details, product.Mrp, product.SaleRate1, product.PurchaseRate);
            details.ItemClosingQty = product.ClosingQty;
        }

        // The batch lookup needs a non-blank batch number and matches it exactly together with the
        // product id in the active year's database. HasBatch is set only when a match is found.
        if (!string.IsNullOrWhiteSpace(batchNo))
        {
            using var yearDb = databaseManager.GetActiveYearContext();
            var batch = yearDb.StockBatches.AsNoTracking()
                .FirstOrDefault(b => b.ProductId == productId && b.BatchNo == batchNo);
            if (batch != null)
            {
                details.HasBatch = true;
                details.BatchClosingQty = batch.ClosingQty;
                if (batch.MRP > 0) details.Mrp = batch.MRP;
                if (batch.SaleRate > 0) details.Ptr = batch.SaleRate;
                if (batch.PurchaseRate > 0) details.Pts = batch.PurchaseRate;
                if (batch.EPR > 0) details.Epr = batch.EPR;
                if (batch.NPR > 0) details.Npr = batch.NPR;
            }
        }

        // This second pass fills any rate that is still not positive from the product master;
        // fields already positive are left alone.
        if (product != null)
            ApplyProductRates(details, product.Mrp, product.SaleRate1, product.PurchaseRate);

        return details;
    }

    /// <summary>
    /// Fills a field only when it is not yet positive, and only with a positive value, so an
    /// existing rate is never overwritten.
    /// </summary>
    private static void ApplyProductRates(LineRateDetails details, decimal mrp, decimal saleRate1, decimal purchaseRate)
    {
        if (details.Mrp <= 0 && mrp > 0) details.Mrp = mrp;
        if (details.Ptr <= 0 && saleRate1 > 0) details.Ptr = saleRate1;
        if (details.Pts <= 0 && purchaseRate > 0) details.Pts = purchaseRate;
    }

    /// <summary>
    /// Returns empty when neither count is positive and the two formatted counts joined by '+' when
    /// both are. A free-only scheme gives '+free', and otherwise the bare qty is returned. Each
    /// count is formatted by QtyDecimalPolicy.
    /// </summary>
    public static string FormatScheme(decimal schemeQty, decimal schemeFreeQty)
    {
        if (schemeQty <= 0 && schemeFreeQty <= 0)
            return string.Empty;

        if (schemeQty > 0 && schemeFreeQty > 0)
            return $"{QtyDecimalPolicy.Format(schemeQty)}+{QtyDecimalPolicy.Format(schemeFreeQty)}";

        if (schemeFreeQty > 0)
            return $"+{QtyDecimalPolicy.Format(schemeFreeQty)}";

        return QtyDecimalPolicy.Format(schemeQty);
    }

    /// <summary>
    /// Overwrites the snapshot's rate fields, including any Mrp already set by a line builder, so
    /// call it after the snapshot is built.
    /// </summary>
    public static void ApplyRateFields(EntryLineSummarySnapshot snapshot, LineRateDetails rates)
    {
        snapshot.Mrp = rates.Mrp;
        snapshot.Ptr = rates.Ptr;
        snapshot.Pts = rates.Pts;
        snapshot.Epr = rates.Epr;
        snapshot.Npr = rates.Npr;
        snapshot.Scheme = rates.Scheme;
    }

    /// <summary>Parent company name for summary footnote; division name when parent is missing.</summary>
    public static string ResolveProductCompany(MasterDbContext master, int productId)
    {
        // Non-positive ids return empty without running a query.
        if (productId <= 0)
            return string.Empty;

        var product = master.Products.AsNoTracking()
            .Include(p => p.CompanyDivision)
            .ThenInclude(cd => cd.MainCompany)
            .FirstOrDefault(p => p.Id == productId);

        // Prefers the parent company name, then the division name, and gives empty when the
        // product or division is absent.
        return product?.CompanyDivision?.MainCompany?.Name ?? product?.CompanyDivision?.Name ?? string.Empty;
    }

    public static string ResolveProductDivision(MasterDbContext master, int productId)
    {
        if (productId <= 0)
            return string.Empty;

        var product = master.Products.AsNoTracking()
            .Include(p => p.CompanyDivision)
            .FirstOrDefault(p => p.Id == productId);

        // The division name is trimmed, and a missing product, division or name gives an empty
        // string.
        return product?.CompanyDivision?.Name?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Skips null or blank parts, trims the rest and joins them with single spaces. For example,
    /// 'Tab X ', null and 'Div' give 'Tab X Div'.
    /// </summary>
    public static string FormatLineContextProductLine(string? productName, string? pack, string divisionName)
    {
        var parts = new[] { productName, pack, divisionName }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim());
        return string.Join(" ", parts);
    }

    public static string FormatClosingQty(decimal qty)
        => qty.ToString("g0");

    /// <summary>
    /// Shows a dash instead of a number when no batch was matched, so an unmatched batch is not
    /// read as zero stock.
    /// </summary>
    public static string FormatBatchClosingQty(LineRateDetails rates)
        => rates.HasBatch ? FormatClosingQty(rates.BatchClosingQty) : "—";
}
