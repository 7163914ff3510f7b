/*
 * Marks a stock movement as none, inward or outward.
 */
namespace ObtaVex.Services;

public enum StockMovementMode
{
    None,
    Inward,
    Outward
}
