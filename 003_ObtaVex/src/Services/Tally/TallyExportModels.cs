using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Tally;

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
