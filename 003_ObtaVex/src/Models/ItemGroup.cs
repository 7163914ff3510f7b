/*
 * Item group master row, shaped like ItemCategory: required Code and Name, optional LegacyCode and
 * Description, and active by default.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class ItemGroup
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string Code { get; set; } = string.Empty;
    [Required, MaxLength(200)] public string Name { get; set; } = string.Empty;
    [MaxLength(50)] public string? LegacyCode { get; set; }
    [MaxLength(500)] public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
}
