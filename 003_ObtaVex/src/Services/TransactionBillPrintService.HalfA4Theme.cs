/*
 * Supplies the per-format layout and colour settings used to draw half-A4 transaction bills.
 * HalfA4LineDefinition chooses the item grid's column headings, widths, alignments and minimum row
 * count, and passes each heading through InventoryLabelSettings.MapHeading before returning it.
 * HalfA4TradeTheme chooses a palette of brushes, header column widths and font and row sizes;
 * retail formats get larger fonts and taller rows than wholesale ones. Both For methods build new
 * objects on every call, and formats not listed fall into a default branch.
 */
using ObtaVex.Models.DTOs;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    private readonly partial record struct TradeLineCell;

    /// <summary>
    /// Headings, Widths and Alignments are parallel arrays with one entry per grid column, so index
    /// i of each describes the same column. Every branch below gives all three the same length: 11
    /// for the wholesale formats and 8 for retail. Width totals differ by format, for example 7.96
    /// for TradePro and 7.60 for the retail layout.
    /// </summary>
    private sealed class HalfA4LineDefinition
    {
        public required string[] Headings { get; init; }
        public required double[] Widths { get; init; }
        public required TextAlignment[] Alignments { get; init; }
        /// <summary>
        /// Left at 0 if not set; every branch in For sets it to a value from 8 to 10.
        /// </summary>
        public int MinimumRows { get; init; }

        public static HalfA4LineDefinition For(DocumentPrintFormat format)
        {
            // The retail branch and the default branch hold identical values, so any format not
            // named here gets the 8-column retail layout with 10 minimum rows.
            var definition = format switch
            {
                DocumentPrintFormat.HalfA4WholesaleTradePro => new HalfA4LineDefinition
                {
                    Headings = ["#", "Product", "Pack", "HSN", "Batch", "Exp", "Qty", "Free", "Rate", "GST%", "Amount"],
                    Widths = [0.28, 2.30, 0.52, 0.65, 0.88, 0.52, 0.43, 0.43, 0.70, 0.43, 0.82],
                    Alignments = [TextAlignment.Right, TextAlignment.Left, TextAlignment.Center, TextAlignment.Center, TextAlignment.Left, TextAlignment.Center, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right],
                    MinimumRows = 9
                },
                DocumentPrintFormat.HalfA4WholesaleGstPro => new HalfA4LineDefinition
                {
                    Headings = ["#", "Product", "HSN", "Batch", "Qty", "Rate", "Disc", "Taxable", "GST%", "Tax", "Amount"],
                    Widths = [0.28, 2.32, 0.62, 0.86, 0.45, 0.68, 0.60, 0.78, 0.45, 0.62, 0.78],
                    Alignments = [TextAlignment.Right, TextAlignment.Left, TextAlignment.Center, TextAlignment.Left, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right],
                    MinimumRows = 8
                },
                DocumentPrintFormat.HalfA4WholesaleDispatch => new HalfA4LineDefinition
                {
                    Headings = ["#", "Product / Co.", "Pack", "Batch", "Exp", "Qty", "Free", "Sch", "MRP", "Rate", "Amount"],
                    Widths = [0.28, 2.52, 0.55, 0.90, 0.53, 0.43, 0.43, 0.43, 0.66, 0.66, 0.80],
                    Alignments = [TextAlignment.Right, TextAlignment.Left, TextAlignment.Center, TextAlignment.Left, TextAlignment.Center, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right],
                    MinimumRows = 9
                },
                DocumentPrintFormat.HalfA4RetailClean or DocumentPrintFormat.HalfA4RetailWellness or DocumentPrintFormat.HalfA4RetailSavings => new HalfA4LineDefinition
                {
                    Headings = ["Sr", "Product", "Pack", "Batch", "Exp", "MRP", "Qty", "Amount"],
                    Widths = [0.38, 2.10, 0.78, 1.00, 0.72, 0.88, 0.72, 1.02],
                    Alignments = [TextAlignment.Right, TextAlignment.Left, TextAlignment.Center, TextAlignment.Left, TextAlignment.Center, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right],
                    MinimumRows = 10
                },
                _ => new HalfA4LineDefinition
                {
                    Headings = ["Sr", "Product", "Pack", "Batch", "Exp", "MRP", "Qty", "Amount"],
                    Widths = [0.38, 2.10, 0.78, 1.00, 0.72, 0.88, 0.72, 1.02],
                    Alignments = [TextAlignment.Right, TextAlignment.Left, TextAlignment.Center, TextAlignment.Left, TextAlignment.Center, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right],
                    MinimumRows = 10
                }
            };

            // Select maps headings one to one, so the mapped array keeps the column count and
            // stays aligned with Widths and Alignments. Because the properties are init-only, a
            // second instance is built to carry the mapped headings. It reuses the width and
            // alignment arrays of the temporary definition rather than copying them.
            var mapped = definition.Headings.Select(InventoryLabelSettings.MapHeading).ToArray();
            return new HalfA4LineDefinition
            {
                Headings = mapped,
                Widths = definition.Widths,
                Alignments = definition.Alignments,
                MinimumRows = definition.MinimumRows
            };
        }
    }

    /// <summary>
    /// Holds the colours, font sizes and header layout for one half-A4 format. IsRetail and the
    /// sizes are set together in Create, so a retail theme always has the larger text.
    /// </summary>
    private sealed class HalfA4TradeTheme
    {
        /// <summary>
        /// Create always sets these four sizes, so these defaults apply only to an instance built
        /// without it.
        /// </summary>
        public double BodyFontSize { get; init; } = 7.1;
        public double GridHeaderFontSize { get; init; } = 7.2;
        public double GridDataFontSize { get; init; } = 7.05;
        public double GridRowHeight { get; init; } = 15.2;
        public required DocumentPrintFormat Format { get; init; }
        public required Brush Accent { get; init; }
        public required Brush AccentForeground { get; init; }
        public required Brush HeaderBackground { get; init; }
        public required Brush HeaderForeground { get; init; }
        public required Brush FirmBackground { get; init; }
        public required Brush PartyBackground { get; init; }
        public required Brush DocumentBackground { get; init; }
        public required Brush GridHeaderBackground { get; init; }
        public required Brush GridHeaderForeground { get; init; }
        public required Brush WordsBackground { get; init; }
        public required Brush FooterBackground { get; init; }
        public required Brush TotalsBackground { get; init; }
        public required Brush SecondaryBackground { get; init; }
        public required Brush ReturnBackground { get; init; }
        public required Brush DarkText { get; init; }
        public required Brush MutedText { get; init; }
        /// <summary>
        /// Holds two entries for most formats and three for Dispatch and Wellness. Code that reads
        /// it must not assume a fixed count.
        /// </summary>
        public required double[] HeaderWidths { get; init; }
        public bool IsRetail { get; init; }

        public static HalfA4TradeTheme For(DocumentPrintFormat format)
        {
            // These three brushes are made once per call and passed to Create, so every theme
            // built here uses the same text colours and return tint. Only the hex palette varies
            // between formats.
            var dark = new SolidColorBrush(Color.FromRgb(31, 41, 55));
            var muted = new SolidColorBrush(Color.FromRgb(75, 85, 99));
            var returnTint = new SolidColorBrush(Color.FromRgb(255, 238, 238));

            // The thirteen hex strings are positional and must follow Create's parameter order
            // from accent through secondary. Swapping two of them still compiles but mis-colours
            // the bill. The default branch covers HalfA4RetailSavings and any other format, giving
            // it the purple retail theme with IsRetail set to true.
            return format switch
            {
                DocumentPrintFormat.HalfA4WholesaleTradePro => Create(format, false, "#173F5F", "#FFFFFF", "#173F5F", "#FFFFFF", "#EAF3F8", "#F0F7F4", "#EDF2F7", "#20639B", "#FFFFFF", "#F7FAFC", "#F8FAFC", "#EAF3F8", "#DCEAF3", dark, muted, returnTint, [1.42, 0.58]),
                DocumentPrintFormat.HalfA4WholesaleGstPro => Create(format, false, "#0F766E", "#FFFFFF", "#0F766E", "#FFFFFF", "#E8F5F2", "#EDF8F5", "#FFF7E6", "#115E59", "#FFFFFF", "#F3FAF8", "#F8FBFA", "#E8F5F2", "#D7EFEA", dark, muted, returnTint, [1.45, 0.55]),
                DocumentPrintFormat.HalfA4WholesaleDispatch => Create(format, false, "#B45309", "#FFFFFF", "#3F3F46", "#FFFFFF", "#FFF7E6", "#FFF8E8", "#F4F4F5", "#B45309", "#FFFFFF", "#FFFBEB", "#FFFCF2", "#FFF1D6", "#FDE7BD", dark, muted, returnTint, [0.38, 1.25, 0.57]),
                DocumentPrintFormat.HalfA4RetailClean => Create(format, true, "#2563EB", "#FFFFFF", "#DBEAFE", "#1E3A8A", "#EFF6FF", "#F8FAFC", "#EFF6FF", "#2563EB", "#FFFFFF", "#F8FAFC", "#FFFFFF", "#EFF6FF", "#DBEAFE", dark, muted, returnTint, [1.35, 0.65]),
                DocumentPrintFormat.HalfA4RetailWellness => Create(format, true, "#15803D", "#FFFFFF", "#DCFCE7", "#14532D", "#F0FDF4", "#F0FDF4", "#F7FEE7", "#15803D", "#FFFFFF", "#F7FEE7", "#FAFFF9", "#ECFDF3", "#DCFCE7", dark, muted, returnTint, [0.30, 1.30, 0.50]),
                _ => Create(format, true, "#7C3AED", "#FFFFFF", "#F3E8FF", "#4C1D95", "#FAF5FF", "#FAF5FF", "#FFF7ED", "#7C3AED", "#FFFFFF", "#FAF5FF", "#FFFBFF", "#F3E8FF", "#E9D5FF", dark, muted, returnTint, [1.28, 0.72])
            };
        }

        /// <summary>
        /// Converts each hex string to its own brush and picks sizes from the retail flag. A retail
        /// theme gets body 11.5, grid data 12.0, grid header 11.5 and row height 19.0. A wholesale
        /// theme gets 8.2, 8.4, 8.5 and 15.2.
        /// </summary>
        private static HalfA4TradeTheme Create(
            DocumentPrintFormat format,
            bool retail,
            string accent,
            string accentForeground,
            string header,
            string headerForeground,
            string firm,
            string party,
            string document,
            string gridHeader,
            string gridHeaderForeground,
            string words,
            string footer,
            string totals,
            string secondary,
            Brush dark,
            Brush muted,
            Brush returnTint,
            double[] headerWidths) => new()
            {
                Format = format,
                IsRetail = retail,
                Accent = BrushFromHex(accent),
                AccentForeground = BrushFromHex(accentForeground),
                HeaderBackground = BrushFromHex(header),
                HeaderForeground = BrushFromHex(headerForeground),
                FirmBackground = BrushFromHex(firm),
                PartyBackground = BrushFromHex(party),
                DocumentBackground = BrushFromHex(document),
                GridHeaderBackground = BrushFromHex(gridHeader),
                GridHeaderForeground = BrushFromHex(gridHeaderForeground),
                WordsBackground = BrushFromHex(words),
                FooterBackground = BrushFromHex(footer),
                TotalsBackground = BrushFromHex(totals),
                SecondaryBackground = BrushFromHex(secondary),
                ReturnBackground = returnTint,
                DarkText = dark,
                MutedText = muted,
                HeaderWidths = headerWidths,
                BodyFontSize = retail ? 11.5 : 8.2,
                GridDataFontSize = retail ? 12.0 : 8.4,
                GridHeaderFontSize = retail ? 11.5 : 8.5,
                GridRowHeight = retail ? 19.0 : 15.2
            };

        /// <summary>
        /// ColorConverter parses strings such as "#173F5F" into a boxed Color, which the cast
        /// unboxes. A string it cannot parse throws an exception here, so every hex literal passed
        /// to Create must be well formed.
        /// </summary>
        private static Brush BrushFromHex(string hex)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
}
