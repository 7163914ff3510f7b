/*
 * Computes a levy as a fixed amount or as a percentage of taxable value plus GST.
 */
namespace ObtaVex.Models.Enums;

public enum LevyCalculationMode
{
    FixedAmount = 0,
    PercentOfTaxablePlusGst = 1
}
