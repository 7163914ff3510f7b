/*
 * Loads display labels for a set of party ids from the master database in one untracked query and
 * returns them keyed by id. Related city, area, route and account group names are flattened to
 * strings, with null where the relation is missing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using ClosedXML.Excel;
using FastReport;
using FastReport.Export.PdfSimple;
using FastReport.Utils;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using DataTable = System.Data.DataTable;

namespace ObtaVex.Services
{
    /// <summary>Report generation engine.</summary>
    public partial class ReportEngine : IReportEngine
    {
        private async Task<Dictionary<int, BillPartyLabel>> BuildPartyLookupAsync(
            MasterDbContext master, IReadOnlyCollection<int> partyIds)
        {
            // An empty id set returns an empty dictionary without querying the database.
            if (partyIds.Count == 0)
                return new Dictionary<int, BillPartyLabel>();

            // Ids with no matching party are simply absent from the result, so callers must handle
            // missing keys.
            var list = await master.Parties
                .AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .Select(p => new
                {
                    p.Id,
                    p.Name,
                    City = p.City != null ? p.City.Name : null,
                    Area = p.Area != null ? p.Area.Name : null,
                    Route = p.Root != null ? p.Root.Name : null,
                    AccountGroup = p.LedgerAccountGroup != null ? p.LedgerAccountGroup.Name : null,
                })
                .ToListAsync();

            // ToDictionary throws if two rows share an Id.
            return list.ToDictionary(
                p => p.Id,
                p => new BillPartyLabel(p.Name, p.City, p.Area, p.Route, p.AccountGroup));
        }
    }
}
