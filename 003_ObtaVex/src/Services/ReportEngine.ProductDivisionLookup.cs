/*
 * Maps product ids to their company division and that division's main company. It walks three
 * tables in the master context, products to division ids, divisions to company ids and companies
 * to names, then joins the results in memory.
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
    public partial class ReportEngine : IReportEngine
    {
        private async Task<Dictionary<int, ProductDivisionInfo>> BuildProductDivisionLookupAsync(MasterDbContext masterCtx, List<int> productIds)
        {
            var products = await masterCtx.Products
                .AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .Select(p => new { p.Id, p.CompanyDivisionId })
                .ToListAsync();

            // Products without a division are dropped here and never appear in the result.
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

            // One ProductDivisionInfo is built per division and shared by every product in it, so
            // changing one entry changes every product of that division. A division whose company
            // row is missing gets an empty CompanyName.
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
                // A product whose division id has no matching division row is also left out. For
                // example, products 1 and 2 in division 5 both map to the same division 5 entry.
                if (p.CompanyDivisionId.HasValue && divisionLookup.TryGetValue(p.CompanyDivisionId.Value, out var div))
                    result[p.Id] = div;
            }
            return result;
        }
    }
}
