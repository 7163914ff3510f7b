using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

/// <summary>
/// One accounting year (1 April to 31 March). Transaction rows carry its Id as FinancialYearId.
/// </summary>
public class FinancialYear
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string Name { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int StartYear { get; set; }
    public int EndYear { get; set; }
    [MaxLength(200)] public string? DatabaseFileName { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Set when the year is closed at year end; a closed year is read-only.
    /// </summary>
    public DateTime? ClosedDate { get; set; }
    public bool IsReadOnly { get; set; }
}
