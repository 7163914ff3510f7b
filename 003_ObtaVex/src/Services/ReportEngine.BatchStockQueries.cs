/*
 * Reads batch-level stock lists from the year context through StockQueryExecutor.Load. It returns
 * every batch with positive stock, with its values and expiry flags, plus near-expiry and expired
 * batches built from StockReportRules queries. It also lists batches whose available quantity is
 * below zero.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Helpers;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        public async Task<List<BatchStockDetailRow>> GenerateBatchStockDetail(int? productId = null)
        {
            return await StockQueryExecutor.Load(GetYearCtx(), db =>
            {
                // Only batches with stock above zero are listed, and passing a productId narrows
                // the list to that product.
                var q = db.Stocks
                    .AsNoTracking()
                    .Include(s => s.Product)
                    .Where(s => s.AvailableQty > 0);

                if (productId.HasValue)
                    q = q.Where(s => s.ProductId == productId.Value);

                // NPR and MRP values are the available quantity times each rate, so 10 units at an
                // MRP of 25 give an MRPValue of 250. A batch is flagged near expiry when its
                // expiry is on or before StockReportRules.NearExpiryCutoffExclusive. It is flagged
                // expired when its expiry is before TodayMidnight.
                return q.Select(s => new BatchStockDetailRow
                {
                    ProductId = s.ProductId,
                    ProductCode = s.Product.Code,
                    ProductName = s.Product.ItemName,
                    BatchNo = s.Batch,
                    ExpiryDate = s.Expiry,
                    Mrp = s.Mrp,
                    Rate = s.Rate,
                    NPR = s.Npr,
                    QtyFree = s.QtyFree,
                    AvailableQty = s.AvailableQty,
                    NPRValue = s.AvailableQty * s.Npr,
                    MRPValue = s.AvailableQty * s.Mrp,
                    MinStock = s.Product.MinStock,
                    MaxStock = s.Product.MaxStock,
                    IsNearExpiry = s.Expiry <= StockReportRules.NearExpiryCutoffExclusive,
                    IsExpired = s.Expiry < StockReportRules.TodayMidnight
                }).ToListAsync();
            });
        }

        public async Task<List<ExpiryStockRow>> GenerateNearExpiryReport(int monthsAhead = 3)
        {
            // The window and the row shape come wholly from StockReportRules.SqlNearExpiry; by
            // default, 3 is passed as the months ahead.
            return await StockQueryExecutor.Load(GetYearCtx(),
                db => StockReportRules.SqlNearExpiry(db, monthsAhead));
        }

        public async Task<List<ExpiryStockRow>> GenerateExpiredStockReport(DateTime expiryUpto)
        {
            return await StockQueryExecutor.Load(GetYearCtx(), db =>
            {
                var rows = StockReportRules.SqlExpired(db, expiryUpto);

                // Rows from StockReportRules.SqlExpired are shaped here, with MRP and rate values
                // computed as the available quantity times each rate.
                return rows.Select(s => new ExpiryStockRow(s.Product.Id, s.Product.Code, s.Product.ItemName, s.Batch, s.Expiry,
                    s.AvailableQty, s.Mrp, s.Rate, s.Npr,
                    s.AvailableQty * s.Mrp, s.AvailableQty * s.Rate)).ToList();
            });
        }

        public async Task<List<NegativeStockRow>> GenerateNegativeStockReport()
        {
            // Lists only the batches whose available quantity is below zero, with their MRP and
            // NPR but no stock values.
            return await StockQueryExecutor.Load(GetYearCtx(), db => db.Stocks
                .AsNoTracking()
                .Include(s => s.Product)
                .Where(s => s.AvailableQty < 0)
                .Select(s => new NegativeStockRow(
                    s.ProductId, s.Product.Code, s.Product.ItemName,
                    s.Batch, s.Expiry, s.AvailableQty, s.Mrp, s.Npr))
                .ToListAsync());
        }
    }
}
