/*
 * Master record for a ledger group, with a required code and name, an optional legacy code, and an
 * optional link to a ledger account group.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class LedgerGroup
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string Code { get; set; } = string.Empty;
    [Required, MaxLength(200)] public string Name { get; set; } = string.Empty;
    [MaxLength(50)] public string? LegacyCode { get; set; }
    /// <summary>
    /// The ID and the navigation property are both nullable, so a group can exist without any
    /// ledger account group.
    /// </summary>
    public int? LedgerAccountGroupId { get; set; }
    public LedgerAccountGroup? LedgerAccountGroup { get; set; }
    [MaxLength(500)] public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// This is set from local time (DateTime.Now), not UTC, when the object is constructed.
    /// </summary>
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }
}
