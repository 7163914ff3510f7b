/*
 * One bill line under an opening balance. It records a bill number, dates, an amount and a debit
 * or credit side for the same financial year.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class LedgerOpeningBill
{
    public int Id { get; set; }
    public int FirmId { get; set; } = 1;
    /// <summary>
    /// Points back to the parent opening balance that this bill belongs to.
    /// </summary>
    [Required] public int LedgerOpeningBalanceId { get; set; }
    [Required] public int FinancialYearId { get; set; }
    /// <summary>
    /// Falls back to the literal "OPENING" when no real bill number is given, and keeps that value
    /// within 50 characters.
    /// </summary>
    [MaxLength(50)] public string BillNumber { get; set; } = "OPENING";
    public DateTime? BillDate { get; set; }
    public DateTime? DueDate { get; set; }
    public decimal BillAmount { get; set; }
    public bool IsDebit { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;

    public virtual LedgerOpeningBalance? LedgerOpeningBalance { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }
}
