/*
 * Fills a dashboard control with a greeting, the firm and year labels, today's date and the client
 * code, then loads KPIs, alerts and overview charts. The services are resolved once in the
 * constructor, and any that fail to resolve stay null. The Loaded event, the Refresh button and
 * the public RefreshAsync all run the same LoadDashboardAsync. The trend button runs a separate
 * current-versus-previous-FY comparison on a worker thread and lists the declines it finds.
 * Quick-action buttons and chart actions hand their string ids to the main window's toolbar
 * dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Dashboard
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// These fields can be null if resolution failed in the constructor, so each method that
        /// uses them checks for null before touching them.
        /// </summary>
        private readonly IReportEngine _reportEngine;
        private readonly IDatabaseManager _databaseManager;
        private readonly DashboardAnalyticsService _analytics;

        public DashboardView()
        {
            InitializeComponent();

            // Trend analysis compares FY totals, so it is reports-only.
            AnalyzeTrendsButton.Visibility = UserAuthorization.CanViewReports
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Resolution runs after InitializeComponent, so the controls exist even when a service
            // is missing. If one call throws, that field and every field resolved after it stay
            // null.
            try
            {
                _reportEngine = App.Services.GetRequiredService<IReportEngine>();
                _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
                _analytics = App.Services.GetRequiredService<DashboardAnalyticsService>();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Every firing of Loaded triggers a full reload, so the control shows fresh data each time
        /// it enters the visual tree.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDashboardAsync();
        }

        /// <summary>
        /// Lets code outside the control request the same full reload that the Refresh button
        /// performs.
        /// </summary>
        public async Task RefreshAsync()
        {
            await LoadDashboardAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadDashboardAsync();
        }

        /// <summary>
        /// Compares the current and previous FY and lists customers and items that fell by more than 20%.
        /// </summary>
        private async void AnalyzeTrends_Click(object sender, RoutedEventArgs e)
        {
            // Authorization is checked again here, because hiding the button in the constructor is
            // only a visual guard.
            if (!UserAuthorization.CanViewReports || _databaseManager == null)
                return;

            // The button is disabled before the first await. A second click while a comparison is
            // running therefore returns here, and the finally block re-enables the button whatever
            // the outcome.
            if (!AnalyzeTrendsButton.IsEnabled)
                return;
            AnalyzeTrendsButton.IsEnabled = false;
            TrendStatusText.Text = "Comparing the current and previous FY…";

            try
            {
                var builder = App.Services.GetRequiredService<Services.Reporting.YearComparisonReportBuilder>();
                // Task.Run keeps the database comparison off the UI thread and unwraps the
                // returned task. The 20m is the percentage drop threshold.
                var alerts = await Task.Run(() =>
                    Services.Reporting.YearComparisonTrendAlerts.BuildAsync(_databaseManager, builder, 20m));

                // When no declines are found, a single placeholder alert is shown so the list
                // never appears blank after a completed run.
                TrendAlertsListView.ItemsSource = alerts.Count > 0
                    ? alerts
                    : new[] { new DashboardAlert { Message = "No customers or items fell by more than 20%." } };
                TrendAlertsListView.Visibility = Visibility.Visible;
                TrendStatusText.Text = $"FY trend analysis complete · {DateTime.Now:HH:mm}";
            }
            catch (Exception ex)
            {
                // The exception message is shown to the user and any earlier results are hidden,
                // so stale alerts do not remain visible.
                TrendStatusText.Text = "FY trend analysis unavailable: " + ex.Message;
                TrendAlertsListView.Visibility = Visibility.Collapsed;
            }
            finally
            {
                AnalyzeTrendsButton.IsEnabled = true;
            }
        }

        private async Task LoadDashboardAsync()
        {
            // Hours 0–11 give Morning, 12–16 Afternoon and 17–23 Evening. For example, 16:59 gives
            // h = 16, which is Afternoon.
            int h = DateTime.Now.Hour;
            string timeGreeting = h < 12 ? "Morning" : h < 17 ? "Afternoon" : "Evening";
            WelcomeText.Text = "Good " + timeGreeting;

            var (firmLabel, yearLabel) = ActiveContextDisplayHelper.GetDisplayLabels();
            FirmNameText.Text = firmLabel;
            YearNameText.Text = "Financial Year: " + yearLabel;

            DateText.Text = DateTime.Today.ToString("dddd, dd MMMM yyyy");

            // The header fields are filled before the service check, so they appear even when the
            // no-year state is shown.
            ClientCodeText.Text = await ClientCodeDisplayHelper.GetDisplayAsync();
            
            if (_databaseManager == null || _reportEngine == null)
            {
                ShowNoYearMessage();
                return;
            }

            try
            {
                // A database with no financial years cannot produce KPIs, so the placeholder state
                // is shown instead.
                var availableYears = _databaseManager.GetAvailableYears();
                if (availableYears.Count == 0)
                {
                    ShowNoYearMessage();
                    return;
                }

                // KPIs, alerts and charts load one after another. An exception at any step jumps
                // to the catch, which blanks every KPI again, so LastRefreshText changes only when
                // all three succeed.
                HideNoYearMessage();

                var kpis = await _reportEngine.GenerateDashboardKPIs();
                DisplayKPIs(kpis);

                var alerts = await _reportEngine.GenerateDashboardAlerts();
                DisplayAlerts(alerts);

                await LoadOverviewChartsAsync();

                LastRefreshText.Text = $"Updated {DateTime.Now:HH:mm:ss}";
            }
            catch (Exception ex)
            {
                ShowNoYearMessage();
            }
        }

        /// <summary>
        /// Money values go through FormatCurrency. Product and party counts use N0 for group
        /// separators, and the other counts print as plain integers.
        /// </summary>
        private void DisplayKPIs(DashboardKPIs kpis)
        {
            KpiTodaysSales.Text = FormatCurrency(kpis.TodaysSales);
            KpiTodaysSalesCount.Text = $"{kpis.TodaysSalesCount} invoice(s)";

            KpiTodaysPurchase.Text = FormatCurrency(kpis.TodaysPurchase);
            KpiTodaysPurchaseCount.Text = $"{kpis.TodaysPurchaseCount} invoice(s)";

            KpiTodaysCollection.Text = FormatCurrency(kpis.TodaysCollection);

            KpiAlertCount.Text = kpis.AlertCount.ToString();

            KpiMtdSales.Text = FormatCurrency(kpis.MonthToDateSales);
            KpiMtdPurchase.Text = FormatCurrency(kpis.MonthToDatePurchase);

            KpiTotalReceivable.Text = FormatCurrency(kpis.TotalReceivable);
            KpiTotalPayable.Text = FormatCurrency(kpis.TotalPayable);

            KpiNearExpiry.Text = kpis.NearExpiryCount.ToString();
            KpiNegativeStock.Text = kpis.NegativeStockCount.ToString();
            KpiBelowMinStock.Text = kpis.BelowMinStockCount.ToString();

            KpiActiveProducts.Text = kpis.ActiveProductCount.ToString("N0");
            KpiActiveParties.Text = kpis.ActivePartyCount.ToString("N0");
            KpiOverCreditLimit.Text = kpis.OverCreditLimitCount.ToString();
        }

        private void DisplayAlerts(List<DashboardAlert> alerts)
        {
            // Only a Severity of exactly "Critical" gets the "!" icon and the red-tinted
            // background. Every other value gets a bullet and a yellow tint.
            var displayItems = alerts.Select(a => new AlertDisplayItem
            {
                Message = a.Message,
                Severity = a.Severity,
                Icon = a.Severity == "Critical" ? "!" : "•",
                BackgroundColor = a.Severity == "Critical" 
                    ? new SolidColorBrush(Color.FromRgb(253, 237, 236))
                    : new SolidColorBrush(Color.FromRgb(254, 249, 231))
            }).ToList();

            // An empty alert list becomes a single green "OK" row, so the list always has content.
            if (displayItems.Count == 0)
            {
                displayItems.Add(new AlertDisplayItem
                {
                    Message = "No alerts at this time.",
                    Severity = "OK",
                    Icon = "✓",
                    BackgroundColor = new SolidColorBrush(Color.FromRgb(234, 250, 241))
                });
            }

            AlertsListView.ItemsSource = displayItems;
        }

        /// <summary>
        /// The button's Tag carries the toolbar action id. A button without a string Tag, or a main
        /// window of another type, makes the click do nothing.
        /// </summary>
        private void QuickAction_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string menuTag)
            {
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.InvokeMainToolbarAction(menuTag);
                }
            }
        }

        private async Task LoadOverviewChartsAsync()
        {
            // Clearing first stops repeated loads from stacking panels. It also removes charts
            // when the user lacks report rights.
            OverviewChartsHost.Children.Clear();

            if (_analytics == null || !UserAuthorization.CanViewReports)
                return;

            try
            {
                // The sales chart is added before the purchase chart, which fixes their order in
                // the host panel.
                var (sales, purchase) = await Task.Run(() => _analytics.LoadOverviewSparklinesAsync());

                AddOverviewChart(sales);
                AddOverviewChart(purchase);
            }
            catch (Exception ex)
            {
            }
        }

        private void AddOverviewChart(DashboardChart chart)
        {
            var panel = new DashboardChartPanel();
            // The handler is attached before Bind, and it forwards the chart's action id to the
            // same toolbar dispatcher the quick actions use.
            panel.ChartAction += (_, ev) =>
            {
                if (ev is DashboardChartActionEventArgs args &&
                    Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.InvokeMainToolbarAction(args.ActionId);
                }
            };

            panel.Bind(chart);
            OverviewChartsHost.Children.Add(panel);
        }

        /// <summary>
        /// N0 rounds to whole units and groups digits by the current culture. For example,
        /// 1234567.6 becomes "₹ 1,234,568" under a comma-grouping culture.
        /// </summary>
        private static string FormatCurrency(decimal value)
            => $"₹ {value:N0}";

        /// <summary>
        /// Used both for "no year" and for any load failure. It clears the charts, hides the alerts
        /// list and resets each KPI value to "-".
        /// </summary>
        private void ShowNoYearMessage()
        {
            OverviewChartsHost.Children.Clear();
            NoYearMessage.Visibility = Visibility.Visible;
            AlertsListView.Visibility = Visibility.Collapsed;

            KpiTodaysSales.Text = "-";
            KpiTodaysPurchase.Text = "-";
            KpiTodaysCollection.Text = "-";
            KpiAlertCount.Text = "-";

            KpiMtdSales.Text = "-";
            KpiMtdPurchase.Text = "-";

            KpiTotalReceivable.Text = "-";
            KpiTotalPayable.Text = "-";

            KpiNearExpiry.Text = "-";
            KpiNegativeStock.Text = "-";
            KpiBelowMinStock.Text = "-";

            KpiActiveProducts.Text = "-";
            KpiActiveParties.Text = "-";
            KpiOverCreditLimit.Text = "-";
        }

        /// <summary>
        /// Only the message and the alerts list are toggled here. The charts are rebuilt later by
        /// LoadOverviewChartsAsync.
        /// </summary>
        private void HideNoYearMessage()
        {
            NoYearMessage.Visibility = Visibility.Collapsed;
            AlertsListView.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A row bound by AlertsListView. Its init-only properties fix each row at creation, and
        /// the defaults keep every property non-null.
        /// </summary>
        private sealed class AlertDisplayItem
        {
            public string Message { get; init; } = string.Empty;
            public string Severity { get; init; } = string.Empty;
            public string Icon { get; init; } = string.Empty;
            public Brush BackgroundColor { get; init; } = Brushes.Transparent;
        }
    }
}
