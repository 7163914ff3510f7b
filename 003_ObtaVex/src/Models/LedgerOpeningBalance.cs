/*
 * Opening balance for one party in one financial year. It holds an amount with a debit or credit
 * flag, and owns a collection of opening bills that break that amount down.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class LedgerOpeningBalance
{
    public int Id { get; set; }
    /// <summary>
    /// This defaults to firm 1 when no firm is assigned.
    /// </summary>
    public int FirmId { get; set; } = 1;
    [Required] public int PartyId { get; set; }
    [Required] public int FinancialYearId { get; set; }
    public DateTime OpeningDate { get; set; }
    public decimal OpeningAmount { get; set; }
    /// <summary>
    /// Defaults to debit, so a balance created without setting this flag counts as a debit.
    /// </summary>
    public bool IsDebit { get; set; } = true;
    public bool IsStockOnly { get; set; }
    public BalanceType BalanceType { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }

    public virtual Party? Party { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new balance can have bills added without a null check.
    /// </summary>
    public virtual ICollection<LedgerOpeningBill> Bills { get; set; } = new List<LedgerOpeningBill>();
}
