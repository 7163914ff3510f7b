/*
 * Plain serializable classes for the mobile API's requests and replies, plus one helper that maps
 * provider names. Five push requests carry catalog, ledger, outstanding, user and purchase history
 * data, and each one carries a ClientCode and a PushedAtUtc. SyncPushResult holds one counter for
 * each of those kinds of data. A WhatsApp send is described by WhatsAppSendRequest and wrapped
 * with an id and a provider in WhatsAppDeliveryRequest, while the remaining WhatsApp classes carry
 * statuses and replies. Lists start empty and required strings start as empty strings, so a newly
 * built object holds no null list.
 */
namespace ObtaVex.MobileContracts;

// Requests and responses of the hosted mobile API (sync, login, order intake and WhatsApp delivery),
// shared by ObtaVex and ObtaVex.ServiceHost.

public sealed class LoginRequest
{
    /// <summary>
    /// ClientCode sits beside the credentials, so one login names both the client and the user.
    /// </summary>
    public string ClientCode { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public sealed class LoginResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Token and ExpiresAtUtc are nullable, so a reply can carry a Message with neither of them.
    /// </summary>
    public string? Token { get; set; }
    /// <summary>
    /// Named as UTC, but a DateTime does not carry that itself; its Kind after a round trip depends
    /// on the serializer.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; set; }
    public string? Message { get; set; }
}

public sealed class SyncPushResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// One counter per kind of pushed list: parties, products and batches match CatalogPushRequest,
    /// and the others match the ledger, outstanding, user and purchase history requests.
    /// </summary>
    public int PartiesUpserted { get; set; }
    public int ProductsUpserted { get; set; }
    public int BatchesUpserted { get; set; }
    public int LedgerUpserted { get; set; }
    public int OutstandingUpserted { get; set; }
    public int UsersUpserted { get; set; }
    public int PurchaseLinesUpserted { get; set; }
}

public sealed class PartyDto
{
    public int LocalPartyId { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Mobile { get; set; }
    public string? Address { get; set; }
    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public string? DrugLicense { get; set; }
    /// <summary>
    /// Place names travel as text next to their nullable local ids, so a party can carry a city
    /// name with no id, or the other way round.
    /// </summary>
    public string? City { get; set; }
    public string? PinCode { get; set; }
    public string? Area { get; set; }
    public string? Route { get; set; }
    public int? LocalCityId { get; set; }
    public int? LocalAreaId { get; set; }
    public int? LocalRouteId { get; set; }
    public bool IsActive { get; set; }
}

public sealed class ProductCatalogDto
{
    public int LocalProductId { get; set; }
    public string? Code { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string? Pack { get; set; }
    public string? CompanyShort { get; set; }
    public string? PrimaryUnit { get; set; }
    public string? SecondaryUnit { get; set; }
    public decimal SecondaryConversion { get; set; }
    public decimal Mrp { get; set; }
    /// <summary>
    /// Four numbered sale rates per product; BatchCatalogDto repeats them, so a batch can carry its
    /// own.
    /// </summary>
    public decimal SaleRate1 { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    public decimal ClosingQty { get; set; }
    public bool IsActive { get; set; }
}

public sealed class BatchCatalogDto
{
    public int LocalBatchId { get; set; }
    /// <summary>
    /// Joins the batch to ProductCatalogDto.LocalProductId in the same push.
    /// </summary>
    public int LocalProductId { get; set; }
    public string? BatchNo { get; set; }
    /// <summary>
    /// A full date here, whereas OutstandingBillLineDto carries expiry as text.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
    public decimal Mrp { get; set; }
    public decimal SaleRate1 { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    public decimal ClosingQty { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>The firm's letterhead as the mobile app prints it on shared bills.</summary>
public sealed class FirmPrintSnapshotDto
{
    /// <summary>
    /// The same snapshot type appears on CatalogPushRequest, OutstandingPushRequest and each
    /// OutstandingBillDto, so a single bill can carry its own letterhead.
    /// </summary>
    public string? Name { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? PinCode { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public string? DrugLicense1 { get; set; }
    public string? DrugLicense2 { get; set; }
}

public sealed class CatalogPushRequest
{
    public string ClientCode { get; set; } = string.Empty;
    public DateTime PushedAtUtc { get; set; }
    public List<PartyDto> Parties { get; set; } = [];
    public List<ProductCatalogDto> Products { get; set; } = [];
    public List<BatchCatalogDto> Batches { get; set; } = [];
    /// <summary>
    /// BatchLabel and the three Show flags are set once per push, not per product.
    /// </summary>
    public string? BatchLabel { get; set; }
    public bool ShowBatchOnMobile { get; set; }
    public bool ShowExpiryOnMobile { get; set; }
    public bool ShowMrpOnMobile { get; set; }
    public FirmPrintSnapshotDto? Firm { get; set; }
}

public sealed class LedgerEntryDto
{
    public int LocalPostingId { get; set; }
    public int LocalPartyId { get; set; }
    public string PartyCode { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public DateTime PostingDate { get; set; }
    public string? VoucherType { get; set; }
    public int? VoucherId { get; set; }
    public string? VoucherNo { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    /// <summary>
    /// The balance after this entry is sent ready-made, alongside the separate debit and credit
    /// amounts.
    /// </summary>
    public decimal RunningBalance { get; set; }
    public string? Narration { get; set; }
}

public sealed class LedgerPushRequest
{
    public string ClientCode { get; set; } = string.Empty;
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public DateTime PushedAtUtc { get; set; }
    /// <summary>
    /// ReplaceExisting, IsFinalChunk and ChunkNumber let one FromDate to ToDate range go out as
    /// several requests, with the last one flagged as final.
    /// </summary>
    public bool ReplaceExisting { get; set; }
    public bool IsFinalChunk { get; set; }
    public int ChunkNumber { get; set; }
    public List<LedgerEntryDto> Entries { get; set; } = [];
}

public sealed class OutstandingDto
{
    public int LocalPartyId { get; set; }
    public string? PartyCode { get; set; }
    public string PartyName { get; set; } = string.Empty;
    /// <summary>
    /// LedgerBalance and OutstandingAmount are two separate values, and nothing here derives one
    /// from the other.
    /// </summary>
    public decimal LedgerBalance { get; set; }
    public decimal OutstandingAmount { get; set; }
    /// <summary>
    /// Each entry carries its own as-of date next to the one on OutstandingPushRequest.
    /// </summary>
    public DateTime AsOfDate { get; set; }
}

public sealed class OutstandingBillLineDto
{
    public int LineNo { get; set; }
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
    public string? Pack { get; set; }
    public decimal Mrp { get; set; }
    public string? BatchNo { get; set; }
    /// <summary>
    /// Expiry as preformatted text, such as month and year, not as a DateTime.
    /// </summary>
    public string? ExpiryMonthYear { get; set; }
    public string? HsnCode { get; set; }
    public string? ManufacturerCode { get; set; }
    public decimal Quantity { get; set; }
    public decimal FreeQty { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal GstPercent { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal GstAmount { get; set; }
}

public sealed class OutstandingBillDto
{
    public string? SourceDocumentNo { get; set; }
    public string? DocumentType { get; set; }
    public int SourceDocumentId { get; set; }
    public int PartyId { get; set; }
    public decimal BillAmount { get; set; }
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// BillAmount, PaidAmount and OutstandingAmount are all carried, and no property here computes
    /// the balance from the other two.
    /// </summary>
    public decimal OutstandingAmount { get; set; }
    public DateTime DocumentDate { get; set; }
    public DateTime? DueDate { get; set; }
    public string? BillType { get; set; }
    public decimal GrossAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal GstAmount { get; set; }
    public decimal NetTotal { get; set; }
    /// <summary>
    /// Party details are copied flat onto each bill rather than referenced by PartyId alone.
    /// </summary>
    public string? PartyName { get; set; }
    public string? PartyCode { get; set; }
    public string? PartyAddress { get; set; }
    public string? PartyCity { get; set; }
    public string? PartyPin { get; set; }
    public string? PartyMobile { get; set; }
    public string? PartyGstin { get; set; }
    public string? PartyPan { get; set; }
    public string? PartyDl { get; set; }
    public FirmPrintSnapshotDto? Firm { get; set; }
    public List<OutstandingBillLineDto> Items { get; set; } = [];
}

public sealed class OutstandingPushRequest
{
    public string ClientCode { get; set; } = string.Empty;
    public DateTime AsOfDate { get; set; }
    public DateTime PushedAtUtc { get; set; }
    public FirmPrintSnapshotDto? Firm { get; set; }
    public List<OutstandingDto> Entries { get; set; } = [];
    public List<OutstandingBillDto> Bills { get; set; } = [];
}

public sealed class MobileUserSyncDto
{
    public int? LocalUserId { get; set; }
    public int? LocalPartyId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    /// <summary>
    /// The password travels as a hash and salt pair; this type has no plain password field.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;
    public string PasswordSalt { get; set; } = string.Empty;
    public string? Role { get; set; }
    public bool IsActive { get; set; }
    public bool ShowRate { get; set; }
    public bool ShowMrp { get; set; }
    /// <summary>
    /// Party ids linked to this user, with an empty list as the default.
    /// </summary>
    public List<int> AssignedPartyIds { get; set; } = [];
}

public sealed class MobileUserPushRequest
{
    public string ClientCode { get; set; } = string.Empty;
    public DateTime PushedAtUtc { get; set; }
    public List<MobileUserSyncDto> Users { get; set; } = [];
}

public sealed class PartyPurchaseLineDto
{
    public int LocalPartyId { get; set; }
    /// <summary>
    /// YearStart is an int, not a date, and is kept with the local invoice and line ids of the
    /// purchase.
    /// </summary>
    public int YearStart { get; set; }
    public int LocalInvoiceId { get; set; }
    public int LocalLineId { get; set; }
    public string BillNo { get; set; } = string.Empty;
    public DateTime BillDate { get; set; }
    public int LocalProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? Pack { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
}

public sealed class PurchaseHistoryPushRequest
{
    public string ClientCode { get; set; } = string.Empty;
    public DateTime PushedAtUtc { get; set; }
    public bool ReplaceExisting { get; set; }
    public List<PartyPurchaseLineDto> Lines { get; set; } = [];
}

/// <summary>The WhatsApp providers that the settings screens offer.</summary>
public static class WhatsAppProviders
{
    public const string Meta = "Meta";
    public const string Baileys = "Baileys";
    public const string Manual = "Manual";

    /// <summary>One of Meta, Baileys or Manual, matched without case; anything else is Meta, the default.</summary>
    public static string Normalize(string? provider)
    {
        // Trims and compares ignoring case: " baileys " gives Baileys, while null, blank or any
        // unknown name gives Meta.
        var value = provider?.Trim();
        if (string.Equals(value, Baileys, StringComparison.OrdinalIgnoreCase)) return Baileys;
        if (string.Equals(value, Manual, StringComparison.OrdinalIgnoreCase)) return Manual;
        return Meta;
    }
}

public sealed class WhatsAppSendRequest
{
    public string ClientCode { get; set; } = string.Empty;
    public string ToPhone { get; set; } = string.Empty;
    /// <summary>
    /// Text, the template fields and a Base64 document with its file name are all optional slots on
    /// one request.
    /// </summary>
    public string? TextBody { get; set; }
    public string? TemplateName { get; set; }
    public string? TemplateLanguage { get; set; }
    public List<string> TemplateBodyParameters { get; set; } = [];
    public string? DocumentBase64 { get; set; }
    public string? DocumentFileName { get; set; }
}

public sealed class WhatsAppDeliveryRequest
{
    public Guid DeliveryId { get; set; }
    /// <summary>
    /// Defaults to Meta and to a fresh, empty send request, so neither is null on a new instance.
    /// </summary>
    public string Provider { get; set; } = WhatsAppProviders.Meta;
    public WhatsAppSendRequest Content { get; set; } = new();
}

public sealed class WhatsAppSendResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

public sealed class WhatsAppDeliveryStatus
{
    public Guid DeliveryId { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string? Provider { get; set; }
    /// <summary>
    /// State is free text, not an enum, as are Provider and Detail.
    /// </summary>
    public string? State { get; set; }
    public string? ToPhone { get; set; }
    public string? FileName { get; set; }
    public string? Detail { get; set; }
}

public sealed class WhatsAppGatewayStatus
{
    public bool Success { get; set; }
    public bool IsConnected { get; set; }
    public string? State { get; set; }
    public string? DisplayPhone { get; set; }
    /// <summary>
    /// QrCode is plain text, and this type does not fix its format.
    /// </summary>
    public string? QrCode { get; set; }
    public string? Message { get; set; }
}

public sealed class WhatsAppConnectionStatusResponse
{
    public bool Success { get; set; }
    public bool IsConnected { get; set; }
    public bool IsSharedSender { get; set; }
    public string? ClientCode { get; set; }
    public string? DisplayPhone { get; set; }
    public string? PhoneNumberId { get; set; }
    public string? WabaId { get; set; }
    public DateTime? ConnectedUtc { get; set; }
    public string? LastError { get; set; }
    public string? Message { get; set; }
}

public sealed class WhatsAppEmbeddedSignupStartResponse
{
    public bool Success { get; set; }
    public string? SignupUrl { get; set; }
    public string? Message { get; set; }
}

public sealed class WhatsAppInboundInboxItemDto
{
    /// <summary>
    /// Id is a long, unlike the int ids of the sync DTOs.
    /// </summary>
    public long Id { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
    public string? CustomerPhone { get; set; }
    public string? Reason { get; set; }
    public string? Status { get; set; }
    public string? ExternalRef { get; set; }
    /// <summary>
    /// Text starts empty rather than null, while the other strings here may be null.
    /// </summary>
    public string Text { get; set; } = string.Empty;
}
