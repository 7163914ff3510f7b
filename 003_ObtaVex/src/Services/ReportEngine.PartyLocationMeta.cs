/*
 * Resolves the optional city, area and salesman keys on every party into names. Each lookup table
 * is queried only for the ids that parties actually use.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Exporters;
using ObtaVex.Services.Interfaces;
using System.Windows;
using System.Windows.Controls;
using Wpf = System.Windows.Media;

namespace ObtaVex.Services;

public partial class ReportEngine : IReportEngine
{
    /// <summary>
    /// Build a Party id → location/rep metadata map. Pulls the Party table once plus three
    /// small lookup tables (City, Area, Salesman) and stitches the names in memory.
    /// </summary>
    private static async Task<Dictionary<int, PartyMeta>> LoadPartyMetaAsync(MasterDbContext masterCtx)
    {
        var parties = await masterCtx.Parties.AsNoTracking().ToListAsync();
        // Only parties with the key set contribute, and Distinct keeps each later Contains filter
        // to one entry per id.
        var cityIds     = parties.Where(p => p.CityId.HasValue).Select(p => p.CityId!.Value).Distinct().ToList();
        var areaIds     = parties.Where(p => p.AreaId.HasValue).Select(p => p.AreaId!.Value).Distinct().ToList();
        var salesmanIds = parties.Where(p => p.SalesmanId.HasValue).Select(p => p.SalesmanId!.Value).Distinct().ToList();

        // When no party references a city, the query is skipped and an empty map is used; areas
        // and salesmen below work the same way.
        var cities    = cityIds.Count     == 0 ? new Dictionary<int, string>() : await masterCtx.Cities.AsNoTracking().Where(c => cityIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name);
        var areas     = areaIds.Count     == 0 ? new Dictionary<int, string>() : await masterCtx.Areas.AsNoTracking().Where(a => areaIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => a.Name);
        var salesmen  = salesmanIds.Count == 0 ? new Dictionary<int, string>() : await masterCtx.Salesmen.AsNoTracking().Where(s => salesmanIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.Name);

        // Every party gets an entry. A missing key, or an id with no matching row, yields null, so
        // a party with CityId 7 and no city 7 gets a null city name.
        return parties.ToDictionary(p => p.Id, p => new PartyMeta(
            p.CityId      is int ci ? cities.GetValueOrDefault(ci)   : null,
            p.AreaId      is int ai ? areas.GetValueOrDefault(ai)    : null,
            p.SalesmanId  is int si ? salesmen.GetValueOrDefault(si) : null));
    }
}
