// Stand-in for the licence portal that LicenseApiClient calls (activation, validation, support
// queries), which cannot be had here. It always refuses: every call is answered with HTTP 403 and a
// JSON {"message": ...} naming the client code and the call it refused; it issues no licence, no
// token and no expiry. It speaks HTTPS, because the client accepts only an HTTPS portal: a small
// HTTP/1.1 server over TLS on a free localhost port, with a self-signed certificate made when it
// starts and trusted in the current user's root store only while it runs (removed on Dispose).
// Its subject is its own name, not CN=localhost: a machine's certificates folder may already hold
// another CN=localhost certificate (Debian's snakeoil one), which would be taken as its issuer.
// The host name localhost is in its alternative names.
// Each request is kept (path and JSON body) so a caller can look at what arrived.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ObtaVex.LicensePortal.StandIn;

public sealed record LicensePortalRequest(string Method, string Path, JsonElement Body);

public sealed class LicensePortalStandIn : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly X509Certificate2 _certificate;
    private readonly X509Certificate2 _trusted;
    private readonly List<LicensePortalRequest> _requests = new();

    public LicensePortalStandIn()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=ObtaVex licence portal stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(2));
        _trusted = X509CertificateLoader.LoadCertificate(_certificate.Export(X509ContentType.Cert));
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(_trusted);
        }

        _listener.Start();
        EndpointUrl = $"https://localhost:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>The value for LicenseServerOptions.EndpointUrl.</summary>
    public string EndpointUrl { get; }

    public IReadOnlyList<LicensePortalRequest> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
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
        await using (var tls = new SslStream(client.GetStream()))
        {
            try
            {
                await tls.AuthenticateAsServerAsync(_certificate);
                var (method, path, body) = await ReadRequestAsync(tls);
                JsonElement json;
                try
                {
                    using var document = JsonDocument.Parse(body.Length == 0 ? "{}" : body);
                    json = document.RootElement.Clone();
                }
                catch (JsonException)
                {
                    json = default;
                }

                lock (_requests) _requests.Add(new LicensePortalRequest(method, path, json));
                var reply = JsonSerializer.SerializeToUtf8Bytes(new { message = Refusal(path, json) });
                var head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 403 Forbidden\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n");
                await tls.WriteAsync(head);
                await tls.WriteAsync(reply);
                await tls.FlushAsync();
            }
            catch (Exception)
            {
                // A client that goes away mid-request gets no answer.
            }
        }
    }

    /// <summary>The refusal names the call and the client code it was asked for.</summary>
    private static string Refusal(string path, JsonElement body)
    {
        var clientCode = body.ValueKind == JsonValueKind.Object
                         && (body.TryGetProperty("clientCode", out var code) || body.TryGetProperty("ClientCode", out code))
                         && code.ValueKind == JsonValueKind.String
            ? code.GetString()
            : null;
        var call = path.TrimStart('/') switch
        {
            "v1/license/activate" => "Activation",
            "v1/license/validate" => "Validation",
            "v1/support/query" => "Support query",
            _ => "Request " + path
        };
        return $"{call} refused for client code '{clientCode ?? "(none)"}': this portal issues no licences.";
    }

    /// <summary>Reads the request line, the headers and the body (Content-Length or chunked).</summary>
    private static async Task<(string Method, string Path, string Body)> ReadRequestAsync(Stream stream)
    {
        var requestLine = (await ReadLineAsync(stream)).Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var line = await ReadLineAsync(stream); line.Length > 0; line = await ReadLineAsync(stream))
        {
            var parts = line.Split(':', 2);
            if (parts.Length == 2)
                headers[parts[0].Trim()] = parts[1].Trim();
        }

        var body = new MemoryStream();
        if (headers.TryGetValue("Transfer-Encoding", out var encoding) && encoding.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            for (var size = ChunkSize(await ReadLineAsync(stream)); size > 0; size = ChunkSize(await ReadLineAsync(stream)))
            {
                await CopyAsync(stream, body, size);
                await ReadLineAsync(stream);
            }

            await ReadLineAsync(stream);
        }
        else if (headers.TryGetValue("Content-Length", out var length))
        {
            await CopyAsync(stream, body, int.Parse(length));
        }

        var path = new Uri(new Uri("https://localhost"), requestLine[1]).AbsolutePath;
        return (requestLine[0], path, Encoding.UTF8.GetString(body.ToArray()));
    }

    private static int ChunkSize(string line) => Convert.ToInt32(line.Split(';')[0].Trim(), 16);

    private static async Task CopyAsync(Stream from, Stream to, int count)
    {
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = await from.ReadAsync(buffer.AsMemory(read));
            if (n == 0)
                throw new IOException("Connection closed inside the request body.");
            read += n;
        }

        await to.WriteAsync(buffer);
    }

    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one) == 0)
                throw new IOException("Connection closed inside the request.");
            if (one[0] == '\n')
                break;
            bytes.Add(one[0]);
        }

        return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_trusted);
        }

        _certificate.Dispose();
        _trusted.Dispose();
    }
}
