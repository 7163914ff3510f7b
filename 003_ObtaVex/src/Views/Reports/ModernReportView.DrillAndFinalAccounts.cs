/*
 * Drives drill-down from the report grid and keeps the final-account T-form view in step with the
 * user's active left or right side. DrillSelectedRow picks the selected row, checks report kind,
 * row type, row kind and report key in that order, and sends it to a navigation call, to the async
 * year-comparison detail, or to a hierarchy toggle. After a drill, the grid selection is restored
 * once any newly opened MDI child closes. T-form changes rebuild rows from the shared hierarchy in
 * _currentResult, and then queue a repaint of the selected row. That repaint reads
 * _finalAccountRightSide, which clicks, Tab and the expand buttons all update.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ObtaVex.Controls;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Windows;

namespace ObtaVex.Views.Reports;

public partial class ModernReportView : UserControl
{
    /// <summary>
    /// Undoes per-cell painting by clearing local values, so the grid's row style, cell style and
    /// template values apply again. Cells that GetCell cannot return are skipped, so only realized
    /// cells are reset. Opacity, hit testing, clipping and z-order are set back to plain values
    /// instead of cleared.
    /// </summary>
    private static void ResetRowCellVisualState(DataGridRow row, DataGrid grid)
    {
        RemoveSectionHeadingBanner(row);
        row.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
        for (int i = 0; i < grid.Columns.Count; i++)
        {
            var cell = GetCell(row, i);
            if (cell == null)
            {
                continue;
            }

            cell.IsHitTestVisible = true;
            cell.Opacity = 1;
            cell.ClipToBounds = true;
            // ClearValue, rather than assigning a brush or weight, is what lets style setters take
            // effect again; a local value would override them.
            cell.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            cell.ClearValue(System.Windows.Controls.Control.BorderThicknessProperty);
            cell.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
            cell.ClearValue(System.Windows.Controls.Control.FontWeightProperty);
            System.Windows.Controls.Panel.SetZIndex(cell, 0);
            var textBlock = FindVisualChild<TextBlock>(cell);
            if (textBlock is not null)
            {
                textBlock.Visibility = Visibility.Visible;
                textBlock.ClearValue(FrameworkElement.WidthProperty);
                textBlock.ClearValue(System.Windows.Controls.Panel.ZIndexProperty);
                textBlock.ClearValue(FrameworkElement.MarginProperty);
                textBlock.ClearValue(TextBlock.FontWeightProperty);
                textBlock.ClearValue(TextBlock.FontSizeProperty);
                textBlock.ClearValue(TextBlock.ForegroundProperty);
            }
        }
    }

    /// <summary>
    /// Makes every realized cell borderless and unclipped, and gives it the row's background, so
    /// the row reads as one continuous band.
    /// </summary>
    private static void ClearRowCellBorders(DataGridRow row, DataGrid grid)
    {
        for (int i = 0; i < grid.Columns.Count; i++)
        {
            if (GetCell(row, i) is DataGridCell cell)
            {
                cell.BorderThickness = new Thickness(0);
                // This copies the row's current Background value, so it must run after the row
                // background has been set.
                cell.Background = row.Background;
                cell.ClipToBounds = false;
                cell.IsHitTestVisible = true;
            }
        }
    }

    /// <summary>
    /// Returns null when the row's cells presenter is not in the visual tree yet, or when the cell
    /// at that index has no generated container.
    /// </summary>
    private static DataGridCell? GetCell(DataGridRow row, int columnIndex)
    {
        var presenter = FindVisualChild<DataGridCellsPresenter>(row);
        return presenter?.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
    }

    /// <summary>
    /// Depth-first, pre-order search: each child is tested and then its subtree is searched before
    /// the next sibling. The parent itself is never tested. The first match wins, so a cell that
    /// holds several TextBlocks yields the first one in tree order.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }

            var descendant = FindVisualChild<T>(child);
            if (descendant is not null)
            {
                return descendant;
            }
        }

        return null;
    }

    private void DrillSelectedRow(bool preferRightSide = false)
    {
        if (ReportGrid.SelectedItem is null && ReportGrid.CurrentItem is null)
        {
            return;
        }

        // SelectedItem wins over CurrentItem; keyboard focus without a selection still drills the
        // current row.
        var selected = ReportGrid.SelectedItem ?? ReportGrid.CurrentItem;
        if (selected is null)
        {
            return;
        }

        // Fire-and-forget: the method catches its own exceptions and uses a flag to ignore repeat
        // requests while a load runs.
        if (IsTradeYearComparison() && selected is DataRowView trendRow)
        {
            _ = OpenComparisonDetailAsync(trendRow);
            return;
        }

        // Financial-year comparison rows have no drill target, so Enter does nothing on them.
        if (IsFinancialYearComparison() && selected is DataRowView)
        {
            return;
        }

        // On a T-form row, Enter toggles a group head on the chosen side. If Add returns false,
        // the id was already expanded, so it is removed instead. For example, pressing Enter twice
        // on left group 12 expands it and then collapses it. The rebuild then reselects that
        // group.
        if (selected is FinalAccountTFormRow tFormRow)
        {
            var hierarchy = _currentResult?.FinalAccountHierarchy;
            if (hierarchy is not null)
            {
                var groupId = preferRightSide ? tFormRow.RightGroupId : tFormRow.LeftGroupId;
                if (groupId > 0)
                {
                    var expanded = preferRightSide ? hierarchy.ExpandedRightGroupIds : hierarchy.ExpandedLeftGroupIds;
                    if (!expanded.Add(groupId))
                    {
                        expanded.Remove(groupId);
                    }

                    RefreshFinalAccountHierarchy(groupId, preferRightSide);
                    return;
                }
            }

            // Reached when there is no hierarchy or the side has no group id. Header, total and
            // group-header rows with no source on either side have nothing to open.
            if ((tFormRow.IsSectionHeader || tFormRow.IsTotalRow || tFormRow.IsGroupHeader)
                && tFormRow.LeftSource is null
                && tFormRow.RightSource is null)
            {
                return;
            }

            TryDrillAndRestoreSelection(selected, selected, preferRightSide: preferRightSide);
            return;
        }

        // Row types other than ReportDisplayRow go to the drill service unchanged, under the
        // current report key.
        if (selected is not ReportDisplayRow displayRow)
        {
            TryDrillAndRestoreSelection(selected, selected);
            return;
        }

        // Master list reports are standalone drill-down source lists.
        if (MasterListReportCatalog.IsMasterList(_reportKey))
        {
            return;
        }

        // Bill adjustment rows open their settlement document through a memo line built from the
        // row. A missing date becomes today, and a DocumentId of zero or less becomes a null
        // source id.
        if (displayRow.RowKind == ReportRowKind.BillAdjustment &&
            displayRow.AdjustmentDocumentKind is { } adjustmentKind)
        {
            var memo = new BillSettlementHistoryLine
            {
                SettlementType = displayRow.EntryType ?? string.Empty,
                DocumentNo = displayRow.DocumentNo ?? string.Empty,
                DocumentDate = displayRow.DocumentDate ?? DateTime.Today,
                Amount = displayRow.AdjustmentAmount,
                SourceDocumentId = displayRow.DocumentId > 0 ? displayRow.DocumentId : null,
                DocumentKind = adjustmentKind
            };
            BillSettlementNavigationHelper.TryOpen(memo);
            return;
        }

        if (displayRow.RowKind == ReportRowKind.StockOnlyMemo && displayRow.DocumentId > 0)
        {
            ReportNavigationService.OpenVoucher(displayRow.EntryType ?? string.Empty, displayRow.DocumentId, displayRow.DocumentNo);
            return;
        }

        // Any row kind other than Data, such as a heading or total, stops here.
        if (displayRow.RowKind != ReportRowKind.Data)
        {
            return;
        }

        // Ledger drills pass a LedgerEntry copied from the display row. Null strings become empty
        // and a null date becomes today.
        if (string.Equals(_reportKey, "Ledger", StringComparison.OrdinalIgnoreCase))
        {
            TryDrillAndRestoreSelection(selected, new LedgerEntry
            {
                Date = displayRow.Date ?? DateTime.Today,
                VoucherType = displayRow.VoucherType ?? string.Empty,
                VoucherNo = displayRow.VoucherNo ?? string.Empty,
                VoucherId = displayRow.DocumentId,
                Particulars = displayRow.Particulars ?? string.Empty,
                DebitAmount = displayRow.DebitAmount,
                CreditAmount = displayRow.CreditAmount,
                RunningBalance = displayRow.RunningBalance,
                IsDebit = displayRow.BalanceIsDebit
            });
            return;
        }
        if (string.Equals(_reportKey, "BillPendingReceivable", StringComparison.OrdinalIgnoreCase))
        {
            // Without a party id, a pending-bill row has nothing to drill to.
            if (displayRow.PartyId <= 0)
            {
                return;
            }

            TryDrillAndRestoreSelection(selected, new BillPendingEntry
            {
                PartyId = displayRow.PartyId,
                PartyName = displayRow.PartyName ?? string.Empty,
                City = displayRow.City,
                AreaName = displayRow.AreaName,
                RouteName = displayRow.RouteName,
                AccountGroup = displayRow.AccountGroup,
                BillNo = displayRow.BillNo ?? string.Empty,
                BillDate = displayRow.BillDate ?? DateTime.Today,
                BillAmount = displayRow.BillAmount,
                ReceivedAmount = displayRow.ReceivedAmount,
                PendingAmount = displayRow.OutstandingAmount,
                AgeDays = displayRow.AgeDays,
                AgeingBucket = displayRow.AgeingBucket ?? string.Empty,
                CumulativeAmount = displayRow.CumulativeAmount
            });
            return;
        }

        if (ReportKeys.IsOutstanding(_reportKey))
        {
            // Unsettled entries open their own voucher when they carry a document id, and
            // otherwise do nothing. Settled entries drill as an OutstandingEntry.
            if (displayRow.IsUnsettledEntry)
            {
                if (displayRow.DocumentId > 0)
                {
                    ReportNavigationService.OpenVoucher(displayRow.EntryType ?? string.Empty, displayRow.DocumentId, displayRow.DocumentNo);
                }

                return;
            }

            TryDrillAndRestoreSelection(selected, new OutstandingEntry
            {
                PartyId = displayRow.PartyId,
                PartyName = displayRow.PartyName ?? string.Empty,
                InvoiceId = displayRow.DocumentId,
                BillNo = displayRow.BillNo ?? string.Empty,
                BillDate = displayRow.BillDate ?? DateTime.Today,
                BillAmount = displayRow.BillAmount,
                PaidAmount = displayRow.PaidAmount,
                OutstandingAmount = displayRow.OutstandingAmount,
                AgeDays = displayRow.AgeDays,
                AgeingBucket = displayRow.AgeingBucket ?? string.Empty
            });
            return;
        }

        // Summary rows carry neither a document nor an entry type. If they name a product or
        // party, the item-movement drill is tried first. If that does not open, the row itself is
        // drilled under the current report key.
        if (displayRow.DocumentId <= 0 && string.IsNullOrWhiteSpace(displayRow.EntryType))
        {
            if ((displayRow.ProductId > 0 || displayRow.PartyId > 0))
            {
                if (TryOpenItemMovementDrill(displayRow, selected))
                {
                    return;
                }

                TryDrillAndRestoreSelection(selected, displayRow, _reportKey);
                return;
            }
        }

        // The entry type picks the register to drill into. Any other value, including null, falls
        // back to SalesRegister; "Purchase Return" maps to PurchaseReturnRegister.
        var drillReportKey = displayRow.EntryType switch
        {
            "Sales Return" => "SalesReturnRegister",
            "Purchase" => "PurchaseRegister",
            "Purchase Return" => "PurchaseReturnRegister",
            _ => "SalesRegister"
        };

        var drillTarget = MapDisplayRowToDrillTarget(displayRow);

        TryDrillAndRestoreSelection(selected, drillTarget, drillReportKey);
    }

    private async Task OpenComparisonDetailAsync(DataRowView row)
    {
        // The flag ignores repeat presses while a load is running. Rows from a table with no
        // DimensionId column, and the GRAND TOTAL row, have no detail to open.
        if (_openingComparisonDetail || !row.Row.Table.Columns.Contains("DimensionId")
            || row["Name"]?.ToString() == "GRAND TOTAL")
        {
            return;
        }

        _openingComparisonDetail = true;
        try
        {
            var database = App.Services.GetRequiredService<IDatabaseManager>();
            // Keeps only the years chosen in the comparison options, ordered by start year. A
            // comparison needs at least two, so fewer returns silently.
            var months = database.GetAvailableYears()
                .Where(y => _runOptions.Comparison!.FinancialYearIds.Contains(y.FinancialYearId))
                .OrderBy(y => y.StartYear)
                .ToList();
            if (months.Count < 2)
            {
                return;
            }

            // The year comes from the focused column: its binding path must start with that year's
            // label followed by a space. If no column matches, the last year in start-year order
            // is used. A null Period cell is sent as "FY total".
            var columnPath = GetColumnBindingPath(ReportGrid.CurrentColumn) ?? string.Empty;
            var year = months.FirstOrDefault(y => columnPath.StartsWith(YearComparisonReportBuilder.Label(y) + " ", StringComparison.OrdinalIgnoreCase))
                       ?? months[^1];
            var name = row["Name"]?.ToString() ?? string.Empty;
            var period = row["Period"]?.ToString() ?? "FY total";
            StatusText.Text = $"Loading {YearComparisonReportBuilder.Label(year)} bills for {name}...";
            // DimensionId is unboxed as int, and the year id and period narrow the detail query.
            var details = await App.Services.GetRequiredService<YearComparisonReportBuilder>().BuildDetailAsync(
                _runOptions,
                year.FinancialYearId,
                (int)row["DimensionId"],
                period);
            if (details.Count == 0)
            {
                MessageBox.Show(
                    "No billed lines matched this year and period.",
                    "Comparison drill-down",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The window is modeless and owned by the window hosting this view, so it stays above
            // that window.
            var window = new YearComparisonBillDetailWindow(
                $"{_definition.Title} — {name} · {YearComparisonReportBuilder.Label(year)} · {period}",
                details,
                _runOptions.Comparison!.IncludeProfit)
            {
                Owner = Window.GetWindow(this)
            };
            window.Show();
            StatusText.Text = $"{details.Count:N0} billed line(s) opened for {YearComparisonReportBuilder.Label(year)}.";
        }
        catch (Exception ex)
        {
            // Any failure, including one from the detail query, is shown both in a dialog and in
            // the status text.
            MessageBox.Show(ex.Message, "Comparison drill-down", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText.Text = "Comparison drill-down failed: " + ex.Message;
        }
        finally
        {
            // Runs on every path, early returns included, so a later drill is never blocked.
            _openingComparisonDetail = false;
        }
    }

    /// <summary>
    /// Records the top MDI child before drilling, so a window opened by the drill can be told apart
    /// from one that was already on top. If TryDrill returns false, the selection is left alone.
    /// </summary>
    private void TryDrillAndRestoreSelection(object selected, object drillRow, string? reportKey = null, bool preferRightSide = false)
    {
        var mainWindow = Application.Current.MainWindow as MainWindow;
        var reportMdi = MdiNavigationHelper.FindHostingMdi(this);
        var previousChild = mainWindow?.GetTopMdiChild();
        if (!ReportNavigationService.TryDrill(new ReportDrillRequest
            {
                ReportKey = reportKey ?? _reportKey,
                Row = drillRow,
                Filter = _runOptions.Filter,
                RunOptions = _runOptions,
                PreferRightSide = preferRightSide
            }))
        {
            return;
        }

        var drillMdi = mainWindow?.GetTopMdiChild();
        // A new drill window gets a one-shot Closed handler, and selection is restored only when
        // that window closes. Otherwise, for example when a dialog opened instead, selection is
        // restored at once.
        if (drillMdi is not null && drillMdi != reportMdi && drillMdi != previousChild)
        {
            EventHandler? closedHandler = null;
            // The handler unsubscribes itself first, so it runs exactly once for that drill
            // window.
            closedHandler = (_, _) =>
            {
                drillMdi.Closed -= closedHandler!;
                RestoreReportSelection(selected, reportMdi);
            };
            drillMdi.Closed += closedHandler;
            return;
        }

        RestoreReportSelection(selected, reportMdi);
    }

    private void RestoreReportSelection(object? selected, MDIChildWindow? reportMdi)
    {
        // Queued at ContextIdle so it runs after pending layout and activation work. Running
        // sooner would let the drill target's activation override the restored focus.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (reportMdi is not null)
            {
                (Application.Current.MainWindow as MainWindow)?.ActivateMdiChild(reportMdi, true);
            }

            ReportGrid.SelectedItem = selected;
            ReportGrid.ScrollIntoView(selected!);
            // UpdateLayout makes the scrolled-to row's container exist before focus is requested.
            ReportGrid.UpdateLayout();
            ReportGrid.Focus();
            Keyboard.Focus(ReportGrid);
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
    private bool IsCurrentColumnRightSide()
    {
        // Outside T-form reports the right side never counts as active, whatever the stored flag
        // holds.
        return IsFinalAccountTFormReport() && _finalAccountRightSide;
    }

    /// <summary>
    /// Stores the side and moves the current cell to the first column whose binding path names that
    /// side, keeping the same row. If no row is selected or no column matches, only the hint and
    /// paint are updated.
    /// </summary>
    private void SetFinalAccountSide(bool right)
    {
        _finalAccountRightSide = right;
        var selected = ReportGrid.SelectedItem ?? ReportGrid.CurrentItem;
        var target = ReportGrid.Columns.FirstOrDefault(c => right
            ? IsRightSideBindingPath(GetColumnBindingPath(c))
            : IsLeftSideBindingPath(GetColumnBindingPath(c)));
        if (selected is not null && target is not null)
        {
            ReportGrid.CurrentCell = new DataGridCellInfo(selected, target);
            ReportGrid.ScrollIntoView(selected, target);
        }
        UpdateTFormDrillHint();
        PaintSelectedFinalAccountRow();
    }
    private void UpdateTFormDrillHint()
    {
        if (!IsFinalAccountTFormReport())
        {
            return;
        }

        // BalanceSheet labels the sides Liabilities and Assets; every other T-form report labels
        // them Debit and Credit.
        var side = IsCurrentColumnRightSide()
            ? (string.Equals(_reportKey, "BalanceSheet", StringComparison.OrdinalIgnoreCase) ? "Assets (right)" : "Credit (right)")
            : (string.Equals(_reportKey, "BalanceSheet", StringComparison.OrdinalIgnoreCase) ? "Liabilities (left)" : "Debit (left)");
        DrillHintText.Text = "Active side: " + side + ". Tab or ← → switches side; Enter expands a head or opens its account ledger. Print follows expanded heads.";
    }

    /// <summary>
    /// White cell, row and alternating backgrounds leave PaintFinalAccountRow as the only source of
    /// band and highlight colours.
    /// </summary>
    private void ApplyFinalAccountGridStyles()
    {
        var cellStyle = new Style(typeof(DataGridCell));
        cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
        cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, FinalAccountTextBrush));
        cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 8, 4)));
        ReportGrid.CellStyle = cellStyle;

        var rowStyle = new Style(typeof(DataGridRow));
        rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
        rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, FinalAccountTextBrush));
        ReportGrid.RowStyle = rowStyle;
        ReportGrid.AlternatingRowBackground = Brushes.White;
    }

    private void FinalAccountGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Preview handling runs before the grid moves selection, so the side is known when the new
        // row is painted. Clicks on columns matching neither side leave the state unchanged.
        var cell = FindVisualParent<DataGridCell>(e.OriginalSource as DependencyObject);
        var path = cell?.Column is null ? null : GetColumnBindingPath(cell.Column);
        if (IsLeftSideBindingPath(path) || IsRightSideBindingPath(path))
        {
            _finalAccountRightSide = IsRightSideBindingPath(path);
            UpdateTFormDrillHint();
            // Painting is deferred to Input priority so it runs after the click has changed
            // SelectedItem.
            Dispatcher.BeginInvoke(new Action(PaintSelectedFinalAccountRow),
                System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void PaintSelectedFinalAccountRow()
    {
        if (ReportGrid.SelectedItem is null)
        {
            return;
        }

        // Only a realized container can be painted. A virtualized row that is off screen returns
        // null and is skipped.
        if (ReportGrid.ItemContainerGenerator.ContainerFromItem(ReportGrid.SelectedItem) is DataGridRow row)
        {
            PaintFinalAccountRow(row);
        }
    }

    private void PaintFinalAccountRow(DataGridRow visualRow)
    {
        if (visualRow.Item is not FinalAccountTFormRow tRow)
        {
            return;
        }

        // Section headers and totals are never shown as selected, so they keep their band colours
        // even when chosen.
        var selected = ReferenceEquals(ReportGrid.SelectedItem, tRow) && !tRow.IsSectionHeader && !tRow.IsTotalRow;
        visualRow.Background = tRow.IsSectionHeader ? GroupHeadingBrush : tRow.IsTotalRow ? GrandTotalBrush : Brushes.White;
        visualRow.Foreground = FinalAccountTextBrush;

        for (var index = 0; index < ReportGrid.Columns.Count; index++)
        {
            if (GetCell(visualRow, index) is not DataGridCell cell)
            {
                continue;
            }

            // A column counts as right when its binding path contains "Right". All other columns,
            // including unbound ones, are treated as left here.
            var rightColumn = IsRightSideBindingPath(GetColumnBindingPath(ReportGrid.Columns[index]));
            var isGroup = rightColumn ? tRow.RightIsGroup : tRow.LeftIsGroup;
            var activeColumn = selected && rightColumn == _finalAccountRightSide;
            // Base colour priority is section header, then total, then a group head on this
            // column's side, then white. For a selected row, active-side cells get the active
            // brush with white text and a 2px focus border, and the other side gets the inactive
            // brush. For example, with the right side active, every right column of the selected
            // row is highlighted.
            var background = tRow.IsSectionHeader ? GroupHeadingBrush : tRow.IsTotalRow ? GrandTotalBrush : isGroup ? SubTotalBrush : Brushes.White;
            var foreground = FinalAccountTextBrush;
            if (selected)
            {
                background = activeColumn ? FinalAccountActiveBrush : FinalAccountInactiveBrush;
                foreground = activeColumn ? Brushes.White : FinalAccountTextBrush;
            }

            cell.Background = background;
            cell.Foreground = foreground;
            cell.BorderBrush = activeColumn ? FinalAccountFocusBorder : Brushes.Transparent;
            cell.BorderThickness = new Thickness(activeColumn ? 2 : 0);
            cell.FontWeight = tRow.IsSectionHeader || tRow.IsTotalRow || isGroup || activeColumn ? FontWeights.SemiBold : FontWeights.Normal;

            // The colour and weight are copied onto the inner TextBlock too, so the text follows
            // the cell even where the TextBlock has its own value.
            var text = FindVisualChild<TextBlock>(cell);
            if (text is not null)
            {
                text.Foreground = foreground;
                text.FontWeight = cell.FontWeight;
            }
        }
    }

    private void ExpandFinalAccountLeft_Click(object sender, RoutedEventArgs e)
    {
        SetFinalAccountSideExpanded(false, true);
    }

    private void CollapseFinalAccountLeft_Click(object sender, RoutedEventArgs e)
    {
        SetFinalAccountSideExpanded(false, false);
    }

    private void ExpandFinalAccountRight_Click(object sender, RoutedEventArgs e)
    {
        SetFinalAccountSideExpanded(true, true);
    }

    private void CollapseFinalAccountRight_Click(object sender, RoutedEventArgs e)
    {
        SetFinalAccountSideExpanded(true, false);
    }

    /// <summary>
    /// Expands or collapses every head on one side, makes that side active, and rebuilds. A group
    /// id of 0 never matches a reselect target, so the selection is not moved.
    /// </summary>
    private void SetFinalAccountSideExpanded(bool right, bool expanded)
    {
        var hierarchy = _currentResult?.FinalAccountHierarchy;
        if (hierarchy is null)
        {
            return;
        }

        _finalAccountRightSide = right;
        hierarchy.SetSideExpanded(right, expanded);
        RefreshFinalAccountHierarchy(0, right);
        UpdateTFormDrillHint();
    }

    private void ShowZeroHeadsCheck_Changed(object sender, RoutedEventArgs e)
    {
        var hierarchy = _currentResult?.FinalAccountHierarchy;
        if (hierarchy is null)
        {
            return;
        }

        // The choice is also written to the run options, so a later run of the report keeps it.
        hierarchy.ShowZeroHeads = ShowZeroHeadsCheck.IsChecked == true;
        _runOptions.ShowZeroFinalAccountHeads = hierarchy.ShowZeroHeads;
        RefreshFinalAccountHierarchy(0, false);
    }

    private void RefreshFinalAccountHierarchy(int selectedGroupId, bool preferRightSide)
    {
        var hierarchy = _currentResult?.FinalAccountHierarchy;
        if (hierarchy is null)
        {
            return;
        }

        // Rows are rebuilt from the shared hierarchy. _currentResult is replaced with those rows
        // as both Items and ExportData, so print and export follow the expanded state, while
        // summary, hint and sheet name carry over.
        var rows = FinalAccountTFormBuilder.BuildHierarchy(hierarchy);
        _currentResult = new ReportScreenResult
        {
            Items = rows,
            ExportData = rows,
            FinalAccountHierarchy = hierarchy,
            Summary = _currentResult.Summary,
            DrillHint = _currentResult.DrillHint,
            ExportSheetName = _currentResult.ExportSheetName
        };
        ReportGrid.ItemsSource = rows;
        // The search filter is reapplied because the new ItemsSource replaced the filtered view.
        ApplySearchFilter();

        // Reselects the row holding the toggled group on the requested side; group ids of zero or
        // less never match.
        var target = rows.FirstOrDefault(row =>
            preferRightSide ? row.RightGroupId == selectedGroupId && selectedGroupId > 0
                            : row.LeftGroupId == selectedGroupId && selectedGroupId > 0);
        if (target is not null)
        {
            SelectRow(target);
        }

        StatusText.Text = $"{rows.Count:N0} T-form rows · Tab or ←→ changes active side · print/PDF/Excel follow these rows.";
        RefreshPrintOptionsPanel();
        // Deferred to Loaded priority so the rows generated for the new ItemsSource exist when the
        // selection is painted.
        Dispatcher.BeginInvoke(new Action(PaintSelectedFinalAccountRow),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }
    private bool ResolvePreferRightSide(DependencyObject? source)
    {
        if (!IsFinalAccountTFormReport())
        {
            return false;
        }

        var cell = FindVisualParent<DataGridCell>(source);
        if (cell?.Column is not null)
        {
            // Bound columns give their Binding path, and other columns give SortMemberPath. A path
            // containing both "Right" and "Left" counts as right, because that test runs first.
            // Otherwise the stored side is used.
            var path = (cell.Column as DataGridBoundColumn)?.Binding is Binding binding
                ? binding.Path?.Path
                : cell.Column.SortMemberPath;
            if (IsRightSideBindingPath(path))
            {
                return true;
            }

            if (IsLeftSideBindingPath(path))
            {
                return false;
            }
        }

        return IsCurrentColumnRightSide();
    }

    private static bool IsRightSideBindingPath(string? path)
    {
        // Case-insensitive substring test, so "RightAmount" and "rightName" both match. Null or
        // blank paths never count as either side.
        return !string.IsNullOrWhiteSpace(path) && path.Contains("Right", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLeftSideBindingPath(string? path)
    {
        return !string.IsNullOrWhiteSpace(path) && path.Contains("Left", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks up the visual tree starting from the element itself, so a DataGridCell passed in is
    /// returned as is. A null start, or no matching ancestor, gives null.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T parent)
            {
                return parent;
            }

            child = VisualTreeHelper.GetParent(child);
        }

        return null;
    }
}
