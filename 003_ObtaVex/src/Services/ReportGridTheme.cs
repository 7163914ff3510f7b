/*
 * Sets up a WPF DataGrid for report display. Apply runs two grid helpers, then takes the row,
 * selection and border brushes either from fixed defaults or, when a palette is passed, from
 * ReportViewPaletteCatalog. The selection brushes are applied twice: as overrides of the system
 * highlight keys in the grid's resources, and inside newly built cell and row styles. Calling
 * Apply again replaces the earlier brushes and styles.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ObtaVex.Services;

public static class ReportGridTheme
{
    /// <summary>
    /// These default brushes are used when no palette is given; as static fields, one instance is
    /// shared by every grid themed without a palette.
    /// </summary>
    private static readonly Brush AlternatingRowBrush = new SolidColorBrush(Color.FromRgb(245, 248, 252));
    private static readonly Brush SelectedRowBrush = new SolidColorBrush(Color.FromRgb(21, 101, 192));
    private static readonly Brush InactiveSelectedRowBrush = new SolidColorBrush(Color.FromRgb(25, 118, 210));

    public static void Apply(DataGrid grid, ReportViewPalette? palette = null)
    {
        HelpWindowDisplayHelper.ApplyGridChrome(grid);
        // These helpers run before the assignments below, so any grid property they also set ends
        // up with the value assigned here.
        DataGridListVirtualization.Ensure(grid);

        var altRow = palette is null ? AlternatingRowBrush : ReportViewPaletteCatalog.Brush(palette.AlternatingRow);
        var selectedRow = palette is null ? SelectedRowBrush : ReportViewPaletteCatalog.Brush(palette.Selection);
        // With a palette, inactive selection uses the palette's Accent colour, not a separate
        // inactive-selection entry.
        var inactiveSelected = palette is null ? InactiveSelectedRowBrush : ReportViewPaletteCatalog.Brush(palette.Accent);

        grid.AlternatingRowBackground = altRow;
        // Row background stays white even with a palette, so only alternating rows and selection
        // follow the palette.
        grid.RowBackground = Brushes.White;
        grid.GridLinesVisibility = DataGridGridLinesVisibility.All;
        // Without a palette, a new border brush is created on every call, unlike the shared static
        // brushes.
        grid.BorderBrush = palette is null
            ? new SolidColorBrush(Color.FromRgb(224, 224, 224))
            : ReportViewPaletteCatalog.Brush(palette.Border);
        grid.BorderThickness = new Thickness(1);
        grid.FocusVisualStyle = null;
        grid.CanUserResizeColumns = true;
        grid.CanUserReorderColumns = true;
        grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        // These overrides are scoped to this grid and its descendants; highlight text is white in
        // both active and inactive states.
        grid.Resources[SystemColors.HighlightBrushKey] = selectedRow;
        grid.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
        grid.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = inactiveSelected;
        grid.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;
        // Both styles are built without BasedOn, so they replace any existing cell or row style
        // instead of extending it.
        grid.CellStyle = BuildCellStyle(selectedRow, inactiveSelected);
        grid.RowStyle = BuildRowStyle(selectedRow, inactiveSelected);
    }

    private static Style BuildCellStyle(Brush selectedRowBrush, Brush inactiveSelectedRowBrush)
    {
        var style = new Style(typeof(DataGridCell));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 8, 4)));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));

        var selected = new Trigger
        {
            Property = DataGridCell.IsSelectedProperty,
            Value = true
        };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, selectedRowBrush));
        selected.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        selected.Setters.Add(new Setter(Control.BorderBrushProperty, selectedRowBrush));
        style.Triggers.Add(selected);

        // This is added after the plain selected trigger, so when a cell is selected and focus is
        // outside the grid, both triggers match and the later one wins; the inactive brush is then
        // shown.
        var inactive = new MultiTrigger();
        inactive.Conditions.Add(new Condition(DataGridCell.IsSelectedProperty, true));
        inactive.Conditions.Add(new Condition(Selector.IsSelectionActiveProperty, false));
        inactive.Setters.Add(new Setter(Control.BackgroundProperty, inactiveSelectedRowBrush));
        inactive.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        inactive.Setters.Add(new Setter(Control.BorderBrushProperty, inactiveSelectedRowBrush));
        style.Triggers.Add(inactive);

        return style;
    }

    private static Style BuildRowStyle(Brush selectedRowBrush, Brush inactiveSelectedRowBrush)
    {
        var style = new Style(typeof(DataGridRow));

        var selected = new Trigger
        {
            Property = DataGridRow.IsSelectedProperty,
            Value = true
        };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, selectedRowBrush));
        selected.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        // SemiBold is set in both row triggers, so selected text keeps its weight when focus
        // leaves the grid.
        selected.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        style.Triggers.Add(selected);

        var inactive = new MultiTrigger();
        inactive.Conditions.Add(new Condition(DataGridRow.IsSelectedProperty, true));
        inactive.Conditions.Add(new Condition(Selector.IsSelectionActiveProperty, false));
        inactive.Setters.Add(new Setter(Control.BackgroundProperty, inactiveSelectedRowBrush));
        inactive.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        inactive.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        style.Triggers.Add(inactive);

        return style;
    }
}
