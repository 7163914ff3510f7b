/*
 * Draws a horizontal bar chart comparing the last two fiscal-year columns of a comparison table,
 * sends the current report rows to PDF, print preview, printer, email or Excel, and lets a ledger
 * view hide lines for the current session only. Every output handler gets its rows from
 * GetExportRows and saves the column layout before calling a print or export service. The ledger
 * handlers share _ledgerMasterRows, _ledgerHiddenRows, _displayRows and _currentResult.
 * RememberLedgerMaster must first take a snapshot of the rows. Hiding or showing lines then
 * rebuilds the visible rows, running balances, summary and grid from that snapshot, so any later
 * export uses the filtered ledger.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Media;
using System.Windows.Shapes;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Views.Reports;

public partial class ModernReportView : UserControl
{
    private void RenderComparisonChart(DataTable table)
    {
        ComparisonChartCanvas.Children.Clear();
        // With nothing selected the metric is "Amt", and only columns that start with "FY " and
        // end with " Amt" match; the match is ordinal and therefore case-sensitive.
        var metric = ComparisonChartMetricCombo.SelectedItem as string ?? "Amt";
        var yearCols = table.Columns.Cast<DataColumn>()
            .Where(c => c.ColumnName.StartsWith("FY ", StringComparison.Ordinal)
                        && c.ColumnName.EndsWith(" " + metric, StringComparison.Ordinal))
            .Select(c => c.ColumnName)
            .ToList();
        // With fewer than two year columns there is nothing to compare, so only the border is
        // collapsed; the toggle button keeps its current visibility.
        if (yearCols.Count < 2)
        {
            ComparisonChartBorder.Visibility = Visibility.Collapsed;
            return;
        }

        // The two compared years are the last two matching columns in table column order; the year
        // text is never parsed.
        var prevYear = yearCols[^2];
        var lastYear = yearCols[^1];
        // For Profit, a DBNull in either year on any row other than the grand total disables the
        // whole chart. Height 0 keeps the canvas empty, and it was already cleared above.
        if (metric == "Profit" && table.AsEnumerable().Any(r =>
                r["Name"]?.ToString() != "GRAND TOTAL" &&
                (r[prevYear] is DBNull || r[lastYear] is DBNull)))
        {
            ComparisonChartTitle.Text = "Profit chart unavailable: at least one historical return has no linked source cost.";
            ComparisonChartCanvas.Height = 0;
            ComparisonChartBorder.Visibility = _showComparisonChart ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        // Total and closing rows are left out by name so they don't set the scale. With no
        // breakdown, each distinct Name becomes one bar. Otherwise rows are summed per Period
        // across all names. A cell that is not a decimal, such as DBNull, counts as 0.
        var rows = table.AsEnumerable()
            .Where(r => r["Name"]?.ToString() is not ("GRAND TOTAL" or "NET PROFIT / LOSS" or "TOTAL ASSETS" or "TOTAL LIABILITIES" or "CLOSING DIFFERENCE"))
            .GroupBy(r => _runOptions.Comparison.Breakdown == ComparisonBreakdown.None ? r["Name"]?.ToString() ?? string.Empty : r["Period"]?.ToString() ?? string.Empty)
            .Select(g => new
            {
                Label = g.Key,
                Prev = g.Sum(r => r[prevYear] is decimal v ? v : 0m),
                Last = g.Sum(r => r[lastYear] is decimal v ? v : 0m)
            })
            .ToList();
        // Ranking uses the absolute last-year value, so a large loss still makes the top 10.
        if (_runOptions.Comparison.Breakdown == ComparisonBreakdown.None)
            rows = rows.OrderByDescending(r => Math.Abs(r.Last)).Take(10).ToList();
        else
        {
            var order = _runOptions.Comparison.Breakdown == ComparisonBreakdown.Quarter
                ? new[] { "Q1", "Q2", "Q3", "Q4" }
                : new[] { "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec", "Jan", "Feb", "Mar" };
            // Array.IndexOf returns -1 for a label outside the list, so such periods sort ahead of
            // Q1 or Apr. Months run from April to March.
            rows = rows.OrderBy(r => Array.IndexOf(order, r.Label)).ToList();
        }
        // The toggle button appears whenever there is data, but the chart border also needs
        // _showComparisonChart to be set.
        ComparisonChartBorder.Visibility = _showComparisonChart && rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ComparisonChartToggleButton.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (rows.Count == 0) return;
        // The title suffix follows the metric: Amt reads "billed amount" for a trade-year
        // comparison and "amount" otherwise, Profit reads "historical profit", and any other
        // metric is treated as quantity.
        ComparisonChartTitle.Text = $"Trend · {prevYear} (blue) vs {lastYear} (green)" + (metric == "Amt" ? (IsTradeYearComparison() ? " · billed amount" : " · amount") : metric == "Profit" ? " · historical profit" : " · qty incl. free") + " · red = negative";
        // Each row takes 24 pixels: the label sits at top+3, the previous-year bar at top and the
        // last-year bar at top+10, each bar 8 high. For example, 10 rows give 10*24+6 = 246.
        ComparisonChartCanvas.Height = rows.Count * 24 + 6;
        // The scale is the largest absolute value in either year, with a floor of 1 so AddBar
        // never divides by zero. The largest value therefore draws the full 560 pixels.
        var max = Math.Max(1m, rows.Max(r => Math.Max(Math.Abs(r.Prev), Math.Abs(r.Last))));
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var top = i * 24;
            var label = new TextBlock { Text = row.Label, Width = 130, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 11, ToolTip = row.Label };
            Canvas.SetLeft(label, 2); Canvas.SetTop(label, top + 3);
            ComparisonChartCanvas.Children.Add(label);
            AddBar(row.Prev, max, top, Brushes.SteelBlue, prevYear);
            AddBar(row.Last, max, top + 10, Brushes.SeaGreen, lastYear);
        }
    }

    private void AddBar(decimal value, decimal scale, double top, Brush brush, string year)
    {
        // Width is |value|/scale*560; for example, 250 against a scale of 1000 gives 140 pixels. A
        // zero value still draws a 1-pixel sliver, and negative values are painted red whichever
        // year they belong to.
        var bar = new Rectangle {
            Width = Math.Max(1, (double)(Math.Abs(value) / scale) * 560),
            Height = 8,
            Fill = value < 0 ? Brushes.IndianRed : brush,
            RadiusX = 2,
            RadiusY = 2,
            ToolTip = $"{year}: {value:N2}"
        };
        // Bars start at x=145, just to the right of the 130-wide label placed at x=2.
        Canvas.SetLeft(bar, 145); Canvas.SetTop(bar, top);
        ComparisonChartCanvas.Children.Add(bar);
    }

    private void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetPrintPayload(out var rows, out var columns))
            return;

        try
        {
            PersistColumnLayout();
            var pdfPath = ReportExportService.BuildExportFilePath(_definition.Title, "pdf");
            // With the print service, the PDF uses the report key and run options. Without it, the
            // formatted export service builds the PDF from the title, rows, columns and summary
            // only.
            if (_reportPrintService != null)
                _reportPrintService.ExportPdf(_reportKey, _definition.Title, rows, columns, _currentResult?.Summary, pdfPath, runOptions: _runOptions);
            else
                _formattedExportService.ExportPdf(_definition.Title, rows, columns, _currentResult?.Summary, pdfPath);
            ReportExportService.OpenExportedFile(pdfPath);
            StatusText.Text = $"PDF saved and opened: {pdfPath}";
        }
        catch (Exception ex)
        {
            // Failures in building the path, exporting or opening the file all end here, and the
            // status line is left unchanged.
            MessageBox.Show("PDF export failed: " + ex.Message, "PDF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // Unlike PDF export, preview has no fallback when the print service is missing.
        if (_reportPrintService == null)
        {
            MessageBox.Show("Report print service not available.", "Preview", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (!TryGetPrintPayload(out var rows, out var columns))
            return;

        try
        {
            PersistColumnLayout();
            var result = _reportPrintService.ShowPrintPreview(_reportKey, _definition.Title, rows, columns, _currentResult?.Summary, runOptions: _runOptions);
            // A cancelled preview is not treated as an error; only a result that neither succeeded
            // nor was cancelled shows a message box.
            if (!result.Success && !result.Cancelled)
                MessageBox.Show(result.Message ?? "Print preview failed.", "Preview", MessageBoxButton.OK, MessageBoxImage.Error);
            else
                StatusText.Text = result.Message ?? "Print preview closed.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Print preview failed: " + ex.Message, "Preview", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_reportPrintService == null)
        {
            MessageBox.Show("Report print service not available.", "Print", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (!TryGetPrintPayload(out var rows, out var columns))
            return;

        try
        {
            PersistColumnLayout();
            var result = _reportPrintService.PrintToPrinter(_reportKey, _definition.Title, rows, columns, _currentResult?.Summary, runOptions: _runOptions);
            // Cancellation is checked before Success, so a cancelled print only updates the status
            // line even when Success is false.
            if (result.Cancelled)
                StatusText.Text = "Print cancelled.";
            else if (!result.Success)
                MessageBox.Show(result.Message ?? "Print failed.", "Print", MessageBoxButton.OK, MessageBoxImage.Error);
            else
                StatusText.Text = result.Message ?? "Report sent to printer.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Print failed: " + ex.Message, "Print", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetPrintPayload(out var rows, out var columns))
            return;

        try
        {
            PersistColumnLayout();
            var win = new ReportSendEmailWindow(new ReportEmailDialogContext
            {
                ReportKey = _reportKey,
                Title = _definition.Title,
                RunOptions = _runOptions,
                Rows = rows,
                Columns = columns,
                Summary = _currentResult?.Summary
            })
            {
                Owner = Window.GetWindow(this)
            };
            // The status line changes only when the dialog returns true; closing it any other way
            // leaves the status as it was.
            if (win.ShowDialog() == true)
                StatusText.Text = "Report email sent.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open send email dialog: " + ex.Message, "Email", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Columns are fetched even when there are no rows, but callers use them only when this returns
    /// true.
    /// </summary>
    private bool TryGetPrintPayload(out IList rows, out List<ReportColumnOption> columns)
    {
        rows = GetExportRows();
        columns = GetExportColumns();
        if (rows.Count == 0)
        {
            MessageBox.Show("No data to print.", "Report", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        return true;
    }

    private void RememberLedgerMaster()
    {
        // The snapshot is a separate list, so later filtering of _displayRows never shrinks the
        // master. The account line keeps its previous value when the first summary line is blank.
        _ledgerMasterRows = _displayRows.ToList();
        _ledgerHiddenRows.Clear();
        var firstSummary = _currentResult?.Summary?.FirstOrDefault()?.Text;
        if (!string.IsNullOrWhiteSpace(firstSummary))
            _ledgerAccountLine = firstSummary;
        if (ShowHiddenLedgerButton != null)
            ShowHiddenLedgerButton.IsEnabled = false;
    }

    private void HideLedgerRow_Click(object sender, RoutedEventArgs e)
    {
        // Hiding does nothing until RememberLedgerMaster has captured a master list.
        if (_ledgerMasterRows == null) return;
        if (ReportGrid.SelectedItem is not ReportDisplayRow selected)
        {
            StatusText.Text = "Select the ledger line to hide.";
            return;
        }
        // The Opening row cannot be hidden because ApplyLedgerVisibility takes the starting
        // balance from it.
        if (selected.RowKind == ReportRowKind.Data &&
            string.Equals(selected.EntryType, "Opening", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "The opening balance stays on this ledger.";
            return;
        }
        // The index is -1 when the selected row is not in the master list. In that case no
        // adjustment rows are collected, and the selection afterwards falls back to the last
        // visible data row.
        var voucherRowIndex = _ledgerMasterRows.IndexOf(selected);
        _ledgerHiddenRows.Add(selected);
        // Hiding a voucher also hides the BillAdjustment rows beneath it, up to the next Data row;
        // rows of other kinds in between stay visible. For example, with A, Adj1, Adj2, B, hiding
        // A hides A, Adj1 and Adj2.
        if (selected.RowKind == ReportRowKind.Data && voucherRowIndex >= 0)
        {
            for (var i = voucherRowIndex + 1; i < _ledgerMasterRows.Count; i++)
            {
                var adjustment = _ledgerMasterRows[i];
                if (adjustment.RowKind == ReportRowKind.Data)
                    break;
                if (adjustment.RowKind == ReportRowKind.BillAdjustment)
                    _ledgerHiddenRows.Add(adjustment);
            }
        }
        ApplyLedgerVisibility(voucherRowIndex);
    }

    private void ShowHiddenLedgerRows_Click(object sender, RoutedEventArgs e)
    {
        if (_ledgerMasterRows == null || _ledgerHiddenRows.Count == 0) return;
        _ledgerHiddenRows.Clear();
        // -1 gives no selection hint, so the last visible data row is selected.
        ApplyLedgerVisibility(-1);
    }

    private void ApplyLedgerVisibility(int hiddenIndex)
    {
        if (_ledgerMasterRows == null) return;
        // Visible rows keep master order, which the running-balance recalculation relies on.
        var visible = _ledgerMasterRows.Where(row => !_ledgerHiddenRows.Contains(row)).ToList();
        // The opening balance is the signed running balance of the visible Opening row, or 0 when
        // there is none.
        var opening = visible.FirstOrDefault(row =>
                row.RowKind == ReportRowKind.Data &&
                string.Equals(row.EntryType, "Opening", StringComparison.OrdinalIgnoreCase))
            ?.SignedRunningBalance ?? 0m;
        // Balances are recomputed only over visible rows, so a hidden voucher drops out of every
        // later balance. The row objects are shared with the master list and are updated in place.
        PendingChallanReportAugmenter.RecalculateLedgerBalances(visible, opening);
        ReportDisplayRow? currentVoucher = null;
        // Each adjustment row copies the balance and debit flag of the nearest voucher above it.
        foreach (var row in visible)
        {
            if (row.RowKind == ReportRowKind.Data)
            {
                currentVoucher = row;
                continue;
            }
            if (row.RowKind == ReportRowKind.BillAdjustment && currentVoucher != null)
            {
                row.RunningBalance = currentVoucher.RunningBalance;
                row.BalanceIsDebit = currentVoucher.BalanceIsDebit;
            }
        }
        _displayRows = visible;
        ReportGrid.ItemsSource = visible;
        // The Opening row is excluded here so it is not counted twice. For example, an opening of
        // 1000 with 500 debit and 200 credit gives a closing of 1300, shown as an absolute value
        // with its debit flag.
        var voucherRows = visible.Where(row =>
            row.RowKind == ReportRowKind.Data &&
            !string.Equals(row.EntryType, "Opening", StringComparison.OrdinalIgnoreCase));
        var debit = voucherRows.Sum(row => row.DebitAmount);
        var credit = voucherRows.Sum(row => row.CreditAmount);
        var closing = opening + debit - credit;
        var summary = new List<ReportSummaryLine>
        {
            new() { Text = _ledgerAccountLine },
            new() { Text = $"Opening: {MasterDisplayFormatService.FormatLedgerBalanceAbsolute(Math.Abs(opening), opening >= 0)}" },
            new() { Text = $"Closing: {MasterDisplayFormatService.FormatLedgerBalanceAbsolute(Math.Abs(closing), closing >= 0)}" },
            new() { Text = $"Debit: {debit:N2}" },
            new() { Text = $"Credit: {credit:N2}" }
        };
        if (_ledgerHiddenRows.Count > 0)
            summary.Add(new ReportSummaryLine { Text = $"Hidden for this view: {_ledgerHiddenRows.Count}" });
        // The result is replaced so that summary, export and print all see the filtered rows and
        // the new summary lines. Sheet name and drill hint carry over from the previous result, or
        // come from the definition.
        _currentResult = new ReportScreenResult
        {
            Items = visible,
            ExportData = visible,
            ExportSheetName = _currentResult?.ExportSheetName ?? _definition.Title,
            DrillHint = _currentResult?.DrillHint ?? _definition.DrillHint,
            Summary = summary
        };
        RenderSummary(summary);
        ApplySearchFilter();
        ShowHiddenLedgerButton.IsEnabled = _ledgerHiddenRows.Count > 0;
        // Selection moves to the first unhidden data row after the hidden line in master order;
        // otherwise it goes to the last visible data row.
        var select = hiddenIndex < 0 ? null : _ledgerMasterRows
            .Skip(hiddenIndex + 1)
            .FirstOrDefault(row => !_ledgerHiddenRows.Contains(row) && row.RowKind == ReportRowKind.Data);
        select ??= visible.LastOrDefault(row => row.RowKind == ReportRowKind.Data);
        if (select != null)
        {
            ReportGrid.SelectedItem = select;
            ReportGrid.ScrollIntoView(select);
        }
        StatusText.Text = _ledgerHiddenRows.Count > 0
            ? $"{_ledgerHiddenRows.Count} line(s) hidden for this view. The vouchers stay in the books. Alt+U shows them again."
            : $"{visible.Count(row => row.RowKind == ReportRowKind.Data)} data row(s). Alt+H hides the selected line for this view.";
    }

    private void RenderSummary(IEnumerable<ReportSummaryLine> lines)
    {
        SummaryItems.Items.Clear();
        foreach (var line in lines)
        {
            // A colour string on a summary line is parsed with BrushConverter. Otherwise the
            // themed ReportPrimaryTextBrush is used, or black when that resource is missing.
            SummaryItems.Items.Add(new TextBlock
            {
                Text = line.Text,
                FontSize = 13,
                Foreground = !string.IsNullOrWhiteSpace(line.Foreground)
                    ? (Brush)new BrushConverter().ConvertFromString(line.Foreground)!
                    : (TryFindResource("ReportPrimaryTextBrush") as Brush ?? Brushes.Black),
                Margin = new Thickness(0, 0, 24, 2)
            });
        }
    }

    /// <summary>Stock &amp; Sales: batch line → item movement. Amt line stays standard drill.</summary>
    private bool TryOpenItemMovementDrill(ReportDisplayRow displayRow, object? selected)
    {
        // Returning false lets the caller fall back to the standard drill. Only rows with a
        // positive ProductId in this report key qualify.
        if (!string.Equals(_reportKey, "StockSalesStatement", StringComparison.OrdinalIgnoreCase))
            return false;
        if (displayRow.ProductId <= 0)
            return false;

        if (string.Equals(displayRow.StatementLineType, "Amt", StringComparison.OrdinalIgnoreCase))
            return false;

        // The hosting MDI is looked up before the modal dialog opens, so RestoreReportSelection
        // can restore the selection after the dialog closes.
        var mdiHost = MdiNavigationHelper.FindHostingMdi(this);
        // The drill window gets the batch number and the report's From and To filter dates, so the
        // movement matches the period shown.
        var win = new ItemMovementDrillWindow(displayRow.ProductId, displayRow.ProductName ?? string.Empty,
            displayRow.BatchNo, _runOptions.Filter.FromDate, _runOptions.Filter.ToDate)
        {
            Owner = Window.GetWindow(this)
        };
        win.ShowDialog();
        RestoreReportSelection(selected, mdiHost);
        return true;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var rows = GetExportRows();
        if (rows.Count == 0)
        {
            MessageBox.Show("No data to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            PersistColumnLayout();
            var filePath = ReportExportService.BuildExportFilePath(_definition.Title, "xlsx");
            var columns = GetExportColumns();
            // Firm print details are resolved from the application's service container each time
            // an export runs.
            var firmPrint = App.Services.GetRequiredService<IFirmContextService>().GetPrintDetails();
            _formattedExportService.ExportExcel(_definition.Title, rows, columns, _currentResult?.Summary, filePath, firmPrint, _runOptions);

            ReportExportService.OpenExportedFile(filePath);
            StatusText.Text = $"Excel saved and opened: {filePath}";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed: " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private IList GetExportRows()
    {
        // Rows are chosen in this order: displayed rows, then DataTable export rows, then a
        // non-empty export list, then the item list, and finally an empty array. A DataTable with
        // no rows returns an empty list and does not fall through to Items.
        if (_displayRows.Count > 0)
            return _displayRows;
        if (_currentResult?.ExportData is DataTable exportTable)
            return exportTable.Rows.Cast<DataRow>().ToList();
        if (_currentResult?.ExportData is IList exportList && exportList.Count > 0)
            return exportList;
        if (_currentResult?.Items is IList itemList && itemList.Count > 0)
            return itemList;
        return Array.Empty<object>();
    }
}
