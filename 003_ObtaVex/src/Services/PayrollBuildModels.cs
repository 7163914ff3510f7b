/*
 * Plain data holders passed between payroll code and its screens and prints. They hold a payroll
 * line per employee, a payroll run header with its lines, a pay-from account option, a month
 * option with a display label, and an attendance month with its employee lines. Apart from
 * PayrollMonthChoice, which derives its label, none of these types computes anything.
 */
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// PayrollDocumentBuilder prints Earned, AdvanceRecovery and NetPay exactly as stored here and does
/// not recompute them.
/// </summary>
public sealed class PayrollLineDraft
{
    public int EmployeeId { get; set; }
    public string EmployeeCode { get; set; } = string.Empty;
    public string EmployeeName { get; set; } = string.Empty;
    public string Designation { get; set; } = string.Empty;
    public decimal Basic { get; set; }
    public decimal Allowances { get; set; }
    public decimal FixedDeductions { get; set; }
    public int DaysInMonth { get; set; }
    public int DaysPresent { get; set; }
    public decimal Earned { get; set; }
    public decimal AdvanceRecovery { get; set; }
    public decimal NetPay { get; set; }
}

public sealed class PayrollRunDetail
{
    public int Id { get; set; }
    public string PayrollNo { get; set; } = string.Empty;
    public int PayYear { get; set; }
    public int PayMonth { get; set; }
    public DateTime PayDate { get; set; }
    public PayrollRunStatus Status { get; set; }
    public int? PayFromPartyId { get; set; }
    public string? PayFromName { get; set; }
    public string? JournalNo { get; set; }
    public string? PaymentNo { get; set; }
    public string? Remarks { get; set; }
    /// <summary>
    /// Starts as an empty list, so printing a run that has no lines needs no null check.
    /// </summary>
    public List<PayrollLineDraft> Lines { get; set; } = new();
}

/// <summary>
/// Immutable once built. All three values are fixed by the constructor.
/// </summary>
public sealed class PayrollPayAccount
{
    public PayrollPayAccount(int partyId, string name, string groupCode)
    {
        PartyId = partyId;
        Name = name;
        GroupCode = groupCode;
    }

    public int PartyId { get; }
    public string Name { get; }
    public string GroupCode { get; }
}

public sealed class PayrollMonthChoice
{
    public PayrollMonthChoice(int year, int month)
    {
        Year = year;
        Month = month;
        // The label is computed once, with the invariant culture, for example "March 2024". A
        // month outside 1 to 12 throws here, because MonthLabel builds a DateTime.
        Label = PayrollCalculator.MonthLabel(year, month);
    }

    public int Year { get; }
    public int Month { get; }
    public string Label { get; }
}

public sealed class AttendanceLineDraft
{
    public int EmployeeId { get; set; }
    public string EmployeeCode { get; set; } = string.Empty;
    public string EmployeeName { get; set; } = string.Empty;
    public DateTime JoinDate { get; set; }
    public DateTime? LeftDate { get; set; }
    /// <summary>
    /// Stored as a single int per employee and month; the attendance screen is expected to
    /// interpret its bits.
    /// </summary>
    public int PresentMask { get; set; }
}

public sealed class AttendanceMonthDraft
{
    public int Year { get; set; }
    public int Month { get; set; }
    public int HolidayMask { get; set; }
    public bool IsSaved { get; set; }
    public List<AttendanceLineDraft> Lines { get; set; } = new();
}
