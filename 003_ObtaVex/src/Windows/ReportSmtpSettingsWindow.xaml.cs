/*
 * Lets the user edit the SMTP settings used for report mail in a dialog. The constructor resolves
 * the settings and email services from App.Services, shows the settings file path and fills the
 * form from the stored settings. Save and Send Test both validate through TryReadSettings and both
 * persist the result. Save then sets SettingsSaved and closes with a true dialog result, while
 * Send Test keeps the window open and shows the service's outcome. Close returns a false dialog
 * result without saving anything.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Windows;

public partial class ReportSmtpSettingsWindow : Window
{
    private readonly IReportSmtpSettingsService _settingsService;
    private readonly IReportEmailService _emailService;

    public bool SettingsSaved { get; private set; }

    public ReportSmtpSettingsWindow()
    {
        InitializeComponent();
        _settingsService = App.Services.GetRequiredService<IReportSmtpSettingsService>();
        _emailService = App.Services.GetRequiredService<IReportEmailService>();

        ConfigPathText.Text = "Settings file: " + _settingsService.GetSettingsFilePath();
        LoadSettings();
    }

    private void LoadSettings()
    {
        var settings = _settingsService.GetSettings();
        HostTextBox.Text = settings.Host;
        PortTextBox.Text = settings.Port.ToString();
        UseSslCheck.IsChecked = settings.UseSsl;
        UsernameTextBox.Text = settings.Username;
        PasswordBox.Password = settings.Password;
        FromAddressTextBox.Text = settings.FromAddress;
        FromDisplayNameTextBox.Text = settings.FromDisplayName;
        TimeoutTextBox.Text = settings.TimeoutSeconds.ToString();
    }

    /// <summary>
    /// On failure this shows a warning, focuses the offending box and returns false, leaving the
    /// out value as a blank settings object rather than null. Only port and timeout are checked, so
    /// an empty host, user or sender address passes as an empty string. The password is the only
    /// text field that is not trimmed.
    /// </summary>
    private bool TryReadSettings(out ReportSmtpSettings settings)
    {
        settings = new ReportSmtpSettings();

        // For example, "  587 " trims and parses to 587 and passes, while "0", "70000" or "abc"
        // fail.
        if (!int.TryParse(PortTextBox.Text.Trim(), out var port) || port is < 1 or > 65535)
        {
            MessageBox.Show("Port must be between 1 and 65535.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            PortTextBox.Focus();
            return false;
        }

        if (!int.TryParse(TimeoutTextBox.Text.Trim(), out var timeout) || timeout is < 10 or > 300)
        {
            MessageBox.Show("Timeout must be between 10 and 300 seconds.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            TimeoutTextBox.Focus();
            return false;
        }

        settings = new ReportSmtpSettings
        {
            Host = HostTextBox.Text.Trim(),
            Port = port,
            UseSsl = UseSslCheck.IsChecked == true,
            Username = UsernameTextBox.Text.Trim(),
            Password = PasswordBox.Password,
            FromAddress = FromAddressTextBox.Text.Trim(),
            FromDisplayName = FromDisplayNameTextBox.Text.Trim(),
            TimeoutSeconds = timeout,
        };

        return true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadSettings(out var settings))
            return;

        _settingsService.SaveSettings(settings);
        SettingsSaved = true;
        DialogResult = true;
        Close();
    }

    private void SendTest_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadSettings(out var settings))
            return;

        // The form values are saved before the test send, so Send Test persists them even if the
        // dialog is later left with Close, and SettingsSaved stays false in that case.
        _settingsService.SaveSettings(settings);
        var result = _emailService.SendTestEmail(TestEmailTextBox.Text.Trim());
        // When the result has no message, Success picks the fallback text, and it also picks the
        // icon.
        MessageBox.Show(result.Message ?? (result.Success ? "Test email sent." : "Test email failed."),
            "Test Email",
            MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
