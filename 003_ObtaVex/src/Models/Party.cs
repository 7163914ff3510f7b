/*
 * Account record used for customers, suppliers and other ledgers. It carries identity and address
 * fields, optional keys with matching navigation properties for location, grouping, salesman and
 * delivery man, tax and licence numbers, and contact and messaging details. It also holds
 * customer-app login data, billing defaults and credit terms, and stored balance totals.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class Party
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string Code { get; set; } = string.Empty;
    [MaxLength(50)] public string? LegacyCode { get; set; }
    [Required, MaxLength(200)] public string Name { get; set; } = string.Empty;
    [MaxLength(50)] public string? ReferenceNumber { get; set; }
    [MaxLength(200)] public string? PrintName { get; set; }
    [MaxLength(200)] public string? AddressLine1 { get; set; }
    [MaxLength(200)] public string? AddressLine2 { get; set; }
    [MaxLength(200)] public string? AddressLine3 { get; set; }
    /// <summary>
    /// A single free-text address kept alongside the three structured address lines. This class
    /// does not derive one from the others.
    /// </summary>
    [MaxLength(500)] public string? Address { get; set; }
    /// <summary>
    /// Each optional key pairs with the navigation property of the same name below, and is null
    /// when unlinked.
    /// </summary>
    public int? StateId { get; set; }
    public int? CityId { get; set; }
    public int? AreaId { get; set; }
    public int? RootId { get; set; }
    public int? LedgerAccountGroupId { get; set; }
    public int? CategoryId { get; set; }
    public int? SalesmanId { get; set; }
    [MaxLength(10)] public string? PinCode { get; set; }
    [MaxLength(15)] public string? GSTIN { get; set; }
    [MaxLength(30)] public string? DrugLicenseNumber { get; set; }
    [MaxLength(20)] public string? PanNumber { get; set; }
    /// <summary>
    /// Phone, Phone1 and Phone2 are separate fields next to Mobile, and nothing here picks between
    /// them.
    /// </summary>
    [MaxLength(20)] public string? AadhaarNumber { get; set; }
    [MaxLength(20)] public string? Mobile { get; set; }
    public bool WhatsAppOptIn { get; set; }
    /// <summary>
    /// Set alongside WhatsAppOptIn and stored as UTC, unlike CreatedDate, which uses local time.
    /// </summary>
    public DateTime? WhatsAppOptInUtc { get; set; }
    public bool CustomerAppEnabled { get; set; }
    /// <summary>
    /// Only a hash and its salt are stored for the customer-app PIN, never the PIN itself.
    /// </summary>
    [MaxLength(100)] public string? CustomerAppPinHash { get; set; }
    [MaxLength(100)] public string? CustomerAppPinSalt { get; set; }
    [MaxLength(20)] public string? Phone1 { get; set; }
    [MaxLength(20)] public string? Phone2 { get; set; }
    [MaxLength(20)] public string? Phone { get; set; }
    [MaxLength(30)] public string? DrugLicenseNumber2 { get; set; }
    [MaxLength(30)] public string? FssaiNumber { get; set; }
    [MaxLength(100)] public string? ContactPerson { get; set; }
    [MaxLength(500)] public string? Remark { get; set; }
    [MaxLength(500)] public string? Email { get; set; }
    public int? DeliveryManId { get; set; }
    [MaxLength(50)] public string? TelegramChatId { get; set; }
    [MaxLength(80)] public string? TelegramUsername { get; set; }
    /// <summary>
    /// New parties default to credit billing.
    /// </summary>
    public BillType DefaultBillType { get; set; } = BillType.Credit;
    public BalanceType BalanceType { get; set; }
    public RateType DefaultRateType { get; set; }
    public GstStatus GstStatus { get; set; }
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    public decimal InterestRate { get; set; }
    public decimal DepreciationRate { get; set; }
    public decimal CapitalSharePercent { get; set; }
    /// <summary>
    /// CreditDays and CreditLimit sit next to OutstandingControl, but nothing in this class applies
    /// them.
    /// </summary>
    public int CreditDays { get; set; }
    public decimal CreditLimit { get; set; }
    public OutstandingControl OutstandingControl { get; set; }
    /// <summary>
    /// The balance figures are stored values. This class does not keep ClosingBalance equal to
    /// OpeningBalance plus debits minus credits.
    /// </summary>
    public decimal OpeningBalance { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal ClosingBalance { get; set; }
    public bool IsActive { get; set; } = true;
    [MaxLength(500)] public string? Description { get; set; }
    /// <summary>
    /// Marks accounts that the system itself uses, as opposed to ones a user entered.
    /// </summary>
    public bool IsSystemAccount { get; set; }
    public int DisplayOrder { get; set; }
    /// <summary>
    /// Separate sort keys let the same party take a different order in area, route and city
    /// listings.
    /// </summary>
    public int AreaDisplayOrder { get; set; }
    public int RouteDisplayOrder { get; set; }
    public int CityDisplayOrder { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }

    public virtual State? State { get; set; }
    public virtual City? City { get; set; }
    public virtual Area? Area { get; set; }
    public virtual Root? Root { get; set; }
    public virtual LedgerAccountGroup? LedgerAccountGroup { get; set; }
    public virtual Category? Category { get; set; }
    public virtual Salesman? Salesman { get; set; }
    public virtual DeliveryMan? DeliveryMan { get; set; }
}
