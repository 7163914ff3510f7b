/*
 * Shows a ready-built FlowDocument in a viewer and prints it through the standard print dialog,
 * using the window title as the print job description; cancelling the dialog prints nothing.
 */
using System.Windows;
using System.Windows.Documents;

namespace ObtaVex.Windows;

public partial class PayrollPreviewWindow : Window
{
    public PayrollPreviewWindow(string title, FlowDocument document)
    {
        InitializeComponent();
        Title = title;
        Viewer.Document = document;
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true) return;
        dialog.PrintDocument(((IDocumentPaginatorSource)Viewer.Document).DocumentPaginator, Title);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
