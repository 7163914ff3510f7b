/*
 * Decides whether invoices, parties, products and receipt vouchers may be deleted, and stamps
 * creation and modification times on entities. The static stamp helpers use reflection on the
 * compile-time type T to set CreatedDate or ModifiedDate to local time. Each deletion check asks
 * the injected database manager for a new active-year context, disposes it when the method
 * returns, and runs its queries in a fixed order. Each check returns a (canDelete, reason) pair;
 * the first blocking condition found supplies the reason, and reason is null when deletion is
 * allowed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public class AuditTrailService
{
    /// <summary>
    /// Source of year contexts; no context is held between calls, so each check sees current data.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    public AuditTrailService(IDatabaseManager databaseManager)
    {
        // Throws on null, so every later call can use the manager without a null check.
        _databaseManager = databaseManager
            ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>
    /// Looks up the property on typeof(T), not on the runtime type, so a T that is a base type
    /// misses a CreatedDate declared only on a derived class. Only a property of exactly DateTime
    /// is set; a nullable DateTime CreatedDate is left unchanged.
    /// </summary>
    public static void StampCreated<T>(T entity) where T : class
    {
        var prop = typeof(T).GetProperty("CreatedDate");
        if (prop != null && prop.PropertyType == typeof(DateTime))
        {
            prop.SetValue(entity, DateTime.Now);
        }
    }

    public static void StampModified<T>(T entity) where T : class
    {
        // Unlike StampCreated there is no type check here, so a nullable DateTime ModifiedDate is
        // set too.
        var prop = typeof(T).GetProperty("ModifiedDate");
        if (prop != null)
        {
            prop.SetValue(entity, DateTime.Now);
        }
    }

    public async Task<(bool canDelete, string reason)> CanDeleteSalesInvoice(int invoiceId)
    {
        // The using declaration disposes the context on every return path, including the early
        // ones.
        using var yearCtx = _databaseManager.GetActiveYearContext();

        var invoice = await yearCtx.SalesInvoices
            .FirstOrDefaultAsync(si => si.Id == invoiceId);

        if (invoice == null)
            return (false, "Invoice not found.");

        // Allocations are matched by invoice number, not by id, so the invoice must be loaded
        // first. For example, an allocation with BillNumber equal to this invoice's InvoiceNo
        // blocks the delete.
        var hasAllocation = await yearCtx.BillAllocations
            .AnyAsync(ba => ba.BillNumber == invoice.InvoiceNo);

        if (hasAllocation)
            return (false, $"Invoice {invoice.InvoiceNo} has receipt allocations and cannot be deleted.");

        // A null reason marks success; callers read the reason only when canDelete is false.
        return (true, null);
    }

    public async Task<(bool canDelete, string reason)> CanDeletePurchaseInvoice(int invoiceId)
    {
        using var yearCtx = _databaseManager.GetActiveYearContext();

        var invoice = await yearCtx.PurchaseInvoices
            .FirstOrDefaultAsync(pi => pi.Id == invoiceId);

        if (invoice == null)
            return (false, "Invoice not found.");

        // Uses the same BillAllocations table and number-only match as the sales check.
        var hasAllocation = await yearCtx.BillAllocations
            .AnyAsync(ba => ba.BillNumber == invoice.InvoiceNo);

        if (hasAllocation)
            return (false, $"Invoice {invoice.InvoiceNo} has payment allocations and cannot be deleted.");

        return (true, null);
    }

    public async Task<(bool canDelete, string reason)> CanDeleteParty(int partyId)
    {
        using var yearCtx = _databaseManager.GetActiveYearContext();

        // Checks run in this order and the method stops at the first hit, so a party with both
        // sales invoices and ledger postings reports the sales reason. The party row itself is
        // never loaded, so an unknown id passes every check and returns true.
        var hasSales = await yearCtx.SalesInvoices.AnyAsync(s => s.PartyId == partyId);
        if (hasSales)
            return (false, "Party has sales invoices and cannot be deleted.");

        var hasPurchases = await yearCtx.PurchaseInvoices.AnyAsync(p => p.PartyId == partyId);
        if (hasPurchases)
            return (false, "Party has purchase invoices and cannot be deleted.");

        var hasReceipts = await yearCtx.ReceiptVouchers.AnyAsync(r => r.PartyId == partyId);
        if (hasReceipts)
            return (false, "Party has receipt vouchers and cannot be deleted.");

        var hasPayments = await yearCtx.PaymentVouchers.AnyAsync(p => p.PartyId == partyId);
        if (hasPayments)
            return (false, "Party has payment vouchers and cannot be deleted.");

        var hasSalesChallans = await yearCtx.SalesChallans.AnyAsync(s => s.PartyId == partyId);
        if (hasSalesChallans)
            return (false, "Party has sales challans and cannot be deleted.");

        var hasPurchaseChallans = await yearCtx.PurchaseChallans.AnyAsync(p => p.PartyId == partyId);
        if (hasPurchaseChallans)
            return (false, "Party has purchase challans and cannot be deleted.");

        var hasSalesOrders = await yearCtx.SalesOrders.AnyAsync(s => s.PartyId == partyId);
        if (hasSalesOrders)
            return (false, "Party has sales orders and cannot be deleted.");

        var hasSalesQuotations = await yearCtx.SalesQuotations.AnyAsync(s => s.PartyId == partyId);
        if (hasSalesQuotations)
            return (false, "Party has sales quotations and cannot be deleted.");

        var hasCreditNotes = await yearCtx.CreditNotes.AnyAsync(c => c.PartyId == partyId);
        if (hasCreditNotes)
            return (false, "Party has sales returns / credit notes and cannot be deleted.");

        var hasDebitNotes = await yearCtx.DebitNotes.AnyAsync(d => d.PartyId == partyId);
        if (hasDebitNotes)
            return (false, "Party has purchase returns / debit notes and cannot be deleted.");

        var hasPostings = await yearCtx.LedgerPostings.AnyAsync(l => l.PartyId == partyId);
        if (hasPostings)
            return (false, "Party has ledger postings and cannot be deleted.");

        var hasOpeningBalance = await yearCtx.LedgerOpeningBalances
            .AnyAsync(l => l.PartyId == partyId && l.OpeningAmount != 0);
        if (hasOpeningBalance)
            return (false, "Party has a non-zero opening balance and cannot be deleted.");

        return (true, null);
    }

    public async Task<(bool canDelete, string reason)> CanDeleteProduct(int productId)
    {
        using var yearCtx = _databaseManager.GetActiveYearContext();

        var hasStock = await yearCtx.StockBatches
            .AnyAsync(b => b.ProductId == productId && b.ClosingQty != 0);
        if (hasStock)
            return (false, "Product has active stock batches and cannot be deleted.");

        var hasSalesItems = await yearCtx.SalesInvoiceItems.AnyAsync(si => si.ProductId == productId);
        if (hasSalesItems)
            return (false, "Product has sales transaction history and cannot be deleted.");

        var hasPurchaseItems = await yearCtx.PurchaseInvoiceItems.AnyAsync(pi => pi.ProductId == productId);
        if (hasPurchaseItems)
            return (false, "Product has purchase transaction history and cannot be deleted.");

        return (true, null);
    }

    public async Task<(bool canDelete, string reason)> CanDeleteReceiptVoucher(int voucherId)
    {
        using var yearCtx = _databaseManager.GetActiveYearContext();

        // AsNoTracking fits a read-only lookup. Once the voucher exists, deletion is allowed
        // without further checks.
        var voucher = await yearCtx.ReceiptVouchers
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == voucherId);

        if (voucher == null)
            return (false, "Voucher not found.");

        return (true, null);
    }
    }
}
