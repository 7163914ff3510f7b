/*
 * Computes opening stock quantities for one product and one batch by summing incoming quantities
 * dated from the active financial year's start up to, but not including, a cutoff date. Both
 * methods follow the same pattern: they join item rows to their parent documents in the year
 * context, filter by product, year and date in the database, then load the rows and filter them by
 * batch in memory.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObtaVex.Data;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services.Reporting;

public static partial class StockMovementReportBuilder
{
    public static async Task<decimal> GetPurchaseOpeningBalanceAsync(YearDbContext yearCtx, int productId, MovementQueryScope scope, DateTime beforeDate, string batchNo, CancellationToken ct)
    {
        // Only challans in the active financial year dated on or after FyStart and strictly before
        // beforeDate are counted, and each line adds paid plus free quantity.
        var rows = await ((from item in yearCtx.PurchaseChallanItems.AsNoTracking().Where((ObtaVex.Models.PurchaseChallanItem item) => item.ProductId == productId)
                          join ch in yearCtx.PurchaseChallans.AsNoTracking().Where((ObtaVex.Models.PurchaseChallan ch) => ch.FinancialYearId == scope.ActiveFyId)
                          on item.PurchaseChallanId equals ch.Id
                          select new
                          {
                              item,
                              ch
                          }).Where(x => x.ch.ChallanDate >= scope.FyStart && x.ch.ChallanDate < beforeDate).Select(x => new
                          {
                              BatchNo = x.item.BatchNo,
                              Qty = x.item.Qty + x.item.FreeQty
                          }).ToListAsync(default(CancellationToken))).ConfigureAwait(continueOnCapturedContext: false);
        // Batch matching ignores case: lines B1 (10+2) and b1 (5+0) give 17 for "B1", while B2 is
        // skipped. With no matching rows the sum is 0.
        return rows.Where(x => string.Equals(x.BatchNo, batchNo, StringComparison.OrdinalIgnoreCase)).Sum(x => x.Qty);
    }

    public static async Task<decimal> GetChallanReturnOpeningBalanceAsync(YearDbContext yearCtx, int productId, MovementQueryScope scope, DateTime beforeDate, string batchNo, CancellationToken ct)
    {
        // Only invoice lines with no SourceChallanNo are counted, and the financial year is
        // checked on both the line and its invoice.
        var rows = await ((from item in yearCtx.PurchaseInvoiceItems.AsNoTracking().Where((ObtaVex.Models.PurchaseInvoiceItem item) => item.ProductId == productId && item.SourceChallanNo == null && item.FinancialYearId == scope.ActiveFyId)
                          join inv in yearCtx.PurchaseInvoices.AsNoTracking()
                          on item.PurchaseInvoiceId equals inv.Id
                          select new
                          {
                              item,
                              inv
                          }).Where(x => x.inv.FinancialYearId == scope.ActiveFyId && x.inv.InvoiceDate >= scope.FyStart && x.inv.InvoiceDate < beforeDate).Select(x => new
                          {
                              BatchNo = x.item.BatchNo,
                              Qty = x.item.Qty + x.item.FreeQty
                          }).ToListAsync(default(CancellationToken))).ConfigureAwait(continueOnCapturedContext: false);
        // Batch filtering works as in the purchase method and returns 0 when nothing matches.
        return rows.Where(x => string.Equals(x.BatchNo, batchNo, StringComparison.OrdinalIgnoreCase)).Sum(x => x.Qty);
    }
}
