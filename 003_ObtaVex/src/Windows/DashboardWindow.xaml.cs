/*
 * Shows a greeting, today's date, sales and balance figures, and alerts each time the window loads
 * or Refresh is clicked. The report engine and database manager come from the service container.
 * If resolving them fails, if the database manager reports no years, or if any data call throws,
 * every figure becomes a dash and a no-year message replaces the alert list. Pressing Enter closes
 * the window.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class DashboardWindow : System.Windows.Window
    {
        private readonly IReportEngine _reportEngine;
        private readonly IDatabaseManager _databaseManager;

        public DashboardWindow()
        {
            InitializeComponent();

            // Errors while resolving services are swallowed, which leaves both fields null.
            // LoadDashboardAsync checks for that and shows the no-year state.
            try
            {
                _reportEngine = App.Services.GetRequiredService<IReportEngine>();
                _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            }
            catch (Exception)
            {
            }

            Loaded += DashboardWindow_Loaded;
        }

        /// <summary>
        /// An event handler has to be async void. LoadDashboardAsync catches the errors from its
        /// data calls itself.
        /// </summary>
        private async void DashboardWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            await LoadDashboardAsync();
        }

        private async System.Threading.Tasks.Task LoadDashboardAsync()
        {
            var hour = DateTime.Now.Hour;
            // Hours 0 to 11 give Morning, 12 to 16 give Afternoon, and 17 to 23 give Evening. For
            // example, 16:59 is hour 16, so it shows Afternoon.
            var greeting = hour < 12 ? "Morning" : hour < 17 ? "Afternoon" : "Evening";
            WelcomeText.Text = $"Good {greeting}, Admin";
            // Day and month names follow the current culture.
            DateText.Text = DateTime.Today.ToString("dddd, dd MMMM yyyy");

            if (_databaseManager == null || _reportEngine == null)
            {
                ShowNoYearMessage();
                return;
            }

            try
            {
                var years = _databaseManager.GetAvailableYears();
                // An empty year list means there is nothing to report on.
                if (years.Count == 0)
                {
                    ShowNoYearMessage();
                    return;
                }

                // The alert list is made visible before the data calls. If a later call throws,
                // the catch collapses it again.
                HideNoYearMessage();

                var kpis = await _reportEngine.GenerateDashboardKPIs();
                DisplayKPIs(kpis);

                // Alerts are fetched only after the KPIs load successfully, so a KPI failure skips
                // them.
                var alerts = await _reportEngine.GenerateDashboardAlerts();
                DisplayAlerts(alerts);
            }
            catch (InvalidOperationException)
            {
                // Both catch blocks do the same thing: any failure is shown as the no-year state.
                ShowNoYearMessage();
            }
            catch (Exception)
            {
                ShowNoYearMessage();
            }
        }

        private void DisplayKPIs(Models.DTOs.DashboardKPIs kpis)
        {
            // N0 rounds to whole units and adds group separators. For example, 12345.6 becomes ₹
            // 12,346 in a culture that groups with commas.
            KpiTodaysSales.Text = $"₹ {kpis.TodaysSales:N0}";
            KpiTodaysPurchase.Text = $"₹ {kpis.TodaysPurchase:N0}";
            KpiTodaysCollection.Text = $"₹ {kpis.TodaysCollection:N0}";
            KpiTotalReceivable.Text = $"₹ {kpis.TotalReceivable:N0}";
            KpiTotalPayable.Text = $"₹ {kpis.TotalPayable:N0}";
            KpiNearExpiry.Text = kpis.NearExpiryCount.ToString();
            KpiNegativeStock.Text = kpis.NegativeStockCount.ToString();
        }

        private void DisplayAlerts(System.Collections.Generic.List<Models.DTOs.DashboardAlert> alerts)
        {
            // Severity must equal "Critical" exactly, including case, to get the red icon and
            // tint. Any other value, null included, gets the yellow style.
            var alertDisplayItems = alerts.Select(a => new AlertDisplayItem
            {
                Message = a.Message,
                Icon = a.Severity == "Critical" ? "🔴" : "🟡",
                BackgroundColor = a.Severity == "Critical"
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 237, 236))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 249, 231))
            }).ToList();

            // An empty result shows one green placeholder row, so the list is never blank.
            if (alertDisplayItems.Count == 0)
            {
                alertDisplayItems.Add(new AlertDisplayItem
                {
                    Message = "No alerts at this time.",
                    Icon = "✅",
                    BackgroundColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(234, 250, 241))
                });
            }

            AlertsListView.ItemsSource = alertDisplayItems;
        }

        /// <summary>
        /// Dashes replace every figure so that values from an earlier load do not stay on screen.
        /// </summary>
        private void ShowNoYearMessage()
        {
            NoYearMessage.Visibility = System.Windows.Visibility.Visible;
            AlertsListView.Visibility = System.Windows.Visibility.Collapsed;

            KpiTodaysSales.Text = "-";
            KpiTodaysPurchase.Text = "-";
            KpiTodaysCollection.Text = "-";
            KpiTotalReceivable.Text = "-";
            KpiTotalPayable.Text = "-";
            KpiNearExpiry.Text = "-";
            KpiNegativeStock.Text = "-";
        }

        private void HideNoYearMessage()
        {
            NoYearMessage.Visibility = System.Windows.Visibility.Collapsed;
            AlertsListView.Visibility = System.Windows.Visibility.Visible;
        }

        private async void Refresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await LoadDashboardAsync();
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The preview event reaches the window before its child controls, so Enter closes the
            // window even when a focused control would otherwise take the key.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Close();
                e.Handled = true;
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // This handler acts only if Enter arrives here unhandled, so the window is closed
            // once.
            if (e.Key == System.Windows.Input.Key.Enter && !e.Handled)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
