/*
 * Master row for a city: required code and name, optional pincode of up to ten characters; rows
 * start active.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class City
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string Code { get; set; } = string.Empty;
    [Required, MaxLength(200)] public string Name { get; set; } = string.Empty;
    [MaxLength(50)] public string? LegacyCode { get; set; }
    /// <summary>
    /// StateId is nullable, so a city may have no state; the State navigation then stays null.
    /// </summary>
    public int? StateId { get; set; }
    [MaxLength(10)] public string? Pincode { get; set; }
    [MaxLength(500)] public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }

    public virtual State? State { get; set; }
}
