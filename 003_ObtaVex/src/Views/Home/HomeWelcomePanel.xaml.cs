using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ObtaVex.Services;

namespace ObtaVex.Views.Home;

/// <summary>
/// The panel behind the MDI children on the main window: the active firm and financial year, and
/// the home screen ticker line (HomeScreenTicker) scrolling along the bottom.
/// </summary>
public partial class HomeWelcomePanel : UserControl
{
    public HomeWelcomePanel()
    {
        InitializeComponent();
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        Refresh();
        RefreshTicker();
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        TickerText.BeginAnimation(Canvas.LeftProperty, null);
    }

    /// <summary>Shows the active firm and financial year.</summary>
    public void Refresh()
    {
        var (firm, financialYear) = ActiveContextDisplayHelper.GetDisplayLabels();
        FirmNameText.Text = firm;
        FinancialYearText.Text = financialYear;
    }

    /// <summary>Reloads the ticker line and restarts its scroll at the saved speed.</summary>
    public void RefreshTicker()
    {
        TickerText.Text = HomeScreenTicker.BuildLine();
        StartTicker();
    }

    private void TickerCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => StartTicker();

    private void StartTicker()
    {
        TickerText.BeginAnimation(Canvas.LeftProperty, null);
        TickerText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var from = TickerCanvas.ActualWidth;
        var to = -TickerText.DesiredSize.Width;
        if (from <= 0 || string.IsNullOrEmpty(TickerText.Text))
            return;

        var seconds = (from - to) / HomeScreenTicker.CurrentSpeedPixelsPerSecond();
        var animation = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        TickerText.BeginAnimation(Canvas.LeftProperty, animation);
    }
}
