using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using ClosedXML.Excel;
using FastReport;
using FastReport.Code;
using FastReport.Export.Html;
using FastReport.Export.PdfSimple;
using FastReport.Utils;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Reporting;
using ObtaVex.Services.Interfaces;
using DataTable = System.Data.DataTable;

namespace ObtaVex.Services
{
    /// <summary>Report generation engine.</summary>
    public partial class ReportEngine : IReportEngine
    {
        /// <summary>
        /// Three round trips (products, divisions, companies) keep each query flat; an empty
        /// productIds list simply yields an empty dictionary.
        /// </summary>
        private async Task<Dictionary<int, ProductDivisionInfo>> BuildProductDivisionLookupAsync(MasterDbContext masterCtx, List<int> productIds)
        {
            var products = await masterCtx.Products
                .AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .Select(p => new { p.Id, p.CompanyDivisionId })
                .ToListAsync();

            // Products with no division are dropped here and never appear in the result, so
            // callers must treat a missing key as "no division".
            var divisionIds = products
                .Where(p => p.CompanyDivisionId.HasValue)
                .Select(p => p.CompanyDivisionId.Value)
                .Distinct()
                .ToList();

            var divisions = await masterCtx.CompanyDivisions.AsNoTracking()
                .Where(cd => divisionIds.Contains(cd.Id))
                .Select(cd => new { cd.Id, cd.Name, cd.MainCompanyId })
                .ToListAsync();

            var mainCompanyIds = divisions.Select(d => d.MainCompanyId).Distinct().ToList();

            var companies = await masterCtx.MainCompanies.AsNoTracking()
                .Where(mc => mainCompanyIds.Contains(mc.Id))
                .ToDictionaryAsync(mc => mc.Id, mc => mc.Name);

            // One shared ProductDivisionInfo instance per division; every product in that division
            // maps to the same object, so mutating one entry changes them all.
            var divisionLookup = divisions.ToDictionary(d => d.Id, d => new ProductDivisionInfo
            {
                DivisionId = d.Id,
                DivisionName = d.Name,
                CompanyId = d.MainCompanyId,
                CompanyName = companies.TryGetValue(d.MainCompanyId, out var cn) ? cn : ""
            });

            var result = new Dictionary<int, ProductDivisionInfo>();
            foreach (var p in products)
            {
                if (p.CompanyDivisionId.HasValue && divisionLookup.TryGetValue(p.CompanyDivisionId.Value, out var div))
                    result[p.Id] = div;
            }
            return result;
        }

        private async Task<Dictionary<int, BillPartyLabel>> BuildPartyLookupAsync(
            MasterDbContext master, IReadOnlyCollection<int> partyIds)
        {
            // Skips the query for an empty set of ids.
            if (partyIds.Count == 0)
                return new Dictionary<int, BillPartyLabel>();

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

            // ToDictionary would throw on a repeated Id, which relies on Id being the key of
            // Parties; ids with no matching party are absent from the result.
            return list.ToDictionary(
                p => p.Id,
                p => new BillPartyLabel(p.Name, p.City, p.Area, p.Route, p.AccountGroup));
        }
    }
}
