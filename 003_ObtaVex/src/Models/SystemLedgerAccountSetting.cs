using ObtaVex.Models.Enums;

namespace ObtaVex.Models;

/// <summary>
/// One row per SystemLedgerRole, mapping it to the Party (ledger account master)
/// configured to carry that meaning.
/// </summary>
public class SystemLedgerAccountSetting
{
    public int Id { get; set; }
    /// <summary>
    /// One row per Role; a second row for the same role makes lookup ambiguous.
    /// </summary>
    public SystemLedgerRole Role { get; set; }
    public int PartyId { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }

    public virtual Party? Party { get; set; }
}
