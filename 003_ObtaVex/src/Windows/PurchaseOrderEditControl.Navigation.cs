/*
 * Drives keyboard navigation and focus for a purchase order entry control: moving through header
 * fields, F1 pickers, entering the item grid and handling keys inside it. WireKeyboardNavigation
 * hooks the header once, sends F1 to OpenHelpForFocusedField and hands MoveToItemsGrid to the
 * shared header helper as the way out of the header. MoveToItemsGrid and ReturnToItemsGrid pick a
 * row and pass it to ActivateItemRow, which uses FocusGridCell. SetupItemsGrid builds the row view
 * models and subscribes so that adding, removing or editing a line recalculates totals and
 * renumbers rows. ItemsGrid_PreviewKeyDown tries its handlers in a fixed order, and the first one
 * that handles the key ends processing.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfText = System.Windows.Documents;
using WpfGraphics = System.Windows.Media;
using WpfData = System.Windows.Data;
using WpfAutomation = System.Windows.Automation;
using ObtaVex.Views.Reports;

namespace ObtaVex.Windows
{
    public partial class PurchaseOrderEditControl : UserControl, ITransactionEntryDraftProvider
    {
        /// <summary>
        /// Lets the user pick a purchase order series, and shows the picker only when there are two
        /// or more active series. The _isHelpWindowOpen flag stops a second picker from opening
        /// while one is already showing.
        /// </summary>
        private void ShowSeriesHelp()
        {
            // The flag is set before any work and cleared in finally, so an exception in the query
            // or the picker still releases it.
            if (_isHelpWindowOpen) return;
            _isHelpWindowOpen = true;
            try
            {
                // Reads the active purchase order series sorted by prefix, without change
                // tracking, because the rows are only displayed and selected.
                var activeSeries = Year().DocumentSeries
                    .AsNoTracking()
                    .Where(s => s.IsActive && s.DocumentType == DocumentType.PurchaseOrder)
                    .OrderBy(s => s.Prefix)
                    .ToList();

                // With exactly one series it is selected directly, and with none the combo is left
                // unchanged. In both cases focus moves on without opening a window.
                if (activeSeries.Count <= 1)
                {
                    if (activeSeries.Count == 1)
                        SeriesCombo.SelectedItem = activeSeries[0];
                    FocusFirstHeaderField();
                    return;
                }

                // Each PropertyName names a DocumentSeries property that fills the matching picker
                // column. The widths are fixed pixel widths.
                var columns = new List<ColumnDefinition>
                {
                    new ColumnDefinition{Header="Prefix", PropertyName="Prefix", PropertyType=typeof(string), Width=new DataGridLength(100)},
                    new ColumnDefinition{Header="Suffix", PropertyName="Suffix", PropertyType=typeof(string), Width=new DataGridLength(80)},
                    new ColumnDefinition{Header="Pad Length", PropertyName="PadLength", PropertyType=typeof(int), Width=new DataGridLength(80)},
                    new ColumnDefinition{Header="Start No", PropertyName="StartNumber", PropertyType=typeof(int), Width=new DataGridLength(80)}
                };

                var theme = new ObtaVex.Services.ThemeService();
                // The picker gets its own context, which the using declaration disposes when the
                // try block ends.
                using var db = CreateSelectionContext();
                var selectionServ = new ObtaVex.Services.MasterSelectionService(db, theme);
                // The result comes back through an as cast, so a cancelled picker or a non-series
                // result gives null.
                var selected = selectionServ.ShowSelectionWindow("Select Series", activeSeries.Cast<object>(), columns) as DocumentSeries;

                if (selected != null)
                {
                    // The order number is generated again after the series changes, and then focus
                    // goes to the header.
                    SeriesCombo.SelectedValue = selected.Id;
                    GenerateOrderNumber();
                    FocusFirstHeaderField();
                }
                else if (activeSeries.Count > 0)
                {
                    // If the picker is cancelled, the first series by prefix is chosen as the
                    // default, and a number is still generated.
                    SeriesCombo.SelectedItem = activeSeries[0];
                    GenerateOrderNumber();
                    FocusFirstHeaderField();
                }
                else
                {
                    FocusFirstHeaderField();
                }
            }
            catch (Exception)
            {
                // Any failure is swallowed, and the user is left on the first header field.
                FocusFirstHeaderField();
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Parses the box through DateEntryService. It returns null both for text that does not
        /// parse and for accepted empty input. When a date is parsed, the box is rewritten with the
        /// canonical text so the user sees the normalized form.
        /// </summary>
        private static DateTime? TryGetOptionalDate(TextBox textBox)
        {
            if (!DateEntryService.TryParseOptional(textBox.Text, out var date, out var canonical))
                return null;
            if (date.HasValue)
                textBox.Text = canonical;
            return date;
        }

        /// <summary>
        /// Builds one view model per order line, with 1-based serial numbers (three items become 1,
        /// 2 and 3), and binds them to the grid. With no order loaded, the grid starts empty.
        /// </summary>
        private void SetupItemsGrid()
        {
            if (_purchaseOrder == null)
            {
                _itemViewModels = new ObservableCollection<PurchaseOrderItemViewModel>();
            }
            else
            {
                // An order whose Items is null is treated as having no lines.
                var items = _purchaseOrder.Items ?? new List<PurchaseOrderItem>();
                _itemViewModels = new ObservableCollection<PurchaseOrderItemViewModel>(
                    items.Select((item, idx) => new PurchaseOrderItemViewModel(item, _databaseManager)
                    {
                        SerialNo = idx + 1
                    })
                );
            }

            ItemsGrid.ItemsSource = _itemViewModels;
            // Editable column keys come from the saved grid settings for this entry type. When the
            // settings give none, the fixed list below is used.
            _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
                ItemsGrid, "PurchaseOrder", EntryGridSettingsKey);
            if (_editableGridColumns.Length == 0)
            {
                _editableGridColumns = new[]
                {
                    "Qty", "Free", "Rate",
                    "Disc1%", "Disc2%", "Disc4%",
                    "Disc Rs", "GST%",
                };
            }

            // Wire up CollectionChanged to track additions/removals
            _itemViewModels.CollectionChanged += (s, e) =>
            {
                // Runs on every add, remove or move. Totals are recalculated first and serial
                // numbers rewritten after. Rows added later get their own property handler here.
                RecalculateTotals();
                UpdateSerialNumbers();
                if (e.NewItems != null)
                {
                    foreach (PurchaseOrderItemViewModel item in e.NewItems)
                        item.PropertyChanged += (s2, e2) => RecalculateTotals();
                }
            };
            // Rows that already exist need the handler attached here, because CollectionChanged
            // only reports items added after this point.
            foreach (PurchaseOrderItemViewModel item in _itemViewModels)
                item.PropertyChanged += (s, e) => RecalculateTotals();
            // The footer summary and the history panel follow both selection changes and
            // current-cell changes, since moving between cells of the same row changes only the
            // current cell.
            ItemsGrid.SelectionChanged += (_, _) =>
            {
                RefreshFooterSummary();
                _historyHost?.OnGridLineFocus();
            };
            ItemsGrid.CurrentCellChanged += (_, _) =>
            {
                RefreshFooterSummary();
                _historyHost?.OnGridLineFocus();
            };
            ItemsGrid.GotKeyboardFocus += (_, _) => RefreshFooterSummary();
            // Deferred to Background priority so the footer refresh runs after focus has settled
            // on the element that received it.
            ItemsGrid.LostKeyboardFocus += (_, _) =>
                Dispatcher.BeginInvoke(new Action(RefreshFooterSummary), System.Windows.Threading.DispatcherPriority.Background);
            // Computes the initial totals for the lines that were loaded.
            RecalculateTotals();
        }

        /// <summary>
        /// Rewrites serial numbers as 1 to Count and refreshes the count label. For example,
        /// deleting the second of three rows leaves rows numbered 1 and 2 and shows "Items: 2".
        /// </summary>
        private void UpdateSerialNumbers()
        {
            if (_itemViewModels == null) return;
            for (int i = 0; i < _itemViewModels.Count; i++)
            {
                _itemViewModels[i].SerialNo = i + 1;
            }

            ItemCountText.Text = $"Items: {_itemViewModels.Count}";
        }

        /// <summary>
        /// Maps Alt-key letters to focus targets. Series is added only when the combo lists more
        /// than one series, and due date and salesman are added only while visible. The map
        /// reflects visibility at the time of the call, so it must be rebuilt if these change.
        /// </summary>
        private void BuildAltFocusShortcuts()
        {
            _altFocusShortcuts = new Dictionary<Key, UIElement>
            {
                [Key.P] = PartyCombo,
                [Key.D] = OrderDateText,
                [Key.M] = RemarksText,
                [Key.G] = ItemsGrid,
                [Key.L] = LevyLinesGrid,
            };
            if (SeriesCombo.ItemsSource is System.Collections.IList seriesList && seriesList.Count > 1)
                _altFocusShortcuts[Key.S] = SeriesCombo;
            if (DueDateText.Visibility == Visibility.Visible)
                _altFocusShortcuts[Key.U] = DueDateText;
            if (SalesmanPanel.Visibility == Visibility.Visible)
                _altFocusShortcuts[Key.N] = SalesmanCombo;
        }

        /// <summary>
        /// Returns focus to the grid, first adding a row if there is none so that a target always
        /// exists.
        /// </summary>
        private void ReturnToItemsGrid(string columnHeader = "Batch", bool openHelpsForNewLine = false)
        {
            if (_itemViewModels == null) return;

            if (_itemViewModels.Count == 0)
                AddNewItemRow();

            // The shared helper resolves a row from the last remembered index, with Count - 1 as
            // the fallback.
            int row = TransactionEntryFocusShortcuts.ResolveItemRowIndex(
                ItemsGrid, _lastItemsGridRowIndex, _itemViewModels.Count - 1);
            // The result is clamped to 0..Count-1. For example, a resolved 7 with 5 rows becomes
            // 4.
            if (row < 0) row = 0;
            if (row >= _itemViewModels.Count) row = _itemViewModels.Count - 1;

            _lastItemsGridRowIndex = row;
            ActivateItemRow(row, openHelpsForNewLine, columnHeader);
        }

        /// <summary>
        /// For a row with no product, either opens product help or focuses the Product cell.
        /// Otherwise it focuses the requested column. Out-of-range rows are ignored.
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

            if (openHelps && PartyCombo.SelectedValue is int pid && pid > 0
                && string.IsNullOrWhiteSpace(vm.BatchNo))
            {
                FocusGridCell(row, columnHeader);
                return;
            }

            FocusGridCell(row, columnHeader);
        }

        /// <summary>
        /// Ensures a row exists, then defers the row choice and focus to Background priority so
        /// they happen after the current header key event has finished.
        /// </summary>
        private void MoveToItemsGrid()
        {
            if (_itemViewModels == null) return;
            if (_itemViewModels.Count == 0) AddNewItemRow();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The preferred row is chosen from each line's product, quantity and free
                // quantity. Product help opens on it when it has no product.
                int row = TransactionEntryItemRowHelper.ResolvePreferredEntryRowIndex(
                    _itemViewModels,
                    vm => vm.ProductId,
                    vm => vm.Qty,
                    vm => vm.FreeQty);
                _lastItemsGridRowIndex = row;
                ActivateItemRow(row, openHelps: true, columnHeader: "Product");
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Passes the method group so the helper reads the visible header list at the moment it
        /// runs.
        /// </summary>
        private void FocusFirstHeaderField()
            => TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields);

        /// <summary>
        /// The footer area is the levy grid, summary border, net total and toolbar. The null
        /// arguments are slots this control does not fill.
        /// </summary>
        private bool IsFocusInFooterArea()
            => TransactionEntryExitHelper.IsFocusInTransactionFooterArea(
                Keyboard.FocusedElement as DependencyObject,
                LevyLinesGrid, SummaryPanelBorder, NetTotalText, null, EditToolbar, null);

        /// <summary>
        /// Focus counts as header only if it is outside both the grid and the footer and is on, or
        /// inside, a visible header field. Being inside covers, for example, the edit box of an
        /// editable combo.
        /// </summary>
        private bool IsFocusInHeaderArea()
        {
            if (IsFocusInItemsGrid()) return false;
            if (IsFocusInFooterArea()) return false;
            foreach (var field in GetVisibleHeaderFields())
            {
                if (Keyboard.FocusedElement == field ||
                    TransactionEntryFocusShortcuts.IsFocusWithin(Keyboard.FocusedElement as DependencyObject, field))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs only once. The flag is set before the map check, so a call made while the map is
        /// null is not retried later.
        /// </summary>
        private void WireKeyboardNavigation()
        {
            if (_headerNavigationWired) return;
            _headerNavigationWired = true;

            if (_headerFieldMap == null)
                return;

            var helpActions = new Dictionary<FrameworkElement, Action>
            {
                [PartyCombo] = ShowPartyHelp,
                [DivisionPick] = () => { DivisionPick.OpenPicker(); },
                [SalesmanCombo] = ShowSalesmanHelp,
                [SeriesCombo] = ShowSeriesHelp,
            };
            // Distinct keeps an element that appears under several keys from getting more than one
            // F1 handler. DivisionPick is skipped because its picker is opened through
            // helpActions.
            foreach (var element in _headerFieldMap.Values.Distinct())
            {
                if (ReferenceEquals(element, DivisionPick)) continue;
                element.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key == Key.F1)
                    {
                        // Marks F1 as handled before opening help, so handlers further along do
                        // not also react to it.
                        e.Handled = true;
                        OpenHelpForFocusedField(element);
                    }
                };
            }

            TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
                _headerFieldMap,
                GetVisibleHeaderFields,
                helpActions,
                MoveToItemsGrid);

            // Adds the shared date-entry behaviour to the order, due and period date boxes.
            TransactionFieldInputHelper.AttachDateField(OrderDateText);
            TransactionFieldInputHelper.AttachDateField(DueDateText);
            TransactionFieldInputHelper.AttachDateField(PeriodFromText);
            TransactionFieldInputHelper.AttachDateField(PeriodToText);
            EnsureDivisionPickerConfigured();

            // Enter in ratio → generate lines
            RatioText.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                GenerateSuggestedLines();
            };

            // Party auto-help reads the current selection through the lambda, so it sees later
            // changes.
            AutoHelpService.AttachAutoHelp(PartyCombo, () => ShowPartyHelp(),
                () => PartyCombo.SelectedValue as int?);
            // Dispatch and transport pickers are attached only if the combo is visible when wiring
            // runs. Each list comes from its history field, read at the time the picker opens.
            if (DispatchThroughCombo.Visibility == Visibility.Visible)
                ComboSelfHelpService.Attach(DispatchThroughCombo, () => _dispatchHistory, "Select Dispatch");
            if (TransportCombo.Visibility == Visibility.Visible)
                ComboSelfHelpService.Attach(TransportCombo, () => _transportHistory, "Select Transport");
            if (SalesmanPanel.Visibility == Visibility.Visible)
                AutoHelpService.AttachAutoHelp(SalesmanCombo, () => ShowSalesmanHelp(),
                    () => SalesmanCombo.SelectedValue as int?);

            // When the party changes, the party details, line discounts, due date and bill type
            // are updated. The credit check is awaited before divisions reload. With no party id,
            // divisions reload without auto-focus. Both hosts are told in either case.
            PartyCombo.SelectionChanged += async (s, ev) =>
            {
                UpdatePartyInfoDisplay();
                ApplyPartyDiscountsToLines();
                if (PartyCombo.SelectedValue is int partyId)
                {
                    TransactionEntryUiHelper.UpdateDueDateFromParty(
                        OrderDateText, DueDateText, partyId, Master);
                    ApplyPartyDefaultBillType(partyId);
                    await ValidatePartyCreditOnSelectionAsync(partyId);
                    ReloadSupplierDivisions(autoFocusIfMapped: true);
                }
                else
                {
                    ReloadSupplierDivisions(false);
                }

                _historyHost?.OnPartyChanged();
                _partyProductOrderHost?.OnPartyChanged();
            };

            // The due date depends on the order date and the party, so it is worked out again when
            // the date box loses focus.
            OrderDateText.LostFocus += (_, _) =>
            {
                if (PartyCombo.SelectedValue is int partyId)
                    TransactionEntryUiHelper.UpdateDueDateFromParty(
                        OrderDateText, DueDateText, partyId, Master);
            };
        }

        /// <summary>
        /// Returns an empty array until both the field map and the settings are loaded, so callers
        /// such as FocusFirstHeaderField then do nothing.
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
        /// Backward movement is allowed only when the caret is at position 0 with no selection.
        /// Non-editable combos, other controls, and editable combos whose text box is not found
        /// always allow it.
        /// </summary>
        private static bool CanMoveHeaderFieldBackward(object sender)
        {
            if (sender is TextBox tb)
                return tb.SelectionStart == 0 && tb.SelectionLength == 0;

            if (sender is ComboBox combo)
            {
                if (!combo.IsEditable)
                    return true;

                var editBox = FindEditableComboTextBox(combo);

                if (editBox != null)
                    return editBox.SelectionStart == 0 && editBox.SelectionLength == 0;
            }

            return true;
        }

        /// <summary>
        /// Forward movement is the mirror case. In a box holding "ABC", a caret at 3 allows moving
        /// on, while a caret at 1 keeps the arrow key inside the text.
        /// </summary>
        private static bool CanMoveHeaderFieldForward(object sender)
        {
            if (sender is TextBox tb)
                return tb.SelectionStart == tb.Text.Length && tb.SelectionLength == 0;

            if (sender is ComboBox combo)
            {
                if (!combo.IsEditable)
                    return true;

                var editBox = FindEditableComboTextBox(combo);

                if (editBox != null)
                    return editBox.SelectionStart == editBox.Text.Length && editBox.SelectionLength == 0;
            }

            return true;
        }

        /// <summary>
        /// Searches the combo's visual tree depth first and returns the first TextBox found. It
        /// returns null if the template has not produced one yet.
        /// </summary>
        private static TextBox FindEditableComboTextBox(ComboBox comboBox)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(comboBox); i++)
            {
                var child = VisualTreeHelper.GetChild(comboBox, i);
                if (child is TextBox directTextBox)
                    return directTextBox;

                var nested = FindEditableComboTextBoxChild<TextBox>(child);
                if (nested != null)
                    return nested;
            }

            return null;
        }

        /// <summary>
        /// A generic pre-order depth-first search that returns the first descendant of type T, or
        /// null.
        /// </summary>
        private static T FindEditableComboTextBoxChild<T>(DependencyObject parent)
            where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                    return typedChild;

                var nested = FindEditableComboTextBoxChild<T>(child);
                if (nested != null)
                    return nested;
            }

            return null;
        }

        /// <summary>
        /// Commits the row, then the cell, and ignores failures so that the refresh is still
        /// attempted. Items.Refresh then redraws the rows from the view models.
        /// </summary>
        private void SafeRefreshGrid()
        {
            try
            {
                ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            }
            catch { }
            try
            {
                ItemsGrid.Items.Refresh();
            }
            catch { }
        }

        /// <summary>
        /// The shared helper reports the focused row back, which keeps _lastItemsGridRowIndex
        /// current.
        /// </summary>
        private void FocusGridCell(int rowIndex, string columnHeader)
        {
            TransactionEntryUiHelper.FocusDataGridCell(
                ItemsGrid, rowIndex, columnHeader,
                row => _lastItemsGridRowIndex = row);
        }

        /// <summary>
        /// Walks from the focused element up through its visual parents, so focus in an inner part
        /// of a combo still finds the combo. The first matching ancestor opens its picker. If none
        /// matches, nothing happens.
        /// </summary>
        private void OpenHelpForFocusedField(UIElement focused)
        {
            // Walk up the visual tree to identify which header control is actually focused.
            for (var node = focused as DependencyObject; node is not null; node = VisualTreeHelper.GetParent(node))
            {
                if (node is ComboBox cb && ReferenceEquals(cb, PartyCombo))    { ShowPartyHelp();    return; }
                if (ReferenceEquals(node, DivisionPick))                      { DivisionPick.OpenPicker(); return; }
                if (node is ComboBox cb3 && ReferenceEquals(cb3, SalesmanCombo)){ ShowSalesmanHelp();  return; }
                if (node is ComboBox cb2 && ReferenceEquals(cb2, SeriesCombo)) { ShowSeriesHelp(); return; }
                if (node is ComboBox cb4 && ReferenceEquals(cb4, DispatchThroughCombo))
                {
                    ComboSelfHelpService.ShowPickList(DispatchThroughCombo, () => _dispatchHistory, "Select Dispatch");
                    return;
                }
                if (node is ComboBox cb5 && ReferenceEquals(cb5, TransportCombo))
                {
                    ComboSelfHelpService.ShowPickList(TransportCombo, () => _transportHistory, "Select Transport");
                    return;
                }
            }
        }

        private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Batch suggestion keys are checked first so its popup takes priority over grid
            // navigation.
            if (_batchSuggest.TryHandleKey(e))
                return;

            // Up/Down: move to the Qty column on the previous/next line
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Up and Down always move to the Qty column and never reach the handlers below.
                e.Handled = true;
                MoveQtyRow(forward: e.Key == Key.Down);
                return;
            }

            var currentVm = ItemsGrid.CurrentCell.Item as PurchaseOrderItemViewModel;
            // The scheme helper may handle keys on the Free column of the current line.
            if (currentVm != null && SalesSchemeGridHelper.TryHandleFreeColumnKey(
                    e, ItemsGrid, currentVm, _databaseManager,
                    IsAutoFullSchemeEnabled(),
                    Window.GetWindow(this), null, true))
                return;

            // Shared cell navigation over the editable columns. When it leaves the grid backward,
            // focus goes to the last visible header field.
            if (TransactionEntryItemGridNavigationHelper.TryHandlePreviewKeyDown(
                    e,
                    ItemsGrid,
                    _editableGridColumns,
                    FocusGridCell,
                    () =>
                    {
                        var headerFields = GetVisibleHeaderFields();
                        if (headerFields.Length > 0)
                            headerFields[headerFields.Length - 1].Focus();
                    }))
                return;

            // Enter → row Enter key handler handles this
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                HandleGridEnterKey();
                return;
            }

            // Helps
            if (e.Key == Key.F1 || e.Key == Key.F4 || e.Key == Key.F5)
            {
                int row = GetCurrentRowIndex();
                // With no current row, the last row is used. If the collection is null, this gives
                // (1) - 1 = 0.
                if (row < 0) row = (_itemViewModels?.Count ?? 1) - 1;

                // F1, F4 and F5 go to the help helper. The rowHasProduct check bounds-checks the
                // row before reading ProductId.
                TransactionEntryItemGridHelpHelper.TryHandleFunctionKey(
                    e,
                    ItemsGrid,
                    row,
                    rowHasProduct: r => r >= 0 && r < (_itemViewModels?.Count ?? 0) && _itemViewModels[r].ProductId > 0,
                    showProductHelp: ShowProductHelpForRow,
                    showBatchHelp: ShowBatchHelpForRow);
                return;
            }

            // Ctrl+D → delete current row
            if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                DeleteCurrentRow();
                return;
            }

            // Insert → new row + product help
            if (e.Key == Key.Insert)
            {
                // Insert adds a new row and opens product help on it.
                e.Handled = true;
                InsertNewRowAndOpenProductHelp();
                return;
            }

            // Escape
            if (e.Key == Key.Escape)
            {
                // Escape is always marked handled and passed to HandleEscapeKey.
                e.Handled = true;
                HandleEscapeKey();
            }
        }

        // Up/Down: move to the Qty column of the previous/next row; at either end stay on the current row.
        private void MoveQtyRow(bool forward)
        {
            // Does nothing when there are no rows.
            if (_itemViewModels == null || _itemViewModels.Count == 0) return;

            var cell = ItemsGrid.CurrentCell;
            // CurrentCell.Item is the row VM — use CollectionView.IndexOf for correct index,
            // falling back to SelectedIndex when no cell is current.
            int currentRow = cell.Item == null
                ? ItemsGrid.SelectedIndex
                : ItemsGrid.Items.IndexOf(cell.Item);
            // Falls back to the selected index, and then to row 0, when the current cell's item
            // cannot be located.
            if (currentRow < 0) currentRow = ItemsGrid.SelectedIndex;
            if (currentRow < 0) currentRow = 0;

            // Always ensure edit mode is committed before navigating
            ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            // Committing the cell and then the row pushes the edited value into the view model
            // before focus moves away.
            ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // For example, Up on row 0 targets -1, so focus goes back to Qty on row 0.
            int targetRow = forward ? currentRow + 1 : currentRow - 1;

            // Outside the rows → stay on the current row
            if (targetRow < 0 || targetRow >= _itemViewModels.Count)
            {
                FocusGridCell(currentRow, "Qty");
                return;
            }

            FocusGridCell(targetRow, "Qty");
        }

        /// <summary>
        /// Enter is passed to the shared helper together with the row's product and batch. Without
        /// a current column, nothing happens.
        /// </summary>
        private void HandleGridEnterKey()
        {
            var cell = ItemsGrid.CurrentCell;
            if (cell.Column == null) return;

            // The row index comes from the current cell's item, falling back to the selected
            // index. An index outside the collection ends the method.
            int rowIndex = ItemsGrid.Items.IndexOf(cell.Item);
            if (rowIndex < 0) rowIndex = ItemsGrid.SelectedIndex;
            if (rowIndex < 0 || _itemViewModels == null || rowIndex >= _itemViewModels.Count) return;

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
                    // When the helper needs a new line, a row is added and product help opens on
                    // the new last row.
                    AddNewItemRow();
                    ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
                },
                requireBatch: false,
                openBatchHelpWhenEmpty: false,
                reopenProductHelp: !StockBillingSettings.HasLineQtyOrFree(vm.Qty, vm.FreeQty));
        }

        /// <summary>
        /// Blocks editing of display and computed columns by cancelling BeginningEdit. The column
        /// is matched by its key, or by its header when it has no key.
        /// </summary>
        private void ItemsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var col = ObtaVex.Services.TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
            switch (col)
            {
                case "#":
                case "Product":
                case "GST Amt":
                case "Margin%":
                case "Pack":
                case "Disc Amt":
                case "Rate After Disc Rs":
                case "Rate After Disc1":
                case "Rate After Disc2":
                case "Rate After Disc4":
                case "Amount":
                    e.Cancel = true;
                    break;
            }
        }
    }
}
