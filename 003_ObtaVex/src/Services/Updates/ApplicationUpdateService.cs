/*
 * Checks for, downloads and hands off application updates. CheckAsync fetches the signed feed with
 * a 256 KiB cap and returns the verified release together with the raw envelope text.
 * DownloadAsync takes that pair, streams the installer into a fresh per-download session folder
 * and verifies it. It returns that folder, which StartInstallerAsync then receives.
 * StartInstallerAsync launches a copied updater and coordinates with it through two marker files
 * in the session folder: the updater creates "ready", and this code answers with "proceed".
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;

namespace ObtaVex.Services.Updates;
public sealed class ApplicationUpdateService
{
    /// <summary>
    /// Drops any build metadata after '+', so "1.4.2+abc123" becomes "1.4.2". Falls back to "0.0.0"
    /// when the attribute is absent.
    /// </summary>
    public static string InstalledVersion => typeof(App).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";
    static HttpClient CreateClient(TimeSpan timeout)
    {
        // Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode instead of
        // fetching from another location.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        return new HttpClient(handler) { Timeout = timeout };
    }
    /// <summary>Fetches and verifies the signed public release.</summary>
    public async Task<(UpdateRelease Release, string Envelope)> CheckAsync(CancellationToken token)
    {
        using var client = CreateClient(TimeSpan.FromSeconds(30));
        using var response = await client.GetAsync(UpdateProtocol.FeedUrl, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadAsStreamAsync(token);
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await body.ReadAsync(buffer, token)) > 0)
        {
            // The size is checked before writing, so the buffer never grows past 256 KiB even when
            // the server sends no Content-Length.
            if (memory.Length + read > 256 * 1024) throw new InvalidDataException("Update metadata is too large.");
            memory.Write(buffer, 0, read);
        }
        var text = System.Text.Encoding.UTF8.GetString(memory.ToArray());
        // The raw text is returned too, so DownloadAsync can store the exact signed envelope
        // beside the installer.
        return (UpdateProtocol.Verify(text), text);
    }

    /// <summary>Downloads the signed installer and verifies every byte.</summary>
    public async Task<string> DownloadAsync(UpdateRelease release, string envelope, IProgress<double> progress, CancellationToken token)
    {
        // Adds a 30-minute overall limit on top of the caller's token. Reassigning token makes
        // every later await observe both limits.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(30));
        token = timeout.Token;
        // Rejects the release before any folder is created or any byte is downloaded.
        UpdateProtocol.EnsureCanInstall(release, InstalledVersion);
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaVex", "Updates");
        // A new GUID folder per download keeps runs apart and lets FileMode.CreateNew below
        // succeed.
        var session = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(session);
        var partial = Path.Combine(session, "setup.partial");
        using var client = CreateClient(TimeSpan.FromMinutes(30));
        using var response = await client.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        long? length = response.Content.Headers.ContentLength;
        // Content-Length is optional. When it is missing, only the running-total check inside the
        // loop enforces the declared size.
        if (length is { } known && known != release.Size) throw new InvalidDataException("The download size does not match this release.");
        try
        {
            using (var input = await response.Content.ReadAsStreamAsync(token))
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true))
            {
                var buffer = new byte[80 * 1024];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    total += read;
                    if (total > release.Size) throw new InvalidDataException("The download exceeds its declared size.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    // Percent complete; for example, 40 MB received of an 80 MB release reports
                    // 50. Validate guarantees Size > 0 for releases that passed Verify.
                    progress.Report(100.0 * total / release.Size);
                }
            }
            // Hashing a file of up to 4 GiB runs off the calling thread. The file keeps its
            // .partial name until the hash matches, so setup.exe only ever holds verified bytes.
            await Task.Run(() => UpdateProtocol.VerifyInstaller(partial, release), token);
            File.Move(partial, Path.Combine(session, "setup.exe"));
            await File.WriteAllTextAsync(Path.Combine(session, "release.json"), envelope, token);
            return session;
        }
        catch
        {
            // Any failure, including cancellation or a bad hash, deletes the partial file before
            // rethrowing. The session folder itself stays.
            if (File.Exists(partial)) File.Delete(partial);
            throw;
        }
    }

    /// <summary>Copies the updater outside the installation directory, starts it,
    /// then allows it to replace the running application once it reports ready.</summary>
    public async Task StartInstallerAsync(string session, CancellationToken token)
    {
        var source = Path.Combine(AppContext.BaseDirectory, "Updater");
        if (!File.Exists(Path.Combine(source, "ObtaVex.Updater.exe")))
            throw new InvalidOperationException("The updater is missing. Install the latest full ObtaVex setup once to enable updates.");
        var isolated = Path.Combine(session, "Updater");
        Directory.CreateDirectory(isolated);
        // The copy overwrites existing files, so running this again for the same session refreshes
        // the updater.
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(isolated, Path.GetFileName(file)), true);

        var start = new ProcessStartInfo(Path.Combine(isolated, "ObtaVex.Updater.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = session,
            CreateNoWindow = true
        };
        // The updater receives three positional arguments, in this order: install directory, this
        // process's ID, session folder.
        start.ArgumentList.Add(AppContext.BaseDirectory);
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        start.ArgumentList.Add(session);
        var ready = Path.Combine(session, "ready");
        // Stale markers from an earlier attempt in the same session are cleared, so an old "ready"
        // cannot trigger approval.
        File.Delete(ready); File.Delete(Path.Combine(session, "proceed"));
        using var process = Process.Start(start) ?? throw new IOException("Could not start the updater.");
        // Polls every 100 ms for up to 600 rounds, about 60 seconds, before giving up.
        for (var i = 0; i < 600; i++)
        {
            if (File.Exists(ready))
            {
                await File.WriteAllTextAsync(Path.Combine(session, "proceed"), "install approved", token);
                return;
            }
            // An updater that exits before writing "ready" is treated as a failed preparation.
            if (process.HasExited) throw new IOException("The updater could not prepare installation. See the update log or error window.");
            await Task.Delay(100, token);
        }
        throw new IOException("The updater did not become ready. Keep ObtaVex open and try again later.");
    }
}
