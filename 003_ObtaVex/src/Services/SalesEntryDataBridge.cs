/*
 * Reads sales-entry data for the active financial year. Each method opens its own context, queries
 * it and disposes it before returning, so no state is kept between calls except the injected
 * database manager. Stock batch lookup is the longest path: it filters and orders batches in the
 * query, then drops expired batches in memory, then stamps product unit details on each batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public class SalesEntryDataBridge : ISalesEntryDataBridge
{
    private readonly IDatabaseManager _databaseManager;

    public SalesEntryDataBridge(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    public void EnsureActiveYearSalesOperationalData()
    {
    }

    /// <summary>
    /// Only active sales-invoice series whose retail flag equals retailMode are returned, so the
    /// default false excludes retail series. The list is sorted by prefix.
    /// </summary>
    public List<DocumentSeries> GetSalesInvoiceSeries(bool retailMode = false)
    {
        using var db = _databaseManager.GetActiveYearContext();
        return db.DocumentSeries.AsNoTracking()
            .Where(s => s.IsActive && s.DocumentType == DocumentType.SalesInvoice && s.IsRetailSeries == retailMode)
            .OrderBy(s => s.Prefix)
            .ToList();
    }

    /// <summary>
    /// Same rules as the invoice series lookup, but for credit-note series.
    /// </summary>
    public List<DocumentSeries> GetCreditNoteSeries(bool retailMode = false)
    {
        using var db = _databaseManager.GetActiveYearContext();
        return db.DocumentSeries.AsNoTracking()
            .Where(s => s.IsActive && s.DocumentType == DocumentType.CreditNote && s.IsRetailSeries == retailMode)
            .OrderBy(s => s.Prefix)
            .ToList();
    }

    /// <summary>
    /// Only "Primary" stock batches are considered. When productSnapshot is given, its unit fields
    /// are used instead of a second query against the master database.
    /// </summary>
    public List<StockBatch> GetStockBatchesForProduct(
        int productId,
        bool allowNegative,
        Models.Product? productSnapshot = null,
        bool forSalesBilling = false,
        bool includeLocked = false)
    {
        using var db = _databaseManager.GetActiveYearContext();
        var query = db.StockBatches.AsNoTracking()
            .Where(sb => sb.ProductId == productId
                         && sb.StockType == "Primary");

        // Without negative stock, a batch must not be on hold and must have free quantity
        // ClosingQty − HoldQty above zero. For example, closing 5 with hold 5 gives 0, so that
        // batch is excluded.
        if (!allowNegative)
        {
            query = query.Where(sb =>
                !sb.IsOnHold
                && (sb.ClosingQty - sb.HoldQty) > 0m);
        }

        // Inactive batches are hidden only when the caller does not ask for locked items and the
        // global picker behavior is HideLocked.
        if (!includeLocked && MasterLockService.PickerBehavior == LockedPickerBehavior.HideLocked)
            query = query.Where(sb => sb.IsActive);

        // The batch with the latest expiry date comes first.
        var list = query
            .OrderByDescending(sb => sb.ExpiryDate)
            .ToList();

        // An empty result returns here, before the expiry filter and the master-database lookup.
        if (list.Count == 0) return list;

        // Sales billing excludes expired batches; other entry points
        // pass forSalesBilling: false so expired stock can still be looked up.
        if (forSalesBilling)
            list = ExpiryDateService.ExcludeExpiredForSalesBilling(list);

        if (list.Count == 0) return list;

        decimal? retailSecondaryConversion = productSnapshot?.SecondaryConversion;
        string? retailPrimaryUnit = productSnapshot?.PrimaryUnit;
        string? retailSecondaryUnit = productSnapshot?.SecondaryUnit;
        // The product row is read from the master context because it is a separate database from
        // the active-year context.
        if (productSnapshot is null)
        {
            using var masterDb = _databaseManager.GetMasterContext();
            var productRow = masterDb.Products.AsNoTracking()
                .Where(p => p.Id == productId)
                .Select(p => new { p.SecondaryConversion, p.PrimaryUnit, p.SecondaryUnit })
                .FirstOrDefault();
            retailSecondaryConversion = productRow?.SecondaryConversion;
            retailPrimaryUnit = productRow?.PrimaryUnit;
            retailSecondaryUnit = productRow?.SecondaryUnit;
        }

        // Unit names are stamped only when a secondary conversion exists. A product with unit
        // names but no conversion leaves the batches unchanged. The batches were loaded without
        // tracking, so these values are not saved back.
        if (retailSecondaryConversion.HasValue)
        {
            foreach (var batch in list)
            {
                batch.RetailSecondaryConversion = retailSecondaryConversion.Value;
                batch.RetailPrimaryUnitName = retailPrimaryUnit;
                batch.RetailSecondaryUnitName = retailSecondaryUnit;
            }
        }

        return list;
    }

    /// <summary>
    /// Newest invoices come first, and invoices with the same date are ordered by higher Id first.
    /// </summary>
    public List<SalesInvoice> GetSalesInvoicesForList(int? legacyFinancialYearId)
    {
        using var db = _databaseManager.GetActiveYearContext();
        return db.SalesInvoices.AsNoTracking()
            .OrderByDescending(si => si.InvoiceDate)
            .ThenByDescending(si => si.Id)
            .ToList();
    }

    /// <summary>
    /// Loads the invoice with its items, levy lines, credit adjustments and payment lines in one
    /// query. It returns null when no invoice has that Id.
    /// </summary>
    public SalesInvoice? LoadSalesInvoiceWithItems(int invoiceId)
    {
        using var db = _databaseManager.GetActiveYearContext();
        return db.SalesInvoices
            .Include(si => si.Items)
            .Include(si => si.LevyLines)
            .Include(si => si.CreditAdjustments)
            .Include(si => si.PaymentLines)
            .FirstOrDefault(si => si.Id == invoiceId);
    }
}
