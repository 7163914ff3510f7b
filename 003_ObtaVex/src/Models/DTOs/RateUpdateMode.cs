namespace ObtaVex.Models.DTOs;

/// <summary>
/// Chooses how a rate update changes a rate: raise or lower it by a percentage, or set, add or
/// subtract an absolute amount.
/// </summary>
public enum RateUpdateMode
{
    PercentageIncrease = 0,
    PercentageDecrease = 1,
    AbsoluteSet = 2,
    AbsoluteIncrease = 3,
    AbsoluteDecrease = 4
}
