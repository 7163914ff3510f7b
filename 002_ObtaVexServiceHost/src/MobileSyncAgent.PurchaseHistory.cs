/*
 * Collects the last 90 days of purchase lines from each financial year that overlaps that window,
 * or from the active year if none overlap, and keeps each party's 200 newest lines. It posts them
 * to the purchase-history endpoint in batches of 2000. An empty result still sends one replace
 * request with no lines. It returns the total upserts the server reports.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using ObtaVex.MobileContracts;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ServiceHost;

public sealed partial class MobileSyncAgent
{
    public async Task<SyncPushResult> RunPurchaseHistoryPushAsync(
        IDatabaseManager db,
        HttpClient http)
    {
        using var ctx = db.GetMasterContext();
        var today = DateTime.Today;
        var from = today.AddDays(-90);
        var years = await ctx.FinancialYears.AsNoTracking()
            .Where(y => y.EndDate >= from && y.StartDate <= today)
            .ToListAsync();

        // Product names and packs are read once from the master context and shared by every year
        // query; a null name becomes an empty string.
        var productMeta = (await ctx.Products.AsNoTracking()
            .Select(p => new { p.Id, p.ItemName, p.Pack })
            .ToListAsync())
            .ToDictionary(p => p.Id, p => (ItemName: p.ItemName ?? "", Pack: p.Pack));

        var lines = new List<PartyPurchaseLineDto>();
        // With no overlapping year row, the active year context is used and lines are tagged with
        // the calendar year.
        if (years.Count == 0)
        {
            using var year = db.GetActiveYearContext();
            lines.AddRange(await GetPartyPurchaseLinesAsync(from, today, year, productMeta, today.Year));
        }
        else
        {
            foreach (var fy in years)
            {
                try
                {
                    using var year = db.GetYearContext(fy.StartYear, fy.EndYear);
                    lines.AddRange(await GetPartyPurchaseLinesAsync(from, today, year, productMeta, fy.StartYear));
                }
                catch (Exception ex)
                {
                    // A failing year is logged and skipped so the other years still push, leaving
                    // that year's lines out of the replaced history.
                    ServiceHostLog.Info($"Purchase history skipped year {fy.StartYear}: {ex.Message}");
                }
            }
        }

        // Line id breaks ties on equal bill dates; a party with 350 lines keeps its newest 200.
        var latestPerParty = lines
            .GroupBy(x => x.LocalPartyId)
            .SelectMany(g => g.OrderByDescending(x => x.BillDate).ThenByDescending(x => x.LocalLineId).Take(200))
            .ToList();

        // First batch replaces the existing mobile history.
        var pushed = 0;
        var first = true;
        foreach (var batch in latestPerParty.Chunk(2000))
        {
            var request = new PurchaseHistoryPushRequest
            {
                ClientCode = _settings.ClientCode,
                PushedAtUtc = DateTime.UtcNow,
                ReplaceExisting = first,
                Lines = [..batch],
            };
            // 4500 lines make three batches, and only the first replaces.
            first = false;
            var response = await http.PostAsJsonAsync("api/sync/purchase-history", request, JsonOptions);
            response.EnsureSuccessStatusCode();
            // A null body counts as zero upserted.
            var batchResult = await response.Content.ReadFromJsonAsync<SyncPushResult>(JsonOptions)
                              ?? new SyncPushResult { Success = true };
            pushed += batchResult.PurchaseLinesUpserted;
        }

        // Without this, an empty window would send nothing and leave stale lines on the server.
        if (latestPerParty.Count == 0)
        {
            var clear = new PurchaseHistoryPushRequest
            {
                ClientCode = _settings.ClientCode,
                PushedAtUtc = DateTime.UtcNow,
                ReplaceExisting = true,
                Lines = [],
            };
            var clearResp = await http.PostAsJsonAsync("api/sync/purchase-history", clear, JsonOptions);
            clearResp.EnsureSuccessStatusCode();
        }

        return new SyncPushResult { Success = true, PurchaseLinesUpserted = pushed };
    }
}
