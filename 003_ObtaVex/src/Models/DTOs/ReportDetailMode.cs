namespace ObtaVex.Models.DTOs;

/// <summary>
/// Detail lists each row; Summary shows only totals.
/// Product and Bill are the profit report's detail rows per product or per bill; BillWise is one row per bill.
/// </summary>
public enum ReportDetailMode
{
    Detail = 0,
    Summary = 1,
    Product = 2,
    Bill = 3,
    BillWise = 4
}
