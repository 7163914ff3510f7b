using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Shared;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services.Reporting;

public static partial class StockMovementReportBuilder
{
    /// <summary>
    /// Counts the sales-challan lines for the item that carry the
    /// given batch and fall in the active FY, before beforeDate.
    /// </summary>
    public static async Task<int> CountChallanRowsBeforeAsync(
        YearDbContext yearCtx,
        int productId,
        string batchNo,
        DateTime beforeDate,
        MovementQueryScope scope)
    {
        // Only batch numbers come back from the database, one per challan line of the product in
        // the FY window. The batch filter runs in memory below. Dates are half-open: FyStart is
        // included and beforeDate is excluded, so a beforeDate at or before FyStart yields 0.
        var batches = await yearCtx.SalesChallanItems.AsNoTracking()
            .Where(item => item.ProductId == productId)
            .Join(
                yearCtx.SalesChallans.AsNoTracking()
                    .Where(ch => ch.FinancialYearId == scope.ActiveFyId),
                item => item.SalesChallanId,
                ch => ch.Id,
                (item, ch) => new { item, ch })
            .Where(x => x.ch.ChallanDate >= scope.FyStart
                     && x.ch.ChallanDate < beforeDate)
            .Select(x => x.item.BatchNo)
            .ToListAsync();

        // String equality here is ordinal and case-sensitive, so a null batchNo counts the lines
        // stored with no batch.
        return batches.Count(b => b == batchNo);
    }

    /// <summary>
    /// Counts the direct sales-invoice lines (no return lines, none
    /// billed from a challan) for the item that carry the given batch
    /// and fall in the active FY, before beforeDate.
    /// </summary>
    public static async Task<int> CountInvoiceRowsBeforeAsync(
        YearDbContext yearCtx,
        int productId,
        string batchNo,
        DateTime beforeDate,
        MovementQueryScope scope)
    {
        // The FY is checked on both the line and its invoice header, so a line counts only when
        // both carry the active FY id.
        var batches = await yearCtx.SalesInvoiceItems.AsNoTracking()
            .Where(item => item.ProductId == productId
                     && !item.IsReturnLine
                     && item.SourceChallanNo == null
                     && item.FinancialYearId == scope.ActiveFyId)
            .Join(
                yearCtx.SalesInvoices.AsNoTracking(),
                item => item.SalesInvoiceId,
                inv => inv.Id,
                (item, inv) => new { item, inv })
            .Where(x => x.inv.FinancialYearId == scope.ActiveFyId
                     && x.inv.InvoiceDate >= scope.FyStart
                     && x.inv.InvoiceDate < beforeDate)
            .Select(x => x.item.BatchNo)
            .ToListAsync();

        // Same in-memory ordinal batch match as for challans.
        return batches.Count(b => b == batchNo);
    }
}
