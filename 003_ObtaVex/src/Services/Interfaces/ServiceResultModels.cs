using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Interfaces;

/// <summary>
/// Licence state of this installation as reported by the licence service.
/// </summary>
public class LicenseStatus
{
    public int ActiveSessions { get; set; }
    public bool CanExtendGrace { get; set; }
    public bool CanExtendTrial { get; set; }
    public string ClientCode { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public int DaysRemaining { get; set; }
    public DateTime? ExpiresOn { get; set; }
    public int GraceExtensionsRemaining { get; set; }
    public int GraceExtensionsUsed { get; set; }
    public bool IsInGracePeriod { get; set; }
    public bool IsOnlineActivation { get; set; }
    public bool IsTrial { get; set; }
    public bool IsValid { get; set; }
    public DateTime? LastValidatedOnline { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public int MaxConcurrentUsers { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool NeedsExpiryWarning { get; set; }
    public int TrialExtensionsRemaining { get; set; }
    public int TrialExtensionsUsed { get; set; }
}

/// <summary>
/// One user session counted against the licence.
/// </summary>
public class LicenseActiveSessionInfo
{
    public string FullName { get; set; } = string.Empty;
    public DateTime LastActivity { get; set; }
    public DateTime LoginTime { get; set; }
    public string MachineName { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
}

/// <summary>
/// Outcome of closing a financial year and carrying balances forward.
/// </summary>
public class YearEndResult
{
    public string? ErrorMessage { get; set; }
    public int LedgerBalancesCarriedForward { get; set; }
    public string NewYearDatabase { get; set; } = string.Empty;
    public int OpenBillsCarriedForward { get; set; }
    public int StockBatchesCarriedForward { get; set; }
    public bool Success { get; set; }
    public List<string> Warnings { get; } = new();
}

/// <summary>
/// Outcome of a data migration.
/// </summary>
public class MigrationResult
{
    public string Message { get; set; } = string.Empty;
    public bool Success { get; set; }
}

/// <summary>
/// Whether a migration source can be used.
/// </summary>
public class MigrationValidationResult
{
    public bool IsValid { get; set; }
}

/// <summary>
/// A cheque book with the count of leaves used and the next free leaf number (null when none is left).
/// </summary>
public sealed record ChequeBookAvailability(ChequeBook Book, int UsedLeaves, string? NextLeaf);

/// <summary>
/// Text lines read by OCR from a purchase bill image.
/// </summary>
public class PurchaseBillOcrResult
{
    public List<PurchaseBillOcrLine> Lines { get; set; } = new();
    public string Message { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string RawText { get; set; } = string.Empty;
    public bool Success { get; set; }
}

/// <summary>
/// One OCR text line with its bounding box and words.
/// </summary>
public class PurchaseBillOcrLine
{
    public double Bottom { get; set; }
    public double Left { get; set; }
    public double Right { get; set; }
    public string Text { get; set; } = string.Empty;
    public double Top { get; set; }
    public List<PurchaseBillOcrWord> Words { get; set; } = new();
}
