namespace ObtaVex.Services.Reporting;

/// <summary>
/// Settings for the scheduled daily email summaries; the default job list is built fresh per
/// instance, so instances never share one list.
/// </summary>
public sealed class AutoEmailSettings
{
    public bool Enabled { get; set; }

    /// <summary>Local time when the daily summary email is sent (24h, e.g. 21:00).</summary>
    public string SendAtLocalTime { get; set; } = "21:00";

    /// <summary>
    /// When true, a send goes out only on the division's cycle due day rather than every day.
    /// </summary>
    public bool OnlyOnCycleDueDay { get; set; } = true;

    /// <summary>Preview delivery without sending (dry-run).</summary>
    public bool DryRun { get; set; }

    /// <summary>
    /// Retries after the first attempt fails, so the default 2 allows up to three tries.
    /// </summary>
    public int RetryCount { get; set; } = 2;

    /// <summary>
    /// Each instance gets its own new list from CreateDefaultJobs, so editing one settings object's
    /// jobs never changes another's.
    /// </summary>
    public List<AutoEmailJobSettings> Jobs { get; set; } = CreateDefaultJobs();

    /// <summary>Alias for <see cref="SendAtLocalTime"/> (daily summary scheduler).</summary>
    public string DailySummaryAtLocalTime
    {
        get => SendAtLocalTime;
        // Blank or whitespace input is ignored, so the alias can never clear the send time; other
        // values are trimmed before storing.
        set
        {
            if (!string.IsNullOrWhiteSpace(value))
                SendAtLocalTime = value.Trim();
        }
    }

    /// <summary>
    /// Default email jobs: the three sales statements, all enabled and all following the division
    /// cycle.
    /// </summary>
    public static List<AutoEmailJobSettings> CreateDefaultJobs() =>
    [
        new()
        {
            ReportKey = "StockSalesStatement",
            Enabled = true,
            UseDivisionCycle = true,
            DetailMode = "Detail",
            GroupDisplay = "Heading"
        },
        new()
        {
            ReportKey = "CompanyPartyItemSales",
            Enabled = true,
            UseDivisionCycle = true,
            DetailMode = "Detail",
            GroupDisplay = "Heading"
        },
        new()
        {
            ReportKey = "CompanyItemPartySales",
            Enabled = true,
            UseDivisionCycle = true,
            DetailMode = "Detail",
            GroupDisplay = "Heading"
        }
    ];

    /// <summary>
    /// A null Jobs list yields nothing instead of throwing, and jobs with a blank ReportKey are
    /// skipped even when enabled.
    /// </summary>
    public IEnumerable<AutoEmailJobSettings> EnabledJobs() =>
        (Jobs ?? []).Where(j => j.Enabled && !string.IsNullOrWhiteSpace(j.ReportKey));
}

public sealed class AutoEmailJobSettings
{
    public bool Enabled { get; set; }
    public string ReportKey { get; set; } = string.Empty;
    public bool UseDivisionCycle { get; set; } = true;
    public string DetailMode { get; set; } = "Detail";
    public string GroupDisplay { get; set; } = "Heading";

    /// <summary>Per-report subject prefix.</summary>
    public string? SubjectPrefix { get; set; }

    /// <summary>Used when customer email is empty.</summary>
    public List<string> FallbackRecipients { get; set; } = [];
}

/// <summary>
/// WhatsApp delivery settings; Provider picks Meta template sending or Twilio credentials.
/// </summary>
public sealed class AutoWhatsAppSettings
{
    public bool Enabled { get; set; }

    public string Provider { get; set; } = "Meta";

    /// <summary>Reserved; personal WhatsApp desktop automation is not supported.</summary>
    public bool AllowBaileysFallback { get; set; }

    public string AccountSid { get; set; } = string.Empty;
    public string AuthToken { get; set; } = string.Empty;

    /// <summary>WhatsApp sender number, with or without the whatsapp: prefix.</summary>
    public string FromWhatsAppNumber { get; set; } = string.Empty;

    /// <summary>Default dial code when customer phone has no country code (e.g. 91).</summary>
    public string DefaultCountryCode { get; set; } = "91";

    public string MetaDocumentTemplateName { get; set; } = "obtavex_document";
    public string MetaTemplateLanguage { get; set; } = "en";

    /// <summary>Daily summary time (local, 24h).</summary>
    public string SendAtLocalTime { get; set; } = "21:00";

    /// <summary>Optional Twilio Content Template SID for utility template (HX… ).</summary>
    public string UtilityTemplateSid { get; set; } = string.Empty;

    /// <summary>Optional Twilio Content Template SID when sending via template.</summary>
    public string DocumentTemplateSid { get; set; } = string.Empty;

    /// <summary>
    /// This default list differs from the email one: only the stock statement is on, and
    /// CustomerOutstanding stays off and ignores the division cycle.
    /// </summary>
    public List<AutoEmailJobSettings> Jobs { get; set; } = CreateDefaultJobs();

    public int RetryCount { get; set; } = 2;

    public bool OnlyOnCycleDueDay { get; set; } = true;

    /// <summary>
    /// Public base URL where PDFs are served.
    /// </summary>
    public string PublicMediaBaseUrl { get; set; } = string.Empty;

    /// <summary>Optional folder served by <see cref="PublicMediaBaseUrl"/>.</summary>
    public string PublicMediaDirectory { get; set; } = string.Empty;

    /// <summary>
    /// True only when the provider is Twilio, compared case-insensitively, and the SID, token and
    /// sender number are all non-blank.
    /// </summary>
    public bool IsTwilioConfigured =>
        string.Equals(Provider, "Twilio", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(AccountSid) &&
        !string.IsNullOrWhiteSpace(AuthToken) &&
        !string.IsNullOrWhiteSpace(FromWhatsAppNumber);

    /// <summary>Alias for <see cref="SendAtLocalTime"/> (daily summary scheduler).</summary>
    public string DailySummaryAtLocalTime
    {
        get => SendAtLocalTime;
        set
        {
            if (!string.IsNullOrWhiteSpace(value))
                SendAtLocalTime = value.Trim();
        }
    }

    /// <summary>Preview delivery without sending (dry-run).</summary>
    public bool DryRun { get; set; }

    public static List<AutoEmailJobSettings> CreateDefaultJobs() =>
    [
        new()
        {
            ReportKey = "StockSalesStatement",
            Enabled = true,
            UseDivisionCycle = true,
            DetailMode = "Detail",
            GroupDisplay = "Heading"
        },
        new()
        {
            ReportKey = "CustomerOutstanding",
            Enabled = false,
            UseDivisionCycle = false,
            DetailMode = "Detail",
            GroupDisplay = "Heading"
        }
    ];

    public IEnumerable<AutoEmailJobSettings> EnabledJobs() =>
        (Jobs ?? []).Where(j => j.Enabled && !string.IsNullOrWhiteSpace(j.ReportKey));

    /// <summary>Normalizes sender to WhatsApp Business format: whatsapp:+E164</summary>
    public string FormatFromAddress()
    {
        // A null sender number is treated as empty, and surrounding whitespace is trimmed.
        var raw = (FromWhatsAppNumber ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(raw))
            return string.Empty;

        // A value that already carries the whatsapp: prefix is returned as is, with no digit
        // cleanup.
        if (raw.StartsWith("whatsapp:", StringComparison.OrdinalIgnoreCase))
            return raw;

        // Without a leading +, every non-digit is dropped, so "98 765-43210" becomes
        // "+9876543210". DefaultCountryCode is not added here.
        if (!raw.StartsWith('+'))
        {
            var digits = new string(raw.Where(char.IsDigit).ToArray());
            raw = "+" + digits;
        }

        return "whatsapp:" + raw;
    }
}
