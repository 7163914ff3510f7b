/*
 * Whether departmental drug figures come from sales, purchases or stock.
 */
namespace ObtaVex.Services.Reporting;

public enum DepartmentalDrugSide
{
    Sale,
    Purchase,
    Stock
}
