/*
 * Handles row styling, export column selection and grid input for the report view. Each row's look
 * is set in two passes. ReportGrid_LoadingRow sets row-level properties such as height, font and
 * background straight away. It then queues a Loaded-priority dispatcher callback that works on the
 * generated cells: it blanks them and adds tagged TextBlock overlays for banners and section
 * headings, or it clears borders. Each callback first checks that the row container still holds
 * the same item. Close, options and export paths call PersistColumnLayout before reading or
 * leaving the column configuration.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Text.Json;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Data;
using ObtaVex.Services.Reporting;
using ObtaVex.ViewModels;
using ObtaVex.Utilities;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using PdfImage = System.Windows.Controls.Image;
using WpfGrid = System.Windows.Controls.Grid;
using Microsoft.EntityFrameworkCore;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;
using ClosedXML.Excel;
using QRCoder;
using System.Data;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Fonts;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace ObtaVex.Views.Reports;

public partial class ModernReportView : UserControl
{
    /// <summary>
    /// Picks the columns for export. When the current result carries a DataTable, the columns come
    /// from that table. Otherwise they come from the visible run-option columns, or failing that
    /// from the report definition. DisplayOrder is renumbered from zero in whichever set is
    /// returned.
    /// </summary>
    private List<ReportColumnOption> GetExportColumns()
    {
        // Every column in the table is exported except three: the RowKind marker, Name in
        // DynamicTrade reports, and DimensionId in year-comparison reports.
        if (_currentResult?.ExportData is DataTable dataTable)
        {
            // Decimal and double columns get the N2 format. Name is the only column given a star
            // width of 200; every other column is a fixed 90.
            return dataTable.Columns
                .Cast<DataColumn>()
                .Where(column => column.ColumnName != "RowKind"
                    && !(_reportKey == "DynamicTrade" && column.ColumnName == "Name")
                    && !(IsYearComparison() && column.ColumnName == "DimensionId"))
                .Select((column, index) => new ReportColumnOption
                {
                    Header = column.ColumnName,
                    BindingPath = column.ColumnName,
                    StringFormat = column.DataType == typeof(decimal) || column.DataType == typeof(double) ? "N2" : null,
                    Width = column.ColumnName == "Name" ? 200 : 90,
                    IsStarWidth = column.ColumnName == "Name",
                    IsVisible = true,
                    DisplayOrder = index
                })
                .ToList();
        }

        // Persisting first means _runOptions.Columns reflects the grid's current column order and
        // visibility before it is read below.
        PersistColumnLayout();
        var populated = _runOptions.Columns
            .Where(c => c.IsVisible)
            .OrderBy(c => c.DisplayOrder)
            .ToList();
        // An empty result here means the user has hidden every column, or none are configured yet.
        if (populated.Count > 0)
            return populated;

        // Fallback when no visible columns are configured: use the definition's columns.
        return _definition.Columns
            .Select((c, index) => new ReportColumnOption
            {
                Header = c.Header,
                BindingPath = c.BindingPath,
                StringFormat = c.StringFormat,
                Width = c.Width,
                IsStarWidth = c.IsStarWidth,
                IsVisible = true,
                DisplayOrder = index
            })
            .ToList();
    }

    /// <summary>
    /// Saves the column layout before the close callback runs, so the arrangement survives closing
    /// the view.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        PersistColumnLayout();
        _onClose();
    }

    /// <summary>
    /// Saves the layout before the options callback, which may read or rebuild the columns.
    /// </summary>
    private void Options_Click(object sender, RoutedEventArgs e)
    {
        PersistColumnLayout();
        _onOptions?.Invoke();
    }

    /// <summary>
    /// Runs at preview stage, so a recognised shortcut is marked handled before child controls such
    /// as the grid receive the key.
    /// </summary>
    private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (TryHandleShortcut(e))
        {
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// Double-clicks on a scrollbar are ignored so that dragging or paging the scrollbar does not
    /// drill into a row.
    /// </summary>
    private void ReportGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataGridInputHelper.IsClickOnScrollBar(e.OriginalSource))
        {
            return;
        }

        // In year-comparison reports, a double-click on a column header is left for the grid to
        // handle instead of drilling.
        if (IsYearComparison()
            && FindVisualParent<DataGridColumnHeader>(e.OriginalSource as DependencyObject) != null)
        {
            return; // let WPF run its column-resize / column-sort behaviour
        }

        // The clicked element decides which half of a two-sided row is drilled, through
        // ResolvePreferRightSide.
        DrillSelectedRow(ResolvePreferRightSide(e.OriginalSource as DependencyObject));
    }

    /// <summary>
    /// Enter drills into the selected row on the side of the current column. The checks run in
    /// order, so Enter wins before the T-form and navigation handling below.
    /// </summary>
    private void ReportGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            DrillSelectedRow(IsCurrentColumnRightSide());
            e.Handled = true;
            return;
        }

        // In the final-account T-form, Tab toggles between the left and right sides. Right selects
        // the right side and Left selects the left side.
        if (IsFinalAccountTFormReport() && (e.Key == Key.Tab || e.Key == Key.Left || e.Key == Key.Right))
        {
            SetFinalAccountSide(e.Key == Key.Tab ? !_finalAccountRightSide : e.Key == Key.Right);
            e.Handled = true;
            return;
        }

        // Navigation is told whether any row other than a blank spacer exists. A grid holding only
        // spacers counts as having no data rows.
        var hasDataRows = _displayRows.Count > 0
            && _displayRows.Any(r => r.RowKind != ReportRowKind.BlankSpacer);

        if (ReportGridKeyboardNavigation.TryHandle(ReportGrid, e, hasDataRows))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// NaN height lets the row size to its content. MinHeight and FontSize reset values a reused
    /// container may carry from an earlier item.
    /// </summary>
    private void ReportGrid_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        e.Row.Height = double.NaN;
        e.Row.MinHeight = _currentRowMinHeight;
        e.Row.FontSize = _currentGridFontSize;

        // Month-wise pivot rows are DataRowViews. They are styled from their RowKind and Name
        // columns, and the method returns before the ReportDisplayRow logic below.
        if (IsMonthwisePivot() && e.Row.Item is DataRowView monthRow)
        {
            e.Row.FontWeight = FontWeights.Normal;
            e.Row.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            // DynamicTrade marks rows with a RowKind column: Heading, Subtotal or Grand. Each kind
            // gets its own weight and brush, and headings are at least 28 units tall.
            if (_reportKey == "DynamicTrade")
            {
                var kind = monthRow.Row.Table.Columns.Contains("RowKind") ? monthRow["RowKind"]?.ToString() : null;
                var banner = monthRow.Row.Table.Columns.Contains("Name") ? monthRow["Name"]?.ToString() ?? string.Empty : string.Empty;
                if (kind == "Heading")
                {
                    e.Row.FontWeight = FontWeights.SemiBold;
                    e.Row.Background = GroupHeadingBrush;
                    e.Row.MinHeight = Math.Max(_currentRowMinHeight, 28);
                }
                else if (kind == "Subtotal")
                {
                    e.Row.FontWeight = FontWeights.SemiBold;
                    e.Row.Background = SubTotalBrush;
                }
                else if (kind == "Grand")
                {
                    e.Row.FontWeight = FontWeights.Bold;
                    e.Row.Background = GrandTotalBrush;
                }
                var tradeRow = e.Row;
                // The banner overlay needs the generated cells, so it is deferred to Loaded
                // priority. It is skipped if the container has since been given another item.
                Dispatcher.BeginInvoke(() =>
                {
                    if (!ReferenceEquals(tradeRow.Item, monthRow))
                    {
                        return;
                    }

                    FormatDynamicTradeBanner(tradeRow, kind, banner);
                }, DispatcherPriority.Loaded);
            }
            // This applies to any month-wise pivot: a row whose Name reads GRAND TOTAL, in any
            // letter case, is shown bold on the grand-total brush.
            if (string.Equals(monthRow.Row.Table.Columns.Contains("Name") ? monthRow["Name"]?.ToString() : null, "GRAND TOTAL", StringComparison.OrdinalIgnoreCase))
            {
                e.Row.FontWeight = FontWeights.Bold;
                e.Row.Background = GrandTotalBrush;
            }
            return;
        }

        // T-form rows get header or total styling here; PaintFinalAccountRow paints their cells
        // once they exist.
        if (e.Row.Item is FinalAccountTFormRow tFormRow)
        {
            e.Row.MinHeight = _currentRowMinHeight;
            e.Row.FontWeight = FontWeights.Normal;
            e.Row.FontSize = _currentGridFontSize;
            e.Row.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            e.Row.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
            if (tFormRow.IsSectionHeader)
            {
                e.Row.FontWeight = FontWeights.Bold;
                e.Row.Background = GroupHeadingBrush;
            }
            else if (tFormRow.IsTotalRow)
            {
                e.Row.FontWeight = FontWeights.Bold;
                e.Row.Background = GrandTotalBrush;
            }
            var visualRow = e.Row;
            Dispatcher.BeginInvoke(() => PaintFinalAccountRow(visualRow), DispatcherPriority.Loaded);
            return;
        }

        // Any other item type, such as CashBankEntry, gets plain styling. In CashBankBook an
        // adverse-balance entry gets a highlighted background and semi-bold text.
        if (e.Row.Item is not ReportDisplayRow row)
        {
            e.Row.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            e.Row.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
            e.Row.FontWeight = FontWeights.Normal;

            if (_reportKey == "CashBankBook" && e.Row.Item is CashBankEntry cbRow && cbRow.IsAdverseBalance)
            {
                e.Row.Background = AdverseBalanceBackgroundBrush;
                e.Row.FontWeight = FontWeights.SemiBold;
            }

            // Foreground is applied after ResetRowCellVisualState, inside the deferred callback,
            // so the cell reset does not wipe it.
            Dispatcher.BeginInvoke(() =>
            {
                if (e.Row.Item is null) return;
                ResetRowCellVisualState(e.Row, ReportGrid);
                if (_reportKey == "CashBankBook"
                    && e.Row.Item is CashBankEntry adverseRow
                    && adverseRow.IsAdverseBalance)
                {
                    e.Row.Foreground = AdverseBalanceForegroundBrush;
                }
            }, DispatcherPriority.Loaded);
            return;
        }

        // The flags set in the switch below choose which cell-level formatter the deferred
        // callback runs.
        var baseFontSize = _currentGridFontSize;
        var clearBorders = false;
        var formatSectionHeader = row.RowKind is ReportRowKind.GroupHeading or ReportRowKind.DivisionHeading;
        var formatTotalRow = false;
        // Structured (pharma-track) layouts use white backgrounds and their own header and total
        // cell formatting in place of coloured brushes.
        var structured = ReportStructuredLayoutCatalog.UsesPharmaTrackDisplay(_reportKey);

        e.Row.MinHeight = _currentRowMinHeight;
        e.Row.FontWeight = FontWeights.Normal;
        e.Row.FontSize = baseFontSize;
        e.Row.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
        e.Row.ClearValue(System.Windows.Controls.Control.ForegroundProperty);

        switch (row.RowKind)
        {
            // A spacer with a label is 18 units tall so the label fits; without a label it is 10.
            // MinHeight is zeroed so the row minimum cannot enlarge it.
            case ReportRowKind.BlankSpacer:
                e.Row.MinHeight = 0;
                e.Row.Height = string.IsNullOrWhiteSpace(row.GroupLabel) ? 10 : 18;
                e.Row.Background = BlankSpacerBrush;
                e.Row.FontWeight = FontWeights.Normal;
                clearBorders = true;
                break;
            // Structured headings are slightly smaller, with a minimum height of 26 and +1 font
            // size instead of 30 and +2. A company section style uses the white-on-banner colours.
            case ReportRowKind.GroupHeading:
                e.Row.MinHeight = Math.Max(_currentRowMinHeight, structured ? 26 : 30);
                e.Row.FontWeight = FontWeights.Bold;
                e.Row.FontSize = baseFontSize + (structured ? 1 : 2);
                if (!structured)
                {
                    if (string.Equals(row.SectionStyle, "company", StringComparison.OrdinalIgnoreCase))
                    {
                        e.Row.Background = CompanyBannerBrush;
                        e.Row.Foreground = Brushes.White;
                    }
                    else
                    {
                        e.Row.Background = GroupHeadingBrush;
                    }
                }
                else
                    e.Row.Background = Brushes.White;
                formatSectionHeader = true;
                break;
            // Division headings follow the same pattern with smaller steps. The manufacturer style
            // uses the banner brush, the item style uses the item subhead brush, and any other
            // style uses the division brush.
            case ReportRowKind.DivisionHeading:
                e.Row.MinHeight = Math.Max(_currentRowMinHeight, structured ? 24 : 28);
                e.Row.FontWeight = FontWeights.Bold;
                e.Row.FontSize = baseFontSize + (structured ? 0.5 : 1.5);
                if (!structured)
                {
                    if (string.Equals(row.SectionStyle, "manufacturer", StringComparison.OrdinalIgnoreCase))
                    {
                        e.Row.Background = CompanyBannerBrush;
                        e.Row.Foreground = Brushes.White;
                    }
                    else if (string.Equals(row.SectionStyle, "item", StringComparison.OrdinalIgnoreCase))
                        e.Row.Background = ItemSubheadBrush;
                    else
                        e.Row.Background = DivisionHeadingBrush;
                }
                else
                    e.Row.Background = Brushes.White;
                formatSectionHeader = true;
                break;
            // Date totals and subtotals share one style. In structured layouts, formatTotalRow
            // sends them to the structured total formatter.
            case ReportRowKind.DateTotal:
            case ReportRowKind.SubTotal:
                e.Row.FontWeight = FontWeights.Bold;
                e.Row.FontSize = baseFontSize + 1;
                e.Row.Background = structured ? Brushes.White : SubTotalBrush;
                clearBorders = true;
                formatTotalRow = structured;
                break;
            case ReportRowKind.GrandTotal:
                e.Row.FontWeight = FontWeights.Bold;
                e.Row.FontSize = baseFontSize + 1;
                e.Row.Background = structured ? Brushes.White : GrandTotalBrush;
                clearBorders = true;
                formatTotalRow = structured;
                break;
            // Bill adjustment rows are italic, half a point smaller and drawn in the adjustment
            // colour, with no cell borders.
            case ReportRowKind.BillAdjustment:
                e.Row.FontStyle = FontStyles.Italic;
                e.Row.FontSize = baseFontSize - 0.5;
                e.Row.Foreground = AdjustmentRowBrush;
                e.Row.Background = Brushes.White;
                clearBorders = true;
                break;
            // Batch-wise stock sales rows are coloured by expiry. A row with zero closing quantity
            // is never flagged. An alert of 2 selects the expired brush, and any other positive
            // value selects the near-expiry brush.
            case ReportRowKind.Data:
                if (structured)
                    e.Row.Background = Brushes.White;
                else if (string.Equals(_reportKey, "StockSalesStatement", StringComparison.OrdinalIgnoreCase)
                    && _runOptions.StockSalesStatement.BatchWise)
                {
                    var alert = row.ClosingQty == 0
                        ? 0
                        : ListRowAlerts.ClassifyExpiry(row.ExpiryDate, _runOptions.Filter.ToDate, _expiryWarningDays);
                    if (alert > 0)
                        e.Row.Background = alert == 2
                            ? ListRowAlerts.ExpiredBrush
                            : ListRowAlerts.NearExpiryBrush;
                }
                break;
        }

        // The visible columns are captured now, in display order, for the structured total
        // formatter used in the deferred callback.
        var visibleColumns = _runOptions.Columns
            .Where(c => c.IsVisible)
            .OrderBy(c => c.DisplayOrder)
            .ToList();
        var identityColumns = ReportStructuredGridFormatter.IdentityColumnCount(_reportKey, _runOptions);
        // Run after WPF has generated this row's cells; mutating ReportDisplayRow
        // synchronously while LoadingRow is in progress can lose the cell content.
        Dispatcher.BeginInvoke(() =>
        {
            // Skips the work if virtualization has moved this container to another item before the
            // callback ran.
            if (!ReferenceEquals(e.Row.Item, row))
                return;

            // The cell state is reset first, then at most one formatter runs. Section headers take
            // precedence over total rows, spacers and plain border clearing, in that order.
            ResetRowCellVisualState(e.Row, ReportGrid);
            if (formatSectionHeader && structured)
                ReportStructuredGridFormatter.FormatSectionHeaderCells(e.Row, ReportGrid, row);
            else if (formatSectionHeader)
                FormatSectionHeaderCells(e.Row, row);
            else if (formatTotalRow)
                ReportStructuredGridFormatter.FormatTotalRowCells(e.Row, ReportGrid, row, visibleColumns, identityColumns);
            else if (row.RowKind == ReportRowKind.BlankSpacer)
                FormatBlankSpacerCells(e.Row, row);
            else if (clearBorders)
                ClearRowCellBorders(e.Row, ReportGrid);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Draws a DynamicTrade heading, subtotal or grand row label as one overlay TextBlock,
    /// replacing the text in the cells beneath it.
    /// </summary>
    private void FormatDynamicTradeBanner(DataGridRow row, string? kind, string banner)
    {
        // Earlier overlays are removed first, scanning backwards so RemoveAt does not skip
        // children. This stops repeated loads stacking duplicate banners.
        var grid = FindVisualChild<SelectiveScrollingGrid>(row);
        if (grid is not null)
        {
            for (var i = grid.Children.Count - 1; i >= 0; i--)
            {
                if (grid.Children[i] is FrameworkElement child && Equals(child.Tag, DynamicTradeBannerTag))
                {
                    grid.Children.RemoveAt(i);
                }
            }
        }

        ResetRowCellVisualState(row, ReportGrid);
        // Only the three banner kinds with non-blank text get an overlay. Other rows keep just the
        // reset cell state.
        if (kind is not ("Heading" or "Subtotal" or "Grand") || string.IsNullOrWhiteSpace(banner))
        {
            return;
        }

        // Blank the banner text out of the leading text columns and draw it
        // as an overlay on the row instead.
        var rowView = row.Item as DataRowView;
        var dataRow = rowView?.Row;
        var identityColumns = 0;
        // Counts the leading grid columns bound to string columns of the DataTable, stopping at
        // the first column that is not. These are treated as the label area.
        for (var i = 0; i < ReportGrid.Columns.Count; i++)
        {
            var binding = GetColumnBindingPath(ReportGrid.Columns[i]);
            if (!(dataRow is not null
                && !string.IsNullOrWhiteSpace(binding)
                && dataRow.Table.Columns.Contains(binding)
                && dataRow.Table.Columns[binding].DataType == typeof(string)))
                break;
            identityColumns++;
        }
        var scrollingGrid = FindVisualChild<SelectiveScrollingGrid>(row);
        if (scrollingGrid is null)
        {
            return;
        }

        // Indentation is the number of leading whitespace characters in the banner text; each one
        // adds 14 units of left padding. For example, two leading spaces give 10 + 2 × 14 = 38.
        var indentation = Math.Max(0, banner.TakeWhile(char.IsWhiteSpace).Count());
        var heading = kind == "Heading";
        double width = 0;
        // Subtotal and grand rows cover only the label columns. Each column adds its actual width
        // if already measured, else its absolute width, else 160. For example, columns of 200 and
        // 90 give 290; a total under 80, such as zero label columns, becomes 320.
        if (!heading)
        {
            for (var i = 0; i < identityColumns; i++)
            {
                var column = ReportGrid.Columns[i];
                width += column.ActualWidth > 1 ? column.ActualWidth
                    : column.Width.IsAbsolute ? column.Width.Value
                    : 160;
            }
            if (width < 80) width = 320;
        }
        var heading_text = new TextBlock
        {
            Tag = DynamicTradeBannerTag,
            // Keep the source indentation visible, but do not draw a visible marker.
            Text = banner.Trim(),
            FontWeight = kind == "Grand" ? FontWeights.Bold : FontWeights.SemiBold,
            FontSize = row.FontSize,
            Foreground = Brushes.Black,
            Background = row.Background,
            Padding = new Thickness(10 + indentation * 14, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Stretch,
            TextAlignment = TextAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            IsHitTestVisible = false,
            HorizontalAlignment = heading ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            Width = heading ? double.NaN : width
        };
        // The overlay goes in column 1 of the row's SelectiveScrollingGrid with a z-index of 20,
        // so it draws above the cells. It is not hit-testable, so clicks still reach the cells.
        Grid.SetColumn(heading_text, 1);
        Panel.SetZIndex(heading_text, 20);
        scrollingGrid.Children.Add(heading_text);

        // Headings blank every column, while subtotal and grand rows blank only the label columns
        // so their amounts stay visible.
        var textColumns = heading ? ReportGrid.Columns.Count : identityColumns;
        for (var i = 0; i < textColumns; i++)
        {
            var cell = GetCell(row, i);
            if (cell is null)
            {
                continue;
            }

            cell.BorderThickness = new Thickness(0);
            var text = FindVisualChild<TextBlock>(cell);
            if (text is not null)
            {
                // SetCurrentValue clears the displayed text without removing the cell's binding.
                text.SetCurrentValue(TextBlock.TextProperty, string.Empty);
            }
        }
    }

    /// <summary>
    /// Shows a spacer's group label in grey, one point smaller, in the first cell only. Every other
    /// cell's text is hidden, and no cell responds to the mouse.
    /// </summary>
    private void FormatBlankSpacerCells(DataGridRow row, ReportDisplayRow displayRow)
    {
        ClearRowCellBorders(row, ReportGrid);
        var label = displayRow.GroupLabel ?? string.Empty;

        for (var i = 0; i < ReportGrid.Columns.Count; i++)
        {
            var cell = GetCell(row, i);
            if (cell is null) continue;
            cell.IsHitTestVisible = false;
            cell.Opacity = 1;
            var text = FindVisualChild<TextBlock>(cell);
            if (text is null) continue;

            if (i == 0 && !string.IsNullOrWhiteSpace(label))
            {
                text.SetCurrentValue(TextBlock.TextProperty, label);
                text.Visibility = Visibility.Visible;
                text.Foreground = Brushes.Gray;
                text.FontSize = row.FontSize - 1;
                text.Margin = new Thickness(4, 0, 4, 0);
            }
            else
            {
                text.SetCurrentValue(TextBlock.TextProperty, string.Empty);
                text.Visibility = Visibility.Hidden;
            }
        }
    }

    /// <summary>
    /// Removes any section-heading overlay left on a reused row before a new one is added.
    /// </summary>
    private static void RemoveSectionHeadingBanner(DataGridRow row)
    {
        var grid = FindVisualChild<SelectiveScrollingGrid>(row);
        if (grid is null) return;
        for (var i = grid.Children.Count - 1; i >= 0; i--)
        {
            if (grid.Children[i] is FrameworkElement child && Equals(child.Tag, SectionHeadingBannerTag))
                grid.Children.RemoveAt(i);
        }
    }

    /// <summary>
    /// Writes the resolved section label back into GroupLabel, then draws it as a bold overlay over
    /// blanked cells.
    /// </summary>
    private void FormatSectionHeaderCells(DataGridRow row, ReportDisplayRow displayRow)
    {
        ClearRowCellBorders(row, ReportGrid);
        RemoveSectionHeadingBanner(row);
        var label = ReportBindingHelper.GetSectionLabel(displayRow);
        displayRow.GroupLabel = label;

        // Company and manufacturer sections are drawn white on the banner brush; other sections
        // are drawn black on the group-heading brush.
        var isBanner = string.Equals(displayRow.SectionStyle, "company", StringComparison.OrdinalIgnoreCase)
            || string.Equals(displayRow.SectionStyle, "manufacturer", StringComparison.OrdinalIgnoreCase);

        // Keep the column layout intact for every row: WPF selective scrolling and
        // frozen columns rely on same-cell-count rows. The merged label is rendered
        // as an overlay spanning the scrollable cell area.
        for (var i = 0; i < ReportGrid.Columns.Count; i++)
        {
            var cell = GetCell(row, i);
            if (cell is null) continue;
            cell.ClipToBounds = true;
            // Only the first cell stays hit-testable, so the row can still be clicked and selected
            // through it while the overlay ignores the mouse.
            cell.IsHitTestVisible = i == 0;
            cell.Opacity = 1;
            var text = FindVisualChild<TextBlock>(cell);
            if (text is not null)
            {
                text.SetCurrentValue(TextBlock.TextProperty, string.Empty);
                text.Visibility = Visibility.Visible;
            }
        }

        var scrollingGrid = FindVisualChild<SelectiveScrollingGrid>(row);
        if (scrollingGrid is null) return;

        // Left padding grows by 12 per nesting level. For example, Level 2 gives 12 + 2 × 12 = 36.
        var heading = new TextBlock
        {
            Tag = SectionHeadingBannerTag,
            Text = label,
            FontWeight = FontWeights.Bold,
            FontSize = row.FontSize,
            Foreground = isBanner ? Brushes.White : Brushes.Black,
            Background = isBanner ? CompanyBannerBrush : GroupHeadingBrush,
            Padding = new Thickness(12 + displayRow.Level * 12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = TextAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(heading, 1);
        Panel.SetZIndex(heading, 20);
        scrollingGrid.Children.Add(heading);
    }
}
