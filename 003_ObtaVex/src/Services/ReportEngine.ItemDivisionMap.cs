/*
 * Maps item ids to a display division name and a text sort key. It inner-joins Items to Divisions
 * in the master context, queries at most 1000 ids at a time, and merges the chunks into one
 * dictionary.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        private async Task<Dictionary<int, ProductDivisionInfo>> LoadProductDivisionMapAsync(
            List<int> productIds, MasterDbContext masterCtx)
        {
            if (productIds == null)
                throw new ArgumentNullException(nameof(productIds));

            // Non-positive and repeated ids are dropped first, so an input of only zeros or
            // negatives returns an empty map without touching the database.
            var ids = productIds
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (ids.Count == 0)
                return new Dictionary<int, ProductDivisionInfo>();

            var batchSize = 1000;
            var map = new Dictionary<int, ProductDivisionInfo>();

            // Chunking keeps each Contains list to 1000 values, so 2500 ids run as three queries
            // of 1000, 1000 and 500.
            for (int i = 0; i < ids.Count; i += batchSize)
            {
                var batch = ids.Skip(i).Take(batchSize).ToList();

                // Because the join is inner, an item whose DivisionId matches no division gets no
                // entry in the map.
                var rows = await (
                    from item in masterCtx.Items.AsNoTracking()
                    join division in masterCtx.Divisions.AsNoTracking()
                        on item.DivisionId equals division.Id
                    where batch.Contains(item.Id)
                    select new
                    {
                        item.Id,
                        DivisionName = division.Name,
                        DivisionSortOrder = division.Code
                                            ?? division.Name
                                            ?? division.Id.ToString()
                    }
                ).ToListAsync();

                foreach (var row in rows)
                {
                    // A blank division name becomes Unassigned. The sort key falls back from Code
                    // to Name to the division id, and if it is still blank, to the item id as
                    // text.
                    map[row.Id] = new ProductDivisionInfo
                    {
                        DivisionName = string.IsNullOrWhiteSpace(row.DivisionName)
                            ? "Unassigned"
                            : row.DivisionName,

                        SortOrder = string.IsNullOrWhiteSpace(row.DivisionSortOrder)
                            ? row.Id.ToString()
                            : row.DivisionSortOrder!
                    };
                }
            }

            return map;
        }
    }
}
