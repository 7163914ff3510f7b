/*
 * Handles keyboard and focus movement in the sales return (credit note) entry control, and
 * refreshes party, source-invoice and product details that the screen shows.
 * UserControl_PreviewKeyDown and ItemsGrid_PreviewKeyDown pass each key through an ordered chain
 * of handlers, and the first handler that claims the key ends the chain. Focus moves between the
 * header fields, the items grid and the footer through shared helpers, with this class supplying
 * callbacks such as FocusGridCell, AddNewItemRow and the help windows. Shared state ties the
 * methods together: _lastItemsGridRowIndex remembers the grid row to come back to,
 * _isHelpWindowOpen blocks a second series help window, and _altFocusShortcuts holds the
 * Alt+letter targets. WireKeyboardNavigation runs once per control, and BuildAltFocusShortcuts
 * should run after SeriesCombo has its items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.ViewModels;
using ObtaVex.Windows;

namespace ObtaVex.Windows;

public partial class SalesReturnEditControl
{
    private Dictionary<int, string> LoadProductNames(IEnumerable<int> productIds)
    {
        // The sequence is turned into a list once, so it can be counted and then used inside the
        // query; an empty input returns an empty map without opening a context.
        var ids = productIds.ToList();
        if (ids.Count == 0) return new Dictionary<int, string>();
        
        // The context lives only for this lookup and the rows are read untracked; ids that match
        // no product are simply absent from the result.
        using var masterContext = Master();
        return masterContext.Products
            .AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionary(p => p.Id, p => p.ItemName);
    }

    /// <summary>
    /// Same lookup pattern as LoadProductNames, but it maps each product id to its NoDiscount flag.
    /// </summary>
    private Dictionary<int, bool> LoadNoDiscountFlags(IEnumerable<int> productIds)
    {
        var ids = productIds.ToList();
        if (ids.Count == 0) return new Dictionary<int, bool>();
        
        using var masterContext = Master();
        return masterContext.Products
            .AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionary(p => p.Id, p => p.NoDiscount);
    }
    
    /// <summary>
    /// Any property change on any line, whatever the property, triggers a full totals
    /// recalculation.
    /// </summary>
    private void OnLinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RecalculateTotals();
    }

    /// <summary>
    /// Rebuilds the Alt+letter focus map from scratch on each call, so calling it again picks up a
    /// changed series list.
    /// </summary>
    private void BuildAltFocusShortcuts()
    {
        _altFocusShortcuts = new Dictionary<Key, UIElement>
        {
            [Key.P] = PartyCombo,
            [Key.D] = NoteDateText,
            [Key.E] = ReasonText,
            [Key.M] = RemarksText,
            [Key.I] = SourceInvoiceNoText,
            [Key.G] = ItemsGrid,
            [Key.L] = LevyLinesGrid,
        };
        // Alt+S is registered only when there is more than one series to choose from. With a
        // single series, or before ItemsSource is set, the combo gets no shortcut.
        if (SeriesCombo.ItemsSource is System.Collections.IList series && series.Count > 1)
            _altFocusShortcuts[Key.S] = SeriesCombo;
    }

    /// <summary>
    /// Brings focus back to a grid row, adding a blank row first if the grid is empty. By default
    /// it focuses the Batch column without opening help.
    /// </summary>
    private void ReturnToItemsGrid(string columnHeader = "Batch", bool openHelpsForNewLine = false)
    {
        if (_itemViewModels == null) return;
        if (_itemViewModels.Count == 0)
            AddNewItemRow();

        // The helper receives the grid, the remembered row and the last valid index. Its answer is
        // clamped below, because the remembered row may be stale after rows are deleted.
        var rowIndex = TransactionEntryFocusShortcuts.ResolveItemRowIndex(
            ItemsGrid,
            _lastItemsGridRowIndex,
            _itemViewModels.Count - 1);
        // Example with 3 rows: a resolved index of 5 becomes 2, and -1 becomes 0.
        if (rowIndex < 0) rowIndex = 0;
        if (rowIndex >= _itemViewModels.Count) rowIndex = _itemViewModels.Count - 1;

        // The chosen row is stored before activation, so the next return to the grid starts from
        // it.
        _lastItemsGridRowIndex = rowIndex;
        ActivateItemRow(rowIndex, openHelpsForNewLine, columnHeader);
    }

    /// <summary>
    /// Picks the action for a row. A row with no product gets product help or its Product cell. A
    /// product row with a blank batch opens batch help when helps are requested and a party is
    /// chosen. Otherwise the requested column gets focus.
    /// </summary>
    private void ActivateItemRow(int row, bool openHelps, string columnHeader = "Product")
    {
        if (_itemViewModels == null || row < 0 || row >= _itemViewModels.Count)
            return;

        var vm = _itemViewModels[row];
        if (vm.ProductId == 0)
        {
            if (openHelps)
                ShowProductHelpForRow(row);
            else
                FocusGridCell(row, "Product");
            return;
        }

        // Batch help needs all three conditions: helps requested, a party id above zero, and an
        // empty or whitespace BatchNo.
        if (openHelps && PartyCombo.SelectedValue is int pid && pid > 0
            && string.IsNullOrWhiteSpace(vm.BatchNo))
        {
            ShowBatchHelpForRow(row);
            return;
        }

        FocusGridCell(row, columnHeader);
    }

    /// <summary>
    /// The flag is set before the map check, so a call made while _headerFieldMap is null marks
    /// wiring as done and later calls do nothing.
    /// </summary>
    private void WireKeyboardNavigation()
    {
        if (_headerNavigationWired)
            return;
        _headerNavigationWired = true;

        if (_headerFieldMap == null)
            return;

        // Only Party and Series have master help windows; the header helper uses this map to open
        // them.
        var headerMasterHelpActions = new Dictionary<FrameworkElement, Action>
        {
            [PartyCombo] = ShowPartyHelp,
            [SeriesCombo] = ShowSeriesHelp,
        };

        // Distinct attaches one handler per element even when several map keys point to the same
        // element. F1 is marked handled on every header field, but only Series and Party open a
        // window.
        foreach (var element in _headerFieldMap.Values.Distinct())
        {
            element.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.F1) return;
                e.Handled = true;
                if (element == SeriesCombo)
                    ShowSeriesHelp();
                else if (element == PartyCombo)
                    ShowPartyHelp();
            };
        }

        // The header helper gets the field map, a provider of the visible fields in tab order, the
        // help actions, and MoveToItemsGrid as the step after the header.
        TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
            _headerFieldMap,
            GetVisibleHeaderFields,
            headerMasterHelpActions,
            MoveToItemsGrid);

        // Date input handling is attached to the note date box, and automatic help to both combos;
        // each help call is told the combo's current selected id.
        TransactionFieldInputHelper.AttachDateField(NoteDateText);
        AutoHelpService.AttachAutoHelp(PartyCombo, () => ShowPartyHelp(), () => PartyCombo.SelectedValue as int?);
        AutoHelpService.AttachAutoHelp(SeriesCombo, () => ShowSeriesHelp(), () => SeriesCombo.SelectedValue as int?);

        // On a party change, the party details and discounts are refreshed before totals are
        // recalculated, and then the history and party-product panels are told, when present.
        PartyCombo.SelectionChanged += (_, _) =>
        {
            UpdatePartyInfoDisplay();
            RecalculateTotals();
            _historyHost?.OnPartyChanged();
            _partyProductOrderHost?.OnPartyChanged();
        };
    }

    /// <summary>
    /// Returns an empty array while the field map or the field settings are not loaded, so header
    /// navigation then has nothing to move to.
    /// </summary>
    private UIElement[] GetVisibleHeaderFields()
    {
        if (_headerFieldMap == null || _headerFieldSettings == null)
            return Array.Empty<UIElement>();

        return TransactionEntryHeaderNavigationHelper.GetOrderedHeaderTabFields(
            _headerFieldMap,
            _headerFieldSettings,
            TransactionEntryHeaderNavigationHelper.AcceptMultiSeriesOnly);
    }

    /// <summary>
    /// Adds a blank row if needed, then defers the row choice to Background priority so the current
    /// key event and layout finish before focus lands in the grid.
    /// </summary>
    private void MoveToItemsGrid()
    {
        if (_itemViewModels == null) return;
        if (_itemViewModels.Count == 0)
            AddNewItemRow();

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The helper picks the preferred row from each line's product id, return quantity and
            // free quantity; that row becomes the remembered row and opens with helps enabled.
            var row = TransactionEntryItemRowHelper.ResolvePreferredEntryRowIndex(
                _itemViewModels,
                vm => vm.ProductId,
                vm => vm.ReturnQty,
                vm => vm.FreeQty);
            _lastItemsGridRowIndex = row;
            ActivateItemRow(row, openHelps: true, columnHeader: "Product");
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void FocusFirstHeaderField()
    {
        TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields);
    }

    /// <summary>
    /// The levy grid, summary, totals, toolbar and reserved border count as footer; the null fills
    /// a panel slot that this control does not have.
    /// </summary>
    private bool IsFocusInFooterArea()
    {
        var focused = Keyboard.FocusedElement as DependencyObject;
        return TransactionEntryExitHelper.IsFocusInTransactionFooterArea(
            focused,
            LevyLinesGrid,
            SummaryPanelBorder,
            null,
            TotalsPanelBorder,
            EditToolbar,
            FooterReservedBorder);
    }

    /// <summary>
    /// Grid and footer are ruled out first. Because EditToolbar is also in the footer list, focus
    /// in the toolbar never counts as header here.
    /// </summary>
    private bool IsFocusInHeaderArea()
    {
        if (IsFocusInItemsGrid() || IsFocusInFooterArea())
            return false;

        var focused = Keyboard.FocusedElement as DependencyObject;
        if (focused == null)
            return false;

        return TransactionEntryFocusShortcuts.IsFocusWithin(focused, PartyBlockBorder)
               || TransactionEntryFocusShortcuts.IsFocusWithin(focused, DocBlockBorder)
               || TransactionEntryFocusShortcuts.IsFocusWithin(focused, RefsBlockBorder)
               || TransactionEntryFocusShortcuts.IsFocusWithin(focused, RemarksPanel)
               || TransactionEntryFocusShortcuts.IsFocusWithin(focused, EditToolbar)
               || focused == PartyCombo
               || focused == NoteDateText
               || focused == ReasonText
               || focused == RemarksText
               || focused == SourceInvoiceNoText
               || focused == SeriesCombo;
    }

    /// <summary>
    /// The guard flag prevents a second series window while one is open. The finally block clears
    /// it even on the early return or an exception, and exceptions are caught and ignored.
    /// </summary>
    private void ShowSeriesHelp()
    {
        if (_isHelpWindowOpen) return;
        _isHelpWindowOpen = true;
        try
        {
            if (SeriesCombo.ItemsSource is not System.Collections.IList seriesList || seriesList.Count == 0) return;
            var theme = new ThemeService();
            using var context = CreateSelectionContext();
            var masterSelectionService = new MasterSelectionService(context, theme);
            // The series items are shown in the shared selection window; the result is null when
            // nothing is chosen or the choice is not a DocumentSeries.
            var selected = masterSelectionService.ShowSelectionWindow(
                "Select Series",
                seriesList.Cast<object>(),
                null, null, null, null, null, null,
                typeof(DocumentSeries), "DocumentSeries") as DocumentSeries;
            if (selected != null)
            {
                // A new series also regenerates the note number; focus returns to the first
                // visible header field whether or not a series was picked.
                SeriesCombo.SelectedValue = selected.Id;
                GenerateNoteNumber();
            }
            FocusFirstHeaderField();
        }
        catch (Exception) { }
        finally { _isHelpWindowOpen = false; }
    }

    /// <summary>
    /// With no party, a non-positive id or an unknown party, the display texts and both party
    /// discounts are reset and the GST type shows a dash.
    /// </summary>
    private void UpdatePartyInfoDisplay()
    {
        try
        {
            if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
                { PartyInfoText.Text = string.Empty; PartyBalanceText.Text = string.Empty; _partyDiscount1 = 0; _partyDiscount2 = 0; GstTypeText.Text = "—"; return; }
            using var masterContext = Master();
            // City is loaded with the party because the address line below uses its name.
            var party = masterContext.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == partyId);
            if (party == null)
                { PartyInfoText.Text = string.Empty; PartyBalanceText.Text = string.Empty; _partyDiscount1 = 0; _partyDiscount2 = 0; GstTypeText.Text = "—"; return; }
            _partyDiscount1 = party.Discount1;
            _partyDiscount2 = party.Discount2;
            // Update GST Type
            var isInterState = TransactionLevyFooterHelper.DetermineInterState(
                masterContext, partyId,
                App.Services.GetRequiredService<IFirmContextService>().GetActiveFirmGstin());
            GstTypeText.Text = isInterState ? "Inter-State" : "Local";
            // Only non-blank parts are joined. For example, an address "Shop 4", a city "Nagpur"
            // and no GSTIN give "Shop 4 | Nagpur".
            var addressParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(party.AddressLine1)) addressParts.Add(party.AddressLine1);
            if (party.City != null) addressParts.Add(party.City.Name);
            if (!string.IsNullOrWhiteSpace(party.GSTIN)) addressParts.Add($"GSTIN: {party.GSTIN}");
            PartyInfoText.Text = string.Join(" | ", addressParts);
            decimal balance = party.ClosingBalance;
            PartyBalanceText.Text = $"Ledger Bal: {MasterDisplayFormatService.FormatLedgerBalance(balance)}";
        }
        catch (Exception) { }
    }

    /// <summary>
    /// A blank invoice number unlinks the source invoice and clears its date. Otherwise the first
    /// invoice whose number equals the trimmed text is looked up in the year context.
    /// </summary>
    private async void SourceInvoiceNoText_LostFocus(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(SourceInvoiceNoText.Text))
        {
            _linkedSalesInvoiceId = null;
            SourceInvoiceDateText.Text = string.Empty;
            return;
        }

        using var context = Year();
        var invoice = await context.SalesInvoices.AsNoTracking()
            .FirstOrDefaultAsync(si => si.InvoiceNo == SourceInvoiceNoText.Text.Trim());
        // When no invoice matches, the link is cleared, the date text is left as it was, and the
        // status shows the text as typed.
        if (invoice == null)
        {
            StatusTextBlock.Text = $"Invoice '{SourceInvoiceNoText.Text}' not found.";
            _linkedSalesInvoiceId = null;
            return;
        }
        _linkedSalesInvoiceId = invoice.Id;

        // Set party
        using (var masterCtx = Master())
        {
            // The master context is scoped to this block only, and is disposed before the date is
            // set.
            TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, masterCtx, invoice.PartyId);
        }

        // Set date
        SourceInvoiceDateText.Text = DateEntryService.ToDisplayString(invoice.InvoiceDate);

        StatusTextBlock.Text = $"Party set from invoice {invoice.InvoiceNo}.";
    }

    /// <summary>
    /// The document id is _currentDocumentId when it is positive, else the loaded note's Id, else
    /// 0. For example, 0 and a note with Id 15 give 15. Without a note, the number is the trimmed
    /// text box value and the amount is 0.
    /// </summary>
    public void OpenAccountPostings()
    {
        var docId = _currentDocumentId > 0 ? _currentDocumentId : _creditNote?.Id ?? 0;
        TransactionAccountPostingLauncher.TryOpenForDocument(
            DocumentType.CreditNote,
            docId,
            _creditNote?.NoteNo ?? NoteNoText.Text?.Trim(),
            _creditNote?.NetAmount ?? 0m,
            false,
            this);
    }

    /// <summary>
    /// The order of the chain decides which meaning a key gets. For example, Alt+digit row jumps
    /// are tried before the Alt+letter map, and the party-product panel sees keys before F10,
    /// print, F6, Escape, F1 and F4.
    /// </summary>
    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (TransactionAccountPostingLauncher.TryHandlePostingKey(e, OpenAccountPostings))
            return;

        if (TryHandleRetailEnterKey(e))
            return;

        // Both Key and SystemKey are checked because WPF reports Alt combinations as Key.System,
        // with the real key in SystemKey.
        if (_isRetailMode && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) &&
            (e.Key == Key.P || e.SystemKey == Key.P))
        {
            e.Handled = true;
            UnlockRetailPartySelection();
            return;
        }

        if (_itemViewModels != null &&
            TransactionEntryFocusShortcuts.TryFocusItemRowByAltDigit(
                e,
                _itemViewModels.Count,
                row => ActivateItemRow(row, openHelps: false, columnHeader: "Product")))
            return;

        if (_altFocusShortcuts != null &&
            TransactionEntryFocusShortcuts.TryHandleAltFocus(e, _altFocusShortcuts))
            return;

        if (_partyProductOrderHost?.HandlePreviewKeyDown(e) == true)
            return;

        if (IsEntryShortcutHelpKey(e))
        {
            e.Handled = true;
            ShowEntryShortcutHelp();
            return;
        }

        if (KeyboardService.IsKey(e, Key.F10))
        {
            e.Handled = true;
            Save_Click(sender, new RoutedEventArgs());
            return;
        }

        if (TransactionEntryBillShortcuts.TryHandlePrintOrPreview(
                e,
                () => Print_Click(sender, new RoutedEventArgs()),
                () => Preview_Click(sender, new RoutedEventArgs())))
            return;

        // F6 toggles the history panel
        if (e.Key == Key.F6)
        {
            e.Handled = true;
            _historyHost?.TogglePanel();
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            HandleEscapeKey();
            return;
        }

        // F1 = Help
        if (e.Key == Key.F1)
        {
            // F1 inside the grid is left unhandled here, so the grid's own preview handler
            // receives it.
            if (!ItemsGrid.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                if (_isRetailMode && (PatientCodeText.IsKeyboardFocusWithin || PatientMobileText.IsKeyboardFocusWithin ||
                                      PatientNameText.IsKeyboardFocusWithin || PatientPlaceText.IsKeyboardFocusWithin))
                {
                    ShowRetailPatientHelp();
                    return;
                }
                if (_isRetailMode && DoctorNameText.IsKeyboardFocusWithin)
                {
                    ShowRetailDoctorHelp();
                    return;
                }
                // F1 outside the grid is marked handled even when the focused field has no help in
                // this branch.
                if (PartyCombo.IsKeyboardFocusWithin) { ShowPartyHelp(); return; }
            }
        }
        // F4 outside the Items Grid = Focus Item Grid
        else if (e.Key == Key.F4 && !ItemsGrid.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            // From the header, F4 goes to the last tab stop of the last line. From anywhere else,
            // it uses ReturnToItemsGrid with its Batch default.
            if (IsFocusInHeaderArea() && _itemViewModels != null)
            {
                TransactionEntryItemGridNavigationHelper.FocusLastItemLastTabStop(
                    _itemViewModels,
                    _editableGridColumns,
                    FocusGridCell,
                    AddNewItemRow);
            }
            else
            {
                ReturnToItemsGrid();
            }
        }
        // F4 within the Items Grid = Show Item Help
        else if (e.Key == Key.F4 && ItemsGrid.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            // Fallback order: the active row, then the remembered row, then the last row. For
            // example, with 4 rows and no usable row the result is 3; an empty list gives -1.
            var row = TransactionEntryItemGridHelpHelper.ResolveActiveRowIndex(ItemsGrid, GetCurrentRowIndex());
            if (row < 0) row = _lastItemsGridRowIndex;
            if (row < 0) row = (_itemViewModels?.Count ?? 1) - 1;
            ShowProductHelpForRow(row);
        }
        // Ctrl+Insert: Insert new row and open item help
        else if (e.Key == Key.Insert && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            InsertNewRowAndOpenProductHelp();
        }
        // Ctrl+D: Delete current row
        else if (KeyboardService.IsKey(e, Key.D) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            DeleteCurrentRow();
        }
    }

    /// <summary>
    /// Grid keys go first to the free-column scheme helper, then to the navigation helper. That
    /// helper is given a callback that focuses the last visible header field.
    /// </summary>
    private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Free column keys go to the shared claim-scheme helper.
        if (ItemsGrid.CurrentCell.Item is SalesReturnItemViewModel freeColVm
            && SalesSchemeGridHelper.TryHandleFreeColumnKey(
            e,
            ItemsGrid,
            freeColVm,
            _databaseManager,
            IsAutoFullSchemeEnabled(),
            Window.GetWindow(this),
            null,
            true))
        {
            return;
        }

        if (TransactionEntryItemGridNavigationHelper.TryHandlePreviewKeyDown(
                e,
                ItemsGrid,
                _editableGridColumns,
                FocusGridCell,
                () => GetVisibleHeaderFields().LastOrDefault()?.Focus()))
            return;

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            HandleGridEnterKey();
        }
        // F1/F4/F5 = Show Item Help
        else if (e.Key == Key.F1 || e.Key == Key.F4 || e.Key == Key.F5)
        {
            // With no current row, the last row is used; an empty list gives -1, which the
            // predicate below treats as a row without a product.
            var row = GetCurrentRowIndex();
            if (row < 0)
                row = (_itemViewModels?.Count ?? 1) - 1;

            // The predicate tells the helper whether a row index is in range and holds a product
            // with an id above zero. The help callbacks are the product and batch windows.
            TransactionEntryItemGridHelpHelper.TryHandleFunctionKey(
                e,
                ItemsGrid,
                row,
                r => r >= 0 && r < (_itemViewModels?.Count ?? 0) && _itemViewModels![r].ProductId > 0,
                ShowProductHelpForRow,
                ShowBatchHelpForRow);
        }
        // Insert: Insert new row and open item help
        else if (e.Key == Key.Insert)
        {
            e.Handled = true;
            InsertNewRowAndOpenProductHelp();
        }
        // Ctrl+D: Delete current row
        else if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            DeleteCurrentRow();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            HandleEscapeKey();
        }
    }

    // Enter in DataGrid: True Cell Edit Mode — each Enter moves to next cell
    private void HandleGridEnterKey()
    {
        // The row comes from the current cell's item, falling back to SelectedIndex. Without a
        // current column or a valid row, Enter does nothing beyond being marked handled.
        var cell = ItemsGrid.CurrentCell;
        if (cell.Column == null) return;
        int rowIndex = ItemsGrid.Items.IndexOf(cell.Item);
        if (rowIndex < 0) rowIndex = ItemsGrid.SelectedIndex;
        if (rowIndex < 0 || _itemViewModels == null || rowIndex >= _itemViewModels.Count)
            return;

        var vm = _itemViewModels[rowIndex];
        TransactionEntrySalesItemGridEnterHelper.HandleEnterKey(
            ItemsGrid,
            _editableGridColumns,
            rowIndex,
            vm.ProductId,
            vm.BatchNo,
            ShowProductHelpForRow,
            ShowBatchHelpForRow,
            FocusGridCell,
            () =>
            {
                // The new-line step adds a row and then opens product help on the new last index.
                AddNewItemRow();
                ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
            },
            true,
            true,
            !StockBillingSettings.HasLineQtyOrFree(vm.ReturnQty, vm.FreeQty));
    }

    /// <summary>
    /// Columns are matched by their key or header. A listed column, computed or product-bound,
    /// never enters edit mode.
    /// </summary>
    private void ItemsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        // Disable editing for specific columns
        var columnHeader = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
        if (columnHeader is "#" or "Product" or "GST Amt" or "Margin%" or "Pack" or "Source Inv" or "Source Inv Date"
            or "Amount" or "Net" or "NPR" or "EPR" or "MRP" or "Disc Amt"
            or "Sale Rate" or "Rate After Disc Rs" or "Rate After Disc1" or "Rate After Disc2" or "Rate After Disc4")
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Only TextBox editors for the Expiry column and the numeric entry columns are prepared; any
    /// other editor is left untouched.
    /// </summary>
    private void ItemsGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (e.EditingElement is not TextBox textBox)
            return;

        var columnHeader = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
        var isDateColumn = columnHeader == "Expiry";
        var isNumericColumn = columnHeader is "Qty" or "Free" or "Rate" or "GST%" or "Disc1%" or "Disc2%" or "Disc4%" or "Disc Rs";
        if (!isDateColumn && !isNumericColumn)
            return;

        TransactionFieldInputHelper.PrepareGridEditorTextBox(textBox, isDateColumn);
        // The quantity before editing is recorded as a baseline for the scheme helper.
        if (columnHeader == "Qty" && e.Row.Item is SalesReturnItemViewModel qtyVm)
            SalesSchemeGridHelper.CaptureQtyEditBaseline(qtyVm, qtyVm.Qty);

        // Free cell inline editor: attach the claim-scheme keys directly to the editor.
        if (columnHeader == "Free" && e.Row.Item is SalesReturnItemViewModel freeVm)
        {
            // The inline Free editor gets the same scheme key handling, with the same arguments,
            // as the grid-level check in ItemsGrid_PreviewKeyDown.
            SalesSchemeGridHelper.AttachFreeColumnEditorKeys(
                textBox,
                ItemsGrid,
                freeVm,
                _databaseManager,
                IsAutoFullSchemeEnabled(),
                Window.GetWindow(this),
                null,
                true);
        }
    }

}
