/*
 * Collects the distinct product and batch-number pairs that are recorded as opening batches for
 * one financial year. It reads them without change tracking, joining each batch to its opening
 * stock row to get the product id.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class StockEngine : IStockEngine
    {
        public async Task<HashSet<(int ProductId, string BatchNo)>> GetKnownOpeningBatchKeysInYearAsync(
            int financialYearId,
            YearDbContext yearContext)
        {
            if (yearContext == null)
            {
                throw new ArgumentNullException(nameof(yearContext));
            }

            // The query drops batches whose number is null or empty, but whitespace-only numbers
            // still pass and become empty after trimming below.
            var rows = await yearContext.ProductOpeningBatches
                .AsNoTracking()
                .Join(yearContext.ProductOpeningStocks.AsNoTracking(),
                    batch => batch.ProductOpeningStockId,
                    stock => stock.Id,
                    (batch, stock) => new { batch, stock })
                .Where(x =>
                    x.batch.FinancialYearId == financialYearId &&
                    x.batch.BatchNo != null &&
                    x.batch.BatchNo != "")
                .Select(x => new
                {
                    ProductId = x.stock.ProductId,
                    BatchNo = x.batch.BatchNo
                })
                .ToListAsync();

            // Which pairs count as duplicates follows BatchKeyComparer.
            var keys = new HashSet<(int ProductId, string BatchNo)>(BatchKeyComparer.Instance);
            foreach (var r in rows)
            {
                // Trimming stores " B1" and "B1 " for the same product both as "B1".
                keys.Add((r.ProductId, r.BatchNo.Trim()));
            }

            return keys;
        }
    }
}
