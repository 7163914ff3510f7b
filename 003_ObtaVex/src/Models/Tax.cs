/*
 * Defines a tax master row with a required code and name, a decimal Rate, an optional legacy code
 * and an active flag.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class Tax
{
    public int Id { get; set; }
    [Required, MaxLength(50)]
    public string Code { get; set; } = string.Empty;
    [Required, MaxLength(100)]
    public string Name { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    [MaxLength(50)]
    public string? LegacyCode { get; set; }
    public bool IsActive { get; set; } = true;
}
