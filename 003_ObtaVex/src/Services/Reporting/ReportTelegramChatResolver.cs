/*
 * Turns a report recipient, given as a chat id, an @username or a mobile number, into a Telegram
 * chat id. Phone numbers are matched against a phone-to-chat-id cache. SyncContactsFromBot fills
 * that cache from the bot's getUpdates contact messages and writes it to a JSON file, and the
 * constructor loads it back. Usernames are looked up live with getChat. Each lookup failure
 * returns null instead of throwing, so ResolveChatId can fall through to the next kind of target.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>Resolves phone / @username targets to numeric Telegram chat ids.</summary>
public sealed class ReportTelegramChatResolver : IReportTelegramChatResolver
{
    private const string CacheFileName = "ReportTelegramContactCache.json";
    /// <summary>
    /// One client is shared by all instances, so connections are reused across lookups.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// The pattern matches every non-digit character, so Replace with an empty string leaves only
    /// the digits.
    /// </summary>
    private static readonly Regex DigitsOnly = new(@"\D", RegexOptions.Compiled);

    private readonly IReportTelegramSettingsService _settingsService;
    /// <summary>
    /// LoadCache replaces this object as a whole and SyncContactsFromBot adds to it; phone lookups
    /// read it without touching disk.
    /// </summary>
    private ReportTelegramContactCache _cache = new();

    public ReportTelegramChatResolver(IReportTelegramSettingsService settingsService)
    {
        _settingsService = settingsService;
        LoadCache();
    }

    /// <summary>
    /// An explicit chat id wins over username and phone. The phone is tried only when username
    /// resolution yields nothing, and the result is null if no phone mapping matches.
    /// </summary>
    public string? ResolveChatId(string? chatId, string? username, string? phone)
    {
        if (!string.IsNullOrWhiteSpace(chatId))
        {
            var direct = chatId.Trim();
            var digits = DigitsOnly.Replace(direct, string.Empty);
            // A chat id of exactly ten digits, written only with digits, spaces, '+' or '-', is
            // treated as a mobile number, so "12345 67890" is looked up in the cache. "+91 12345
            // 67890" has twelve digits and "-100123" has six, so both are returned as typed. When
            // the cache has no match, the trimmed text is still returned.
            if (digits.Length == 10 && direct.All(c => char.IsDigit(c) || c is ' ' or '+' or '-'))
            {
                var resolved = ResolvePhone(digits);
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    return resolved;
                }
            }

            return direct;
        }

        if (!string.IsNullOrWhiteSpace(username))
        {
            var resolved = ResolveUsername(username);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                return resolved;
            }
        }

        return ResolvePhone(phone);
    }

    private string? ResolvePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return null;
        }

        var normalized = NormalizePhone(phone);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        // Lookups use the same ten-digit normalization as the cache keys, so differences in
        // spacing or prefix between the entered and the synced number do not matter.
        return _cache.PhoneToChatId.TryGetValue(normalized, out var chatId) ? chatId : null;
    }

    public ReportTelegramSendResult SyncContactsFromBot()
    {
        var settings = _settingsService.GetSettings();
        if (!settings.IsConfigured)
        {
            return ReportTelegramSendResult.Fail("Telegram bot token is not configured.");
        }

        try
        {
            var url = $"{settings.ApiBaseUrl.TrimEnd('/')}/bot{settings.BotToken}/getUpdates";
            var response = HttpClient.GetAsync(url).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                return ReportTelegramSendResult.Fail("Telegram API error: " + body);
            }

            using var document = JsonDocument.Parse(body);
            if (!document.RootElement.TryGetProperty("result", out var results))
            {
                return ReportTelegramSendResult.Fail("Unexpected Telegram response.");
            }

            var imported = 0;
            foreach (var update in results.EnumerateArray())
            {
                // Updates lacking a chat id, or lacking a shared contact with a phone number, are
                // skipped; only contact messages produce mappings.
                if (!update.TryGetProperty("message", out var message) ||
                    !message.TryGetProperty("chat", out var chatProp) ||
                    !chatProp.TryGetProperty("id", out var chatIdProp))
                {
                    continue;
                }

                // GetRawText keeps the id as its JSON text, so numeric ids are stored as digit
                // strings without any conversion.
                var chatId = chatIdProp.GetRawText();
                if (!message.TryGetProperty("contact", out var contact) ||
                    !contact.TryGetProperty("phone_number", out var phoneProp))
                {
                    continue;
                }

                var phone = NormalizePhone(phoneProp.GetString());
                if (string.IsNullOrWhiteSpace(phone))
                {
                    continue;
                }

                // A later update for the same phone overwrites the earlier chat id. The imported
                // count includes every write, even for phones that were already cached.
                _cache.PhoneToChatId[phone] = chatId;
                imported++;
            }

            // The cache file is written even when nothing was imported.
            PersistCache();
            return ReportTelegramSendResult.Ok(
                imported > 0
                    ? $"Synced {imported} phone-to-chat mapping(s). Parties who shared their contact with your bot can now receive reports by mobile number."
                    : "No new phone contacts found. Ask the party to open your bot and tap Share Contact, then sync again.");
        }
        catch (Exception ex)
        {
            // Network failures, malformed JSON, or a result that is not an array (EnumerateArray
            // throws) all end here and are reported through the exception message.
            return ReportTelegramSendResult.Fail(ex.Message);
        }
    }

    private string? ResolveUsername(string? username)
    {
        var settings = _settingsService.GetSettings();
        if (!settings.IsConfigured)
        {
            return null;
        }

        // A leading '@' is stripped and then added back in the query, so "name" and "@name" send
        // the same request.
        var handle = username?.Trim().TrimStart('@');
        if (string.IsNullOrWhiteSpace(handle))
        {
            return null;
        }

        try
        {
            var url = $"{settings.ApiBaseUrl.TrimEnd('/')}/bot{settings.BotToken}/getChat?chat_id=@{Uri.EscapeDataString(handle)}";
            var response = HttpClient.GetAsync(url).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("result", out var result) &&
                result.TryGetProperty("id", out var idProp))
            {
                return idProp.GetRawText();
            }
        }
        catch
        {
        }

        // Any HTTP failure, any exception, or a response without result.id ends here as null,
        // which lets ResolveChatId fall back to the phone.
        return null;
    }

    private static string? NormalizePhone(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var digits = DigitsOnly.Replace(raw, string.Empty);
        if (digits.Length < 10)
        {
            return null;
        }

        // Only the last ten digits are kept, which drops a country prefix. "+91-12345-67890"
        // becomes 911234567890 and then 1234567890; fewer than ten digits gives null.
        return digits.Length > 10 ? digits[^10..] : digits;
    }

    private void LoadCache()
    {
        try
        {
            // The two AppPaths migration calls run before the path is resolved and read. A missing
            // file, a null deserialization result or any exception leaves an empty cache instead
            // of failing construction.
            AppPaths.MigrateDevelopmentConfigIfNeeded(CacheFileName);
            AppPaths.MigrateLegacyUserConfigIfNeeded(CacheFileName);
            var path = AppPaths.GetApplicationConfigFile(CacheFileName);
            if (!File.Exists(path))
            {
                _cache = new ReportTelegramContactCache();
                return;
            }

            var json = File.ReadAllText(path);
            _cache = JsonSerializer.Deserialize<ReportTelegramContactCache>(json) ?? new ReportTelegramContactCache();
        }
        catch
        {
            _cache = new ReportTelegramContactCache();
        }
    }

    private void PersistCache()
    {
        try
        {
            var path = AppPaths.GetApplicationConfigFile(CacheFileName);
            // The config directory is created on demand. Write failures are swallowed, in which
            // case synced mappings exist only in this instance's memory.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
        catch
        {
            // cache is optional
        }
    }
}
