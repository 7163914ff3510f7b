/*
 * Plain property-bag classes that hold the in-progress state of several transaction entry forms,
 * each payload carrying header fields as strings, nullable ids and flags, plus its line
 * collections. No member has logic. Every list or dictionary starts empty, so a freshly built
 * payload can be enumerated without null checks, while the other members take language defaults
 * (0, false, null) unless an initializer says otherwise. Two line types extend
 * TransactionEntryDraftItemLine with return-specific fields, the self-expiry line stands alone,
 * and the stock adjustment payload holds one product inline instead of a list.
 */
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;


namespace ObtaVex.Models.DTOs.EntryDrafts;

/// <summary>
/// Dates such as ChallanDateText and OrderDateText are kept as strings, so any text, including
/// empty or null, is stored as is and no format is enforced at this level.
/// </summary>
public class PurchaseChallanEntryDraftPayload
{
    /// <summary>
    /// DocumentId is 0 and IsEditMode false when neither is assigned, which is the state of a newly
    /// constructed payload.
    /// </summary>
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public string? ChallanNoText { get; set; }
    public string? ChallanDateText { get; set; }
    /// <summary>
    /// PartyId is nullable, so a draft can hold no party; PartyDisplayName is a separate string and
    /// nothing here keeps the two in step.
    /// </summary>
    public int? PartyId { get; set; }
    public string? PartyDisplayName { get; set; }
    public int? SeriesId { get; set; }
    public string? OrderNo { get; set; }
    public string? OrderDateText { get; set; }
    public string? Transport { get; set; }
    public string? Remarks { get; set; }
    public List<TransactionEntryDraftItemLine> Items { get; set; } = new();
    /// <summary>
    /// The collection expression builds an empty list, the same result as new() on the other
    /// payloads.
    /// </summary>
    public List<DocumentLevyLineDto> LevyLines { get; set; } = [];
}

/// <summary>
/// Sales invoice drafts have the widest header: retail and special-sale flags, due date, bill type,
/// dispatch, and patient and doctor details alongside the items and levy lines.
/// </summary>
public class SalesInvoiceEntryDraftPayload
{
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public bool IsRetailMode { get; set; }
    public bool IsSpecialSale { get; set; }

    public string? InvoiceNoText { get; set; }

    public string? InvoiceDateText { get; set; }

    public int? PartyId { get; set; }

    public string? PartyDisplayName { get; set; }

    public int? SeriesId { get; set; }

    public int? SalesmanId { get; set; }

    public string? ChallanNo { get; set; }

    public string? ChallanDateText { get; set; }

    public string? OrderNo { get; set; }

    public string? OrderDateText { get; set; }

    public string? DueDateText { get; set; }

    /// <summary>
    /// BillType is a non-nullable enum, so an unassigned value is the enum's default, 0.
    /// </summary>
    public BillType BillType { get; set; }

    public string? Dispatch { get; set; }

    public string? Transport { get; set; }

    public string? Remarks { get; set; }

    /// <summary>
    /// Retail patient and doctor ids sit beside free-text patient and doctor fields; nothing in
    /// this class ties them together or to IsRetailMode.
    /// </summary>
    public int? RetailPatientId { get; set; }

    public int? RetailDoctorId { get; set; }

    public string? PatientCode { get; set; }

    public string? PatientName { get; set; }

    public string? PatientMobile { get; set; }

    public string? PatientPlace { get; set; }

    public string? DoctorName { get; set; }

    public List<TransactionEntryDraftItemLine> Items { get; set; } = new();

    public List<DocumentLevyLineDto> LevyLines { get; set; } = new();
}

public class SalesChallanEntryDraftPayload
{
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public string? ChallanNoText { get; set; }
    public string? ChallanDateText { get; set; }
    public int? PartyId { get; set; }
    public string? PartyDisplayName { get; set; }
    public int? SeriesId { get; set; }
    public int? SalesmanId { get; set; }
    public string? OrderNo { get; set; }
    public string? Transport { get; set; }
    public string? Remarks { get; set; }
    public List<TransactionEntryDraftItemLine> Items { get; set; } = new();
    public List<DocumentLevyLineDto> LevyLines { get; set; } = new();
}

/// <summary>
/// Unlike the invoice and challan payloads, the sales order carries a Source string and has no
/// LevyLines list.
/// </summary>
public class SalesOrderEntryDraftPayload
{
    public string? Source { get; set; }
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public string? OrderNoText { get; set; }
    public string? OrderDateText { get; set; }
    public int? PartyId { get; set; }
    public string? PartyDisplayName { get; set; }
    public int? SeriesId { get; set; }
    public int? SalesmanId { get; set; }
    public string? Transport { get; set; }
    public string? Remarks { get; set; }
    public List<TransactionEntryDraftItemLine> Items { get; set; } = new();
}

/// <summary>
/// Besides header fields, the purchase order payload carries load flags and options that are stored
/// alongside the items.
/// </summary>
public class PurchaseOrderEntryDraftPayload
{
    public bool LoadMinMax { get; set; }

    public bool LoadIndents { get; set; }
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public string? OrderNoText { get; set; }
    public string? OrderDateText { get; set; }
    public int? PartyId { get; set; }
    public string? PartyDisplayName { get; set; }
    public int? SeriesId { get; set; }
    /// <summary>
    /// The single nullable CompanyDivisionId and the CompanyDivisionIds list are independent
    /// properties; neither is derived from the other here.
    /// </summary>
    public int? CompanyDivisionId { get; set; }
    public string? PeriodFromText { get; set; }
    public string? PeriodToText { get; set; }
    public int? SalesmanId { get; set; }
    public string? Transport { get; set; }
    public string? Remarks { get; set; }

    /// <summary>
    /// LoadSales defaults to true, while LoadMinMax and LoadIndents default to false.
    /// </summary>
    public bool LoadSales { get; set; } = true;

    public List<int> CompanyDivisionIds { get; set; } = new();

    /// <summary>
    /// SuggestRatio starts at the decimal 1.5 unless the caller sets another value.
    /// </summary>
    public decimal SuggestRatio { get; set; } = 1.5m;

    /// <summary>
    /// Maps each int key to a list of ints; it starts empty and nothing here prevents duplicate
    /// ints within a list.
    /// </summary>
    public Dictionary<int, List<int>> IndentsByProduct { get; set; } = new();
    public List<TransactionEntryDraftItemLine> Items { get; set; } = new();
}


/// <summary>
/// ValidUntilDateText sits beside the quotation date; both are free text, so no ordering between
/// them is checked.
/// </summary>
public class SalesQuotationEntryDraftPayload
{
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public string? QuotationNoText { get; set; }
    public string? QuotationDateText { get; set; }
    public string? ValidUntilDateText { get; set; }
    public int? PartyId { get; set; }
    public string? PartyDisplayName { get; set; }
    public int? SeriesId { get; set; }
    public int? SalesmanId { get; set; }
    public string? Transport { get; set; }
    public string? Remarks { get; set; }
    public List<TransactionEntryDraftItemLine> Items { get; set; } = new();
}

/// <summary>
/// The purchase return payload records a Reason and uses the shared line type, with no levy lines.
/// </summary>
public class PurchaseReturnEntryDraftPayload
{
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public string? NoteDateText { get; set; }
    public int? PartyId { get; set; }
    public string? PartyDisplayName { get; set; }
    public int? SeriesId { get; set; }
    public string? Reason { get; set; }
    public List<TransactionEntryDraftItemLine> Items { get; set; } = new();
}

public class PurchaseReturnChallanEntryDraftPayload
{
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public string? ChallanDateText { get; set; }
    public int? PartyId { get; set; }
    public string? PartyDisplayName { get; set; }
    public int? SeriesId { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// The list is typed as the derived line, so the return-specific source fields travel with each
    /// item.
    /// </summary>
    public List<PurchaseReturnDraftItemLine> Items { get; set; } = new();
}

/// <summary>
/// Adds an expiry string, a source disposition and two nullable pool entry ids to the shared line;
/// the ids are independent and nothing here links them to SourceDisposition.
/// </summary>
public class PurchaseReturnDraftItemLine : TransactionEntryDraftItemLine
{
    public string? Expiry { get; set; }
    /// <summary>
    /// Non-nullable enum, so an unset line takes the enum's default value 0.
    /// </summary>
    public PurchaseReturnSourceDisposition SourceDisposition { get; set; }
    public int? SourceSupplierPoolEntryId { get; set; }
    public int? SourceSelfExpiryPoolEntryId { get; set; }
}

public class SalesReturnEntryDraftPayload
{
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public bool IsRetailMode { get; set; }
    public string? NoteDateText { get; set; }
    public int? PartyId { get; set; }
    public string? PartyDisplayName { get; set; }
    public int? SeriesId { get; set; }
    public string? Remarks { get; set; }
    public int? RetailPatientId { get; set; }
    public int? RetailDoctorId { get; set; }
    public string? PatientCode { get; set; }
    public string? PatientName { get; set; }
    public string? PatientMobile { get; set; }
    public string? PatientPlace { get; set; }
    public string? DoctorName { get; set; }
    public string? Reason { get; set; }
    public string? SourceInvoiceNo { get; set; }
    public string? SourceInvoiceDateText { get; set; }
    public int? LinkedSalesInvoiceId { get; set; }
    public List<SalesReturnDraftItemLine> Items { get; set; } = new();
    public List<DocumentLevyLineDto> LevyLines { get; set; } = new();
}

/// <summary>
/// ReturnQty, OrigQty and OrigFreeQty default to 0, and this class applies no bound of ReturnQty
/// against the original quantities; LookupFound defaults to false.
/// </summary>
public class SalesReturnDraftItemLine : TransactionEntryDraftItemLine
{
    public decimal ReturnQty { get; set; }
    public decimal OrigQty { get; set; }
    public decimal OrigFreeQty { get; set; }
    public bool LookupFound { get; set; }
    /// <summary>
    /// Disposition is a free string here, whereas the purchase-return line uses the
    /// PurchaseReturnSourceDisposition enum.
    /// </summary>
    public string? Disposition { get; set; }
}

public class SalesReturnChallanEntryDraftPayload
{
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public string? ChallanDateText { get; set; }
    public int? PartyId { get; set; }
    public string? PartyDisplayName { get; set; }
    public int? SeriesId { get; set; }
    public string? Reason { get; set; }
    public string? SourceInvoiceNo { get; set; }
    public string? SourceInvoiceDateText { get; set; }
    public string? Remarks { get; set; }
    public List<SalesReturnDraftItemLine> Items { get; set; } = new();
    public List<DocumentLevyLineDto> LevyLines { get; set; } = new();
}

/// <summary>
/// Describes a single product adjustment inline, with product, batch, expiry, quantity and rate
/// fields instead of an Items list.
/// </summary>
public class StockAdjustmentEntryDraftPayload
{
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public string? EntryDateText { get; set; }
    public int? ProductId { get; set; }
    public string? ProductName { get; set; }
    public string? BatchNo { get; set; }
    public string? ExpiryText { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// IsAddition defaults to false, so a payload built without setting it describes a non-addition
    /// entry.
    /// </summary>
    public bool IsAddition { get; set; }
    public int? SeriesId { get; set; }
    public string? Remarks { get; set; }
}

public class SelfExpiryEntryDraftPayload
{
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public string? EntryDateText { get; set; }
    /// <summary>
    /// ExpiryMonth and ExpiryYear are plain ints with no range check and default to 0.
    /// </summary>
    public int ExpiryMonth { get; set; }
    public int ExpiryYear { get; set; }
    public string? Remarks { get; set; }
    public List<SelfExpiryDraftItemLine> Items { get; set; } = new();
}

/// <summary>
/// Does not inherit TransactionEntryDraftItemLine, so it cannot be passed where that shared line
/// type is expected.
/// </summary>
public class SelfExpiryDraftItemLine
{
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
    public string? BatchNo { get; set; }
    public string? ExpiryText { get; set; }
    public decimal Qty { get; set; }
    /// <summary>
    /// AvailableQty sits next to Qty, but no rule here keeps Qty at or below it.
    /// </summary>
    public decimal AvailableQty { get; set; }
    public decimal Rate { get; set; }
}
