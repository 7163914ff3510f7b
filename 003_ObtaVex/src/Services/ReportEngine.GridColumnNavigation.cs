/*
 * Gives report DataGrids a fixed selection look and makes Tab or Shift+Tab cycle through the
 * visible columns of the current row. Apply rebuilds the highlight brushes, row style and cell
 * style on every call. It hooks the key and current-cell handlers only once per grid, guarded by
 * an attached flag. On Tab, the key handler picks the next column by display order, sets the
 * current cell and scrolls to it. It then queues FocusCurrentCell at Loaded priority, and the
 * current-cell handler queues the same step whenever the grid already holds keyboard focus.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using System.Windows;
using System.Windows.Controls;
using Wpf = System.Windows.Media;

namespace ObtaVex.Services;

public partial class ReportEngine : IReportEngine
{
}

public static class ReportGridColumnNavigation
{
    /// <summary>
    /// These brushes are frozen once and shared by every grid that Apply styles.
    /// </summary>
    private static readonly Wpf.Brush SelectedBrush = Freeze(232, 240, 254);
    private static readonly Wpf.Brush ActiveBrush = Freeze(255, 243, 196);
    private static readonly Wpf.Brush TextBrush = Freeze(23, 43, 58);
    private static readonly Wpf.Brush FocusBorder = Freeze(230, 126, 34);
    /// <summary>
    /// Marks a grid whose handlers are already attached, so that calling Apply again restyles it
    /// without subscribing the handlers a second time.
    /// </summary>
    private static readonly DependencyProperty AttachedProperty = DependencyProperty.RegisterAttached(
        "HasReportColumnNavigation",
        typeof(bool),
        typeof(ReportGridColumnNavigation),
        new PropertyMetadata(false));

    public static void Apply(DataGrid grid)
    {
        // Overriding the system highlight keys in the grid's own resources keeps the selection
        // colors the same whether or not the grid has focus.
        grid.Resources[SystemColors.HighlightBrushKey] = SelectedBrush;
        grid.Resources[SystemColors.HighlightTextBrushKey] = TextBrush;
        grid.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = SelectedBrush;
        grid.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = TextBrush;

        Style rowStyle = new(typeof(DataGridRow));
        rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, TextBrush));
        Trigger selectedRowTrigger = new()
        {
            Property = DataGridRow.IsSelectedProperty,
            Value = true
        };
        selectedRowTrigger.Setters.Add(new Setter(Control.BackgroundProperty, SelectedBrush));
        selectedRowTrigger.Setters.Add(new Setter(Control.ForegroundProperty, TextBrush));
        selectedRowTrigger.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        rowStyle.Triggers.Add(selectedRowTrigger);
        grid.RowStyle = rowStyle;

        Style cellStyle = new(typeof(DataGridCell));
        cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 8, 4)));
        cellStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, TextBrush));

        Trigger selectedCellTrigger = new()
        {
            Property = DataGridCell.IsSelectedProperty,
            Value = true
        };
        selectedCellTrigger.Setters.Add(new Setter(Control.BackgroundProperty, SelectedBrush));
        selectedCellTrigger.Setters.Add(new Setter(Control.ForegroundProperty, TextBrush));
        cellStyle.Triggers.Add(selectedCellTrigger);

        // Only a cell that is selected and holds keyboard focus gets the amber background and the
        // 2-pixel orange border. This trigger is added after the selected-cell trigger, so its
        // setters win when both triggers match.
        MultiTrigger activeCellTrigger = new();
        activeCellTrigger.Conditions.Add(new Condition(UIElement.IsKeyboardFocusWithinProperty, true));
        activeCellTrigger.Conditions.Add(new Condition(DataGridCell.IsSelectedProperty, true));
        activeCellTrigger.Setters.Add(new Setter(Control.BackgroundProperty, ActiveBrush));
        activeCellTrigger.Setters.Add(new Setter(Control.ForegroundProperty, TextBrush));
        activeCellTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, FocusBorder));
        activeCellTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
        cellStyle.Triggers.Add(activeCellTrigger);
        grid.CellStyle = cellStyle;

        if ((bool)grid.GetValue(AttachedProperty))
            return;

        grid.SetValue(AttachedProperty, true);
        grid.PreviewKeyDown += OnPreviewKeyDown;
        grid.CurrentCellChanged += OnCurrentCellChanged;
    }

    private static void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only an unhandled Tab is taken over. Other keys, and Tab with Ctrl or Alt, keep the
        // grid's default handling.
        if (sender is not DataGrid grid || e.Handled || e.Key != System.Windows.Input.Key.Tab)
            return;

        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        if (modifiers != System.Windows.Input.ModifierKeys.None &&
            modifiers != System.Windows.Input.ModifierKeys.Shift)
            return;

        // Hidden columns are skipped, and ordering by DisplayIndex makes Tab follow the on-screen
        // order after columns are reordered.
        var columns = grid.Columns
            .Where(column => column.Visibility == Visibility.Visible)
            .OrderBy(column => column.DisplayIndex)
            .ToList();
        var item = grid.SelectedItem ?? grid.CurrentItem;
        // With fewer than two visible columns or no row there is nowhere to move, so the default
        // Tab behavior is kept.
        if (columns.Count < 2 || item is null)
            return;

        var currentIndex = columns.IndexOf(grid.CurrentColumn);
        var reverse = System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift;
        // Adding Count-1 steps back one place modulo Count. With 4 columns, Shift+Tab from index 0
        // gives (0+3)%4 = 3, and Tab from index 3 gives (3+1)%4 = 0. If the current column is not
        // among the visible ones, Tab starts at the first column and Shift+Tab at the last.
        var nextIndex = currentIndex < 0
            ? (reverse ? columns.Count - 1 : 0)
            : (currentIndex + (reverse ? columns.Count - 1 : 1)) % columns.Count;
        var target = new DataGridCellInfo(item, columns[nextIndex]);

        grid.CurrentCell = target;
        grid.ScrollIntoView(item, columns[nextIndex]);
        // Focus is deferred because the target cell's container may not exist until the layout
        // after ScrollIntoView.
        grid.Dispatcher.BeginInvoke(new Action(() => FocusCurrentCell(grid)), System.Windows.Threading.DispatcherPriority.Loaded);
        // Marking the key handled stops the default Tab from moving focus out of the grid.
        e.Handled = true;
    }

    private static void OnCurrentCellChanged(object? sender, EventArgs e)
    {
        // Focus is moved only when it is already inside the grid, so current-cell changes made in
        // code do not pull focus from other controls.
        if (sender is DataGrid grid && grid.IsKeyboardFocusWithin)
            grid.Dispatcher.BeginInvoke(new Action(() => FocusCurrentCell(grid)), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static void FocusCurrentCell(DataGrid grid)
    {
        var item = grid.SelectedItem ?? grid.CurrentItem;
        if (item is null)
            return;

        // GetCellContent yields null when the cell is not realized, and then nothing is focused.
        var content = grid.CurrentColumn?.GetCellContent(item);
        if (content is null)
            return;

        // The walk goes up from the content element to its DataGridCell container, the element
        // whose focus turns on the active-cell trigger.
        for (DependencyObject? current = content; current is not null; current = Wpf.VisualTreeHelper.GetParent(current))
        {
            if (current is DataGridCell cell)
            {
                cell.Focus();
                return;
            }
        }
    }

    private static Wpf.Brush Freeze(byte r, byte g, byte b)
    {
        Wpf.SolidColorBrush brush = new(Wpf.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
