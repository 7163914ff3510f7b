/*
 * Counts one product's sales return, self-expiry and consignment receipt lines dated from the
 * financial year start up to, but not including, a cutoff date. Each method joins item rows to
 * their header rows and filters by date in the query. It loads only the batch numbers, then counts
 * them in memory through a normalization predicate that is given the product, the requested batch
 * and the cutoff.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
namespace ObtaVex.Services.Reporting;
#pragma warning disable CS1591
public static partial class StockMovementReportBuilder
{
    /// <summary>
    /// Returns the number of loaded batch numbers that the predicate accepts, so the result can be
    /// lower than the number of matching rows.
    /// </summary>
    private async static Task<int> CountSalesReturnsBeforeAsync(int productId, MovementQueryScope scope, DateTime beforeDate, string batchNo, YearDbContext yearCtx)
    {
        // Only sales return items with disposition zero and headers in the active financial year
        // id are considered; an entry dated exactly on beforeDate is excluded.
        return (await yearCtx.SalesReturnChallanItems.AsNoTracking().Where((SalesReturnChallanItem item) => item.ProductId == productId && (int)item.ReturnDisposition == 0).Join(yearCtx.SalesReturnChallans.AsNoTracking().Where((SalesReturnChallan ch) => ch.FinancialYearId == scope.ActiveFyId), (SalesReturnChallanItem item) => item.SalesReturnChallanId, (SalesReturnChallan ch) => ch.Id, (SalesReturnChallanItem item, SalesReturnChallan ch) => new { item, ch })
            .Where(x => x.ch.ChallanDate >= scope.FyStart && x.ch.ChallanDate < beforeDate).Select(x => x.item.BatchNo).ToListAsync(default(CancellationToken))).Count((string b) => StockMovementReportNormalization.SalesReturnClosingBalanceCountsTowardStock(productId, batchNo, beforeDate, b));
    }

    private async static Task<int> CountSelfExpiriesBeforeAsync(int productId, MovementQueryScope scope, DateTime beforeDate, string batchNo, YearDbContext yearCtx)
    {
        // Unlike sales returns, entries are not filtered by financial year id, so only the FyStart
        // to beforeDate range bounds them.
        return (await yearCtx.SelfExpiryEntryItems.AsNoTracking().Where((SelfExpiryEntryItem item) => item.ProductId == productId).Join(yearCtx.SelfExpiryEntries.AsNoTracking(), (SelfExpiryEntryItem item) => item.SelfExpiryEntryId, (SelfExpiryEntry entry) => entry.Id, (SelfExpiryEntryItem item, SelfExpiryEntry entry) => new { item, entry })
            .Where(x => x.entry.EntryDate >= scope.FyStart && x.entry.EntryDate < beforeDate).Select(x => x.item.BatchNo).ToListAsync(default(CancellationToken))).Count((string b) => StockMovementReportNormalization.SelfExpiryClosingBalanceCountsTowardStock(productId, batchNo, beforeDate, b));
    }

    private async static Task<int> CountConsignmentReceiptsBeforeAsync(int productId, MovementQueryScope scope, DateTime beforeDate, string batchNo, YearDbContext yearCtx)
    {
        // The ChallanDate window is the same half-open range as the other counts, so the three
        // results line up for one cutoff.
        return (await yearCtx.ConsignmentReceiveItems.AsNoTracking().Where((ConsignmentReceiveItem item) => item.ProductId == productId).Join(yearCtx.ConsignmentReceiveChallans.AsNoTracking(), (ConsignmentReceiveItem item) => item.ConsignmentReceiveChallanId, (ConsignmentReceiveChallan ch) => ch.Id, (ConsignmentReceiveItem item, ConsignmentReceiveChallan ch) => new { item, ch })
            .Where(x => x.ch.ChallanDate >= scope.FyStart && x.ch.ChallanDate < beforeDate).Select(x => x.item.BatchNo).ToListAsync(default(CancellationToken))).Count((string b) => StockMovementReportNormalization.ConsignmentReceiveClosingBalanceCountsTowardStock(productId, batchNo, beforeDate, b));
    }
}
