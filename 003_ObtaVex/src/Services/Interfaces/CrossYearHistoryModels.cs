using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Interfaces;

/// <summary>
/// One past line of an item sold to or bought from a party, in any financial year.
/// </summary>
public class PartyItemHistory
{
    public decimal Amount { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public decimal Discount { get; set; }
    public string FinancialYear { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public TransactionType Type { get; set; }
}

/// <summary>
/// One past transaction line of an item across financial years.
/// </summary>
public class ItemTransactionHistory
{
    public decimal Amount { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public string FinancialYear { get; set; } = string.Empty;
    public decimal FreeQty { get; set; }
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public TransactionType Type { get; set; }
}

/// <summary>
/// One past document of a party across financial years.
/// </summary>
public class PartyTransactionHistory
{
    public string FinancialYear { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public int ItemCount { get; set; }
    public decimal NetAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public TransactionType Type { get; set; }
}

/// <summary>
/// Per-product summary of what a party bought: last sale and totals.
/// </summary>
public class PartySalesProductSummaryLine
{
    public decimal LastDisc1 { get; set; }
    public decimal LastDisc2 { get; set; }
    public decimal LastDiscAmt { get; set; }
    public decimal LastFreeQty { get; set; }
    public DateTime LastInvoiceDate { get; set; }
    public string LastInvoiceNo { get; set; } = string.Empty;
    public decimal LastMrp { get; set; }
    public decimal LastQty { get; set; }
    public decimal LastRate { get; set; }
    public string? Pack { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public decimal ProductGstRate { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal ProductSaleRate { get; set; }
    public decimal TotalFreeQty { get; set; }
    public decimal TotalQty { get; set; }
}

/// <summary>
/// One line of the inline history shown beside an entry screen.
/// </summary>
public class EntryHistoryLine
{
    public decimal Amount { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public decimal BillTotal { get; set; }
    public string CityName { get; set; } = string.Empty;
    public decimal Disc1 { get; set; }
    public decimal Disc2 { get; set; }
    public decimal Disc3 { get; set; }
    public decimal DiscAmt { get; set; }
    public string ExpiryDisplay { get; set; } = string.Empty;
    public decimal FreeQty { get; set; }
    public decimal GstAmount { get; set; }
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public decimal Mrp { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public PartyItemHistory? Source { get; set; }
    public TransactionType Type { get; set; }
    public string TypeLabel { get; set; } = string.Empty;
}

/// <summary>
/// Cross-year totals of one item.
/// </summary>
public class ItemSummary
{
    public decimal AveragePurchaseRate { get; set; }
    public decimal AverageSaleRate { get; set; }
    public int ProductId { get; set; }
    public decimal TotalQtyPurchased { get; set; }
    public decimal TotalQtySold { get; set; }
}

/// <summary>
/// Cross-year totals of one party.
/// </summary>
public class PartySummary
{
    public decimal NetBusiness { get; set; }
    public int PartyId { get; set; }
    public decimal TotalPurchases { get; set; }
    public decimal TotalSales { get; set; }
}
