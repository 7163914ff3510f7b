/*
 * Shows one product's stock movements over a date range, optionally narrowed to a single batch,
 * and opens the source document of a chosen row. The constructor gets the report engine and an
 * optional database manager from App.Services and fills the title and period. On load the grid is
 * styled and LoadAsync fetches rows from the engine; when a batch is set it also computes that
 * batch's opening. ApplyBatchFilter then builds the displayed rows, binds them and fills the
 * opening and footer text. Enter or double-click on a row hands it to ReportNavigationService, and
 * Escape closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Utilities;

namespace ObtaVex.Views.Reports
{
    public partial class ItemMovementDrillWindow : Window
    {
        private readonly int _productId;
        private readonly string _productName;
        private readonly string _batchNo;
        private readonly DateTime _fromDate;
        private readonly DateTime _toDate;
        private readonly IReportEngine _reportEngine;
        private readonly IDatabaseManager? _databaseManager;

        /// <summary>
        /// Holds the engine's rows for the whole product, and _batchOpening stays 0 unless
        /// LoadAsync computes it.
        /// </summary>
        private List<StockMovementRow> _rows = new();
        private decimal _batchOpening;

        public ItemMovementDrillWindow(int productId, string productName, string batchNo, DateTime fromDate, DateTime toDate)
        {
            InitializeComponent();
            _productId = productId;
            _productName = productName;
            _batchNo = batchNo;
            // Taking .Date drops the time part, so the period text and the added opening row both
            // fall at midnight.
            _fromDate = fromDate.Date;
            _toDate = toDate.Date;

            // GetRequiredService throws when the engine is not registered; the catch leaves it
            // null, so LoadAsync shows a message instead of construction failing.
            try { _reportEngine = App.Services.GetRequiredService<IReportEngine>(); }
            catch { _reportEngine = null; }
            // GetService returns null when nothing is registered; in that case no batch opening is
            // computed.
            _databaseManager = App.Services.GetService<IDatabaseManager>();

            TitleText.Text = string.IsNullOrWhiteSpace(_batchNo) ? _productName : $"{_productName}  ·  Batch {_batchNo}";
            PeriodText.Text = $"Period: {_fromDate:dd-MM-yyyy} to {_toDate:dd-MM-yyyy}";
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ReportGridTheme.Apply(MovementGrid);
            ReportGridColumnNavigation.Apply(MovementGrid);
            // This is an async void event handler, so the grid must be styled before loading;
            // LoadAsync catches its own errors.
            await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            if (_reportEngine == null)
            {
                LoadingText.Text = "Report engine not available.";
                return;
            }

            LoadingText.Visibility = Visibility.Visible;
            // The grid stays hidden until ApplyBatchFilter decides whether there is anything to
            // show.
            MovementGrid.Visibility = Visibility.Collapsed;

            try
            {
                _rows = await _reportEngine.GenerateStockMovement(_productId, _fromDate, _toDate);
                // The engine's opening covers all batches, so the batch's own opening is computed
                // here, as the item ledger does.
                if (!string.IsNullOrWhiteSpace(_batchNo) && _databaseManager != null)
                {
                    // The year context is disposed when the try block ends, after the opening has
                    // been computed.
                    using var year = _databaseManager.GetActiveYearContext();
                    var scope = Services.Reporting.StockMovementReportBuilder.MovementQueryScope.From(
                        Services.Reporting.FinancialYearReportScope.Resolve(_databaseManager));
                    _batchOpening = await Services.Reporting.StockMovementReportBuilder.ComputeOpeningBalanceAsync(
                        year, _productId, _fromDate, scope, _batchNo);
                }
                ApplyBatchFilter();
            }
            catch (Exception ex)
            {
                // On failure the grid stays collapsed and the error message takes the place of the
                // loading text.
                LoadingText.Text = ex.Message;
                LoadingText.Visibility = Visibility.Visible;
            }
        }

        private void ApplyBatchFilter()
        {
            // With no batch, the engine's rows are shown as returned, with the engine's own
            // balances.
            IEnumerable<StockMovementRow> display = _rows;
            if (!string.IsNullOrWhiteSpace(_batchNo))
            {
                // The engine's Opening rows are dropped, and the rest are sorted by date and then
                // by document number so the running balance follows time order.
                var rest = _rows.Where(r =>
                    !string.Equals(r.DocumentType, "Opening", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.BatchNo, _batchNo, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(r => r.Date).ThenBy(r => r.DocumentNo, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The batch's opening from LoadAsync; without a database manager it starts from zero.
                var openingBalance = _batchOpening;
                var rows = new List<StockMovementRow>
                {
                    new StockMovementRow
                    {
                        Date = _fromDate,
                        DocumentType = "Opening",
                        DocumentNo = "-",
                        InwardQty = openingBalance,
                        BalanceQty = openingBalance
                    }
                };
                rows.AddRange(rest);

                // The balance is rebuilt in the same row objects that _rows holds. For example, an
                // opening of 10, then +5 in, then 3 out gives balances of 15 and 12.
                var balance = openingBalance;
                foreach (var row in rows.Skip(1))
                {
                    balance += row.InwardQty - row.OutwardQty;
                    row.BalanceQty = balance;
                }
                display = rows;
            }

            var list = display.ToList();
            MovementGrid.ItemsSource = list;

            // In batch mode the list always holds the added opening row, so the "No movements"
            // text appears only when there is no batch.
            MovementGrid.Visibility = list.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            LoadingText.Visibility = list.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            LoadingText.Text = list.Count > 0 ? string.Empty : "No movements in this period.";

            var opening = list.FirstOrDefault();
            if (opening != null)
                OpeningText.Text = $"Opening as of {_fromDate:dd-MM-yyyy}: {opening.BalanceQty:N2}";

            // The closing is the last row's balance, or 0 when the list is empty.
            var closing = list.LastOrDefault()?.BalanceQty ?? 0m;
            var totalIn = list.Sum(r => r.InwardQty);
            var totalOut = list.Sum(r => r.OutwardQty);
            // Lines leaves out the first row, and Math.Max keeps an empty list at 0. In batch mode
            // In also counts the opening's InwardQty: with an opening of 10 and 5 received, In
            // shows 15.
            FooterText.Text = $"Lines: {Math.Max(0, list.Count - 1)}  ·  In: {totalIn:N2}  ·  Out: {totalOut:N2}  ·  Closing: {closing:N2}  ·  Enter opens document";
        }

        private void MovementGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataGridInputHelper.IsClickOnScrollBar(e.OriginalSource))
                return;
            DrillSelectedRow();
        }

        private void MovementGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                DrillSelectedRow();
                // Marking Enter as handled stops the grid's default Enter action, so only the
                // drill runs.
                e.Handled = true;
            }
        }

        private void DrillSelectedRow()
        {
            // Rows without a positive DocumentId, such as the added opening row whose DocumentId
            // is never set, have no document to open.
            if (MovementGrid.SelectedItem is not StockMovementRow row || row.DocumentId <= 0)
                return;

            // The result of TryDrill is discarded, so a failed drill gives no feedback here.
            _ = ReportNavigationService.TryDrill(new ReportDrillRequest
            {
                ReportKey = "StockMovement",
                Row = row,
            });
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
