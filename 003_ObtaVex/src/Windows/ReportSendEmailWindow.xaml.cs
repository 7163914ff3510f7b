/*
 * Gives one dialog for sending an exported report by email, WhatsApp or Telegram. At construction
 * the recipient splitter builds a delivery plan from the report key, run options and rows. The
 * plan's mode then decides two things: which panels are visible (manual fields for a whole
 * document, slice lists otherwise) and which request fields get filled when sending. On Send, the
 * selected tab picks the channel. Each channel builds a request from the stored context plus the
 * user's choices and hands it to the orchestrator. The dialog then appends the returned log lines,
 * shows the result and closes only on success.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Windows;

/// <summary>Shared dialog for email, WhatsApp, and Telegram distribution of exported reports.</summary>
public partial class ReportSendEmailWindow : Window
{
    /// <summary>
    /// Supplies the report key, title, run options, rows, columns and summary, which every request
    /// passes on unchanged.
    /// </summary>
    private readonly ReportEmailDialogContext _context;
    private readonly IReportDeliveryOrchestrator _orchestrator;
    private readonly IReportRecipientSplitter _recipientSplitter;
    private readonly IFirmContextService _firmContext;
    /// <summary>
    /// Computed once and never rebuilt, so the visible panels and the later requests always agree
    /// on the mode and the slices.
    /// </summary>
    private readonly ReportDeliveryPlan _plan;

    public ReportSendEmailWindow(ReportEmailDialogContext context)
    {
        // Runs first because InitializeUi, called below, writes to the named controls.
        InitializeComponent();
        _context = context;
        _orchestrator = App.Services.GetRequiredService<IReportDeliveryOrchestrator>();
        _recipientSplitter = App.Services.GetRequiredService<IReportRecipientSplitter>();
        _firmContext = App.Services.GetRequiredService<IFirmContextService>();
        _plan = _recipientSplitter.BuildPlan(context.ReportKey, context.RunOptions, context.Rows);
        InitializeUi();
    }

    private void InitializeUi()
    {
        ReportTitleText.Text = _context.Title;
        // The catalog profile for this report key is used here only to describe the print layout.
        var profile = ReportDeliveryCatalog.GetRequired(_context.ReportKey);
        DeliveryModeText.Text = _plan.Mode switch
        {
            ReportDeliveryMode.SplitByCompanyDivision =>
                "Delivery: one message per division, containing only that division's rows.",
            ReportDeliveryMode.SplitByParty =>
                "Delivery: one message per party, containing only that party's rows.",
            ReportDeliveryMode.SplitByLedgerAccount =>
                "Delivery: one message per party ledger, containing only that account.",
            _ => "Delivery: whole report."
        };
        PrintLayoutText.Text = profile.PrintDiffersFromView
            ? $"Print layout: specialized ({profile.PrintTemplate}) — differs from on-screen grid."
            : "Print layout: standard grid (all visible columns, landscape when needed).";

        var print = _firmContext.GetPrintDetails();
        // When the firm's print details are not configured, "ObtaVex" stands in as the sender
        // name.
        var firmName = print.IsConfigured ? print.Name : "ObtaVex";
        var subtitle = ReportPrintMetadataBuilder.BuildSubtitle(_context.RunOptions, null);
        // If the run options produce no subtitle, the firm name is used instead; e.g. title
        // "Ledger" with no subtitle and an unconfigured firm gives "Ledger — ObtaVex".
        SubjectTextBox.Text = string.IsNullOrWhiteSpace(subtitle)
            ? _context.Title + " — " + firmName
            : _context.Title + " — " + subtitle;
        BodyTextBox.Text = "Dear Sir/Madam,\n\nPlease find the attached report PDF.\n\nRegards,\n" +
                          (print.IsConfigured ? print.Name : "ObtaVex");
        // The caption copies the subject once, at load time; later edits to the subject do not
        // flow into it.
        TelegramCaptionTextBox.Text = SubjectTextBox.Text;
        WhatsAppMessageTextBox.Text = "Please find the attached report PDF.";

        if (_plan.Mode == ReportDeliveryMode.WholeDocument)
        {
            WholeRecipientsPanel.Visibility = Visibility.Visible;
            SplitRecipientsPanel.Visibility = Visibility.Collapsed;
            WholeTelegramPanel.Visibility = Visibility.Visible;
            SplitTelegramPanel.Visibility = Visibility.Collapsed;
            WholeWhatsAppPanel.Visibility = Visibility.Visible;
            SplitWhatsAppPanel.Visibility = Visibility.Collapsed;

            // Only the first slice is used for prefilling. If the plan has no slices, wholeSlice
            // is null and every null-conditional check below leaves the manual fields empty.
            var wholeSlice = _plan.Slices.FirstOrDefault();
            if (wholeSlice?.HasRecipients == true)
                ManualRecipientsTextBox.Text = string.Join(", ", wholeSlice.Emails);
            // The Telegram target is chosen in order: chat ID, then username, then phone. The
            // username always gets exactly one leading "@", e.g. "@@acme" becomes "@acme".
            if (wholeSlice?.HasTelegram == true && !string.IsNullOrWhiteSpace(wholeSlice.TelegramChatId))
                ManualTelegramChatIdTextBox.Text = wholeSlice.TelegramChatId;
            else if (wholeSlice?.HasTelegram == true && !string.IsNullOrWhiteSpace(wholeSlice.TelegramUsername))
                ManualTelegramChatIdTextBox.Text = "@" + wholeSlice.TelegramUsername.TrimStart('@');
            else if (wholeSlice?.HasTelegram == true && !string.IsNullOrWhiteSpace(wholeSlice.Phone))
                ManualTelegramChatIdTextBox.Text = wholeSlice.Phone;

            // For a WhatsApp-capable slice, Phone wins over WhatsAppNumber. Without WhatsApp, a
            // phone on file is still prefilled so the user can edit it.
            if (wholeSlice?.HasWhatsApp == true)
                ManualWhatsAppPhoneTextBox.Text = wholeSlice.Phone ?? wholeSlice.WhatsAppNumber;
            else if (!string.IsNullOrWhiteSpace(wholeSlice?.Phone))
                ManualWhatsAppPhoneTextBox.Text = wholeSlice.Phone;

            ManualWhatsAppNameTextBox.Text = wholeSlice?.WhatsAppRecipientName ?? string.Empty;
            ManualWhatsAppCityTextBox.Text = wholeSlice?.WhatsAppCity ?? string.Empty;
        }
        else
        {
            WholeRecipientsPanel.Visibility = Visibility.Collapsed;
            SplitRecipientsPanel.Visibility = Visibility.Visible;
            WholeTelegramPanel.Visibility = Visibility.Collapsed;
            SplitTelegramPanel.Visibility = Visibility.Visible;
            WholeWhatsAppPanel.Visibility = Visibility.Collapsed;
            SplitWhatsAppPanel.Visibility = Visibility.Visible;

            // The same item objects feed all three lists, so ticking a slice on one tab ticks it
            // on the other two through the shared IsSelected.
            var items = _plan.Slices.Select(slice => new SliceSelectionItem(slice)).ToList();
            SlicesListView.ItemsSource = items;
            TelegramSlicesListView.ItemsSource = items;
            WhatsAppSlicesListView.ItemsSource = items;
        }
    }

    private void SmtpSettings_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ReportSmtpSettingsWindow { Owner = this };
        dlg.ShowDialog();
    }

    private void TelegramSettings_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ReportTelegramSettingsWindow { Owner = this };
        dlg.ShowDialog();
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        // The send methods run synchronously, and the finally block re-enables the button whether
        // a send succeeds, fails or throws.
        SendButton.IsEnabled = false;
        try
        {
            // Tab position decides the channel: 0 is email, 1 is WhatsApp and any other index is
            // Telegram, so reordering the tabs changes what gets sent.
            if (DeliveryTabs.SelectedIndex == 0)
                SendEmail();
            else if (DeliveryTabs.SelectedIndex == 1)
                SendWhatsApp();
            else
                SendTelegram();
        }
        catch (System.Exception ex)
        {
            // Exceptions from building a request or from the orchestrator end up here, while the
            // dialog stays open.
            MessageBox.Show("Send failed: " + ex.Message, "Send Report", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    private void SendEmail()
    {
        // Only the subject is checked here. The recipient list is passed on as parsed, even when
        // it is empty.
        if (string.IsNullOrWhiteSpace(SubjectTextBox.Text))
        {
            MessageBox.Show("Enter an email subject.", "Send Email", MessageBoxButton.OK, MessageBoxImage.Warning);
            SubjectTextBox.Focus();
            return;
        }

        var result = _orchestrator.SendReportEmail(BuildEmailRequest());
        AppendLog(result.LogLines);
        MessageBox.Show(
            result.Message ?? (result.Success ? "Email sent." : "Email send failed."),
            "Send Email",
            MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);

        // Only a successful send closes the dialog. After a failure, the log and the inputs stay
        // in place for another attempt.
        if (result.Success)
            DialogResult = true;
    }

    private void SendWhatsApp()
    {
        // A recipient name is required only in whole-document mode; split mode skips this check.
        if (_plan.Mode == ReportDeliveryMode.WholeDocument)
        {
            if (string.IsNullOrWhiteSpace(ManualWhatsAppNameTextBox.Text))
            {
                MessageBox.Show("Enter the recipient name that should appear in the WhatsApp message.",
                    "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Warning);
                ManualWhatsAppNameTextBox.Focus();
                return;
            }
        }

        var result = _orchestrator.SendReportWhatsApp(BuildWhatsAppRequest());
        AppendLog(result.LogLines);
        MessageBox.Show(
            result.Message ?? (result.Success ? "WhatsApp opened." : "WhatsApp open failed."),
            "WhatsApp",
            MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);

        if (result.Success)
            DialogResult = true;
    }

    private void SendTelegram()
    {
        var result = _orchestrator.SendReportTelegram(BuildTelegramRequest());
        AppendLog(result.LogLines);
        MessageBox.Show(
            result.Message ?? (result.Success ? "Telegram sent." : "Telegram send failed."),
            "Send Telegram",
            MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);

        if (result.Success)
            DialogResult = true;
    }

    private void AppendLog(IReadOnlyList<string> lines)
    {
        var existing = LogTextBox.Text;
        // The lines are joined with new lines and placed after any existing log text, separated by
        // one more new line.
        var appended = string.Join(System.Environment.NewLine, lines);
        LogTextBox.Text = string.IsNullOrWhiteSpace(existing)
            ? appended
            : existing + System.Environment.NewLine + appended;
    }

    private ReportEmailSendRequest BuildEmailRequest()
    {
        // Depending on the mode, only one of these two is set and the other stays null. If the
        // list's ItemsSource is not the expected item type, both stay null.
        IReadOnlyList<string>? manualRecipients = null;
        IReadOnlyList<string>? selectedSliceKeys = null;

        if (_plan.Mode == ReportDeliveryMode.WholeDocument)
        {
            manualRecipients = MultiEmailService.ParseList(ManualRecipientsTextBox.Text);
        }
        else if (SlicesListView.ItemsSource is IEnumerable<SliceSelectionItem> items)
        {
            // Only ticked slices are sent. Unticking all of them gives an empty list rather than
            // null.
            selectedSliceKeys = items.Where(i => i.IsSelected).Select(i => i.SliceKey).ToList();
        }

        return new ReportEmailSendRequest
        {
            ReportKey = _context.ReportKey,
            Title = _context.Title,
            RunOptions = _context.RunOptions,
            Rows = _context.Rows,
            Columns = _context.Columns,
            Summary = _context.Summary,
            Subject = SubjectTextBox.Text.Trim(),
            Body = BodyTextBox.Text,
            ManualRecipients = manualRecipients,
            SelectedSliceKeys = selectedSliceKeys
        };
    }

    private ReportWhatsAppSendRequest BuildWhatsAppRequest()
    {
        IReadOnlyList<string>? selectedSliceKeys = null;
        string? manualPhone = null;

        if (_plan.Mode == ReportDeliveryMode.WholeDocument)
        {
            // The phone is trimmed but not validated, so a blank box is sent as an empty string.
            manualPhone = ManualWhatsAppPhoneTextBox.Text.Trim();
        }
        else if (WhatsAppSlicesListView.ItemsSource is IEnumerable<SliceSelectionItem> items)
        {
            selectedSliceKeys = items.Where(i => i.IsSelected).Select(i => i.SliceKey).ToList();
        }

        return new ReportWhatsAppSendRequest
        {
            ReportKey = _context.ReportKey,
            Title = _context.Title,
            RunOptions = _context.RunOptions,
            Rows = _context.Rows,
            Columns = _context.Columns,
            Summary = _context.Summary,
            Message = WhatsAppMessageTextBox.Text,
            ManualPhone = manualPhone,
            ManualRecipientName = _plan.Mode == ReportDeliveryMode.WholeDocument
                ? ManualWhatsAppNameTextBox.Text.Trim()
                : null,
            ManualRecipientCity = _plan.Mode == ReportDeliveryMode.WholeDocument
                ? ManualWhatsAppCityTextBox.Text.Trim()
                : null,
            SelectedSliceKeys = selectedSliceKeys,
            ConfirmBetweenSlices = true
        };
    }

    private ReportTelegramSendRequest BuildTelegramRequest()
    {
        IReadOnlyList<string>? selectedSliceKeys = null;
        string? manualChatId = null;

        if (_plan.Mode == ReportDeliveryMode.WholeDocument)
        {
            // The chat ID, "@username" or phone from the manual box is passed on trimmed, without
            // further checks.
            manualChatId = ManualTelegramChatIdTextBox.Text.Trim();
        }
        else if (TelegramSlicesListView.ItemsSource is IEnumerable<SliceSelectionItem> items)
        {
            selectedSliceKeys = items.Where(i => i.IsSelected).Select(i => i.SliceKey).ToList();
        }

        return new ReportTelegramSendRequest
        {
            ReportKey = _context.ReportKey,
            Title = _context.Title,
            RunOptions = _context.RunOptions,
            Rows = _context.Rows,
            Columns = _context.Columns,
            Summary = _context.Summary,
            Caption = TelegramCaptionTextBox.Text,
            ManualChatId = manualChatId,
            SelectedSliceKeys = selectedSliceKeys
        };
    }

    /// <summary>
    /// A row model for the slice lists. Its display strings are fixed at construction, and only
    /// IsSelected changes, raising PropertyChanged so that the checkboxes bound on every tab
    /// refresh.
    /// </summary>
    private sealed class SliceSelectionItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public SliceSelectionItem(ReportDeliverySlice slice)
        {
            SliceKey = slice.SliceKey;
            DisplayName = slice.DisplayName;
            RecipientSummary = slice.HasRecipients
                ? string.Join(", ", slice.Emails)
                : "No email on file";
            TelegramSummary = slice.HasTelegram
                ? slice.RecipientSummary
                : "No Telegram contact";
            WhatsAppSummary = slice.HasWhatsApp
                ? slice.Phone ?? slice.WhatsAppNumber ?? "WhatsApp"
                : "No mobile on file";
            RowCountLabel = $"{slice.Rows.Count} row(s)";
            // A slice starts ticked if it has any contact channel, so a slice with only a phone is
            // also ticked on the email tab, because the three tabs share one flag.
            _isSelected = slice.HasRecipients || slice.HasTelegram || slice.HasWhatsApp;
        }

        public string SliceKey { get; }
        public string DisplayName { get; }
        public string RecipientSummary { get; }
        public string TelegramSummary { get; }
        public string WhatsAppSummary { get; }
        public string RowCountLabel { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The event fires only on a real change, which avoids needless notifications to
                // the bound lists.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to false tells the caller that nothing was sent.
        DialogResult = false;
        Close();
    }
}
