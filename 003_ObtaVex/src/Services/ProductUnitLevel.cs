/*
 * Picks the primary, secondary or sub-secondary unit of a product.
 */
namespace ObtaVex.Services;

public enum ProductUnitLevel
{
    Primary,
    Secondary,
    SubSecondary
}
