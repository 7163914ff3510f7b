/*
 * Builds a snapshot of the active firm and its financial years, plus a Load delegate that
 * assembles a GST return workspace for a requested period. Create resolves the needed services
 * once from the app-wide provider, and Load captures them. Each load validates the request, pins
 * reads to the chosen year and generates only the GSTR-1, GSTR-2 and GSTR-3B reports the return
 * kind needs. The workspace builder turns those into the workspace, to which Load may add a
 * per-supplier purchase summary and, for annual kinds, a quarter-by-quarter book comparison.
 */
using System.Linq.Expressions;
using ObtaVex.Services.Interfaces;
using ObtaVex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.GSTReturns
{
    public sealed class GstReturnWorkspaceSource
    {
        public required IReadOnlyList<FinancialYearInfo> Years { get; init; }
        public required int ActiveYearId { get; init; }
        public required string Gstin { get; init; }
        public required string FirmName { get; init; }

        /// <summary>
        /// Each call runs on the thread pool and builds its own scope and engine, so calls share
        /// only the manager and firm services captured in Create.
        /// </summary>
        public required Func<GstReturnRequest, Task<GstReturnWorkspace>> Load { get; init; }
        public required IGstrReturnExportService Export { get; init; }

        /// <summary>
        /// Years and ActiveYearId are read once here, while Load re-reads the available years on
        /// every call. With no active firm, Gstin and FirmName become empty strings.
        /// </summary>
        public static GstReturnWorkspaceSource Create()
        {
            var manager = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
            var firm = AppServiceProvider.Current.GetRequiredService<IFirmContextService>();
            return new GstReturnWorkspaceSource
            {
                Years = manager.GetAvailableYears(),
                ActiveYearId = manager.ActiveFinancialYearId,
                Gstin = firm.GetActiveFirmGstin() ?? "",
                FirmName = firm.GetActiveFirm()?.Name ?? "",
                Export = AppServiceProvider.Current.GetRequiredService<IGstrReturnExportService>(),
                Load = request => Task.Run(async () =>
                {
                    GstReturnPeriod.Validate(request.Kind, request.StartYear, request.From, request.To);
                    // Single throws when no year matches both the id and the start year, so a
                    // mismatched request fails before any report is generated.
                    var info = manager.GetAvailableYears().Single(y => y.FinancialYearId == request.FinancialYearId && y.StartYear == request.StartYear);
                    // Every context below comes from this scope, which pins reads to the requested year.
                    var scope = new GstReturnYearScope(manager, info);
                    var gst = new GSTEngine(scope, firm);
                    // This is the last tick of the To day, so the inclusive date filters cover
                    // that whole day. For example, To = 31 March becomes 31 March
                    // 23:59:59.9999999.
                    var end = request.To.Date.AddDays(1).AddTicks(-1);
                    // GSTR-3B, GSTR-4 and GSTR-9/9C kinds need all three reports, while GSTR-1 and
                    // GSTR-2 each need only their own. Reports that are not needed stay null when
                    // passed to Build.
                    var gstr1 = request.Kind is GstReturnKind.Gstr1 or GstReturnKind.Gstr3B or GstReturnKind.Gstr4Quarterly or GstReturnKind.Gstr4Annual or GstReturnKind.Gstr9 or GstReturnKind.Gstr9C ? await gst.GenerateGSTR1(request.From, end) : null;
                    var gstr2 = request.Kind is GstReturnKind.Gstr2 or GstReturnKind.Gstr3B or GstReturnKind.Gstr4Quarterly or GstReturnKind.Gstr4Annual or GstReturnKind.Gstr9 or GstReturnKind.Gstr9C ? await gst.GenerateGSTR2ReportAsync(request.From, end) : null;
                    var gstr3b = request.Kind is GstReturnKind.Gstr3B or GstReturnKind.Gstr4Quarterly or GstReturnKind.Gstr4Annual or GstReturnKind.Gstr9 or GstReturnKind.Gstr9C ? await gst.GenerateGSTR3BAsync(request.From, end) : null;
                    var workspace = GstReturnWorkspaceBuilder.Build(request, gstr1, gstr2, gstr3b);
                    if (request.Kind is GstReturnKind.Gstr3B or GstReturnKind.Gstr9 or GstReturnKind.Gstr9C)
                    {
                        using var context = scope.GetActiveYearContext();
                        using var master = scope.GetMasterContext();
                        // Party names and GSTINs are read from the master context, because they
                        // are not held in the year context.
                        var suppliers = await master.Parties.AsNoTracking()
                            .ToDictionaryAsync(p => p.Id, p => new { p.Name, p.GSTIN });
                        // The exclusion list is materialized so that Contains can run inside the
                        // database query. Invoices without a series are always kept.
                        var excluded = StockOnlySeriesHelper.Load(context).StockOnlyPurchaseSeriesIds.ToList();
                        var rows = await context.PurchaseInvoices.AsNoTracking()
                            .Where(p => p.InvoiceDate >= request.From && p.InvoiceDate <= end
                                && (!p.DocumentSeriesId.HasValue || !excluded.Contains(p.DocumentSeriesId.Value)))
                            .GroupBy(p => p.PartyId)
                            .Select(g => new { PartyId = g.Key, Bills = g.Count(), Value = g.Sum(p => p.SubTotal), Tax = g.Sum(p => p.GSTAmount) })
                            .ToListAsync();
                        // A party missing from the master data shows as "Party {id}" with an empty
                        // GSTIN, so it is labelled unregistered.
                        workspace.Add("All supplier purchases", rows.Select(p => new
                        {
                            Supplier = suppliers.GetValueOrDefault(p.PartyId)?.Name ?? $"Party {p.PartyId}",
                            GSTIN = suppliers.GetValueOrDefault(p.PartyId)?.GSTIN ?? "",
                            Status = string.IsNullOrWhiteSpace(suppliers.GetValueOrDefault(p.PartyId)?.GSTIN) ? "Unregistered / GSTIN missing" : "Registered",
                            p.Bills, p.Value, p.Tax
                        }), "Gross purchase invoices before returns/notes, including unregistered suppliers. Confirm RCM/import classification; missing GSTIN does not prove unregistered status.");
                        if (GstReturnPeriod.IsAnnual(request.Kind))
                        {
                            var quarters = new List<object>();
                            for (var q = 0; q < 4; q++)
                            {
                                // Quarter q (0 to 3) is resolved from the start year. Its own
                                // GSTR-3B runs over whole days, independent of the requested From
                                // and To. Filed and Variance stay null.
                                var (qFrom, qTo) = GstReturnPeriod.Resolve(request.StartYear, GstReturnPeriodMode.Quarterly, q);
                                var qGst = await gst.GenerateGSTR3BAsync(qFrom, qTo.AddDays(1).AddTicks(-1));
                                quarters.Add(new { Label = $"Q{q + 1}", qFrom, qTo, Book = qGst.OutwardTaxableSupplies.TaxableValue, Filed = (decimal?)null, Variance = (decimal?)null, Note = "Compare with filed quarterly/monthly statements" });
                            }
                            workspace.Add("Quarter-wise comparison", quarters, "Book values are populated. Filed liability and payments require portal records.");
                        }
                    }
                    return workspace;
                })
            };
        }
    }
}
