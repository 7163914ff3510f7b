/*
 * Wires keyboard navigation and F1 lookups for a voucher entry screen. It maps header keys to
 * controls and hands that map to the header navigation helper with a default tab order, and
 * finishing the header moves focus into the items grid. In the grid, Enter and Up step through the
 * caller's editable columns, wrapping across rows and asking the caller for a blank line at the
 * end. F1 opens HSN, GST or account pickers and passes the choice back through callbacks. Line
 * values for those pickers are read by reflection on property names.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>Shared keyboard wiring for Debit Note, Credit Note and Purchase Expense vouchers.</summary>
public static class AccountVoucherEntryNavigationHelper
{
    /// <summary>
    /// Grid column headers in the order Enter and Up visit them; matching is case-insensitive, and
    /// the first entry is where focus lands on a new row.
    /// </summary>
    public static readonly string[] CreditDebitNoteEditableColumns = { "HSN", "Description", "Qty", "Rate", "Disc %", "Disc Amt", "GST%" };
    public static readonly string[] PurchaseExpenseEditableColumns = { "Account", "HSN/SAC", "Description", "Qty", "Rate", "Disc %", "Disc Amt", "GST%" };

    /// <summary>
    /// Default header settings whose keys match the keys BuildHeaderMap uses; they go to
    /// GetOrderedHeaderTabFields together with the map.
    /// </summary>
    private static readonly EntryFieldSetting[] DefaultHeaderSettings =
    {
        new() { Key = "Date", TabOrder = 1, IsVisible = true, TabStop = true },
        new() { Key = "PartyDocNo", TabOrder = 2, IsVisible = true, TabStop = true },
        new() { Key = "Series", TabOrder = 3, IsVisible = true, TabStop = true },
        new() { Key = "Party", TabOrder = 4, IsVisible = true, TabStop = true },
        new() { Key = "Type", TabOrder = 5, IsVisible = true, TabStop = true },
        new() { Key = "GST", TabOrder = 6, IsVisible = true, TabStop = true },
        new() { Key = "RCM", TabOrder = 7, IsVisible = true, TabStop = true },
        new() { Key = "Payment", TabOrder = 8, IsVisible = true, TabStop = true }
    };

    /// <summary>
    /// Required members are controls every screen has; nullable controls are optional header fields
    /// and stay out of the map when null, and the callbacks let each screen apply picks to its own
    /// line type.
    /// </summary>
    public sealed class WireOptions
    {
        public required UserControl Root { get; init; }
        public required MasterDbContext MasterContext { get; init; }
        public required TextBox DateText { get; init; }
        public required TextBox PartyDocNoText { get; init; }
        public required ComboBox SeriesCombo { get; init; }
        public required ComboBox PartyCombo { get; init; }
        public ComboBox? TypeCombo { get; init; }
        public CheckBox? GstApplicableCheck { get; init; }
        public CheckBox? RcmCheck { get; init; }
        public ComboBox? PaymentModeCombo { get; init; }
        public required DataGrid ItemsGrid { get; init; }
        public required string[] EditableColumns { get; init; }
        /// <summary>
        /// Returns the row object that F1 lookups read from and pass to the callbacks; when it
        /// returns null, F1 in the grid is left unhandled.
        /// </summary>
        public required Func<object?> GetCurrentLine { get; init; }
        public Action<object, string?>? OnHsnPicked { get; init; }
        public Action<object, decimal>? OnGstPicked { get; init; }
        public Action<object, int, string?>? OnExpenseAccountPicked { get; init; }
        /// <summary>
        /// Called before focus enters the grid and when Enter leaves the last column of the last
        /// row, so there is a row to focus.
        /// </summary>
        public Action? EnsureBlankLine { get; init; }
    }

    public static void Wire(WireOptions options)
    {
        var headerMap = BuildHeaderMap(options);
        // ItemsSource is checked once, here; the series combo's tab stop is not revisited later in
        // this class.
        ApplySeriesTabStop(options.SeriesCombo);
        TransactionFieldInputHelper.AttachDateField(options.DateText);

        // One selection service is shared by the party help closure and every grid F1 lookup.
        var selectionService = new MasterSelectionService(options.MasterContext, new ThemeService());

        void ShowPartyHelp()
        {
            var selected = selectionService.ShowEntityHelp<Party>(
                "Select Party",
                q => q.Where(p => p.IsActive).OrderBy(p => p.Name),
                string.IsNullOrWhiteSpace(options.PartyCombo.Text) ? null : options.PartyCombo.Text.Trim(),
                options.PartyCombo.SelectedValue as int?,
                "Party",
                masterEditKey: "Party");
            if (selected != null)
                options.PartyCombo.SelectedValue = selected.Id;
        }

        void OpenSeriesDropDown()
        {
            // With zero or one series, or an ItemsSource that is not an IList, the dropdown stays
            // closed because there is nothing to choose.
            if (options.SeriesCombo.ItemsSource is not System.Collections.IList items || items.Count <= 1)
                return;
            options.SeriesCombo.IsDropDownOpen = true;
            options.SeriesCombo.Focus();
        }

        AutoHelpService.AttachAutoHelp(
            options.PartyCombo,
            ShowPartyHelp,
            () => options.PartyCombo.SelectedValue as int?);
        AutoHelpService.AttachAutoHelp(
            options.SeriesCombo,
            OpenSeriesDropDown,
            () => options.SeriesCombo.SelectedValue as int?);

        // Passed to the header helper so these two controls can open their lookups from function
        // keys.
        var openOnFunctionKeys = new Dictionary<FrameworkElement, Action>
        {
            [options.PartyCombo] = ShowPartyHelp,
            [options.SeriesCombo] = OpenSeriesDropDown
        };

        // Distinct keeps a control mapped under two keys from getting the handler twice; F1 is
        // handled here only for series and party, and on any other header control the key passes
        // on.
        foreach (var element in headerMap.Values.Distinct())
        {
            element.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.F1)
                    return;

                if (element == options.SeriesCombo)
                {
                    e.Handled = true;
                    OpenSeriesDropDown();
                    return;
                }

                if (element == options.PartyCombo)
                {
                    e.Handled = true;
                    ShowPartyHelp();
                }
            };
        }

        TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
            headerMap,
            () => TransactionEntryHeaderNavigationHelper.GetOrderedHeaderTabFields(
                headerMap,
                DefaultHeaderSettings,
                TransactionEntryHeaderNavigationHelper.AcceptMultiSeriesOnly),
            openOnFunctionKeys,
            () => MoveToItemsGrid(options)
        );

        options.ItemsGrid.PreviewKeyDown += (_, e) => HandleGridPreviewKeyDown(options, selectionService, e);
        // Only numeric columns get their editor prepared; HSN, description and account editors are
        // left as the grid builds them.
        options.ItemsGrid.PreparingCellForEdit += (_, e) =>
        {
            if (e.EditingElement is not TextBox tb)
                return;

            var header = e.Column.Header?.ToString() ?? string.Empty;
            if (header == "Qty" || header == "Rate" || header == "Disc %" || header == "Disc Amt" || header == "GST%")
                TransactionFieldInputHelper.PrepareGridEditorTextBox(tb, false);
        };

        TransactionEntryInitialFocusHelper.FocusHeader(options.Root, () => new UIElement[] { options.DateText });
    }

    /// <summary>
    /// Keys are case-insensitive, and optional controls join only when supplied, so absent fields
    /// never take part in tab order.
    /// </summary>
    private static Dictionary<string, FrameworkElement> BuildHeaderMap(WireOptions options)
    {
        var map = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
        {
            ["Date"] = options.DateText,
            ["PartyDocNo"] = options.PartyDocNoText,
            ["Series"] = options.SeriesCombo,
            ["Party"] = options.PartyCombo
        };

        if (options.TypeCombo != null)
            map["Type"] = options.TypeCombo;

        if (options.GstApplicableCheck != null)
            map["GST"] = options.GstApplicableCheck;
        if (options.RcmCheck != null)
            map["RCM"] = options.RcmCheck;
        if (options.PaymentModeCombo != null)
            map["Payment"] = options.PaymentModeCombo;

        return map;
    }

    private static void ApplySeriesTabStop(ComboBox seriesCombo)
    {
        if (seriesCombo.ItemsSource is System.Collections.IList items && items.Count <= 1)
            seriesCombo.IsTabStop = false;
    }

    private static void MoveToItemsGrid(WireOptions options)
    {
        options.EnsureBlankLine?.Invoke();
        // Focus is queued at Input priority so it runs after the current key handling; if the grid
        // still has no rows, only the grid itself gets focus.
        options.Root.Dispatcher.BeginInvoke(() =>
        {
            options.ItemsGrid.Focus();
            if (options.ItemsGrid.Items.Count > 0)
            {
                options.ItemsGrid.SelectedIndex = 0;
                TransactionEntryUiHelper.FocusDataGridCell(options.ItemsGrid, 0, options.EditableColumns[0]);
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Enter and Up are always marked handled, so the grid's own row movement never runs for them;
    /// F1 is handled only when a current line exists.
    /// </summary>
    private static void HandleGridPreviewKeyDown(WireOptions options, MasterSelectionService selectionService, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            HandleGridEnter(options);
            return;
        }

        if (e.Key == Key.Up)
        {
            e.Handled = true;
            HandleGridUp(options);
            return;
        }

        if (e.Key != Key.F1)
            return;

        var cell = options.ItemsGrid.CurrentCell;
        var column = cell.Column?.Header?.ToString() ?? string.Empty;
        var line = options.GetCurrentLine();
        if (line is null)
            return;

        e.Handled = true;

        // StartsWith matches both "HSN" and "HSN/SAC", and the GST branch below matches "GST%".
        if (column.StartsWith("HSN", StringComparison.OrdinalIgnoreCase))
        {
            var hsn = selectionService.ShowSelectionWindow<HSN>(
                "Select HSN/SAC",
                MasterSelectionService.GetHSNColumns(),
                q => q.Where(h => h.IsActive),
                GetLineString(line, "HSNCode"));
            if (hsn != null)
                options.OnHsnPicked?.Invoke(line, hsn.Code);
        }
        else if (column.StartsWith("GST", StringComparison.OrdinalIgnoreCase))
        {
            var tax = selectionService.ShowSelectionWindow<Tax>(
                "Select GST %",
                MasterSelectionService.GetTaxColumns(),
                q => q.Where(t => t.IsActive));
            if (tax != null)
                options.OnGstPicked?.Invoke(line, tax.Rate);
        }
        else if (column.Equals("Account", StringComparison.OrdinalIgnoreCase))
        {
            var selected = AccountMasterHelp.PickPartyOrLedger(
                options.MasterContext,
                GetLineString(line, "ExpenseAccountName"),
                GetLineInt(line, "ExpenseAccountId"),
                settingsKey: "ExpenseAccount");
            // A result whose Party is null triggers no callback, so the line keeps its account.
            if (selected?.Party != null)
                options.OnExpenseAccountPicked?.Invoke(line, selected.Party.Id, selected.Party.Name);
        }
    }

    private static void HandleGridEnter(WireOptions options)
    {
        // Committing first pushes the edited value into the line before focus moves.
        options.ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        var cell = options.ItemsGrid.CurrentCell;
        if (cell.Column == null)
            return;

        var header = cell.Column.Header?.ToString() ?? string.Empty;
        var rowIndex = options.ItemsGrid.Items.IndexOf(cell.Item);
        // Falls back to SelectedIndex when the current item is not in Items; with neither
        // available, Enter does nothing beyond being swallowed.
        if (rowIndex < 0)
            rowIndex = options.ItemsGrid.SelectedIndex;
        if (rowIndex < 0)
            return;

        // Trace with the credit/debit columns: Enter on "Rate" (index 3) moves to "Disc %"; on
        // "GST%" (index 6, the last) it moves to "HSN" of the next row; a header not in the list
        // (index -1) falls through to the last line and returns to "HSN" of the same row.
        var idx = Array.FindIndex(options.EditableColumns, c => c.Equals(header, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0 && idx < options.EditableColumns.Length - 1)
        {
            TransactionEntryUiHelper.FocusDataGridCell(options.ItemsGrid, rowIndex, options.EditableColumns[idx + 1]);
            return;
        }

        if (idx == options.EditableColumns.Length - 1)
        {
            if (rowIndex < options.ItemsGrid.Items.Count - 1)
            {
                TransactionEntryUiHelper.FocusDataGridCell(options.ItemsGrid, rowIndex + 1, options.EditableColumns[0]);
                return;
            }

            // On the last row, if EnsureBlankLine adds a row, Items.Count - 1 is that new row; if
            // nothing is added, focus returns to the first column of the same row.
            options.EnsureBlankLine?.Invoke();
            TransactionEntryUiHelper.FocusDataGridCell(options.ItemsGrid, options.ItemsGrid.Items.Count - 1, options.EditableColumns[0]);
            return;
        }

        TransactionEntryUiHelper.FocusDataGridCell(options.ItemsGrid, rowIndex, options.EditableColumns[0]);
    }

    private static void HandleGridUp(WireOptions options)
    {
        // Up moves one editable column left, wrapping from the first column to the last column of
        // the row above; for example, with the purchase expense columns, Up on "Account" in row 2
        // goes to "GST%" in row 1. On row 0 or on a column not in the list, nothing moves but the
        // key is still swallowed.
        options.ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        var cell = options.ItemsGrid.CurrentCell;
        if (cell.Column == null)
            return;

        var header = cell.Column.Header?.ToString() ?? string.Empty;
        var rowIndex = options.ItemsGrid.Items.IndexOf(cell.Item);
        if (rowIndex < 0)
            return;

        var idx = Array.FindIndex(options.EditableColumns, c => c.Equals(header, StringComparison.OrdinalIgnoreCase));
        if (idx > 0)
        {
            TransactionEntryUiHelper.FocusDataGridCell(options.ItemsGrid, rowIndex, options.EditableColumns[idx - 1]);
            return;
        }

        if (idx == 0 && rowIndex > 0)
            TransactionEntryUiHelper.FocusDataGridCell(options.ItemsGrid, rowIndex - 1, options.EditableColumns[^1]);
    }

    /// <summary>
    /// A missing property or a null value gives null rather than an exception.
    /// </summary>
    private static string? GetLineString(object line, string propertyName)
        => line.GetType().GetProperty(propertyName)?.GetValue(line)?.ToString();

    /// <summary>
    /// Only a boxed int matches, which includes an int? holding a value; any other type or null
    /// gives null.
    /// </summary>
    private static int? GetLineInt(object line, string propertyName)
        => line.GetType().GetProperty(propertyName)?.GetValue(line) is int value ? value : null;
}
