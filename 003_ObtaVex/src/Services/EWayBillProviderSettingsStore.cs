/*
 * Defines the configuration model for an e-way bill and e-invoice API provider. A root settings
 * object holds a sandbox and a production endpoint profile, an operation policy, and two ordered
 * lists of parameter rules, one per API family. Each rule maps an API field to a source such as
 * credentials, profile, firm, party, invoice or a constant. Every object gets usable values from
 * property initializers or static factories, so a freshly constructed root is fully populated.
 * Profiles work out the IP address to send from a per-API mode and expose a signature built from
 * all endpoint paths, which JSON serialization skips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObtaVex.Services;

/// <summary>
/// Root of the stored provider settings; every property has an initializer, so a new instance is
/// complete without further setup and Enabled starts false.
/// </summary>
public sealed class WhiteBooksProviderSettings
{
    public int SchemaVersion { get; set; } = 4;
    public bool Enabled { get; set; }
    /// <summary>
    /// A free string: nothing in this file checks it against the two profile properties below, so
    /// any mapping from this text to Sandbox or Production is left to callers.
    /// </summary>
    public string ActiveEnvironment { get; set; } = "Sandbox";
    public WhiteBooksEnvironmentProfile Sandbox { get; set; } = WhiteBooksEnvironmentProfile.CreateSandbox();
    public WhiteBooksEnvironmentProfile Production { get; set; } = WhiteBooksEnvironmentProfile.CreateProduction();
    public WhiteBooksOperationPolicy Operations { get; set; } = new();
    /// <summary>
    /// Each new settings instance calls the factory and so gets its own freshly built list; editing
    /// the rules of one instance does not change another or the defaults.
    /// </summary>
    public List<WhiteBooksParameterRule> Parameters { get; set; } = WhiteBooksParameterRule.CreateDefaults();
    public List<WhiteBooksParameterRule> EInvoiceParameters { get; set; } = WhiteBooksParameterRule.CreateEInvoiceDefaults();
    public string? ModifiedByUsername { get; set; }
    public DateTime? ModifiedUtc { get; set; }

    /// <summary>
    /// Equivalent to the parameterless constructor; all default values come from the property
    /// initializers above.
    /// </summary>
    public static WhiteBooksProviderSettings CreateDefault() => new();
}

/// <summary>
/// Endpoint set for one environment: a base URL plus relative paths for each e-way bill and
/// e-invoice operation. The path defaults are identical for both environments because the two
/// factories differ only in BaseUrl.
/// </summary>
public sealed class WhiteBooksEnvironmentProfile
{
    public string ContractVersion { get; set; } = "LegacyV103";
    public string BaseUrl { get; set; } = string.Empty;
    public string AuthenticationPath { get; set; } = "/ewaybillapi/v1.03/authenticate";
    public string GeneratePath { get; set; } = "/ewaybillapi/v1.03/ewayapi/genewaybill";
    public string UpdatePartBPath { get; set; } = "/ewaybillapi/v1.03/ewayapi/vehewb";
    public string UpdateTransporterPath { get; set; } = "/ewaybillapi/v1.03/ewayapi/updatetransporter";
    public string ExtendValidityPath { get; set; } = "/ewaybillapi/v1.03/ewayapi/extendvalidity";
    public string CancelPath { get; set; } = "/ewaybillapi/v1.03/ewayapi/canewb";
    public string GetDetailsPath { get; set; } = "/ewaybillapi/v1.03/ewayapi/getewaybill";
    public string EInvoiceAuthenticationPath { get; set; } = "/einvoice/authenticate";
    public string EInvoiceGstinDetailsPath { get; set; } = "/einvoice/type/GSTNDETAILS/version/V1_03";
    public string EInvoiceGenerateIrnPath { get; set; } = "/einvoice/type/GENERATE/version/V1_03";
    public string EInvoiceCancelIrnPath { get; set; } = "/einvoice/type/CANCEL/version/V1_03";
    public string EInvoiceGenerateEWayBillPath { get; set; } = "/einvoice/type/GENERATE_EWAYBILL/version/V1_03";
    public string EInvoiceGetEWayBillByIrnPath { get; set; } = "/einvoice/type/GETEWAYBILLIRN/version/V1_03";
    public string EInvoiceGetIrnPath { get; set; } = "/einvoice/type/GETIRN/version/V1_03";
    public string EInvoiceGetIrnByDocumentPath { get; set; } = "/einvoice/type/GETIRNBYDOCDETAILS/version/V1_03";
    /// <summary>
    /// These five credential strings default to empty and mirror, by name without the prefix, the
    /// fields of the credential draft class below.
    /// </summary>
    public string ProtectedRegisteredEmail { get; set; } = string.Empty;
    public string ProtectedUsername { get; set; } = string.Empty;
    public string ProtectedPassword { get; set; } = string.Empty;
    public string ProtectedClientId { get; set; } = string.Empty;
    public string ProtectedClientSecret { get; set; } = string.Empty;
    public string Gstin { get; set; } = string.Empty;
    /// <summary>
    /// Only "Fixed" and "ProviderManaged" are recognised by ResolveIpAddress; this default and any
    /// other text fall through to the detected public address.
    /// </summary>
    public string IpAddressMode { get; set; } = "DetectPublic";
    public string FixedIpAddress { get; set; } = string.Empty;
    public string EInvoiceIpAddressMode { get; set; } = "DetectPublic";
    public string EInvoiceFixedIpAddress { get; set; } = string.Empty;
    public string Irp { get; set; } = string.Empty;

    /// <summary>
    /// Resolves the address for e-way bill calls from the e-way bill mode and fixed value; with the
    /// default mode and no detected address passed, the result is an empty string.
    /// </summary>
    public string ResolveEWayBillIpAddress(string? detectedPublicIp = null)
        => ResolveIpAddress(IpAddressMode, FixedIpAddress, detectedPublicIp);

    /// <summary>
    /// Same resolution as the e-way bill variant but driven by the separate e-invoice mode and
    /// fixed value, so the two API families can use different strategies.
    /// </summary>
    public string ResolveEInvoiceIpAddress(string? detectedPublicIp = null)
        => ResolveIpAddress(EInvoiceIpAddressMode, EInvoiceFixedIpAddress, detectedPublicIp);

    /// <summary>
    /// Returns a trimmed string and never null. Example: mode "fixed" with a fixed value padded by
    /// spaces returns that value trimmed; mode "ProviderManaged" returns "" whatever the other
    /// arguments are; mode "Auto" is unrecognised and returns the trimmed detected address.
    /// </summary>
    private static string ResolveIpAddress(string mode, string? fixedIp, string? detectedPublicIp)
    {
        // The comparison is ordinal and case-insensitive, so "FIXED", "fixed" and "Fixed" all
        // choose the stored address; a null fixed value yields an empty string.
        if (string.Equals(mode, "Fixed", StringComparison.OrdinalIgnoreCase))
            return (fixedIp ?? string.Empty).Trim();

        if (string.Equals(mode, "ProviderManaged", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        // Fallback for "DetectPublic", an empty mode or any unknown mode; a null detected address
        // becomes an empty string.
        return (detectedPublicIp ?? string.Empty).Trim();
    }

    /// <summary>
    /// Kept out of stored JSON because it is computed. It joins all fifteen path properties in a
    /// fixed order with '|', so two profiles give equal signatures only when every path matches;
    /// BaseUrl, ContractVersion and the credential fields play no part.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string EndpointSignature => string.Join('|',
        AuthenticationPath, GeneratePath, UpdatePartBPath, UpdateTransporterPath,
        ExtendValidityPath, CancelPath, GetDetailsPath,
        EInvoiceAuthenticationPath, EInvoiceGstinDetailsPath, EInvoiceGenerateIrnPath,
        EInvoiceCancelIrnPath, EInvoiceGenerateEWayBillPath, EInvoiceGetEWayBillByIrnPath,
        EInvoiceGetIrnPath, EInvoiceGetIrnByDocumentPath);

    /// <summary>
    /// Differs from the production factory only in BaseUrl; paths, modes and credentials all come
    /// from the property initializers.
    /// </summary>
    public static WhiteBooksEnvironmentProfile CreateSandbox() => new()
    {
        BaseUrl = "https://apisandbox.whitebooks.in"
    };

    public static WhiteBooksEnvironmentProfile CreateProduction() => new()
    {
        BaseUrl = "https://api.whitebooks.in"
    };
}

/// <summary>
/// Tunable processing options with defaults of manual approval on, document overrides on, manual
/// JSON fallback on and log redaction on. No range checks happen here, so zero or negative numbers
/// are stored as given.
/// </summary>
public sealed class WhiteBooksOperationPolicy
{
    public bool QueueAfterInvoiceSave { get; set; }
    public bool RequireManualApproval { get; set; } = true;
    public bool AllowDocumentOverrides { get; set; } = true;
    public bool KeepManualJsonFallback { get; set; } = true;
    public bool RedactRequestLogs { get; set; } = true;
    /// <summary>
    /// The three time and count values below are plain integers in seconds or counts;
    /// TimeoutSeconds and RetryDelaySeconds both default to 60, MaxRetryCount to 3.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 60;
    public int MaxRetryCount { get; set; } = 3;
    public int RetryDelaySeconds { get; set; } = 60;
    public int BatchSize { get; set; } = 50;
}

/// <summary>
/// Holds one editable credential draft per environment, matching the Sandbox and Production
/// profiles of the settings root.
/// </summary>
public sealed class WhiteBooksCredentialBundle
{
    public WhiteBooksCredentialDraft Sandbox { get; set; } = new();
    public WhiteBooksCredentialDraft Production { get; set; } = new();
}

/// <summary>
/// Being a record, it compares by member values, but its three members are classes and are compared
/// by reference.
/// </summary>
public sealed record WhiteBooksProviderRuntimeConfiguration(
    WhiteBooksProviderSettings Settings,
    WhiteBooksEnvironmentProfile Profile,
    WhiteBooksCredentialDraft Credentials);

/// <summary>
/// Editable credential values for one environment, with the same five fields as the profile's
/// protected credential strings.
/// </summary>
public sealed class WhiteBooksCredentialDraft
{
    public string RegisteredEmail { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;

    /// <summary>
    /// Excluded from JSON because it is derived. It is true when at least one field has
    /// non-whitespace text; for example only ClientId set to "x" gives true, while all five holding
    /// spaces gives false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasAny => new[] { RegisteredEmail, Username, Password, ClientId, ClientSecret }
        .Any(value => !string.IsNullOrWhiteSpace(value));
}

/// <summary>
/// One mapping from an API parameter name to the source its value is drawn from, with a default, a
/// display order and three independent flags.
/// </summary>
public sealed class WhiteBooksParameterRule
{
    public string Category { get; set; } = string.Empty;
    public string ApiParameter { get; set; } = string.Empty;
    /// <summary>
    /// Stored as plain text such as "Invoice.Number" or "Constant"; nothing in this class validates
    /// or resolves it.
    /// </summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Kept as a string even for numeric fields, so "0" and "1" below are text.
    /// </summary>
    public string DefaultValue { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool Required { get; set; }
    public bool AllowDocumentOverride { get; set; }
    public bool IsSystemLocked { get; set; }

    /// <summary>
    /// Builds the e-way bill rule list. The local Add captures the list and counter, so SortOrder
    /// follows call order across all categories: 53 rules numbered 1 to 53, with "email" at 1,
    /// "irp" at 8, "supplyType" at 9 and "itemList" at 53.
    /// </summary>
    public static List<WhiteBooksParameterRule> CreateDefaults()
    {
        var rules = new List<WhiteBooksParameterRule>();
        // Starts at zero and is pre-incremented inside Add, so the first rule gets 1 rather than
        // 0.
        int order = 0;

        Add("Authentication", "email", "Credentials.RegisteredEmail", locked: true);
        Add("Authentication", "username", "Credentials.Username", locked: true);
        Add("Authentication", "password", "Credentials.Password", locked: true);
        // The source name here is "Profile.IpAddress", while the e-invoice list uses
        // "Profile.EInvoiceIpAddress", keeping the two lists on separately named sources.
        Add("Authentication", "ip_address", "Profile.IpAddress", locked: true);
        Add("Authentication", "client_id", "Credentials.ClientId", locked: true);
        Add("Authentication", "client_secret", "Credentials.ClientSecret", locked: true);
        Add("Authentication", "gstin", "Profile.Gstin", locked: true);
        // The only authentication rule in this list that is optional and not locked; it has an
        // empty default here, unlike the e-invoice list, which gives it a default.
        Add("Authentication", "irp", "Constant", required: false, locked: false);

        // These document rules allow overrides and carry a default, so each has a value even when
        // the invoice source is blank.
        Add("Document", "supplyType", "Invoice.SupplyType", allowOverride: true, defaultValue: "O");
        Add("Document", "subSupplyType", "Invoice.SubSupplyType", allowOverride: true, defaultValue: "1");
        Add("Document", "subSupplyDesc", "Invoice.SubSupplyDescription", required: false, allowOverride: true);
        Add("Document", "docType", "Invoice.DocumentType", allowOverride: true, defaultValue: "INV");
        Add("Document", "docNo", "Invoice.Number", locked: true);
        Add("Document", "docDate", "Invoice.Date", locked: true);
        Add("Document", "transactionType", "Invoice.TransactionType", allowOverride: true, defaultValue: "1");

        Add("Supplier", "fromGstin", "Firm.GSTIN", locked: true);
        Add("Supplier", "fromTrdName", "Firm.Name", locked: true);
        Add("Supplier", "fromAddr1", "Firm.Address1", locked: true);
        Add("Supplier", "fromAddr2", "Firm.Address2", required: false, locked: true);
        Add("Supplier", "fromPlace", "Firm.City", locked: true);
        Add("Supplier", "fromPincode", "Firm.Pincode", locked: true);
        Add("Supplier", "fromStateCode", "Firm.StateCode", locked: true);
        // Shares Firm.StateCode with fromStateCode but is overridable, so a document can change
        // this one while fromStateCode stays locked.
        Add("Supplier", "actFromStateCode", "Firm.StateCode", allowOverride: true);
        Add("Supplier", "dispatchFromGSTIN", "Firm.GSTIN", required: false, locked: true);
        Add("Supplier", "dispatchFromTradeName", "Firm.TradeName", required: false, allowOverride: true);

        Add("Recipient", "toGstin", "Party.GSTIN", locked: true);
        Add("Recipient", "toTrdName", "Party.PrintName", locked: true);
        Add("Recipient", "toAddr1", "Party.Address1", locked: true);
        Add("Recipient", "toAddr2", "Party.Address2", required: false, locked: true);
        Add("Recipient", "toPlace", "Party.City", locked: true);
        Add("Recipient", "toPincode", "Party.Pincode", locked: true);
        Add("Recipient", "toStateCode", "Party.StateCode", locked: true);
        // Draws from the invoice ship-to state rather than Party.StateCode, so it can differ from
        // toStateCode.
        Add("Recipient", "actToStateCode", "Invoice.ShipToStateCode", allowOverride: true);
        Add("Recipient", "shipToGSTIN", "Invoice.ShipToGSTIN", required: false, locked: true);
        Add("Recipient", "shipToTradeName", "Invoice.ShipToTradeName", required: false, locked: true);

        Add("Values", "totalValue", "Invoice.TaxableValue", locked: true);
        Add("Values", "cgstValue", "Invoice.CgstValue", locked: true);
        Add("Values", "sgstValue", "Invoice.SgstValue", locked: true);
        Add("Values", "igstValue", "Invoice.IgstValue", locked: true);
        Add("Values", "cessValue", "Invoice.CessValue", locked: true, defaultValue: "0");
        // A "Constant" source, so its only value is the default "0".
        Add("Values", "cessNonAdvolValue", "Constant", required: false, locked: true, defaultValue: "0");
        Add("Values", "otherValue", "Invoice.OtherValue", required: false, locked: true, defaultValue: "0");
        Add("Values", "totInvValue", "Invoice.NetTotal", locked: true);

        Add("Transport", "transMode", "Invoice.TransportMode", allowOverride: true, defaultValue: "1");
        Add("Transport", "transDistance", "Invoice.TransportDistance", allowOverride: true, defaultValue: "0");
        Add("Transport", "transporterName", "Invoice.TransporterName", required: false, allowOverride: true);
        Add("Transport", "transporterId", "Invoice.TransporterId", required: false, allowOverride: true);
        Add("Transport", "transDocNo", "Invoice.TransportDocumentNumber", required: false, allowOverride: true);
        Add("Transport", "transDocDate", "Invoice.TransportDocumentDate", required: false, allowOverride: true);
        Add("Transport", "vehicleNo", "Invoice.VehicleNumber", required: false, allowOverride: true);
        Add("Transport", "vehicleType", "Invoice.VehicleType", required: false, allowOverride: true, defaultValue: "R");

        // The only rule in this list with a "Calculated." source prefix; the value is derived
        // rather than read from a stored field.
        Add("Items", "mainHsnCode", "Calculated.MainHsnCode", locked: true);
        Add("Items", "itemList", "Invoice.ItemList", locked: true);

        return rules;

        // Parameter defaults make a rule required, not overridable, not locked and with an empty
        // default, so calls name only the flags they change; no call here sets both locked and
        // allowOverride.
        void Add(string category, string name, string source, bool required = true, bool allowOverride = false, bool locked = false, string defaultValue = "")
        {
            rules.Add(new WhiteBooksParameterRule
            {
                SortOrder = ++order,
                Category = category,
                ApiParameter = name,
                Source = source,
                Required = required,
                AllowDocumentOverride = allowOverride,
                IsSystemLocked = locked,
                DefaultValue = defaultValue
            });
        }
    }

    /// <summary>
    /// Builds the e-invoice rule list with its own counter, so numbering restarts at 1: 75 rules in
    /// total, with "email" at 1, "Version" at 10 and "CnlRem" at 75. Dotted and "[]" names denote
    /// nested and per-item fields of the request.
    /// </summary>
    public static List<WhiteBooksParameterRule> CreateEInvoiceDefaults()
    {
        var rules = new List<WhiteBooksParameterRule>();
        int order = 0;

        Add("Authentication", "email", "Credentials.RegisteredEmail", locked: true);
        Add("Authentication", "username", "Credentials.Username", locked: true);
        Add("Authentication", "password", "Credentials.Password", locked: true);
        // Points to the e-invoice IP source, which matches ResolveEInvoiceIpAddress rather than
        // the e-way bill resolver.
        Add("Authentication", "ip_address", "Profile.EInvoiceIpAddress", locked: true);
        Add("Authentication", "client_id", "Credentials.ClientId", locked: true);
        Add("Authentication", "client_secret", "Credentials.ClientSecret", locked: true);
        Add("Authentication", "gstin", "Profile.Gstin", locked: true);

        // Locked and with no default, unlike most constants in this list.
        Add("Operation", "auth-token", "Provider.AuthenticationToken", locked: true);
        Add("Operation", "irp", "Constant", required: false, defaultValue: "NIC1");
        // Version, TaxSch and StCesVal use a "Constant" source and are locked, so their value is
        // always the default given here.
        Add("Transaction", "Version", "Constant", locked: true, defaultValue: "1.1");
        Add("Transaction", "TranDtls.TaxSch", "Constant", locked: true, defaultValue: "GST");
        Add("Transaction", "TranDtls.SupTyp", "Invoice.SupplyType", allowOverride: true, defaultValue: "B2B");
        Add("Transaction", "TranDtls.RegRev", "Invoice.ReverseCharge", allowOverride: true, defaultValue: "N");
        Add("Transaction", "TranDtls.EcmGstin", "Invoice.EcommerceGstin", required: false, allowOverride: true);
        // A "Constant" source that is still overridable, so a document may replace the default
        // "N".
        Add("Transaction", "TranDtls.IgstOnIntra", "Constant", allowOverride: true, defaultValue: "N");

        Add("Document", "DocDtls.Typ", "Invoice.DocumentType", allowOverride: true, defaultValue: "INV");
        Add("Document", "DocDtls.No", "Invoice.Number", locked: true);
        Add("Document", "DocDtls.Dt", "Invoice.Date", locked: true);

        Add("Seller", "SellerDtls.Gstin", "Firm.GSTIN", locked: true);
        Add("Seller", "SellerDtls.LglNm", "Firm.LegalName", locked: true);
        Add("Seller", "SellerDtls.TrdNm", "Firm.TradeName", required: false, locked: true);
        Add("Seller", "SellerDtls.Addr1", "Firm.Address1", locked: true);
        Add("Seller", "SellerDtls.Addr2", "Firm.Address2", required: false, locked: true);
        Add("Seller", "SellerDtls.Loc", "Firm.City", locked: true);
        Add("Seller", "SellerDtls.Pin", "Firm.Pincode", locked: true);
        Add("Seller", "SellerDtls.Stcd", "Firm.StateCode", locked: true);

        Add("Buyer", "BuyerDtls.Gstin", "Party.GSTIN", locked: true);
        Add("Buyer", "BuyerDtls.LglNm", "Party.LegalName", locked: true);
        Add("Buyer", "BuyerDtls.TrdNm", "Party.TradeName", required: false, locked: true);
        Add("Buyer", "BuyerDtls.Pos", "Invoice.PlaceOfSupply", locked: true);
        Add("Buyer", "BuyerDtls.Addr1", "Party.Address1", locked: true);
        Add("Buyer", "BuyerDtls.Addr2", "Party.Address2", required: false, locked: true);
        Add("Buyer", "BuyerDtls.Loc", "Party.City", locked: true);
        Add("Buyer", "BuyerDtls.Pin", "Party.Pincode", locked: true);
        Add("Buyer", "BuyerDtls.Stcd", "Party.StateCode", locked: true);

        // All fifteen item rules share the Invoice.ItemList source; only ApiParameter tells them
        // apart, and six of them are optional.
        Add("Items", "ItemList[].SlNo", "Invoice.ItemList", locked: true);
        Add("Items", "ItemList[].PrdDesc", "Invoice.ItemList", required: false, locked: true);
        Add("Items", "ItemList[].IsServc", "Invoice.ItemList", locked: true);
        Add("Items", "ItemList[].HsnCd", "Invoice.ItemList", locked: true);
        Add("Items", "ItemList[].Qty", "Invoice.ItemList", locked: true);
        Add("Items", "ItemList[].Unit", "Invoice.ItemList", locked: true);
        Add("Items", "ItemList[].UnitPrice", "Invoice.ItemList", locked: true);
        Add("Items", "ItemList[].TotAmt", "Invoice.ItemList", locked: true);
        Add("Items", "ItemList[].Discount", "Invoice.ItemList", required: false, locked: true);
        Add("Items", "ItemList[].AssAmt", "Invoice.ItemList", locked: true);
        Add("Items", "ItemList[].GstRt", "Invoice.ItemList", locked: true);
        Add("Items", "ItemList[].IgstAmt", "Invoice.ItemList", required: false, locked: true);
        Add("Items", "ItemList[].CgstAmt", "Invoice.ItemList", required: false, locked: true);
        Add("Items", "ItemList[].SgstAmt", "Invoice.ItemList", required: false, locked: true);
        Add("Items", "ItemList[].TotItemVal", "Invoice.ItemList", locked: true);

        Add("Values", "ValDtls.AssVal", "Invoice.TaxableValue", locked: true);
        Add("Values", "ValDtls.CgstVal", "Invoice.CgstValue", locked: true);
        Add("Values", "ValDtls.SgstVal", "Invoice.SgstValue", locked: true);
        Add("Values", "ValDtls.IgstVal", "Invoice.IgstValue", locked: true);
        Add("Values", "ValDtls.CesVal", "Invoice.CessValue", locked: true, defaultValue: "0");
        Add("Values", "ValDtls.StCesVal", "Constant", locked: true, defaultValue: "0");
        Add("Values", "ValDtls.Discount", "Invoice.DiscountValue", required: false, locked: true);
        Add("Values", "ValDtls.OthChrg", "Invoice.OtherValue", required: false, locked: true, defaultValue: "0");
        Add("Values", "ValDtls.RndOffAmt", "Invoice.RoundingAmount", required: false, locked: true, defaultValue: "0");
        Add("Values", "ValDtls.TotInvVal", "Invoice.NetTotal", locked: true);

        // Irn and the Lookup rule param1 share the Provider.IRN source, so both use the same
        // value.
        Add("e-Way by IRN", "Irn", "Provider.IRN", locked: true);
        Add("e-Way by IRN", "Distance", "Invoice.TransportDistance", allowOverride: true, defaultValue: "0");
        Add("e-Way by IRN", "TransMode", "Invoice.TransportMode", allowOverride: true, defaultValue: "1");
        Add("e-Way by IRN", "TransId", "Invoice.TransporterId", required: false, allowOverride: true);
        Add("e-Way by IRN", "TransName", "Invoice.TransporterName", required: false, allowOverride: true);
        Add("e-Way by IRN", "TransDocNo", "Invoice.TransportDocumentNumber", required: false, allowOverride: true);
        Add("e-Way by IRN", "TransDocDt", "Invoice.TransportDocumentDate", required: false, allowOverride: true);
        Add("e-Way by IRN", "VehNo", "Invoice.VehicleNumber", required: false, allowOverride: true);
        Add("e-Way by IRN", "VehType", "Invoice.VehicleType", required: false, allowOverride: true, defaultValue: "R");

        Add("Lookup", "param1", "Provider.IRN", locked: true);
        Add("Lookup", "supplier_gstn", "Firm.GSTIN", required: false, locked: true);
        Add("Lookup", "docnum", "Invoice.Number", locked: true);
        Add("Lookup", "docdate", "Invoice.Date", locked: true);

        // Both cancellation rules are constants that are optional and overridable; CnlRem has an
        // empty default, so it stays blank unless a document supplies one.
        Add("Cancellation", "CnlRsn", "Constant", required: false, allowOverride: true, defaultValue: "1");
        Add("Cancellation", "CnlRem", "Constant", required: false, allowOverride: true);

        return rules;

        // Same helper and defaults as in CreateDefaults, but bound to this method's own list and
        // counter.
        void Add(string category, string name, string source, bool required = true, bool allowOverride = false, bool locked = false, string defaultValue = "")
        {
            rules.Add(new WhiteBooksParameterRule
            {
                SortOrder = ++order,
                Category = category,
                ApiParameter = name,
                Source = source,
                Required = required,
                AllowDocumentOverride = allowOverride,
                IsSystemLocked = locked,
                DefaultValue = defaultValue
            });
        }
    }
}
