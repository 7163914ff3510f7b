/*
 * Shows a supplied flow document under a given title and prints it through the standard print
 * dialog, using that title as the print job description.
 */
using System.Windows;
using System.Windows.Documents;
using Microsoft.Win32;

namespace ObtaVex.Windows
{
    public partial class LetterPreviewWindow : Window
    {
        public LetterPreviewWindow(string title, FlowDocument document)
        {
            InitializeComponent();
            Title = title;
            Viewer.Document = document;
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() != true) return;
            // A cancelled dialog prints nothing; otherwise the document's paginator lays it out
            // for the chosen printer.
            dialog.PrintDocument(((IDocumentPaginatorSource)Viewer.Document).DocumentPaginator, Title);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
