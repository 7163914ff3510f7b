/*
 * Holds the plain data types that the screens, services and reports hand to one another. The entry
 * objects for saving orders, quotations, challans, stock adjustments and self-expiry entries each
 * carry header fields plus an Items list of line objects. The report classes carry a period or
 * as-of date, a list of row objects and stored totals. Apart from a few computed properties and
 * constructors, the types hold no logic, so any total or relation between fields holds only if the
 * code that fills them sets it.
 */
using ObtaVex.Models.Enums;

namespace ObtaVex.Models.DTOs;

/// <summary>
/// Transfer object for saving a sales order.
/// </summary>
public class SalesOrderDto
{
    /// <summary>
    /// Defaults to BillType.Credit when the object is built, so a caller that never sets it passes
    /// a credit bill.
    /// </summary>
    public BillType BillType { get; set; } = BillType.Credit;
    public string? DispatchThrough { get; set; }
    public int? DocumentSeriesId { get; set; }
    public DateTime? DueDate { get; set; }
    public int? Id { get; set; }
    /// <summary>
    /// Starts as an empty list, so lines can be added straight away and an order with no lines has
    /// an empty list rather than null, unless a caller assigns null.
    /// </summary>
    public List<SalesOrderItemDto> Items { get; set; } = new();
    public bool NeedsReview { get; set; }
    /// <summary>
    /// The default is DateTime.Now, read separately for each new instance. It uses the local clock
    /// and keeps the time of day, so comparing it with a date-only value also compares the hours
    /// and minutes.
    /// </summary>
    public DateTime OrderDate { get; set; } = DateTime.Now;
    public string? OrderNo { get; set; }
    public string? OrderSource { get; set; }
    /// <summary>
    /// Plain int, so it reads 0 when never set. ShipToPartyId is int? and can be told apart as
    /// unset (null).
    /// </summary>
    public int PartyId { get; set; }
    public string? Remarks { get; set; }
    public int? SalesmanId { get; set; }
    public string? ShipToAddress { get; set; }
    public string? ShipToGstin { get; set; }
    public string? ShipToName { get; set; }
    /// <summary>
    /// Nullable, unlike PartyId. Nothing in this class requires it to match or differ from PartyId.
    /// </summary>
    public int? ShipToPartyId { get; set; }
    public string? ShipToPlace { get; set; }
    public string? Transport { get; set; }
}

/// <summary>
/// Transfer object for saving a sales quotation.
/// </summary>
public class SalesQuotationDto
{
    /// <summary>
    /// Same Credit default as the sales order, applied when the object is built.
    /// </summary>
    public BillType BillType { get; set; } = BillType.Credit;
    public string? DispatchThrough { get; set; }
    public int? DocumentSeriesId { get; set; }
    public DateTime? DueDate { get; set; }
    public int? Id { get; set; }
    /// <summary>
    /// Starts as an empty list of quotation lines, so lines can be added without creating it first.
    /// </summary>
    public List<SalesQuotationItemDto> Items { get; set; } = new();
    public int PartyId { get; set; }
    /// <summary>
    /// Defaults to the local DateTime.Now at construction. ValidUntilDate has no default and
    /// nothing here keeps it after this date.
    /// </summary>
    public DateTime QuotationDate { get; set; } = DateTime.Now;
    public string? QuotationNo { get; set; }
    public string? Remarks { get; set; }
    public int? SalesmanId { get; set; }
    public string? ShipToAddress { get; set; }
    public string? ShipToGstin { get; set; }
    public string? ShipToName { get; set; }
    public int? ShipToPartyId { get; set; }
    public string? ShipToPlace { get; set; }
    public string? Transport { get; set; }
    /// <summary>
    /// Null unless a caller sets it. This class enforces no rule linking it to QuotationDate.
    /// </summary>
    public DateTime? ValidUntilDate { get; set; }
}

/// <summary>
/// Transfer object for saving a purchase order.
/// </summary>
public class PurchaseOrderDto
{
    /// <summary>
    /// A single division id and a list of division ids sit side by side. The class keeps no link
    /// between them, so each must be filled by whoever builds the order.
    /// </summary>
    public int CompanyDivisionId { get; set; }
    /// <summary>
    /// Starts as an empty list. An order with no divisions chosen carries an empty list, not null.
    /// </summary>
    public List<int> CompanyDivisionIds { get; set; } = new();
    public string? DispatchThrough { get; set; }
    public int? DocumentSeriesId { get; set; }
    public int? Id { get; set; }
    public List<PurchaseOrderItemDto> Items { get; set; } = new();
    /// <summary>
    /// Defaults to the local DateTime.Now, including the time of day, when the object is
    /// constructed.
    /// </summary>
    public DateTime OrderDate { get; set; } = DateTime.Now;
    public string? OrderNo { get; set; }
    public int PartyId { get; set; }
    /// <summary>
    /// PeriodFrom and PeriodTo are both nullable, and nothing here requires PeriodFrom to come
    /// before PeriodTo or requires both to be set together.
    /// </summary>
    public DateTime? PeriodFrom { get; set; }
    public DateTime? PeriodTo { get; set; }
    public string? Remarks { get; set; }
    public int? SalesmanId { get; set; }
    public string? ShipToAddress { get; set; }
    public string? ShipToGstin { get; set; }
    public string? ShipToName { get; set; }
    public int? ShipToPartyId { get; set; }
    public string? ShipToPlace { get; set; }
    /// <summary>
    /// Decimal with no initializer, so it is 0m until assigned.
    /// </summary>
    public decimal SuggestRatio { get; set; }
    public string? Transport { get; set; }
}

/// <summary>
/// Transfer object for saving a purchase return challan.
/// </summary>
public class PurchaseReturnChallanDto
{
    /// <summary>
    /// Defaults to DateTime.Now at construction, so an unset challan date carries the moment the
    /// object was built.
    /// </summary>
    public DateTime ChallanDate { get; set; } = DateTime.Now;
    public string? ChallanNo { get; set; }
    public int? DocumentSeriesId { get; set; }
    public int? Id { get; set; }
    /// <summary>
    /// Starts as an empty list of return lines.
    /// </summary>
    public List<PurchaseReturnChallanItemDto> Items { get; set; } = new();
    public int PartyId { get; set; }
    public string? Reason { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// One line of a purchase return challan entry.
/// </summary>
public class PurchaseReturnChallanItemDto
{
    public string? BatchNo { get; set; }
    /// <summary>
    /// Defaults to 1m rather than decimal's 0, so a line built without setting it carries a factor
    /// of one. A zero factor would make any product with it zero and any decimal division by it
    /// throw DivideByZeroException.
    /// </summary>
    public decimal ConversionFactor { get; set; } = 1m;
    /// <summary>
    /// Four separate discount fields, each 0 until set. This class does not combine them; how they
    /// stack is decided by the code that reads them.
    /// </summary>
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    public decimal Discount3 { get; set; }
    public decimal Discount4 { get; set; }
    /// <summary>
    /// Nullable, so a line may have no expiry, unlike a batch number stored as empty text.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
    public decimal GSTRate { get; set; }
    public int ProductId { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// An enum with no initializer starts at its underlying value 0, whichever member that is.
    /// </summary>
    public PurchaseReturnSourceDisposition SourceDisposition { get; set; }
    /// <summary>
    /// Two nullable pool entry ids. Nothing here stops both, or neither, from being set.
    /// </summary>
    public int? SourceSelfExpiryPoolEntryId { get; set; }
    public int? SourceSupplierPoolEntryId { get; set; }
}

/// <summary>
/// Transfer object for saving a stock adjustment entry.
/// </summary>
public class StockAdjustmentEntryDto
{
    /// <summary>
    /// Enum with no initializer, so it starts at underlying value 0. The same holds for EntryMode
    /// and StockQtyFilter below.
    /// </summary>
    public StockAdjustmentBatchFilter BatchFilter { get; set; }
    /// <summary>
    /// This list and the other id filter lists below start empty rather than null.
    /// </summary>
    public List<int> CompanyDivisionIds { get; set; } = new();
    public int? DocumentSeriesId { get; set; }
    public DateTime EntryDate { get; set; } = DateTime.Now;
    /// <summary>
    /// Starts at the enum's underlying value 0 when not set.
    /// </summary>
    public StockAdjustmentEntryMode EntryMode { get; set; }
    public string? EntryNo { get; set; }
    public int? Id { get; set; }
    public List<int> ItemCategoryIds { get; set; } = new();
    public List<int> ItemGroupIds { get; set; } = new();
    /// <summary>
    /// Counted lines start as an empty list and are added by the screen.
    /// </summary>
    public List<StockAdjustmentEntryItemDto> Items { get; set; } = new();
    public List<int> MainCompanyIds { get; set; } = new();
    public string? Remarks { get; set; }
    /// <summary>
    /// Starts at underlying value 0 when not assigned.
    /// </summary>
    public StockAdjustmentQtyFilter StockQtyFilter { get; set; }
}

/// <summary>
/// One counted batch line of a stock adjustment entry.
/// </summary>
public class StockAdjustmentEntryItemDto
{
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int ProductId { get; set; }
    /// <summary>
    /// Ptr, Pts and Rate are three independent decimals. Nothing here derives one from another.
    /// </summary>
    public decimal Ptr { get; set; }
    public decimal Pts { get; set; }
    /// <summary>
    /// Quantity counted on the rack. It is compared with SystemQty by AdjustmentQty below.
    /// </summary>
    public decimal RackQty { get; set; }
    public decimal Rate { get; set; }
    public decimal SystemQty { get; set; }
    /// <summary>
    /// Recomputed on every read and has no setter, so it cannot be assigned and always tracks the
    /// two fields. Rack 8 with system 10 gives -2, rack 12 with system 10 gives +2, and equal
    /// counts give 0.
    /// </summary>
    public decimal AdjustmentQty => RackQty - SystemQty;

}

/// <summary>
/// A stock batch offered for counting on the stock adjustment screen.
/// </summary>
public class StockAdjustmentCandidateDto
{
    /// <summary>
    /// Text fields start as empty strings, so readers get "" rather than null for a batch with no
    /// number.
    /// </summary>
    public string BatchNo { get; set; } = string.Empty;
    /// <summary>
    /// CompanyDivisionId and MainCompanyId are int? and may be null, while ProductId is a plain int
    /// that reads 0 when unset.
    /// </summary>
    public int? CompanyDivisionId { get; set; }
    public string CompanyDivisionName { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }
    public int? MainCompanyId { get; set; }
    public string Pack { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Ptr { get; set; }
    public decimal Pts { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// The quantity the system holds for the batch. It is copied into
    /// StockAdjustmentEntryItemDto.SystemQty, where AdjustmentQty is worked out from it.
    /// </summary>
    public decimal SystemQty { get; set; }
}

/// <summary>
/// Which stock batches the stock adjustment screen loads for counting.
/// </summary>
public class StockAdjustmentFetchCriteria
{
    /// <summary>
    /// A DateTime with no initializer, so it is DateTime.MinValue until set.
    /// </summary>
    public DateTime AsOfDate { get; set; }
    /// <summary>
    /// Batch and quantity filters start at their enum value 0. The id lists below start empty.
    /// </summary>
    public StockAdjustmentBatchFilter BatchFilter { get; set; }
    public List<int> CompanyDivisionIds { get; set; } = new();
    public List<int> ItemCategoryIds { get; set; } = new();
    public List<int> ItemGroupIds { get; set; } = new();
    public List<int> MainCompanyIds { get; set; } = new();
    /// <summary>
    /// Enum left at underlying value 0 unless assigned.
    /// </summary>
    public StockAdjustmentQtyFilter StockQtyFilter { get; set; }
}

/// <summary>
/// Transfer object for saving a self expiry entry.
/// </summary>
public class SelfExpiryEntryDto
{
    /// <summary>
    /// Nullable division, so an entry may not be tied to one division.
    /// </summary>
    public int? CompanyDivisionId { get; set; }
    public int? DocumentSeriesId { get; set; }
    public DateTime EntryDate { get; set; } = DateTime.Now;
    public string? EntryNo { get; set; }
    /// <summary>
    /// ExpiryUpToMonth and ExpiryUpToYear are plain ints that default to 0 and have no range check
    /// here. Building a DateTime from month 0 or 13 throws ArgumentOutOfRangeException.
    /// </summary>
    public int ExpiryUpToMonth { get; set; }
    public int ExpiryUpToYear { get; set; }
    public int? Id { get; set; }
    /// <summary>
    /// Starts as an empty list of batch lines.
    /// </summary>
    public List<SelfExpiryEntryItemDto> Items { get; set; } = new();
    public string? Remarks { get; set; }
}

/// <summary>
/// One batch line of a self-expiry entry.
/// </summary>
public class SelfExpiryEntryItemDto
{
    /// <summary>
    /// AvailableQty and Qty are separate. Nothing in this class keeps Qty at or below AvailableQty.
    /// </summary>
    public decimal AvailableQty { get; set; }
    public string? BatchNo { get; set; }
    /// <summary>
    /// Enum with no initializer, so it starts at underlying value 0.
    /// </summary>
    public SelfExpiryDisposition Disposition { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int ProductId { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
}

/// <summary>
/// An expired or expiring batch offered for the self-expiry entry.
/// </summary>
public class SelfExpiryCandidateDto
{
    /// <summary>
    /// Quantity that can be moved to self expiry. It is carried over into
    /// SelfExpiryEntryItemDto.AvailableQty.
    /// </summary>
    public decimal AvailableQty { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public int? CompanyDivisionId { get; set; }
    /// <summary>
    /// CompanyName is nullable here, while ProductName and Pack default to empty strings.
    /// </summary>
    public string? CompanyName { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string Pack { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Rate { get; set; }
}

/// <summary>
/// One payment mode line (cash, card, UPI ...) of a retail bill.
/// </summary>
public class RetailPaymentLineDto
{
    /// <summary>
    /// Decimal amount for this payment mode. It is 0 until set.
    /// </summary>
    public decimal Amount { get; set; }
    /// <summary>
    /// Bool flag that defaults to false.
    /// </summary>
    public bool IsPendingSlot { get; set; }
    public string Label { get; set; } = string.Empty;
    public int PartyId { get; set; }
    /// <summary>
    /// Plain int, so an unset slot reads 0, the same as a real first slot.
    /// </summary>
    public int SlotIndex { get; set; }
}

/// <summary>
/// Line totals and footer levies handed to the footer calculator.
/// </summary>
public class FooterCalculationInput
{
    /// <summary>
    /// Enum with no initializer, so it starts at underlying value 0.
    /// </summary>
    public LevyDocumentScope DocumentScope { get; set; }
    /// <summary>
    /// Defaults to false, so input that never sets it is treated as intra-state by anything that
    /// branches on it.
    /// </summary>
    public bool IsInterState { get; set; }
    /// <summary>
    /// Input levy lines start as an empty list. The result type holds its own ComputedLevyLine
    /// list.
    /// </summary>
    public List<DocumentLevyLineDto> LevyLines { get; set; } = new();
    /// <summary>
    /// The four line totals are independent decimals, each 0 until set. No relation between gross,
    /// discount, taxable and GST is checked here.
    /// </summary>
    public decimal LineDiscountTotal { get; set; }
    public decimal LineGrossTotal { get; set; }
    public decimal LineGstTotal { get; set; }
    public decimal LineTaxableTotal { get; set; }
}

/// <summary>
/// Footer totals of a document: discounts, levies, GST, rounding and net total.
/// </summary>
public class FooterCalculationResult
{
    /// <summary>
    /// Every amount in the result is a decimal that starts at 0m. A field the calculator does not
    /// fill reads as zero, not as missing.
    /// </summary>
    public decimal Adjustment { get; set; }
    public decimal FooterDiscount { get; set; }
    /// <summary>
    /// Worked levy lines start as an empty list.
    /// </summary>
    public List<ComputedLevyLine> LevyLines { get; set; } = new();
    public decimal LineDiscount { get; set; }
    /// <summary>
    /// NetBeforeRound, RoundingAmount and NetTotal are stored separately. This class does not add
    /// them up, so their agreement depends on the calculator that fills them.
    /// </summary>
    public decimal NetBeforeRound { get; set; }
    public decimal NetTotal { get; set; }
    public decimal OtherCharges { get; set; }
    public decimal OtherChargesGst { get; set; }
    public decimal RoundingAmount { get; set; }
    public decimal SubTotal { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal TcsTds { get; set; }
    public decimal TotalDiscount { get; set; }
    public decimal TotalGst { get; set; }
}

/// <summary>
/// Taxable, GST and net amount of one line item.
/// </summary>
public class LineItemAmountResult
{
    /// <summary>
    /// Three stored decimals with no derivation here. NetAmount is not recomputed from
    /// TaxableAmount and GSTAmount.
    /// </summary>
    public decimal GSTAmount { get; set; }
    public decimal NetAmount { get; set; }
    public decimal TaxableAmount { get; set; }
}

/// <summary>
/// One footer levy line after its amount and GST are worked out.
/// </summary>
public class ComputedLevyLine
{
    /// <summary>
    /// Amount, GstAmount and LineTotal are each stored. The class does not derive LineTotal from
    /// the other two.
    /// </summary>
    public decimal Amount { get; set; }
    public LevyCalculationMode CalculationMode { get; set; }
    /// <summary>
    /// Plain int, so unset lines all share order 0.
    /// </summary>
    public int DisplayOrder { get; set; }
    public LevyEffect Effect { get; set; }
    public decimal GstAmount { get; set; }
    public decimal GstRate { get; set; }
    /// <summary>
    /// Code and name default to empty strings, not null.
    /// </summary>
    public string LevyCode { get; set; } = string.Empty;
    public string LevyName { get; set; } = string.Empty;
    /// <summary>
    /// Plain int, so 0 when not set.
    /// </summary>
    public int LevyTypeId { get; set; }
    public decimal LineTotal { get; set; }
    public LevySign Sign { get; set; }
}

/// <summary>
/// Settings of the month-wise statement.
/// </summary>
public class MonthwiseReportOptions
{
    /// <summary>
    /// Defaults to false until set.
    /// </summary>
    public bool IncludeChallanDocuments { get; set; }
    /// <summary>
    /// An empty list of main company ids when none are chosen.
    /// </summary>
    public List<int> MainCompanyIds { get; set; } = new();
    /// <summary>
    /// Enum starting at underlying value 0 unless set.
    /// </summary>
    public MonthwiseMeasureMode MeasureMode { get; set; }
    /// <summary>
    /// Passing this value to MonthwiseAmountBasis.UsesDocumentTotal returns true for Party, Area,
    /// City and Route, and false for any other dimension.
    /// </summary>
    public MonthwiseRowDimension RowDimension { get; set; }
}

/// <summary>
/// The month-wise statement grid and its summary lines.
/// </summary>
public class MonthwiseReportResult
{
    /// <summary>
    /// Has no initializer, so it is null until a caller assigns a DataTable, unlike Summary, which
    /// starts as an empty list.
    /// </summary>
    public System.Data.DataTable GridData { get; set; }
    /// <summary>
    /// MeasureMode and RowDimension are stored with the result, so the grid can be read back with
    /// the settings it was built for.
    /// </summary>
    public MonthwiseMeasureMode MeasureMode { get; set; }
    public MonthwiseRowDimension RowDimension { get; set; }
    /// <summary>
    /// Summary lines start as an empty list.
    /// </summary>
    public List<ReportSummaryLine> Summary { get; set; } = new();
}

/// <summary>
/// One month total of one party/product/area combination, read for the month-wise statement.
/// </summary>
public class MonthwiseFactRow
{
    /// <summary>
    /// Amount and Qty are both stored on each row. Ids and names for party, product, area, city,
    /// route, salesman, division and main company sit on the same row.
    /// </summary>
    public decimal Amount { get; set; }
    public int AreaId { get; set; }
    public string AreaName { get; set; } = string.Empty;
    public int CityId { get; set; }
    public string CityName { get; set; } = string.Empty;
    public string DivisionCode { get; set; } = string.Empty;
    public int DivisionId { get; set; }
    public string DivisionName { get; set; } = string.Empty;
    public string MainCompanyCode { get; set; } = string.Empty;
    public int MainCompanyId { get; set; }
    public string MainCompanyName { get; set; } = string.Empty;
    /// <summary>
    /// A single DateTime per row. The class itself does not require it to be the first day of a
    /// month.
    /// </summary>
    public DateTime MonthStart { get; set; }
    public string PartyCode { get; set; } = string.Empty;
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public int RouteId { get; set; }
    public string RouteName { get; set; } = string.Empty;
    public int SalesmanId { get; set; }
    public string SalesmanName { get; set; } = string.Empty;
}

/// <summary>
/// Layout of the dynamic trade report: groups, rows, measures and period columns.
/// </summary>
public class DynamicTradeReportOptions
{
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string Contains { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false until set.
    /// </summary>
    public bool Descending { get; set; }
    /// <summary>
    /// Enum with no initializer, so it starts at underlying value 0.
    /// </summary>
    public TradeDocuments Documents { get; set; }
    public bool GrandTotal { get; set; }
    public bool GroupHeadings { get; set; }
    /// <summary>
    /// Groups and Rows are separate TradeField lists, both empty by default.
    /// </summary>
    public List<TradeField> Groups { get; set; } = new();
    public bool HideZeroRows { get; set; }
    /// <summary>
    /// Starts empty, so options with no measures carry an empty list.
    /// </summary>
    public List<TradeMeasure> Measures { get; set; } = new();
    public TradePeriod Period { get; set; }
    /// <summary>
    /// Explicitly defaults to TradeMeasure.NetAmount. The other enum options here start at their
    /// underlying value 0.
    /// </summary>
    public TradeMeasure RankBy { get; set; } = TradeMeasure.NetAmount;
    public bool RowTotals { get; set; }
    public List<TradeField> Rows { get; set; } = new();
    public bool Subtotals { get; set; }
    /// <summary>
    /// Plain int defaulting to 0.
    /// </summary>
    public int TopRows { get; set; }
}

/// <summary>
/// One document line read for the dynamic trade report.
/// </summary>
public class DynamicTradeFact
{
    /// <summary>
    /// Each key is a plain int that reads 0 when unset. Each name is a string that reads empty, so
    /// a fact with no area has area id 0 and area "".
    /// </summary>
    public int AreaId { get; set; }
    public int CityId { get; set; }
    /// <summary>
    /// Line date stored as a full DateTime, including any time part.
    /// </summary>
    public DateTime Date { get; set; }
    public decimal Discount { get; set; }
    public int DivisionId { get; set; }
    public int DocumentId { get; set; }
    public string EntryType { get; set; } = string.Empty;
    /// <summary>
    /// Free and Qty are separate decimals. Nothing here adds one into the other.
    /// </summary>
    public decimal Free { get; set; }
    public decimal Gst { get; set; }
    public int ItemCategoryId { get; set; }
    public int ItemGroupId { get; set; }
    public int MainCompanyId { get; set; }
    public decimal Mrp { get; set; }
    public decimal Net { get; set; }
    public int PartyId { get; set; }
    public int ProductId { get; set; }
    public decimal Ptr { get; set; }
    public decimal PurchaseRate { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public int RouteId { get; set; }
    public int SalesmanId { get; set; }
    public decimal Taxable { get; set; }
    public string Area { get; set; } = string.Empty;
    public string Batch { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Division { get; set; } = string.Empty;
    public string Document { get; set; } = string.Empty;
    /// <summary>
    /// Stored as text, not DateTime, so sorting or comparing it orders characters, not calendar
    /// dates.
    /// </summary>
    public string Expiry { get; set; } = string.Empty;
    public string GSTIN { get; set; } = string.Empty;
    public string HSN { get; set; } = string.Empty;
    public string ItemCategory { get; set; } = string.Empty;
    public string ItemGroup { get; set; } = string.Empty;
    public string MainCompany { get; set; } = string.Empty;
    public string Pack { get; set; } = string.Empty;
    public string Party { get; set; } = string.Empty;
    public string PartyCode { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string Route { get; set; } = string.Empty;
    public string Salesman { get; set; } = string.Empty;
}

/// <summary>
/// GSTR-1 return data for a period.
/// </summary>
public class GSTR1Data
{
    /// <summary>
    /// Each section starts as an empty list, so a period with no invoices of a kind yields an empty
    /// section.
    /// </summary>
    public List<GSTR1B2BInvoice> B2B { get; set; } = new();
    public List<GSTR1B2CLargeInvoice> B2CLarge { get; set; } = new();
    public List<GSTR1B2CSmallEntry> B2CSmall { get; set; } = new();
    public List<GSTR1CreditDebitNote> CreditDebitNotes { get; set; } = new();
    public List<GSTR1DocumentSummary> DocumentSeriesSummary { get; set; } = new();
    public List<GSTR1DocumentSummary> DocumentSummary { get; set; } = new();
    /// <summary>
    /// Defaults to an empty string when the firm has none set.
    /// </summary>
    public string FirmGSTIN { get; set; } = string.Empty;
    /// <summary>
    /// FromDate and ToDate have no initializers and read DateTime.MinValue until assigned.
    /// </summary>
    public DateTime FromDate { get; set; }
    /// <summary>
    /// Starts as a new GSTR3BSummary, so the nested summary is present even when nothing fills it.
    /// </summary>
    public GSTR3BSummary GSTR3B { get; set; } = new();
    public List<HSNSummaryRow> HSNSummary { get; set; } = new();
    /// <summary>
    /// Nullable decimal, so null stays distinct from a filled-in zero. The same holds for
    /// ITC17_5_I.
    /// </summary>
    public decimal? ITC17_5_CS { get; set; }
    public decimal? ITC17_5_I { get; set; }
    /// <summary>
    /// Starts as an empty list.
    /// </summary>
    public List<GSTR1ITCEntry> ITCEntries { get; set; } = new();
    public DateTime ToDate { get; set; }
}

/// <summary>
/// GSTR-2 (inward supplies) return data for a period.
/// </summary>
public class GSTR2Data
{
    /// <summary>
    /// Starts as a new instance, so the nested object is never missing by default.
    /// </summary>
    public GSTR2Aoupl AOupl { get; set; } = new();
    public List<GSTR2B2BInvoice> B2B { get; set; } = new();
    public List<GSTR2CreditDebitNote> CreditDebitNotes { get; set; } = new();
    public string FirmGSTIN { get; set; } = string.Empty;
    public DateTime FromDate { get; set; }
    /// <summary>
    /// Empty list until filled.
    /// </summary>
    public List<HSNSummaryRow> HSNSummary { get; set; } = new();
    public DateTime ToDate { get; set; }
}

/// <summary>
/// GSTR-3B summary return data for a period.
/// </summary>
public class GSTR3BData
{
    /// <summary>
    /// EligibleITC and the other nested ITC and supply objects below each start as new instances,
    /// not null.
    /// </summary>
    public GSTR3BITC EligibleITC { get; set; } = new();
    public string FirmGSTIN { get; set; } = string.Empty;
    public DateTime FromDate { get; set; }
    public GSTR3BITC InputTaxCredit { get; set; } = new();
    /// <summary>
    /// Plain decimal, 0m unless set.
    /// </summary>
    public decimal InterestPayable { get; set; }
    public GSTR3BSupplyDetail InwardSuppliesReverseCharge { get; set; } = new();
    public GSTR3BITC NotAvailableITC { get; set; } = new();
    public GSTR3BSupplyDetail OtherOutwardSupplies { get; set; } = new();
    public GSTR3BSupplyDetail OutwardSupplies { get; set; } = new();
    public GSTR3BSupplyDetail OutwardTaxableSupplies { get; set; } = new();
    public GSTR3BSupplyDetail OutwardZeroRatedSupplies { get; set; } = new();
    public GSTR3BITC TaxLiability { get; set; } = new();
    /// <summary>
    /// Starts as a new GSTR3BTaxPayable instance.
    /// </summary>
    public GSTR3BTaxPayable TaxPayable { get; set; } = new();
    public DateTime ToDate { get; set; }
}

/// <summary>
/// One invoice to a registered party (GSTR-1 B2B).
/// </summary>
public class GSTR1B2BInvoice
{
    /// <summary>
    /// CGST, SGST, IGST and cess are stored as separate amounts on the invoice.
    /// </summary>
    public decimal CGSTAmount { get; set; }
    public decimal CessAmount { get; set; }
    public string GSTIN { get; set; } = string.Empty;
    public decimal GSTRate { get; set; }
    public decimal IGSTAmount { get; set; }
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    /// <summary>
    /// Stored on its own. InvoiceValue is not computed from the taxable and tax amounts here.
    /// </summary>
    public decimal InvoiceValue { get; set; }
    /// <summary>
    /// Stored flag. Nothing here keeps it consistent with which of the IGST or CGST/SGST amounts
    /// are non-zero.
    /// </summary>
    public bool IsInterState { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public string PlaceOfSupply { get; set; } = string.Empty;
    public decimal SGSTAmount { get; set; }
    public decimal TaxableAmount { get; set; }
}

/// <summary>
/// One large inter-state invoice to an unregistered party (GSTR-1 B2CL).
/// </summary>
public class GSTR1B2CLargeInvoice
{
    /// <summary>
    /// Cess, IGST, CGST and SGST amounts are all stored. No split is computed here.
    /// </summary>
    public decimal CessAmount { get; set; }
    public decimal GSTRate { get; set; }
    public decimal IGSTAmount { get; set; }
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    /// <summary>
    /// Stored invoice value, not derived from the other fields.
    /// </summary>
    public decimal InvoiceValue { get; set; }
    public string PlaceOfSupply { get; set; } = string.Empty;
    public decimal TaxableAmount { get; set; }
    public decimal CGSTAmount { get; set; }
    public decimal SGSTAmount { get; set; }

}

/// <summary>
/// Small B2C supplies totalled per place of supply and rate (GSTR-1 B2CS).
/// </summary>
public class GSTR1B2CSmallEntry
{
    /// <summary>
    /// Cess amount for the place-of-supply and rate bucket, stored as given.
    /// </summary>
    public decimal CessAmount { get; set; }
    public decimal GSTRate { get; set; }
    public string PlaceOfSupply { get; set; } = string.Empty;
    /// <summary>
    /// TaxAmount is stored separately from the CGST, SGST and IGST fields below, and TaxableAmount
    /// and TaxableValue are two separate fields. None of these are kept in step by this class.
    /// </summary>
    public decimal TaxAmount { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal TaxableValue { get; set; }
    public decimal CGSTAmount { get; set; }
    public decimal SGSTAmount { get; set; }
    public decimal IGSTAmount { get; set; }

}

/// <summary>
/// Documents issued in one series (GSTR-1 table 13).
/// </summary>
public class GSTR1DocumentSummary
{
    /// <summary>
    /// Cancelled, TotalIssued and NetIssued are all stored. The class does not compute NetIssued,
    /// so 100 issued with 3 cancelled shows 97 only if the filler sets it.
    /// </summary>
    public int Cancelled { get; set; }
    public string DocumentType { get; set; } = string.Empty;
    /// <summary>
    /// FromNumber and ToNumber are strings, so they sort as text, not as numbers.
    /// </summary>
    public string FromNumber { get; set; } = string.Empty;
    public int NetIssued { get; set; }
    public string SeriesPrefix { get; set; } = string.Empty;
    public string ToNumber { get; set; } = string.Empty;
    public int TotalIssued { get; set; }
}

/// <summary>
/// One credit or debit note from a supplier (GSTR-2).
/// </summary>
public class GSTR2CreditDebitNote
{
    /// <summary>
    /// CGST, SGST and IGST amounts of the note are stored separately.
    /// </summary>
    public decimal CgstAmount { get; set; }
    /// <summary>
    /// Plain int year, 0 when unset.
    /// </summary>
    public int FiscalYear { get; set; }
    public decimal GstRate { get; set; }
    public string? HSNCode { get; set; }
    public decimal IgstAmount { get; set; }
    /// <summary>
    /// InvoiceDate is non-nullable, while OriginalInvoiceDate below is nullable.
    /// </summary>
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public bool IsReconciled { get; set; }
    public DateTime NoteDate { get; set; }
    /// <summary>
    /// NoteGSTAmount, NoteTaxableValue and NoteValue sit beside TaxableValue and the per-head tax
    /// fields. No relation among them is enforced here.
    /// </summary>
    public decimal NoteGSTAmount { get; set; }
    public string NoteNo { get; set; } = string.Empty;
    public decimal NoteTaxableValue { get; set; }
    public string NoteType { get; set; } = string.Empty;
    public decimal NoteValue { get; set; }
    /// <summary>
    /// Nullable. Null is a different case from DateTime.MinValue.
    /// </summary>
    public DateTime? OriginalInvoiceDate { get; set; }
    public string? OriginalInvoiceNo { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public string PlaceOfSupply { get; set; } = string.Empty;
    public int PurchaseInvoiceId { get; set; }
    public string ReasonCode { get; set; } = string.Empty;
    public decimal SgstAmount { get; set; }
    public string SupplierGstin { get; set; } = string.Empty;
    public int SupplierId { get; set; }
    public decimal TaxableValue { get; set; }
    /// <summary>
    /// Decimal, 0m unless set.
    /// </summary>
    public decimal VariationRoundOff { get; set; }
}

/// <summary>
/// Taxable value and tax heads of one GSTR-3B supply table row.
/// </summary>
public class GSTR3BSupplyDetail
{
    /// <summary>
    /// CentralTax, StateTax and IntegratedTax sit beside CGSTAmount, SGSTAmount and IGSTAmount.
    /// Both sets are independent fields that this class does not synchronise.
    /// </summary>
    public decimal CentralTax { get; set; }
    public decimal Cess { get; set; }
    public decimal IntegratedTax { get; set; }
    public decimal StateTax { get; set; }
    public decimal TaxableValue { get; set; }
    public decimal CGSTAmount { get; set; }
    public decimal SGSTAmount { get; set; }
    public decimal IGSTAmount { get; set; }

}

/// <summary>
/// GST split of one amount into CGST/SGST or IGST.
/// </summary>
public class GSTResult
{
    /// <summary>
    /// Amounts and rates are separate fields for each head.
    /// </summary>
    public decimal CGSTAmount { get; set; }
    public decimal CGSTRate { get; set; }
    public decimal IGSTAmount { get; set; }
    public decimal IGSTRate { get; set; }
    /// <summary>
    /// Stored flag. The class does not clear the CGST/SGST or IGST fields to match it.
    /// </summary>
    public bool IsInterState { get; set; }
    public decimal SGSTAmount { get; set; }
    public decimal SGSTRate { get; set; }
    /// <summary>
    /// Base amount the split applies to, stored as given.
    /// </summary>
    public decimal TaxableAmount { get; set; }
    /// <summary>
    /// Stored total, not summed from the three heads here.
    /// </summary>
    public decimal TotalTax { get; set; }
}

/// <summary>
/// One HSN/SAC line of the HSN summary.
/// </summary>
public class HSNSummaryRow
{
    /// <summary>
    /// CGSTAmount/CentralTax, SGSTAmount/StateTax and IGSTAmount/IntegratedTax are parallel pairs
    /// of independent fields.
    /// </summary>
    public decimal CGSTAmount { get; set; }
    public decimal CentralTax { get; set; }
    public decimal CessAmount { get; set; }
    /// <summary>
    /// Nullable, unlike HSNCode and UQC, which default to empty strings.
    /// </summary>
    public string? Description { get; set; }
    public decimal GSTRate { get; set; }
    public string HSNCode { get; set; } = string.Empty;
    public decimal IGSTAmount { get; set; }
    public decimal IntegratedTax { get; set; }
    /// <summary>
    /// GSTRate and Rate are two separate decimals, both 0m unless set.
    /// </summary>
    public decimal Rate { get; set; }
    /// <summary>
    /// Defaults to false.
    /// </summary>
    public bool RegisteredSupply { get; set; }
    public decimal SGSTAmount { get; set; }
    public decimal StateTax { get; set; }
    public decimal TaxableValue { get; set; }
    /// <summary>
    /// Quantity total for the HSN line, stored with its UQC text.
    /// </summary>
    public decimal TotalQuantity { get; set; }
    /// <summary>
    /// Stored, not summed from the tax head fields.
    /// </summary>
    public decimal TotalTaxAmount { get; set; }
    public string UQC { get; set; } = string.Empty;
}

/// <summary>
/// One line of the GST analytical reports.
/// </summary>
public class GstAnalyticalRow
{
    /// <summary>
    /// Tax amounts are stored per head, and GSTAmount is a separate field.
    /// </summary>
    public decimal CGSTAmount { get; set; }
    public string City { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so summary lines with no single document date can leave it null.
    /// </summary>
    public DateTime? DocumentDate { get; set; }
    public int DocumentId { get; set; }
    public string DocumentNo { get; set; } = string.Empty;
    public string EntryType { get; set; } = string.Empty;
    public decimal GSTAmount { get; set; }
    public string GSTIN { get; set; } = string.Empty;
    public decimal GSTRate { get; set; }
    public string HSNCode { get; set; } = string.Empty;
    public decimal IGSTAmount { get; set; }
    /// <summary>
    /// Plain int count, 0 unless set.
    /// </summary>
    public int InvoiceCount { get; set; }
    public decimal InvoiceValue { get; set; }
    /// <summary>
    /// Defaults to false.
    /// </summary>
    public bool IsInterState { get; set; }
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public string PlaceOfSupply { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal SGSTAmount { get; set; }
    public decimal TaxableAmount { get; set; }
    public string UQC { get; set; } = string.Empty;
}

/// <summary>
/// Result of the ledger report.
/// </summary>
public class LedgerReportData
{
    /// <summary>
    /// Plain int, 0 when unset.
    /// </summary>
    public int AccountId { get; set; }
    public string AccountName { get; set; } = string.Empty;
    /// <summary>
    /// Balances are held as a decimal plus a separate debit flag, so the sign of the balance is not
    /// the only place its side is recorded.
    /// </summary>
    public decimal ClosingBalance { get; set; }
    public bool ClosingIsDebit { get; set; }
    /// <summary>
    /// Starts as an empty list of ledger lines.
    /// </summary>
    public List<LedgerEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    /// <summary>
    /// Empty string when there is no interest note.
    /// </summary>
    public string InterestNote { get; set; } = string.Empty;
    public decimal OpeningBalance { get; set; }
    public bool OpeningIsDebit { get; set; }
    public DateTime ToDate { get; set; }
    /// <summary>
    /// TotalCredit and TotalDebit are stored, not summed from Entries by this class.
    /// </summary>
    public decimal TotalCredit { get; set; }
    public decimal TotalDebit { get; set; }
}

/// <summary>
/// Result of the cash bank book report.
/// </summary>
public class CashBankBookReportData
{
    /// <summary>
    /// Account type as text, empty by default.
    /// </summary>
    public string AccountType { get; set; } = string.Empty;
    /// <summary>
    /// Opening and closing balances are stored, not computed from the entries here.
    /// </summary>
    public decimal ClosingBalance { get; set; }
    public List<CashBankEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    public decimal OpeningBalance { get; set; }
    public DateTime ToDate { get; set; }
}

/// <summary>
/// Result of the day book report.
/// </summary>
public class DayBookReportData
{
    public DateTime FromDate { get; set; }
    /// <summary>
    /// Starts as an empty list of voucher groups.
    /// </summary>
    public List<DayBookGroup> Groups { get; set; } = new();
    public DateTime ToDate { get; set; }
    /// <summary>
    /// Totals are stored, not added up from Groups here.
    /// </summary>
    public decimal TotalCredit { get; set; }
    public decimal TotalDebit { get; set; }
}

/// <summary>
/// Result of the sales register report.
/// </summary>
public class SalesRegisterReportData
{
    /// <summary>
    /// Starts as an empty list of bills.
    /// </summary>
    public List<SalesRegisterEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    /// <summary>
    /// The three totals are stored fields, not sums over Entries.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public decimal TotalGST { get; set; }
    public decimal TotalNet { get; set; }
}

/// <summary>
/// Result of the purchase register report.
/// </summary>
public class PurchaseRegisterReportData
{
    public List<PurchaseRegisterEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    /// <summary>
    /// Stored totals, kept separate from the Entries list.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public decimal TotalGST { get; set; }
    public decimal TotalNet { get; set; }
}

/// <summary>
/// Result of the outstanding report.
/// </summary>
public class OutstandingReportData
{
    /// <summary>
    /// DateTime with no initializer, so DateTime.MinValue until set.
    /// </summary>
    public DateTime AsOfDate { get; set; }
    public List<OutstandingEntry> Entries { get; set; } = new();
    /// <summary>
    /// Each ageing bucket total is stored. TotalOutstanding is not checked against their sum.
    /// </summary>
    public decimal Total0To30 { get; set; }
    public decimal Total31To60 { get; set; }
    public decimal Total61To90 { get; set; }
    public decimal TotalOutstanding { get; set; }
    public decimal TotalOver90 { get; set; }
    /// <summary>
    /// Report type as text, empty by default.
    /// </summary>
    public string Type { get; set; } = string.Empty;
}

/// <summary>
/// One row of the stock valuation report.
/// </summary>
public class StockValuationRow
{
    /// <summary>
    /// Nullable batch number, unlike ExpiryStockRow and NegativeStockRow, where BatchNo defaults to
    /// an empty string.
    /// </summary>
    public string? BatchNo { get; set; }
    public decimal ClosingQty { get; set; }
    public int CompanyDivisionId { get; set; }
    public string CompanyDivisionName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    /// <summary>
    /// CostValue, MRPValue, SaleValue and StockValue are four stored values. None is computed from
    /// ClosingQty and Rate here.
    /// </summary>
    public decimal CostValue { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal MRPValue { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public decimal SaleValue { get; set; }
    public decimal StockValue { get; set; }
    /// <summary>
    /// Text naming the basis used, empty by default.
    /// </summary>
    public string ValuationBasis { get; set; } = string.Empty;
}

/// <summary>
/// One row of the expiry stock report.
/// </summary>
public class ExpiryStockRow
{
    /// <summary>
    /// Defaults to an empty string, and both constructors turn a null batch number into "".
    /// </summary>
    public string BatchNo { get; set; } = string.Empty;
    public decimal CostValue { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// Left as an empty string by both constructors.
    /// </summary>
    public string GRN_No { get; set; } = string.Empty;
    public decimal Mrp { get; set; }
    public decimal MRPValue { get; set; }
    /// <summary>
    /// Set only by the second constructor. The first leaves it at 0m.
    /// </summary>
    public decimal Npr { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }

    /// <summary>
    /// Declaring any constructor removes the implicit parameterless one, so this empty constructor
    /// keeps new ExpiryStockRow() and object-initializer creation working.
    /// </summary>
    public ExpiryStockRow()
    {
    }

    /// <summary>
    /// ProductId, Npr and GRN_No are not set here and keep their defaults of 0, 0m and "". MRPValue
    /// is computed, not passed in. Parameter order is rate then mrp.
    /// </summary>
    public ExpiryStockRow(string productCode, string productName, string? batchNo, DateTime? expiryDate,
        decimal quantity, decimal rate, decimal mrp, decimal costValue)
    {
        ProductCode = productCode;
        ProductName = productName;
        // A null batch number becomes "", so BatchNo stays non-null.
        BatchNo = batchNo ?? string.Empty;
        ExpiryDate = expiryDate;
        Quantity = quantity;
        Rate = rate;
        Mrp = mrp;
        // Derived as quantity times MRP, for example 5 units at 40 gives 200. A negative quantity
        // gives a negative value.
        MRPValue = quantity * mrp;
        CostValue = costValue;
    }

    /// <summary>
    /// Parameter order here is mrp then rate, the reverse of the first constructor. Positional
    /// callers must follow this order, because both are decimals and a swap still compiles.
    /// </summary>
    public ExpiryStockRow(int productId, string productCode, string productName, string? batchNo, DateTime? expiryDate,
        decimal quantity, decimal mrp, decimal rate, decimal npr, decimal mrpValue, decimal costValue)
    {
        ProductId = productId;
        ProductCode = productCode;
        ProductName = productName;
        // Null batch numbers become "", as in the other constructor.
        BatchNo = batchNo ?? string.Empty;
        ExpiryDate = expiryDate;
        Quantity = quantity;
        Mrp = mrp;
        Rate = rate;
        Npr = npr;
        // Taken as passed, not recomputed, so it may differ from quantity times mrp.
        MRPValue = mrpValue;
        CostValue = costValue;
    }
}

/// <summary>
/// One row of the non moving stock report.
/// </summary>
public class NonMovingStockRow
{
    /// <summary>
    /// Non-null empty string by default.
    /// </summary>
    public string BatchNumber { get; set; } = string.Empty;
    public decimal ClosingQty { get; set; }
    public int CompanyDivisionId { get; set; }
    public string? CompanyDivisionName { get; set; }
    public string? CompanyName { get; set; }
    public int DaysSinceLastMovement { get; set; }
    /// <summary>
    /// Non-nullable here, so an unset expiry reads DateTime.MinValue, while LastSaleDate below can
    /// be null.
    /// </summary>
    public DateTime ExpiryDate { get; set; }
    public DateTime? LastSaleDate { get; set; }
    public DateTime LastTransactionDate { get; set; }
    /// <summary>
    /// MRP, MRPValue and StockValue are stored. None is derived from ClosingQty here.
    /// </summary>
    public decimal MRP { get; set; }
    public decimal MRPValue { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
    public string RackLocation { get; set; } = string.Empty;
    public decimal StockValue { get; set; }
}

/// <summary>
/// One row of the negative stock report.
/// </summary>
public class NegativeStockRow
{
    /// <summary>
    /// Defaults to "", and the constructor below also maps a null batch number to "".
    /// </summary>
    public string BatchNo { get; set; } = string.Empty;
    public decimal CostValue { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// Not set by the constructor, so it stays empty.
    /// </summary>
    public string GRN_No { get; set; } = string.Empty;
    public decimal Mrp { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }

    /// <summary>
    /// Kept so rows can still be made with new NegativeStockRow() and object initializers alongside
    /// the parameterised constructor.
    /// </summary>
    public NegativeStockRow()
    {
    }

    /// <summary>
    /// Rate is the batch NPR; CostValue is quantity times that rate.
    /// </summary>
    public NegativeStockRow(int productId, string productCode, string productName, string? batchNo,
        DateTime? expiryDate, decimal quantity, decimal mrp, decimal npr)
    {
        ProductId = productId;
        ProductCode = productCode;
        ProductName = productName;
        // A null batch number is stored as "".
        BatchNo = batchNo ?? string.Empty;
        ExpiryDate = expiryDate;
        Quantity = quantity;
        Mrp = mrp;
        Rate = npr;
        // Sign follows quantity: -3 units at an NPR of 12.5 gives a CostValue of -37.5.
        CostValue = quantity * npr;
    }
}

/// <summary>
/// One row of the daily sales summary report.
/// </summary>
public class DailySalesSummaryRow
{
    /// <summary>
    /// Cash and credit amounts and counts are stored separately. The totals below are derived from
    /// them.
    /// </summary>
    public decimal CashAmount { get; set; }
    public int CashBillCount { get; set; }
    public decimal CreditAmount { get; set; }
    public int CreditBillCount { get; set; }
    public DateTime Date { get; set; }
    public string EntryType { get; set; } = string.Empty;
    /// <summary>
    /// Recomputed on each read with no setter: cash 1200 plus credit 800 gives 2000. Changing
    /// either amount changes the total.
    /// </summary>
    public decimal TotalAmount => CashAmount + CreditAmount;
    /// <summary>
    /// Sum of the two counts on each read: 7 cash bills and 5 credit bills give 12.
    /// </summary>
    public int TotalBillCount => CashBillCount + CreditBillCount;
}

/// <summary>
/// One row of the stock summary report.
/// </summary>
public class StockSummaryRow
{
    /// <summary>
    /// Nullable company name, unlike ProductName and Pack.
    /// </summary>
    public decimal ClosingQty { get; set; }
    public string? CompanyName { get; set; }
    public decimal MRP { get; set; }
    /// <summary>
    /// MRPValue and NPRValue are stored, not computed from ClosingQty here.
    /// </summary>
    public decimal MRPValue { get; set; }
    public decimal MaxStock { get; set; }
    public decimal MinStock { get; set; }
    public decimal NPR { get; set; }
    public decimal NPRValue { get; set; }
    public string Pack { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
}

/// <summary>
/// One row of the stock movement report.
/// </summary>
public class StockMovementRow
{
    /// <summary>
    /// Amount is stored, not computed from Rate and the quantities.
    /// </summary>
    public decimal Amount { get; set; }
    /// <summary>
    /// Stored running balance. This class does not compute it from InwardQty and OutwardQty.
    /// </summary>
    public decimal BalanceQty { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public int DocumentId { get; set; }
    public string DocumentNo { get; set; } = string.Empty;
    public string DocumentType { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// FreeQty, InwardQty and OutwardQty are separate quantities on the same row.
    /// </summary>
    public decimal FreeQty { get; set; }
    public decimal InwardQty { get; set; }
    public decimal Mrp { get; set; }
    public decimal OutwardQty { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public string Remark { get; set; } = string.Empty;
}

/// <summary>
/// Headline figures shown on the dashboard.
/// </summary>
public class DashboardKPIs
{
    /// <summary>
    /// Each figure is a separate field. Pairs with similar names, such as TodaySales and
    /// TodaysSales, are independent and not kept equal.
    /// </summary>
    public int ActivePartyCount { get; set; }
    public int ActiveProductCount { get; set; }
    public int AlertCount { get; set; }
    public int BelowMinStockCount { get; set; }
    /// <summary>
    /// Decimal, 0m unless set.
    /// </summary>
    public decimal FYSalesTotal { get; set; }
    public decimal GSTLiability { get; set; }
    public int LowStockItems { get; set; }
    public decimal MonthToDatePurchase { get; set; }
    public decimal MonthToDateSales { get; set; }
    public int NearExpiryCount { get; set; }
    public int NegativeStockCount { get; set; }
    public decimal OutstandingReceivables { get; set; }
    public int OverCreditLimitCount { get; set; }
    public int PendingOrders { get; set; }
    public decimal TodaySales { get; set; }
    public decimal TodaysCollection { get; set; }
    public decimal TodaysPurchase { get; set; }
    public int TodaysPurchaseCount { get; set; }
    public decimal TodaysSales { get; set; }
    public int TodaysSalesCount { get; set; }
    public decimal TotalPayable { get; set; }
    public decimal TotalReceivable { get; set; }
}

/// <summary>
/// One alert shown on the dashboard.
/// </summary>
public class DashboardAlert
{
    /// <summary>
    /// Type and severity are free text, empty by default, not enums.
    /// </summary>
    public string AlertType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Plain int, 0 when no reference is set.
    /// </summary>
    public int ReferenceId { get; set; }
    public string Severity { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}

/// <summary>
/// Grouping order of the company-wise sales report.
/// </summary>
public enum CompanySalesLayout
{
    /// <summary>
    /// With no explicit values the members are 0 to 3 in declaration order, so reordering them
    /// changes any stored or compared integer value.
    /// </summary>
    CompanyItemParty,
    CompanyPartyItem,
    ItemParty,
    PartyItem
}

/// <summary>
/// One row of the batch stock detail report.
/// </summary>
public class BatchStockDetailRow
{
    /// <summary>
    /// Opening, received, sold, return and adjusted quantities are stored. ClosingQty and
    /// AvailableQty are not derived from them here.
    /// </summary>
    public decimal AdjustedQty { get; set; }
    public decimal AvailableQty { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public decimal ClosingQty { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// IsExpired and IsNearExpiry are stored flags, not computed from ExpiryDate.
    /// </summary>
    public bool IsExpired { get; set; }
    public bool IsNearExpiry { get; set; }
    public DateTime LastTransactionDate { get; set; }
    public decimal MRPValue { get; set; }
    public decimal MaxStock { get; set; }
    public decimal MinStock { get; set; }
    public decimal Mrp { get; set; }
    public decimal NPR { get; set; }
    /// <summary>
    /// NPRValue and MRPValue are stored, not multiplied out here.
    /// </summary>
    public decimal NPRValue { get; set; }
    public decimal OpeningQty { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal PurchaseReturnOutQty { get; set; }
    public decimal QtyFree { get; set; }
    public decimal Rate { get; set; }
    public decimal ReceivedQty { get; set; }
    public decimal SalesReturnInQty { get; set; }
    public decimal SoldQty { get; set; }
}

/// <summary>
/// One row of the min stock alert report.
/// </summary>
public class MinStockAlertRow
{
    /// <summary>
    /// ClosingQty, MinStock, MaxStock and ReorderLevel are stored side by side.
    /// </summary>
    public decimal ClosingQty { get; set; }
    public decimal MaxStock { get; set; }
    public decimal MinStock { get; set; }
    public string Pack { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable rack text.
    /// </summary>
    public string? Rack { get; set; }
    public decimal ReorderLevel { get; set; }
    /// <summary>
    /// Stored, not computed from MinStock minus ClosingQty here.
    /// </summary>
    public decimal Shortage { get; set; }
}

/// <summary>
/// One row of the moving item report.
/// </summary>
public class MovingItemRow
{
    /// <summary>
    /// AvgStock, DaysInStock and TurnoverRatio are stored decimals. None is derived from TotalSales
    /// here.
    /// </summary>
    public decimal AvgStock { get; set; }
    public string Category { get; set; } = string.Empty;
    public decimal DaysInStock { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal TotalSales { get; set; }
    public decimal TurnoverRatio { get; set; }
}

/// <summary>
/// One row of a top-N report (parties or products by amount).
/// </summary>
public class TopNRow
{
    /// <summary>
    /// Code/Name and PartyCode/PartyName are two sets of independent text fields on the same row.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public int Id { get; set; }
    /// <summary>
    /// InvoiceCount and TransactionCount are separate ints.
    /// </summary>
    public int InvoiceCount { get; set; }
    public string Name { get; set; } = string.Empty;
    public string PartyCode { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public decimal TotalGST { get; set; }
    public decimal TotalQty { get; set; }
    public int TransactionCount { get; set; }
}

/// <summary>
/// One row of the salesman performance report.
/// </summary>
public class SalesmanPerformanceRow
{
    /// <summary>
    /// Name and SalesmanName are separate fields. Neither is copied into the other.
    /// </summary>
    public int Id { get; set; }
    public int InvoiceCount { get; set; }
    public string Name { get; set; } = string.Empty;
    public string SalesmanName { get; set; } = string.Empty;
    public decimal TotalGST { get; set; }
    public decimal TotalSales { get; set; }
    public int TransactionCount { get; set; }
}

/// <summary>
/// One row of the extra scheme claim report.
/// </summary>
public class ExtraSchemeClaimRow
{
    /// <summary>
    /// Defaults to an empty string.
    /// </summary>
    public string BatchNo { get; set; } = string.Empty;
    /// <summary>
    /// Claim amounts at MRP, PTR and PTS are stored separately. None is computed from Qty here.
    /// </summary>
    public decimal ClaimAmountMrp { get; set; }
    public decimal ClaimAmountPtr { get; set; }
    public decimal ClaimAmountPts { get; set; }
    public decimal ClaimFreeQty { get; set; }
    /// <summary>
    /// Read-only text derived from IsClaimed on each read: true gives "Claimed", false gives
    /// "Pending".
    /// </summary>
    public string ClaimedFlag => IsClaimed ? "Claimed" : "Pending";
    public int CompanyDivisionId { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public string DivisionName { get; set; } = string.Empty;
    public decimal FreeQty { get; set; }
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false, so a row that never sets it reads "Pending" through ClaimedFlag.
    /// </summary>
    public bool IsClaimed { get; set; }
    public decimal Mrp { get; set; }
    public string Pack { get; set; } = string.Empty;
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Ptr { get; set; }
    public decimal Pts { get; set; }
    public decimal Qty { get; set; }
    /// <summary>
    /// Source invoice and line ids are plain ints, 0 when unset.
    /// </summary>
    public int SourceSalesInvoiceId { get; set; }
    public int SourceSalesInvoiceItemId { get; set; }
}

/// <summary>
/// Result of the company summary report.
/// </summary>
public class CompanySummaryReportData
{
    /// <summary>
    /// Starts as an empty list of company lines.
    /// </summary>
    public List<CompanySummaryEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    /// <summary>
    /// Stored, not summed from Entries.
    /// </summary>
    public decimal GrandTotal { get; set; }
    public string ReportType { get; set; } = string.Empty;
    public DateTime ToDate { get; set; }
}

/// <summary>
/// Result of the party summary report.
/// </summary>
public class PartySummaryReportData
{
    /// <summary>
    /// Entries start empty. GrandTotal is stored separately.
    /// </summary>
    public List<PartySummaryEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    public decimal GrandTotal { get; set; }
    public string ReportType { get; set; } = string.Empty;
    public DateTime ToDate { get; set; }
}

/// <summary>
/// Result of the product summary report.
/// </summary>
public class ProductSummaryReportData
{
    /// <summary>
    /// Entries start empty. GrandTotal is not computed from them.
    /// </summary>
    public List<ProductSummaryEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    public decimal GrandTotal { get; set; }
    public string ReportType { get; set; } = string.Empty;
    public DateTime ToDate { get; set; }
}

/// <summary>
/// Result of the area summary report.
/// </summary>
public class AreaSummaryReportData
{
    /// <summary>
    /// Empty list of area lines until filled.
    /// </summary>
    public List<AreaSummaryEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    public decimal GrandTotal { get; set; }
    public DateTime ToDate { get; set; }
}

/// <summary>
/// Result of the bill pending report.
/// </summary>
public class BillPendingReportData
{
    /// <summary>
    /// DateTime.MinValue until set.
    /// </summary>
    public DateTime AsOfDate { get; set; }
    public List<BillPendingEntry> Entries { get; set; } = new();
    /// <summary>
    /// Stored, not summed from Entries.
    /// </summary>
    public decimal TotalPending { get; set; }
    public string Type { get; set; } = string.Empty;
}

/// <summary>
/// One row of the daily item sale stock report.
/// </summary>
public class DailyItemSaleStockRow
{
    /// <summary>
    /// Text fields default to empty strings, so a product with no last supplier shows "".
    /// </summary>
    public string CompanyName { get; set; } = string.Empty;
    public decimal FreeQty { get; set; }
    public string LastSupplierMobile { get; set; } = string.Empty;
    public string LastSupplierName { get; set; } = string.Empty;
    public decimal MinStock { get; set; }
    public string Pack { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal ReorderLevel { get; set; }
    /// <summary>
    /// SaleAmount, SaleQty, StockQty and SuggestedOrderQty are stored. The class does not compute
    /// the suggested quantity.
    /// </summary>
    public decimal SaleAmount { get; set; }
    public decimal SaleQty { get; set; }
    /// <summary>
    /// Status as free text, empty by default.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public decimal StockQty { get; set; }
    public decimal SuggestedOrderQty { get; set; }
}

/// <summary>
/// One row of the drug license expiry report.
/// </summary>
public class DrugLicenseExpiryRow
{
    /// <summary>
    /// A plain int that can hold negative values. IsExpired is stored separately, not derived from
    /// it.
    /// </summary>
    public int DaysToExpiry { get; set; }
    public string DrugLicenseNumber { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a party with no recorded licence expiry can leave it null.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
    public bool IsExpired { get; set; }
    public string PartyCode { get; set; } = string.Empty;
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
}

/// <summary>
/// Result of the due date payable report.
/// </summary>
public class DueDatePayableReportData
{
    /// <summary>
    /// DateTime.MinValue until set.
    /// </summary>
    public DateTime AsOfDate { get; set; }
    public List<DueDatePayableEntry> Entries { get; set; } = new();
    /// <summary>
    /// Stored, not summed from Entries.
    /// </summary>
    public decimal TotalPayable { get; set; }
}

/// <summary>
/// Result of the monthly sales comparison report.
/// </summary>
public class MonthlySalesComparisonReportData
{
    /// <summary>
    /// Years are plain ints. Both totals and GrowthPercentage are stored, not computed here.
    /// </summary>
    public int CurrentYear { get; set; }
    public decimal CurrentYearTotal { get; set; }
    public List<MonthlySalesComparisonEntry> Entries { get; set; } = new();
    public decimal GrowthPercentage { get; set; }
    public int PreviousYear { get; set; }
    public decimal PreviousYearTotal { get; set; }
}

/// <summary>
/// Result of the party confirmation report.
/// </summary>
public class PartyConfirmationReportData
{
    public DateTime AsOfDate { get; set; }
    /// <summary>
    /// Balance and its side are kept in two fields, the amount and the IsDebit flag.
    /// </summary>
    public decimal BalanceAsPerBooks { get; set; }
    public bool IsDebit { get; set; }
    public string PartyAddress { get; set; } = string.Empty;
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list.
    /// </summary>
    public List<LedgerEntry> Transactions { get; set; } = new();
}

/// <summary>
/// One row of the pending purchase return challan claim report.
/// </summary>
public class PendingPurchaseReturnChallanClaimRow
{
    /// <summary>
    /// The allocated, settled, written-off, shortfall, pending and converted amounts are all
    /// stored. No balance between them is enforced here.
    /// </summary>
    public decimal AllocatedAmount { get; set; }
    public DateTime ChallanDate { get; set; }
    public string ChallanNo { get; set; } = string.Empty;
    public decimal ClaimAmount { get; set; }
    public string ClaimStatus { get; set; } = string.Empty;
    public string ConvertStatus { get; set; } = string.Empty;
    public decimal ConvertedToDnAmount { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public decimal PendingAmount { get; set; }
    public string PurchaseInvoiceNo { get; set; } = string.Empty;
    public decimal SettledAmount { get; set; }
    public decimal ShortfallAmount { get; set; }
    /// <summary>
    /// Non-nullable, so a row with no supplier credit note reads DateTime.MinValue.
    /// </summary>
    public DateTime SupplierCreditNoteDate { get; set; }
    public string SupplierCreditNoteNo { get; set; } = string.Empty;
    public decimal WrittenOffAmount { get; set; }
}

/// <summary>
/// One row of the pending scheme claim report.
/// </summary>
public class PendingSchemeClaimRow
{
    /// <summary>
    /// Allocated, settled and pending amounts are stored. PendingAmount is not computed from the
    /// others here.
    /// </summary>
    public decimal AllocatedAmount { get; set; }
    public decimal ClaimAmount { get; set; }
    public DateTime ClaimDate { get; set; }
    public string ClaimNo { get; set; } = string.Empty;
    public string ClaimStatus { get; set; } = string.Empty;
    public string DivisionName { get; set; } = string.Empty;
    public DateTime FromDate { get; set; }
    public decimal PendingAmount { get; set; }
    public string PurchaseInvoiceNo { get; set; } = string.Empty;
    /// <summary>
    /// Rate basis as text, empty by default.
    /// </summary>
    public string RateBasis { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
    public decimal SettledAmount { get; set; }
    public DateTime ToDate { get; set; }
}

/// <summary>
/// One row of the product profit report.
/// </summary>
public class ProductProfitRow
{
    /// <summary>
    /// GrossProfit and ProfitPercent are stored, not derived from the sales and cost totals.
    /// </summary>
    public decimal GrossProfit { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal ProfitPercent { get; set; }
    public decimal TotalCostAmount { get; set; }
    public decimal TotalSalesAmount { get; set; }
    public decimal TotalSalesQty { get; set; }
}

/// <summary>
/// Result of the purchase return register report.
/// </summary>
public class PurchaseReturnRegisterReportData
{
    /// <summary>
    /// Entries start empty. The three totals are stored fields.
    /// </summary>
    public List<PurchaseReturnEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal TotalGST { get; set; }
    public decimal TotalNet { get; set; }
}

/// <summary>
/// Result of the quotation register report.
/// </summary>
public class QuotationRegisterReportData
{
    /// <summary>
    /// Empty list of quotations until filled.
    /// </summary>
    public List<QuotationRegisterEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal TotalGST { get; set; }
    public decimal TotalNet { get; set; }
}

/// <summary>
/// Result of the rate comparison report.
/// </summary>
public class RateComparisonReportData
{
    /// <summary>
    /// Starts as an empty list of earlier purchase lines.
    /// </summary>
    public List<RateComparisonEntry> Entries { get; set; } = new();
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
}

/// <summary>
/// Result of the sales return register report.
/// </summary>
public class SalesReturnRegisterReportData
{
    /// <summary>
    /// Empty list of return notes. Totals are stored separately.
    /// </summary>
    public List<SalesReturnEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal TotalGST { get; set; }
    public decimal TotalNet { get; set; }
}

/// <summary>
/// Result of the salesman summary report.
/// </summary>
public class SalesmanSummaryReportData
{
    /// <summary>
    /// Starts empty, with GrandTotal stored apart.
    /// </summary>
    public List<SalesmanSummaryEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    public decimal GrandTotal { get; set; }
    public DateTime ToDate { get; set; }
}

/// <summary>
/// One bill read by the sales register SQL.
/// </summary>
public class SalesRegisterSqlRow
{
    /// <summary>
    /// Text fields default to "", so database nulls mapped into this row must be turned into
    /// strings by the reader.
    /// </summary>
    public string AreaName { get; set; } = string.Empty;
    /// <summary>
    /// BillType here is a string, while the entry DTOs use the BillType enum.
    /// </summary>
    public string BillType { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public decimal Discount { get; set; }
    public string DispatchThrough { get; set; } = string.Empty;
    public string DoctorName { get; set; } = string.Empty;
    public DateTime DocumentDate { get; set; }
    public int DocumentId { get; set; }
    public string DocumentNo { get; set; } = string.Empty;
    public string EntryType { get; set; } = string.Empty;
    public decimal GSTAmount { get; set; }
    public decimal NetTotal { get; set; }
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public string PatientCode { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string PatientPlace { get; set; } = string.Empty;
    /// <summary>
    /// Five payment amount slots, each 0m unless set.
    /// </summary>
    public decimal Pay1 { get; set; }
    public decimal Pay2 { get; set; }
    public decimal Pay3 { get; set; }
    public decimal Pay4 { get; set; }
    public decimal Pay5 { get; set; }
    public string Remarks { get; set; } = string.Empty;
    public string SalesmanName { get; set; } = string.Empty;
    /// <summary>
    /// SubTotal, Discount, GSTAmount and NetTotal are stored as read. Nothing checks that they add
    /// up.
    /// </summary>
    public decimal SubTotal { get; set; }
}

/// <summary>
/// Current number and next preview of one document series counter.
/// </summary>
public class DocumentCounterStatusDto
{
    /// <summary>
    /// CounterId and SeriesId are plain ints, 0 when unset.
    /// </summary>
    public int CounterId { get; set; }
    public int DocumentCount { get; set; }
    public DocumentType DocumentType { get; set; }
    /// <summary>
    /// HighestUsedNumber and LastNumber are two separate ints that this class does not compare.
    /// </summary>
    public int HighestUsedNumber { get; set; }
    public int LastNumber { get; set; }
    /// <summary>
    /// Preview text, empty by default.
    /// </summary>
    public string NextPreview { get; set; } = string.Empty;
    public int SeriesId { get; set; }
    public string SeriesLabel { get; set; } = string.Empty;
}

/// <summary>
/// A database backup file and its size.
/// </summary>
public class BackupInfo
{
    /// <summary>
    /// SizeBytes is a long, and SizeDisplay is separate text not generated from it here.
    /// </summary>
    public DateTime CreatedDate { get; set; }
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable path, while FileName defaults to "".
    /// </summary>
    public string? FilePath { get; set; }
    /// <summary>
    /// Starts as an empty list of names.
    /// </summary>
    public List<string> IncludedDatabases { get; set; } = new();
    public long SizeBytes { get; set; }
    public string SizeDisplay { get; set; } = string.Empty;
}

/// <summary>
/// A product suggested for a purchase order, with its sales and closing stock.
/// </summary>
public class PurchaseOrderSuggestLine
{
    /// <summary>
    /// ClosingQty, SalesQty and OrderQty are stored. OrderQty is not worked out here.
    /// </summary>
    public decimal ClosingQty { get; set; }
    public decimal EffectivePurchaseRate { get; set; }
    public decimal GstRate { get; set; }
    /// <summary>
    /// Starts as an empty list of indent ids.
    /// </summary>
    public List<int> IndentIds { get; set; } = new();
    public decimal Mrp { get; set; }
    public decimal NetPurchaseRate { get; set; }
    public decimal OrderQty { get; set; }
    public string Pack { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal PurchaseRate { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// Four sale rates stored side by side, each 0m unless set.
    /// </summary>
    public decimal SaleRate1 { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    public decimal SalesQty { get; set; }
}

/// <summary>
/// Products and the rate change to apply to them in bulk.
/// </summary>
public class RateUpdateRequest
{
    /// <summary>
    /// Mode and TargetRateType start at their enum value 0. Value is 0m.
    /// </summary>
    public RateUpdateMode Mode { get; set; }
    /// <summary>
    /// Empty list of products until the caller fills it.
    /// </summary>
    public List<int> ProductIds { get; set; } = new();
    public RateType TargetRateType { get; set; }
    public decimal Value { get; set; }
}

/// <summary>
/// One line of the ledger report.
/// </summary>
public class LedgerEntry
{
    /// <summary>
    /// Debit and credit amounts are separate fields, along with an IsDebit flag. No one-sidedness
    /// is enforced here.
    /// </summary>
    public decimal CreditAmount { get; set; }
    public DateTime Date { get; set; }
    public decimal DebitAmount { get; set; }
    public bool IsDebit { get; set; }
    public string Particulars { get; set; } = string.Empty;
    /// <summary>
    /// Stored, not computed by this class.
    /// </summary>
    public decimal RunningBalance { get; set; }
    public int VoucherId { get; set; }
    public string VoucherNo { get; set; } = string.Empty;
    public string VoucherType { get; set; } = string.Empty;
}

/// <summary>
/// One line of the day book report.
/// </summary>
public class DayBookEntry
{
    /// <summary>
    /// Debit and credit amounts are separate decimals.
    /// </summary>
    public string AccountName { get; set; } = string.Empty;
    public decimal CreditAmount { get; set; }
    public DateTime Date { get; set; }
    public decimal DebitAmount { get; set; }
    public string Narration { get; set; } = string.Empty;
    public int VoucherId { get; set; }
    public string VoucherNo { get; set; } = string.Empty;
    public string VoucherType { get; set; } = string.Empty;
}

/// <summary>
/// The day book lines of one voucher.
/// </summary>
public class DayBookGroup
{
    /// <summary>
    /// Starts as an empty list of lines.
    /// </summary>
    public List<DayBookEntry> Entries { get; set; } = new();
    /// <summary>
    /// GroupCredit and GroupDebit are stored, not summed from Entries.
    /// </summary>
    public decimal GroupCredit { get; set; }
    public decimal GroupDebit { get; set; }
    public string VoucherType { get; set; } = string.Empty;
}

/// <summary>
/// One line of the cash bank report.
/// </summary>
public class CashBankEntry
{
    /// <summary>
    /// Receipt and payment amounts are separate fields.
    /// </summary>
    public string CashBankAccountName { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    /// <summary>
    /// Stored flag, not derived from RunningBalance.
    /// </summary>
    public bool IsAdverseBalance { get; set; }
    public string Narration { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public decimal PaymentAmount { get; set; }
    public decimal ReceiptAmount { get; set; }
    public decimal RunningBalance { get; set; }
    public int VoucherId { get; set; }
    public string VoucherNo { get; set; } = string.Empty;
    public string VoucherType { get; set; } = string.Empty;
}

/// <summary>
/// One line of the outstanding report.
/// </summary>
public class OutstandingEntry
{
    /// <summary>
    /// AgeDays is stored alongside the AgeingBucket text. The class does not map one to the other.
    /// </summary>
    public int AgeDays { get; set; }
    public string AgeingBucket { get; set; } = string.Empty;
    public decimal BillAmount { get; set; }
    public DateTime BillDate { get; set; }
    public string BillNo { get; set; } = string.Empty;
    public int InvoiceId { get; set; }
    /// <summary>
    /// OutstandingAmount, BillAmount and PaidAmount are stored. None is computed from the others
    /// here.
    /// </summary>
    public decimal OutstandingAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    /// <summary>
    /// Stored cumulative figure. This class does not run the sum.
    /// </summary>
    public decimal CumulativeAmount { get; set; }

}

/// <summary>
/// One line of the sales register report.
/// </summary>
public class SalesRegisterEntry
{
    /// <summary>
    /// SubTotal, Discount, GSTAmount and NetTotal are independent fields here.
    /// </summary>
    public decimal Discount { get; set; }
    public decimal GSTAmount { get; set; }
    public DateTime InvoiceDate { get; set; }
    public int InvoiceId { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public decimal NetTotal { get; set; }
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public decimal SubTotal { get; set; }
}

/// <summary>
/// One line of the purchase register report.
/// </summary>
public class PurchaseRegisterEntry
{
    /// <summary>
    /// Same four stored amounts as the sales register line, with no relation enforced.
    /// </summary>
    public decimal Discount { get; set; }
    public decimal GSTAmount { get; set; }
    public DateTime InvoiceDate { get; set; }
    public int InvoiceId { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public decimal NetTotal { get; set; }
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public decimal SubTotal { get; set; }
}

/// <summary>
/// One line of the bill pending report.
/// </summary>
public class BillPendingEntry
{
    /// <summary>
    /// Account group, area, city and route are text fields defaulting to "".
    /// </summary>
    public string AccountGroup { get; set; } = string.Empty;
    /// <summary>
    /// Stored age in days. AgeingBucket is not derived from it here.
    /// </summary>
    public int AgeDays { get; set; }
    public string AgeingBucket { get; set; } = string.Empty;
    public string AreaName { get; set; } = string.Empty;
    public decimal BillAmount { get; set; }
    public DateTime BillDate { get; set; }
    public string BillNo { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public decimal CumulativeAmount { get; set; }
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    /// <summary>
    /// PendingAmount is stored, not computed as BillAmount minus ReceivedAmount.
    /// </summary>
    public decimal PendingAmount { get; set; }
    public decimal ReceivedAmount { get; set; }
    public string RouteName { get; set; } = string.Empty;
}

/// <summary>
/// One line of the product summary report.
/// </summary>
public class ProductSummaryEntry
{
    /// <summary>
    /// TotalQty and TotalFreeQty are kept separate.
    /// </summary>
    public string Pack { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public decimal TotalFreeQty { get; set; }
    public decimal TotalQty { get; set; }
}

/// <summary>
/// One line of the party summary report.
/// </summary>
public class PartySummaryEntry
{
    /// <summary>
    /// InvoiceCount is a plain int. TotalNet is not derived from TotalAmount and TotalGST here.
    /// </summary>
    public int InvoiceCount { get; set; }
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public decimal TotalGST { get; set; }
    public decimal TotalNet { get; set; }
}

/// <summary>
/// One line of the company summary report.
/// </summary>
public class CompanySummaryEntry
{
    /// <summary>
    /// ProductCount is a plain int, 0 when unset.
    /// </summary>
    public string CompanyName { get; set; } = string.Empty;
    public int ProductCount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal TotalQty { get; set; }
}

/// <summary>
/// One line of the area summary report.
/// </summary>
public class AreaSummaryEntry
{
    /// <summary>
    /// Area name defaults to "".
    /// </summary>
    public string AreaName { get; set; } = string.Empty;
    /// <summary>
    /// Invoice and party counts are separate ints.
    /// </summary>
    public int InvoiceCount { get; set; }
    public int PartyCount { get; set; }
    public decimal TotalAmount { get; set; }
}

/// <summary>
/// One line of the salesman summary report.
/// </summary>
public class SalesmanSummaryEntry
{
    /// <summary>
    /// Salesman id is a plain int, so 0 when unset.
    /// </summary>
    public int InvoiceCount { get; set; }
    public int PartyCount { get; set; }
    public int SalesmanId { get; set; }
    public string SalesmanName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
}

/// <summary>
/// One line of the sales return report.
/// </summary>
public class SalesReturnEntry
{
    /// <summary>
    /// Amount, GSTAmount and NetAmount are stored separately.
    /// </summary>
    public decimal Amount { get; set; }
    public decimal GSTAmount { get; set; }
    public decimal NetAmount { get; set; }
    public DateTime NoteDate { get; set; }
    public int NoteId { get; set; }
    public string NoteNo { get; set; } = string.Empty;
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// One line of the purchase return report.
/// </summary>
public class PurchaseReturnEntry
{
    /// <summary>
    /// Amount, GSTAmount and NetAmount are stored, with no sum enforced.
    /// </summary>
    public decimal Amount { get; set; }
    public decimal GSTAmount { get; set; }
    public decimal NetAmount { get; set; }
    public DateTime NoteDate { get; set; }
    public int NoteId { get; set; }
    public string NoteNo { get; set; } = string.Empty;
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// One line of the quotation register report.
/// </summary>
public class QuotationRegisterEntry
{
    /// <summary>
    /// GSTAmount, SubTotal and NetTotal are stored fields.
    /// </summary>
    public decimal GSTAmount { get; set; }
    public decimal NetTotal { get; set; }
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public DateTime QuotationDate { get; set; }
    public int QuotationId { get; set; }
    public string QuotationNo { get; set; } = string.Empty;
    /// <summary>
    /// Status as text, empty by default.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public decimal SubTotal { get; set; }
    /// <summary>
    /// Nullable, matching SalesQuotationDto.ValidUntilDate.
    /// </summary>
    public DateTime? ValidUntilDate { get; set; }
}

/// <summary>
/// One line of the rate comparison report.
/// </summary>
public class RateComparisonEntry
{
    /// <summary>
    /// Three discount fields here, against four on the entry line DTOs.
    /// </summary>
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    public decimal Discount3 { get; set; }
    /// <summary>
    /// Stored, not computed from Rate and the discounts here.
    /// </summary>
    public decimal EffectiveRate { get; set; }
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
}

/// <summary>
/// One line of the monthly sales comparison report.
/// </summary>
public class MonthlySalesComparisonEntry
{
    /// <summary>
    /// Difference and GrowthPercentage are stored, not derived from the two amounts.
    /// </summary>
    public decimal CurrentYearAmount { get; set; }
    public decimal Difference { get; set; }
    public decimal GrowthPercentage { get; set; }
    public string MonthName { get; set; } = string.Empty;
    /// <summary>
    /// Plain int month number. No range is checked here.
    /// </summary>
    public int MonthNumber { get; set; }
    public decimal PreviousYearAmount { get; set; }
}

/// <summary>
/// One line of the due date payable report.
/// </summary>
public class DueDatePayableEntry
{
    /// <summary>
    /// DaysOverdue is stored, not computed from DueDate.
    /// </summary>
    public decimal Amount { get; set; }
    public int DaysOverdue { get; set; }
    public DateTime DueDate { get; set; }
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
}

/// <summary>
/// One input tax credit line gathered with GSTR-1.
/// </summary>
public class GSTR1ITCEntry
{
    /// <summary>
    /// CGST, SGST and IGST amounts are stored separately.
    /// </summary>
    public decimal CGSTAmount { get; set; }
    public string GSTIN { get; set; } = string.Empty;
    public decimal IGSTAmount { get; set; }
    /// <summary>
    /// ITCAvailability and Section are free text, empty by default.
    /// </summary>
    public string ITCAvailability { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public decimal SGSTAmount { get; set; }
    public string Section { get; set; } = string.Empty;
    public decimal TaxableAmount { get; set; }
}

/// <summary>
/// One line of a sales order entry.
/// </summary>
public class SalesOrderItemDto
{
    /// <summary>
    /// Nullable batch number and expiry date, so an order line need not name a batch.
    /// </summary>
    public string? BatchNo { get; set; }
    public decimal ClaimFreeQty { get; set; }
    /// <summary>
    /// Defaults to 1m, like the other line DTOs, rather than decimal's 0.
    /// </summary>
    public decimal ConversionFactor { get; set; } = 1m;
    /// <summary>
    /// Four discount fields, each 0m unless set.
    /// </summary>
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    public decimal Discount3 { get; set; }
    public decimal Discount4 { get; set; }
    public decimal EffectivePurchaseRate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal FreeQty { get; set; }
    public decimal GSTRate { get; set; }
    /// <summary>
    /// Defaults to false.
    /// </summary>
    public bool IsSchemeClaim { get; set; }
    public decimal Mrp { get; set; }
    public decimal NetPurchaseRate { get; set; }
    public int ProductId { get; set; }
    public decimal Ptr { get; set; }
    public decimal PurchaseRate { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal SaleRate1 { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    /// <summary>
    /// A plain int, not an enum, so any integer is accepted and unset reads 0.
    /// </summary>
    public int SchemeApplicationMode { get; set; }
    /// <summary>
    /// The scheme free, despatch-free, discount and qty values are stored as given. None is
    /// computed here.
    /// </summary>
    public decimal SchemeDespatchFreeQty { get; set; }
    public decimal SchemeDiscountAmount { get; set; }
    public decimal SchemeFreeQty { get; set; }
    public decimal SchemeQty { get; set; }
}

/// <summary>
/// One line of a purchase order entry.
/// </summary>
public class PurchaseOrderItemDto
{
    /// <summary>
    /// Nullable batch and expiry, as on the sales order line.
    /// </summary>
    public string? BatchNo { get; set; }
    public decimal ClaimFreeQty { get; set; }
    /// <summary>
    /// Defaults to 1m rather than 0.
    /// </summary>
    public decimal ConversionFactor { get; set; } = 1m;
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    public decimal Discount3 { get; set; }
    public decimal Discount4 { get; set; }
    public decimal EffectivePurchaseRate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal FreeQty { get; set; }
    public decimal GSTRate { get; set; }
    /// <summary>
    /// Starts as an empty list of indent ids for the line.
    /// </summary>
    public List<int> IndentIds { get; set; } = new();
    public bool IsSchemeClaim { get; set; }
    public decimal Mrp { get; set; }
    public decimal NetPurchaseRate { get; set; }
    public int ProductId { get; set; }
    /// <summary>
    /// PurchaseRate, NetPurchaseRate and EffectivePurchaseRate are three independent decimals.
    /// </summary>
    public decimal PurchaseRate { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal SaleRate1 { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    /// <summary>
    /// Plain int, 0 when unset, with no enum constraint.
    /// </summary>
    public int SchemeApplicationMode { get; set; }
    public decimal SchemeDespatchFreeQty { get; set; }
    public decimal SchemeDiscountAmount { get; set; }
    public decimal SchemeFreeQty { get; set; }
    public decimal SchemeQty { get; set; }
}

/// <summary>
/// One line of a sales quotation entry.
/// </summary>
public class SalesQuotationItemDto
{
    /// <summary>
    /// Nullable batch and expiry.
    /// </summary>
    public string? BatchNo { get; set; }
    public decimal ClaimFreeQty { get; set; }
    /// <summary>
    /// Defaults to 1m, as on the order lines.
    /// </summary>
    public decimal ConversionFactor { get; set; } = 1m;
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    public decimal Discount3 { get; set; }
    public decimal Discount4 { get; set; }
    public decimal EffectivePurchaseRate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal FreeQty { get; set; }
    public decimal GSTRate { get; set; }
    public bool IsSchemeClaim { get; set; }
    public decimal Mrp { get; set; }
    public decimal NetPurchaseRate { get; set; }
    public int ProductId { get; set; }
    /// <summary>
    /// Ptr is present here and on the sales order line, but not on the purchase order line.
    /// </summary>
    public decimal Ptr { get; set; }
    public decimal PurchaseRate { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal SaleRate1 { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    /// <summary>
    /// Plain int, so any value is accepted and unset reads 0.
    /// </summary>
    public int SchemeApplicationMode { get; set; }
    public decimal SchemeDespatchFreeQty { get; set; }
    public decimal SchemeDiscountAmount { get; set; }
    public decimal SchemeFreeQty { get; set; }
    public decimal SchemeQty { get; set; }
}

/// <summary>
/// One flattened day book line shown in the grid.
/// </summary>
public class DayBookGridRow
{
    /// <summary>
    /// Same fields as DayBookEntry but a separate type, so a change to one is not carried into the
    /// other.
    /// </summary>
    public string AccountName { get; set; } = string.Empty;
    public decimal CreditAmount { get; set; }
    public DateTime Date { get; set; }
    public decimal DebitAmount { get; set; }
    public string Narration { get; set; } = string.Empty;
    public int VoucherId { get; set; }
    public string VoucherNo { get; set; } = string.Empty;
    public string VoucherType { get; set; } = string.Empty;
}
