namespace ObtaVex.Services;

/// <summary>Window of the dashboard's daily trend charts.</summary>
public static class DashboardPeriod
{
    /// <summary>Days in a daily trend when the caller names no window.</summary>
    public const int DefaultDays = 30;
}
