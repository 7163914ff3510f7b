namespace ObtaVex.Models;

/// <summary>
/// A transaction row that carries the financial year it belongs to.
/// </summary>
public interface IFinancialYearScoped
{
    int FinancialYearId { get; set; }
}
