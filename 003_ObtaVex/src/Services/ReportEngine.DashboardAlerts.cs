/*
 * Builds dashboard alerts from two contexts: batches with stock expiring within three months come
 * from the year context and get product names from the master context, then active products below
 * their minimum stock are added. Each query takes at most ten rows, so at most twenty alerts are
 * returned, expiry alerts first.
 */
using ObtaVex.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

public partial class ReportEngine : IReportEngine
{
    public async Task<List<DashboardAlert>> GenerateDashboardAlerts()
    {
        var alerts = new List<DashboardAlert>();
        var yearDb = GetYearCtx();
        var masterDb = GetMasterCtx();

        var today = DateTime.Today;
        
        // Fast query with limit - only get products with expiry in next 3 months
        var expiryBatches = await yearDb.StockBatches.AsNoTracking()
            .Where(b => b.ClosingQty > 0 && b.ExpiryDate.HasValue && 
                       b.ExpiryDate.Value <= today.AddMonths(3) &&
                       b.ExpiryDate.Value > today)
            .Take(10)
            .ToListAsync();

        // Distinct IDs keep the name lookup to one query; a product missing from the master
        // context is shown as "Product".
        var expiryProductIds = expiryBatches.Select(b => b.ProductId).Distinct().ToList();

        // Fast dictionary lookup
        var productNames = await masterDb.Products.AsNoTracking()
            .Where(p => expiryProductIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.ItemName);

        foreach (var batch in expiryBatches)
        {
            // Expiry lies after today, so days is at least one; 45 days gives Warning, 30 or fewer
            // gives Critical.
            var days = (batch.ExpiryDate!.Value - today).Days;
            alerts.Add(new DashboardAlert { AlertType = "NearExpiry", Message = $"{productNames.GetValueOrDefault(batch.ProductId, "Product")} (Batch: {batch.BatchNo}) expires in {days} days", Severity = days <= 30 ? "Critical" : "Warning", ReferenceId = batch.ProductId });
        }

        // Low stock - with limit
        var lowStock = await masterDb.Products.AsNoTracking()
            .Where(p => p.IsActive && p.MinStock > 0 && p.ClosingQty < p.MinStock)
            .Take(10)
            .ToListAsync();

        // A closing quantity of zero or less against a minimum of 5 is Critical, while 3 is
        // Warning.
        foreach (var p in lowStock)
            alerts.Add(new DashboardAlert { AlertType = "BelowMinStock", Message = $"{p.ItemName}: Stock {p.ClosingQty} below minimum {p.MinStock}", Severity = p.ClosingQty <= 0 ? "Critical" : "Warning", ReferenceId = p.Id });

        return alerts;
    }
}
