/*
 * Builds the product catalog dashboard section from the shared product master. It first runs
 * separate counts over one untracked product query, then ranks the top eight divisions and item
 * groups by active item count. Next it fetches display names for only those ranked ids. It then
 * hands everything to the class's static helpers, which assemble the metrics, two rankings, notes
 * and one bar chart. Each query is awaited before the next starts on the same context.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;

namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
    public async Task<DashboardSectionData> LoadProductAsync(MasterDbContext master)
    {
        // The query is not run here; each CountAsync or ToListAsync below sends its own database
        // query built from it.
        var products = master.Products.AsNoTracking();
        // Total includes inactive rows, so inactive items are later derived as total minus active,
        // for example 120 minus 100 gives 20.
        int total = await products.CountAsync();
        int active = await products.Where(p => p.IsActive).CountAsync();
        // Only active items count toward the missing HSN, tax and division gaps, so retired items
        // never inflate them.
        int missingHsn = await products.Where(p => p.IsActive && p.HSNId == null).CountAsync();
        int missingTax = await products.Where(p => p.IsActive && p.TaxId == null).CountAsync();
        int missingDivision = await products.Where(p => p.IsActive && p.CompanyDivisionId == null).CountAsync();
        // Items with MinStock 0 have no minimum set and never count; MinStock 10 with ClosingQty 4
        // counts once.
        int belowMin = await products.Where(p => p.IsActive && p.MinStock > 0 && p.ClosingQty < p.MinStock).CountAsync();
        // An item with several schedule flags set still counts once.
        int controlled = await products.Where(p => p.IsActive &&
            (p.ScheduleH || p.ScheduleH1 || p.ScheduleX || p.Narcotic || p.TbDrug)).CountAsync();
        // Items without a division are left out here and show up in the division-missing count
        // instead.
        var divisions = await products.Where(p => p.IsActive && p.CompanyDivisionId != null)
            .GroupBy(p => p.CompanyDivisionId)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count).Take(8).ToListAsync();
        var groups = await products.Where(p => p.IsActive && p.ItemGroupId != null)
            .GroupBy(p => p.ItemGroupId)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count).Take(8).ToListAsync();
        // Limiting the name lookups to these ids keeps each one to at most eight rows.
        var divisionIds = divisions.Select(x => x.Id).ToList();
        var groupIds = groups.Select(x => x.Id).ToList();
        // The dictionary is keyed by id, so each ranked id maps to its name for the Name helper.
        var divisionNames = await master.CompanyDivisions.AsNoTracking()
            .Where(d => divisionIds.Contains(d.Id))
            .ToDictionaryAsync(d => d.Id, d => d.Name);
        var groupNames = await master.ItemGroups.AsNoTracking()
            .Where(g => groupIds.Contains(g.Id))
            .ToDictionaryAsync(g => g.Id, g => g.Name);
        // Today's date serves as the section date and appears in the footnote formatted as day,
        // abbreviated month and year.
        return DashboardAnalyticsService.WithVisuals(DashboardAnalyticsService.Data("Product Catalog", DateTime.Today,
            new DashboardMetric[]
            {
                DashboardAnalyticsService.Number("Total items", total, "Shared master; all status", "ProductMaster"),
                DashboardAnalyticsService.Number("Active items", active, "Shared master", "ProductMaster"),
                DashboardAnalyticsService.Number("Inactive items", total - active, "Shared master", "ProductMaster"),
                DashboardAnalyticsService.Number("HSN missing", missingHsn, "Active items without HSN link", "ProductMaster"),
                DashboardAnalyticsService.Number("Tax missing", missingTax, "Active items without tax link", "ProductMaster"),
                DashboardAnalyticsService.Number("Division missing", missingDivision, "Active items", "ProductMaster"),
                DashboardAnalyticsService.Number("Below minimum", belowMin, "Live item closing vs minimum", "MinStockAlert"),
                DashboardAnalyticsService.Number("Scheduled / controlled", controlled, "H / H1 / X / narcotic flag", "ProductMaster")
            },
            DashboardAnalyticsService.Ranking("Active items by division", "Assigned division only", "ProductMaster",
                divisions.Select(x => new DashboardRank(DashboardAnalyticsService.Name(divisionNames, x.Id), x.Count.ToString("N0")))),
            DashboardAnalyticsService.Ranking("Active items by group", "Assigned group only", "ProductMaster",
                groups.Select(x => new DashboardRank(DashboardAnalyticsService.Name(groupNames, x.Id), x.Count.ToString("N0")))),
            "Item totals and classification use shared masters; below-minimum uses live master stock, not an FY stock valuation. Schedule flags are informational, not legal verification.",
            $"Shared product master · live as at {DateTime.Today:dd MMM yyyy}"),
            new DashboardChart[]
            {
                DashboardAnalyticsService.Chart("Catalog gaps", "Active items missing classification", DashboardChartKind.Bar,
                    new DashboardChartPoint[]
                    {
                        new DashboardChartPoint("No HSN", missingHsn, "ProductMaster"), new DashboardChartPoint("No tax", missingTax, "ProductMaster"),
                        new DashboardChartPoint("No division", missingDivision, "ProductMaster"), new DashboardChartPoint("Below min", belowMin, "MinStockAlert"),
                        new DashboardChartPoint("Controlled", controlled, "ProductMaster")
                    }, "ProductMaster")
            });
    }
}
