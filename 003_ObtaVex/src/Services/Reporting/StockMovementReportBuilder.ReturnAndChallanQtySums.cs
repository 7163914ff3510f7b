/*
 * Sums how much of one product left stock through purchase return challans or sales challans in
 * the active financial year before a given date. Each method joins challan items to their challan
 * headers in the database, then applies the batch filter in memory to the fetched rows.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Config;
using ObtaVex.Models;
using WinShapes = System.Windows.Shapes;

using ObtaVex.Data;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Stock Movement Register (product-wise goods in and out).
/// </summary>
public static partial class StockMovementReportBuilder
{
    /// <summary>
    /// Purchase Return Challans — rows where <c>SourceDisposition = 0</c>.
    /// </summary>
    public static async Task<decimal> SumPurchaseReturnQtyBeforeAsync(ObtaVex.Data.YearDbContext yearCtx, int productId, MovementQueryScope scope, DateTime beforeDate, string? batchNo = null)
    {
        // Only items whose challan belongs to scope.ActiveFyId are kept. The date window runs from
        // FyStart inclusive to beforeDate exclusive, so a challan dated exactly beforeDate is left
        // out.
        var items = await yearCtx.PurchaseReturnChallanItems
            .AsNoTracking()
            .Where(item => item.ProductId == productId && (int)item.SourceDisposition == 0)
            .Join(
                yearCtx.PurchaseReturnChallans.AsNoTracking().Where(ch => ch.FinancialYearId == scope.ActiveFyId),
                item => item.PurchaseReturnChallanId,
                ch => ch.Id,
                (item, ch) => new { item, ch })
            .Where(x => x.ch.ChallanDate >= scope.FyStart && x.ch.ChallanDate < beforeDate)
            .Select(x => new { x.item.BatchNo, x.item.Qty })
            .ToListAsync();

        // The batch filter runs after ToListAsync, checking each fetched row's batch against the
        // optional batchNo.
        var filtered = items.Where(x => SalesStockOpeningQtyFilters.IncludeSalesStockMovementBatchRow(x.BatchNo, batchNo));
        // An empty result sums to zero.
        return filtered.Sum(x => x.Qty);
    }

    /// <summary>
    /// Sales Challans — issued quantity plus free quantity.
    /// </summary>
    public static async Task<decimal> SumSalesChallanQtyBeforeAsync(ObtaVex.Data.YearDbContext yearCtx, int productId, MovementQueryScope scope, DateTime beforeDate, string? batchNo = null)
    {
        // This uses the same join and date window as purchase returns, with no SourceDisposition
        // condition.
        var items = await yearCtx.SalesChallanItems
            .AsNoTracking()
            .Where(item => item.ProductId == productId)
            .Join(
                yearCtx.SalesChallans.AsNoTracking().Where(ch => ch.FinancialYearId == scope.ActiveFyId),
                item => item.SalesChallanId,
                ch => ch.Id,
                (item, ch) => new { item, ch })
            .Where(x => x.ch.ChallanDate >= scope.FyStart && x.ch.ChallanDate < beforeDate)
            .Select(x => new { x.item.BatchNo, Qty = x.item.Qty + x.item.FreeQty })
            .ToListAsync();

        var filtered = items.Where(x => SalesStockOpeningQtyFilters.IncludeSalesStockMovementBatchRow(x.BatchNo, batchNo));
        return filtered.Sum(x => x.Qty);
    }
}
