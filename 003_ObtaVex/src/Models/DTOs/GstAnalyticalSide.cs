/*
 * Picks whether a GST analysis reads the sale side or the purchase side.
 */
namespace ObtaVex.Models.DTOs;

public enum GstAnalyticalSide
{
    Sale,
    Purchase
}
