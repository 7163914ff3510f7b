/*
 * Totals the sales-invoice movement of the given products over a date range into per-product and
 * per-batch aggregates. It loads two lists of sales-invoice series ids. It then queries invoice
 * lines joined to their invoices, filtered by product, date and series. Each row adds units,
 * money, tax and valued free goods to the aggregate that GetOrCreate returns. Rows whose series
 * has stock effect but no account effect are also added to separate stock-only totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services
{
    public sealed partial class StockSalesStatementBuilder
    {
        private static async Task AddSalesAsync(
            YearDbContext year,
            List<int> productIds,
            DateTime from,
            DateTime to,
            Dictionary<int, MovementAggregate> productMap,
            Dictionary<BatchKey, MovementAggregate> batchMap)
        {
            // Uses an exclusive upper bound at midnight after the day of to, so invoices timed at
            // any hour on the last day are still included.
            var toExclusive = to.Date.AddDays(1);

            // Invoices in these series are left out by the query below. Invoices with no series id
            // are kept.
            var nonStockSeriesIds = await year.DocumentSeries
                .AsNoTracking()
                .Where(s => s.DocumentType == DocumentType.SalesInvoice && !s.StockEffect)
                .Select(s => s.Id)
                .ToListAsync();

            // Used only to pick out rows that also go into the StockOnly totals.
            var stockSeriesIds = await year.DocumentSeries
                .AsNoTracking()
                .Where(s => s.DocumentType == DocumentType.SalesInvoice && !s.AccountEffect && s.StockEffect)
                .Select(s => s.Id)
                .ToListAsync();

            // Return lines and lines that carry a source challan number are left out before the
            // join.
            var sales = await year.SalesInvoiceItems
                .AsNoTracking()
                .Where(i => productIds.Contains(i.ProductId)
                            && !i.IsReturnLine
                            && i.SourceChallanNo == null)
                .Join(
                    year.SalesInvoices
                        .AsNoTracking()
                        .Where(s => s.InvoiceDate >= from
                                    && s.InvoiceDate < toExclusive
                                    && (s.DocumentSeriesId == null
                                        || !nonStockSeriesIds.Contains(s.DocumentSeriesId.Value))),
                    i => i.SalesInvoiceId,
                    s => s.Id,
                    (i, s) => new
                    {
                        i.ProductId,
                        i.BatchNo,
                        i.Qty,
                        i.FreeQty,
                        i.ConversionFactor,
                        i.Amount,
                        i.Discount,
                        i.CgstAmount,
                        i.SgstAmount,
                        i.IgstAmount,
                        i.Rate,
                        i.SaleRate1,
                        s.IsSpecialSale,
                        s.DocumentSeriesId
                    })
                .ToListAsync();

            foreach (var row in sales)
            {
                // Rows that KeepMovementSeries rejects for their series add nothing.
                if (!KeepMovementSeries(row.DocumentSeriesId, stockSeriesIds))
                    continue;

                var agg = GetOrCreate(productMap, batchMap, row.ProductId, row.BatchNo);
                var packFactor = ProductUnitConversionService.NormalizeFactor(row.ConversionFactor);
                // Free quantity counts as physical movement. For example, Qty 10, FreeQty 2 and
                // factor 6 give 72 physical units and 12 free units.
                var physicalUnits = (row.Qty + row.FreeQty) * packFactor;
                var freeUnits = row.FreeQty * packFactor;
                agg.SalesPhysical += physicalUnits;
                // Special sales are counted in the normal totals as well as here.
                if (row.IsSpecialSale)
                    agg.SalesSpecialPhysical += physicalUnits;
                agg.SalesFree += freeUnits;
                agg.SalesAmount += row.Amount;
                agg.SalesDiscount += row.Discount;
                agg.SalesTax += row.CgstAmount + row.SgstAmount + row.IgstAmount;
                // A non-positive SaleRate1 becomes 0. The PTR amount counts billed units only: 10
                // × 6 × rate.
                var salePtr1 = row.SaleRate1 > 0m ? row.SaleRate1 : 0m;
                agg.SalesPtrAmount += row.Qty * packFactor * salePtr1;
                var freeRate = BilledSalesLineRules.ResolveFreeRate(
                    row.Rate,
                    row.SaleRate1,
                    0m,
                    0m,
                    0m,
                    0m,
                    ReportValuationBasis.SaleRate,
                    null);
                // When the resolved free rate is not positive, the clamped SaleRate1 is used, so
                // 12 free units at 5 give 60.
                if (freeRate <= 0m)
                    freeRate = salePtr1;
                var freeAmount = freeUnits * freeRate;
                agg.SalesFreeAmount += freeAmount;
                // These rows are already in the general totals above; these lines add them a
                // second time into the stock-only buckets.
                if (row.DocumentSeriesId is int sid && stockSeriesIds.Contains(sid))
                {
                    agg.StockOnlySalesPhysical += physicalUnits;
                    agg.StockOnlySalesFree += freeUnits;
                    agg.StockOnlySalesAmount += row.Amount;
                    agg.StockOnlySalesDiscount += row.Discount;
                    agg.StockOnlySalesTax += row.CgstAmount + row.SgstAmount + row.IgstAmount;
                    agg.StockOnlySalesPtrAmount += row.Qty * packFactor * salePtr1;
                    agg.StockOnlySalesFreeAmount += freeAmount;
                }
            }
        }
    }
}
