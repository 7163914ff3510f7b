using ObtaVex.Models.Enums;

namespace ObtaVex.Models.DTOs;

/// <summary>
/// One supplier invoice in the GSTR-2 B2B section.
/// </summary>
public class GSTR2B2BInvoice
{
    public decimal CGSTAmount { get; set; }
    public decimal CessPaid { get; set; }
    public decimal CgstPaid { get; set; }
    public decimal GSTAmount { get; set; }
    public string GSTIN { get; set; } = string.Empty;
    public decimal GSTRate { get; set; }
    public decimal GstRate { get; set; }
    public decimal IGSTAmount { get; set; }
    public bool ITCEligible { get; set; }
    public decimal IgstPaid { get; set; }
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public string InvoiceType { get; set; } = string.Empty;
    public decimal InvoiceValue { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public string PlaceOfSupply { get; set; } = string.Empty;
    public decimal SGSTAmount { get; set; }
    public decimal SgstPaid { get; set; }
    public string SupplierGstin { get; set; } = string.Empty;
    public decimal TaxableAmount { get; set; }
    public decimal TaxableValue { get; set; }
}

/// <summary>
/// One credit or debit note issued to a registered party (GSTR-1 CDNR).
/// </summary>
public class GSTR1CreditDebitNote
{
    public decimal CGSTAmount { get; set; }
    public decimal CessAmount { get; set; }
    public string? GSTIN { get; set; }
    public decimal GstRate { get; set; }
    public decimal IGSTAmount { get; set; }
    public DateTime NoteDate { get; set; }
    public string NoteNo { get; set; } = string.Empty;
    public string NoteType { get; set; } = string.Empty;
    public decimal NoteValue { get; set; }
    public string OriginalInvoiceNo { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public string? PlaceOfSupply { get; set; }
    public decimal SGSTAmount { get; set; }
    public decimal TaxableAmount { get; set; }
}

/// <summary>
/// GSTR-3B tax payable by head.
/// </summary>
public class GSTR3BTaxPayable
{
    public decimal CGSTPayable { get; set; }
    public int CessPayable { get; set; }
    public decimal IGSTPayable { get; set; }
    public decimal SGSTPayable { get; set; }
    public decimal TotalPayable { get; set; }
}

/// <summary>
/// GSTR-3B input tax credit by head.
/// </summary>
public class GSTR3BITC
{
    public decimal CGSTAmount { get; set; }
    public decimal CessAmount { get; set; }
    public decimal IGSTAmount { get; set; }
    public decimal SGSTAmount { get; set; }
}

/// <summary>
/// A run of purchase document numbers reported in GSTR-2.
/// </summary>
public class GSTR2DocumentSeries
{
    public string? FromNumber { get; set; }
    public int NetIssued { get; set; }
    public string? Prefix { get; set; }
    public string? ToNumber { get; set; }
    public int TotalIssued { get; set; }
}

/// <summary>
/// One imported purchase bill as listed on the import screen.
/// </summary>
public class PurchaseBillImportListRow
{
    public decimal BillAmount { get; set; }
    public decimal Difference { get; set; }
    public int Id { get; set; }
    public string ImportNo { get; set; } = string.Empty;
    public string ImportedBy { get; set; } = string.Empty;
    public DateTime ImportedDate { get; set; }
    public int Items { get; set; }
    public int Mapped { get; set; }
    public string MatchedSupplier { get; set; } = string.Empty;
    public DateTime? PartyBillDate { get; set; }
    public string PartyBillNo { get; set; } = string.Empty;
    public string PrintedSupplier { get; set; } = string.Empty;
    public string PurchaseNo { get; set; } = string.Empty;
    public string ReviewedBy { get; set; } = string.Empty;
    public string SourceFileName { get; set; } = string.Empty;
    public PurchaseBillImportStatus Status { get; set; }
    public int Unmapped { get; set; }
}

/// <summary>
/// Telegram chat ids learned per phone number.
/// </summary>
public class ReportTelegramContactCache
{
    public Dictionary<string, string> PhoneToChatId { get; set; } = new();
}

/// <summary>
/// Whether a party may be billed the scheduled drugs on a document.
/// </summary>
public class DrugLicenseValidationResult
{
    public string? ErrorMessage { get; set; }
    public bool IsValid { get; set; }
    public bool RequiresDrugLicense { get; set; }
    public List<string> ScheduledProducts { get; set; } = new();
}

/// <summary>
/// GSTR-3B figures gathered while building GSTR-1: outward supplies, intra-state purchases and imports.
/// </summary>
public class GSTR3BSummary
{
    public decimal OutwardSuppliesTaxable { get; set; }
    public decimal OutwardSuppliesIGST { get; set; }
    public decimal OutwardSuppliesCGST { get; set; }
    public decimal OutwardSuppliesSGST { get; set; }
    public decimal IntraStateSuppliesTaxableValue { get; set; }
    public decimal IntraStateSuppliesCGST { get; set; }
    public decimal IntraStateSuppliesSGST { get; set; }
    public decimal ImportsTaxableValue { get; set; }
    public decimal ImportsIGST { get; set; }
}

/// <summary>
/// The documents-issued section of GSTR-2.
/// </summary>
public class GSTR2Aoupl
{
    public GSTR2AouplPart PartA { get; set; } = new();
}

/// <summary>
/// Part A of the GSTR-2 documents-issued section.
/// </summary>
public class GSTR2AouplPart
{
    public List<GSTR2DocumentSeries> DocumentSeries { get; set; } = new();
}

/// <summary>
/// Whether the input tax credit on a purchase may be claimed.
/// </summary>
public enum ITCAvailabilityStatus
{
    Available = 0,
    Blocked
}
