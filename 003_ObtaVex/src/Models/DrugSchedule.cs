using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

/// <summary>
/// Drug schedule master (H, H1, X, narcotic and the like) with the warning shown on sale.
/// </summary>
public class DrugSchedule
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string Code { get; set; } = string.Empty;
    [MaxLength(50)] public string? LegacyCode { get; set; }
    [Required, MaxLength(200)] public string Name { get; set; } = string.Empty;
    [MaxLength(500)] public string? WarningMessage { get; set; }
    public bool IsActive { get; set; } = true;
}
