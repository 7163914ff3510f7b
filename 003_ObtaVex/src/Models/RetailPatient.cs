/*
 * Stores a retail patient with a required code and name, optional contact details and an optional
 * default doctor; new rows start active, with CreatedDate set to local now.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class RetailPatient
{
    public int Id { get; set; }

    [Required, MaxLength(50)]
    public string Code { get; set; } = string.Empty;

    [Required, MaxLength(150)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(20)]
    public string? Mobile { get; set; }

    [MaxLength(200)]
    public string? Email { get; set; }

    [MaxLength(300)]
    public string? PlaceOrAddress { get; set; }

    /// <summary>
    /// Nullable, so a patient may have no default doctor; DefaultDoctor is the matching navigation.
    /// </summary>
    public int? DefaultDoctorId { get; set; }
    public virtual RetailDoctor? DefaultDoctor { get; set; }

    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }
}
