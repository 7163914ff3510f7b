/*
 * A flat set of payroll figures and document numbers for listing. It carries no navigation
 * properties and no logic.
 */
namespace ObtaVex.Models;

/// <summary>
/// Lightweight projection of a Payroll row for the transaction browser.
/// </summary>
public class PayrollListRow
{
    public int Id { get; set; }
    /// <summary>
    /// String columns default to empty, so an unset value shows blank instead of null.
    /// </summary>
    public string PayrollNo { get; set; } = string.Empty;
    public string Month { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string PayFrom { get; set; } = string.Empty;
    /// <summary>
    /// A count of employees, not a list of them.
    /// </summary>
    public int Employees { get; set; }
    public decimal Earned { get; set; }
    public decimal AdvanceRecovered { get; set; }
    /// <summary>
    /// NetPay is stored as given; this class does not compute it from Earned and AdvanceRecovered.
    /// </summary>
    public decimal NetPay { get; set; }
    public string JournalNo { get; set; } = string.Empty;
    public string PaymentNo { get; set; } = string.Empty;
}
