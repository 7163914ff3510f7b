using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

/// <summary>
/// One key/value setting row in the master AppSettings table.
/// </summary>
public class AppSettings
{
    public int Id { get; set; }
    [Required, MaxLength(200)] public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    [MaxLength(100)] public string? Category { get; set; }
}
