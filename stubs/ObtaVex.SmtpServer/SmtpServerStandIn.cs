// Stand-in for the outside SMTP server that the ServiceHost's email-now (report e-mail through
// ReportEmailService) and the Database Tool's support-pack --email send to, which cannot be had
// here. A small plain-text SMTP server on a free localhost port: EHLO/HELO, AUTH PLAIN and LOGIN
// (checked against the credentials it is given, when any), MAIL FROM, RCPT TO, DATA, RSET, NOOP,
// QUIT. Each accepted message is kept with its envelope and raw MIME text.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ObtaVex.SmtpServer.StandIn;

public sealed record ReceivedMail(string From, IReadOnlyList<string> To, string RawMessage);

public sealed class SmtpServerStandIn : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string? _username;
    private readonly string? _password;
    private readonly List<ReceivedMail> _messages = new();
    private readonly CancellationTokenSource _stop = new();

    /// <summary>With a username, clients must sign in before MAIL FROM is accepted.</summary>
    public SmtpServerStandIn(string? username = null, string? password = null)
    {
        _username = username;
        _password = password;
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoopAsync);
    }

    public string Host => "localhost";
    public int Port { get; }

    public IReadOnlyList<ReceivedMail> Messages
    {
        get { lock (_messages) return _messages.ToList(); }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        await using (var stream = client.GetStream())
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            var authenticated = _username is null;
            string? from = null;
            var to = new List<string>();

            await writer.WriteLineAsync("220 localhost SMTP stand-in ready");
            while (await reader.ReadLineAsync() is { } line)
            {
                var verb = line.Split(' ', 2)[0].ToUpperInvariant();
                var argument = line.Length > verb.Length ? line[(verb.Length + 1)..].Trim() : string.Empty;
                switch (verb)
                {
                    case "EHLO":
                        await writer.WriteLineAsync("250-localhost");
                        await writer.WriteLineAsync("250-AUTH PLAIN LOGIN");
                        await writer.WriteLineAsync("250 8BITMIME");
                        break;
                    case "HELO":
                        await writer.WriteLineAsync("250 localhost");
                        break;
                    case "AUTH":
                        authenticated = await AuthenticateAsync(argument, reader, writer);
                        await writer.WriteLineAsync(authenticated ? "235 Authentication succeeded" : "535 Authentication failed");
                        break;
                    case "MAIL":
                        if (!authenticated)
                        {
                            await writer.WriteLineAsync("530 Authentication required");
                            break;
                        }
                        from = ExtractAddress(argument);
                        to.Clear();
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "RCPT":
                        if (from is null)
                        {
                            await writer.WriteLineAsync("503 MAIL FROM first");
                            break;
                        }
                        to.Add(ExtractAddress(argument));
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "DATA":
                        if (from is null || to.Count == 0)
                        {
                            await writer.WriteLineAsync("503 MAIL FROM and RCPT TO first");
                            break;
                        }
                        await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                        var body = new StringBuilder();
                        while (await reader.ReadLineAsync() is { } dataLine && dataLine != ".")
                            body.Append(dataLine.StartsWith("..", StringComparison.Ordinal) ? dataLine[1..] : dataLine).Append("\r\n");
                        lock (_messages) _messages.Add(new ReceivedMail(from, to.ToList(), body.ToString()));
                        from = null;
                        to.Clear();
                        await writer.WriteLineAsync("250 OK message accepted");
                        break;
                    case "RSET":
                        from = null;
                        to.Clear();
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "NOOP":
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "QUIT":
                        await writer.WriteLineAsync("221 Bye");
                        return;
                    default:
                        await writer.WriteLineAsync("502 Command not implemented");
                        break;
                }
            }
        }
    }

    private async Task<bool> AuthenticateAsync(string argument, StreamReader reader, StreamWriter writer)
    {
        var parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var mechanism = parts.Length > 0 ? parts[0].ToUpperInvariant() : string.Empty;
        string user, pass;
        if (mechanism == "PLAIN")
        {
            var encoded = parts.Length > 1 ? parts[1] : await PromptAsync("", reader, writer);
            var fields = Decode(encoded).Split('\0');
            if (fields.Length < 3) return false;
            (user, pass) = (fields[1], fields[2]);
        }
        else if (mechanism == "LOGIN")
        {
            user = parts.Length > 1 ? Decode(parts[1]) : Decode(await PromptAsync("VXNlcm5hbWU6", reader, writer));
            pass = Decode(await PromptAsync("UGFzc3dvcmQ6", reader, writer));
        }
        else
        {
            return false;
        }

        return _username is null || (user == _username && pass == _password);
    }

    private static async Task<string> PromptAsync(string challenge, StreamReader reader, StreamWriter writer)
    {
        await writer.WriteLineAsync("334 " + challenge);
        return await reader.ReadLineAsync() ?? string.Empty;
    }

    private static string Decode(string base64)
    {
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64.Trim()));
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>"FROM:&lt;a@b&gt; SIZE=10" gives "a@b".</summary>
    private static string ExtractAddress(string argument)
    {
        var start = argument.IndexOf('<');
        var end = argument.IndexOf('>', start + 1);
        if (start >= 0 && end > start)
            return argument[(start + 1)..end];
        var colon = argument.IndexOf(':');
        return argument[(colon + 1)..].Trim().Split(' ')[0];
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
