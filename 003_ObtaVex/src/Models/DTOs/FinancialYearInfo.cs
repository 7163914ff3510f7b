namespace ObtaVex.Models.DTOs;

/// <summary>
/// A financial year as listed by the database manager.
/// </summary>
public class FinancialYearInfo
{
    public string DisplayName { get; set; } = string.Empty;
    public int EndYear { get; set; }
    public int FinancialYearId { get; set; }
    public bool IsActive { get; set; }
    public bool IsReadOnly { get; set; }
    public int StartYear { get; set; }
}
