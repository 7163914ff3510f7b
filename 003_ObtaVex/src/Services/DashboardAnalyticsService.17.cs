namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
}
