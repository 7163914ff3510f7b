using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

/// <summary>
/// Stores the picked sales/purchase bill a return (or annexure) note was adjusted
/// against for a specific B2B opening bill. One BillAdjustment receipt bill row
/// can be split across several source bills (e.g. 28,000 split as 10,000 + 18,000)
/// — one row per source bill.
/// </summary>
public class OpeningBillNoteAdjustment
{
    /// <summary>
    /// Together with LedgerOpeningBillId, FinancialYearId and PartyId scope each row; several rows
    /// may share one opening bill.
    /// </summary>
    public int Id { get; set; }
    public int LedgerOpeningBillId { get; set; }
    public int FinancialYearId { get; set; }
    public int PartyId { get; set; }

    [Required, MaxLength(50)] public string NoteNo { get; set; } = string.Empty;

    /// <summary>The picked sales/purchase bill's Id — for navigation/reversal only.</summary>
    public int? CreditNoteId { get; set; }

    public DateTime NoteDate { get; set; }
    /// <summary>
    /// The amounts of the rows for one opening bill together make up the split, for example 10,000
    /// + 18,000 = 28,000.
    /// </summary>
    public decimal AdjustedAmount { get; set; }
}
