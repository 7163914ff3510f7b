/*
 * Maps challan statuses and invoice line sources to short text flags and background brushes for
 * WPF data grids, and paints those brushes onto rows. TryGetChallanStatus extracts the status from
 * any of four challan entity types. RowBrush and ToFlag turn a status into a colour and a label.
 * ApplyRowTint paints a DataGridRow and its cells but leaves selected rows and cells alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

public static class ChallanStatusDisplayHelper
{
    public static readonly Brush OpenBrush = CreateBrush(200, 240, 216);
    public static readonly Brush PartialBrush = CreateBrush(255, 224, 160);
    public static readonly Brush FullBrush = CreateBrush(200, 216, 236);

    public static readonly Brush InvoiceManualBrush = Brushes.Transparent;
    public static readonly Brush InvoiceChallanBrush = CreateBrush(184, 222, 255);
    public static readonly Brush InvoiceReturnBrush = CreateBrush(255, 208, 176);

    private static SolidColorBrush CreateBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the shared static brushes immutable, so they can be reused across rows
        // and threads.
        brush.Freeze();
        return brush;
    }

    public static string ToFlag(ChallanStatus status) => status switch
    {
        ChallanStatus.PartiallyConverted => "Partial",
        ChallanStatus.Converted => "Full",
        _ => "Open"
    };

    /// <summary>
    /// Statuses outside the three known ones give null, leaving the row untinted, while ToFlag
    /// labels such statuses Open.
    /// </summary>
    public static Brush? RowBrush(ChallanStatus status) => status switch
    {
        ChallanStatus.PartiallyConverted => PartialBrush,
        ChallanStatus.Converted => FullBrush,
        ChallanStatus.Open => OpenBrush,
        _ => null
    };

    public static bool TryGetChallanStatus(object? item, out ChallanStatus status)
    {
        // For non-challan items the method returns false and leaves status at Open.
        status = ChallanStatus.Open;
        if (item is SalesChallan sc) { status = sc.Status; return true; }
        if (item is PurchaseChallan pc) { status = pc.Status; return true; }
        if (item is SalesReturnChallan src) { status = src.Status; return true; }
        if (item is PurchaseReturnChallan prc) { status = prc.Status; return true; }
        return false;
    }

    public static string InvoiceLineSourceFlag(bool isReturnLine, string sourceChallanNo)
    {
        // A return line takes precedence over a source challan number, in both the flag and the
        // brush.
        if (isReturnLine)
            return "RC ✓";
        if (!string.IsNullOrWhiteSpace(sourceChallanNo))
            return "SC ✓";
        return string.Empty;
    }

    public static Brush InvoiceLineRowBrush(bool isReturnLine, string sourceChallanNo)
    {
        if (isReturnLine)
            return InvoiceReturnBrush;
        if (!string.IsNullOrWhiteSpace(sourceChallanNo))
            return InvoiceChallanBrush;
        return InvoiceManualBrush;
    }

    /// <summary>Tints row and editor cells while keeping the selected row highlight visible.</summary>
    public static void ApplyRowTint(DataGridRow row, Brush brush)
    {
        void Apply()
        {
            if (row.IsSelected)
                return;

            row.Background = brush;

            foreach (var cell in FindCells(row))
            {
                if (cell.IsSelected)
                    continue;
                cell.Background = brush;
            }
        }

        // The tint is applied now and again at Loaded and ContextIdle priority, because the row's
        // cells may not be in the visual tree yet. A later pass catches cells generated after
        // layout.
        Apply();
        row.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, Apply);
        row.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, Apply);
    }

    private static IEnumerable<DataGridCell> FindCells(DataGridRow row)
    {
        // A row that has not been templated has no visual children, so nothing is tinted on that
        // pass.
        if (VisualTreeHelper.GetChildrenCount(row) == 0)
            yield break;

        var queue = new Queue<DependencyObject>();
        queue.Enqueue(row);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            var childCount = VisualTreeHelper.GetChildrenCount(current);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(current, i);
                // Cells are yielded without descending into them, so the breadth-first walk stops
                // at each cell's subtree.
                if (child is DataGridCell cell)
                    yield return cell;
                else
                    queue.Enqueue(child);
            }
        }
    }
}
