using System.Windows;

namespace ObtaVex.Views.Dashboard;

/// <summary>
/// Carries the action id of a clicked dashboard chart element up as <see cref="DashboardChartPanel.ChartActionEvent"/>.
/// </summary>
public class DashboardChartActionEventArgs : RoutedEventArgs
{
    public DashboardChartActionEventArgs(RoutedEvent routedEvent, string actionId)
        : base(routedEvent)
    {
        ActionId = actionId;
    }

    public string ActionId { get; }
}
