/*
 * Selects the output side or the input side of a GST report.
 */
namespace ObtaVex.Services;

public enum GstReportSide
{
    Output,
    Input
}
