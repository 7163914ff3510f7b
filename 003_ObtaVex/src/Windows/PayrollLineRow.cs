/*
 * Holds one employee's payroll figures for a bindable grid row and keeps earned pay, advance
 * recovery and net pay consistent with each other. The Apply methods are the recalculating entry
 * points: each writes the backing fields directly, routes the amounts through PayrollCalculator,
 * then raises notifications for all four amount columns together. The plain setters only store and
 * notify, and From uses them to copy a PayrollLineDraft in; ToDraft copies the figures back out,
 * including the derived net pay.
 */
using System.Runtime.CompilerServices;
using ObtaVex.Services;

namespace ObtaVex.Windows;

/// <summary>
/// One employee's row in the payroll grid. Earned and net pay follow the days
/// present; the amounts can still be keyed over for a manual payroll.
/// </summary>
public sealed class PayrollLineRow : System.ComponentModel.INotifyPropertyChanged
{
    public int EmployeeId { get; init; }
    public string EmployeeCode { get; init; } = string.Empty;
    public string EmployeeName { get; init; } = string.Empty;
    public string Designation { get; init; } = string.Empty;
    public decimal Basic { get; init; }
    public decimal Allowances { get; init; }
    public decimal FixedDeductions { get; init; }
    public int DaysInMonth { get; set; }

    private int _daysPresent;
    public int DaysPresent
    {
        get => _daysPresent;
        // Only stores and notifies; earned pay is not recalculated here, so callers that want the
        // amounts to follow the days use ApplyDays instead.
        set { _daysPresent = value; OnChanged(); }
    }

    private decimal _earned;
    public decimal Earned
    {
        get => _earned;
        // NetPay has no setter, so both amount setters also announce it to keep a bound net column
        // current.
        set { _earned = value; OnChanged(); OnChanged(nameof(NetPay)); }
    }

    private decimal _advance;
    public decimal AdvanceRecovery
    {
        get => _advance;
        set { _advance = value; OnChanged(); OnChanged(nameof(NetPay)); }
    }

    public decimal NetPay => Earned - AdvanceRecovery;

    /// <summary>
    /// Recalculates earned pay from the days present.
    /// </summary>
    public void ApplyDays(int days)
    {
        // Days are clamped to 0..62, so -3 becomes 0 and 70 becomes 62, and a non-positive month
        // length is forced to 1 before it reaches EarnedPay.
        if (days < 0) days = 0;
        if (days > 62) days = 62;
        if (DaysInMonth <= 0) DaysInMonth = 1;

        // Backing fields are set directly so no notification fires before the amounts agree; the
        // advance is run through ClampAdvance again against the new earned figure.
        _daysPresent = days;
        _earned = PayrollCalculator.EarnedPay(Basic, Allowances, FixedDeductions, _daysPresent, DaysInMonth);
        _advance = PayrollCalculator.ClampAdvance(_earned, _advance);
        RaiseAmounts();
    }

    /// <summary>Manual override of earned pay; the days column is left as keyed.</summary>
    public void ApplyEarned(decimal earned)
    {
        // Negative input is treated as zero before rounding; DaysPresent keeps whatever was keyed,
        // so days and earned pay can disagree on a manual payroll.
        _earned = PayrollCalculator.RoundMoney(earned < 0 ? 0 : earned);
        _advance = PayrollCalculator.ClampAdvance(_earned, _advance);
        RaiseAmounts();
    }

    public void ApplyAdvance(decimal advance)
    {
        _advance = PayrollCalculator.ClampAdvance(_earned, advance);
        RaiseAmounts();
    }

    public PayrollLineDraft ToDraft() => new()
    {
        EmployeeId = EmployeeId,
        EmployeeCode = EmployeeCode,
        EmployeeName = EmployeeName,
        Designation = Designation,
        Basic = Basic,
        Allowances = Allowances,
        FixedDeductions = FixedDeductions,
        DaysInMonth = DaysInMonth,
        DaysPresent = DaysPresent,
        Earned = Earned,
        AdvanceRecovery = AdvanceRecovery,
        NetPay = NetPay
    };

    public static PayrollLineRow From(PayrollLineDraft line)
    {
        // NetPay is not copied because it is computed from Earned and AdvanceRecovery.
        return new PayrollLineRow
        {
            EmployeeId = line.EmployeeId,
            EmployeeCode = line.EmployeeCode,
            EmployeeName = line.EmployeeName,
            Designation = line.Designation,
            Basic = line.Basic,
            Allowances = line.Allowances,
            FixedDeductions = line.FixedDeductions,
            DaysInMonth = line.DaysInMonth,
            DaysPresent = line.DaysPresent,
            Earned = line.Earned,
            AdvanceRecovery = line.AdvanceRecovery
        };
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises all four amount columns even when only some changed, so the grid redraws the whole
    /// row after one Apply call.
    /// </summary>
    private void RaiseAmounts()
    {
        OnChanged(nameof(DaysPresent));
        OnChanged(nameof(Earned));
        OnChanged(nameof(AdvanceRecovery));
        OnChanged(nameof(NetPay));
    }

    private void OnChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
