/*
 * Sets the range of a dashboard chart: Today, Mtd or Fy.
 */
namespace ObtaVex.Services;

public enum DashboardChartPeriod
{
    Today,
    Mtd,
    Fy
}
