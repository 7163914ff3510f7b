/*
 * Builds the starter document series and tops up an existing year database with any that are
 * missing. CreateAll gives fresh unsaved rows, one per document type. EnsureAll adds those only
 * for types that have no series yet. It then adds the RS/RSR retail series when a type lacks a
 * retail series, adds the inactive SK* stock-only series by type and prefix, and clears
 * AccountEffect on series that settle stock-only documents. Each step saves on its own, so later
 * queries see rows that earlier steps stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Default document series definitions shared by company setup, fresh financial
/// databases, and migration upgrades.
///
/// These are only starter rows. They become editable CompanySetup data after a
/// database exists, and a document type that already has a series keeps its own rows.
/// </summary>
public static class DocumentSeriesDefaults
{
    /// <summary>
    /// Every call returns new instances that are active, reset each financial year and have an
    /// empty suffix, so callers can add them to a context directly.
    /// </summary>
    public static IReadOnlyList<DocumentSeries> CreateAll()
    {
        // Pad length 5 covers everything except STK and STKT, which pass 4 explicitly.
        const int padLength = 5;

        return new[]
        {
            // Main trading series.
            Create("SA", DocumentType.SalesInvoice, account: true, stock: true, padLength),
            Create("SR", DocumentType.CreditNote, account: true, stock: true, padLength),
            Create("SC", DocumentType.SalesChallan, account: false, stock: true, padLength),
            Create("SRC", DocumentType.SalesReturnChallan, account: false, stock: true, padLength),
            Create("SO", DocumentType.SalesOrder, account: false, stock: false, padLength),
            Create("SQ", DocumentType.SalesQuotation, account: false, stock: false, padLength),
            Create("PU", DocumentType.PurchaseInvoice, account: true, stock: true, padLength),
            Create("PR", DocumentType.DebitNote, account: true, stock: true, padLength),
            Create("PC", DocumentType.PurchaseChallan, account: false, stock: true, padLength),
            Create("PRC", DocumentType.PurchaseReturnChallan, account: false, stock: true, padLength),
            Create("PO", DocumentType.PurchaseOrder, account: false, stock: false, padLength),
            Create("ER", DocumentType.ExpiryReturn, account: true, stock: true, padLength),
            Create("SE", DocumentType.SelfExpiryWriteOff, account: false, stock: true, padLength),

            // Financial vouchers do not touch stock by default.
            Create("RC", DocumentType.Receipt, account: true, stock: false, padLength),
            Create("PY", DocumentType.Payment, account: true, stock: false, padLength),
            Create("JV", DocumentType.Journal, account: true, stock: false, padLength),
            Create("ACN", DocumentType.AccountCreditNote, account: true, stock: false, padLength),
            Create("ADN", DocumentType.AccountDebitNote, account: true, stock: false, padLength),
            Create("PEV", DocumentType.PurchaseExpense, account: true, stock: false, padLength),

            // Stock documents.
            Create("STK", DocumentType.StockEntry, account: true, stock: true, padLength: 4),
            Create("STKT", DocumentType.StockTransfer, account: true, stock: true, padLength: 4),

            // Finance-screen prefixes.
            Create("BDS", DocumentType.BankDepositSlip, account: true, stock: false, padLength),
            Create("ACR", DocumentType.AdvanceChequeReceived, account: false, stock: false, padLength),
            Create("ACG", DocumentType.AdvanceChequeGiven, account: false, stock: false, padLength),
            Create("CLM", DocumentType.SchemeClaim, account: false, stock: false, padLength),
        };
    }

    /// <summary>
    /// Adds newly introduced defaults to old financial databases without modifying
    /// prefixes the user already configured.
    /// </summary>
    public static void EnsureAll(YearDbContext context)
    {
        // One query loads the distinct types already present, and the set then answers membership
        // for every default.
        var existingTypes = context.DocumentSeries
            .Select(s => s.DocumentType)
            .Distinct()
            .ToHashSet();

        var added = false;
        foreach (var defaultSeries in CreateAll())
        {
            // The check works per type, not per prefix. If SalesInvoice already has a user series
            // "INV", then "SA" is not added.
            if (existingTypes.Contains(defaultSeries.DocumentType)) continue;
            context.DocumentSeries.Add(defaultSeries);
            // Recording the type keeps any second default of the same type in the list from also
            // being added.
            existingTypes.Add(defaultSeries.DocumentType);
            added = true;
        }

        // Saving only when something was queued avoids an empty round trip. The RS/RSR checks
        // below then see these rows.
        if (added) context.SaveChanges();

        // These three run even when nothing was added above, because each one checks its own
        // existence.
        EnsureRetailSalesSeries(context);
        EnsureRetailSalesReturnSeries(context);
        EnsureStockOnlySeries(context);
    }

    private static void EnsureRetailSalesSeries(YearDbContext context)
    {
        // Existence is judged by the IsRetailSeries flag, not the prefix. Any retail SalesInvoice
        // series blocks RS, while a non-retail "SA" does not.
        var hasRetailSeries = context.DocumentSeries
            .Any(s => s.DocumentType == DocumentType.SalesInvoice && s.IsRetailSeries);
        if (hasRetailSeries) return;

        // "RS" is the retail sales series. It keeps the normal account + stock settings.
        context.DocumentSeries.Add(Create("RS", DocumentType.SalesInvoice, account: true, stock: true, isRetailSeries: true));
        // Create's default pad length of 5 applies here.
        context.SaveChanges();
    }

    private static void EnsureRetailSalesReturnSeries(YearDbContext context)
    {
        var hasRetailSeries = context.DocumentSeries
            .Any(s => s.DocumentType == DocumentType.CreditNote && s.IsRetailSeries);
        if (hasRetailSeries) return;

        // "RSR" is parallel to RS for returns against retail invoices.
        context.DocumentSeries.Add(Create("RSR", DocumentType.CreditNote, account: true, stock: true, isRetailSeries: true));
        context.SaveChanges();
    }

    /// <summary>
    /// The four series are only queued by TryAddSeries, and a single save at the end stores them
    /// together with any backfilled flags.
    /// </summary>
    private static void EnsureStockOnlySeries(YearDbContext context)
    {
        var anyAdded = false;
        // anyAdded becomes true if at least one of the four calls queued a row, and every call
        // runs regardless of the earlier results.
        anyAdded |= TryAddSeries(context, "SKS", DocumentType.SalesInvoice, account: false, stock: true,
            settlesStockOnly: false);
        anyAdded |= TryAddSeries(context, "SKP", DocumentType.PurchaseInvoice, account: false, stock: true,
            settlesStockOnly: false);
        // SKR and SKY settle stock-only documents, so they carry neither account nor stock effect.
        anyAdded |= TryAddSeries(context, "SKR", DocumentType.Receipt, account: false, stock: false,
            settlesStockOnly: true);
        anyAdded |= TryAddSeries(context, "SKY", DocumentType.Payment, account: false, stock: false,
            settlesStockOnly: true);

        // Series that settle stock-only documents never post to accounts.
        var backfilled = false;
        // This query reads saved rows, so the SKR/SKY rows queued above are not returned. They are
        // created with AccountEffect false anyway. Changes to the tracked rows returned here are
        // written by the save below.
        foreach (var series in context.DocumentSeries.Where(s => s.SettlesStockOnlyDocuments))
        {
            // Skipping rows that are already false makes backfilled mean a real change happened.
            if (!series.AccountEffect) continue;
            series.AccountEffect = false;
            backfilled = true;
        }

        if (anyAdded || backfilled)
        {
            context.SaveChanges();
        }
    }

    /// <summary>
    /// A series counts as existing only when both type and prefix match, so "SKS" under a different
    /// type does not block it. New rows are inactive until a user enables them, and nothing is
    /// saved here.
    /// </summary>
    private static bool TryAddSeries(YearDbContext context, string prefix, DocumentType documentType,
        bool account, bool stock, bool settlesStockOnly = false)
    {
        var exists = context.DocumentSeries.Any(s =>
            s.DocumentType == documentType && s.Prefix == prefix);
        if (exists) return false;

        context.DocumentSeries.Add(Create(prefix, documentType, account, stock, settlesStockOnly: settlesStockOnly, isActive: false));
        return true;
    }

    private static DocumentSeries Create(
        string prefix,
        DocumentType documentType,
        bool account,
        bool stock,
        int padLength = 5,
        bool isRetailSeries = false,
        bool settlesStockOnly = false,
        bool isActive = true)
        => new()
        {
            Prefix = prefix,
            Suffix = string.Empty,
            DocumentType = documentType,
            PadLength = padLength,
            ResetFrequency = SeriesResetFrequency.FinancialYear,
            AccountEffect = account,
            StockEffect = stock,
            IsRetailSeries = isRetailSeries,
            SettlesStockOnlyDocuments = settlesStockOnly,
            IsActive = isActive,
        };
}
