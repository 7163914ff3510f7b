/*
 * Chooses the rate used to value items in a report; SaleRate is zero and the default.
 */
namespace ObtaVex.Models.DTOs;

public enum ReportValuationBasis
{
    SaleRate = 0,
    Mrp = 1,
    PurchaseRate = 2,
    Epr = 3,
    Npr = 4,
    Ptr = 5
}
