/*
 * Shows outstanding balances for a date range, optionally narrowed to one party id, with entries
 * in a grid and totals overall and per age bucket (0-30, 31-60, 61-90, 90+). The Generate button
 * and LoadForParty both run GenerateForCurrentPartyAsync. LoadForParty fills the party id at once
 * but defers the run to the view's Loaded event.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Views.Reports
{
    public partial class OutstandingReportView : UserControl
    {
        private readonly IReportEngine? _reportEngine;
        private bool _autoGeneratePending;

        public OutstandingReportView()
        {
            InitializeComponent();
            try
            {
                _reportEngine = App.Services.GetRequiredService<IReportEngine>();
            }
            catch (Exception) { }
            // The start defaults to the most recent April 1. In February the start is April 1 of
            // the previous year; in May it is April 1 of the current year.
            FromDatePicker.SelectedDate = new DateTime(DateTime.Today.Year, 4, 1);
            if (DateTime.Today.Month < 4)
                FromDatePicker.SelectedDate = new DateTime(DateTime.Today.Year - 1, 4, 1);
            ToDatePicker.SelectedDate = DateTime.Today;
            Loaded += (_, _) =>
            {
                // Enter drills down using the "Outstanding" key, and other keys are marked handled
                // only if the navigation helper handled them.
                OutstandingGrid.PreviewKeyDown += (_, e) =>
                {
                    if (ReportGridKeyboardNavigation.TryDrillOnEnter(OutstandingGrid, e, "Outstanding"))
                        return;
                    if (ReportGridKeyboardNavigation.TryHandle(OutstandingGrid, e))
                        e.Handled = true;
                };
            };
        }

        /// <summary>
        /// Pre-fills the party filter and generates the report once the view has loaded.
        /// </summary>
        public void LoadForParty(int partyId, string? partyName)
        {
            PartyIdFilter.Text = partyId.ToString();
            // If this is called more than once before loading, only one deferred run happens,
            // because the first handler to fire clears the flag and the others return early.
            _autoGeneratePending = true;
            RoutedEventHandler? onLoaded = null;
            onLoaded = async (_, _) =>
            {
                Loaded -= onLoaded;
                if (!_autoGeneratePending) return;
                _autoGeneratePending = false;
                await GenerateForCurrentPartyAsync(partyName);
            };
            Loaded += onLoaded;
        }

        private async void Generate_Click(object sender, RoutedEventArgs e)
            => await GenerateForCurrentPartyAsync();

        private async Task GenerateForCurrentPartyAsync(string? partyNameHint = null)
        {
            if (_reportEngine == null) { MessageBox.Show("Report engine not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            LoadingText.Text = "Loading...";
            LoadingText.Visibility = Visibility.Visible;
            OutstandingGrid.Visibility = Visibility.Hidden;
            try
            {
                var filter = new ReportFilter
                {
                    FromDate = FromDatePicker.SelectedDate ?? DateTime.Today.AddMonths(-12),
                    ToDate = ToDatePicker.SelectedDate ?? DateTime.Today
                };
                // A blank, non-numeric, zero or negative id leaves PartyId unset, so the report
                // covers all parties.
                if (int.TryParse(PartyIdFilter.Text.Trim(), out var pid) && pid > 0)
                    filter.PartyId = pid;
                var data = await _reportEngine.GenerateOutstanding(filter);
                OutstandingGrid.ItemsSource = data.Entries;
                OutstandingGrid.Visibility = Visibility.Visible;
                LoadingText.Visibility = Visibility.Hidden;
                TotalOutstandingText.Text = $"Total: ₹ {data.TotalOutstanding:N2}";
                Total0To30Text.Text = $"0-30: ₹ {data.Total0To30:N2}";
                Total31To60Text.Text = $"31-60: ₹ {data.Total31To60:N2}";
                Total61To90Text.Text = $"61-90: ₹ {data.Total61To90:N2}";
                TotalOver90Text.Text = $"90+: ₹ {data.TotalOver90:N2}";
                if (!string.IsNullOrWhiteSpace(partyNameHint) && filter.PartyId.HasValue)
                    LoadingText.Text = $"Account: {partyNameHint}";
            }
            catch (Exception ex)
            {
                LoadingText.Text = "Error: " + ex.Message;
                LoadingText.Visibility = Visibility.Visible;
            }
        }
    }
}
