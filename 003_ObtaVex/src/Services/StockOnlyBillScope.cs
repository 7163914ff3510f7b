/*
 * Excludes stock-only bills, shows only them, or includes them with the rest.
 */
namespace ObtaVex.Services;

public enum StockOnlyBillScope
{
    Exclude,
    Only,
    Include
}
