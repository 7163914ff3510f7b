/*
 * Master record for a company, with a code, name, contact details, two discount figures, an active
 * flag and a creation time.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class MainCompany
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string Code { get; set; } = string.Empty;
    [Required, MaxLength(200)] public string Name { get; set; } = string.Empty;
    [MaxLength(50)] public string? LegacyCode { get; set; }
    [MaxLength(500)] public string? Email { get; set; }
    [MaxLength(20)] public string? Phone { get; set; }
    [MaxLength(20)] public string? Mobile { get; set; }
    /// <summary>
    /// Two separate discount values. This class does not combine them or limit their range.
    /// </summary>
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    /// <summary>
    /// A new company is active unless this is cleared.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
}
