/*
 * Chooses the GST return period: monthly, quarterly, annual or a custom range.
 */
namespace ObtaVex.Services.GSTReturns;

public enum GstReturnPeriodMode
{
    Monthly,
    Quarterly,
    Annual,
    Custom
}
