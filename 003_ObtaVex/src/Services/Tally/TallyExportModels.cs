using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Tally;

/// <summary>
/// What to export to Tally and for which period.
/// </summary>
public class TallyExportOptions
{
    public bool AlterExistingMasters { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public int FinancialYearId { get; set; }
    public DateTime FromDate { get; set; }
    public bool IncludeMasters { get; set; }
    public bool IncludeOpenings { get; set; }
    public bool IncludeUnusedLedgers { get; set; }
    public bool IncludeVouchers { get; set; }
    public DateTime ToDate { get; set; }
}
