/*
 * Turns report dialog state into ReportQueryParameters, and builds single-property filter
 * expressions over ReportDisplayRow. Build works on a copy of the dialog's filter and applies the
 * party selection to that copy. It can then clamp the date range to a financial-year scope. Each
 * ID list is copied into a new list, so the parameters never share a list with the options.
 * BuildRowPredicate checks the property name against a fixed set before it builds an expression
 * tree, and returns null for any name outside that set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>Builds query parameters and row predicates from report dialog state.</summary>
public static class ReportFilterBuilder
{
    /// <summary>
    /// Only names in this set reach Expression.Property in BuildRowPredicate. Any other name makes
    /// it return null rather than throw. Membership is tested with an ordinal case-insensitive
    /// comparer.
    /// </summary>
    private static readonly HashSet<string> AllowedRowProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        nameof(ReportDisplayRow.PartyId),
        nameof(ReportDisplayRow.PartyName),
        nameof(ReportDisplayRow.City),
        nameof(ReportDisplayRow.AreaName),
        nameof(ReportDisplayRow.SalesmanName),
        nameof(ReportDisplayRow.CompanyName),
        nameof(ReportDisplayRow.ProductName),
        nameof(ReportDisplayRow.DocumentDate),
        nameof(ReportDisplayRow.NetTotal),
        nameof(ReportDisplayRow.EntryType)
    };

    public static ReportQueryParameters Build(ReportRunOptions options, FinancialYearReportScope? fyScope = null)
    {
        // The copy lets ApplyPartyScope overwrite PartyId or PartyIds without changing the
        // caller's options.Filter.
        var filter = CloneFilter(options.Filter);
        // This must run before the parameters are built, because they read PartyId and PartyIds
        // from the scoped copy.
        ApplyPartyScope(filter, options);

        // Taking .Date drops the time of day, so a FromDate at 14:30 becomes midnight of the same
        // day.
        var from = filter.FromDate.Date;
        var to = filter.ToDate.Date;
        int? fyId = null;
        DateTime? fyStart = null, fyEnd = null;
        // With no scope, the dates are used as given and the three financial-year fields stay
        // null.
        if (fyScope != null)
        {
            (from, to) = fyScope.ClampDateRange(from, to);
            fyId = fyScope.FinancialYearId;
            fyStart = fyScope.FyStartDate;
            fyEnd = fyScope.FyEndDate;
        }

        // ProductIds prefers a non-empty options.ProductIds. Otherwise it falls back to
        // filter.ProductId when that is positive, so ProductId 7 gives [7], and 0 or null gives an
        // empty list. BillType maps Cash to 0 and Credit to 1, and leaves any other value null.
        // Series values come from options when options.SeriesFilterVersion is 1 or more, and from
        // the filter otherwise. The stored version is the larger of the two, so options 0 with
        // filter 2 uses the filter's series and reports version 2.
        var parameters = new ReportQueryParameters
        {
            FromDate = from,
            ToDate = to,
            PartyId = filter.PartyId,
            PartyIds = filter.PartyIds?.ToList() ?? new List<int>(),
            CompanyIds = options.CompanyIds?.ToList() ?? new List<int>(),
            AreaIds = options.AreaIds?.ToList() ?? new List<int>(),
            CityIds = options.CityIds?.ToList() ?? new List<int>(),
            RootIds = options.RootIds?.ToList() ?? new List<int>(),
            SalesmanIds = options.SalesmanIds?.ToList() ?? new List<int>(),
            ProductIds = options.ProductIds?.Count > 0
                ? options.ProductIds.ToList()
                : filter.ProductId is > 0 ? [filter.ProductId.Value] : new List<int>(),
            MainCompanyIds = options.Monthwise?.MainCompanyIds?.ToList() ?? new List<int>(),
            IncludeSales = options.IncludeSales,
            IncludeSalesReturn = options.IncludeSalesReturn,
            IncludePurchase = options.IncludePurchase,
            IncludePurchaseReturn = options.IncludePurchaseReturn,
            BillType = options.BillTypeFilter switch
            {
                ReportBillTypeFilter.Cash => 0,
                ReportBillTypeFilter.Credit => 1,
                _ => null
            },
            IncludeStockOnlyDocuments = StockOnlyReportFilter.IncludeStockOnlyDocuments(options),
            IncludeStockSettlementVouchers = StockOnlyReportFilter.IncludeStockSettlementVouchers(options),
            SeriesScope = options.SeriesFilterVersion >= 1 ? options.SeriesScope : filter.SeriesScope,
            DocumentSeriesId = options.SeriesFilterVersion >= 1 ? options.DocumentSeriesId : filter.DocumentSeriesId,
            SeriesFilterVersion = Math.Max(options.SeriesFilterVersion, filter.SeriesFilterVersion),
            FinancialYearId = fyId,
            FyStartDate = fyStart,
            FyEndDate = fyEnd
        };
        return parameters;
    }

    /// <summary>
    /// Returns a lambda of the form row =&gt; row.Property op value for a single allowed property.
    /// An unknown name returns null, while an unsupported operator throws.
    /// </summary>
    public static Expression<Func<ReportDisplayRow, bool>>? BuildRowPredicate(
        string propertyName,
        ReportFilterOperator op,
        object? value)
    {
        if (!AllowedRowProperties.Contains(propertyName))
            return null;

        var parameter = Expression.Parameter(typeof(ReportDisplayRow), "row");
        var property = Expression.Property(parameter, propertyName);
        // Typing the constant as the property type makes Expression.Constant throw
        // ArgumentException when the value does not fit that type, for example an int for a string
        // property.
        var constant = Expression.Constant(value, property.Type);

        // Equals is accepted for every allowed property. GreaterOrEqual and LessOrEqual are
        // accepted only for DateTime or DateTime? properties. Any other operator, or a range
        // operator on a non-date property, throws NotSupportedException.
        Expression body = op switch
        {
            ReportFilterOperator.Equals => Expression.Equal(property, constant),
            ReportFilterOperator.GreaterOrEqual when property.Type == typeof(DateTime) || property.Type == typeof(DateTime?)
                => Expression.GreaterThanOrEqual(property, constant),
            ReportFilterOperator.LessOrEqual when property.Type == typeof(DateTime) || property.Type == typeof(DateTime?)
                => Expression.LessThanOrEqual(property, constant),
            _ => throw new NotSupportedException($"Operator {op} is not supported for {propertyName}.")
        };

        return Expression.Lambda<Func<ReportDisplayRow, bool>>(body, parameter);
    }

    /// <summary>
    /// PartyIds receives a fresh list, and a null source list becomes empty. The remaining members
    /// are copied by assignment.
    /// </summary>
    private static ReportFilter CloneFilter(ReportFilter source) => new()
    {
        FromDate = source.FromDate,
        ToDate = source.ToDate,
        PartyId = source.PartyId,
        PartyIds = source.PartyIds?.ToList() ?? new List<int>(),
        ProductId = source.ProductId,
        IncludePendingChallan = source.IncludePendingChallan,
        IncludeStockOnlyDocuments = source.IncludeStockOnlyDocuments,
        IncludeStockSettlementVouchers = source.IncludeStockSettlementVouchers,
        SeriesScope = source.SeriesScope,
        DocumentSeriesId = source.DocumentSeriesId,
        SeriesFilterVersion = source.SeriesFilterVersion,
        StatementCycleDay = source.StatementCycleDay
    };

    /// <summary>
    /// Single keeps only the first ID, so [12, 30] sets PartyId to 12 and drops 30. Multiple copies
    /// the whole list. An empty PartyIds, or any other scope, leaves the filter's own party values
    /// untouched.
    /// </summary>
    private static void ApplyPartyScope(ReportFilter filter, ReportRunOptions options)
    {
        if (options.PartyScope == ReportPartyScope.Single && options.PartyIds.Count > 0)
            filter.PartyId = options.PartyIds[0];
        else if (options.PartyScope == ReportPartyScope.Multiple && options.PartyIds.Count > 0)
            filter.PartyIds = new List<int>(options.PartyIds);
    }
}
