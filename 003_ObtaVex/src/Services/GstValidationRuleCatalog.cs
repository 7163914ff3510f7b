/*
 * Pins the identifiers of the rule sets for GSTIN checks, Gstr1 and Gstr3B exports, Gstr2B
 * reconciliation, and e-invoice and e-way validation. Each identifier is paired with the portal
 * schema revision it targets, and CatalogVersion labels the whole set.
 */
namespace ObtaVex.Services;

/// <summary>Stable machine rules that bless a format against a named portal schema revision.</summary>
public static class GstValidationRuleCatalog
{
    public const string CatalogVersion = "2026.08.1";

    public const string GstinIdentity = "GSTIN-STRUCTURE-STATE-PAN-CHECKSUM-v1";
    public const string Gstr1Export = "GSTR1-OFFLINE-EXPORT-v3";
    public const string Gstr1PortalSchema = "GST3.2.2";
    public const string Gstr3BExport = "GSTR3B-OFFLINE-EXPORT-v2";
    /// <summary>
    /// Gstr3BPortalSchema repeats the value of Gstr1PortalSchema as a separate constant, so
    /// changing one leaves the other as it is.
    /// </summary>
    public const string Gstr3BPortalSchema = "GST3.2.2";
    public const string Gstr2BReconciliation = "GSTR2B-LOCAL-RECON-v2";
    public const string Gstr2BPortalSchema = "GST-PORTAL-DOWNLOAD";
    public const string EInvoiceValidation = "NIC-EINVOICE-VALIDATION-v2";
    public const string EInvoicePortalSchema = "1.1";
    public const string EWayValidation = "NIC-EWAY-VALIDATION-v2";
    public const string EWayPortalSchema = "1.0.0621";
}
