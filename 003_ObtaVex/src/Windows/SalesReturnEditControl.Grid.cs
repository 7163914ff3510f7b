/*
 * Handles edits in the sales return items grid. When a cell edit commits, the follow-up work is
 * queued on the dispatcher rather than run inside the event. Batch or expiry edits trigger a
 * sold-line lookup. Quantity, rate, GST and discount edits first fill a missing GST rate from the
 * product's tax. A changed quantity may also seed and auto-apply a scheme, and then the line is
 * recalculated. Helpers keep retail pricing on the retail default unit, save the column order and
 * resolve the current row.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.ViewModels;
using ObtaVex.Data;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class SalesReturnEditControl
{
    private void ItemsGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Row.Item is not SalesReturnItemViewModel line) return;
        var header = e.Column.Header?.ToString() ?? string.Empty;
        if (header == "Free")
        {
            // Free-column edits go to the scheme helper first, and if it reports the edit as
            // handled, the normal commit path below is skipped.
            if (SalesSchemeGridHelper.TryHandleFreeCellEditEnding(
                    e,
                    line,
                    _databaseManager,
                    Window.GetWindow(this),
                    () => RecalculateLine(line),
                    true))
                return;
        }

        // Cancelled edits, such as Escape, end here, so no lookup, recalculation or host
        // notification runs.
        if (e.EditAction != DataGridEditAction.Commit) return;
        // Computed now, while the edit event is still in hand, because the queued block below only
        // has the line.
        var qtyChanged = header == "Qty"
            && SalesSchemeGridHelper.QtyChangedSinceEditStarted(line, e, line.Qty);
        // Background priority lets the grid finish committing the cell before the lookup or
        // recalculation reads the line.
        Dispatcher.BeginInvoke(async () =>
        {
            if (header is "Batch" or "Expiry")
            {
                if (line.ProductId > 0 && !string.IsNullOrWhiteSpace(line.BatchNo))
                    await LookupLineAsync(line);
            }
            else if (header is "Qty" or "Rate" or "GST%" or "Disc1%" or "Disc2%" or "Disc4%" or "Disc Rs")
            {
                // A GST rate of 0 counts as unset and is reloaded from the product's tax, so a
                // product with no tax keeps 0.
                if (line.ProductId > 0 && line.GstRate == 0)
                {
                    using var db = Master();
                    var product = db.Products.AsNoTracking().Include(p => p.Tax).FirstOrDefault(p => p.Id == line.ProductId);
                    if (product?.Tax != null) line.GstRate = product.Tax.Rate;
                }
                // The scheme is touched only when the quantity really changed, so committing the
                // same Qty again does not reapply it.
                if (header == "Qty" && line.ProductId > 0 && qtyChanged)
                {
                    EnsureReturnSchemeBasis(line);
                    SalesSchemeGridHelper.TryAutoApplyFullSchemeFromLineScheme(
                        line,
                        IsAutoFullSchemeEnabled());
                }
                RecalculateLine(line);
            }
            if (line.ProductId > 0) _partyProductOrderHost?.OnItemsChanged();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// When qty is entered before a scheme basis exists,
    /// seed the scheme basis from the scheme received on the selected batch.
    /// </summary>
    private void EnsureReturnSchemeBasis(SalesReturnItemViewModel line)
    {
        // A basis is kept only when both parts are above zero, so a basis of 10 sale and 0 free is
        // still replaced from the batch scheme.
        if (line.GivenSchemeSaleQty > 0 && line.GivenSchemeFreeQty > 0)
            return;

        var received = ResolveReturnScheme(line);
        if (received == null || !received.HasPurchaseScheme)
            return;

        line.GivenSchemeSaleQty = received.NormalizedSaleQty;
        line.GivenSchemeFreeQty = received.NormalizedFreeQty;
    }

    /// <summary>Align return line pricing with the retail default unit.</summary>
    private void SyncRetailReturnConversion(SalesReturnItemViewModel line)
    {
        if (!_isRetailMode || line.ProductId <= 0) return;

        using var db = Master();
        var product = db.Products.AsNoTracking().FirstOrDefault(p => p.Id == line.ProductId);
        if (product == null) return;

        var currentFactor = ProductUnitConversionService.NormalizeFactor(line.ConversionFactor);
        var retailFactor = ProductUnitConversionService.GetRetailDefaultOption(product).ToPrimaryFactor;
        if (ProductUnitConversionService.FactorsEqual(currentFactor, retailFactor)) return;

        // The rate and MRP are converted while the old factor is still on the line, and only then
        // is the factor replaced, since ConvertRate needs both factors.
        line.Rate = ProductUnitConversionService.ConvertRate(line.Rate, currentFactor, retailFactor);
        line.Mrp = ProductUnitConversionService.ConvertRate(line.Mrp, currentFactor, retailFactor);
        line.ConversionFactor = retailFactor;
        RecalculateLine(line);
    }

    private static bool IsAutoFullSchemeEnabled()
    {
        // Reads the SalesInvoice entry settings, so returns follow the sales invoice auto-scheme
        // switch.
        return TransactionEntrySettingsService.GetSettings("SalesInvoice").AutoFullSchemeEnabled;
    }

    private void ItemsGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
    {
        TransactionEntryUiHelper.SaveEntryGridState(ItemsGrid, EntryGridSettingsKey);
    }

    private int GetCurrentRowIndex()
    {
        // Prefers the current cell's row and falls back to SelectedIndex, which is -1 when nothing
        // is selected.
        if (ItemsGrid.CurrentCell.Item != null)
            return ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
        return ItemsGrid.SelectedIndex;
    }
}
