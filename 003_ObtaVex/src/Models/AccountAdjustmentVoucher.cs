using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

/// <summary>Metadata for a posted <see cref="JournalVoucher"/> — host-book INT/EXT adjustment.</summary>
public class AccountAdjustmentVoucher
{
    public int Id { get; set; }
    public int PartyId { get; set; }
    public int JournalVoucherId { get; set; }

    /// <summary><see cref="PeriodAdjustmentKind.Internal"/> or <see cref="PeriodAdjustmentKind.External"/>.</summary>
    [Required, MaxLength(20)]
    public string Kind { get; set; } = string.Empty;

    /// <summary>
    /// The period bounds are stored as given; nothing here checks that PeriodFrom is not after
    /// PeriodTo.
    /// </summary>
    public DateTime PeriodFrom { get; set; }
    public DateTime PeriodTo { get; set; }
    public decimal Amount { get; set; }
}
