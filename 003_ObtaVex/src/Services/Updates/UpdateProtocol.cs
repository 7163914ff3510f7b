/*
 * Holds the trust rules for updates. A feed envelope is parsed, its Base64 payload is checked with
 * an RSA-PSS/SHA-256 signature against an embedded PEM key, and only then is the payload turned
 * into an UpdateRelease and field-validated. EnsureCanInstall compares versions against the
 * installed one. VerifyInstaller checks the downloaded file's size and hash against the signed
 * metadata. IsInstalling probes the install lock file for an active installation.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObtaVex.Services.Updates;

/// <summary>
/// Payload is Base64 of the release JSON. Signature is Base64 of the signature over those decoded
/// payload bytes.
/// </summary>
public sealed record SignedRelease(string Payload, string Signature);

public static class UpdateProtocol
{
    public const string FeedUrl = "https://updates.example/updates/obtavex/stable.json";
    public const string PublicKeyResource = "ObtaVex.UpdatePublicKey.pem";
    /// <summary>
    /// Case-insensitive binding lets JSON keys such as "downloadUrl" map onto DownloadUrl.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    public static string ReadPublicKey()
    {
        using var resource = typeof(UpdateProtocol).Assembly.GetManifestResourceStream(PublicKeyResource)
            ?? throw new InvalidOperationException("The update verification key is missing.");
        using var reader = new StreamReader(resource);
        return reader.ReadToEnd();
    }

    public static Version ParseVersion(string value)
    {
        // Three or four components are required, because a two-part value such as "2.1" has Build
        // = -1 and is rejected.
        if (!Version.TryParse(value, out var v) || v.Major < 0 || v.Build < 0)
            throw new InvalidDataException("Invalid release version.");
        return new Version(v.Major, v.Minor, v.Build, Math.Max(0, v.Revision));
    }

    public static UpdateRelease Verify(string envelope, string? publicKey = null)
    {
        // Measured in characters; this repeats the network cap for callers that pass a string
        // directly.
        if (envelope.Length > 256 * 1024) throw new InvalidDataException("Update metadata is too large.");
        var signed = JsonSerializer.Deserialize<SignedRelease>(envelope, Json) ?? throw new InvalidDataException("Empty update metadata.");
        var payload = Convert.FromBase64String(signed.Payload);
        using var key = RSA.Create();
        // A caller-supplied PEM replaces the embedded key; otherwise the embedded resource is
        // used.
        key.ImportFromPem(publicKey ?? ReadPublicKey());
        // The signature covers the exact payload bytes, and no payload field is read until it
        // passes.
        if (!key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new InvalidDataException("The update signature is invalid. Nothing has been installed.");
        var release = JsonSerializer.Deserialize<UpdateRelease>(payload, Json) ?? throw new InvalidDataException("Empty release.");
        Validate(release);
        return release;
    }

    public static void Validate(UpdateRelease release)
    {
        if (release.Product != "ObtaVex" || release.Channel != "stable")
            throw new InvalidDataException("This release is not for ObtaVex stable.");
        ParseVersion(release.Version);
        if (ParseVersion(release.MinimumVersion) > ParseVersion(release.Version))
            throw new InvalidDataException("Invalid minimum release version.");
        // A relative or malformed URL throws UriFormatException here rather than
        // InvalidDataException.
        var uri = new Uri(release.DownloadUrl, UriKind.Absolute);
        var feed = new Uri(FeedUrl);
        // Host and port must equal the feed's. The path must sit under the releases folder and end
        // in .exe, with no user info, query or fragment.
        if (uri.Scheme != "https" || uri.Authority != feed.Authority || uri.UserInfo.Length != 0 ||
            !uri.AbsolutePath.StartsWith("/updates/obtavex/releases/", StringComparison.Ordinal) ||
            !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new InvalidDataException("Unexpected update download location.");
        // Size must be between 1 byte and 4 GiB. The hash must be exactly 64 hex characters, which
        // is 32 bytes of SHA-256.
        if (release.Size <= 0 || release.Size > 4L * 1024 * 1024 * 1024 || release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid update file metadata.");
        // Allows 10 minutes of clock skew for PublishedUtc. The listing must still be unexpired
        // and must expire after it was published.
        if (release.PublishedUtc > DateTimeOffset.UtcNow.AddMinutes(10) || release.ExpiresUtc <= DateTimeOffset.UtcNow || release.ExpiresUtc <= release.PublishedUtc)
            throw new InvalidDataException("The update listing has expired or its date is invalid. Please contact support.");
    }

    public static void EnsureCanInstall(UpdateRelease release, string installedVersion)
    {
        if (ParseVersion(release.Version) <= ParseVersion(installedVersion))
            throw new InvalidOperationException("This version is already installed or is older than your application.");
        if (release.RequiresMaintenance || ParseVersion(installedVersion) < ParseVersion(release.MinimumVersion))
            throw new InvalidOperationException("This release needs a coordinated upgrade. Contact your administrator before installing it.");
    }

    public static void VerifyInstaller(string path, UpdateRelease release)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Length is compared first, so a wrong-sized file is rejected without hashing. ToHexString
        // emits uppercase, hence the case-insensitive match.
        if (stream.Length != release.Size || !Convert.ToHexString(SHA256.HashData(stream)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded setup did not pass verification. Please download it again.");
    }

    public static string LeasePath(string installDirectory) => Path.Combine(installDirectory, "Data", "Updates", "install.lock");
    public static bool IsInstalling(string installDirectory)
    {
        var path = LeasePath(installDirectory);
        if (!File.Exists(path)) return false;
        // Opening with read, write and delete sharing fails only if another handle holds the file
        // with narrower sharing. That failure, or denied access, counts as an install in progress,
        // while a missing file counts as none.
        try { using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete); return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
}
