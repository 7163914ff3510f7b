/*
 * Edits the Telegram bot token used for reports, with the settings service, message service and
 * chat resolver resolved from App.Services. Save, Send Test and Sync Contacts each first write a
 * new settings object holding the trimmed token and the API base URL re-read from the stored
 * settings. Only the token is taken from the form, and the stored URL is carried over unchanged.
 * Send Test turns the typed target into a chat id through the resolver, and Sync Contacts asks the
 * resolver to pull contacts from the bot. Only Save sets SettingsSaved and closes with a true
 * result.
 */
using System.Linq;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Windows;

public partial class ReportTelegramSettingsWindow : Window
{
    private readonly IReportTelegramSettingsService _settingsService;
    private readonly IReportTelegramService _telegramService;
    private readonly IReportTelegramChatResolver _telegramChatResolver;

    public bool SettingsSaved { get; private set; }

    public ReportTelegramSettingsWindow()
    {
        InitializeComponent();
        _settingsService = App.Services.GetRequiredService<IReportTelegramSettingsService>();
        _telegramService = App.Services.GetRequiredService<IReportTelegramService>();
        _telegramChatResolver = App.Services.GetRequiredService<IReportTelegramChatResolver>();

        ConfigPathText.Text = "Settings file: " + _settingsService.GetSettingsFilePath();
        // Only the token is shown; every other stored value is fetched again at save time instead
        // of being kept in this window.
        var settings = _settingsService.GetSettings();
        BotTokenTextBox.Text = settings.BotToken;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _settingsService.SaveSettings(new ReportTelegramSettings
        {
            BotToken = BotTokenTextBox.Text.Trim(),
            ApiBaseUrl = _settingsService.GetSettings().ApiBaseUrl,
        });

        SettingsSaved = true;
        DialogResult = true;
        Close();
    }

    private void SendTest_Click(object sender, RoutedEventArgs e)
    {
        _settingsService.SaveSettings(new ReportTelegramSettings
        {
            BotToken = BotTokenTextBox.Text.Trim(),
            ApiBaseUrl = _settingsService.GetSettings().ApiBaseUrl,
        });

        // The token is saved just above, before the target is resolved and the message is sent.
        var target = ResolveTestTarget(TestChatIdTextBox.Text);

        var result = _telegramService.SendTestMessage(target);
        MessageBox.Show(result.Message ?? (result.Success ? "Test message sent." : "Test failed."),
            "Telegram Test",
            MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void SyncContacts_Click(object sender, RoutedEventArgs e)
    {
        _settingsService.SaveSettings(new ReportTelegramSettings
        {
            BotToken = BotTokenTextBox.Text.Trim(),
            ApiBaseUrl = _settingsService.GetSettings().ApiBaseUrl,
        });

        var result = _telegramChatResolver.SyncContactsFromBot();
        MessageBox.Show(result.Message ?? (result.Success ? "Sync completed." : "Sync failed."),
            "Telegram Contact Sync",
            MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private string ResolveTestTarget(string raw)
    {
        var value = raw.Trim();
        if (string.IsNullOrWhiteSpace(value))
            return value;

        var chatId = value.StartsWith('@') ? null : value.All(char.IsDigit) ? value : null;
        var username = value.StartsWith('@') || value.Contains('@') ? value : null;
        var phone = value.All(c => char.IsDigit(c) || c is ' ' or '+' or '-') ? value : null;

        return _telegramChatResolver.ResolveChatId(chatId, username, phone) ?? value;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
