/*
 * Drives the report grid's columns, row navigation, quick-search matching, toolbar and keyboard
 * shortcuts. BuildColumns turns the run options into text columns with report-specific bindings
 * and converters, and registers each column for width notifications. A width change then restarts
 * a timer that saves the layout, unless RunWithoutColumnLayoutSave has suppressed it. The
 * First/Previous/Next/Last buttons and F3 all go through MoveSelection, which moves only among
 * navigable rows (not headers, totals or the new-item placeholder), and UpdateNavigationState
 * writes the position text. TryHandleShortcut maps keys to the same handlers as the toolbar
 * buttons; while a report session is active it swallows every key and only Escape does anything.
 */
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Converters;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Reporting;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace ObtaVex.Views.Reports
{
    public partial class ModernReportView : UserControl
    {
        /// <summary>
        /// Moves understood by MoveSelection: First and Last are absolute, while Previous and Next
        /// are relative to the current selection.
        /// </summary>
        private enum ReportRowNavigation
        {
            First,
            Previous,
            Next,
            Last
        }

        /// <summary>
        /// Empties _reportColumnFilters first, so the header refresh and the search filter that
        /// follow both run with no column filters in place.
        /// </summary>
        private void ClearReportFilters_Click(object sender, RoutedEventArgs e)
        {
            _reportColumnFilters.Clear();
            ApplyReportFilterHeaders();
            ApplySearchFilter();
        }

        /// <summary>
        /// Returns true on the first visible column whose value text contains the query, ignoring
        /// case under the current culture. Columns are visited in on-screen DisplayIndex order.
        /// Hidden columns, columns with no resolvable path and null values are skipped.
        /// </summary>
        private bool MatchesVisibleColumn(object item, string query)
        {
            foreach (var column in ReportGrid.Columns
                         .Where(c => c.Visibility == Visibility.Visible)
                         .OrderBy(c => c.DisplayIndex))
            {
                var path = GetColumnBindingPath(column);
                if (string.IsNullOrWhiteSpace(path))
                    continue;

                var value = GetPropertyValue(item, path);
                if (value == null)
                    continue;

                // Dates are matched in dd-MM-yyyy form, so typing "05-03" finds a date shown that
                // way. Numbers use their general culture formatting, not the column's
                // StringFormat, so grouping separators in the displayed cell will not match.
                var text = value switch
                {
                    DateTime date => date.ToString("dd-MM-yyyy", CultureInfo.CurrentCulture),
                    IFormattable formattable => formattable.ToString(null, CultureInfo.CurrentCulture),
                    _ => value.ToString()
                };

                // ToString can return null, hence the null check before Contains.
                if (text != null && text.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A "." path means the whole row is bound, as BuildColumns does for its converter columns.
        /// Those columns fall back to SortMemberPath, which BuildColumns sets to the real property
        /// name, so they stay searchable. Brackets are trimmed so an indexer path such as "[Name]"
        /// becomes a plain column name.
        /// </summary>
        private static string? GetColumnBindingPath(DataGridColumn column)
        {
            if (column is DataGridBoundColumn boundColumn && boundColumn.Binding is Binding binding)
            {
                var path = binding.Path?.Path;
                if (!string.IsNullOrWhiteSpace(path) && path != ".")
                    return path.Trim('[', ']');
            }

            if (!string.IsNullOrWhiteSpace(column.SortMemberPath))
                return column.SortMemberPath.Trim('[', ']');

            return null;
        }

        /// <summary>
        /// Data rows are read by column name when the table has that column. Anything else goes
        /// through TypeDescriptor with a case-insensitive lookup, which yields null when no
        /// property matches.
        /// </summary>
        private static object? GetPropertyValue(object item, string propertyName)
        {
            if (item is DataRowView rowView && rowView.Row.Table.Columns.Contains(propertyName))
                return rowView[propertyName];

            if (item is DataRow row && row.Table.Columns.Contains(propertyName))
                return row[propertyName];

            return TypeDescriptor.GetProperties(item).Find(propertyName, true)?.GetValue(item);
        }

        private void FirstRow_Click(object sender, RoutedEventArgs e) => MoveSelection(ReportRowNavigation.First);

        private void PreviousRow_Click(object sender, RoutedEventArgs e) => MoveSelection(ReportRowNavigation.Previous);

        private void NextRow_Click(object sender, RoutedEventArgs e) => MoveSelection(ReportRowNavigation.Next);

        private void LastRow_Click(object sender, RoutedEventArgs e) => MoveSelection(ReportRowNavigation.Last);

        /// <summary>
        /// Position is found in the navigable-row list, so a selected total row gives -1. With 5
        /// rows and index 2 selected, Previous gives 1 and Next gives 3. At index 4, Next stays at
        /// 4. With nothing selected, both Previous and Next land on row 0. An empty list only
        /// refreshes the position text.
        /// </summary>
        private void MoveSelection(ReportRowNavigation navigation)
        {
            var rows = GetNavigableRows();
            if (rows.Count == 0)
            {
                UpdateNavigationState();
                return;
            }

            var currentIndex = ReportGrid.SelectedItem == null ? -1 : rows.IndexOf(ReportGrid.SelectedItem);
            var targetIndex = navigation switch
            {
                ReportRowNavigation.First => 0,
                ReportRowNavigation.Last => rows.Count - 1,
                ReportRowNavigation.Previous => currentIndex <= 0 ? 0 : currentIndex - 1,
                _ => currentIndex < 0 ? 0 : Math.Min(rows.Count - 1, currentIndex + 1)
            };

            SelectRow(rows[targetIndex]);
        }

        /// <summary>
        /// Reads ReportGrid.Items, the view after sorting and filtering, so navigation follows the
        /// order the user sees.
        /// </summary>
        private List<object> GetNavigableRows()
        {
            if (ReportGrid.Items.Count == 0)
                return new List<object>();

            return ReportGrid.Items
                .Cast<object>()
                .Where(item => item != CollectionView.NewItemPlaceholder && IsNavigableRow(item))
                .ToList();
        }

        /// <summary>
        /// ReportDisplayRow counts only when it is a Data row, and T-form rows count unless they
        /// are section headers or totals. A DataRowView with a Name column is excluded when the
        /// name equals one of the summary labels, ignoring case. Every other item, including a
        /// DataRowView without a Name column, is navigable.
        /// </summary>
        private static bool IsNavigableRow(object item)
        {
            if (item is ReportDisplayRow displayRow)
            {
                return displayRow.RowKind is ReportRowKind.Data;
            }

            if (item is FinalAccountTFormRow tFormRow)
                return !tFormRow.IsSectionHeader && !tFormRow.IsTotalRow;

            if (item is DataRowView rowView && rowView.Row.Table.Columns.Contains("Name"))
            {
                var name = rowView["Name"]?.ToString();
                if (string.Equals(name, "GRAND TOTAL", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "CLOSING DIFFERENCE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "NET PROFIT / LOSS", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "TOTAL ASSETS", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "TOTAL LIABILITIES", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Passing null clears the selection. UpdateNavigationState is called on both paths because
        /// reselecting the same item does not raise SelectionChanged, so the handler would not
        /// refresh the text.
        /// </summary>
        private void SelectRow(object? row)
        {
            if (row == null)
            {
                ReportGrid.SelectedItem = null;
                UpdateNavigationState();
                return;
            }

            ReportGrid.SelectedItem = row;
            ReportGrid.ScrollIntoView(row);
            ReportGrid.Focus();
            UpdateNavigationState();
        }

        /// <summary>
        /// For T-form reports, both the deselected and the newly selected rows are repainted. Items
        /// with no realized container, such as virtualized rows scrolled out of view, are skipped
        /// because ContainerFromItem returns null for them.
        /// </summary>
        private void ReportGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateNavigationState();
            if (!IsFinalAccountTFormReport())
                return;

            foreach (var item in e.RemovedItems.Cast<object>().Concat(e.AddedItems.Cast<object>()))
            {
                if (ReportGrid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row)
                    PaintFinalAccountRow(row);
            }
        }

        private void ReportGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            UpdateNavigationState();
            UpdateTFormDrillHint();
        }

        /// <summary>
        /// Shows a 1-based position among navigable rows with N0 grouping: the third of 1250 rows
        /// reads "3 / 1,250". When nothing is selected, or the selection is a non-navigable row, it
        /// reads "0 / count".
        /// </summary>
        private void UpdateNavigationState()
        {
            var rows = GetNavigableRows();
            var index = ReportGrid.SelectedItem == null ? -1 : rows.IndexOf(ReportGrid.SelectedItem);
            PositionText.Text = index >= 0
                ? $"{index + 1:N0} / {rows.Count:N0}"
                : $"0 / {rows.Count:N0}";
        }

        /// <summary>
        /// Does nothing without data or columns. Normally it auto-fits from the visible column
        /// options in display order, using the current items minus the placeholder. For monthwise
        /// pivots, or when no options are visible, every visible grid column is set to Auto width
        /// instead.
        /// </summary>
        private void FitColumns_Click(object sender, RoutedEventArgs e)
        {
            if (ReportGrid.ItemsSource == null || ReportGrid.Columns.Count == 0)
                return;

            var visibleColumns = _runOptions.Columns
                .Where(c => c.IsVisible)
                .OrderBy(c => c.DisplayOrder)
                .ToList();

            if (!IsMonthwisePivot() && visibleColumns.Count > 0)
            {
                ReportGridColumnAutoFit.Apply(
                    ReportGrid,
                    visibleColumns,
                    ReportGrid.Items.Cast<object>().Where(i => i != CollectionView.NewItemPlaceholder));
            }
            else
            {
                foreach (var column in ReportGrid.Columns.Where(c => c.Visibility == Visibility.Visible))
                    column.Width = DataGridLength.Auto;
            }

            StatusText.Text = "Visible columns fitted to the current report data.";
        }

        /// <summary>
        /// The category always comes first. The date range is left out for master lists, "Summary"
        /// is added only in summary mode, and group levels are joined with arrows. The parts are
        /// then joined with " · ", giving for example "Sales · range · Summary · Area → Party".
        /// </summary>
        private string BuildOptionsSubtitle()
        {
            var parts = new List<string> { _definition.Category };

            if (!MasterListReportCatalog.IsMasterList(_reportKey))
                parts.Add($"{_runOptions.Filter.FromDate:dd-MM-yyyy} to {_runOptions.Filter.ToDate:dd-MM-yyyy}");

            if (_runOptions.DetailMode == ReportDetailMode.Summary)
                parts.Add("Summary");

            if (_runOptions.GroupHierarchy.Count > 0)
                parts.Add(string.Join(" → ", _runOptions.GroupHierarchy));

            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Reports with the structured layout have their columns replaced by the resolved grid
        /// columns merged with the saved ones, where null saved columns count as an empty list. The
        /// method then returns without applying the stock-sales rules. Other reports keep their
        /// columns unchanged.
        /// </summary>
        private void ApplyReportSpecificColumnRules()
        {
            if (ReportStructuredLayoutCatalog.UsesPharmaTrackDisplay(_reportKey))
            {
                var savedColumns = _runOptions.Columns ?? new List<ReportColumnOption>();
                _runOptions.Columns = ReportStructuredLayoutCatalog.MergeSavedLayout(
                    ReportStructuredLayoutCatalog.ResolveGridColumns(_reportKey, _runOptions),
                    savedColumns);
                return;
            }

            if (string.Equals(_reportKey, "StockSalesStatement", StringComparison.OrdinalIgnoreCase))
                StockSalesStatementOptionsPanel.ApplyColumnVisibility(_runOptions.Columns, _runOptions.StockSalesStatement);
        }

        /// <summary>
        /// Watchers are detached before Clear so the removed columns stop being registered with the
        /// width descriptor, and _widthWatchedColumns does not keep growing across rebuilds.
        /// </summary>
        private void BuildColumns()
        {
            DetachColumnWidthWatchers();
            ReportGrid.Columns.Clear();

            var columns = _runOptions.Columns
                .Where(c => c.IsVisible)
                .OrderBy(c => c.DisplayOrder)
                .ToList();

            // When no saved column is visible, every definition column is used, made visible, in
            // definition order.
            if (columns.Count == 0)
            {
                columns = _definition.Columns
                    .Select((c, i) => new ReportColumnOption
                    {
                        Header = c.Header,
                        BindingPath = c.BindingPath,
                        StringFormat = c.StringFormat,
                        Width = c.Width,
                        IsStarWidth = c.IsStarWidth,
                        IsVisible = true,
                        DisplayOrder = i
                    })
                    .ToList();
            }

            foreach (var column in columns)
            {
                Binding binding;
                // Outstanding and Ledger amount columns bind to the whole row with the property
                // name as the converter parameter. This lets the converter build the cell text
                // from the full row rather than from one value.
                if (ReportKeys.IsOutstanding(_reportKey)
                    && column.BindingPath is "BillAmount" or "PaidAmount" or "AgeDays")
                {
                    binding = new Binding(".")
                    {
                        Converter = OutstandingStatementCellConverter.Instance,
                        ConverterParameter = column.BindingPath
                    };
                }
                else if (string.Equals(_reportKey, "Ledger", StringComparison.OrdinalIgnoreCase)
                         && column.BindingPath is "DebitAmount" or "CreditAmount" or "RunningBalance")
                {
                    binding = new Binding(".")
                    {
                        Converter = LedgerAmountDisplayConverter.Instance,
                        ConverterParameter = column.BindingPath
                    };
                }
                else if (ExpiryDateService.IsExpiryProperty(column.BindingPath))
                {
                    binding = new Binding(column.BindingPath) { Converter = ExpiryDateDisplayConverter.Instance };
                }
                else
                {
                    binding = new Binding(column.BindingPath);
                    if (!string.IsNullOrWhiteSpace(column.StringFormat))
                    {
                        binding.StringFormat = column.StringFormat;
                        if (GridColumnAlignmentHelper.IsNumericFormat(column.StringFormat))
                            binding.ConverterCulture = IndianNumberFormat.Culture;
                    }
                }

                // Star columns share the leftover width with weight 1. Fixed widths of zero or
                // less fall back to 110 pixels.
                var textColumn = new DataGridTextColumn
                {
                    Header = column.Header,
                    Binding = binding,
                    SortMemberPath = column.BindingPath,
                    Width = column.IsStarWidth
                        ? new DataGridLength(1, DataGridLengthUnitType.Star)
                        : new DataGridLength(column.Width > 0 ? column.Width : 110, DataGridLengthUnitType.Pixel)
                };

                // Picks the type used for alignment. A numeric format means decimal. The expiry
                // check comes before the "Date" name test, so an expiry path containing "Date"
                // still counts as string, while a path like "BillDate" counts as DateTime.
                var valueType = GridColumnAlignmentHelper.IsNumericFormat(column.StringFormat)
                    ? typeof(decimal)
                    : ExpiryDateService.IsExpiryProperty(column.BindingPath)
                        ? typeof(string)
                        : column.BindingPath.Contains("Date", StringComparison.OrdinalIgnoreCase)
                            ? typeof(DateTime)
                            : typeof(string);

                GridColumnAlignmentHelper.ApplyToTextColumn(textColumn, valueType, column.BindingPath, false, null, column.StringFormat);
                ReportGrid.Columns.Add(textColumn);
                // Every added column is registered here so the next rebuild can detach it.
                AttachColumnWidthWatcher(textColumn);
            }

            QtyDecimalEntryGuard.ApplyQtyFormats(ReportGrid);
        }

        /// <summary>
        /// Columns currently registered for width notifications, so DetachColumnWidthWatchers can
        /// remove exactly those.
        /// </summary>
        private readonly List<DataGridColumn> _widthWatchedColumns = new();

        /// <summary>
        /// If the descriptor lookup returns null, no handler is attached, but the column is still
        /// recorded.
        /// </summary>
        private void AttachColumnWidthWatcher(DataGridColumn column)
        {
            DependencyPropertyDescriptor
                .FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn))
                ?.AddValueChanged(column, OnReportColumnWidthChanged);
            _widthWatchedColumns.Add(column);
        }

        private void DetachColumnWidthWatchers()
        {
            var descriptor = DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn));
            foreach (var watched in _widthWatchedColumns)
                descriptor?.RemoveValueChanged(watched, OnReportColumnWidthChanged);
            _widthWatchedColumns.Clear();
        }

        /// <summary>
        /// Stopping and then starting the timer restarts its interval, so dragging a column edge,
        /// which fires many width changes, leads to one timer interval after the last change.
        /// </summary>
        private void OnReportColumnWidthChanged(object? sender, EventArgs e)
        {
            if (_suppressColumnLayoutSave)
                return;

            _columnLayoutSaveTimer.Stop();
            _columnLayoutSaveTimer.Start();
        }

        /// <summary>
        /// The previous flag value is restored in finally, so nested calls do not re-enable saving
        /// too early and an exception does not leave saving disabled. A pending save is dropped by
        /// stopping the timer, and the timer is not restarted afterwards.
        /// </summary>
        private void RunWithoutColumnLayoutSave(Action action)
        {
            var previous = _suppressColumnLayoutSave;
            _suppressColumnLayoutSave = true;
            _columnLayoutSaveTimer.Stop();
            try
            {
                action();
            }
            finally
            {
                _suppressColumnLayoutSave = previous;
            }
        }

        /// <summary>
        /// Hides the record-editing buttons and relabels the rest with the keys that
        /// TryHandleShortcut handles; the VIEW button becomes PDF on F8. The Options button appears
        /// only when an options callback was supplied.
        /// </summary>
        private void ConfigureToolbar()
        {
            ReportToolbar.ShowNew = false;
            ReportToolbar.ShowEdit = false;
            ReportToolbar.ShowSave = false;
            ReportToolbar.ShowDelete = false;
            ReportToolbar.ShowView = true;
            ReportToolbar.ShowExport = true;
            ReportToolbar.ShowPrint = true;
            ReportToolbar.ShowPreview = true;
            ReportToolbar.ShowEmail = true;
            ReportToolbar.ShowRefresh = true;
            ReportToolbar.ShowClose = true;

            ReportToolbar.SetButtonPresentation("EXPORT", "Excel", "F9");
            ReportToolbar.SetButtonPresentation("VIEW", "PDF", "F8");
            ReportToolbar.SetButtonPresentation("PRINT", "Print", "Ctrl+P");
            ReportToolbar.SetButtonPresentation("PREVIEW", "Preview", "F7");
            ReportToolbar.SetButtonPresentation("EMAIL", "Send", "F6");
            ReportToolbar.SetButtonPresentation("REFRESH", "Refresh", "F5");
            ReportToolbar.SetButtonPresentation("CLOSE", "Close", "Esc");

            if (_onOptions != null)
                ReportToolbar.AddCustomButton("Options", Options_Click, "Return to report filters and format options");
        }

        /// <summary>
        /// The flag is flipped before showing, which matters because RefreshPrintOptionsPanel
        /// returns early unless the flag is true.
        /// </summary>
        private void TogglePrintOptions_Click(object sender, RoutedEventArgs e)
        {
            _printOptionsVisible = !_printOptionsVisible;
            if (_printOptionsVisible)
            {
                ShowPrintOptionsPanel();
                return;
            }

            HidePrintOptionsPanel();
        }

        /// <summary>
        /// Gives the panel and its 5-pixel splitter real widths, then refreshes the preview, which
        /// relies on _printOptionsVisible already being true.
        /// </summary>
        private void ShowPrintOptionsPanel()
        {
            OptionsPanelColumn.Width = new GridLength(PrintOptionsPanelWidth);
            OptionsSplitterColumn.Width = new GridLength(5);
            OptionsSplitter.Visibility = Visibility.Visible;
            PrintOptionsPanel.Visibility = Visibility.Visible;
            TogglePrintOptionsButton.Content = "Print Setup ◀";
            RefreshPrintOptionsPanel();
        }

        /// <summary>
        /// Zero-width columns collapse the panel area so the grid takes the full width.
        /// </summary>
        private void HidePrintOptionsPanel()
        {
            OptionsPanelColumn.Width = new GridLength(0);
            OptionsSplitterColumn.Width = new GridLength(0);
            OptionsSplitter.Visibility = Visibility.Collapsed;
            PrintOptionsPanel.Visibility = Visibility.Collapsed;
            TogglePrintOptionsButton.Content = "Print Setup ▶";
        }

        /// <summary>
        /// Skipped while hidden, so export rows are not gathered for a preview nobody can see.
        /// </summary>
        private void RefreshPrintOptionsPanel()
        {
            if (!_printOptionsVisible)
                return;

            PrintOptionsPanel.RefreshDeliveryPreview(_reportKey, _runOptions, GetExportRows());
        }

        /// <summary>
        /// Returns true when the key was handled. While a report session is running, every key is
        /// consumed so no other shortcut acts during a load, and Escape cancels the query. Ctrl+F
        /// compares modifiers exactly, so Ctrl+Shift+F falls through to focus mode. The zoom keys
        /// test with a bitwise AND, so extra modifiers are allowed.
        /// </summary>
        public bool TryHandleShortcut(KeyEventArgs e)
        {
            if (_reportSession != null)
            {
                if (e.Key == Key.Escape)
                {
                    LoadingText.Text = "Cancelling…";
                    LoadingCancelHint.Text = "Stopping the database query…";
                    StatusText.Text = "Cancelling…";
                    _reportSession.Cancel();
                }

                return true;
            }

            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SearchTextBox.Focus();
                SearchTextBox.SelectAll();
                return true;
            }

            // F3 needs search text and moves to the next navigable row in the current view; Shift
            // reverses the direction.
            if (e.Key == Key.F3 && !string.IsNullOrWhiteSpace(SearchTextBox.Text))
            {
                MoveSelection((Keyboard.Modifiers & ModifierKeys.Shift) != 0
                    ? ReportRowNavigation.Previous
                    : ReportRowNavigation.Next);
                return true;
            }

            if (e.Key is Key.Add or Key.OemPlus && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                ChangeFontScale(0.1);
                return true;
            }

            if (e.Key is Key.Subtract or Key.OemMinus && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                ChangeFontScale(-0.1);
                return true;
            }

            if (e.Key is Key.D0 or Key.NumPad0 && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                ResetFontScale();
                return true;
            }

            if (e.Key == Key.F && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                FocusMode_Click(this, e);
                return true;
            }

            if (KeyboardService.IsKey(e, Key.F9))
            {
                Export_Click(this, e);
                return true;
            }

            if (KeyboardService.IsKey(e, Key.F6))
            {
                Email_Click(this, e);
                return true;
            }

            if (KeyboardService.IsKey(e, Key.F8))
            {
                ExportPdf_Click(this, e);
                return true;
            }

            if (KeyboardService.IsKey(e, Key.F7))
            {
                Preview_Click(this, e);
                return true;
            }

            if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Print_Click(this, e);
                return true;
            }

            if (string.Equals(_reportKey, "Ledger", StringComparison.OrdinalIgnoreCase)
                && e.Key == Key.H && Keyboard.Modifiers == ModifierKeys.Alt)
            {
                HideLedgerRow_Click(this, e);
                return true;
            }

            if (string.Equals(_reportKey, "Ledger", StringComparison.OrdinalIgnoreCase)
                && e.Key == Key.U && Keyboard.Modifiers == ModifierKeys.Alt)
            {
                ShowHiddenLedgerRows_Click(this, e);
                return true;
            }

            // In the Ledger with a positive party id, F5 opens that party's outstanding report
            // instead of refreshing, using "Party" when no name is set.
            if (KeyboardService.IsKey(e, Key.F5))
            {
                if (string.Equals(_reportKey, "Ledger", StringComparison.OrdinalIgnoreCase)
                    && _runOptions?.Filter?.PartyId is int partyId
                    && partyId > 0)
                {
                    ModernReportLauncher.OpenOutstandingForParty(partyId, _runOptions.SelectedPartyName ?? "Party", null);
                    return true;
                }

                Refresh_Click(this, e);
                return true;
            }

            // Escape steps back one level at a time: first out of focus mode, then it clears
            // search text that has focus, then returns to options if available, otherwise closes.
            // Escape is always reported as handled.
            if (e.Key == Key.Escape)
            {
                if (_viewPreferences.FocusMode)
                {
                    FocusMode_Click(this, e);
                    return true;
                }

                if (SearchTextBox.IsKeyboardFocusWithin && !string.IsNullOrWhiteSpace(SearchTextBox.Text))
                {
                    ClearSearch();
                    return true;
                }

                if (_onOptions != null)
                    Options_Click(this, e);
                else
                    Close_Click(this, e);

                return true;
            }

            return false;
        }

        /// <summary>
        /// The layout is saved before reloading so width and order changes survive the column
        /// rebuild.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            PersistColumnLayout();
            await LoadReportAsync();
        }

        /// <summary>
        /// Queued at Background priority, so the save runs after the reorder notification and
        /// higher-priority dispatcher work rather than inside the event.
        /// </summary>
        private void ReportGrid_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(PersistColumnLayout), DispatcherPriority.Background);
        }
    }
}
