namespace ObtaVex.Models.Enums;

/// <summary>
/// Tracks an order as open, partially fulfilled, fully fulfilled or cancelled.
/// </summary>
public enum OrderStatus
{
    Open = 0,
    PartiallyFulfilled = 1,
    FullyFulfilled = 2,
    Cancelled = 3
}
