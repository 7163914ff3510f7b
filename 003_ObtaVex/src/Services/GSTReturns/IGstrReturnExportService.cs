/*
 * Contract for writing GST return exports to a path the caller chooses. Every method is
 * asynchronous and returns a GstrExportResult describing the file, its return kind and its format.
 */
namespace ObtaVex.Services.GSTReturns;

using ObtaVex.Models.DTOs;

public interface IGstrReturnExportService
{
    Task<GstrExportResult> ExportGstr1ExcelAsync(GSTR1Data data, string filePath, string? firmGstin = null, string? firmName = null);

    Task<GstrExportResult> ExportGstr1JsonAsync(GSTR1Data data, string filePath, string? firmGstin = null);

    Task<GstrExportResult> ExportGstr3BExcelAsync(GSTR3BData data, string filePath, string? firmGstin = null, string? firmName = null);

    Task<GstrExportResult> ExportGstr3BJsonAsync(GSTR3BData data, string filePath, string? firmGstin = null);

    Task<GstrExportResult> ExportGstr2ExcelAsync(GSTR2Data data, string filePath, string? firmGstin = null);

    /// <summary>
    /// The GSTR-9 and GSTR-4 annual exports take only the period end and GSTIN, not return data.
    /// </summary>
    Task<GstrExportResult> ExportGstr9ExcelAsync(DateTime periodEnd, string filePath, string? firmGstin = null);

    Task<GstrExportResult> ExportGstr4AnnualExcelAsync(DateTime periodEnd, string filePath, string? firmGstin = null);
}
