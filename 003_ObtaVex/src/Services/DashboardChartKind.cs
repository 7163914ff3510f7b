/*
 * Draws a dashboard chart as bars or as lines.
 */
namespace ObtaVex.Services;

public enum DashboardChartKind
{
    Bar,
    Line
}
