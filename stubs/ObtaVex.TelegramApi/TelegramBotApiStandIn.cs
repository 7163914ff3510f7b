// Stand-in for the Telegram Bot API that ReportTelegramService (sendDocument, sendMessage) and
// ReportTelegramChatResolver (getUpdates, getChat) call, which cannot be had here. A small HTTP
// server on a free localhost port for one bot token, reached through ReportTelegramSettings.ApiBaseUrl:
// {base}/bot{token}/{method}. A chat is known to the bot once its user has written to it
// (AddContactShare puts such an update, with a shared phone contact, on the getUpdates list); sends to
// other chats are refused with "chat not found", as the real API does. Each message and document
// sent is kept (chat, text or caption, file name and bytes) so a caller can look at what arrived.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MimeKit;

namespace ObtaVex.TelegramApi.StandIn;

public sealed record TelegramSentMessage(int MessageId, string Method, string ChatId, string? Text, string? FileName, byte[]? File);

public sealed class TelegramBotApiStandIn : IDisposable
{
    private sealed record Update(int UpdateId, long ChatId, string FirstName, string Phone);

    private readonly string _token;
    private readonly HttpListener _listener = new();
    private readonly List<Update> _updates = new();
    private readonly List<TelegramSentMessage> _sent = new();
    private readonly object _gate = new();
    private int _nextMessageId = 1;

    public TelegramBotApiStandIn(string botToken)
    {
        _token = botToken;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ApiBaseUrl = $"http://localhost:{port}";
        _listener.Prefixes.Add(ApiBaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The value for ReportTelegramSettings.ApiBaseUrl.</summary>
    public string ApiBaseUrl { get; }

    public IReadOnlyList<TelegramSentMessage> Sent
    {
        get { lock (_gate) return _sent.ToList(); }
    }

    /// <summary>
    /// A user wrote to the bot and shared their phone contact; the chat id is made from the phone's
    /// digits, as Telegram gives each user one private chat id.
    /// </summary>
    public long AddContactShare(string firstName, string phone)
    {
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        var chatId = 100_000_000 + long.Parse(digits[^Math.Min(9, digits.Length)..]) % 900_000_000;
        lock (_gate) _updates.Add(new Update(_updates.Count + 1, chatId, firstName, "+" + digits));
        return chatId;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            try
            {
                var (status, reply) = Handle(context.Request);
                var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(ex.Message));
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    private (int Status, JsonObject Reply) Handle(HttpListenerRequest request)
    {
        var segments = request.Url!.AbsolutePath.Trim('/').Split('/');
        if (segments.Length != 2 || segments[0] != "bot" + _token)
            return Error(401, "Unauthorized");

        var (fields, files) = ReadFields(request);
        lock (_gate)
        {
            switch (segments[1])
            {
                case "getUpdates":
                    return Ok(new JsonArray(_updates.Select(u => (JsonNode)new JsonObject
                    {
                        ["update_id"] = u.UpdateId,
                        ["message"] = new JsonObject
                        {
                            ["message_id"] = u.UpdateId,
                            ["from"] = new JsonObject { ["id"] = u.ChatId, ["is_bot"] = false, ["first_name"] = u.FirstName },
                            ["chat"] = new JsonObject { ["id"] = u.ChatId, ["type"] = "private", ["first_name"] = u.FirstName },
                            ["contact"] = new JsonObject { ["phone_number"] = u.Phone, ["first_name"] = u.FirstName, ["user_id"] = u.ChatId }
                        }
                    }).ToArray()));
                case "getChat":
                    var chat = FindChat(fields.GetValueOrDefault("chat_id"));
                    return chat == null
                        ? Error(400, "Bad Request: chat not found")
                        : Ok(new JsonObject { ["id"] = chat.ChatId, ["type"] = "private", ["first_name"] = chat.FirstName });
                case "sendMessage":
                case "sendDocument":
                    var target = FindChat(fields.GetValueOrDefault("chat_id"));
                    if (target == null)
                        return Error(400, "Bad Request: chat not found");
                    var document = segments[1] == "sendDocument";
                    if (document && !files.ContainsKey("document"))
                        return Error(400, "Bad Request: there is no document in the request");
                    var text = document ? fields.GetValueOrDefault("caption") : fields.GetValueOrDefault("text");
                    if (!document && string.IsNullOrEmpty(text))
                        return Error(400, "Bad Request: message text is empty");
                    var file = document ? files["document"] : default;
                    var sent = new TelegramSentMessage(_nextMessageId++, segments[1], target.ChatId.ToString(), text, file.Name, file.Bytes);
                    _sent.Add(sent);
                    var result = new JsonObject
                    {
                        ["message_id"] = sent.MessageId,
                        ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        ["chat"] = new JsonObject { ["id"] = target.ChatId, ["type"] = "private" }
                    };
                    if (document)
                    {
                        result["caption"] = text;
                        result["document"] = new JsonObject
                        {
                            ["file_name"] = file.Name,
                            ["file_size"] = file.Bytes!.Length,
                            ["file_id"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file.Bytes))[..32]
                        };
                    }
                    else
                    {
                        result["text"] = text;
                    }

                    return Ok(result);
                default:
                    return Error(404, "Not Found: method not found");
            }
        }
    }

    /// <summary>Query string, urlencoded or multipart fields, and the files of a multipart form.</summary>
    private static (Dictionary<string, string> Fields, Dictionary<string, (string? Name, byte[]? Bytes)> Files) ReadFields(HttpListenerRequest request)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var files = new Dictionary<string, (string? Name, byte[]? Bytes)>(StringComparer.Ordinal);
        foreach (var key in request.QueryString.AllKeys.OfType<string>())
            fields[key] = request.QueryString[key]!;
        if (!request.HasEntityBody)
            return (fields, files);

        using var body = new MemoryStream();
        request.InputStream.CopyTo(body);
        body.Position = 0;
        var contentType = ContentType.Parse(request.ContentType ?? "application/octet-stream");
        if (contentType.IsMimeType("multipart", "form-data"))
        {
            if (MimeEntity.Load(contentType, body) is Multipart form)
            {
                foreach (var part in form.OfType<MimePart>())
                {
                    var name = part.ContentDisposition?.Parameters["name"] ?? string.Empty;
                    using var content = new MemoryStream();
                    part.Content?.DecodeTo(content);
                    if (part.ContentDisposition?.FileName is { } fileName)
                        files[name] = (fileName, content.ToArray());
                    else
                        fields[name] = Encoding.UTF8.GetString(content.ToArray());
                }
            }
        }
        else if (contentType.IsMimeType("application", "x-www-form-urlencoded"))
        {
            foreach (var pair in Encoding.UTF8.GetString(body.ToArray()).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                fields[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : string.Empty;
            }
        }

        return (fields, files);
    }

    /// <summary>The numeric chat id of a user who wrote to the bot.</summary>
    private Update? FindChat(string? chatId)
    {
        if (string.IsNullOrWhiteSpace(chatId))
            return null;
        chatId = chatId.Trim();
        return _updates.FirstOrDefault(u => u.ChatId.ToString() == chatId);
    }

    private static (int, JsonObject) Ok(JsonNode result) => (200, new JsonObject { ["ok"] = true, ["result"] = result });

    private static (int, JsonObject) Error(int code, string description) =>
        (code, new JsonObject { ["ok"] = false, ["error_code"] = code, ["description"] = description });

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
