/*
 * Shows the session's firm, year, user, version and client code as a read-only summary, then sends
 * the user's subject, details, kind and optional contact through the licence API client together
 * with that same context. The context is captured once in the constructor and read again when
 * sending. While the call is awaited the button stays disabled. A failure is shown inline and the
 * button is re-enabled, while success shows a message box and closes the dialog.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

/// <summary>
/// Lets a user send a query or bug report to support. The free text and optional contact are sent
/// together with the firm, financial year, user, version, client code and machine of the session.
/// </summary>
public partial class ReportQueryWindow : Window
{
    /// <summary>
    /// Set once in the constructor, so the summary shown and the values submitted come from the
    /// same object.
    /// </summary>
    private readonly SupportReportContext _context;

    public ReportQueryWindow(SupportReportContext context)
    {
        _context = context;
        // The named controls exist only after InitializeComponent, so ContextText must be filled
        // after this call.
        InitializeComponent();

        ContextText.Text =
            $"Firm: {Show(_context.FirmName)}    Year: {Show(_context.FinancialYear)}\n" +
            $"User: {Show(_context.Username)}    Version: {Show(_context.AppVersion)}\n" +
            $"Client code: {Show(_context.ClientCode)}";
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var subject = SubjectBox.Text.Trim();
        var details = DetailsBox.Text.Trim();
        // The check runs on the trimmed text, so a subject or details made only of spaces is
        // rejected like an empty one.
        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(details))
        {
            StatusText.Text = "Enter a subject and the details of the query or bug.";
            return;
        }

        // The kind falls back to "Query" when nothing is selected or the selected item's content
        // is not a string.
        var kind = (KindBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string ?? "Query";
        var button = (System.Windows.Controls.Button)sender;
        // Disabling blocks a second submission while the await is pending; only the failure paths
        // re-enable it, because success closes the window.
        button.IsEnabled = false;
        StatusText.Foreground = System.Windows.Media.Brushes.DimGray;
        StatusText.Text = "Sending…";

        try
        {
            var api = App.Services.GetRequiredService<LicenseApiClient>();
            var (ok, message) = await api.SubmitSupportQueryAsync(new SupportQuerySubmission
            {
                Kind = kind,
                Subject = subject,
                Details = details,
                Contact = ContactBox.Text.Trim(),
                FirmName = _context.FirmName,
                FinancialYear = _context.FinancialYear,
                Username = _context.Username,
                AppVersion = _context.AppVersion,
                ClientCode = _context.ClientCode,
                MachineId = _context.MachineId
            });

            // On a reported failure the typed text stays in place and the service message is shown
            // in the error colour, so the user can retry.
            if (!ok)
            {
                StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x92, 0x2B, 0x21));
                StatusText.Text = message;
                button.IsEnabled = true;
                return;
            }

            MessageBox.Show(this, message, "Report a Query / Bug", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the window and tells the caller that the report was
            // accepted.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x92, 0x2B, 0x21));
            StatusText.Text = ex.Message;
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Turns null or blank values into an em dash and trims the rest, e.g. "  Main  " becomes
    /// "Main".
    /// </summary>
    private static string Show(string value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
}
