namespace ObtaVex.Models.DTOs;

/// <summary>
/// Detail lists each row; Summary shows only totals.
/// </summary>
public enum ReportDetailMode
{
    Detail = 0,
    Summary = 1
}
