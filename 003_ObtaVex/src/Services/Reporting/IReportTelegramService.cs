/*
 * Sends a document with optional caption, plain text, or a test message to a Telegram chat id.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public interface IReportTelegramService
{
    ReportTelegramSendResult SendDocument(string chatId, string filePath, string? caption);
    ReportTelegramSendResult SendText(string chatId, string text);
    ReportTelegramSendResult SendTestMessage(string chatId);
}
