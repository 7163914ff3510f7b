using System.IO;
using System.Text.Json;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Plans a firm's GST return due dates (GSTR-1, GSTR-3B, and for QRMP filers IFF and PMT-06),
/// keeps per-firm calendar settings in a JSON file and turns the plan into reminders.
/// </summary>
public sealed class GstComplianceCalendarService
{
    private const string SettingsFileName = "GstComplianceCalendar.json";

    /// <summary>
    /// GSTIN state codes whose quarterly GSTR-3B falls on the 22nd; every other state files by the
    /// 24th.
    /// </summary>
    private static readonly HashSet<string> Quarterly3BOn22nd =
        ["22", "23", "24", "25", "26", "27", "29", "30", "31", "32", "33", "34", "35", "36", "37"];

    /// <summary>A missing or unreadable file gives empty settings.</summary>
    public GstComplianceCalendarSettings Load()
    {
        try
        {
            var path = AppPaths.GetApplicationConfigFile(SettingsFileName);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<GstComplianceCalendarSettings>(File.ReadAllText(path)) ?? new GstComplianceCalendarSettings()
                : new GstComplianceCalendarSettings();
        }
        catch
        {
            return new GstComplianceCalendarSettings();
        }
    }

    public void Save(GstComplianceCalendarSettings settings)
    {
        var path = AppPaths.GetApplicationConfigFile(SettingsFileName);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Returns the firm's entry, adding one with monthly filing when the firm has none.</summary>
    public GstFirmCalendarSettings GetFirmSettings(GstComplianceCalendarSettings settings, MainFirm firm)
    {
        var firmSettings = settings.Firms.FirstOrDefault(f => f.FirmId == firm.Id);
        if (firmSettings == null)
        {
            firmSettings = new GstFirmCalendarSettings { FirmId = firm.Id };
            settings.Firms.Add(firmSettings);
        }

        return firmSettings;
    }

    /// <summary>
    /// Lists the obligations of <paramref name="months"/> tax months, starting with the month before
    /// <paramref name="from"/> (whose returns fall due in from's month), ordered by due date. A
    /// configured override replaces the rule's date for that return and period.
    /// </summary>
    public IReadOnlyList<GstComplianceCalendarEntry> Build(MainFirm firm, GstFirmCalendarSettings settings, DateTime from, int months)
    {
        var entries = new List<GstComplianceCalendarEntry>();
        var first = new DateTime(from.Year, from.Month, 1).AddMonths(-1);
        var stateCode = firm.GSTNo is { Length: >= 2 } gstin ? gstin[..2] : string.Empty;
        for (int i = 0; i < months; i++)
        {
            var month = first.AddMonths(i);
            var next = month.AddMonths(1);
            var label = month.ToString("MMM yyyy");
            if (settings.Frequency == GstReturnFrequency.QuarterlyQrmp)
            {
                // Months are grouped in quarters Apr-Jun, Jul-Sep, Oct-Dec, Jan-Mar.
                bool quarterEnd = month.Month % 3 == 0;
                if (quarterEnd)
                {
                    var quarter = $"{month.AddMonths(-2):MMM}-{label}";
                    Add(entries, settings, "GSTR-1 (quarterly)", quarter, new DateTime(next.Year, next.Month, 13));
                    Add(entries, settings, "GSTR-3B (quarterly)", quarter,
                        new DateTime(next.Year, next.Month, Quarterly3BOn22nd.Contains(stateCode) ? 22 : 24));
                }
                else
                {
                    Add(entries, settings, "IFF (optional)", label, new DateTime(next.Year, next.Month, 13));
                    Add(entries, settings, "PMT-06 tax payment", label, new DateTime(next.Year, next.Month, 25));
                }
            }
            else
            {
                Add(entries, settings, "GSTR-1", label, new DateTime(next.Year, next.Month, 11));
                Add(entries, settings, "GSTR-3B", label, new DateTime(next.Year, next.Month, 20));
            }
        }

        return entries.OrderBy(e => e.DueDate).ThenBy(e => e.ReturnName).ToList();
    }

    /// <summary>
    /// Creates or refreshes one reminder per obligation not yet due, ReminderDaysBefore days ahead
    /// at ReminderHour (never before today); returns how many reminders changed.
    /// </summary>
    public int SyncReminders(MainFirm firm, GstFirmCalendarSettings settings, IReadOnlyList<GstComplianceCalendarEntry> entries, ReminderService reminders)
    {
        int changed = 0;
        foreach (var entry in entries.Where(e => e.DueDate.Date >= DateTime.Today))
        {
            var date = entry.DueDate.Date.AddDays(-settings.ReminderDaysBefore);
            if (date < DateTime.Today)
                date = DateTime.Today;

            var key = $"GST:{firm.Id}:{entry.ReturnName}:{entry.Period}";
            var title = $"{entry.ReturnName} due {entry.DueDate:dd MMM yyyy}";
            var description = $"{firm.Name} ({firm.GSTNo ?? "no GSTIN"}): file {entry.ReturnName} for {entry.Period} by {entry.DueDate:dd MMM yyyy}.";
            if (reminders.UpsertSystemReminder(key, title, description, date, TimeSpan.FromHours(settings.ReminderHour)))
                changed++;
        }

        return changed;
    }

    private static void Add(List<GstComplianceCalendarEntry> entries, GstFirmCalendarSettings settings, string returnName, string period, DateTime ruleDate)
    {
        bool isOverride = settings.DueDateOverrides.TryGetValue($"{returnName}|{period}", out var overridden);
        entries.Add(new GstComplianceCalendarEntry
        {
            ReturnName = returnName,
            Period = period,
            DueDate = isOverride ? overridden : ruleDate,
            IsOverride = isOverride
        });
    }
}
