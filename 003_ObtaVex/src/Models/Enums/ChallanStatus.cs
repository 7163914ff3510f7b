/*
 * Tracks a challan as open, partially converted, converted or cancelled.
 */
namespace ObtaVex.Models.Enums;

public enum ChallanStatus
{
    Open = 0,
    PartiallyConverted = 1,
    Converted = 2,
    Cancelled = 3
}
