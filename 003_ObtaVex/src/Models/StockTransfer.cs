/*
 * Records a quantity of one product moved between two free-text locations within a financial year,
 * with an optional transfer number and remarks.
 */
namespace ObtaVex.Models;

public class StockTransfer
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string? TransferNo { get; set; }
    public DateTime TransferDate { get; set; } = DateTime.Now;
    public string FromLocation { get; set; } = string.Empty;
    public string ToLocation { get; set; } = string.Empty;
    public int FinancialYearId { get; set; }
    public decimal Qty { get; set; }
    public string? Remarks { get; set; }
    public virtual FinancialYear FinancialYear { get; set; } = null!;
}
