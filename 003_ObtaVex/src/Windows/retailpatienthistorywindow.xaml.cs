/*
 * Shows a patient's past bills in a grid and lets the user choose one. The chosen bill's InvoiceId
 * is exposed through SelectedInvoiceId, and DialogResult is set to true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace ObtaVex.Windows;

public partial class RetailPatientHistoryWindow : Window
{
    public int? SelectedInvoiceId { get; private set; }

    public RetailPatientHistoryWindow(IReadOnlyList<ObtaVex.Services.RetailPatientHistoryRow> rows, string? patientName)
    {
        InitializeComponent();
        PatientNameText.Text = string.IsNullOrWhiteSpace(patientName) ? "Patient History" : "Patient: " + patientName.Trim();
        HistoryGrid.ItemsSource = rows;
        // The first row is preselected, so Copy works at once when there is any history.
        if (rows.Count > 0)
        {
            HistoryGrid.SelectedIndex = 0;
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryGrid.SelectedItem is not ObtaVex.Services.RetailPatientHistoryRow row)
        {
            MessageBox.Show("Select a bill first.", "Patient History", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedInvoiceId = row.InvoiceId;
        DialogResult = true;
    }

    private void HistoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click takes the same path as the Copy button.
        Copy_Click(sender, new RoutedEventArgs());
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closing this way leaves SelectedInvoiceId null.
        Close();
    }
}
