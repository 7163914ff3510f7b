using System.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Fixed pixel heights for the transaction entry stack. Transaction and party
/// blocks share one row height; item grid is sized to fit within the window.
/// </summary>
public static class TransactionEntryLayoutMetrics
{
    /// <summary>When true, grid row heights reject overrides from metrics, styles, or setters.</summary>
    public const bool HeightsAreLocked = false;

    /// <summary>
    /// Compact body row height; it is also the divisor in the visible-row calculation below.
    /// </summary>
    public const double ItemsRowHeight = 24;

    /// <summary>Border brush for the entry blocks.</summary>
    public const string EntryBlockBorderBrush = "#C8D4E0";

    /// <summary>Header grid outer width including gutters (Header_W = 418).</summary>
    public const double HeaderPartyColumnWidth = 418;

    /// <summary>
    /// Made from the constant, so the header column and the levy width derived from it stay in
    /// step.
    /// </summary>
    public static readonly GridLength HeaderPartyColumnGridLength =
        new(HeaderPartyColumnWidth);

    /// <summary>
    /// Refers to a const declared further down; C# constants resolve regardless of order, so this
    /// is valid.
    /// </summary>
    public static readonly GridLength LevyGridColumnWidth =
        new(LevyGridMaxWidth);

    public static readonly GridLength ItemsGridRowHeight =
        new(ItemsGridMinHeight);

    public static readonly GridLength FooterPanelRowHeight =
        new(FooterPanelMinHeight);

    /// <summary>
    /// Column header row height, separate from item row height so the header
    /// stays taller (28px) while item rows are compact (24px, set in
    /// ApplyItemGridDimensions).
    /// </summary>
    public const double ItemsColumnHeaderHeight = 28;

    /// <summary>
    /// Viewport row slots before the footer; (346 - 28 - 18 - 10 - 26) / 24 = 11.
    /// </summary>
    public const int ItemsVisibleRowCount = 11;

    /// <summary>Horizontal scrollbar band under the visible row strip.</summary>
    public const double ItemsGridHorizontalScrollBarReserve = 18;

    /// <summary>Fine gridline remainder under horizontal scrollbar.</summary>
    public const double ItemsGridLineReserve = 10;

    /// <summary>
    /// Reserved viewport slack below the 11 row slots.
    /// </summary>
    public const double ItemsGridViewportAdjust = 26;

    /// <summary>Headers + 11 body rows plus scrollbar, gridline and viewport reserves; total grid target 346.</summary>
    public const double ItemsGridMinHeight =
        ItemsColumnHeaderHeight + (ItemsVisibleRowCount * ItemsRowHeight)
        + ItemsGridHorizontalScrollBarReserve + ItemsGridLineReserve
        + ItemsGridViewportAdjust;

    /// <summary>Remarks, footer XAML, and bordered cards below the item grid.</summary>
    public const double FooterPanelMinHeight = 190;

    /// <summary>
    /// 418 + 110 = 528; the levy grid is pinned by setting its minimum equal to its maximum.
    /// </summary>
    public const double LevyGridMaxWidth = HeaderPartyColumnWidth + 110;

    public const double LevyGridMinWidth = LevyGridMaxWidth;

    /// <summary>Bill-header band height (same as party row, 78).</summary>
    public const double HeaderBlockMinHeight = 78;

    /// <summary>
    /// Equal to the minimum, so the header band is fixed at 78.
    /// </summary>
    public const double HeaderBlockMaxHeight = 78;

    /// <summary>Upper bound for the header Grid when other content could grow it.</summary>
    public const double HeaderGridMaxHeight = 160;

    /// <summary>
    /// Scrollable remarks, levy, and footer cards above the fixed bottom band.
    /// </summary>
    public const double FooterScrollableContentMaxHeight = 156;
}
