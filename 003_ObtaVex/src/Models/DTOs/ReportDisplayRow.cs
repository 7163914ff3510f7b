/*
 * Holds one report grid row as a flat, mutable set of auto-properties. No property is computed
 * from another, and nothing checks that related values agree, so whatever builds a row must set
 * each linked value itself. Unset members keep their defaults: empty string for non-nullable text,
 * null for nullable members, zero for numbers, false for flags, and the zero value for the two
 * enum properties. Several similarly named members are separate storage, so a column bound to one
 * never sees a value written to another.
 */
using ObtaVex.Services;

namespace ObtaVex.Models.DTOs;

/// <summary>
/// One row of a report grid: data, heading, spacer or total (RowKind). Each report fills the columns it shows.
/// </summary>
public class ReportDisplayRow
{
    public string AccountEffectText { get; set; } = string.Empty;
    public string? AccountGroup { get; set; }
    public decimal AddlStk { get; set; }
    public string Address { get; set; } = string.Empty;
    public decimal AdjustStk { get; set; }
    public decimal AdjustedAmount { get; set; }
    public decimal AdjustedFreeQty { get; set; }
    public decimal AdjustedQty { get; set; }
    public decimal AdjustmentAmount { get; set; }
    public BillSettlementDocumentKind AdjustmentDocumentKind { get; set; }
    /// <summary>
    /// AgeDays and AgeingBucket are set independently. Nothing here derives the bucket from the day
    /// count, so a row with AgeDays 0 can still carry any bucket or none.
    /// </summary>
    public int AgeDays { get; set; }
    public string? AgeingBucket { get; set; }
    public string AppliesTo { get; set; } = string.Empty;
    /// <summary>
    /// Area is non-nullable text that starts empty, while AreaName is nullable and starts null.
    /// They are separate values, as are Route and RouteName.
    /// </summary>
    public string Area { get; set; } = string.Empty;
    public string? AreaName { get; set; }
    /// <summary>
    /// The party-order integers for area, city and route, like PartyDisplayOrder, start at 0, so
    /// every row whose order is never set holds the same value 0.
    /// </summary>
    public int AreaPartyOrder { get; set; }
    public decimal Balance { get; set; }
    /// <summary>
    /// The debit flag is stored apart from Balance and is not derived from its sign here, so code
    /// that sets one must also set the other.
    /// </summary>
    public bool BalanceIsDebit { get; set; }
    public string BankAccountNo { get; set; } = string.Empty;
    public string BankIfsc { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public decimal BatchEpr { get; set; }
    public decimal BatchMrp { get; set; }
    public string? BatchNo { get; set; }
    public decimal BatchNpr { get; set; }
    public decimal BatchPtr { get; set; }
    public decimal BatchPts { get; set; }
    public decimal BillAmount { get; set; }
    public DateTime? BillDate { get; set; }
    /// <summary>
    /// BillNo (nullable, starts null) and BillNumber (non-nullable, starts empty) are two separate
    /// fields, and a column bound to one shows nothing written to the other.
    /// </summary>
    public string? BillNo { get; set; }
    public string BillNumber { get; set; } = string.Empty;
    public string BillType { get; set; } = string.Empty;
    public decimal CGSTAmount { get; set; }
    public string CalculationMode { get; set; } = string.Empty;
    public decimal CashAmount { get; set; }
    public int CashBillCount { get; set; }
    public string? Category { get; set; }
    public string ChequeNo { get; set; } = string.Empty;
    public string? City { get; set; }
    public int CityPartyOrder { get; set; }
    public DateTime? ClosedOn { get; set; }
    /// <summary>
    /// ClosingAmount, ClosingAmt and ClosingStock are three independent decimals, and this class
    /// copies none of them into another.
    /// </summary>
    public decimal ClosingAmount { get; set; }
    public decimal ClosingAmt { get; set; }
    public decimal ClosingFreeQty { get; set; }
    public decimal ClosingQty { get; set; }
    public decimal ClosingStock { get; set; }
    public decimal ClsNILAmt { get; set; }
    public decimal ClsNILQty { get; set; }
    public string Code { get; set; } = string.Empty;
    public string CompanyDivision { get; set; } = string.Empty;
    public int CompanyDivisionId { get; set; }
    public string? CompanyDivisionName { get; set; }
    public string? CompanyName { get; set; }
    public decimal Consumption { get; set; }
    /// <summary>
    /// CostUnknown starts false and is independent of CostValue, so a CostValue of 0 does not by
    /// itself show whether the cost was missing.
    /// </summary>
    public bool CostUnknown { get; set; }
    public decimal CostValue { get; set; }
    public decimal CreditAmount { get; set; }
    public int CreditBillCount { get; set; }
    public decimal CumulativeAmount { get; set; }
    public string CycleDay { get; set; } = string.Empty;
    /// <summary>
    /// Date, DocumentDate and BillDate are all nullable and start null, and each is set on its own.
    /// </summary>
    public DateTime? Date { get; set; }
    public int DaysToExpiry { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal DefaultGstRate { get; set; }
    public decimal DefaultRate { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Designation { get; set; } = string.Empty;
    public decimal DespatchAmount { get; set; }
    public decimal DespatchFreeQty { get; set; }
    public decimal DespatchQty { get; set; }
    public decimal Disc1 { get; set; }
    public decimal Disc2 { get; set; }
    public decimal Discount { get; set; }
    public decimal Discount1 { get; set; }
    public string DispatchStatus { get; set; } = string.Empty;
    public string DispatchThrough { get; set; } = string.Empty;
    public decimal DisplayRate { get; set; }
    public string? DivisionCode { get; set; }
    public string? DivisionName { get; set; }
    public string DoctorName { get; set; } = string.Empty;
    public DateTime? DocumentDate { get; set; }
    public int DocumentId { get; set; }
    public string? DocumentNo { get; set; }
    public string DrugLicenseNo { get; set; } = string.Empty;
    public string DrugSalt { get; set; } = string.Empty;
    public decimal EPRValue { get; set; }
    public string EffectName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// EndDate and StartDate are non-nullable, so an unset value reads as DateTime.MinValue rather
    /// than null.
    /// </summary>
    public DateTime EndDate { get; set; }
    public string? EntryType { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal FreeAmount { get; set; }
    public decimal FreeQty { get; set; }
    public string Frequency { get; set; } = string.Empty;
    public decimal GSTAmount { get; set; }
    public string GSTIN { get; set; } = string.Empty;
    public decimal GSTRate { get; set; }
    public decimal GrossProfit { get; set; }
    public string? GroupLabel { get; set; }
    public string GstApplicableText { get; set; } = string.Empty;
    public string GstCode { get; set; } = string.Empty;
    /// <summary>
    /// Gstin and GSTIN differ only in case, but C# treats them as two properties, each starting
    /// empty. A binding by name reaches only the one it spells.
    /// </summary>
    public string Gstin { get; set; } = string.Empty;
    /// <summary>
    /// Hsn and HsnCode are likewise two separate strings.
    /// </summary>
    public string Hsn { get; set; } = string.Empty;
    public string HsnCode { get; set; } = string.Empty;
    public decimal IGSTAmount { get; set; }
    /// <summary>
    /// IsGroup and IsHeader are plain flags held apart from RowKind, and nothing in this class
    /// keeps them in step with it.
    /// </summary>
    public bool IsGroup { get; set; }
    public bool IsHeader { get; set; }
    public bool IsMergedReturnLine { get; set; }
    public bool IsUnsettledEntry { get; set; }
    public decimal Issued { get; set; }
    public string? ItemCategory { get; set; }
    public string? ItemGroup { get; set; }
    /// <summary>
    /// ItemId is nullable and starts null, while ProductId is a plain int that reads 0 when unset,
    /// so "no item" looks different in the two.
    /// </summary>
    public int? ItemId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public DateTime? JoinDate { get; set; }
    public DateTime? LeftDate { get; set; }
    public int Level { get; set; }
    public string LevySignName { get; set; } = string.Empty;
    public int LineNo { get; set; }
    public decimal MRP { get; set; }
    public decimal MRPValue { get; set; }
    public string MainCompany { get; set; } = string.Empty;
    public string MappedRoles { get; set; } = string.Empty;
    public decimal MaxStock { get; set; }
    public decimal MinStock { get; set; }
    public string Mobile { get; set; } = string.Empty;
    /// <summary>
    /// Mrp and MRP differ only in case and are separate decimals, and both are apart from BatchMrp;
    /// setting one leaves the others at 0.
    /// </summary>
    public decimal Mrp { get; set; }
    public decimal NPR { get; set; }
    public decimal NPRValue { get; set; }
    public string Name { get; set; } = string.Empty;
    public string NatureName { get; set; } = string.Empty;
    public decimal NetTotal { get; set; }
    public decimal Opening { get; set; }
    public decimal OpeningAmount { get; set; }
    public decimal OpeningFreeQty { get; set; }
    public decimal OpeningQty { get; set; }
    public string OppositeAccount { get; set; } = string.Empty;
    public decimal OrderAmount { get; set; }
    public decimal OrderQty { get; set; }
    public decimal OutstandingAmount { get; set; }
    public decimal PRValue { get; set; }
    public string? Pack { get; set; }
    public string Packing { get; set; } = string.Empty;
    public int PadLength { get; set; }
    public decimal PaidAmount { get; set; }
    public string ParentName { get; set; } = string.Empty;
    public string? Particulars { get; set; }
    public string PartyAddress { get; set; } = string.Empty;
    public int PartyDisplayOrder { get; set; }
    public int PartyId { get; set; }
    /// <summary>
    /// PartyName is nullable and starts null, while PartyOrUnitName is a separate non-nullable
    /// string that starts empty.
    /// </summary>
    public string? PartyName { get; set; }
    public string PartyOrUnitName { get; set; } = string.Empty;
    public string PatientCode { get; set; } = string.Empty;
    public string PatientMobile { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string PatientPlace { get; set; } = string.Empty;
    /// <summary>
    /// Pay1 to Pay5 are five independent decimal slots that start at 0, and this class gives them
    /// no labels.
    /// </summary>
    public decimal Pay1 { get; set; }
    public decimal Pay2 { get; set; }
    public decimal Pay3 { get; set; }
    public decimal Pay4 { get; set; }
    public decimal Pay5 { get; set; }
    public string Phone { get; set; } = string.Empty;
    public string PhoneAll { get; set; } = string.Empty;
    public string Pincode { get; set; } = string.Empty;
    public string PlaceOfSupply { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public string PrimaryUnit { get; set; } = string.Empty;
    public string PrintAs { get; set; } = string.Empty;
    public string? ProductCode { get; set; }
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
    public decimal ProfitPercent { get; set; }
    public decimal PurchaseAmount { get; set; }
    public decimal PurchaseFreeQty { get; set; }
    public decimal PurchaseQty { get; set; }
    public decimal PurchaseReturnFreeQty { get; set; }
    public decimal PurchaseReturnQty { get; set; }
    public decimal Qty { get; set; }
    public string Rack { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public string ReadOnlyText { get; set; } = string.Empty;
    public decimal Received { get; set; }
    public decimal ReceivedAmount { get; set; }
    public decimal ReceivedFreeQty { get; set; }
    public decimal ReceivedQty { get; set; }
    public string Remarks { get; set; } = string.Empty;
    public decimal ReorderLevel { get; set; }
    public string RetailSeriesText { get; set; } = string.Empty;
    public string Route { get; set; } = string.Empty;
    public string? RouteName { get; set; }
    public int RoutePartyOrder { get; set; }
    public ReportRowKind RowKind { get; set; }
    public decimal RunningBalance { get; set; }
    public decimal SGSTAmount { get; set; }
    public decimal SaleAmount { get; set; }
    public decimal SaleRate { get; set; }
    public decimal SaleRet { get; set; }
    public decimal SaleRetAmt { get; set; }
    public decimal SaleValue { get; set; }
    public decimal SalesFreeQty { get; set; }
    public decimal SalesQty { get; set; }
    public decimal SalesReturnFreeQty { get; set; }
    public decimal SalesReturnQty { get; set; }
    public string? SalesmanName { get; set; }
    public decimal SecondaryConversion { get; set; }
    public string SecondaryUnit { get; set; } = string.Empty;
    public string SectionStyle { get; set; } = string.Empty;
    public string Shelf { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public decimal Shortage { get; set; }
    public bool ShowDivisionHeading { get; set; }
    public string SourceType { get; set; } = string.Empty;
    /// <summary>
    /// SrNo and LineNo are separate integers that both start at 0, and nothing in the class numbers
    /// the rows.
    /// </summary>
    public int SrNo { get; set; }
    public DateTime StartDate { get; set; }
    public int StartNumber { get; set; }
    public string StateName { get; set; } = string.Empty;
    public string StatementLineType { get; set; } = string.Empty;
    public string StatementName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string StockEffectText { get; set; } = string.Empty;
    public string StockOnlyText { get; set; } = string.Empty;
    public decimal StockValue { get; set; }
    public decimal SubTotal { get; set; }
    public string Suffix { get; set; } = string.Empty;
    public string SystemAccount { get; set; } = string.Empty;
    public string TaxName { get; set; } = string.Empty;
    public decimal TaxRate { get; set; }
    public decimal TaxableAmount { get; set; }
    /// <summary>
    /// VoucherNo and VoucherType are nullable and start null, unlike most text here, which starts
    /// empty.
    /// </summary>
    public string? VoucherNo { get; set; }
    public string? VoucherType { get; set; }
    /// <summary>
    /// Batch and Expiry are text, separate from BatchNo and the nullable ExpiryDate. A row may
    /// carry either form, and nothing here converts between them.
    /// </summary>
    public string? Batch { get; set; }
    public string? Expiry { get; set; }
    /// <summary>
    /// OpeningStock is its own decimal, separate from Opening, OpeningQty and OpeningAmount, and
    /// like them it starts at 0.
    /// </summary>
    public decimal OpeningStock { get; set; }
    public decimal PurRetQty { get; set; }
    public decimal ScrapQty { get; set; }
    public decimal AdjPlusQty { get; set; }
    public decimal AdjMinusQty { get; set; }
    public decimal COQty { get; set; }
    public decimal CRQty { get; set; }
    /// <summary>
    /// ComparedClosingStock is independent of ClosingStock, so any comparison between the two is
    /// left to the code that fills the row.
    /// </summary>
    public decimal ComparedClosingStock { get; set; }
    public decimal TotalLedgerClosing { get; set; }
    /// <summary>
    /// SignedRunningBalance and RunningBalance are stored separately, and this class computes
    /// neither from the other or from BalanceIsDebit.
    /// </summary>
    public decimal SignedRunningBalance { get; set; }
}
