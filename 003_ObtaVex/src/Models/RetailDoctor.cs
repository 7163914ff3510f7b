/*
 * Stores a doctor for retail use with a required code and name, an optional mobile number, an
 * active flag that defaults to true, and created and modified dates.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class RetailDoctor
{
    public int Id { get; set; }

    [Required, MaxLength(50)]
    public string Code { get; set; } = string.Empty;

    [Required, MaxLength(150)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(20)]
    public string? Mobile { get; set; }

    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }
}
