/*
 * Sends report files and plain text through the Telegram Bot API, using the bot token and base URL
 * read fresh from the settings service on every call. Each send checks its inputs, posts a
 * multipart form on a shared HttpClient and waits for the reply. It turns the HTTP outcome, or any
 * exception, into a ReportTelegramSendResult instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed class ReportTelegramService : IReportTelegramService
{
    /// <summary>
    /// Shared by every instance, so connections are reused across sends.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    private readonly IReportTelegramSettingsService _settingsService;

    public ReportTelegramService(IReportTelegramSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// Checks run in this order: configured token, non-blank chat id, existing file. The first
    /// check that fails becomes the result message, and no request is made.
    /// </summary>
    public ReportTelegramSendResult SendDocument(string chatId, string filePath, string caption)
    {
        var settings = _settingsService.GetSettings();
        if (!settings.IsConfigured)
        {
            return ReportTelegramSendResult.Fail("Telegram bot token is not configured.");
        }

        if (string.IsNullOrWhiteSpace(chatId))
        {
            return ReportTelegramSendResult.Fail("Telegram chat ID is required.");
        }

        if (!File.Exists(filePath))
        {
            return ReportTelegramSendResult.Fail("Attachment file not found.");
        }

        try
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(chatId.Trim()), "chat_id");
            form.Add(new StringContent(caption ?? string.Empty), "caption");
            // The whole file is read into memory and sent in the document field under its own file
            // name, so the recipient sees the same name as on disk.
            form.Add(new ByteArrayContent(File.ReadAllBytes(filePath)), "document", Path.GetFileName(filePath));

            var url = $"{settings.ApiBaseUrl.TrimEnd('/')}/bot{settings.BotToken}/sendDocument";
            // The blocking wait ties up the calling thread until Telegram answers or the request
            // fails.
            var response = HttpClient.PostAsync(url, form).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            // On failure the raw response body is passed back, so the user sees Telegram's own
            // error description.
            return response.IsSuccessStatusCode
                ? ReportTelegramSendResult.Ok($"Telegram document sent to {chatId.Trim()}.")
                : ReportTelegramSendResult.Fail($"Telegram API error: {body}");
        }
        catch (Exception ex)
        {
            return ReportTelegramSendResult.Fail(ex.Message);
        }
    }

    public ReportTelegramSendResult SendText(string chatId, string text)
    {
        var settings = _settingsService.GetSettings();
        if (!settings.IsConfigured)
        {
            return ReportTelegramSendResult.Fail("Telegram bot token is not configured.");
        }

        if (string.IsNullOrWhiteSpace(chatId))
        {
            return ReportTelegramSendResult.Fail("Telegram chat ID is required.");
        }

        // Blank text is rejected locally, before any request is made.
        if (string.IsNullOrWhiteSpace(text))
        {
            return ReportTelegramSendResult.Fail("Message text is empty.");
        }

        try
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(chatId.Trim()), "chat_id");
            form.Add(new StringContent(text), "text");

            var url = $"{settings.ApiBaseUrl.TrimEnd('/')}/bot{settings.BotToken}/sendMessage";
            var response = HttpClient.PostAsync(url, form).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            return response.IsSuccessStatusCode
                ? ReportTelegramSendResult.Ok($"Telegram message sent to {chatId.Trim()}.")
                : ReportTelegramSendResult.Fail($"Telegram API error: {body}");
        }
        catch (Exception ex)
        {
            return ReportTelegramSendResult.Fail(ex.Message);
        }
    }

    public ReportTelegramSendResult SendTestMessage(string chatId)
    {
        // Reuses SendText, so it goes through the same token, chat id and network checks as a real
        // message.
        return SendText(chatId, "ObtaVex report Telegram test message.");
    }
}
