using Microsoft.EntityFrameworkCore;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Stock movement queries over the active financial year: in-stock products classed as fast,
/// slow or non-moving by the days since their last sale in the filter's range.
/// </summary>
public sealed class YearReportQueryService
{
    private readonly IDatabaseManager _databaseManager;

    public YearReportQueryService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    /// <summary>
    /// A product with no sale in the range is idle for the whole range. Idle days reaching
    /// NonMovingDays (default 180) give "Non-moving", reaching SlowMovingDays (default 90) give
    /// "Slow", fewer give "Fast". The longest idle come first.
    /// </summary>
    public async Task<List<MovingItemRow>> LoadMovingItemsAsync(ReportRunOptions options)
    {
        var fromDate = options.Filter.FromDate.Date;
        var to = options.Filter.ToDate.Date;
        var slowDays = options.Filter.SlowMovingDays > 0 ? options.Filter.SlowMovingDays : 90;
        var nonMovingDays = options.Filter.NonMovingDays > 0 ? options.Filter.NonMovingDays : 180;
        var toExclusive = to.AddDays(1);

        using var year = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();

        var sales = await (
                from item in year.SalesInvoiceItems.AsNoTracking()
                join invoice in year.SalesInvoices.AsNoTracking() on item.SalesInvoiceId equals invoice.Id
                where invoice.InvoiceDate >= fromDate && invoice.InvoiceDate < toExclusive
                select new { item.ProductId, item.Qty, invoice.InvoiceDate })
            .GroupBy(x => x.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(x => x.Qty), LastSale = g.Max(x => x.InvoiceDate) })
            .ToDictionaryAsync(x => x.ProductId);

        var products = await master.Products.AsNoTracking()
            .Where(p => p.IsActive && p.ClosingQty > 0)
            .ToListAsync();

        var rangeDays = Math.Max(1, (to - fromDate).Days + 1);
        return products.Select(p =>
            {
                var sold = sales.TryGetValue(p.Id, out var s) ? s.Qty : 0m;
                var idleDays = s != null ? (to - s.LastSale.Date).Days : rangeDays;
                return new MovingItemRow
                {
                    ProductId = p.Id,
                    ProductCode = p.Code,
                    ProductName = p.ItemName,
                    TotalSales = sold,
                    AvgStock = p.ClosingQty,
                    TurnoverRatio = sold / p.ClosingQty,
                    DaysInStock = idleDays,
                    Category = idleDays >= nonMovingDays ? "Non-moving" : idleDays >= slowDays ? "Slow" : "Fast"
                };
            })
            .OrderByDescending(r => r.DaysInStock)
            .ThenBy(r => r.ProductName)
            .ToList();
    }
}
