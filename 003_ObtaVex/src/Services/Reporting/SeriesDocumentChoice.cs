/*
 * Narrows report data by document series, given a scope (all, accounting, stock-only, or one
 * series) plus an optional series id. Settings come from either report run options or a report
 * filter. A legacy flag is used when neither carries a filter version of 1 or more. The resulting
 * choice then filters three ways: in memory through Allows, as LINQ expressions through Apply, or
 * as SQL fragments appended to a builder. ApplyTo writes the choice back onto both the options and
 * their nested filter, so later readers of either see the same settings.
 */
using System.Linq.Expressions;
using System.Text;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public readonly record struct SeriesDocumentChoice(
    DocumentSeriesScope Scope,
    int? SeriesId)
{
    public static SeriesDocumentChoice All { get; } =
        new(DocumentSeriesScope.All, null);

    public static SeriesDocumentChoice AccountingOnly { get; } =
        new(DocumentSeriesScope.Accounting, null);

    /// <summary>
    /// The options' own fields win over the nested filter's fields once the options carry version
    /// 1. With both versions below 1, only the legacy stock-only flags decide between All and
    /// AccountingOnly.
    /// </summary>
    public static SeriesDocumentChoice From(ReportRunOptions? options)
    {
        if (options is null)
            return AccountingOnly;
        if (Math.Max(options.SeriesFilterVersion, options.Filter?.SeriesFilterVersion ?? 0) < 1)
            return options.IncludeStockOnlyDocuments || options.Filter?.IncludeStockOnlyDocuments == true
                ? All
                : AccountingOnly;

        var scope = options.SeriesFilterVersion >= 1
            ? options.SeriesScope
            : options.Filter?.SeriesScope ?? DocumentSeriesScope.All;
        // A series id survives only for OneSeries. The options' id is preferred, and the filter's
        // id is the fallback.
        var documentSeriesId = scope switch
        {
            DocumentSeriesScope.OneSeries => options.DocumentSeriesId ?? options.Filter?.DocumentSeriesId,
            _ => null
        };

        return new(scope, documentSeriesId);
    }

    public static SeriesDocumentChoice From(ReportFilter? filter)
    {
        if (filter is null)
            return AccountingOnly;
        if (filter.SeriesFilterVersion < 1)
            return filter.IncludeStockOnlyDocuments ? All : AccountingOnly;
        return new(
            filter.SeriesScope,
            filter.SeriesScope == DocumentSeriesScope.OneSeries ? filter.DocumentSeriesId : null);
    }

    /// <summary>
    /// A null series id passes only for Accounting and All. For example, with restricted ids [3,
    /// 7], Accounting admits ids 5 and null but rejects 3, while StockOnly admits only 3 or 7.
    /// </summary>
    public bool Allows(int? seriesId, IEnumerable<int> restrictedIds) => Scope switch
    {
        DocumentSeriesScope.OneSeries => SeriesId is int id && seriesId == id,
        DocumentSeriesScope.StockOnly => seriesId is int id && restrictedIds.Contains(id),
        DocumentSeriesScope.Accounting => seriesId is not int id || !restrictedIds.Contains(id),
        _ => true
    };

    public void ApplyTo(ReportRunOptions options)
    {
        options.SeriesScope = Scope;
        options.DocumentSeriesId = Scope == DocumentSeriesScope.OneSeries ? SeriesId : null;
        options.SeriesFilterVersion = 1;
        // A OneSeries choice counts as including stock-only documents only with a positive id. So
        // OneSeries with id 0 or null sets both stock-only flags to false, as Accounting does.
        var stockOnly = Scope is DocumentSeriesScope.All or DocumentSeriesScope.StockOnly
            || Scope == DocumentSeriesScope.OneSeries && SeriesId is > 0;
        options.IncludeStockOnlyDocuments = stockOnly && Scope != DocumentSeriesScope.Accounting;
        options.IncludeStockSettlementVouchers = options.IncludeStockOnlyDocuments;
        // A filter is created if missing, so both objects end up with matching version 1 settings.
        options.Filter ??= new ReportFilter();
        options.Filter.SeriesScope = options.SeriesScope;
        options.Filter.DocumentSeriesId = options.DocumentSeriesId;
        options.Filter.SeriesFilterVersion = 1;
        options.Filter.IncludeStockOnlyDocuments = options.IncludeStockOnlyDocuments;
        options.Filter.IncludeStockSettlementVouchers = options.IncludeStockSettlementVouchers;
    }

    public static IQueryable<T> Apply<T>(
        IQueryable<T> query,
        Expression<Func<T, int?>> seriesIdSelector,
        IEnumerable<int> restrictedIds,
        SeriesDocumentChoice choice)
    {
        if (choice.Scope == DocumentSeriesScope.All)
            return query;
        // When OneSeries has no positive id, it drops through to the final exclusion branch and
        // filters like Accounting. This differs from Allows, which rejects every row in that case.
        if (choice.Scope == DocumentSeriesScope.OneSeries && choice.SeriesId is > 0 and var id)
            return WhereEquals(query, seriesIdSelector, id);
        if (choice.Scope == DocumentSeriesScope.StockOnly)
            return restrictedIds.Any() ? WhereIn(query, seriesIdSelector, restrictedIds) : query.Where(_ => false);
        return restrictedIds.Any() ? WhereNotIn(query, seriesIdSelector, restrictedIds) : query;
    }

    public static void AppendInvoice(StringBuilder sql, string seriesIdColumn, SeriesDocumentChoice choice)
    {
        // All appends nothing. A OneSeries choice without a positive id gets the same exclusion as
        // Accounting.
        if (choice.Scope == DocumentSeriesScope.OneSeries && choice.SeriesId is > 0 and var id)
            sql.Append($" AND {seriesIdColumn} = {id}");
        else if (choice.Scope == DocumentSeriesScope.StockOnly)
            sql.Append(StockOnlyReportSql.StockOnlyInvoiceExists(seriesIdColumn));
        else if (choice.Scope is DocumentSeriesScope.Accounting or DocumentSeriesScope.OneSeries)
            StockOnlyReportSql.AppendExcludeStockOnlyInvoice(sql, seriesIdColumn, false);
    }

    public static void AppendSettlement(StringBuilder sql, string seriesIdColumn, SeriesDocumentChoice choice)
    {
        // This follows the same branching as AppendInvoice, but uses the settlement-series SQL
        // helpers.
        if (choice.Scope == DocumentSeriesScope.OneSeries && choice.SeriesId is > 0 and var id)
            sql.Append($" AND {seriesIdColumn} = {id}");
        else if (choice.Scope == DocumentSeriesScope.StockOnly)
            sql.Append(StockOnlyReportSql.SettlementSeriesExists(seriesIdColumn));
        else if (choice.Scope is DocumentSeriesScope.Accounting or DocumentSeriesScope.OneSeries)
            StockOnlyReportSql.AppendExcludeSettlementSeries(sql, seriesIdColumn, false);
    }

    public static void AppendSettlementPostings(
        StringBuilder sql,
        string voucherTypeColumn,
        string voucherIdColumn,
        SeriesDocumentChoice choice)
    {
        // Only Accounting excludes settlement postings. Every other scope leaves the SQL
        // unchanged.
        if (choice.Scope == DocumentSeriesScope.Accounting)
            StockOnlyReportSql.AppendExcludeSettlementPostings(
                sql,
                voucherTypeColumn,
                voucherIdColumn,
                false);
    }

    private static IQueryable<T> WhereEquals<T>(
        IQueryable<T> query,
        Expression<Func<T, int?>> selector,
        int id)
    {
        var parameter = selector.Parameters[0];
        // The constant is typed int? so both operands of Equal are nullable. Rows with a null
        // series id therefore never match.
        var body = Expression.Equal(selector.Body, Expression.Constant(id, typeof(int?)));
        return query.Where(Expression.Lambda<Func<T, bool>>(body, parameter));
    }

    private static IQueryable<T> WhereIn<T>(
        IQueryable<T> query,
        Expression<Func<T, int?>> selector,
        IEnumerable<int> ids)
    {
        // The ids are materialised once, so the expression captures a fixed list rather than
        // re-enumerating the caller's sequence.
        var list = ids.ToList();
        var parameter = selector.Parameters[0];
        var hasValue = Expression.Property(selector.Body, "HasValue");
        var value = Expression.Property(selector.Body, "Value");
        var contains = Expression.Call(
            typeof(Enumerable),
            nameof(Enumerable.Contains),
            [typeof(int)],
            Expression.Constant(list),
            value);
        // The AndAlso with HasValue keeps Value from being read on null ids. Null-series rows are
        // left out of the match.
        var body = Expression.AndAlso(hasValue, contains);
        return query.Where(Expression.Lambda<Func<T, bool>>(body, parameter));
    }

    private static IQueryable<T> WhereNotIn<T>(
        IQueryable<T> query,
        Expression<Func<T, int?>> selector,
        IEnumerable<int> ids)
    {
        var list = ids.ToList();
        var parameter = selector.Parameters[0];
        var hasValue = Expression.Property(selector.Body, "HasValue");
        var value = Expression.Property(selector.Body, "Value");
        var contains = Expression.Call(
            typeof(Enumerable),
            nameof(Enumerable.Contains),
            [typeof(int)],
            Expression.Constant(list),
            value);
        // Negating the whole conjunction keeps rows with a null series id, as well as those whose
        // id is not in the list.
        var body = Expression.Not(Expression.AndAlso(hasValue, contains));
        return query.Where(Expression.Lambda<Func<T, bool>>(body, parameter));
    }
}
