/*
 * Turns a supplier bill file into a PurchaseBillExtractionResult by asking a chat model over HTTP.
 * ExtractAsync reads the settings file on every call and picks the bill text: the caller's
 * prepared text, or else text read from a PDF, CSV or TXT file. It cuts that text to MaxTextLength
 * and sends it as the user message. When fewer than 20 non-blank characters remain, an image file
 * is sent instead as a base64 data URL. The model's reply is trimmed to its outer JSON object by
 * StripCodeFence and handed to PurchaseBillAiMapper.Read.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObtaVex.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ObtaVex.Services;

/// <summary>
/// Reads a purchase bill with a free OpenRouter chat model on this PC, using the key and model in
/// Config/PurchaseBillAi.json (PurchaseBillAiFileSettings). The bill text (or, for an image with no
/// text, the image itself) is sent with the JSON shape PurchaseBillAiMapper reads, and the answer
/// is mapped the same way as the licensed AI service's.
/// </summary>
public sealed class PurchaseBillFreeModelClient
{
    private const string Endpoint = "https://openrouter.ai/api/v1/chat/completions";
    private const int MaxTextLength = 12000;

    /// <summary>
    /// One HttpClient is shared by every call, and the client cancels any request that runs past 90
    /// seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    private const string Instructions =
        "You read Indian pharmacy and trade purchase bills. Answer with one JSON object only, shaped as " +
        "{\"bill\":{\"supplierName\":\"\",\"supplierGstin\":\"\",\"billNumber\":\"\",\"billDate\":\"yyyy-MM-dd\"," +
        "\"dueDate\":\"yyyy-MM-dd\",\"taxableAmount\":0,\"cgstAmount\":0,\"sgstAmount\":0,\"igstAmount\":0," +
        "\"roundOff\":0,\"netAmount\":0,\"lines\":[{\"product\":\"\",\"pack\":\"\",\"batch\":\"\",\"expiry\":\"MM/yyyy\"," +
        "\"qty\":0,\"freeQty\":0,\"mrp\":0,\"ptr\":0,\"rate\":0,\"discountPercent\":0,\"gstPercent\":0,\"amount\":0}]}}. " +
        "Use one line per item row, leave out tax summary and total rows, and use empty text or 0 for anything not printed.";

    public static string SettingsPath =>
        Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), "Config", "PurchaseBillAi.json");

    /// <summary>True when the settings file is enabled and holds an API key.</summary>
    public bool IsConfigured
    {
        get
        {
            // The file is read again on each access, so a change to it counts on the next check; a
            // missing or unreadable file gives false.
            var settings = LoadSettings();
            return settings is { Enabled: true } && !string.IsNullOrWhiteSpace(settings.ApiKey);
        }
    }

    public async Task<PurchaseBillExtractionResult> ExtractAsync(byte[] source, string fileName, string? preparedText, CancellationToken ct = default)
    {
        var settings = LoadSettings();
        if (settings is not { Enabled: true } || string.IsNullOrWhiteSpace(settings.ApiKey))
            throw new InvalidOperationException("The free AI model is not configured in Config/PurchaseBillAi.json.");

        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        var text = string.IsNullOrWhiteSpace(preparedText) ? ReadText(source, extension) : preparedText!;
        // Only the first 12,000 characters are sent; for example, a 15,000-character PDF text
        // loses its last 3,000.
        text = text.Length > MaxTextLength ? text[..MaxTextLength] : text;

        JsonNode userContent;
        // Twenty trimmed characters is the line between sending text and falling back to the
        // image. A PDF whose pages give fewer than 20 non-blank characters cannot fall back, since
        // .pdf has no image media type, so it ends in the exception below.
        if (text.Trim().Length >= 20)
        {
            userContent = JsonValue.Create(text)!;
        }
        else if (ImageMediaType(extension) is { } mediaType)
        {
            userContent = new JsonArray
            {
                new JsonObject { ["type"] = "text", ["text"] = "Read this purchase bill." },
                new JsonObject
                {
                    ["type"] = "image_url",
                    ["image_url"] = new JsonObject { ["url"] = $"data:{mediaType};base64,{Convert.ToBase64String(source)}" }
                }
            };
        }
        else
        {
            throw new InvalidOperationException("This file has too little text for AI. A scanned PDF should be imported as a JPEG or PNG.");
        }

        // A blank Model setting falls back to "openrouter/free", and the json_object response
        // format asks the service for a reply that is JSON only.
        var body = new JsonObject
        {
            ["model"] = string.IsNullOrWhiteSpace(settings.Model) ? "openrouter/free" : settings.Model,
            ["response_format"] = new JsonObject { ["type"] = "json_object" },
            ["messages"] = new JsonArray
            {
                new JsonObject { ["role"] = "system", ["content"] = Instructions },
                new JsonObject { ["role"] = "user", ["content"] = userContent }
            }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey);
        using var response = await Http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The free AI model could not answer (HTTP {(int)response.StatusCode}). Normal billing is unaffected.");

        using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // The answer is the message content of the first choice; StripCodeFence treats null
        // content as empty text.
        var answer = reply.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
        using var parsed = JsonDocument.Parse(StripCodeFence(answer));
        // The object may arrive wrapped as {"bill": ...}, as Instructions asks, or as the bill
        // object itself; both shapes reach the mapper.
        var bill = parsed.RootElement.TryGetProperty("bill", out var inner) ? inner : parsed.RootElement;
        var result = PurchaseBillAiMapper.Read(bill);
        // RawText carries only the caller's prepared text, so it stays null when the text was read
        // here or an image was sent.
        result.RawText = preparedText;
        return result;
    }

    private static PurchaseBillAiFileSettings? LoadSettings()
    {
        try
        {
            var path = SettingsPath;
            // Property names match regardless of case. IO, JSON and access errors give null, which
            // IsConfigured and ExtractAsync treat as not configured.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<PurchaseBillAiFileSettings>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string ReadText(byte[] source, string extension)
    {
        if (extension == ".pdf")
        {
            using var document = PdfDocument.Open(source);
            // Pages are read in content order and joined with new lines.
            return string.Join(Environment.NewLine, document.GetPages().Select(page => ContentOrderTextExtractor.GetText(page)));
        }

        // CSV and TXT bytes are decoded as UTF-8. Any other extension gives empty text, which
        // leads to the image path or to the too-little-text exception.
        return extension is ".csv" or ".txt" ? Encoding.UTF8.GetString(source) : string.Empty;
    }

    private static string? ImageMediaType(string extension) => extension switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".tif" or ".tiff" => "image/tiff",
        _ => null
    };

    /// <summary>Models often wrap JSON in a ``` fence; only the object between the braces is kept.</summary>
    private static string StripCodeFence(string? content)
    {
        var value = content ?? string.Empty;
        // Everything from the first opening brace to the last closing brace is kept, so "```json
        // {...} ```" becomes "{...}". Without such a pair in that order, the text is passed on as
        // it is.
        var start = value.IndexOf('{');
        var end = value.LastIndexOf('}');
        return start >= 0 && end > start ? value[start..(end + 1)] : value;
    }
}
