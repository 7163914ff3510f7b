using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class State
{
    public int Id { get; set; }
    [Required, MaxLength(50)]
    public string Code { get; set; } = string.Empty;
    [Required, MaxLength(200)]
    public string Name { get; set; } = string.Empty;
    [MaxLength(50)]
    public string? LegacyCode { get; set; }
    /// <summary>
    /// Short state code used for GST; optional, max 10 characters.
    /// </summary>
    [MaxLength(10)]
    public string? GSTCode { get; set; }
    /// <summary>Set for a union territory; GSTR-2 gives a supplier there without a GSTIN a UIN_ identifier.</summary>
    public bool IsUnionTerritory { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }
}
