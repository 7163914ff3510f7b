namespace ObtaVex.Services;

/// <summary>
/// Saved GST compliance calendar settings, one entry per firm.
/// </summary>
public class GstComplianceCalendarSettings
{
    public List<GstFirmCalendarSettings> Firms { get; set; } = new();
}

/// <summary>
/// One firm's filing frequency, reminder timing and due dates overridden by the user.
/// </summary>
public class GstFirmCalendarSettings
{
    public int FirmId { get; set; }
    public GstReturnFrequency Frequency { get; set; } = GstReturnFrequency.Monthly;

    /// <summary>
    /// Days before the due date on which the reminder is raised; three unless changed.
    /// </summary>
    public int ReminderDaysBefore { get; set; } = 3;

    /// <summary>
    /// Hour of the day (0-23) at which the reminder is raised; 10 AM unless changed.
    /// </summary>
    public int ReminderHour { get; set; } = 10;

    /// <summary>
    /// Due dates keyed "ReturnName|Period" that replace the rule's date.
    /// </summary>
    public Dictionary<string, DateTime> DueDateOverrides { get; set; } = new();
}

/// <summary>
/// One return due in the compliance calendar.
/// </summary>
public class GstComplianceCalendarEntry
{
    public string ReturnName { get; set; } = string.Empty;
    public string Period { get; set; } = string.Empty;
    public DateTime DueDate { get; set; }
    public bool IsOverride { get; set; }
}
