/*
 * Runs the day movement stock summary for the open company and, when a compare company is set,
 * lays that company's figures over it. The main rows are built inside a ScopedCompanySession for
 * App.CurrentCompanyId. The comparison runs a second IReportEngine inside a session for the
 * compare company and merges its rows by item, batch and expiry. It then re-applies the report
 * hierarchy before the result shell is built.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;
using ObtaVex.Services.Interfaces;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace ObtaVex.Services
{
    /// <summary>Executes report types and builds legacy screen result shells.</summary>
    public static partial class ReportCatalogService
    {
        static async Task<ReportScreenResult> RunDailyItemSaleReturnStockSummaryAsync(
            IReportEngine engine,
            ReportRunOptions runOptions,
            IServiceProvider? services)
        {
            // The report always includes the return column and is not cumulative to date, whatever
            // the options held before.
            runOptions.Config["IncludeReturnColumn"] = "true";
            runOptions.Config["CummulativeToDate"] = "false";
            // The source to-date takes priority over the to-date, and today is used when neither
            // is set.
            runOptions.Runtime.ToDate = runOptions.Runtime.SourceToDate ?? runOptions.Runtime.ToDate ?? DateTime.Today;
            int sourceCompanyId = App.CurrentCompanyId;
            List<ReportDisplayRow> displayRows;
            using (new Data.CompanyScopeData.ScopedCompanySession(sourceCompanyId))
                displayRows = await engine.GenerateDailyItemSaleReturnStockSummary(runOptions);
            // Comparison needs both a service provider and a compare company id above 0; otherwise
            // the main rows go to the result as they came from the engine.
            if (services != null && runOptions.Runtime.CompareWithCompanyId is > 0 and var compareCompanyId)
            {
                var compareEngine = services.GetRequiredService<IReportEngine>();
                using (new Data.CompanyScopeData.ScopedCompanySession(compareCompanyId))
                {
                    var compareRows = await compareEngine.GenerateDailyItemSaleReturnStockSummary(runOptions);
                    // Keys must be unique among the main rows that carry an ItemId, because
                    // ToDictionary throws on a repeated (item, batch, expiry) key.
                    var byKey = displayRows.Where(r => r.ItemId.HasValue)
                        .ToDictionary(r => (r.ItemId!.Value, r.Batch, r.Expiry));
                    foreach (var compare in compareRows.Where(r => r.ItemId.HasValue))
                    {
                        if (byKey.TryGetValue((compare.ItemId!.Value, compare.Batch, compare.Expiry), out var current))
                        {
                            // On a match, the compare company's opening stock and its purchase,
                            // purchase return, scrap, adjustment, CO and CR quantities replace the
                            // main row's. Its closing stock goes to ComparedClosingStock, and the
                            // main row's other figures stay as they were.
                            current.ComparedClosingStock = compare.ClosingStock;
                            current.OpeningStock = compare.OpeningStock;
                            current.PurchaseQty = compare.PurchaseQty;
                            current.PurRetQty = compare.PurRetQty;
                            current.ScrapQty = compare.ScrapQty;
                            current.AdjPlusQty = compare.AdjPlusQty;
                            current.AdjMinusQty = compare.AdjMinusQty;
                            current.COQty = compare.COQty;
                            current.CRQty = compare.CRQty;
                        }
                        else
                        {
                            // A key found only in the compare company becomes a new row of kind
                            // DateTotal, marked "Added".
                            var added = ToCompanyMovementRow(compare);
                            added.RowKind = ReportRowKind.DateTotal;
                            ReportResultBuilder.MarkCompanyMovementRow(added, "Added");
                            displayRows.Add(added);
                        }
                    }

                    foreach (var current in displayRows.Where(r => r.ItemId.HasValue))
                    {
                        // A main row with no matching compare row has its movements and compared
                        // closing stock set to zero. It takes TotalLedgerClosing as its closing
                        // stock and is marked "Removed".
                        if (compareRows.Any(r => r.ItemId == current.ItemId && r.Batch == current.Batch && r.Expiry == current.Expiry))
                            continue;
                        current.OpeningStock = 0m;
                        current.PurchaseQty = current.PurRetQty = current.ScrapQty = 0m;
                        current.AdjPlusQty = current.AdjMinusQty = current.COQty = current.CRQty = 0m;
                        current.ComparedClosingStock = 0m;
                        current.ClosingStock = current.TotalLedgerClosing;
                        ReportResultBuilder.MarkCompanyMovementRow(current, "Removed");
                    }

                    displayRows = ReportResultBuilder.ApplyHierarchyToDisplayRows(displayRows, runOptions);
                }
            }
            // The status line counts only the rows whose RowKind is Data.
            return DisplayRowResult(
                displayRows,
                "Day Movement Stock Summary",
                $"Day Movement Stock Summary: {displayRows.Count(r => r.RowKind == ReportRowKind.Data)} rows",
                "Esc = back to options.");
        }
    }
}
