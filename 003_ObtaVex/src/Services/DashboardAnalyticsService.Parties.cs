/*
 * Builds the "Party Network" dashboard section from live counts over the shared party master. One
 * no-tracking base query is reused, and each await sends its own count or grouping query, most
 * limited to active parties. The city and area rankings take the eight largest groups by id, then
 * load names for just those ids. The same counts feed both the number tiles and the coverage bar
 * chart.
 */
#pragma warning disable CS8602, CS8604, CS8619, CS8634
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
    public async Task<DashboardSectionData> PartiesAsync(MasterDbContext master)
    {
        var parties = master.Parties.AsNoTracking();
        int total = await parties.CountAsync();
        // This only composes a filter; nothing runs until a count or list is awaited.
        var active = parties.Where(p => p.IsActive);
        int activeCount = await active.CountAsync();
        // Whitespace-only GSTINs are excluded by the trim, and the value's format is not checked.
        int gst = await active.CountAsync(p => p.GSTIN != null && p.GSTIN.Trim() != "");
        int whatsApp = await active.CountAsync(p => p.WhatsAppOptIn);
        int noCity = await active.CountAsync(p => p.CityId == null);
        int noArea = await active.CountAsync(p => p.AreaId == null);
        // Groups are ordered only by count, so the order of ties is left to the database.
        var topCities = await active.Where(p => p.CityId != null).GroupBy(p => p.CityId)
            .Select(g => new { Id = g.Key, Count = g.Count() }).OrderByDescending(g => g.Count).Take(8).ToListAsync();
        var topAreas = await active.Where(p => p.AreaId != null).GroupBy(p => p.AreaId)
            .Select(g => new { Id = g.Key, Count = g.Count() }).OrderByDescending(g => g.Count).Take(8).ToListAsync();
        var cityIds = topCities.Select(x=>x.Id).ToList();
        var areaIds = topAreas.Select(x=>x.Id).ToList();
        // The name lookup covers at most eight ids, keeping this to one small query per table.
        var cities = await master.Cities.AsNoTracking().Where(c=>cityIds.Contains(c.Id)).ToDictionaryAsync(c=>c.Id,c=>c.Name);
        var areas = await master.Areas.AsNoTracking().Where(a=>areaIds.Contains(a.Id)).ToDictionaryAsync(a=>a.Id,a=>a.Name);
        // Inactive parties are derived rather than queried, so 120 total with 95 active gives 25.
        return WithVisuals(Data("Party Network", DateTime.Today,
            new[]{Number("Total parties",total,"Shared master; all status","PartyMaster"),Number("Active parties",activeCount,"Shared master","PartyMaster"),Number("Inactive parties",total-activeCount,"Shared master","PartyMaster"),Number("GSTIN recorded",gst,"Active parties with nonblank GSTIN","PartyMaster"),Number("WhatsApp opt-in",whatsApp,"Active parties, explicit consent flag","PartyMaster"),Number("City missing",noCity,"Active parties","PartyMaster"),Number("Area missing",noArea,"Active parties","PartyMaster")},
            Ranking("Active parties by city","Assigned city only","PartyMaster",topCities.Select(x=>Ranked(x.Id,x.Count,cities))),
            Ranking("Active parties by area","Assigned area only","PartyMaster",topAreas.Select(x=>Ranked(x.Id,x.Count,areas))),
            "All party types are included; GSTIN recorded does not validate the GSTIN. These are live master counts, not FY customer activity.",
            $"Shared party master · live as at {DateTime.Today:dd MMM yyyy}"),
            new[]{Chart("Coverage of active parties","GSTIN / WhatsApp / territory gaps",DashboardChartKind.Bar,new[]{new DashboardChartPoint("Active",activeCount,"PartyMaster"),new DashboardChartPoint("GSTIN",gst,"PartyMaster"),new DashboardChartPoint("WA opt-in",whatsApp,"PartyMaster"),new DashboardChartPoint("No city",noCity,"PartyMaster"),new DashboardChartPoint("No area",noArea,"PartyMaster")},"PartyMaster")},
            null, null, false);
    }
}
#pragma warning restore CS8602, CS8604, CS8619, CS8634
