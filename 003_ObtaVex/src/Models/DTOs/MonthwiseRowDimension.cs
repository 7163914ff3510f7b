/*
 * Chooses the master whose values form each row of a month-wise report.
 */
namespace ObtaVex.Models.DTOs;

public enum MonthwiseRowDimension
{
    Party,
    Product,
    Division,
    MainCompany,
    Area,
    City,
    Route,
    Salesman
}
