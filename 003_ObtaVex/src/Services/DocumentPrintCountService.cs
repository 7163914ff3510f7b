/*
 * Finds the table for a screen key, adds one to that row's PrintCount on the active-year database
 * with raw SQL, and then writes a "Print" user activity entry. Blank keys, unknown keys,
 * non-positive ids and a missing database manager all end the call without any action. Any
 * exception is swallowed, so the caller's print goes on either way.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Adds one to the print count of a document row in the active year database
/// and writes a matching user activity log entry.
/// </summary>
public static class DocumentPrintCountService
{
    /// <summary>
    /// The lookup ignores case, and retail and normal variants share one table. For example,
    /// "retailsalesinvoice" resolves to SalesInvoices. A key that is not listed here is never
    /// counted.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ScreenToTable =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SalesInvoice"] = "SalesInvoices",
            ["RetailSalesInvoice"] = "SalesInvoices",
            ["SalesReturn"] = "CreditNotes",
            ["RetailSalesReturn"] = "CreditNotes",
            ["PurchaseInvoice"] = "PurchaseInvoices",
            ["PurchaseReturn"] = "DebitNotes",
            ["SalesChallan"] = "SalesChallans",
            ["PurchaseChallan"] = "PurchaseChallans",
            ["SalesReturnChallan"] = "SalesReturnChallans",
            ["PurchaseReturnChallan"] = "PurchaseReturnChallans",
            ["SalesOrder"] = "SalesOrders",
            ["PurchaseOrder"] = "PurchaseOrders",
            ["SalesQuotation"] = "SalesQuotations",
            ["SelfExpiryEntry"] = "SelfExpiryEntries",
            ["StockAdjustment"] = "StockAdjustmentEntries",
            ["Receipt"] = "ReceiptVouchers",
            ["Payment"] = "PaymentVouchers",
            ["Journal"] = "JournalVouchers",
            ["ChequeInstrument"] = "ChequeInstruments",
        };

    /// <summary>
    /// documentNo only shapes the log entry and plays no part in finding the row.
    /// </summary>
    public static void TryIncrement(string screenKey, int documentId, string? documentNo = null)
    {
        if (documentId <= 0 || string.IsNullOrWhiteSpace(screenKey)) return;
        if (!ScreenToTable.TryGetValue(screenKey, out var tableName)) return;

        try
        {
            // The database manager is resolved from the global provider on each call rather than
            // injected, so a null provider or service stops the work here.
            var databaseManager = AppServiceProvider.Current?.GetService(typeof(IDatabaseManager)) as IDatabaseManager;
            if (databaseManager == null) return;
            using var context = databaseManager.GetActiveYearContext();
            // COALESCE treats a null PrintCount as 0, so the first print of such a row stores 1.
            // If no row has this Id, nothing changes, but the log is still written.
            context.Database.ExecuteSqlRaw(
                $"UPDATE transactions.\"{tableName}\" SET \"PrintCount\" = COALESCE(\"PrintCount\", 0) + 1 WHERE \"Id\" = {documentId};");
            // The log is written after the update, so a failed update also skips the log.
            UserActivityLogWriter.Write(
                "Print",
                entityType: tableName,
                entityId: documentId,
                documentNo: documentNo,
                description: string.IsNullOrWhiteSpace(documentNo)
                    ? $"Print {screenKey}"
                    : $"Print {screenKey} {documentNo}");
        }
        catch
        {
            // Printing must never block because an audit column could not be updated.
        }
    }
}
