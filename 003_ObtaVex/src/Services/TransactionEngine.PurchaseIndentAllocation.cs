/*
 * Rebuilds one purchase order's indent allocations from its item lines, within the caller's
 * database context. It locks every indent the order touches, reads how much other non-cancelled
 * orders already hold, deletes this order's old allocations and saves. It then spreads each
 * product's ordered quantity, in the primary unit, across that product's indents in ascending id
 * order and saves again.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public partial class TransactionEngine : ITransactionEngine
{
    public async Task AllocatePurchaseIndents(YearDbContext context, PurchaseOrderDto dto, PurchaseOrder order)
    {
        // Old allocations are loaded with their indents so that indents the order held before stay
        // candidates even when the item lines no longer list them.
        var existingAllocations = await context.PurchaseIndentAllocations
            .IgnoreQueryFilters()
            .Where(a => a.PurchaseOrderId == order.Id)
            .Include(a => a.Indent)
            .ToListAsync();

        var requestedIndentIds = dto.Items
            .SelectMany(i => i.IndentIds)
            .Distinct()
            .ToList();

        // Ids are sorted to match the ORDER BY of the locking query, so rows are always locked in
        // one order.
        var ids = requestedIndentIds
            .Concat(existingAllocations.Select(a => a.PurchaseIndentId))
            .Distinct()
            .OrderBy(i => i)
            .ToArray();
        if (ids.Length == 0)
            return;

        var schema = "transactions";
        var indents = await context.PurchaseIndents.FromSqlRaw(
            $@"SELECT * FROM {schema}.""PurchaseIndents"" WHERE ""Id"" = ANY ({{0}}) ORDER BY ""Id"" FOR UPDATE", ids)
            .ToListAsync();
        // Only indents named by the item lines must still exist.
        if (requestedIndentIds.Except(indents.Select(i => i.Id)).Any())
            throw new InvalidOperationException("An indent no longer exists. Reload eligible items.");

        // This order's own rows are left out because they are about to be replaced.
        var allocated = await context.PurchaseIndentAllocations
            .IgnoreQueryFilters()
            .Where(a => ids.Contains(a.PurchaseIndentId) && a.PurchaseOrderId != order.Id && (int)a.Order.Status != (int)OrderStatus.Cancelled)
            .GroupBy(a => a.PurchaseIndentId)
            .Select(g => new { Id = g.Key, Qty = g.Sum(a => a.Qty) })
            .ToDictionaryAsync(a => a.Id, a => a.Qty);

        context.PurchaseIndentAllocations.RemoveRange(existingAllocations);
        await context.SaveChangesAsync();

        foreach (var group in dto.Items.GroupBy(i => i.ProductId))
        {
            // Total ordered for this product in the primary unit.
            var remaining = group.Sum(i => ProductUnitConversionService.ToPrimary(i.Qty, i.ConversionFactor));
            var orderedIndentIds = group.SelectMany(i => i.IndentIds)
                .Concat(existingAllocations.Where(a => a.Indent?.ProductId == group.Key).Select(a => a.PurchaseIndentId))
                .Distinct()
                .OrderBy(i => i);
            foreach (var id in orderedIndentIds)
            {
                var indent = indents.Single(i => i.Id == id);
                if (indent.ProductId != group.Key || indent.SupplierId != dto.PartyId)
                    throw new InvalidOperationException("Indent product or supplier differs from this order. Reload eligible items for the selected supplier.");

                // Example: indent Qty 10 with 7 held elsewhere gives 3 available; with remaining
                // 5, 3 is applied and 2 carries to the next indent.
                var available = indent.Qty - allocated.GetValueOrDefault(id);
                // An indent kept only from old allocations that is now full is skipped without an
                // error.
                if (available <= 0 && requestedIndentIds.Contains(id))
                    throw new InvalidOperationException("Another user has ordered this indent. Reload eligible items before saving.");

                // Max clamps an over-allocated indent to zero.
                var apply = Math.Min(remaining, Math.Max(0, available));
                if (apply <= 0) continue;
                context.PurchaseIndentAllocations.Add(new PurchaseIndentAllocation
                {
                    PurchaseIndentId = id,
                    PurchaseOrderId = order.Id,
                    Qty = apply
                });
                remaining -= apply;
            }
        }
        await context.SaveChangesAsync();
    }
}
