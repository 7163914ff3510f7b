/*
 * Builds a SalesOrderReviewSnapshot in three reads. The order and its items come from the active
 * year database. The party name and the names and packs of the ordered products come from the
 * master database. Because these live in separate contexts, names are matched in memory by id
 * rather than through a join.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Reads a sales order with its party and product names for the staff review dialog. Nothing is
/// written here; the approval itself is recorded by ITransactionEngine.MarkSalesOrderReviewedAsync.
/// </summary>
public sealed class SalesOrderReviewService
{
    private readonly IDatabaseManager _databaseManager;

    public SalesOrderReviewService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    public async Task<SalesOrderReviewSnapshot> LoadAsync(int orderId)
    {
        using var year = _databaseManager.GetActiveYearContext();
        var order = await year.SalesOrders.AsNoTracking()
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == orderId)
            ?? throw new InvalidOperationException("Sales order not found.");

        using var master = _databaseManager.GetMasterContext();
        // A party missing from master yields null, which later becomes an empty name.
        var partyName = await master.Parties.AsNoTracking()
            .Where(p => p.Id == order.PartyId)
            .Select(p => p.Name)
            .FirstOrDefaultAsync();
        // Distinct ids keep the query list short when a product repeats across lines; all products
        // are fetched in one query.
        var productIds = order.Items.Select(i => i.ProductId).Distinct().ToList();
        var products = await master.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.ItemName, p.Pack })
            .ToDictionaryAsync(p => p.Id);

        // Lines keep their entry order so the reviewer ticks them against the original request.
        var lines = order.Items
            .OrderBy(i => i.LineNo)
            .Select(i =>
            {
                // A line whose product is not found still appears, named by its id, e.g. Product
                // 42 with an empty pack.
                products.TryGetValue(i.ProductId, out var product);
                return new SalesOrderReviewLine(
                    product?.ItemName ?? $"Product {i.ProductId}",
                    product?.Pack ?? string.Empty,
                    i.BatchNo ?? string.Empty,
                    i.ExpiryDate,
                    i.Qty,
                    i.FreeQty,
                    i.Rate,
                    i.GSTRate,
                    i.Amount);
            })
            .ToList();

        return new SalesOrderReviewSnapshot
        {
            Id = order.Id,
            OrderNo = order.OrderNo,
            Source = order.OrderSource ?? string.Empty,
            PartyName = partyName ?? string.Empty,
            ExternalRef = order.ExternalRef,
            Remarks = order.Remarks,
            ModifiedDate = order.ModifiedDate,
            Lines = lines
        };
    }
}
