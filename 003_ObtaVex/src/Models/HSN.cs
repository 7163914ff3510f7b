using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

/// <summary>
/// HSN/SAC code master, seeded from the bundled CSV.
/// </summary>
public class HSN
{
    public int Id { get; set; }
    [Required, MaxLength(20)] public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
}
