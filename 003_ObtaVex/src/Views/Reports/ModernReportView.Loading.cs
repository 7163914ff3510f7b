/*
 * Loads a report into the view's grid and saves the user's column arrangement back into the run
 * options. LoadReportAsync blocks a second load while a session is active and shows a loading
 * panel whose hint ticks with the elapsed time. It then either runs the report through the catalog
 * and binds it with BindReportResult, or takes the streaming path in LoadStreamingReportAsync,
 * which sorts, augments and reshapes rows for each report key before binding them.
 * BindReportResult hands monthwise pivots to BindMonthwiseResult, which rebuilds the grid columns
 * from a DataTable and may draw a year comparison chart. Cancellation and failure are reported in
 * LoadReportAsync, and its finally block stops the timer and clears the session only if it still
 * owns it.
 */
using System.IO;
using System.Text.Json;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using PdfSharp.Pdf;
using System.Linq;
using System.Windows.Data;
using PdfSharp.Drawing;
using WpfToolkit = System.Windows.Controls;

namespace ObtaVex.Views.Reports;

public partial class ModernReportView
{
    /// <summary>
    /// Copies each grid column's position and width onto the run option whose BindingPath matches
    /// the column's SortMemberPath, ignoring case. It then renumbers every option and saves the
    /// whole set. Columns with no sort path, and columns with no matching option, are skipped.
    /// </summary>
    private void PersistColumnLayout()
    {
        for (var i = 0; i < ReportGrid.Columns.Count; i++)
        {
            var wpfColumn = ReportGrid.Columns[i];
            var bindingPath = wpfColumn.SortMemberPath;
            if (string.IsNullOrWhiteSpace(bindingPath))
            {
                continue;
            }

            var option = _runOptions.Columns.FirstOrDefault(c =>
                string.Equals(c.BindingPath, bindingPath, StringComparison.OrdinalIgnoreCase));
            if (option == null)
            {
                continue;
            }

            // A negative DisplayIndex falls back to the column's position in the Columns
            // collection.
            option.DisplayOrder = wpfColumn.DisplayIndex >= 0 ? wpfColumn.DisplayIndex : i;
            // A column measured at 24 pixels or less keeps its stored width. A fixed pixel column
            // is stored at its measured width.
            if (wpfColumn.Width.IsAbsolute && wpfColumn.ActualWidth > 24)
            {
                option.Width = wpfColumn.ActualWidth;
                option.IsStarWidth = false;
                continue;
            }

            // Auto and size-to-content columns are recorded as fixed pixel widths at their current
            // measured size. For a star column only the star flag is set, and its stored Width is
            // left unchanged.
            if (wpfColumn.ActualWidth > 24 && (wpfColumn.Width.IsAuto
                || wpfColumn.Width.IsSizeToCells || wpfColumn.Width.IsSizeToHeader))
            {
                option.Width = wpfColumn.ActualWidth;
                option.IsStarWidth = false;
            }
            else if (wpfColumn.Width.IsStar)
            {
                option.IsStarWidth = true;
            }
        }

        // Collects the paths shown on the grid, so options for columns not on the grid sort after
        // the shown ones.
        var onGrid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var c = 0; c < ReportGrid.Columns.Count; c++)
        {
            var gridPath = ReportGrid.Columns[c].SortMemberPath;
            if (string.IsNullOrWhiteSpace(gridPath))
            {
                continue;
            }

            onGrid.Add(gridPath);
        }

        // Example: shown A at DisplayIndex 2, shown B at 0, and off-grid C with DisplayOrder 1
        // sort as B, A, C. They are then renumbered 0, 1, 2.
        var orderedColumns = _runOptions.Columns
            .OrderBy(c => onGrid.Contains(c.BindingPath) ? 0 : 1)
            .ThenBy(c => c.DisplayOrder)
            .ThenBy(c => c.BindingPath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Renumbering makes the orders contiguous from zero. This removes gaps and ties left by
        // mixing grid indexes with the stored orders of off-grid options.
        for (var i = 0; i < orderedColumns.Count; i++)
        {
            orderedColumns[i].DisplayOrder = i;
        }

        _runOptions.Columns = orderedColumns;
        // The full option set is handed to the settings service, including columns that are not on
        // the grid.
        ReportColumnSettingsService.Save(_runOptions);
    }

    /// <summary>
    /// Returns at once while a session is active, so repeated triggers cannot start parallel loads.
    /// The local session variable is the one used for every cancel check below.
    /// </summary>
    private async Task LoadReportAsync()
    {
        if (_reportEngine == null)
        {
            MessageBox.Show("Report engine not available.", "Report", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (_reportSession != null)
        {
            return;
        }

        var session = ReportQuerySession.Start();
        _reportSession = session;
        // The start time feeds the elapsed text that LoadTimer_Tick writes into the cancel hint.
        _loadStartedUtc = DateTime.UtcNow;
        LoadingText.Text = "Preparing the report…";
        LoadingCancelHint.Text = "Press Esc to cancel";
        LoadingCancelHint.Visibility = Visibility.Visible;
        LoadingPanel.Visibility = Visibility.Visible;
        LoadingProgress.Visibility = Visibility.Visible;
        ReportGrid.Visibility = Visibility.Collapsed;
        StatusText.Text = "Working… press Esc to cancel.";
        StartLoadTimer();
        // Focus moves to the view itself while the grid is collapsed, so key presses reach the
        // view during the load.
        Focus();
        Keyboard.Focus(this);

        try
        {
            // This check comes before the streaming check, so a daily date summary always goes
            // through the catalog run even if streaming is supported.
            if (_reportQueryService?.IsDailyDateSummary(_reportKey) == true)
            {
                _currentResult = await ReportCatalogService.RunWithOptions(_reportKey, _reportEngine, _runOptions, App.Services);
                // A cancel that arrives while the catalog run is finishing becomes an exception
                // here, so the stale result is never bound.
                session.Token.ThrowIfCancellationRequested();
                BindReportResult(_currentResult);
                FocusReportGrid(selectFirstDataRow: true);
                return;
            }

            if (_reportQueryService?.SupportsStreaming(_reportKey) == true)
            {
                await LoadStreamingReportAsync(session.Token);
                return;
            }

            _currentResult = await ReportCatalogService.RunWithOptions(_reportKey, _reportEngine, _runOptions, App.Services);
            session.Token.ThrowIfCancellationRequested();
            BindReportResult(_currentResult);
            FocusReportGrid(selectFirstDataRow: true);
        }
        catch (Exception) when (session.Token.IsCancellationRequested)
        {
            // Once the token is set, any exception counts as a cancel, whatever its type. The
            // panel stays visible with "Cancelled.", and the options callback runs only while the
            // view is still loaded.
            LoadingProgress.Visibility = Visibility.Collapsed;
            LoadingCancelHint.Visibility = Visibility.Collapsed;
            LoadingText.Text = "Cancelled.";
            LoadingPanel.Visibility = Visibility.Visible;
            StatusText.Text = "Report cancelled.";
            if (_onOptions != null && IsLoaded)
            {
                _onOptions();
            }
        }
        catch (Exception ex)
        {
            // The error is appended with a local timestamp and the report key to report-errors.log
            // in the Logs folder under the application data directory. The folder is created if
            // absent.
            try
            {
                var logDir = Path.Combine(AppPaths.GetApplicationDataDirectory(), "Logs");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(
                    Path.Combine(logDir, "report-errors.log"),
                    $"{DateTime.Now:O} {_reportKey}: {ex}{Environment.NewLine}");
            }
            catch
            {
                // Logging must not hide the original report failure.
            }

            // A deadlock anywhere in the exception chain gets a fixed explanatory message. Every
            // other failure shows the outer exception's message.
            var message = IsPostgresDeadlock(ex)
                ? "PostgreSQL reported a deadlock while reading report data. Automatic retries did not succeed. Please retry after any concurrent database maintenance or import has finished."
                : ex.Message;
            LoadingText.Text = message;
            LoadingCancelHint.Visibility = Visibility.Collapsed;
            LoadingPanel.Visibility = Visibility.Visible;
            LoadingProgress.Visibility = Visibility.Collapsed;
            StatusText.Text = "Report load failed: " + message;
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the elapsed-time timer never outlives
            // the load.
            StopLoadTimer();
            // The field is cleared only if it still refers to this session, so a session stored by
            // another load is not lost. This session is disposed either way.
            if (ReferenceEquals(_reportSession, session))
            {
                _reportSession = null;
            }

            session.Dispose();
        }
    }

    /// <summary>
    /// Walks the InnerException chain, so a deadlock wrapped in other exceptions is still found.
    /// SQLSTATE 40P01 is PostgreSQL's deadlock_detected code.
    /// </summary>
    private static bool IsPostgresDeadlock(Exception exception)
    {
        for (var inner = exception; inner != null; inner = inner.InnerException)
        {
            if (inner is Npgsql.PostgresException postgres && postgres.SqlState == "40P01")
            {
                return true;
            }
        }

        return false;
    }

    private void StartLoadTimer()
    {
        // The timer is created once and reused. Removing the handler before adding it keeps
        // exactly one subscription, even if StartLoadTimer runs twice without a stop.
        _loadTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _loadTimer.Tick -= LoadTimer_Tick;
        _loadTimer.Tick += LoadTimer_Tick;
        _loadTimer.Start();
    }

    private void StopLoadTimer()
    {
        if (_loadTimer == null)
        {
            return;
        }

        _loadTimer.Stop();
        _loadTimer.Tick -= LoadTimer_Tick;
    }

    /// <summary>
    /// Ticks after the session is cleared change nothing. Example: 75 seconds after the start, the
    /// hint reads "Press Esc to cancel · 1:15".
    /// </summary>
    private void LoadTimer_Tick(object? sender, EventArgs e)
    {
        if (_reportSession == null)
        {
            return;
        }

        var elapsed = DateTime.UtcNow - _loadStartedUtc;
        LoadingCancelHint.Text = $"Press Esc to cancel · {elapsed:m\\:ss}";
    }

    /// <summary>
    /// Returns without binding anything when either service is missing. The loading panel then
    /// stays as LoadReportAsync set it.
    /// </summary>
    private async Task LoadStreamingReportAsync(CancellationToken cancellationToken)
    {
        if (_reportQueryService == null || _reportEngine == null)
        {
            return;
        }

        // Row counts reported during streaming are queued onto the UI thread through the
        // dispatcher. For example, 12500 becomes "Loading report… 12,500 row(s)".
        var progress = new Progress<int>(count =>
        {
            Dispatcher.BeginInvoke(() => LoadingText.Text = $"Loading report… {count:N0} row(s)");
        });

        LoadingText.Text = "Loading report data…";
        var isLedger = string.Equals(_reportKey, "Ledger", StringComparison.OrdinalIgnoreCase);
        List<ReportDisplayRow> rawRows;
        if (isLedger)
        {
            // Ledger displays cash *flow*, so every visit of a bill must be a row.
            // Collapsing to one row per bill — as the default link-code merge does — loses the
            // second leg of the partial receipt that explains the Pending Amt.
            rawRows = await _reportQueryService.LoadAsync(_reportKey, _runOptions, cancellationToken);
        }
        else
        {
            // Non-ledger reports stream in batches into one list and report running counts through
            // progress. The ledger load above reports no counts.
            rawRows = await ReportStreamBatcher.LoadIntoListAsync(
                _reportQueryService.StreamAsync(_reportKey, _runOptions, cancellationToken),
                progress);
        }

        // Pending challan rows are added only for non-ledger reports. The augmenter gets
        // CancellationToken.None, so a cancel during it is noticed only at the next token check.
        if (!isLedger && PendingChallanReportHelper.IsIncludePendingChallan(_runOptions))
        {
            var dbManager = App.Services.GetRequiredService<IDatabaseManager>();
            rawRows = await PendingChallanReportAugmenter.AugmentAsync(
                _reportKey, _runOptions, rawRows, dbManager, CancellationToken.None);
        }

        // Statement Register ships sorted by party; an ageing list reads oldest bill first.
        if (ReportKeys.IsOutstanding(_reportKey))
        {
            rawRows = ReportQueryService.SortOutstandingRows(rawRows);
        }

        // Invoice Detail Register ships sorted by book + bill + item; render that way.
        var isInvoiceDetail = string.Equals(
            _reportKey, "InvoiceDetailRegister", StringComparison.OrdinalIgnoreCase);
        if (isInvoiceDetail)
        {
            InvoiceDetailRegisterDisplay.SortByBill(rawRows);
            // Entry columns carry the invoice's header-level charges, which recur once per
            // item line — blank the repeats so a bill's figure lands on one line, not N.
            InvoiceDetailRegisterDisplay.BlankRepeatedHeaderAmounts(rawRows);
        }

        // Cancellation is checked here, after every row has been loaded and reordered, and again
        // before binding.
        cancellationToken.ThrowIfCancellationRequested();

        LoadingText.Text = "Preparing display...";
        // The options reference is copied into a local for the background lambdas. The build then
        // uses the options present at this point even if the field is reassigned.
        var runOptions = _runOptions;
        if (ReportKeys.IsOutstanding(_reportKey))
        {
            // Both display builds run off the UI thread, and the result is assigned back on it
            // after the await.
            _displayRows = await Task.Run(() =>
                OutstandingStatementBuilder.Build(rawRows, runOptions));
        }
        else
        {
            _displayRows = await Task.Run(() =>
            {
                var built = ReportResultBuilder.ApplyHierarchyToDisplayRows(rawRows, runOptions);
                if (isInvoiceDetail)
                {
                    // Text blanking runs on the built rows after the hierarchy step. Amount
                    // blanking ran earlier, on the raw rows.
                    InvoiceDetailRegisterDisplay.BlankRepeatedHeaderText(built);
                }

                return built;
            });

            // For BillPendingReceivable, a running pending total is written into CumulativeAmount
            // from OutstandingAmount on data rows only, keyed by PartyId. The display rows are
            // then finalised.
            if (string.Equals(_reportKey, "BillPendingReceivable", StringComparison.OrdinalIgnoreCase))
            {
                OutstandingBillDisplayHelper.ApplyCumulativePending(
                    _displayRows.Where(r => r.RowKind == ReportRowKind.Data).ToList(),
                    r => r.OutstandingAmount,
                    (r, value) => r.CumulativeAmount = value,
                    r => r.PartyId);
                OutstandingBillDisplayHelper.FinalizeOutstandingDisplayRows(_displayRows);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The grid binds the same list that the search filter, summary and result below all use.
        ReportGrid.ItemsSource = _displayRows;
        ReportGrid.Visibility = Visibility.Visible;
        LoadingPanel.Visibility = Visibility.Collapsed;

        // Only visible options, in their stored DisplayOrder, are auto-fitted against the display
        // rows.
        var visibleColumns = _runOptions.Columns.Where(c => c.IsVisible).OrderBy(c => c.DisplayOrder).ToList();
        RunWithoutColumnLayoutSave(() => ReportGridColumnAutoFit.Apply(ReportGrid, visibleColumns, _displayRows));
        var summaryTask = _reportQueryService is null
            ? Task.FromResult<IReadOnlyList<ReportSummaryLine>>(Array.Empty<ReportSummaryLine>())
            : _reportQueryService.BuildSummaryAsync(_reportKey, _runOptions, _displayRows);
        var summaryLines = await summaryTask;

        // Items and ExportData reference the same display list, while the sheet title and drill
        // hint come from the report definition.
        _currentResult = new ReportScreenResult
        {
            Items = _displayRows,
            ExportData = _displayRows,
            ExportSheetName = _definition.Title,
            DrillHint = _definition.DrillHint,
            Summary = [.. summaryLines]
        };

        RenderSummary(_currentResult.Summary);
        DrillHintText.Text = _currentResult.DrillHint;
        var dataRows = _displayRows.Count(r => r.RowKind == ReportRowKind.Data);
        if (isLedger)
        {
            RememberLedgerMaster();
        }

        // The count covers Data rows only, so header and total rows are excluded. Ledger shows its
        // own hide and unhide shortcuts.
        StatusText.Text = isLedger
            ? $"{dataRows} data row(s). Alt+H hides the selected line for this view · Alt+U shows hidden lines · Enter drill · F7 Preview · F8 PDF · Ctrl+P Print · F9 Excel · Esc options."
            : $"{dataRows} data row(s). ↑↓ data rows · Tab/Shift+Tab columns · Enter drill · F7 Preview · F8 PDF · Ctrl+P Print · F9 Excel · Esc options.";
        ApplySearchFilter();
        RefreshPrintOptionsPanel();
        // PharmaTrack grids (e.g., Invoice Statement) are wrapping-text viewers with
        // visible row separators. Leave the single-line selection highlight cleared so
        // the text stays readable.
        FocusReportGrid(selectFirstDataRow: !ReportStructuredLayoutCatalog.UsesPharmaTrackDisplay(_reportKey));
    }

    /// <summary>
    /// Deselect any row so the single-line highlight does not strike through
    /// the wrapping text of PharmaTrack-style grids. The user reads a normal
    /// table with visible row lines instead (see ReportStructuredLayoutCatalog).
    /// </summary>
    private void ClearStructuredGridSelection()
    {
        if (!ReportStructuredLayoutCatalog.UsesPharmaTrackDisplay(_reportKey))
        {
            return;
        }

        ReportGrid.UnselectAll();
    }

    /// <summary>
    /// Selects the first navigable row when asked or when nothing is selected. Otherwise it keeps
    /// the current selection and scrolls to it. With no navigable rows, neither selection nor focus
    /// changes.
    /// </summary>
    private void FocusReportGrid(bool selectFirstDataRow = false)
    {
        var rows = GetNavigableRows();
        if (rows.Count == 0)
        {
            return;
        }

        if (selectFirstDataRow || ReportGrid.SelectedItem == null)
        {
            ReportGrid.SelectedItem = rows[0];
            ReportGrid.ScrollIntoView(rows[0]);
        }
        else if (ReportGrid.SelectedItem != null)
        {
            ReportGrid.ScrollIntoView(ReportGrid.SelectedItem);
        }

        ReportGrid.Focus();
        Keyboard.Focus(ReportGrid);
    }

    private void ReportGrid_GotFocus(object sender, RoutedEventArgs e)
    {
        // Selects the first row only when nothing is selected and the report is not
        // PharmaTrack-style, so structured grids stay unselected on focus.
        if (ReportGrid.SelectedItem == null && !ReportStructuredLayoutCatalog.UsesPharmaTrackDisplay(_reportKey))
        {
            FocusReportGrid(selectFirstDataRow: true);
        }
    }

    /// <summary>
    /// Monthwise pivots leave this path at once. Other results are rebuilt around the chosen row
    /// set, so Items and ExportData always match what the grid shows.
    /// </summary>
    private void BindReportResult(ReportScreenResult result)
    {
        if (IsMonthwisePivot())
        {
            BindMonthwiseResult(result);
            return;
        }

        _currentResult = result;
        // Grand-Total rows for tabular reports. T-Form final accounts, structured
        // layouts and the cash/bank book are shown as built.
        var rows = IsFinalAccountTFormReport()
            || ReportStructuredLayoutCatalog.UsesPharmaTrackDisplay(_reportKey)
            || _reportKey == "CashBankBook"
            ? result.Items
            : ReportNumericTotalHelper.AppendGrandTotalIfMissing(result.Items);
        _currentResult = new ReportScreenResult
        {
            Items = rows,
            ExportData = rows,
            FinalAccountHierarchy = result.FinalAccountHierarchy,
            ExportSheetName = result.ExportSheetName,
            DrillHint = result.DrillHint,
            Summary = result.Summary
        };
        // _displayRows is refreshed only when the rows are display rows. A list is copied, and
        // another sequence is cast only if every item is a ReportDisplayRow. Otherwise
        // _displayRows is left unchanged.
        if (rows is IList<ReportDisplayRow> displayRows)
        {
            _displayRows = [.. displayRows];
        }
        else if (rows.Cast<object>().All(item => item is ReportDisplayRow))
        {
            _displayRows = rows.Cast<ReportDisplayRow>().ToList();
        }

        ReportGrid.ItemsSource = rows;
        ReportGrid.Visibility = Visibility.Visible;
        LoadingPanel.Visibility = Visibility.Collapsed;
        ClearStructuredGridSelection();
        var visibleColumns = _runOptions.Columns.Where(c => c.IsVisible).OrderBy(c => c.DisplayOrder).ToList();
        RunWithoutColumnLayoutSave(() => ReportGridColumnAutoFit.Apply(ReportGrid, visibleColumns, rows.Cast<object>()));
        RenderSummary(result.Summary);
        // An empty or whitespace drill hint from the result falls back to the definition's hint.
        // T-Form reports then replace it through UpdateTFormDrillHint.
        DrillHintText.Text = string.IsNullOrWhiteSpace(result.DrillHint) ? _definition.DrillHint : result.DrillHint;
        if (IsFinalAccountTFormReport())
        {
            UpdateTFormDrillHint();
        }

        StatusText.Text = IsFinalAccountTFormReport()
            ? $"{rows.Count} row(s). ↑↓ rows · Tab or ←→ changes side · Enter expand/drill · F7 Preview · F8 PDF · Ctrl+P Print · F9 Excel."
            : $"{rows.Count} row(s). ↑↓ data rows · Tab/Shift+Tab columns · Enter drill · F6 Email · F7 Preview · F8 PDF · Ctrl+P Print · F9 Excel · Esc options.";
        ApplySearchFilter();
        RefreshPrintOptionsPanel();
    }

    /// <summary>
    /// Requires a DataTable in ExportData and rebuilds every grid column from its columns. Without
    /// a table it shows a message in the loading panel and hides the grid.
    /// </summary>
    private void BindMonthwiseResult(ReportScreenResult result)
    {
        _currentResult = result;
        // Pivot rows are bound as DataRowView items, so the display-row list is emptied rather
        // than kept stale.
        _displayRows.Clear();
        var displayTable = result.ExportData as System.Data.DataTable;
        if (displayTable == null)
        {
            LoadingText.Text = "Comparison report returned no grid data.";
            LoadingPanel.Visibility = Visibility.Visible;
            LoadingProgress.Visibility = Visibility.Collapsed;
            ReportGrid.Visibility = Visibility.Collapsed;
            return;
        }

        RunWithoutColumnLayoutSave(() =>
        {
            // Width watchers are detached before the columns are cleared and reattached to each
            // new column, so none stays on a removed column.
            DetachColumnWidthWatchers();
            ReportGrid.Columns.Clear();
            ReportGrid.AutoGenerateColumns = false;
            foreach (System.Data.DataColumn column in displayTable.Columns)
            {
                // DimensionId is hidden only for year comparison. RowKind is always hidden, and
                // Name is hidden only for DynamicTrade.
                if (IsYearComparison() && column.ColumnName == "DimensionId")
                {
                    continue;
                }

                // RowKind drives row colouring; it is not a display column.
                if (column.ColumnName == "RowKind")
                {
                    continue;
                }

                // The dynamic trade view does not show the Name column.
                if (_reportKey == "DynamicTrade" && column.ColumnName == "Name")
                {
                    continue;
                }

                // The indexer path "[Column]" reads the value from each DataRowView by column
                // name. Decimal and double columns get two-decimal formatting.
                var binding = new Binding($"[{column.ColumnName}]");
                if (column.DataType == typeof(decimal) || column.DataType == typeof(double))
                {
                    binding.StringFormat = "N2";
                    // Format amounts with Indian digit grouping.
                    binding.ConverterCulture = IndianNumberFormat.Culture;
                }

                // Name takes the remaining space as a star column and Code is 90 pixels. Every
                // other column is 134 pixels for DynamicTrade or year comparison, and 88
                // otherwise.
                var wpfColumn = new DataGridTextColumn
                {
                    Header = column.ColumnName,
                    Binding = binding,
                    SortMemberPath = column.ColumnName,
                    Width = column.ColumnName == "Name"
                        ? new DataGridLength(1, DataGridLengthUnitType.Star)
                        : new DataGridLength(
                            column.ColumnName == "Code" ? 90 : (_reportKey == "DynamicTrade" || IsYearComparison() ? 134 : 88),
                            DataGridLengthUnitType.Pixel)
                };
                if (column.DataType == typeof(decimal) || column.DataType == typeof(double))
                {
                    // Double columns are aligned as decimal, so every numeric column lines up the
                    // same way.
                    ObtaVex.Services.GridColumnAlignmentHelper.ApplyToTextColumn(wpfColumn, typeof(decimal), column.ColumnName, stringFormat: "N2");
                }
                else
                {
                    ObtaVex.Services.GridColumnAlignmentHelper.ApplyToTextColumn(wpfColumn, typeof(string), column.ColumnName);
                }

                ReportGrid.Columns.Add(wpfColumn);
                AttachColumnWidthWatcher(wpfColumn);
            }

            ObtaVex.Services.QtyDecimalEntryGuard.ApplyQtyFormats(ReportGrid);
        });
        // The grid binds a fixed list taken from the table's default view, and the filter headers
        // are applied after binding.
        ReportGrid.ItemsSource = displayTable.DefaultView.Cast<System.Data.DataRowView>().ToList();
        ApplyReportFilterHeaders();

        ReportGrid.Visibility = Visibility.Visible;
        LoadingPanel.Visibility = Visibility.Collapsed;
        ClearStructuredGridSelection();
        RenderSummary(result.Summary);
        if (IsYearComparison())
        {
            SetComparisonChartMeasures(displayTable);
            RenderComparisonChart(displayTable);
        }
        else
        {
            ComparisonChartBorder.Visibility = Visibility.Collapsed;
        }

        DrillHintText.Text = result.DrillHint;
        // The row count is the table's row count minus one, floored at zero. For example, 13 rows
        // show "12 row(s)" and an empty table shows 0.
        StatusText.Text = $"{Math.Max(0, displayTable.Rows.Count - 1)} row(s). ↑↓ rows · Tab/Shift+Tab columns · F9 Excel · Esc options.";
        ApplySearchFilter();
        RefreshPrintOptionsPanel();
    }

    /// <summary>
    /// Flips chart visibility and keeps the button caption in step with it.
    /// </summary>
    private void ComparisonChartToggle_Click(object sender, RoutedEventArgs e)
    {
        _showComparisonChart = !_showComparisonChart;
        ComparisonChartBorder.Visibility = _showComparisonChart ? Visibility.Visible : Visibility.Collapsed;
        ComparisonChartToggleButton.Content = _showComparisonChart ? "Hide chart" : "Show chart";
    }

    /// <summary>
    /// Offers each of Amt, Qty and Profit only if some column starts with "FY " and ends with a
    /// space and that metric. The handler is detached while the list is rebuilt, so clearing and
    /// reselecting do not redraw the chart.
    /// </summary>
    private void SetComparisonChartMeasures(System.Data.DataTable table)
    {
        var selected = ComparisonChartMetricCombo.SelectedItem as string;
        ComparisonChartMetricCombo.SelectionChanged -= ComparisonChartMetricCombo_SelectionChanged;
        ComparisonChartMetricCombo.Items.Clear();
        foreach (var metric in new[] { "Amt", "Qty", "Profit" })
        {
            if (table.Columns.Cast<System.Data.DataColumn>().Any(c =>
                c.ColumnName.StartsWith("FY ", StringComparison.Ordinal)
                && c.ColumnName.EndsWith(" " + metric, StringComparison.Ordinal)))
            {
                ComparisonChartMetricCombo.Items.Add(metric);
            }
        }
        // The previous choice is kept if it is still offered. Otherwise the first metric is
        // chosen, or none if the list is empty.
        ComparisonChartMetricCombo.SelectedItem = ComparisonChartMetricCombo.Items.Contains(selected)
            ? selected
            : ComparisonChartMetricCombo.Items.Cast<object>().FirstOrDefault();
        // The picker is shown only when there are at least two metrics to choose from.
        ComparisonChartMetricCombo.Visibility = ComparisonChartMetricCombo.Items.Count > 1
            ? Visibility.Visible
            : Visibility.Collapsed;
        ComparisonChartMetricCombo.SelectionChanged += ComparisonChartMetricCombo_SelectionChanged;
    }

    /// <summary>
    /// Redraws only for year comparison, and only when the current result still holds a DataTable.
    /// </summary>
    private void ComparisonChartMetricCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsYearComparison() && _currentResult?.ExportData is System.Data.DataTable table)
        {
            RenderComparisonChart(table);
        }
    }
}
