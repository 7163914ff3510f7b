/*
 * Sums a product's stock-entry quantities in the active financial year, from its start up to but
 * excluding beforeDate, optionally limited to one batch, to give the opening quantity.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ObtaVex.Services.Reporting
{
    public static partial class StockMovementReportBuilder
    {
        public static async Task<decimal> ComputeOpeningQtyFromYearAsync(
            YearDbContext yearCtx,
            int productId,
            MovementQueryScope scope,
            DateTime beforeDate,
            string? batchNo)
        {
            var stockIn = await yearCtx.StockEntries.AsNoTracking()
                .Where(se => se.ProductId == productId && se.FinancialYearId == scope.ActiveFyId && se.EntryDate >= scope.FyStart && se.EntryDate < beforeDate && se.Qty != 0).Select(se => new
                { se.BatchNo, se.Qty }
                ).ToListAsync();

            // Batch matching runs in memory over the loaded rows; a null or empty batchNo keeps
            // every row, and no matching rows sum to 0.
            var filteredIn = stockIn.Where(x => string.IsNullOrEmpty(batchNo) || AppDataHelpers.BatchMatches(x.BatchNo, batchNo)).Sum(x => x.Qty);

            return filteredIn;
        }
    }
}
