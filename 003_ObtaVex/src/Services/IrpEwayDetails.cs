/*
 * Immutable record bundling transporter, integer distance, transport document, vehicle and mode
 * fields.
 */
namespace ObtaVex.Services
{
    public sealed record IrpEwayDetails(
        string TransId,
        string TransName,
        int    Distance,
        string TransDocNo,
        string TransDocDt,
        string VehNo,
        string VehType,
        string TransMode);
}
