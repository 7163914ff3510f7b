/*
 * Shows the active firm's planned GST return obligations and lets the user edit and save that
 * firm's filing frequency and reminder timing. The constructor loads the stored settings, takes
 * the firm's own settings from them, fills the combo boxes and then builds the calendar. Each
 * action first copies the control values into the firm settings through one shared method, which
 * reports bad input only when asked. Save and Sync persist the settings loaded in the constructor
 * and rebuild the entries, and Sync then hands those fresh entries to the reminder service.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class GstComplianceCalendarWindow : Window
{
    private readonly MainFirm _firm;
    private readonly ReminderService _reminders;
    private readonly GstComplianceCalendarService _service = new();
    /// <summary>
    /// Holds the full settings set loaded at start-up, and this whole object is what both save
    /// paths write back.
    /// </summary>
    private GstComplianceCalendarSettings _allSettings;
    private GstFirmCalendarSettings _firmSettings;
    private IReadOnlyList<GstComplianceCalendarEntry> _entries = Array.Empty<GstComplianceCalendarEntry>();

    public GstComplianceCalendarWindow(IFirmContextService firmContext, ReminderService reminders)
    {
        InitializeComponent();
        // The window cannot work without a firm, so construction fails with a message when none is
        // active.
        _firm = firmContext.GetActiveFirm()
            ?? throw new InvalidOperationException("Configure an active firm before opening the GST compliance calendar.");
        _reminders = reminders;
        _allSettings = _service.Load();
        _firmSettings = _service.GetFirmSettings(_allSettings, _firm);

        FrequencyCombo.ItemsSource = new[]
        {
            new FrequencyOption(GstReturnFrequency.Monthly, "Monthly GSTR-1 / GSTR-3B"),
            new FrequencyOption(GstReturnFrequency.QuarterlyQrmp, "Quarterly QRMP")
        };
        FrequencyCombo.DisplayMemberPath = nameof(FrequencyOption.Label);
        FrequencyCombo.SelectedValuePath = nameof(FrequencyOption.Value);

        // Builds options for hours 0 to 23 with 12-hour labels, so hour 13 is shown as "01:00 PM".
        ReminderHourCombo.ItemsSource = Enumerable.Range(0, 24)
            .Select(hour => new HourOption(hour, DateTime.Today.AddHours(hour).ToString("hh:mm tt")))
            .ToList();
        ReminderHourCombo.DisplayMemberPath = nameof(HourOption.Label);
        ReminderHourCombo.SelectedValuePath = nameof(HourOption.Hour);

        FirmText.Text = $"Firm: {_firm.Name} | GSTIN: {_firm.GSTNo ?? "not configured"}";
        FrequencyCombo.SelectedValue = _firmSettings.Frequency;
        ReminderDaysText.Text = _firmSettings.ReminderDaysBefore.ToString();
        ReminderHourCombo.SelectedValue = _firmSettings.ReminderHour;
        RefreshCalendar();
    }

    private void RefreshCalendar()
    {
        // With errors off, a bad reminder-days entry keeps the previous value and the calendar is
        // still built, with no message box.
        ApplyControlsToSettings(false);
        _entries = _service.Build(_firm, _firmSettings, DateTime.Today, 12);
        CalendarGrid.ItemsSource = _entries;
        var overrideCount = _entries.Count(x => x.IsOverride);
        StatusText.Text = $"{_entries.Count} planned obligations | {_firmSettings.Frequency} | {overrideCount} configured override(s) | Rules 2026.08.1";
    }

    /// <summary>
    /// The frequency is applied before the days check, so it sticks even when the check fails,
    /// while the hour is applied only after a valid day count. For example, "75", "-1" and "abc"
    /// are rejected, and "0" is accepted.
    /// </summary>
    private bool ApplyControlsToSettings(bool showErrors)
    {
        if (FrequencyCombo.SelectedValue is GstReturnFrequency frequency)
            _firmSettings.Frequency = frequency;

        if (!int.TryParse(ReminderDaysText.Text, out var reminderDays) || reminderDays is < 0 or > 60)
        {
            if (showErrors)
                MessageBox.Show(this, "Reminder days must be between 0 and 60.", "GST Calendar", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        _firmSettings.ReminderDaysBefore = reminderDays;

        if (ReminderHourCombo.SelectedValue is int hour)
            _firmSettings.ReminderHour = hour;
        return true;
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!ApplyControlsToSettings(true)) return;
        _service.Save(_allSettings);
        RefreshCalendar();
        StatusText.Text = "GST calendar settings saved for the active firm.";
    }

    private void SyncReminders_Click(object sender, RoutedEventArgs e)
    {
        if (!ApplyControlsToSettings(true)) return;
        // Saving and rebuilding come before syncing, so the reminders are made from entries that
        // match the settings just applied.
        _service.Save(_allSettings);
        RefreshCalendar();
        // The count returned by the sync decides the status message, and zero means nothing was
        // created or refreshed.
        var changed = _service.SyncReminders(_firm, _firmSettings, _entries, _reminders);
        StatusText.Text = changed == 0
            ? "GST reminders are already current."
            : $"Created or refreshed {changed} GST reminder(s). Open Calendar & Reminders to review them.";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshCalendar();
    private void Frequency_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged fires when the constructor assigns SelectedValue, before the content is
        // loaded; the constructor calls RefreshCalendar itself afterwards.
        if (WorkspaceRoot.IsLoaded) RefreshCalendar();
    }
    private void Close_Click(object sender, RoutedEventArgs e) => MdiNavigationHelper.CloseHostedContent(WorkspaceRoot);

    /// <summary>
    /// The Value and Hour properties back SelectedValuePath, so SelectedValue arrives as an enum or
    /// int and the type patterns in ApplyControlsToSettings can match.
    /// </summary>
    private sealed record FrequencyOption(GstReturnFrequency Value, string Label);
    private sealed record HourOption(int Hour, string Label);
}
