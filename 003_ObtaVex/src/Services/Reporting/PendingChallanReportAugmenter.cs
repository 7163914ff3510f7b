/*
 * Appends pending sales and purchase challans to an already built report row list when the run
 * options ask for them, then re-sorts the list for the report kind. AugmentAsync normalises the
 * date range, resolves the party filter, and loads party master data once from the master context.
 * It then fetches pending challan totals from the active year context through
 * PendingChallanReportHelper and narrows them with FilterDocuments. Each challan becomes a row
 * shaped for a register, outstanding or ledger report. RecalculateLedgerBalances is a separate
 * public entry point that recomputes running balances over a row list.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Adds pending sales/purchase challans to reports when "Include Pending Challan" is ON.
/// Data is read from the active year database.
/// </summary>
public static class PendingChallanReportAugmenter
{
    /// <summary>
    /// Adds to the caller's list in place and returns either that same list or, for the register,
    /// outstanding and single-party ledger keys, a newly sorted copy. Callers should use the
    /// returned list. Both database contexts are disposed when the method returns.
    /// </summary>
    public static async Task<List<ReportDisplayRow>> AugmentAsync(
        string reportKey,
        ReportRunOptions options,
        List<ReportDisplayRow> rows,
        IDatabaseManager databaseManager,
        CancellationToken cancellationToken = default)
    {
        // When the option is off, nothing is queried and the input list is returned untouched.
        if (!PendingChallanReportHelper.IsIncludePendingChallan(options))
        {
            return rows;
        }

        using var year = databaseManager.GetActiveYearContext();
        using var master = databaseManager.GetMasterContext();

        // Times are dropped so whole days are compared. A reversed range, such as from 10 March to
        // 1 March, is swapped to run from 1 March to 10 March rather than yielding nothing.
        var from = options.Filter.FromDate.Date;
        var to = options.Filter.ToDate.Date;
        if (to < from)
        {
            (from, to) = (to, from);
        }

        // May be null when no party is chosen anywhere in the options, and it is passed to the
        // helper as is.
        var partyFilter = ResolvePartyFilter(options);
        // Loads every party in the master database, not just the filtered ones, because
        // FilterDocuments and the row mappers look parties up by id.
        var partyMeta = await LoadPartyMetaAsync(master, cancellationToken);

        // Register rows are added only when the report key matches and the matching sales or
        // purchase flag is also set.
        if (string.Equals(reportKey, "SalesRegister", StringComparison.OrdinalIgnoreCase) && options.IncludeSales)
        {
            var challans = FilterDocuments(
                await PendingChallanReportHelper.GetPendingSalesDocumentsAsync(year, from, to, partyFilter),
                options,
                partyMeta);
            foreach (var doc in challans)
            {
                rows.Add(MapSalesChallanRegisterRow(doc, partyMeta));
            }
        }

        if (string.Equals(reportKey, "PurchaseRegister", StringComparison.OrdinalIgnoreCase) && options.IncludePurchase)
        {
            var challans = FilterDocuments(
                await PendingChallanReportHelper.GetPendingPurchaseDocumentsAsync(year, from, to, partyFilter),
                options,
                partyMeta);
            foreach (var doc in challans)
            {
                rows.Add(MapPurchaseChallanRegisterRow(doc, partyMeta));
            }
        }

        // Outstanding reports take sales challans only. They ignore the from date by starting at
        // DateTime.MinValue, so every pending challan up to the end date is shown however old it
        // is.
        if (string.Equals(reportKey, "Outstanding", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reportKey, "CustomerOutstanding", StringComparison.OrdinalIgnoreCase))
        {
            var outstandingChallans = FilterDocuments(
                await PendingChallanReportHelper.GetPendingSalesDocumentsAsync(year, DateTime.MinValue, to, partyFilter),
                options,
                partyMeta);
            foreach (var doc in outstandingChallans)
            {
                // Age is measured against the end of the range, not today, so the ageing bucket
                // matches the report date.
                var age = OutstandingBillDisplayHelper.GetAgeDays(doc.DocumentDate, to);
                // An undelivered challan has nothing paid against it, so its whole pending net
                // total is both the bill amount and the outstanding amount.
                rows.Add(new ReportDisplayRow
                {
                    RowKind = ReportRowKind.Data,
                    PartyId = doc.PartyId,
                    PartyName = partyMeta.GetValueOrDefault(doc.PartyId)?.PartyName ?? $"Party #{doc.PartyId}",
                    PartyDisplayOrder = partyMeta.GetValueOrDefault(doc.PartyId)?.DisplayOrder ?? 0,
                    AreaPartyOrder = partyMeta.GetValueOrDefault(doc.PartyId)?.AreaDisplayOrder ?? 0,
                    RoutePartyOrder = partyMeta.GetValueOrDefault(doc.PartyId)?.RouteDisplayOrder ?? 0,
                    CityPartyOrder = partyMeta.GetValueOrDefault(doc.PartyId)?.CityDisplayOrder ?? 0,
                    City = partyMeta.GetValueOrDefault(doc.PartyId)?.CityName,
                    AreaName = partyMeta.GetValueOrDefault(doc.PartyId)?.AreaName,
                    RouteName = partyMeta.GetValueOrDefault(doc.PartyId)?.RouteName,
                    PhoneAll = partyMeta.GetValueOrDefault(doc.PartyId)?.PhoneAll,
                    DocumentId = doc.DocumentId,
                    BillNo = doc.DocumentNo,
                    BillDate = doc.DocumentDate,
                    BillAmount = doc.PendingNetTotal,
                    PaidAmount = 0m,
                    OutstandingAmount = doc.PendingNetTotal,
                    AgeDays = age,
                    AgeingBucket = OutstandingBillDisplayHelper.GetAgeBucket(age),
                    EntryType = "Challan",
                    Remarks = doc.Remarks
                });
            }
        }

        // Ledger rows are added only when exactly one party is selected. They bypass
        // FilterDocuments, so the area, city, route and salesman filters do not apply here.
        if (string.Equals(reportKey, "Ledger", StringComparison.OrdinalIgnoreCase)
            && options.PartyIds.Count == 1)
        {
            var partyId = options.PartyIds[0];
            var salesChallans = await PendingChallanReportHelper.GetPendingSalesDocumentsAsync(year, from, to, new[] { partyId });
            var purchaseChallans = await PendingChallanReportHelper.GetPendingPurchaseDocumentsAsync(year, from, to, new[] { partyId });

            foreach (var doc in salesChallans)
            {
                // A pending sales challan raises what the party owes, so it posts as a debit.
                rows.Add(new ReportDisplayRow
                {
                    RowKind = ReportRowKind.Data,
                    PartyId = partyId,
                    DocumentDate = doc.DocumentDate,
                    DocumentNo = doc.DocumentNo,
                    DocumentId = doc.DocumentId,
                    EntryType = "Sale Challan",
                    Remarks = doc.Remarks ?? "Pending sales challan",
                    DebitAmount = doc.PendingNetTotal,
                    CreditAmount = 0m
                });
            }

            foreach (var doc in purchaseChallans)
            {
                // A pending purchase challan raises what is owed to the party, so it posts as a
                // credit.
                rows.Add(new ReportDisplayRow
                {
                    RowKind = ReportRowKind.Data,
                    PartyId = partyId,
                    DocumentDate = doc.DocumentDate,
                    DocumentNo = doc.DocumentNo,
                    DocumentId = doc.DocumentId,
                    EntryType = "Purchase Challan",
                    Remarks = doc.Remarks ?? "Pending purchase challan",
                    DebitAmount = 0m,
                    CreditAmount = doc.PendingNetTotal
                });
            }
        }

        return SortAugmentedRows(reportKey, rows);
    }

    /// <summary>
    /// Walks data rows in list order, so the list must already be sorted by date. Rows marked
    /// Opening are skipped and their balance is left as it was. Example: with openingNet 100, a
    /// debit of 50 gives 150 Dr, and a following credit of 200 gives -50, stored as 50 with
    /// BalanceIsDebit false. A running total of exactly zero counts as debit.
    /// </summary>
    public static void RecalculateLedgerBalances(IList<ReportDisplayRow> rows, decimal openingNet)
    {
        var running = openingNet;
        foreach (var row in rows.Where(r => r.RowKind == ReportRowKind.Data))
        {
            if (string.Equals(row.EntryType, "Opening", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            running += row.DebitAmount - row.CreditAmount;
            row.RunningBalance = Math.Abs(running);
            row.BalanceIsDebit = running >= 0;
        }
    }

    /// <summary>
    /// Challan rows are mixed into rows already in the list, so the whole list is re-ordered.
    /// OrderBy is stable, so rows with the same date and number keep their existing relative order.
    /// </summary>
    private static List<ReportDisplayRow> SortAugmentedRows(string reportKey, List<ReportDisplayRow> rows)
    {
        if (string.Equals(reportKey, "SalesRegister", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reportKey, "PurchaseRegister", StringComparison.OrdinalIgnoreCase))
        {
            return rows
                .OrderBy(r => r.DocumentDate)
                .ThenBy(r => r.DocumentNo)
                .ToList();
        }

        if (string.Equals(reportKey, "Outstanding",  StringComparison.OrdinalIgnoreCase)
            || string.Equals(reportKey, "CustomerOutstanding", StringComparison.OrdinalIgnoreCase))
        {
            return ReportQueryService.SortOutstandingRows(rows);
        }

        // The ledger is re-sorted only when the rows carry at most one positive party id. Ledgers
        // spanning several parties are left in their incoming order.
        if (string.Equals(reportKey, "Ledger", StringComparison.OrdinalIgnoreCase)
            && rows.Select(r => r.PartyId).Where(id => id > 0).Distinct().Count() <= 1)
        {
            return rows
                .OrderBy(r => r.DocumentDate)
                .ThenBy(r => r.DocumentNo)
                .ToList();
        }

        return rows;
    }

    /// <summary>
    /// The sales mapping also fills salesman name, sale value and dispatch-through, which the
    /// purchase mapping leaves unset.
    /// </summary>
    private static ReportDisplayRow MapSalesChallanRegisterRow(PendingChallanDocumentTotals doc, Dictionary<int, PartyReportMeta> partyMeta)
    {
        // On the register path FilterDocuments has already dropped challans whose party has no
        // metadata, so the lookup succeeds there. The Party #id and zero-order fallbacks only
        // matter for other callers.
        partyMeta.TryGetValue(doc.PartyId, out var meta);
        return new ReportDisplayRow
        {
            RowKind = ReportRowKind.Data,
            EntryType = "Challan",
            DocumentId = doc.DocumentId,
            DocumentDate = doc.DocumentDate,
            DocumentNo = doc.DocumentNo,
            PartyId = doc.PartyId,
            PartyName = meta?.PartyName ?? $"Party #{doc.PartyId}",
            PartyDisplayOrder = meta?.DisplayOrder ?? 0,
            AreaPartyOrder = meta?.AreaDisplayOrder ?? 0,
            RoutePartyOrder = meta?.RouteDisplayOrder ?? 0,
            CityPartyOrder = meta?.CityDisplayOrder ?? 0,
            City = meta?.CityName,
            AreaName = meta?.AreaName,
            RouteName = meta?.RouteName,
            PhoneAll = meta?.PhoneAll,
            SalesmanName = meta?.SalesmanName,
            SubTotal = doc.PendingSubTotal,
            Discount = doc.PendingDiscount,
            GSTAmount = doc.PendingGstAmount,
            NetTotal = doc.PendingNetTotal,
            SaleValue = doc.PendingNetTotal,
            Remarks = doc.Remarks,
            DispatchThrough = doc.DispatchThrough
        };
    }

    /// <summary>
    /// Mirrors the sales mapping but leaves out salesman, sale value and dispatch details.
    /// </summary>
    private static ReportDisplayRow MapPurchaseChallanRegisterRow(PendingChallanDocumentTotals doc, Dictionary<int, PartyReportMeta> partyMeta)
    {
        partyMeta.TryGetValue(doc.PartyId, out var meta);
        return new ReportDisplayRow
        {
            RowKind = ReportRowKind.Data,
            EntryType = "Challan",
            DocumentId = doc.DocumentId,
            DocumentDate = doc.DocumentDate,
            DocumentNo = doc.DocumentNo,
            PartyId = doc.PartyId,
            PartyName = meta?.PartyName ?? $"Party #{doc.PartyId}",
            PartyDisplayOrder = meta?.DisplayOrder ?? 0,
            AreaPartyOrder = meta?.AreaDisplayOrder ?? 0,
            RoutePartyOrder = meta?.RouteDisplayOrder ?? 0,
            CityPartyOrder = meta?.CityDisplayOrder ?? 0,
            City = meta?.CityName,
            AreaName = meta?.AreaName,
            RouteName = meta?.RouteName,
            PhoneAll = meta?.PhoneAll,
            SubTotal = doc.PendingSubTotal,
            Discount = doc.PendingDiscount,
            GSTAmount = doc.PendingGstAmount,
            NetTotal = doc.PendingNetTotal,
            Remarks = doc.Remarks
        };
    }

    /// <summary>
    /// Checks four sources in priority order and returns the first that names a party. A Single
    /// scope takes only the first of PartyIds, for example ids 4 and 9 give just 4. Next come the
    /// full PartyIds list, then a single positive Filter.PartyId, then Filter.PartyIds. If none
    /// names a party, the result is null.
    /// </summary>
    private static IReadOnlyList<int> ResolvePartyFilter(ReportRunOptions options)
    {
        if (options.PartyScope == ReportPartyScope.Single && options.PartyIds.Count > 0)
        {
            return new List<int> { options.PartyIds[0] };
        }

        if (options.PartyIds.Count > 0)
        {
            return options.PartyIds;
        }

        if (options.Filter.PartyId is > 0)
        {
            return new List<int> { options.Filter.PartyId!.Value };
        }

        if (options.Filter.PartyIds.Count > 0)
        {
            return options.Filter.PartyIds;
        }

        return null!;
    }

    /// <summary>
    /// Applies area, city, route and salesman filters to pending challans using party master data.
    /// </summary>
    private static IEnumerable<PendingChallanDocumentTotals> FilterDocuments(
        IEnumerable<PendingChallanDocumentTotals> docs,
        ReportRunOptions options,
        Dictionary<int, PartyReportMeta> partyMeta)
    {
        // The method is lazily evaluated through yield, so filtering runs while the caller
        // enumerates. Any challan whose party is missing from the master data is dropped outright.
        foreach (var doc in docs)
        {
            if (!partyMeta.TryGetValue(doc.PartyId, out var meta))
            {
                continue;
            }

            // Each filter applies only when its id list is non-empty. Once a filter is active, a
            // party with no value for that field is excluded.
            if (options.AreaIds.Count > 0 && (meta.AreaId == null || !options.AreaIds.Contains(meta.AreaId.Value)))
            {
                continue;
            }

            if (options.CityIds.Count > 0 && (meta.CityId == null || !options.CityIds.Contains(meta.CityId.Value)))
            {
                continue;
            }

            if (options.RootIds.Count > 0 && (meta.RouteId == null || !options.RootIds.Contains(meta.RouteId.Value)))
            {
                continue;
            }

            if (options.SalesmanIds.Count > 0)
            {
                // The salesman on the document takes precedence, and the party's salesman is the
                // fallback. Example: a document with no salesman, whose party has salesman 7,
                // passes a filter of {7}.
                var salesmanId = doc.SalesmanId ?? meta.SalesmanId;
                if (salesmanId == null || !options.SalesmanIds.Contains(salesmanId.Value))
                {
                    continue;
                }
            }

            yield return doc;
        }
    }

    private static async Task<Dictionary<int, PartyReportMeta>> LoadPartyMetaAsync(MasterDbContext master, CancellationToken cancellationToken)
    {
        // Parties are read without change tracking because the entities are only read and
        // projected.
        var parties = await master.Parties.AsNoTracking().ToListAsync(cancellationToken);
        // Only distinct ids that are actually referenced are collected, so each lookup table is
        // queried once with an IN-style filter.
        var cityIds = parties.Where(p => p.CityId.HasValue).Select(p => p.CityId!.Value).Distinct().ToList();
        var areaIds = parties.Where(p => p.AreaId.HasValue).Select(p => p.AreaId!.Value).Distinct().ToList();
        var routeIds = parties.Where(p => p.RootId.HasValue).Select(p => p.RootId!.Value).Distinct().ToList();
        var salesmanIds = parties.Where(p => p.SalesmanId.HasValue).Select(p => p.SalesmanId!.Value).Distinct().ToList();

        // An empty id list skips the query and uses an empty dictionary. A referenced id with no
        // matching row gives a null name later through GetValueOrDefault.
        var cities = cityIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.Cities.AsNoTracking().Where(c => cityIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);
        var areas = areaIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.Areas.AsNoTracking().Where(a => areaIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => a.Name, cancellationToken);
        var routes = routeIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.Roots.AsNoTracking().Where(r => routeIds.Contains(r.Id)).ToDictionaryAsync(r => r.Id, r => r.Name, cancellationToken);
        var salesmen = salesmanIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.Salesmen.AsNoTracking().Where(s => salesmanIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.Name, cancellationToken);

        // Keys the result by party id, and ToDictionary throws if two parties share an id.
        return parties.ToDictionary(p => p.Id, p => new PartyReportMeta
        {
            PartyName = p.Name,
            CityId = p.CityId,
            CityName = p.CityId != null ? cities.GetValueOrDefault(p.CityId.Value) : null,
            AreaId = p.AreaId,
            AreaName = p.AreaId != null ? areas.GetValueOrDefault(p.AreaId.Value) : null,
            RouteId = p.RootId,
            RouteName = p.RootId != null ? routes.GetValueOrDefault(p.RootId.Value) : null,
            SalesmanId = p.SalesmanId,
            SalesmanName = p.SalesmanId != null ? salesmen.GetValueOrDefault(p.SalesmanId.Value) : null,
            PhoneAll = BuildPhoneAll(p),
            DisplayOrder = p.DisplayOrder,
            AreaDisplayOrder = p.AreaDisplayOrder > 0 ? p.AreaDisplayOrder : p.DisplayOrder,
            RouteDisplayOrder = p.RouteDisplayOrder > 0 ? p.RouteDisplayOrder : p.DisplayOrder,
            CityDisplayOrder = p.CityDisplayOrder > 0 ? p.CityDisplayOrder : p.DisplayOrder
        });
    }

    /// <summary>
    /// Combines mobile, phone 1, phone 2 and phone in that order, dropping blank values and
    /// trimming the rest. Example: Mobile "A ", blank Phone1 and Phone2, and Phone "B" give "A /
    /// B". When every number is blank the result is an empty string, not null.
    /// </summary>
    private static string? BuildPhoneAll(Party party)
    {
        var parts = new[] { party.Mobile, party.Phone1, party.Phone2, party.Phone }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim());
        return string.Join(" / ", parts);
    }

    /// <summary>
    /// Holds a per-party snapshot of names, grouping ids and sort orders, built once per
    /// augmentation. It is shared by filtering and row mapping so neither has to query the master
    /// database again.
    /// </summary>
    private sealed class PartyReportMeta
    {
        public string PartyName { get; init; } = string.Empty;
        public int? CityId { get; init; }
        public string? CityName { get; init; }
        public int? AreaId { get; init; }
        public string? AreaName { get; init; }
        public int? RouteId { get; init; }
        public string? RouteName { get; init; }
        public int? SalesmanId { get; init; }
        public string? SalesmanName { get; init; }
        public string? PhoneAll { get; init; }
        public int DisplayOrder { get; init; }
        /// <summary>
        /// These three orders already have the fallback to DisplayOrder applied when the object is
        /// built.
        /// </summary>
        public int AreaDisplayOrder { get; init; }
        public int RouteDisplayOrder { get; init; }
        public int CityDisplayOrder { get; init; }
    }
}
