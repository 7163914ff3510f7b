/*
 * Edits NOC certificates through a form paired with a grid of saved rows. The constructor resolves
 * the certificate and report email services from the app container, then loads the divisions and
 * the saved rows. Save sends the form to the service and reloads with the saved row selected, and
 * picking a grid row copies that row back into the form. Print and Email first require a saved row
 * whose form fields still match it, then build the same flow document for a preview dialog or a
 * PDF attachment. _currentId ties the form to the row being edited, and 0 means unsaved;
 * _loadingRow silences the grid's selection handler while Reload swaps its items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using AppDocs = ObtaVex.Services.LetterDocument;
using Reports = ObtaVex.Services.Reporting;

namespace ObtaVex.Windows;

/// <summary>Prints and emails numbered, dated certificates to a company division.</summary>
public partial class NocCertificateWindow : Window
{
    private readonly NocCertificateService _service;
    private readonly Reports.IReportEmailService _email;
    private int _currentId;
    private bool _loadingRow;

    public NocCertificateWindow()
    {
        InitializeComponent();
        _service = App.Services.GetRequiredService<NocCertificateService>();
        _email = App.Services.GetRequiredService<Reports.IReportEmailService>();
        DocDatePicker.SelectedDate = DateTime.Today;
        Reload();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Resetting to 0 marks the form as unsaved, so Delete_Click and TryCurrent refuse to act
        // until a save assigns an id.
        _currentId = 0;
        DocNoText.Text = "Assigned on save";
        DocDatePicker.SelectedDate = DateTime.Today;
        MrNameBox.Text = string.Empty;
        MrRadio.IsChecked = true;
        DivisionBox.SelectedIndex = -1;
        CertificateGrid.SelectedItem = null;
        StatusText.Text = "New certificate.";
        MrNameBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The pattern match both checks that a division is chosen and unboxes its id; with nothing
        // selected SelectedValue is not an int and the save stops here.
        if (!(DivisionBox.SelectedValue is int divisionId))
        {
            MessageBox.Show("Select the company division.", "NOC Certificate", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        if (!DocDatePicker.SelectedDate.HasValue)
        {
            MessageBox.Show("Enter the certificate date.", "NOC Certificate", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            var saved = _service.Save(new NocCertificateSave
            {
                Id = _currentId,
                DocDate = DocDatePicker.SelectedDate.Value,
                MrName = MrNameBox.Text,
                UseFemininePronouns = MsRadio.IsChecked == true,
                CompanyDivisionId = divisionId,
            });
            // The returned row's Id replaces 0, so the next save of this form passes the same id,
            // and its DocNo replaces the "Assigned on save" placeholder.
            _currentId = saved.Id;
            DocNoText.Text = saved.DocNo;
            StatusText.Text = $"Saved {saved.DocNo}.";
            // Reloading with the saved id reselects it while _loadingRow is set, so the selection
            // handler does not rewrite the form that was just saved.
            Reload(saved.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "NOC Certificate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (!TrySavedForOutput(out var row)) return;
        var preview = new LetterPreviewWindow(row.DocNo, BuildDocument(row))
        {
            Owner = Application.Current.MainWindow,
        };
        preview.ShowDialog();
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        if (!TrySavedForOutput(out var row)) return;

        // The division's stored addresses prefill the picker's single recipient entry; whatever
        // the user types there is read back below and is not stored by this method.
        var divisionEmails = _service.DivisionEmails(row.CompanyDivisionId);
        var picker = new PurchaseDifferenceEmailWindow(new[]
        {
            new PurchaseDifferenceRecipient
            {
                Caption = "Company division", Detail = row.DivisionName,
                Emails = divisionEmails, Send = true,
                Lines = Array.Empty<PurchaseDifferenceLetterLine>(),
            },
        }, "This sends the certificate to the division addresses below. You can change an address for this send.")
        {
            Owner = Application.Current.MainWindow,
            Title = "Email NOC certificate",
        };
        if (picker.ShowDialog() != true) return;

        // After the dialog confirms, the first and only entry's possibly edited Emails text is
        // parsed into separate addresses, and an empty list stops the send.
        var recipients = MultiEmailService.ParseList(
            ((IEnumerable<PurchaseDifferenceRecipient>)picker.RecipientList.ItemsSource).First().Emails);
        if (recipients.Count == 0)
        {
            MessageBox.Show("Type the division email address.", "NOC Certificate", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            // Slashes in the document number are swapped for dashes because they would act as path
            // separators in the file name.
            var fileName = row.DocNo.Replace('/', '-') + ".pdf";
            var attachment = AppDocs.WritePdf(BuildDocument(row), fileName);
            var paragraphs = NocCertificateText.Paragraphs(row.MrName, row.DivisionName, row.UseFemininePronouns);
            var result = _email.SendMessage(recipients, row.DocNo + " — " + row.MrName,
                NocCertificateText.EmailBody(row.DocNo, row.DocDate, row.FirmName, paragraphs),
                new[] { attachment }, true);
            // A null result message is shown as a not-sent notice, and the icon follows
            // result.Success.
            MessageBox.Show(result.Message ?? "Email was not sent.", "NOC Certificate", MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "NOC Certificate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_currentId <= 0)
        {
            MessageBox.Show("Select a saved certificate.", "NOC Certificate", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show($"Delete {DocNoText.Text}?", "NOC Certificate",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            _service.Delete(_currentId);
            // New_Click clears the form and _currentId first, so Reload runs with no selection,
            // and the status line is set afterwards to replace the "New certificate." text.
            New_Click(sender, e);
            Reload();
            StatusText.Text = "Certificate deleted.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "NOC Certificate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CertificateGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection events raised while Reload replaces the items are skipped, and a cleared
        // selection leaves the form as it is.
        if (_loadingRow || CertificateGrid.SelectedItem is not NocCertificateRow row) return;
        _currentId = row.Id;
        DocNoText.Text = row.DocNo;
        DocDatePicker.SelectedDate = row.DocDate;
        MrNameBox.Text = row.MrName;
        MsRadio.IsChecked = row.UseFemininePronouns;
        MrRadio.IsChecked = !row.UseFemininePronouns;
        DivisionBox.SelectedValue = row.CompanyDivisionId;
        StatusText.Text = row.DocNo;
    }

    private void Reload(int selectId = 0)
    {
        try
        {
            var divisions = _service.ListDivisions().ToList();
            // When reselecting a row whose division is missing from the division list, its id and
            // name are appended so the combo box still has an item matching that row's
            // SelectedValue.
            if (selectId > 0)
            {
                var known = _service.List().FirstOrDefault(item => item.Id == selectId);
                if (known != null && divisions.All(item => item.Id != known.CompanyDivisionId))
                    divisions.Add(new NocDivisionChoice { Id = known.CompanyDivisionId, Name = known.DivisionName });
            }
            // Sorting happens after the possible append, so an added division sits in name order.
            DivisionBox.ItemsSource = divisions.OrderBy(item => item.Name).ToList();

            var rows = _service.List();
            var selected = selectId > 0 ? rows.FirstOrDefault(item => item.Id == selectId) : null;
            if (selected != null)
                DivisionBox.SelectedValue = selected.CompanyDivisionId;
            _loadingRow = true;
            CertificateGrid.ItemsSource = rows;
            CertificateGrid.SelectedItem = selected;
            _loadingRow = false;
        }
        catch (Exception ex)
        {
            // Clearing the flag here keeps a failed load from leaving the selection handler
            // disabled; the error goes to the status line instead of a dialog.
            _loadingRow = false;
            StatusText.Text = ex.Message;
        }
    }

    private bool TrySavedForOutput(out NocCertificateRow row)
    {
        if (!TryCurrent(out row)) return false;
        var divisionId = DivisionBox.SelectedValue as int?;
        // The name is trimmed and dates are compared by day only, so trailing spaces or a time
        // part do not count as changes. Any other difference blocks output because the document is
        // built from the stored row, not from the form.
        var changed = (MrNameBox.Text ?? string.Empty).Trim() != row.MrName
            || DocDatePicker.SelectedDate?.Date != row.DocDate.Date
            || (MsRadio.IsChecked == true) != row.UseFemininePronouns
            || divisionId != row.CompanyDivisionId;
        if (!changed) return true;
        MessageBox.Show("Save the certificate before printing or emailing.", "NOC Certificate",
            MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private bool TryCurrent(out NocCertificateRow row)
    {
        row = null!;
        // The id is looked up in the grid's current items rather than through the service, so a
        // row absent after the last reload counts as unsaved.
        if (_currentId <= 0 || CertificateGrid.ItemsSource is not IEnumerable<NocCertificateRow> rows)
        {
            MessageBox.Show("Save the certificate first.", "NOC Certificate", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }
        row = rows.FirstOrDefault(item => item.Id == _currentId)!;
        if (row == null)
        {
            MessageBox.Show("Save the certificate first.", "NOC Certificate", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }
        return true;
    }

    private static FlowDocument BuildDocument(NocCertificateRow row)
        => NocCertificateDocumentBuilder.Build(
            row.DocNo, row.DocDate, row.MrName, row.DivisionName, row.FirmName, row.UseFemininePronouns);
}
