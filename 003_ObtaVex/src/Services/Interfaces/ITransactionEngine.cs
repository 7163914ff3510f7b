/*
 * Declares the asynchronous posting contract for trading documents: sales and purchase invoices,
 * returns, challans, orders, quotations, receipt, payment and journal vouchers, stock adjustments
 * and transfers, self-expiry entries and scheme claims. Most document kinds get a Save, Update and
 * Delete trio. Save and Update take a DTO and return the resulting entity, while Delete takes only
 * an id. Adjustment and settlement steps on an existing invoice are separate Apply…Async calls
 * that take the invoice id and a read-only list, and settlements also have Reverse…Async
 * counterparts that take the id alone.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Interfaces
{
    public interface ITransactionEngine
    {
        Task<SalesInvoice> SaveSalesInvoice(SalesInvoiceDto dto);
        /// <summary>Fully replace an existing sales invoice — reverses old stock/supplier rows,
        /// updates header, replaces items, re-posts stock + supplier transactions.</summary>
        Task<SalesInvoice> UpdateSalesInvoice(SalesInvoiceDto dto);
        /// <summary>
        /// Sales invoices get only credit adjustments here, while purchase invoices get both credit
        /// and debit adjustments.
        /// </summary>
        Task ApplySalesInvoiceCreditAdjustmentsAsync(int salesInvoiceId, IReadOnlyList<SalesInvoiceCreditAdjustmentDto> adjustments);
        Task ApplyPurchaseInvoiceCreditAdjustmentsAsync(int purchaseInvoiceId, IReadOnlyList<PurchaseInvoiceCreditAdjustmentDto> adjustments);
        Task ApplyPurchaseInvoiceDebitAdjustmentsAsync(int purchaseInvoiceId, IReadOnlyList<PurchaseInvoiceDebitAdjustmentDto> adjustments);
        /// <summary>
        /// Apply and Reverse for return challan settlements are both addressed by the purchase
        /// invoice id, not by a challan id.
        /// </summary>
        Task ApplyPurchaseReturnChallanSettlementsForInvoiceAsync(int purchaseInvoiceId, IReadOnlyList<PurchaseReturnChallanSettlementDto> settlements);
        Task ReversePurchaseReturnChallanSettlementsForInvoiceAsync(int purchaseInvoiceId);
        /// <summary>Void a sales invoice — reverses stock/ledger effects, keeps row for audit.</summary>
        Task DeleteSalesInvoice(int invoiceId);
        Task<PurchaseInvoice> SavePurchaseInvoice(PurchaseInvoiceDto dto);
        /// <summary>Fully replace an existing purchase invoice. Reverses stock (including
        /// free qty and tax components) and supplier ledger, updates header, replaces items
        /// and free-item rows, re-posts stock + supplier.</summary>
        Task<PurchaseInvoice> UpdatePurchaseInvoice(PurchaseInvoiceDto dto);
        /// <summary>Void a purchase invoice — reverses stock/ledger effects, keeps row for audit.</summary>
        Task DeletePurchaseInvoice(int invoiceId);
        /// <summary>
        /// A sales return is deleted by credit note id, and its Save and Update return a
        /// CreditNote.
        /// </summary>
        Task DeleteSalesReturn(int creditNoteId);
        Task<CreditNote> SaveSalesReturn(SalesReturnDto dto);
        /// <summary>Update an existing sales return. Reverses then re-posts stock + channel timely storage.</summary>
        Task<CreditNote> UpdateSalesReturn(SalesReturnDto dto);
        /// <summary>
        /// A purchase return is saved as a DebitNote and deleted by debit note id.
        /// </summary>
        Task<DebitNote> SavePurchaseReturn(PurchaseReturnDto dto);
        Task<ReceiptVoucher> SaveReceipt(ReceiptDto dto);
        Task<ReceiptVoucher> UpdateReceipt(ReceiptDto dto);
        Task DeleteReceiptVoucher(int voucherId);
        Task<PaymentVoucher> SavePayment(PaymentDto dto);
        Task<PaymentVoucher> UpdatePayment(PaymentDto dto);
        Task DeletePaymentVoucher(int voucherId);
        /// <summary>
        /// Journal vouchers have Save and Delete but no Update in this contract.
        /// </summary>
        Task<JournalVoucher> SaveJournal(JournalDto dto);
        Task DeleteJournalVoucher(int voucherId);
        /// <summary>
        /// Returns a StockEntry, a different type from the StockAdjustmentEntry used by the three
        /// methods that follow.
        /// </summary>
        Task<StockEntry> SaveStockAdjustment(StockAdjustmentDto dto);
        Task<StockAdjustmentEntry> SaveStockAdjustmentEntry(StockAdjustmentEntryDto dto);
        Task<StockAdjustmentEntry> UpdateStockAdjustmentEntry(StockAdjustmentEntryDto dto);
        Task DeleteStockAdjustmentEntry(int entryId);
        /// <summary>
        /// Stock transfers have only a Save method here.
        /// </summary>
        Task<StockTransfer> SaveStockTransfer(StockTransferDto dto);
        Task<SalesChallan> SaveSalesChallan(SalesChallanDto dto);
        Task<SalesChallan> UpdateSalesChallan(SalesChallanDto dto);
        Task DeleteSalesChallan(int challanId);
        Task<SalesOrder> SaveSalesOrder(SalesOrderDto dto);
        Task<SalesOrder> UpdateSalesOrder(SalesOrderDto dto);
        Task MarkSalesOrderReviewedAsync(int orderId, DateTime? expectedModifiedDate);
        Task DeleteSalesOrder(int orderId);
        /// <summary>
        /// Unlike the other Save methods, takes plain values instead of a DTO and returns an int
        /// rather than an entity.
        /// </summary>
        Task<int> SavePurchaseIndent(int productId, int supplierId, decimal qty, string note);
        Task<PurchaseOrder> SavePurchaseOrder(PurchaseOrderDto dto);
        Task<PurchaseOrder> UpdatePurchaseOrder(PurchaseOrderDto dto);
        Task DeletePurchaseOrder(int orderId);
        Task<SalesQuotation> SaveSalesQuotation(SalesQuotationDto dto);
        Task<SalesQuotation> UpdateSalesQuotation(SalesQuotationDto dto);
        Task DeleteSalesQuotation(int quotationId);
        Task<PurchaseChallan> SavePurchaseChallan(PurchaseChallanDto dto);
        Task<PurchaseChallan> UpdatePurchaseChallan(PurchaseChallanDto dto);
        Task DeletePurchaseChallan(int challanId);
        Task<SalesReturnChallan> SaveSalesReturnChallan(SalesReturnChallanDto dto);
        Task<SalesReturnChallan> UpdateSalesReturnChallan(SalesReturnChallanDto dto);
        Task DeleteSalesReturnChallan(int challanId);
        Task<SelfExpiryEntry> SaveSelfExpiryEntry(SelfExpiryEntryDto dto);
        Task<SelfExpiryEntry> UpdateSelfExpiryEntry(SelfExpiryEntryDto dto);
        Task DeleteSelfExpiryEntry(int entryId);
        Task<DebitNote> UpdatePurchaseReturn(PurchaseReturnDto dto);
        Task DeletePurchaseReturn(int debitNoteId);
        Task<PurchaseReturnChallan> SavePurchaseReturnChallan(PurchaseReturnChallanDto dto);
        Task<PurchaseReturnChallan> UpdatePurchaseReturnChallan(PurchaseReturnChallanDto dto);
        Task DeletePurchaseReturnChallan(int challanId);
        Task<SchemeClaim> SaveSchemeClaim(SchemeClaimDto dto);
        Task<SchemeClaim> UpdateSchemeClaim(SchemeClaimDto dto);
        Task DeleteSchemeClaim(int claimId);
        /// <summary>
        /// Scheme claims get their own Save, Update and Delete as well as invoice-level apply and
        /// reverse of settlements.
        /// </summary>
        Task ApplySchemeClaimSettlementsForInvoiceAsync(int purchaseInvoiceId, IReadOnlyList<SchemeClaimSettlementDto> settlements);
        Task ReverseSchemeClaimSettlementsForInvoiceAsync(int purchaseInvoiceId);
    }
}
