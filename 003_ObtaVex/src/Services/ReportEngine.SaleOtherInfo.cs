/*
 * Fills Remarks, DispatchThrough and SalesmanName on Sale report rows in place: one query reads
 * invoice fields from the year context, a second reads salesman names from the master context, and
 * the two are joined in memory by invoice id and then salesman id.
 */
using Microsoft.EntityFrameworkCore;

using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
namespace ObtaVex.Services;

public partial class ReportEngine : IReportEngine
{
    #region Helper — Attach Enriched Metadata (Remarks + Dispatch + Salesman)

    /// <summary>
    /// Loads Remarks, DispatchThrough, and SalesmanName for Sale rows.
    /// The invoice lookup runs with AsNoTracking so it never adds entities to the
    /// year context's change tracker.
    /// </summary>
    private async Task AttachOtherInfoAsync(List<ReportDisplayRow> rows)
    {
        // Distinct keeps the id list short when several rows share one invoice; three rows for
        // invoice 7 send the id 7 once.
        var saleIds = rows.Where(r => r.EntryType == "Sale")
                          .Select(r => r.DocumentId)
                          .Distinct()
                          .ToList();

        // With no Sale rows, both database round trips are skipped.
        if (saleIds.Count == 0) return;

        var invoices = await GetYearCtx().SalesInvoices
            .AsNoTracking()
            .Where(si => saleIds.Contains(si.Id))
            .Select(si => new
            {
                Id = si.Id,
                Remarks = si.Remarks,
                DispatchThrough = si.DispatchThrough,
                SalesmanId = si.SalesmanId
            })
            .ToListAsync();

        var salesmanIds = invoices.Where(i => i.SalesmanId != null)
                                  .Select(i => i.SalesmanId!.Value)
                                  .Distinct()
                                  .ToList();

        // An empty dictionary stands in when no invoice has a salesman, so the master query is
        // skipped.
        var salesmenDict = salesmanIds.Count > 0
            ? await GetMasterCtx().Salesmen
                .AsNoTracking()
                .Where(s => salesmanIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name)
            : new Dictionary<int, string>();

        var invMap = invoices.ToDictionary(i => i.Id);

        foreach (var row in rows.Where(r => r.EntryType == "Sale"))
        {
            // Rows whose invoice was not returned keep their existing values.
            if (invMap.TryGetValue(row.DocumentId, out var inv))
            {
                row.Remarks = inv.Remarks;
                row.DispatchThrough = inv.DispatchThrough;

                if (inv.SalesmanId.HasValue)
                {
                    // A salesman id absent from the master table gives null here, overwriting any
                    // earlier name.
                    row.SalesmanName = salesmenDict.GetValueOrDefault(inv.SalesmanId.Value);
                }
            }
        }
    }
    #endregion
}
