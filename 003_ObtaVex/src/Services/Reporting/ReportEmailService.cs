/*
 * Sends plain-text report emails through MailKit using SMTP settings read from the settings
 * service on each call. SendMessage checks that SMTP is configured, expands and de-duplicates the
 * recipients, and builds the MIME message with BuildMessage. It then opens an authenticated
 * connection with CreateClient, sends, and disconnects. Errors raised while building, connecting
 * or sending come back as a failed result holding the exception message instead of propagating.
 * SendTestEmail uses the same path with fixed text and never records usage; the optional usage
 * service is only told about a send after it and the disconnect succeed.
 */
using System.IO;
using MailKit.Net.Smtp;
using MimeKit;
using ObtaVex.Models.DTOs;
using ObtaVex.Models;
using SecureSocketOptions = MailKit.Security.SecureSocketOptions;

namespace ObtaVex.Services.Reporting;

public sealed class ReportEmailService : IReportEmailService
{
    private readonly IReportSmtpSettingsService _smtpSettings;
    /// <summary>
    /// Optional; when it is null, sends still work but nothing is counted.
    /// </summary>
    private readonly DeliveryUsageService? _usage;

    public ReportEmailService(IReportSmtpSettingsService smtpSettings, DeliveryUsageService? usage = null)
    {
        _smtpSettings = smtpSettings;
        _usage = usage;
    }

    public ReportEmailTestResult SendMessage(
        IReadOnlyList<string> toAddresses,
        string subject,
        string body,
        IReadOnlyList<string>? attachmentPaths = null,
        bool recordUsage = true)
    {
        // Settings are fetched on every call rather than kept from construction, so each send uses
        // whatever GetSettings returns at that moment.
        ReportSmtpSettings settings = _smtpSettings.GetSettings();
        if (!settings.IsConfigured)
        {
            return ReportEmailTestResult.Fail("SMTP is not configured. Open Report Email (SMTP) Settings first.");
        }

        List<string> recipients = toAddresses
            .SelectMany(MultiEmailService.ParseList)
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (recipients.Count == 0)
        {
            return ReportEmailTestResult.Fail("No valid recipient email addresses.");
        }

        // The try also covers message building, so an address rejected by MailboxAddress.Parse
        // becomes a failed result, just like connection, authentication or send errors.
        try
        {
            MimeMessage message = BuildMessage(settings, recipients, subject, body, attachmentPaths);
            using SmtpClient client = CreateClient(settings);
            client.Send(message);
            client.Disconnect(true);
            // Usage is recorded only after both Send and Disconnect return, so a failure in either
            // leaves the count unchanged.
            if (recordUsage)
            {
                _usage?.RecordEmail();
            }

            return ReportEmailTestResult.Ok($"Email sent to {string.Join(", ", recipients)}.");
        }
        catch (Exception ex)
        {
            return ReportEmailTestResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// The single input field is parsed first, so an unusable entry fails with a test-specific
    /// message before any settings are read.
    /// </summary>
    public ReportEmailTestResult SendTestEmail(string toAddress)
    {
        IReadOnlyList<string> recipients = MultiEmailService.ParseList(toAddress);
        if (recipients.Count == 0)
        {
            return ReportEmailTestResult.Fail("Enter a valid test email address.");
        }

        return SendMessage(
            recipients,
            "ObtaVex report email test",
            "This is a test message from ObtaVex report email settings.",
            recordUsage: false);
    }

    private static MimeMessage BuildMessage(
        ReportSmtpSettings settings,
        IReadOnlyList<string> recipients,
        string subject,
        string body,
        IReadOnlyList<string>? attachmentPaths)
    {
        MimeMessage message = new();
        // A blank display name falls back to the sender address itself.
        message.From.Add(new MailboxAddress(
            string.IsNullOrWhiteSpace(settings.FromDisplayName) ? settings.FromAddress : settings.FromDisplayName,
            settings.FromAddress));
        foreach (string recipient in recipients)
        {
            message.To.Add(MailboxAddress.Parse(recipient));
        }

        message.Subject = subject;
        BodyBuilder builder = new() { TextBody = body };
        if (attachmentPaths != null)
        {
            // Paths that do not exist are skipped without error, so the message can carry fewer
            // attachments than were requested.
            foreach (string path in attachmentPaths.Where(File.Exists))
            {
                builder.Attachments.Add(path);
            }
        }

        message.Body = builder.ToMessageBody();
        return message;
    }

    private static SmtpClient CreateClient(ReportSmtpSettings settings)
    {
        // The settings hold the timeout in seconds; MailKit expects milliseconds, so 30 becomes
        // 30000.
        SmtpClient client = new()
        {
            Timeout = settings.TimeoutSeconds * 1000
        };

        // With SSL on, STARTTLS is required; if the server does not offer it the connection
        // fails instead of staying plain.
        SecureSocketOptions socketOptions = settings.UseSsl ? SecureSocketOptions.StartTls : SecureSocketOptions.None;
        client.Connect(settings.Host, settings.Port, socketOptions);
        // With a blank username the session stays unauthenticated and the password is ignored.
        if (!string.IsNullOrWhiteSpace(settings.Username))
        {
            client.Authenticate(settings.Username, settings.Password);
        }

        return client;
    }
}
