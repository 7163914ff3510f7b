/*
 * Salesman master row with a required Code and Name, optional contact fields, and IsActive true by
 * default. CreatedDate is set to local time when the object is built, and ModifiedDate stays null
 * until set.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class Salesman
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string Code { get; set; } = string.Empty;
    [Required, MaxLength(200)] public string Name { get; set; } = string.Empty;
    [MaxLength(50)] public string? LegacyCode { get; set; }
    [MaxLength(20)] public string? Phone { get; set; }
    [MaxLength(20)] public string? Mobile { get; set; }
    [MaxLength(500)] public string? Email { get; set; }
    [MaxLength(500)] public string? Address { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }
}
