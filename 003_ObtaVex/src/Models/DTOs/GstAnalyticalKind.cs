/*
 * Chooses how a GST analysis groups figures: by tax, by HSN or by party.
 */
namespace ObtaVex.Models.DTOs;

public enum GstAnalyticalKind
{
    TaxWise,
    HsnWise,
    PartyWise
}
