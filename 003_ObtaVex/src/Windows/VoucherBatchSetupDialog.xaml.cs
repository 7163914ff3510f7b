/*
 * Asks which document series and salesman to use for a batch of vouchers. It lists active series
 * of the given document type from the year database and active salesmen from the master database,
 * each sorted and preselecting its first entry. Once the dialog returns true, the caller reads the
 * two selected ids.
 */
#nullable enable
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Windows
{
    public partial class VoucherBatchSetupDialog : Window
    {
        public int? SelectedSeriesId { get; private set; }
        public int? SelectedSalesmanId { get; private set; }

        public VoucherBatchSetupDialog(YearDbContext year, MasterDbContext master, DocumentType documentType, bool requireSeriesSelection)
        {
            InitializeComponent();

            var series = year.DocumentSeries
                .AsNoTracking()
                .Where(s => s.IsActive && s.DocumentType == documentType)
                .OrderBy(s => s.Prefix)
                .ToList();
            SeriesCombo.ItemsSource = series;
            if (series.Count > 0) SeriesCombo.SelectedItem = series[0];
            // The combo stays editable when a choice is required or there is more than one series.
            // With one series and no requirement it is shown but locked, and with none it is
            // collapsed.
            SeriesCombo.IsEnabled = requireSeriesSelection || series.Count > 1;
            if (!requireSeriesSelection && series.Count <= 1)
                SeriesCombo.Visibility = series.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            var salesmen = master.Salesmen
                .AsNoTracking()
                .Where(s => s.IsActive)
                .OrderBy(s => s.Name)
                .ToList();
            SalesmanCombo.ItemsSource = salesmen;
            if (salesmen.Count > 0) SalesmanCombo.SelectedItem = salesmen[0];
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // If nothing is selected, or the selected value is not an int, the id becomes null
            // instead of throwing.
            SelectedSeriesId = SeriesCombo.SelectedValue as int?;
            SelectedSalesmanId = SalesmanCombo.SelectedValue as int?;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
