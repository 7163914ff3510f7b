/*
 * Carries the chosen export kind and its filters for a master list export: one flag for active
 * records only, plus one list of ids for each filter.
 */
namespace ObtaVex.Services;

/// <summary>
/// Which master list to export and the filters picked for it.
/// </summary>
public class MasterListExportOptions
{
    /// <summary>
    /// Each id list starts as an empty list rather than null, so callers can add to it or enumerate
    /// it without a check.
    /// </summary>
    public List<int> AccountGroupIds { get; set; } = new();
    public bool ActiveOnly { get; set; }
    public List<int> AreaIds { get; set; } = new();
    public List<int> CategoryIds { get; set; } = new();
    public List<int> CityIds { get; set; } = new();
    public List<int> CompanyDivisionIds { get; set; } = new();
    public List<int> DoctorIds { get; set; } = new();
    public List<int> DrugSaltIds { get; set; } = new();
    public List<int> HsnIds { get; set; } = new();
    public List<int> ItemCategoryIds { get; set; } = new();
    public List<int> ItemGroupIds { get; set; } = new();
    public MasterListExportKind Kind { get; set; }
    public List<int> MainCompanyIds { get; set; } = new();
    public List<int> RootIds { get; set; } = new();
    public List<int> SalesmanIds { get; set; } = new();
    public List<int> StateIds { get; set; } = new();
    public List<int> TaxIds { get; set; } = new();
}
