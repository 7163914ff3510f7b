/*
 * Declares the conversions that turn challans, orders, quotations and return challans into
 * invoice, order or return DTOs, and the status updates that record how much of each source
 * document has been converted. Each conversion method takes a list of source ids and an optional
 * per-item quantity map. The status methods come in Update and Reverse pairs that take converted
 * or reverted quantities. The pending queries return source entities, with an optional party id.
 */
using System.Threading.Tasks;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Interfaces;

/// <summary>
/// Conversions return DTOs, while recording converted quantities is a separate method, so
/// conversion and status tracking are declared as two distinct calls.
/// </summary>
public interface IDocumentConversionService
{
    // Challan → Invoice
    Task<SalesInvoiceDto> ConvertChallansToSalesInvoice(List<int> challanIds, Dictionary<int, decimal>? itemQuantities = null);
    Task<PurchaseInvoiceDto> ConvertChallansToPurchaseInvoice(List<int> challanIds, Dictionary<int, decimal>? itemQuantities = null);

    // Order → Invoice
    Task<SalesInvoiceDto> ConvertOrdersToSalesInvoice(List<int> orderIds, Dictionary<int, decimal>? itemQuantities = null);
    Task<PurchaseInvoiceDto> ConvertOrdersToPurchaseInvoice(List<int> orderIds, Dictionary<int, decimal>? itemQuantities = null);

    // Status Updates
    Task UpdateChallanConversionStatus(List<int> challanIds, Dictionary<int, decimal> convertedQuantities, bool isSales);
    /// <summary>
    /// Unlike UpdateChallanConversionStatus it takes only challan ids and no quantity map, so
    /// whatever status it sets is not driven by caller-supplied amounts.
    /// </summary>
    Task SyncSalesChallanStatusFromInvoiceLinks(List<int> challanIds);
    /// <summary>
    /// Reverse methods take no document-id list; the int-keyed quantity map alone identifies what
    /// is undone.
    /// </summary>
    Task ReverseChallanConversionStatus(Dictionary<int, decimal> revertedQuantities, bool isSales);
    
    Task UpdateReturnChallanConversionStatus(List<int> challanIds, Dictionary<int, decimal> convertedQuantities);
    Task ReverseReturnChallanConversionStatus(Dictionary<int, decimal> revertedQuantities);
    Task<SalesReturnDto> ConvertReturnChallansToSalesReturn(List<int> challanIds, Dictionary<int, decimal>? itemQuantities = null);
    /// <summary>
    /// Returns sales invoice line DTOs instead of a SalesReturnDto, so the result is a set of lines
    /// rather than a whole return document.
    /// </summary>
    Task<List<SalesInvoiceItemDto>> ConvertReturnChallansToInvoiceReturnLines(List<int> challanIds, Dictionary<int, decimal>? itemQuantities = null);

    /// <summary>
    /// Sales return challans linked to this customer that are not fully closed into a Credit Note yet.
    /// </summary>
    Task<List<SalesReturnChallan>> GetPendingSalesReturnChallans(int? partyId = null);

    Task<PurchaseReturnDto> ConvertPurchaseReturnChallansToPurchaseReturn(List<int> challanIds, Dictionary<int, decimal>? itemQuantities = null);
    Task UpdatePurchaseReturnChallanConversionStatus(List<int> challanIds, Dictionary<int, decimal> convertedQuantities);
    Task ReversePurchaseReturnChallanConversionStatus(Dictionary<int, decimal> revertedQuantities);
    Task<List<PurchaseReturnChallan>> GetPendingPurchaseReturnChallans(int? partyId = null);

    // Order Status Updates
    Task UpdateOrderFulfillmentStatus(List<int> orderIds, Dictionary<int, decimal> fulfilledQuantities, bool isSales);
    /// <summary>
    /// Order and quotation reversals key quantities by a (DocumentId, ItemId) tuple, so the same
    /// item id in two documents stays separate; challan reversals use a plain int key.
    /// </summary>
    Task ReverseOrderFulfillmentStatus(Dictionary<(int DocumentId, int ItemId), decimal> revertedQuantities, bool isSales);
    
    // Quotation -> Invoice/Order
    Task<SalesInvoiceDto> ConvertQuotationsToSalesInvoice(List<int> quotationIds, Dictionary<int, decimal>? itemQuantities = null);
    Task<SalesOrderDto> ConvertQuotationsToSalesOrder(List<int> quotationIds, Dictionary<int, decimal>? itemQuantities = null);
    Task UpdateQuotationFulfillmentStatus(List<int> quotationIds, Dictionary<int, decimal> fulfilledQuantities);
    Task ReverseQuotationFulfillmentStatus(Dictionary<(int DocumentId, int ItemId), decimal> revertedQuantities);
    Task<List<SalesQuotation>> GetPendingSalesQuotations(int? partyId = null);

    // Pending Documents
    Task<List<SalesChallan>> GetPendingSalesChallans(int? partyId = null);
    Task<List<PurchaseChallan>> GetPendingPurchaseChallans(int? partyId = null);
    Task<List<SalesOrder>> GetPendingSalesOrders(int? partyId = null);
    Task<List<PurchaseOrder>> GetPendingPurchaseOrders(int? partyId = null);
}
