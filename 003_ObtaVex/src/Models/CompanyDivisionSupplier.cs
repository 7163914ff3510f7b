namespace ObtaVex.Models;

/// <summary>
/// A supplier party that a company division's goods are bought from (and returned to).
/// </summary>
public class CompanyDivisionSupplier
{
    public int Id { get; set; }
    public int CompanyDivisionId { get; set; }
    public int PartyId { get; set; }
    public bool IsPrimary { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
