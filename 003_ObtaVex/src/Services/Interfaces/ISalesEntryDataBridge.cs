using System.Collections.Generic;
using ObtaVex.Models;

namespace ObtaVex.Services.Interfaces;

/// <summary>
/// Port for sales invoice entry (implemented in desktop; UI never uses Entity Framework / DbContext).
/// </summary>
public interface ISalesEntryDataBridge
{
    /// <summary>
    /// Call this before the other members so that the active year's sales series and data exist.
    /// </summary>
    void EnsureActiveYearSalesOperationalData();

    /// <summary>
    /// retailMode chooses retail series instead of the normal sales series.
    /// </summary>
    List<DocumentSeries> GetSalesInvoiceSeries(bool retailMode = false);

    List<DocumentSeries> GetCreditNoteSeries(bool retailMode = false);

    /// <summary>
    /// allowNegative and includeLocked widen the batch list; forSalesBilling and a product snapshot
    /// adjust it for invoice entry.
    /// </summary>
    List<StockBatch> GetStockBatchesForProduct(
        int productId,
        bool allowNegative,
        Product? productSnapshot = null,
        bool forSalesBilling = false,
        bool includeLocked = false);

    /// <summary>
    /// legacyFinancialYearId can be null.
    /// </summary>
    List<SalesInvoice> GetSalesInvoicesForList(int? legacyFinancialYearId);

    SalesInvoice LoadSalesInvoiceWithItems(int invoiceId);
}
