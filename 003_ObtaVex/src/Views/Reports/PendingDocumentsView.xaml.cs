/*
 * Runs pending challan, pending order and order-fulfillment reports and shows each in its own
 * grid. The constructor resolves a database manager from the application's service container and
 * builds the report view model over it. When the control loads, and again on Generate,
 * GenerateReportAsync reads the radio buttons to pick a report type, runs the view model's
 * generate command, and binds the matching result collection to one grid. Switching report type
 * with the radio buttons only changes which grid is visible. Keyboard navigation is attached to
 * all three grids on Loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services.Reporting;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Views.Reports
{
    public partial class PendingDocumentsView : UserControl
    {
        /// <summary>
        /// Stays null when resolving the service or constructing the view model throws in the
        /// constructor; GenerateReportAsync then returns at once, so no report is produced.
        /// </summary>
        private readonly PendingDocumentsReportViewModel? _viewModel;

        public PendingDocumentsView()
        {
            InitializeComponent();

            try
            {
                var databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
                _viewModel = new PendingDocumentsReportViewModel(databaseManager);
            }
            catch (Exception)
            {
            }

            // Two Loaded handlers are attached: one generates the first report, the other attaches
            // keyboard handling to the three grids.
            Loaded += PendingDocumentsView_Loaded;
            Loaded += (_, _) =>
            {
                WireGridNav(ChallansGrid);
                WireGridNav(OrdersGrid);
                WireGridNav(FulfillmentGrid);
            };
        }

        /// <summary>
        /// Enter-to-drill is tried first, and when it takes the key nothing else runs; otherwise
        /// the shared navigation helper decides, and only its true result marks the event handled.
        /// A null grid gets no handler.
        /// </summary>
        private static void WireGridNav(DataGrid? grid)
        {
            if (grid is null) return;
            grid.PreviewKeyDown += (_, e) =>
            {
                // Enter drills into the highlighted row.
                if (ReportGridKeyboardNavigation.TryDrillOnEnter(grid, e, "StockSummary")) return;
                if (ReportGridKeyboardNavigation.TryHandle(grid, e, false))
                    e.Handled = true;
            };
        }

        private async void PendingDocumentsView_Loaded(object sender, RoutedEventArgs e)
        {
            await GenerateReportAsync();
        }

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            await GenerateReportAsync();
        }

        /// <summary>
        /// Only visibility changes here; no data is fetched, so a newly shown grid keeps whatever
        /// ItemsSource the last generate gave it, or stays empty.
        /// </summary>
        private void ReportType_Changed(object sender, RoutedEventArgs e)
        {
            UpdateGridVisibility();
        }

        private void Direction_Changed(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Every grid is hidden and the loading text shown before the await, so older results are
        /// not visible while the report loads.
        /// </summary>
        private async System.Threading.Tasks.Task GenerateReportAsync()
        {
            if (_viewModel is null) return;

            LoadingText.Visibility = Visibility.Visible;
            ChallansGrid.Visibility = Visibility.Collapsed;
            OrdersGrid.Visibility = Visibility.Collapsed;
            FulfillmentGrid.Visibility = Visibility.Collapsed;

            try
            {
                // Set the report type
                if (RbPendingChallans.IsChecked == true)
                {
                    // Direction comes from RbSales: checked gives the sales variant, unchecked the
                    // purchase one. For example, RbPendingOrders checked with RbSales unchecked
                    // gives PendingPurchaseOrders. The fulfillment summary ignores direction, and
                    // if no report radio is checked, SelectedReportType keeps its previous value.
                    _viewModel.SelectedReportType = RbSales.IsChecked == true 
                        ? ReportType.PendingSalesChallans 
                        : ReportType.PendingPurchaseChallans;
                }
                else if (RbPendingOrders.IsChecked == true)
                {
                    _viewModel.SelectedReportType = RbSales.IsChecked == true 
                        ? ReportType.PendingSalesOrders 
                        : ReportType.PendingPurchaseOrders;
                }
                else if (RbFulfillmentSummary.IsChecked == true)
                {
                    _viewModel.SelectedReportType = ReportType.OrderFulfillmentSummary;
                }

                await _viewModel.GenerateReportCommand.ExecuteAsync(null);

                // Show appropriate grid
                if (RbPendingChallans.IsChecked == true)
                {
                    ChallansGrid.ItemsSource = _viewModel.PendingChallanItems;
                    ChallansGrid.Visibility = Visibility.Visible;
                }
                else if (RbPendingOrders.IsChecked == true)
                {
                    OrdersGrid.ItemsSource = _viewModel.PendingOrderItems;
                    OrdersGrid.Visibility = Visibility.Visible;
                }
                else if (RbFulfillmentSummary.IsChecked == true)
                {
                    FulfillmentGrid.ItemsSource = _viewModel.FulfillmentSummaryItems;
                    FulfillmentGrid.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // On failure the message box is shown and every grid stays collapsed from the
                // start of the method.
                MessageBox.Show($"Error generating report: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on both success and failure, so the loading text never stays on screen.
                LoadingText.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateGridVisibility()
        {
            // Only ChallansGrid is tested as the sign that the named elements are not yet
            // assigned, for example when a radio button change event runs while
            // InitializeComponent is still building the tree.
            if (ChallansGrid == null)
                return;

            ChallansGrid.Visibility = Visibility.Collapsed;
            OrdersGrid.Visibility = Visibility.Collapsed;
            FulfillmentGrid.Visibility = Visibility.Collapsed;

            if (RbPendingChallans.IsChecked == true)
                ChallansGrid.Visibility = Visibility.Visible;
            else if (RbPendingOrders.IsChecked == true)
                OrdersGrid.Visibility = Visibility.Visible;
            else if (RbFulfillmentSummary.IsChecked == true)
                FulfillmentGrid.Visibility = Visibility.Visible;
        }
    }
}
