using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public interface IReportTelegramChatResolver
{
    /// <summary>
    /// Returns chatId if set; otherwise looks up username or phone in the local cache.
    /// </summary>
    string? ResolveChatId(string? chatId, string? username, string? phone);

    /// <summary>
    /// Fetches updates via getUpdates and reloads the cache file.
    /// </summary>
    ReportTelegramSendResult SyncContactsFromBot();
}
