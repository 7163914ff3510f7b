using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

/// <summary>
/// Our own expiry outbound pool — one row per Self-Expiry line awaiting return to the
/// supplier. IssuedQty tracks how much of the pool row has already been issued.
/// </summary>
public class SelfExpiryPoolEntry
{
    /// <summary>
    /// Pending qty is Qty - IssuedQty; for example Qty 10 with IssuedQty 4 leaves 6, and Status is
    /// then 1 (Partial).
    /// </summary>
    public int Id { get; set; }
    public int SelfExpiryEntryId { get; set; }
    /// <summary>
    /// Ties back to exactly one SelfExpiryEntryItem; a second pool row for the same item would
    /// issue the same stock twice.
    /// </summary>
    public int SelfExpiryEntryItemId { get; set; }
    public int? CompanyDivisionId { get; set; }
    public int ProductId { get; set; }

    [MaxLength(50)]
    public string BatchNo { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }

    /// <summary>Qty taken from the originating SelfExpiryEntryItem.</summary>
    public decimal Qty { get; set; }
    public decimal IssuedQty { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// Keep Status in step with IssuedQty: 0 when nothing is issued, 2 once IssuedQty reaches Qty.
    /// </summary>
    public int Status { get; set; } // 0 Open, 1 Partial, 2 Full

    public DateTime CreatedDate { get; set; } = DateTime.Now;
}
