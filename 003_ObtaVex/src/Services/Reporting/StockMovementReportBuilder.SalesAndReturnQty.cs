/*
 * Computes how much of one product's batch went out as sales and came back as restocked returns,
 * within the active financial year from its start up to but excluding beforeDate. Each method
 * loads matching lines from the database, then filters by batch number in memory and sums the paid
 * quantity plus the free quantity.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Fix D4 — batch-scoped sales/returns filter by productId ALONGSIDE
/// batchNo, so a batch-number collision across products cannot leak one
/// product's movements into the other's audit balance.
/// </summary>
public static partial class StockMovementReportBuilder
{
    /// <summary>
    /// Counts only non-return lines without a source challan number, and both the line and its
    /// invoice must belong to the active year. A line with Qty 10 and FreeQty 2 adds 12.
    /// </summary>
    public static async Task<decimal> GetSalesQtyAsync(
        YearDbContext yearCtx, int productId,
        MovementQueryScope scope, DateTime beforeDate, string batchNo)
    {
        // D4: AND productId so we can't cross-contaminate across products.
        var linesInRange = await yearCtx.SalesInvoiceItems.AsNoTracking()
            .Where(item => item.ProductId == productId
                        && item.IsReturnLine == false
                        && item.SourceChallanNo == null
                        && item.FinancialYearId == scope.ActiveFyId)
            .Join(
                yearCtx.SalesInvoices.AsNoTracking(),
                item => item.SalesInvoiceId,
                inv  => inv.Id,
                (item, inv) => new { item, inv })
            .Where(x => x.inv.FinancialYearId == scope.ActiveFyId
                     && x.inv.InvoiceDate >= scope.FyStart
                     && x.inv.InvoiceDate < beforeDate)
            .Select(x => new
            {
                x.item.BatchNo,
                Qty = x.item.Qty + x.item.FreeQty
            })
            .ToListAsync();
        // The batch match runs in memory, so it is a case-sensitive ordinal comparison, and a null
        // batchNo matches only lines with a null BatchNo. If no lines match, the result is 0.
        return linesInRange
            .Where(x => x.BatchNo == batchNo)
            .Sum(x => x.Qty);
    }

    /// <summary>
    /// Only lines with the Restock disposition count, because other dispositions do not return
    /// stock to the batch.
    /// </summary>
    public static async Task<decimal> GetReturnsQtyAsync(
        YearDbContext yearCtx, int productId,
        MovementQueryScope scope, DateTime beforeDate, string batchNo)
    {
        // D4: AND productId.
        var linesInRange = await yearCtx.SalesReturnChallanItems.AsNoTracking()
            .Where(item => item.ProductId == productId
                        && item.ReturnDisposition == ReturnDisposition.Restock)
            .Join(
                yearCtx.SalesReturnChallans.AsNoTracking()
                    .Where(ch => ch.FinancialYearId == scope.ActiveFyId),
                item => item.SalesReturnChallanId,
                ch   => ch.Id,
                (item, ch) => new { item, ch })
            .Where(x => x.ch.ChallanDate >= scope.FyStart && x.ch.ChallanDate < beforeDate)
            .Select(x => new
            {
                x.item.BatchNo,
                Qty = x.item.Qty + x.item.FreeQty
            })
            .ToListAsync();
        // The batch comparison works the same way as in GetSalesQtyAsync, and the result is 0 when
        // nothing matches.
        return linesInRange
            .Where(x => x.BatchNo == batchNo)
            .Sum(x => x.Qty);
    }
}
