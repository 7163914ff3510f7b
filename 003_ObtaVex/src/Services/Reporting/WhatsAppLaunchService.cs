/*
 * Hands a message to WhatsApp for the user to send by hand and reports the outcome as a
 * ReportWhatsAppSendResult. OpenChatWithPdf checks that the PDF exists, copies it under a unique
 * name into the outbox and fills the clipboard. It then opens the chat URL and, if the setting is
 * on, selects the file in Explorer. OpenChatTextOnly does only the clipboard and chat steps.
 * Settings are read fresh on each call.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Manual WhatsApp sending: stages the PDF in the outbox folder, puts the message (and the PDF when
/// asked) on the clipboard and opens the chat in WhatsApp Desktop or WhatsApp Web.
/// </summary>
public sealed class WhatsAppLaunchService : IWhatsAppLaunchService
{
    private readonly IReportWhatsAppSettingsService _settings;

    public WhatsAppLaunchService(IReportWhatsAppSettingsService settings)
    {
        _settings = settings;
    }

    public ReportWhatsAppSendResult OpenChatWithPdf(string phoneDigits, string message, string pdfSourcePath, string preferredFileName)
    {
        try
        {
            if (!File.Exists(pdfSourcePath))
                return ReportWhatsAppSendResult.Fail("PDF file is missing. Generate the document again.");

            var settings = _settings.GetSettings();
            // Path.GetFileName drops any folder part of the preferred name before UniqueFileName
            // checks the outbox for clashes.
            var staged = Path.Combine(GetOutboxDirectory(), UniqueFileName(Path.GetFileName(preferredFileName)));
            File.Copy(pdfSourcePath, staged, overwrite: true);

            // The clipboard is filled before the chat opens, so the text is ready to paste once
            // WhatsApp has focus. The staged file is also ready when CopyPdfToClipboard is set.
            CopyToClipboard(message, settings.CopyPdfToClipboard ? staged : null);
            var url = OpenChat(phoneDigits, message, settings.PreferDesktopApp);
            if (settings.RevealPdfInExplorer)
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{staged}\"") { UseShellExecute = true });

            return ReportWhatsAppSendResult.Ok($"PDF staged at {staged}.", staged, url);
        }
        catch (Exception ex)
        {
            // Any failure, including one after the PDF was staged, becomes a Fail result; the
            // staged copy stays in the outbox.
            return ReportWhatsAppSendResult.Fail($"Could not open WhatsApp: {ex.Message}");
        }
    }

    public ReportWhatsAppSendResult OpenChatTextOnly(string phoneDigits, string message)
    {
        try
        {
            var settings = _settings.GetSettings();
            CopyToClipboard(message, null);
            var url = OpenChat(phoneDigits, message, settings.PreferDesktopApp);
            return ReportWhatsAppSendResult.Ok("Chat opened; the message is on the clipboard.", null, url);
        }
        catch (Exception ex)
        {
            return ReportWhatsAppSendResult.Fail($"Could not open WhatsApp: {ex.Message}");
        }
    }

    public string GetOutboxDirectory()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "ObtaVex",
            "WhatsApp - Pending");
        // The folder is created on every call, so callers can use the returned path without
        // checking that it exists.
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>Opens the desktop app (whatsapp://) when preferred, else WhatsApp Web; returns the URL opened.</summary>
    private static string OpenChat(string phoneDigits, string message, bool preferDesktop)
    {
        // Only the message is URL-escaped; phoneDigits go into the URL as given, so callers must
        // pass bare digits.
        var text = Uri.EscapeDataString(message ?? string.Empty);
        var url = preferDesktop
            ? $"whatsapp://send?phone={phoneDigits}&text={text}"
            : $"https://web.whatsapp.com/send?phone={phoneDigits}&text={text}";
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return url;
    }

    private static void CopyToClipboard(string message, string? pdfPath)
    {
        var data = new DataObject();
        data.SetText(message ?? string.Empty);
        if (pdfPath != null)
            data.SetFileDropList(new System.Collections.Specialized.StringCollection { pdfPath });
        // copy: true keeps the data on the clipboard after the application exits. WPF's Clipboard
        // needs an STA thread, such as the UI thread.
        Clipboard.SetDataObject(data, copy: true);
    }

    /// <summary>Keeps an earlier staged file of the same name by adding " (2)", " (3)", ….</summary>
    private string UniqueFileName(string fileName)
    {
        var name = string.IsNullOrWhiteSpace(fileName) ? "document.pdf" : fileName;
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var candidate = name;
        // Example: with report.pdf and report (2).pdf already staged, the loop tries report
        // (2).pdf and settles on report (3).pdf.
        for (var i = 2; File.Exists(Path.Combine(GetOutboxDirectory(), candidate)); i++)
            candidate = $"{stem} ({i}){ext}";
        return candidate;
    }
}
