/*
 * Sets GST return filing to monthly or to quarterly under QRMP.
 */
namespace ObtaVex.Services;

public enum GstReturnFrequency
{
    Monthly,
    QuarterlyQrmp
}
