/*
 * Enforces whole-number Qty/Free and rate entry in every DataGrid through class-level handlers:
 * typed or pasted '.' and ',' are blocked, cells entering edit are reformatted, and fractional
 * commits are cancelled. Register must run before grids load; each grid's Loaded then rebinds qty
 * and rate text columns to the display converters and attaches that grid's edit handlers. Both
 * policies are read per event, so a settings change applies to the next keystroke or edit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace ObtaVex.Services;

/// <summary>
/// Blocks decimal Qty/Free when <see cref="StockBillingSettings.AllowDecimalQtyAndFree"/> is off (pure DataGrid-wide guard).
/// </summary>
public static class QtyDecimalEntryGuard
{
    /// <summary>
    /// Set on the first Register call so later calls return early instead of adding duplicate class
    /// handlers.
    /// </summary>
    private static bool _registered;

    public static void Register()
    {
        if (_registered)
            return;
        _registered = true;

        EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnGridLoaded));
        // PreviewTextInput tunnels through the grid before it reaches the editing TextBox, so
        // marking it handled here drops the character; handledEventsToo keeps this running even
        // when something earlier already handled it.
        EventManager.RegisterClassHandler(typeof(DataGrid), UIElement.PreviewTextInputEvent,
            new TextCompositionEventHandler(OnPreviewTextInput), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(TextBox), DataObject.PastingEvent,
            new DataObjectPastingEventHandler(OnPasting), handledEventsToo: true);
    }

    private static void OnGridLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid)
            return;
        ApplyQtyFormats(grid);
        // These are plain CLR events on DataGrid, so each grid is hooked here; removing first keeps
        // a repeated Loaded from attaching the handlers twice.
        grid.PreparingCellForEdit -= OnPreparingCellForEdit;
        grid.PreparingCellForEdit += OnPreparingCellForEdit;
        grid.CellEditEnding -= OnCellEditEnding;
        grid.CellEditEnding += OnCellEditEnding;
    }

    public static void ApplyQtyFormats(DataGrid grid)
    {
        foreach (var column in grid.Columns)
        {
            if (column is not DataGridTextColumn text)
                continue;
            if (text.Binding is not Binding binding)
                continue;

            var path = binding.Path?.Path;
            var header = text.Header?.ToString();
            if (string.IsNullOrWhiteSpace(path))
                continue;
            if (!QtyDecimalPolicy.IsEnteredQtyOrFree(path)
                && !QtyDecimalPolicy.IsEnteredQtyOrFree(header)
                && !QtyDecimalPolicy.IsEnteredQtyOrFree(text.SortMemberPath))
                continue;

            // A column already on the qty converter with no StringFormat is skipped, so re-running
            // on the same grid changes nothing.
            if (binding.Converter is QtyDisplayConverter && string.IsNullOrEmpty(binding.StringFormat))
                continue;

            // Only path, mode (forced OneWay on read-only columns) and update trigger carry over;
            // the old StringFormat, converter and other binding settings are dropped.
            text.Binding = new Binding(path)
            {
                Mode = text.IsReadOnly ? BindingMode.OneWay : binding.Mode,
                UpdateSourceTrigger = binding.UpdateSourceTrigger,
                Converter = QtyDisplayConverter.Instance
            };
        }

        // Runs after the qty pass, so a column that also matches a rate name ends with the rate
        // converter.
        RateDecimalPolicy.ApplyGridFormats(grid);
    }

    private static void OnPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (e.EditingElement is not TextBox tb)
            return;

        // With decimals off the edit text is shown truncated, e.g. "12.7" becomes "12", so
        // committing without retyping commits 12.
        if (!QtyDecimalPolicy.AllowDecimals && IsQtyOrFreeColumn(e.Column))
        {
            TransactionFieldInputHelper.MarkWholeNumber(tb);
            if (TryParseDecimal(tb.Text, out var qty))
                tb.Text = QtyDecimalPolicy.Format(qty);
        }

        // Not an else: a column matching both qty and rate names gets both treatments. With 2
        // places "10.456" becomes "10.46".
        if (!IsRateColumn(e.Column))
            return;
        if (RateDecimalPolicy.Places == 0)
            TransactionFieldInputHelper.MarkWholeNumber(tb);
        if (TryParseDecimal(tb.Text, out var rate))
            tb.Text = RateDecimalPolicy.Format(rate);
    }

    private static void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox tb)
            return;
        var gridReference = FindGrid(tb);
        if (gridReference == null)
            return;

        if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText))
            return;
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string paste
            || (!paste.Contains('.') && !paste.Contains(',')))
            return;

        // The whole paste is cancelled, not filtered, so "1,000" into a whole-number Qty column is
        // refused; the column tested is the grid's current column.
        if (!QtyDecimalPolicy.AllowDecimals && IsQtyOrFreeColumn(gridReference.CurrentColumn))
        {
            e.CancelCommand();
            return;
        }

        if (RateDecimalPolicy.Places == 0 && IsRateColumn(gridReference.CurrentColumn))
            e.CancelCommand();
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not DataGrid grid)
            return;
        if (!e.Text.Contains('.') && !e.Text.Contains(','))
            return;

        if (!QtyDecimalPolicy.AllowDecimals && IsQtyOrFreeColumn(grid.CurrentColumn))
        {
            e.Handled = true;
            return;
        }

        if (RateDecimalPolicy.Places == 0 && IsRateColumn(grid.CurrentColumn))
            e.Handled = true;
    }

    private static void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || e.EditingElement is not TextBox tb)
            return;

        // Blank passes since TryParseEntry accepts it; a non-number or fraction cancels the commit
        // and keeps the cell in edit. Returning here skips the rate check.
        if (!QtyDecimalPolicy.AllowDecimals && IsQtyOrFreeColumn(e.Column))
        {
            if (!QtyDecimalPolicy.TryParseEntry(tb.Text, out _, out _))
                e.Cancel = true;
            return;
        }

        // Rate commits are checked only at zero places: "12.0" passes as it equals its truncation,
        // while "12.5" or non-numeric text cancels.
        if (RateDecimalPolicy.Places != 0 || !IsRateColumn(e.Column) || string.IsNullOrWhiteSpace(tb.Text))
            return;
        if (!TryParseDecimal(tb.Text, out var rate) || rate != decimal.Truncate(rate))
            e.Cancel = true;
    }

    /// <summary>
    /// Tries the current culture without group separators, then invariant culture with them; under
    /// a culture using comma for grouping, "1,000" fails the first parse and reads as 1000 on the
    /// second.
    /// </summary>
    private static bool TryParseDecimal(string? text, out decimal value) =>
        decimal.TryParse(text, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out value)
        || decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Fixed headers match first; for a column with a Binding its path alone decides, and
    /// SortMemberPath is used only otherwise.
    /// </summary>
    private static bool IsQtyOrFreeColumn(DataGridColumn? column)
    {
        if (column == null)
            return false;
        var header = column.Header?.ToString();
        if (header is "Qty" or "Free" or "Free Qty" or "Return Qty")
            return true;
        if (column is DataGridBoundColumn { Binding: Binding binding })
            return QtyDecimalPolicy.IsEnteredQtyOrFree(binding.Path?.Path);
        return QtyDecimalPolicy.IsEnteredQtyOrFree(column.SortMemberPath);
    }

    private static bool IsRateColumn(DataGridColumn? column) => RateDecimalPolicy.IsRateColumn(column);

    private static DataGrid? FindGrid(DependencyObject start)
    {
        for (var node = start; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is DataGrid grid)
                return grid;
        }

        return null;
    }
}
