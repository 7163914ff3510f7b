/*
 * Sizes printed report tables on A4 paper. It estimates column widths in millimetres from pixel
 * widths and header lengths. From those estimates it decides whether a table needs landscape,
 * which margin to use and what font sizes to print at. It also spreads a total width over columns
 * by weight and rescales width arrays so they add up to a target. The column-selection methods all
 * keep the visible columns, order them by DisplayOrder and take the first columnCount.
 */
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services.Reporting;

public static class ReportPrintLayoutHelper
{
    public const float A4WidthMm = 210f;
    public const float A4HeightMm = 297f;
    public const float DefaultMarginMm = 10f;
    public const float DenseMarginMm = 6f;
    public const float MinColumnWidthMm = 12f;
    public const float MinColumnWidthDip = 28f;
    public const float MinReadableDataFontSize = 8f;
    public const float MinReadableHeaderFontSize = 9f;
    public const float PreferredDataFontSize = 9.5f;
    public const float PreferredHeaderFontSize = 10.5f;
    /// <summary>
    /// This assumes each header character takes 1.75 mm, so an 8-character header is 14 mm wide.
    /// </summary>
    private const float CharWidthMmAt9Pt = 1.75f;
    /// <summary>
    /// Pixel widths are divided by this to get millimetres, so 110 px is about 29.1 mm.
    /// </summary>
    private const float PixelToMm = 3.78f;

    public static bool ResolveLandscape(
        IReadOnlyList<ReportColumnOption> columns,
        int columnCount)
    {
        return ResolveLandscape(columns, columnCount, DefaultMarginMm);
    }

    /// <summary>
    /// Landscape is chosen only if the table does not fit the portrait width (A4 width less two
    /// margins, 190 mm at a 10 mm margin) and scaling it down would push a column below the minimum
    /// width.
    /// </summary>
    public static bool ResolveLandscape(
        IReadOnlyList<ReportColumnOption> columns,
        int columnCount,
        float marginMm)
    {
        if (columnCount <= 0)
            return false;

        var portraitWidth = GetPrintableWidthMm(false, marginMm);
        var estimated = EstimateTableWidthMm(columns, columnCount);
        if (estimated <= portraitWidth)
            return false;

        if (CanFitAfterScaleMm(columns, columnCount, portraitWidth))
            return false;

        return true;
    }

    public static bool CanFitAfterScaleMm(
        IReadOnlyList<ReportColumnOption> columns,
        int columnCount,
        float targetWidthMm)
    {
        // A zero or negative target can never fit.
        if (targetWidthMm <= 0)
            return false;

        // The same visible, ordered, first-columnCount selection as EstimateTableWidthMm, so both
        // methods look at the same columns.
        var widths = columns
            .Where(c => c.IsVisible)
            .OrderBy(c => c.DisplayOrder)
            .Take(columnCount)
            .Select(EstimateColumnWidthMm)
            .ToArray();

        if (widths.Length == 0)
            return true;

        var totalEstimated = widths.Sum();
        if (totalEstimated <= 0)
            return true;

        if (totalEstimated <= targetWidthMm)
            return true;

        // Example: an estimate of 250 mm against 190 mm gives a scale of 0.76, so a 15 mm column
        // shrinks to 11.4 mm and fails the 11.99 mm check. The caller then picks landscape.
        var scale = targetWidthMm / totalEstimated;
        return widths.All(w => w * scale >= 11.99f);
    }

    /// <summary>
    /// 25 or more columns get a 4 mm margin, 13 to 24 get 6 mm, and fewer get 10 mm.
    /// </summary>
    public static float ResolveMarginMm(int columnCount)
    {
        if (columnCount >= 25)
            return 4f;
        if (columnCount >= 13)
            return DenseMarginMm;
        return DefaultMarginMm;
    }

    public static float GetPrintableWidthMm(bool landscape, float marginMm = DefaultMarginMm)
    {
        // Landscape swaps the page axes, so at a 10 mm margin the printable width is 297 − 20 =
        // 277 mm.
        var pageWidth = landscape ? A4HeightMm : A4WidthMm;
        return pageWidth - marginMm * 2;
    }

    public static float EstimateTableWidthMm(
        IReadOnlyList<ReportColumnOption> columns,
        int columnCount)
    {
        var visible = columns
            .Where(c => c.IsVisible)
            .OrderBy(c => c.DisplayOrder)
            .Take(columnCount)
            .ToList();

        // With no visible columns, every requested column is counted at the 12 mm minimum.
        if (visible.Count == 0)
            return columnCount * MinColumnWidthMm;

        return visible.Sum(EstimateColumnWidthMm);
    }

    /// <summary>
    /// The width comes from PrintWidth, then Width, then 110 px. The result is the larger of that
    /// pixel width in mm and the header length in mm, and never less than 12 mm. Example: Width 150
    /// with header "Amount" gives max(39.7, 10.5) = 39.7 mm.
    /// </summary>
    public static float EstimateColumnWidthMm(ReportColumnOption column)
    {
        var headerLength = string.IsNullOrWhiteSpace(column.Header) ? 8 : column.Header.Length;
        var sourcePx = column.PrintWidth > 0 ? column.PrintWidth
            : column.Width > 0 ? column.Width
            : 110;

        var byPixel = (float)(sourcePx / PixelToMm);
        var byHeader = headerLength * CharWidthMmAt9Pt;

        return Math.Max(MinColumnWidthMm, Math.Max(byPixel, byHeader));
    }

    /// <summary>
    /// Weights are in the same units as the pixel widths. Star-width columns without an explicit
    /// width count as 180 instead of 110, and every weight is at least 28.
    /// </summary>
    public static float[] ComputeColumnWeights(
        IReadOnlyList<ReportColumnOption> columns)
    {
        return columns
            .Select(c =>
            {
                var w = c.PrintWidth > 0 ? c.PrintWidth
                    : c.Width > 0 ? c.Width
                    : c.IsStarWidth ? 180d
                    : 110d;
                return Math.Max(MinColumnWidthDip, (float)w);
            })
            .ToArray();
    }

    public static float[] DistributeWidth(
        float totalWidth,
        IReadOnlyList<ReportColumnOption> columns)
    {
        var weights = ComputeColumnWeights(columns);
        if (weights.Length == 0)
            return Array.Empty<float>();

        var weightSum = weights.Sum();
        if (weightSum <= 0)
            return Enumerable.Repeat(Math.Max(MinColumnWidthDip, totalWidth / weights.Length), weights.Length).ToArray();

        float[] widths;
        // When the weights already fit, they are used as actual widths and the spare space is left
        // unused. Only an oversized set is scaled down proportionally. Example: weights 100 and
        // 200 in a width of 150 become 50 and 100.
        if (weightSum <= totalWidth)
        {
            widths = weights;
        }
        else
        {
            widths = weights.Select(w => totalWidth * w / weightSum).ToArray();
        }

        return ClampToMinimum(widths, totalWidth);
    }

    /// <summary>
    /// Works on a copy and raises each width to at least 28. totalWidth is not used, so the clamped
    /// sum can exceed it.
    /// </summary>
    private static float[] ClampToMinimum(float[] widths, float totalWidth)
    {
        var result = widths.ToArray();
        for (var i = 0; i < result.Length; i++)
            result[i] = Math.Max(MinColumnWidthDip, result[i]);

        return result;
    }

    /// <summary>
    /// Scales the widths so they add up to totalWidth, leaving the input array untouched. Example:
    /// 50 and 100 with a total of 200 become about 66.7 and 133.3. Any float rounding leftover goes
    /// into the last column, so the sum matches exactly. An all-zero or negative sum is split
    /// evenly.
    /// </summary>
    public static float[] NormalizeWidths(float[] widths, float totalWidth)
    {
        if (widths.Length == 0)
            return widths;

        var normalized = widths.ToArray();
        var sum = normalized.Sum();
        if (sum <= 0)
            return Enumerable.Repeat(totalWidth / normalized.Length, normalized.Length).ToArray();

        if (Math.Abs(sum - totalWidth) > 0.01f)
        {
            var factor = totalWidth / sum;
            for (var i = 0; i < normalized.Length; i++)
                normalized[i] *= factor;
        }

        var newSum = normalized.Sum();
        normalized[^1] += totalWidth - newSum;
        return normalized;
    }

    /// <summary>
    /// Fewer columns get larger text: up to 6 columns print at 11 pt and more than 16 at 8 pt.
    /// </summary>
    public static float ResolveDataFontSize(int columnCount) => columnCount switch
    {
        <= 6 => 11f,
        <= 9 => PreferredDataFontSize,
        <= 12 => 9f,
        <= 16 => 8.5f,
        _ => 8f
    };

    public static float ResolveHeaderFontSize(int columnCount) => columnCount switch
    {
        <= 6 => 12f,
        <= 9 => PreferredHeaderFontSize,
        <= 12 => DefaultMarginMm,
        <= 16 => PreferredDataFontSize,
        _ => 9f
    };

    /// <summary>
    /// Shrinks the font only when the table overflows, and by at most 8%. Example: 9 pt with 250 mm
    /// estimated against 190 mm gives a ratio of 0.76, clamped to 0.92, so 8.28 pt. The result is
    /// never below minSize.
    /// </summary>
    public static float ApplyOverflowFontScale(
        float fontSize,
        float estimatedWidthMm,
        float printableWidthMm,
        float minSize)
    {
        if (fontSize <= 0 || estimatedWidthMm <= printableWidthMm || printableWidthMm <= 0)
            return Math.Max(minSize, fontSize);

        var ratio = Math.Clamp(printableWidthMm / estimatedWidthMm, 0.92f, 1f);
        return Math.Max(minSize, fontSize * ratio);
    }

    /// <summary>
    /// The font grows only when the table uses less than 88% of the printable width and is still
    /// below the preferred size. The boost is 35% of the spare fraction, capped at 18%. Example:
    /// 100 mm in 190 mm gives 1.166 × 9 = 10.5, capped at 9.5.
    /// </summary>
    public static float ApplySpareWidthFontBoost(
        float fontSize,
        float estimatedWidthMm,
        float printableWidthMm,
        float preferredSize)
    {
        if (fontSize <= 0 || printableWidthMm <= 0 || estimatedWidthMm <= 0)
            return fontSize;

        if (estimatedWidthMm >= printableWidthMm * 0.88f)
            return fontSize;

        if (fontSize >= preferredSize)
            return fontSize;

        var spareRatio = 1f - (estimatedWidthMm / printableWidthMm);
        var boost = 1f + Math.Clamp(spareRatio * 0.35f, 0f, 0.18f);
        return Math.Min(preferredSize, fontSize * boost);
    }

    public static float ResolvePrintDataFontSize(
        int columnCount,
        float estimatedWidthMm,
        float printableWidthMm,
        double userScale = 1.0)
    {
        // A zero or negative user scale is treated as 1.
        var scale = userScale > 0 ? (float)userScale : 1f;
        var baseSize = ResolveDataFontSize(columnCount) * scale;
        // The boost runs before the overflow shrink. The preferred cap grows only for scales above
        // 1, and the readable floor below shrinks only for scales below 1.
        baseSize = ApplySpareWidthFontBoost(baseSize, estimatedWidthMm, printableWidthMm, PreferredDataFontSize * Math.Max(1f, scale));
        baseSize = ApplyOverflowFontScale(baseSize, estimatedWidthMm, printableWidthMm, MinReadableDataFontSize * Math.Min(1f, scale));
        return Math.Max(MinReadableDataFontSize * Math.Min(1f, scale), baseSize);
    }

    public static float ResolvePrintHeaderFontSize(
        int columnCount,
        float estimatedWidthMm,
        float printableWidthMm,
        double userScale = 1.0)
    {
        // Same pipeline as the data font, but with header tables and header limits.
        var scale = userScale > 0 ? (float)userScale : 1f;
        var baseSize = ResolveHeaderFontSize(columnCount) * scale;
        baseSize = ApplySpareWidthFontBoost(baseSize, estimatedWidthMm, printableWidthMm, PreferredHeaderFontSize * Math.Max(1f, scale));
        baseSize = ApplyOverflowFontScale(baseSize, estimatedWidthMm, printableWidthMm, MinReadableHeaderFontSize * Math.Min(1f, scale));
        return Math.Max(MinReadableHeaderFontSize * Math.Min(1f, scale), baseSize);
    }
}
