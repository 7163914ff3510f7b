/*
 * Sorts document series into stock-only sales invoices, stock-only purchase invoices, and receipt
 * or payment series that settle them, then uses that split to keep the matching vouchers out of
 * bill lists and accounting reports. StockOnlySeriesHelper.Load reads every series of a year
 * without tracking and FromSeries groups their ids into a StockOnlySeriesLookup. The filters test
 * invoice series ids against those sets, while LoadNonAccountingVouchers turns the series ids into
 * the ids of the actual vouchers, held in a NonAccountingVoucherSet. Ledger postings are then
 * matched on voucher type text and voucher id. Several helpers query the database on each call, so
 * a caller that runs many checks can load a lookup once and pass its sets in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Stock on memo: series IsStockOnlyInvoice = no account/GST.
/// </summary>
public sealed class StockOnlySeriesLookup
{
    public HashSet<int> StockOnlySalesSeriesIds { get; init; } = new();
    public HashSet<int> StockOnlyPurchaseSeriesIds { get; init; } = new();
    public HashSet<int> SettlementSeriesIds { get; init; } = new();

    /// <summary>
    /// Builds a new set on every read, so changes made to the returned set never reach the lookup.
    /// </summary>
    public HashSet<int> AllStockOnlyInvoiceSeriesIds
    {
        get
        {
            var all = new HashSet<int>(StockOnlySalesSeriesIds);
            all.UnionWith(StockOnlyPurchaseSeriesIds);
            return all;
        }
    }

    /// <summary>
    /// Holds the union of all three groups. Only FromSeries fills it, because it has no init
    /// accessor.
    /// </summary>
    public HashSet<int> NonAccountingSeriesIds { get; } = new();
}

public static partial class StockOnlySeriesHelper
{
    /// <summary>True when invoice uses a stock-only number series (GST excluded, settled via Receipt/Payment).</summary>
    public static bool IsStockOnlyInvoice(DocumentSeries? series)
    {
        return series != null && series.IsStockOnlyInvoice;
    }

    /// <summary>
    /// True only for a sales or purchase invoice type that has a stock effect but no account
    /// effect.
    /// </summary>
    public static bool IsStockOnlyInvoice(DocumentType documentType, bool accountEffect, bool stockEffect)
    {
        return (documentType == DocumentType.SalesInvoice || documentType == DocumentType.PurchaseInvoice)
               && !accountEffect && stockEffect;
    }

    public static bool SettlesStockOnlyDocuments(DocumentSeries? series)
    {
        // The settlement flag counts only on Receipt or Payment series. A null series or another
        // type gives false.
        return series?.SettlesStockOnlyDocuments == true
               && (series.DocumentType == DocumentType.Receipt || series.DocumentType == DocumentType.Payment);
    }

    public static StockOnlySeriesLookup Load(YearDbContext year)
    {
        var seriesList = year.DocumentSeries.AsNoTracking().ToList();
        return FromSeries(seriesList);
    }

    public static StockOnlySeriesLookup FromSeries(IEnumerable<DocumentSeries> series)
    {
        var lookup = new StockOnlySeriesLookup();

        foreach (var s in series)
        {
            // The stock-only flag is ignored on any type other than sales or purchase invoice.
            // Settlement is checked separately, but the type conditions keep one series from
            // landing in both groups.
            if (s.DocumentType == DocumentType.SalesInvoice && s.IsStockOnlyInvoice)
            {
                lookup.StockOnlySalesSeriesIds.Add(s.Id);
                lookup.NonAccountingSeriesIds.Add(s.Id);
            }
            else if (s.DocumentType == DocumentType.PurchaseInvoice && s.IsStockOnlyInvoice)
            {
                lookup.StockOnlyPurchaseSeriesIds.Add(s.Id);
                lookup.NonAccountingSeriesIds.Add(s.Id);
            }

            if (SettlesStockOnlyDocuments(s))
            {
                lookup.SettlementSeriesIds.Add(s.Id);
                lookup.NonAccountingSeriesIds.Add(s.Id);
            }
        }

        return lookup;
    }

    public static StockOnlyBillScope ResolveBillScope(DocumentSeries? series)
    {
        // Settlement series work only on stock-only bills. Every other series, including null,
        // excludes them.
        if (SettlesStockOnlyDocuments(series))
            return StockOnlyBillScope.Only;

        return StockOnlyBillScope.Exclude;
    }

    public static StockOnlyBillScope ResolveBillScope(YearDbContext year, int? seriesId)
    {
        // A missing id, or one of zero or less, returns Exclude without a query. An unknown id
        // reaches the overload as null and also gives Exclude.
        if (!seriesId.HasValue || seriesId.Value <= 0)
            return StockOnlyBillScope.Exclude;

        var id = seriesId.Value;
        var series = year.DocumentSeries.AsNoTracking().FirstOrDefault(s => s.Id == id);
        return ResolveBillScope(series);
    }

    public static bool IsStockOnlySeriesId(int? seriesId, HashSet<int> stockOnlyIds)
    {
        return seriesId.HasValue && stockOnlyIds.Contains(seriesId.Value);
    }

    /// <summary>True when normal bill lists should show this voucher; stock-only vouchers are hidden unless requested.</summary>
    public static bool ShouldIncludeInvoiceSeries(int? seriesId, HashSet<int> stockOnlyIds, bool includeStockOnly)
    {
        // An invoice with no series, or with a series not in the set, is always shown. An empty
        // set shows everything.
        return includeStockOnly || stockOnlyIds.Count == 0 || !(seriesId.HasValue && stockOnlyIds.Contains(seriesId.Value));
    }

    public static IQueryable<SalesInvoice> FilterSalesInvoices(IQueryable<SalesInvoice> query, HashSet<int> stockOnlyIds, bool includeStockOnly = false)
    {
        // Returns the query unchanged when nothing needs filtering. Otherwise the condition
        // becomes part of the query, so it is applied when the query runs.
        if (includeStockOnly || stockOnlyIds.Count == 0)
            return query;

        return query.Where(si => !si.DocumentSeriesId.HasValue || !stockOnlyIds.Contains(si.DocumentSeriesId.Value));
    }

    public static IQueryable<PurchaseInvoice> FilterPurchaseInvoices(IQueryable<PurchaseInvoice> query, HashSet<int> stockOnlyIds, bool includeStockOnly = false)
    {
        if (includeStockOnly || stockOnlyIds.Count == 0)
            return query;

        return query.Where(pi => !pi.DocumentSeriesId.HasValue || !stockOnlyIds.Contains(pi.DocumentSeriesId.Value));
    }

    /// <summary>Outstanding, trial balance, aging — exclude stock-memo vouchers.</summary>
    public static List<LedgerPosting> ExcludeFromAccounts(IEnumerable<LedgerPosting> postings, YearDbContext year)
    {
        // Building the set runs one query for the series and up to four for the documents. When it
        // is empty, a List passed in comes back as the same instance.
        var excluded = LoadNonAccountingVouchers(year);
        if (excluded.IsEmpty)
            return postings as List<LedgerPosting> ?? postings.ToList();

        return postings.Where(p => !excluded.Contains(p.VoucherType, p.VoucherId)).ToList();
    }

    /// <summary>
    /// Receipts and payments are both matched against the one settlement series set.
    /// </summary>
    public static NonAccountingVoucherSet LoadNonAccountingVouchers(YearDbContext year)
    {
        var lookup = Load(year);
        return new NonAccountingVoucherSet
        {
            SalesInvoiceIds = IdsOnSeries(year.SalesInvoices.AsNoTracking(), lookup.StockOnlySalesSeriesIds),
            PurchaseInvoiceIds = IdsOnSeries(year.PurchaseInvoices.AsNoTracking(), lookup.StockOnlyPurchaseSeriesIds),
            ReceiptIds = IdsOnSeries(year.ReceiptVouchers.AsNoTracking(), lookup.SettlementSeriesIds),
            PaymentIds = IdsOnSeries(year.PaymentVouchers.AsNoTracking(), lookup.SettlementSeriesIds),
        };
    }

    /// <summary>Ids of the documents whose DocumentSeriesId is one of the given series.</summary>
    private static HashSet<int> IdsOnSeries<T>(IQueryable<T> query, HashSet<int> seriesIds) where T : class
    {
        // An empty set returns at once, so no query is sent.
        if (seriesIds.Count == 0)
            return new HashSet<int>();

        // Properties are reached by name through EF.Property, so T must map an int?
        // DocumentSeriesId and an int Id. Ids are cast to int? so Contains compares with the
        // nullable column.
        var ids = seriesIds.Select(id => (int?)id).ToList();
        return query
            .Where(document => ids.Contains(EF.Property<int?>(document, "DocumentSeriesId")))
            .Select(document => EF.Property<int>(document, "Id"))
            .ToHashSet();
    }

    /// <summary>Settlement postings on stock-memo (Receipt/Payment) series — excluded from Receipts &amp; Payments register by default.</summary>
    public static IReadOnlyList<LedgerPosting> FilterSettlementPostings(
        IEnumerable<LedgerPosting> postings,
        YearDbContext year,
        bool includeStockSettlement)
    {
        // Unlike ExcludeFromAccounts, only settlement receipts and payments are removed here, and
        // stock-only invoices stay in.
        if (includeStockSettlement)
            return postings as IReadOnlyList<LedgerPosting> ?? postings.ToList();

        var lookup = Load(year);
        if (lookup.SettlementSeriesIds.Count == 0)
            return postings as IReadOnlyList<LedgerPosting> ?? postings.ToList();

        var receiptIds = year.ReceiptVouchers
            .AsNoTracking()
            .Where(v => v.DocumentSeriesId.HasValue && lookup.SettlementSeriesIds.Contains(v.DocumentSeriesId.Value))
            .Select(v => v.Id)
            .ToHashSet();
        var paymentIds = year.PaymentVouchers
            .AsNoTracking()
            .Where(v => v.DocumentSeriesId.HasValue && lookup.SettlementSeriesIds.Contains(v.DocumentSeriesId.Value))
            .Select(v => v.Id)
            .ToHashSet();

        return postings.Where(p =>
        {
            // Voucher types are compared ignoring case, so "receipt" and "RECEIPT" both match.
            if (string.Equals(p.VoucherType, "Receipt", StringComparison.OrdinalIgnoreCase)
                && receiptIds.Contains(p.VoucherId))
                return false;
            if (string.Equals(p.VoucherType, "Payment", StringComparison.OrdinalIgnoreCase)
                && paymentIds.Contains(p.VoucherId))
                return false;
            return true;
        }).ToList();
    }

    public static string? GetSeriesEffectHint(DocumentSeries? series)
    {
        // The invoice check comes first. A series that matches neither check gets no hint.
        if (IsStockOnlyInvoice(series))
            return "Stock only — no GST / accounts";
        if (SettlesStockOnlyDocuments(series))
            return "Settles stock-only bills — no accounts";
        return null;
    }
}

/// <summary>
/// Ids of vouchers that accounting reports leave out, one set per voucher kind, filled by
/// LoadNonAccountingVouchers.
/// </summary>
public sealed class NonAccountingVoucherSet
{
    public HashSet<int> SalesInvoiceIds { get; init; } = new();
    public HashSet<int> PurchaseInvoiceIds { get; init; } = new();
    public HashSet<int> ReceiptIds { get; init; } = new();
    public HashSet<int> PaymentIds { get; init; } = new();

    public bool IsEmpty =>
        SalesInvoiceIds.Count == 0 && PurchaseInvoiceIds.Count == 0 &&
        ReceiptIds.Count == 0 && PaymentIds.Count == 0;

    public bool Contains(string voucherType, int voucherId)
    {
        // Both "Sales" and "Sale" point to sales invoices, ignoring case. For example, ("sale",
        // 42) checks SalesInvoiceIds for 42.
        if (string.Equals(voucherType, "Sales", StringComparison.OrdinalIgnoreCase)
            || string.Equals(voucherType, "Sale", StringComparison.OrdinalIgnoreCase))
            return SalesInvoiceIds.Contains(voucherId);
        if (string.Equals(voucherType, "Purchase", StringComparison.OrdinalIgnoreCase))
            return PurchaseInvoiceIds.Contains(voucherId);
        if (string.Equals(voucherType, "Receipt", StringComparison.OrdinalIgnoreCase))
            return ReceiptIds.Contains(voucherId);
        if (string.Equals(voucherType, "Payment", StringComparison.OrdinalIgnoreCase))
            return PaymentIds.Contains(voucherId);
        // Any other voucher type is never treated as non-accounting, so its postings stay in.
        return false;
    }
}
