/*
 * Resizes a transaction entry form to its current size and the screen's work area, so that the
 * items grid keeps a usable height and the header and footer shrink on short screens. Wire
 * attaches Apply to Loaded and SizeChanged, so the whole calculation runs again on each resize.
 * Apply finds elements by their XAML names and skips any name the form does not define, so screens
 * with different layouts share one routine. It picks short or ultra-short mode and derives the
 * header cap, footer height and items minimum. It then applies the horizontal fit, header, footer
 * panels, items grid and levy grid in turn. SetIfChanged skips values within half a pixel of the
 * current one, so repeated SizeChanged passes do not rewrite equal values.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObtaVex.Services;

/// <summary>
/// Sizes the entry form so the items grid gets spare height before footer panels,
/// and uses pixel heights on short work areas (1366×768 and similar).
/// </summary>
public static class TransactionEntryResponsiveLayoutHelper
{
    /// <summary>
    /// MinVisibleItemsHeight is the floor for the items grid's max height and also the space the
    /// compact footer must leave for the grid. The threshold constants select the compact modes: a
    /// work area under 900 or a control height under 720 is short, and a work area under 780 is
    /// ultra-short.
    /// </summary>
    private const double MinVisibleItemsHeight = 156d;
    private const double CompactHeaderMaxHeight = 100d;
    private const double CompactFooterHeight = 118d;
    private const double UltraCompactFooterHeight = 100d;
    private const double UltraCompactHeaderMaxHeight = 88d;
    private const double ShortWorkAreaThreshold = 900d;
    private const double WideLayoutMinWidth = 1760d;
    private const double ShortControlHeightThreshold = 720d;
    private const double UltraShortWorkAreaThreshold = 780d;

    public static void Wire(UserControl entryControl)
    {
        // Both handlers call Apply, so height and width changes after loading go through the same
        // calculation as the first pass.
        entryControl.Loaded += (_, _) => Apply(entryControl);
        entryControl.SizeChanged += (_, _) => Apply(entryControl);
    }

    public static void Apply(UserControl entryControl)
    {
        entryControl.HorizontalAlignment = HorizontalAlignment.Stretch;
        entryControl.VerticalAlignment = VerticalAlignment.Stretch;

        if (entryControl.FindName("EntryBodyGrid") is Panel entryBodyPanel)
            entryBodyPanel.ClipToBounds = false;

        if (entryControl.FindName("ItemsGridHost") is FrameworkElement itemsHost)
            itemsHost.ClipToBounds = true;

        // Before the first layout pass ActualHeight is 0, so RenderSize is tried. A value of 1 or
        // less is treated as unknown by every check below.
        var availableHeight = entryControl.ActualHeight > 1
            ? entryControl.ActualHeight
            : entryControl.RenderSize.Height;
        var availableWidth = entryControl.ActualWidth > 1
            ? entryControl.ActualWidth
            : entryControl.RenderSize.Width;

        ApplyHorizontalFit(entryControl, availableWidth);

        var workAreaHeight = SystemParameters.WorkArea.Height;
        var shortScreen = IsShortScreen(availableHeight, workAreaHeight);
        // The && terms bind tighter than ||. For example, a work area of 728 is short (under 900)
        // and ultra-short (under 780), which gives a header cap of 88 and a compact footer of at
        // most 100.
        var ultraShort = workAreaHeight > 0 && workAreaHeight < UltraShortWorkAreaThreshold ||
                         availableHeight > 1 && availableHeight < 560;
        var headerMax = shortScreen
            ? (ultraShort ? UltraCompactHeaderMaxHeight : CompactHeaderMaxHeight)
            : 160d;
        var footerHeight = shortScreen
            ? ResolveCompactFooterHeight(availableHeight, headerMax, ultraShort)
            : 190d;
        // The items minimum is 156 on short screens and 346 otherwise; it is later capped so that
        // it never exceeds the grid's max height.
        var itemsMinHeight = shortScreen ? MinVisibleItemsHeight : 346d;

        if (entryControl.FindName("EntryHeaderGrid") is FrameworkElement headerPanel)
        {
            headerPanel.VerticalAlignment = VerticalAlignment.Top;
            SetIfChanged(headerPanel, FrameworkElement.MaxHeightProperty, headerMax);
        }

        ApplyFooterHeights(entryControl, footerHeight);

        if (entryControl.FindName("ItemsGrid") is DataGrid itemsGrid)
        {
            itemsGrid.VerticalAlignment = VerticalAlignment.Stretch;
            itemsGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
            itemsGrid.RowHeight = 24;
            itemsGrid.ColumnHeaderHeight = 28;
            itemsGrid.ClipToBounds = true;
            itemsGrid.EnableRowVirtualization = true;
            ScrollViewer.SetVerticalScrollBarVisibility(itemsGrid, ScrollBarVisibility.Auto);
            ScrollViewer.SetHorizontalScrollBarVisibility(itemsGrid, ScrollBarVisibility.Auto);
            // Clearing any fixed Height lets the MinHeight and MaxHeight set below control the
            // grid's size.
            itemsGrid.ClearValue(FrameworkElement.HeightProperty);

            var gridAllocated = GetAllocatedItemsHeight(itemsGrid);
            // If the parent has not been laid out yet, the space is estimated as the available
            // height minus header, footer and 96 for margins, with a floor of 156. For example,
            // 700 - 100 - 118 - 96 gives 386.
            if (gridAllocated <= 1 && availableHeight > 1)
            {
                gridAllocated = Math.Max(
                    MinVisibleItemsHeight,
                    availableHeight - headerMax - footerHeight - 96);
            }

            if (gridAllocated > 1)
            {
                // Keeps MinHeight at or below MaxHeight. For example, on a tall screen (items
                // minimum 346) with only 300 allocated, both values become 300.
                var maxGridHeight = Math.Max(MinVisibleItemsHeight, gridAllocated);
                SetIfChanged(itemsGrid, FrameworkElement.MaxHeightProperty, maxGridHeight);
                SetIfChanged(itemsGrid, FrameworkElement.MinHeightProperty,
                    Math.Min(itemsMinHeight, maxGridHeight));
            }
            else
            {
                // With no measurable space, only the minimum is kept and any earlier max cap is
                // removed, so the grid is not held at a stale height.
                SetIfChanged(itemsGrid, FrameworkElement.MinHeightProperty, itemsMinHeight);
                itemsGrid.ClearValue(FrameworkElement.MaxHeightProperty);
            }
        }

        if (entryControl.FindName("LevyLinesGrid") is DataGrid levyGrid)
        {
            levyGrid.VerticalAlignment = VerticalAlignment.Stretch;
            // The levy grid is pinned to exactly the footer height, so it matches the footer
            // panels beside it.
            SetIfChanged(levyGrid, FrameworkElement.MinHeightProperty, footerHeight);
            SetIfChanged(levyGrid, FrameworkElement.MaxHeightProperty, footerHeight);
        }
    }

    /// <summary>Narrow layouts get smaller column minimums; wide layouts a roomier party block.</summary>
    private static void ApplyHorizontalFit(UserControl entryControl, double availableWidth)
    {
        // Width is unknown before layout; the column minimums stay as they are until a later pass.
        if (availableWidth <= 1)
            return;

        var narrowLayout = availableWidth < WideLayoutMinWidth;

        if (entryControl.FindName("EntryHeaderGrid") is Grid headerGrid &&
            headerGrid.ColumnDefinitions.Count > 1)
        {
            headerGrid.ColumnDefinitions[1].MinWidth = narrowLayout ? 200 : 280;
        }

        // Only a footer grid with at least four columns is adjusted, because all four column
        // indexes below are written.
        if (entryControl.FindName("SummaryPanelBorder") is FrameworkElement summaryBorder &&
            summaryBorder.Parent is Grid footerGrid &&
            footerGrid.ColumnDefinitions.Count >= 4)
        {
            footerGrid.ColumnDefinitions[0].MinWidth = narrowLayout ? 220 : 300;
            footerGrid.ColumnDefinitions[1].MinWidth = narrowLayout ? 150 : 200;
            footerGrid.ColumnDefinitions[2].MinWidth = narrowLayout ? 96 : 120;
            footerGrid.ColumnDefinitions[3].MinWidth = narrowLayout ? 160 : 185;
        }

        if (entryControl.FindName("PartyBlockBorder") is FrameworkElement partyBorder)
        {
            // Narrow layouts lower the minimum to 360 only when it is above 420. Wide layouts
            // raise it to 520 only when it is 360. Resizing back and forth therefore switches
            // between 360 and 520 without overwriting other values the XAML may set.
            if (narrowLayout)
            {
                if (partyBorder.MinWidth > 420)
                    partyBorder.MinWidth = 360;
            }
            else if (Math.Abs(partyBorder.MinWidth - 360) < 0.5)
            {
                partyBorder.MinWidth = 520;
            }
        }
    }

    /// <summary>
    /// The control's own height can trigger short mode even on a tall screen, for example when the
    /// form is hosted in a small window.
    /// </summary>
    private static bool IsShortScreen(double controlHeight, double workAreaHeight)
    {
        if (workAreaHeight > 0 && workAreaHeight < ShortWorkAreaThreshold)
            return true;
        if (controlHeight > 1 && controlHeight < ShortControlHeightThreshold)
            return true;
        return false;
    }

    /// <summary>
    /// Caps the footer so that the header, 96 of margins and the 156 grid floor still fit, but
    /// never lets it drop below 100. For example, 600 available with a 100 header gives 600-100-96
    /// = 404 remaining, 404-156 = 248, so the result is min(118, 248) = 118. For 400 available,
    /// ultra-short with an 88 header, the result is max(100, 60) = 100.
    /// </summary>
    private static double ResolveCompactFooterHeight(double availableHeight, double headerMax, bool ultraShort)
    {
        var compactFooter = ultraShort ? UltraCompactFooterHeight : CompactFooterHeight;
        if (availableHeight <= 1)
            return compactFooter;

        // Subtract header and outer margins, then keep room for the grid minimum.
        var remaining = availableHeight - headerMax - 96d;
        var maxFooter = Math.Max(UltraCompactFooterHeight, remaining - MinVisibleItemsHeight);
        return Math.Min(compactFooter, maxFooter);
    }

    private static void ApplyFooterHeights(UserControl entryControl, double footerHeight)
    {
        // Summary panel inside a shared footer Grid: cap the grid and each of its panels.
        if (entryControl.FindName("SummaryPanelBorder") is FrameworkElement summaryBorder &&
            summaryBorder.Parent is Grid footerGrid)
        {
            // In this layout every child of the shared footer grid gets the same fixed height, so
            // the panels line up. The early return skips the lookup of separately named panels
            // below.
            SetIfChanged(footerGrid, FrameworkElement.MaxHeightProperty, footerHeight);

            foreach (UIElement child in footerGrid.Children)
            {
                if (child is not FrameworkElement panel)
                    continue;

                SetIfChanged(panel, FrameworkElement.MinHeightProperty, footerHeight);
                SetIfChanged(panel, FrameworkElement.MaxHeightProperty, footerHeight);
                EnsureScrollableOverflow(panel);
            }

            return;
        }

        // Otherwise: sibling bordered panels capped directly.
        string[] panelNames =
        [
            "LevyPanelBorder",
            "SummaryPanelBorder",
            "FooterReservedBorder",
            "TotalsPanelBorder",
        ];

        // Each name is optional; screens that use separate bordered panels get each one that
        // exists pinned to the footer height.
        foreach (var panelName in panelNames)
        {
            if (entryControl.FindName(panelName) is not FrameworkElement panel)
                continue;

            SetIfChanged(panel, FrameworkElement.MinHeightProperty, footerHeight);
            SetIfChanged(panel, FrameworkElement.MaxHeightProperty, footerHeight);
            EnsureScrollableOverflow(panel);
        }

        // The levy grid's direct parent is pinned as well, so a wrapper around the grid cannot
        // grow past the footer height.
        if (entryControl.FindName("LevyLinesGrid") is FrameworkElement levyGridPanel &&
            levyGridPanel.Parent is FrameworkElement levyPanel)
        {
            SetIfChanged(levyPanel, FrameworkElement.MinHeightProperty, footerHeight);
            SetIfChanged(levyPanel, FrameworkElement.MaxHeightProperty, footerHeight);
        }
    }

    /// <summary>
    /// Summary borders wrap a Grid — clip overflow but allow the inner grid to scroll.
    /// </summary>
    private static void EnsureScrollableOverflow(FrameworkElement panel)
    {
        // A Border that already wraps a ScrollViewer is left unchanged. Other Borders whose child
        // is not a DataGrid get clipped, and elements that are not Borders are never touched.
        if (panel is Border { Child: ScrollViewer })
            return;

        if (panel is Border { Child: FrameworkElement child } &&
            child is not ScrollViewer and not DataGrid)
        {
            panel.ClipToBounds = true;
        }
    }

    private static void SetIfChanged(FrameworkElement element, DependencyProperty property, double value)
    {
        // MaxHeight defaults to positive infinity, which is still a double but never within 0.5,
        // so the first call always sets the value.
        if (element.GetValue(property) is double current && Math.Abs(current - value) < 0.5)
            return;

        element.SetValue(property, value);
    }

    /// <summary>
    /// Returns the height actually given to the items grid. A host that is not a Grid returns its
    /// own height. Otherwise the code reads the ActualHeight of the grid row that holds the items
    /// grid, or its host when the host sits inside an outer Grid. It falls back to the host's
    /// height, and returns 0 when the parent is not a FrameworkElement.
    /// </summary>
    private static double GetAllocatedItemsHeight(DataGrid itemsGrid)
    {
        if (itemsGrid.Parent is not FrameworkElement itemsHost)
            return 0;

        if (itemsHost is not Grid && itemsHost.ActualHeight > 1)
            return itemsHost.ActualHeight;

        var rowHost = itemsHost as Grid ??
                      itemsHost.Parent as Grid;
        // When the host is a Grid, the items grid's own Grid.Row picks the row; otherwise the
        // host's row in the outer Grid does.
        var gridElement = itemsHost is Grid ? itemsGrid : itemsHost;
        if (rowHost is null)
            return itemsHost.ActualHeight;

        var row = Grid.GetRow(gridElement);
        if (row >= 0 && row < rowHost.RowDefinitions.Count)
        {
            var rowActual = rowHost.RowDefinitions[row].ActualHeight;
            if (rowActual > 1)
                return rowActual;
        }

        return itemsHost.ActualHeight;
    }
}
