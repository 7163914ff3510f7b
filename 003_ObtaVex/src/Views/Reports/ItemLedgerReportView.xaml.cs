/*
 * Shows a stock ledger for one product in a WPF grid, filtered by date range and batch. On load it
 * styles the grid, restores hidden columns from a JSON file and wires drill-down on double-click
 * or Enter. It then fills the batch list from the active year database and generates the report.
 * Generation fetches the movement rows once from the report engine and caches them. A batch change
 * re-filters that cache, recomputes the opening balance from the database, rebuilds the Opening
 * row and running balances, and refreshes the summary and footer.
 */
using System;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Models.DTOs;
using ObtaVex.Models;
using ObtaVex.Data;

namespace ObtaVex.Views.Reports
{
    public partial class ItemLedgerReportView : UserControl
    {
        /// <summary>
        /// The product every query and summary in this view is bound to; it is fixed for the
        /// control's lifetime.
        /// </summary>
        private readonly int _productId;
        private readonly string _productName;
        private readonly string? _initialBatchNo;
        private readonly IReportEngine? _reportEngine;
        private readonly IDatabaseManager? _databaseManager;
        /// <summary>
        /// True while GenerateAsync runs, so that the batch combo's SelectionChanged handler does
        /// not start a second, overlapping filter pass.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// The unfiltered rows from the last generation. Batch changes filter this cache instead of
        /// calling the report engine again.
        /// </summary>
        private List<StockMovementRow> _allMovements = new();
        /// <summary>
        /// The number of movement lines dated before the From date. It is used only by
        /// BuildSummaryText to tell the user that those lines are folded into Opening.
        /// </summary>
        private int _prePeriodMovementCount;
        private bool _gridHandlersAttached;
        /// <summary>
        /// The From date captured at generation time. Later batch re-filters use it even if the
        /// picker has been edited since, so the opening balance and the cached rows stay
        /// consistent.
        /// </summary>
        private DateTime _generatedFromDate;

        public ItemLedgerReportView(int productId, string productName, string? initialBatchNo = null)
        {
            InitializeComponent();
            _productId = productId;
            _productName = productName;
            _initialBatchNo = initialBatchNo;
            // Both services are resolved from the application's service container.
            // GetRequiredService throws if a service is not registered, which makes construction
            // fail.
            _reportEngine = App.Services.GetRequiredService<IReportEngine>();
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();

            ProductNameText.Text = $"— {productName}";
            // The same default range is the source of GetFinancialYearStart, which GenerateAsync
            // falls back to when the From picker is cleared.
            var (dateFrom, dateTo) = Services.Reporting.FinancialYearReportScope.GetDefaultDateRangeOrCalendar();
            FromDatePicker.SelectedDate = dateFrom;
            ToDatePicker.SelectedDate = dateTo;
            Loaded += ItemLedgerReportView_Loaded;
        }

        private async void ItemLedgerReportView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ReportGridTheme.Apply(MovementGrid);
            Services.ReportGridColumnNavigation.Apply(MovementGrid);
            ApplySavedColumnVisibility();
            // Apply bigger font for readability
            MovementGrid.FontSize = Services.HelpWindowDisplayHelper.GridFontSize + 2;
            MovementGrid.RowHeight = Services.HelpWindowDisplayHelper.GridRowHeight + 4;
            MovementGrid.ColumnHeaderHeight = Services.HelpWindowDisplayHelper.GridColumnHeaderHeight + 2;
            // Loaded can be raised more than once, for example when the control is re-added to the
            // visual tree. This flag keeps the drill handlers from being attached twice, which
            // would drill twice per click.
            if (!_gridHandlersAttached)
            {
                _gridHandlersAttached = true;
                MovementGrid.MouseDoubleClick += (_, args) =>
                {
                    // Double-clicks that land on the grid's scrollbar are ignored, so paging
                    // quickly through the grid does not open a document.
                    if (ObtaVex.Utilities.DataGridInputHelper.IsClickOnScrollBar(args.OriginalSource))
                        return;
                    DrillSelectedRow();
                };
                MovementGrid.PreviewKeyDown += (_, args) =>
                {
                    // Enter is handled here before the shared keyboard navigation. Marking it
                    // handled also stops the DataGrid's default move to the next row, so the
                    // selected row is the one drilled.
                    if (args.Key == Key.Enter)
                    {
                        DrillSelectedRow();
                        args.Handled = true;
                        return;
                    }

                    if (Services.Reporting.ReportGridKeyboardNavigation.TryHandle(MovementGrid, args))
                        args.Handled = true;
                };
            }
            // The batch list is filled before the first generation so that an initial batch passed
            // to the constructor is already selected when ApplyBatchFilterAsync reads the combo.
            await LoadBatchFilterOptionsAsync();
            await GenerateAsync();
        }

        private void DrillSelectedRow()
        {
            // Does nothing when no row is selected. The synthetic Opening row is also a
            // StockMovementRow, so it is passed on like any other row.
            if (MovementGrid.SelectedItem is not StockMovementRow row)
                return;

            ReportNavigationService.TryDrill(new ReportDrillRequest
            {
                ReportKey = "StockMovement",
                Row = row
            });
        }

        private static DateTime GetFinancialYearStart()
            => Services.Reporting.FinancialYearReportScope.GetDefaultDateRangeOrCalendar().Item1;

        private async Task LoadBatchFilterOptionsAsync()
        {
            // The sentinel at index 0 must match the literal that ApplyBatchFilterAsync compares
            // against; otherwise it would be treated as a real batch number.
            var batches = new List<string> { "(All Batches)" };
            if (_databaseManager != null)
            {
                using var year = _databaseManager.GetActiveYearContext();
                var distinct = await year.StockBatches.AsNoTracking()
                    .Where(sb => sb.ProductId == _productId)
                    .OrderBy(sb => sb.BatchNo)
                    .Select(sb => sb.BatchNo)
                    .Distinct()
                    .ToListAsync();
                batches.AddRange(distinct);
            }

            BatchCombo.ItemsSource = batches;
            // The initial batch is selected only on an exact match, because List.Contains uses
            // case-sensitive string equality. Any other value falls back to All Batches.
            if (!string.IsNullOrWhiteSpace(_initialBatchNo) && batches.Contains(_initialBatchNo))
                BatchCombo.SelectedItem = _initialBatchNo;
            else
                BatchCombo.SelectedIndex = 0;
        }

        private async void Generate_Click(object sender, System.Windows.RoutedEventArgs e) => await GenerateAsync();
        private async void BatchCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Skips selection changes made during generation, and those made before any data
            // exists, such as the initial selection set by LoadBatchFilterOptionsAsync while the
            // cache is still empty.
            if (_isLoading || _allMovements.Count == 0) return;
            await ApplyBatchFilterAsync();
        }

        private async Task GenerateAsync()
        {
            if (_reportEngine == null)
            {
                LoadingText.Text = "Report engine not available.";
                return;
            }
            _isLoading = true;
            LoadingText.Text = "Loading item ledger...";
            LoadingText.Visibility = System.Windows.Visibility.Visible;
            MovementGrid.Visibility = System.Windows.Visibility.Collapsed;
            try
            {
                // A cleared From picker falls back to the financial-year start, and a cleared To
                // picker falls back to today.
                var fromDate = FromDatePicker.SelectedDate ?? GetFinancialYearStart();
                var toDate = ToDatePicker.SelectedDate ?? DateTime.Today;

                _allMovements = await _reportEngine.GenerateStockMovement(_productId, fromDate, toDate);
                _generatedFromDate = fromDate;

                if (_databaseManager != null)
                {
                    using var year = _databaseManager.GetActiveYearContext();
                    var orgQuery = Services.Reporting.StockMovementReportBuilder.MovementQueryScope.From(
                        ObtaVex.Services.Reporting.FinancialYearReportScope.Resolve(_databaseManager));
                    // This count feeds only the summary line; it does not change the rows or the
                    // balances.
                    _prePeriodMovementCount = await Services.Reporting.StockMovementReportBuilder
                        .CountPrePeriodMovementLinesAsync(year, _productId, fromDate, orgQuery);
                }
                else
                    _prePeriodMovementCount = 0;

                await ApplyBatchFilterAsync();
            }
            catch (Exception ex)
            {
                // On error the grid stays collapsed from the step above, and the message replaces
                // the loading text.
                LoadingText.Text = $"Error: {ex.Message}";
                LoadingText.Visibility = System.Windows.Visibility.Visible;
            }
            finally { _isLoading = false; }
        }

        /// <summary>
        /// Builds the rows shown in the grid from the cached movements. The engine's own Opening
        /// rows are dropped and replaced by an opening balance computed for the selected batch, and
        /// balances are then re-run from it.
        /// </summary>
        private async Task ApplyBatchFilterAsync()
        {
            var selectedBatch = BatchCombo.SelectedItem as string;
            var batchFilter = !string.IsNullOrWhiteSpace(selectedBatch) && selectedBatch != "(All Batches)"
                ? selectedBatch
                : null;

            IEnumerable<StockMovementRow> filtered = _allMovements.Where(r =>
                !string.Equals(r.DocumentType, "Opening", StringComparison.OrdinalIgnoreCase));
            if (batchFilter != null)
                filtered = filtered.Where(r => string.Equals(r.BatchNo, batchFilter, StringComparison.OrdinalIgnoreCase));

            // Rows are cloned so that rewriting BalanceQty below does not change the cached rows,
            // which keeps the next re-filter starting from the engine's data.
            var periodRows = filtered
                .OrderBy(r => r.Date)
                .ThenBy(r => r.DocumentNo)
                .Select(CloneMovementRow)
                .ToList();

            var fromDate = _generatedFromDate;
            decimal opening;
            if (_databaseManager != null)
            {
                using var year = _databaseManager.GetActiveYearContext();
                var orgQuery = Services.Reporting.StockMovementReportBuilder.MovementQueryScope.From(
                    ObtaVex.Services.Reporting.FinancialYearReportScope.Resolve(_databaseManager));
                opening = await Services.Reporting.StockMovementReportBuilder.ComputeOpeningBalanceAsync(
                    year, _productId, fromDate, orgQuery, batchFilter);
            }
            else
            {
                // Without a database the opening comes from the engine's Opening row, which is the
                // same for every batch filter.
                opening = _allMovements.FirstOrDefault(r =>
                                  string.Equals(r.DocumentType, "Opening", StringComparison.OrdinalIgnoreCase))
                              ?.BalanceQty
                          ?? 0m;
            }

            // The opening is shown as an inward quantity that also serves as the starting balance,
            // so the grid always begins with this row.
            var filteredMovements = new List<StockMovementRow>
            {
                new()
                {
                    Date = fromDate,
                    DocumentType = "Opening",
                    DocumentNo = "-",
                    InwardQty = opening,
                    OutwardQty = 0,
                    BalanceQty = opening
                }
            };
            filteredMovements.AddRange(periodRows);

            var runningBalance = opening;
            // The opening row is skipped because its balance is already set. For example, opening
            // 10, then +5 inward, then 3 outward gives balances 15 and 12.
            foreach (var row in filteredMovements.Skip(1))
            {
                runningBalance += row.InwardQty - row.OutwardQty;
                row.BalanceQty = runningBalance;
            }

            MovementGrid.ItemsSource = filteredMovements;
            MovementGrid.Visibility = filteredMovements.Count > 0
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            LoadingText.Visibility = filteredMovements.Count > 0
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
            LoadingText.Text = filteredMovements.Count > 0
                ? string.Empty
                : "No movements found for the selected batch and date range.";

            // The period totals use only the real period rows, so the opening is not counted as
            // inward. In the example above, inward is 5, outward is 3 and closing is 12.
            var periodInward = periodRows.Sum(r => r.InwardQty);
            var periodOutward = periodRows.Sum(r => r.OutwardQty);
            var closing = filteredMovements.LastOrDefault()?.BalanceQty ?? 0;
            // Values are summed from Amount on rows whose DocumentType is Purchase or Sales,
            // compared case-insensitively. The Opening row matches neither type.
            var purchaseValue = filteredMovements
                .Where(r => string.Equals(r.DocumentType, "Purchase", StringComparison.OrdinalIgnoreCase))
                .Sum(r => r.Amount);
            var saleValue = filteredMovements
                .Where(r => string.Equals(r.DocumentType, "Sales", StringComparison.OrdinalIgnoreCase))
                .Sum(r => r.Amount);

            SummaryText.Text = BuildSummaryText(batchFilter);
            FooterText.Text = $"Opening: {opening:N2}   Period Inward: {periodInward:N2}   Period Outward: {periodOutward:N2}   Closing Balance: {closing:N2}   |   " +
                              $"Purchase Value: {purchaseValue:N2}   Sale Value: {saleValue:N2}";
        }

        private string BuildSummaryText(string? batchFilter)
        {
            var batchPart = batchFilter is null ? string.Empty : $"  |  Batch: {batchFilter}";
            if (_prePeriodMovementCount <= 0)
                return $"Product ID: {_productId}{batchPart}";

            // This note appears only when movements before the From date exist, to explain why
            // they are missing from the grid.
            return $"Product ID: {_productId}{batchPart}  |  {_prePeriodMovementCount} movement(s) before From date are rolled into Opening — widen From date to list them";
        }

        /// <summary>
        /// Copies the properties listed here. A property of StockMovementRow that is not listed
        /// would show its default value in the grid.
        /// </summary>
        private static StockMovementRow CloneMovementRow(StockMovementRow row) => new()
        {
            Date = row.Date,
            DocumentType = row.DocumentType,
            DocumentNo = row.DocumentNo,
            DocumentId = row.DocumentId,
            PartyName = row.PartyName,
            BatchNo = row.BatchNo,
            InwardQty = row.InwardQty,
            OutwardQty = row.OutwardQty,
            BalanceQty = row.BalanceQty,
            FreeQty = row.FreeQty,
            Rate = row.Rate,
            Amount = row.Amount,
            Mrp = row.Mrp,
            ExpiryDate = row.ExpiryDate,
            Remark = row.Remark
        };

        /// <summary>
        /// The file sits under the application's base directory and is shared by every instance of
        /// this view.
        /// </summary>
        private static string ColumnConfigPath => System.IO.Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "Config", "ItemLedger_Columns.json");

        /// <summary>
        /// The file holds the header texts of hidden columns, so renaming a column header loses its
        /// saved state. Any read or parse error is swallowed, which leaves all columns visible.
        /// </summary>
        private void ApplySavedColumnVisibility()
        {
            try
            {
                if (!System.IO.File.Exists(ColumnConfigPath)) return;
                var hidden = JsonSerializer.Deserialize<List<string>>(System.IO.File.ReadAllText(ColumnConfigPath))
                             ?? new List<string>();
                foreach (var column in MovementGrid.Columns)
                {
                    var header = column.Header?.ToString();
                    if (header != null && hidden.Contains(header))
                        column.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            catch { }
        }

        private void SaveColumnVisibility()
        {
            try
            {
                // Columns without a header are left out, since headers are the only key that
                // ApplySavedColumnVisibility matches on.
                var hidden = MovementGrid.Columns
                    .Where(c => c.Visibility != System.Windows.Visibility.Visible)
                    .Select(c => c.Header?.ToString())
                    .Where(h => !string.IsNullOrEmpty(h))
                    .ToList();

                // The Config folder is created on first save. Any IO or serialization error is
                // swallowed, so the choice then lasts only for this session.
                System.IO.Directory.CreateDirectory(
                    System.IO.Path.GetDirectoryName(ColumnConfigPath)!);
                System.IO.File.WriteAllText(ColumnConfigPath, JsonSerializer.Serialize(hidden));
            }
            catch { }
        }

        /// <summary>
        /// A fresh menu is built on each click so that its check marks reflect the grid's current
        /// column visibility. StaysOpenOnClick lets the user toggle several columns in one visit.
        /// </summary>
        private void ColumnsButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var menu = new System.Windows.Controls.ContextMenu();
            foreach (var column in MovementGrid.Columns)
            {
                var header = column.Header?.ToString();
                // Columns without a header cannot be saved or restored, so they are not offered in
                // the menu.
                if (string.IsNullOrEmpty(header)) continue;
                var item = new System.Windows.Controls.MenuItem
                {
                    Header = header,
                    IsCheckable = true,
                    IsChecked = column.Visibility == System.Windows.Visibility.Visible,
                    StaysOpenOnClick = true
                };
                var captured = column;
                item.Click += (_, _) =>
                {
                    captured.Visibility = item.IsChecked
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
                    // Visibility is saved on every toggle, so the file always matches the grid
                    // even if the menu is closed without further action.
                    SaveColumnVisibility();
                };
                menu.Items.Add(item);
            }
            menu.PlacementTarget = ColumnsButton;
            menu.IsOpen = true;
        }
    }
}
