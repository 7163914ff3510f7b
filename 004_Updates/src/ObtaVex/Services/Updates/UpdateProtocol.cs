/*
 * Checks a signed update listing and the installer it names before anything is installed. Verify
 * decodes the envelope and checks the RSA-PSS signature over the raw payload bytes. It then
 * deserializes the release and passes it to Validate. EnsureCanInstall and VerifyInstaller are
 * later steps that compare the release with the installed version and with the downloaded file.
 * LeasePath and IsInstalling share one lock file, and an exclusive open of that file marks an
 * install in progress.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObtaVex.Services.Updates;

/// <summary>Release description carried inside the signed update metadata.</summary>
public sealed record UpdateRelease
{
    /// <summary>
    /// Validate accepts only these exact values, compared ordinally, so a listing signed for
    /// another product or channel is refused.
    /// </summary>
    public string Product { get; init; } = "ObtaVex";
    public string Channel { get; init; } = "stable";
    public string Version { get; init; } = "0.0.0";
    public string MinimumVersion { get; init; } = "0.0.0";
    public string DownloadUrl { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Size { get; init; }
    public string Notes { get; init; } = "";
    /// <summary>
    /// Defaults to true when the signed payload omits it, and EnsureCanInstall refuses every
    /// release where it is true.
    /// </summary>
    public bool RequiresMaintenance { get; init; } = true;
    public DateTimeOffset PublishedUtc { get; init; }
    public DateTimeOffset ExpiresUtc { get; init; }
}

/// <summary>Signed release envelope. The payload is exact JSON and is verified before deserialization.</summary>
public sealed record SignedRelease(string Payload, string Signature);

/// <summary>Cryptographic and file validation for desktop auto-updates.</summary>
public static class UpdateProtocol
{
    /// <summary>
    /// Validate accepts download URLs only on this URL's authority (host and port), and only under
    /// ReleasesPath.
    /// </summary>
    public const string FeedUrl = "https://updates.example/updates/obtavex/stable.json";
    public const string PublicKeyResource = "ObtaVex.UpdatePublicKey.pem";
    private const string ReleasesPath = "/updates/obtavex/releases/";

    /// <summary>
    /// Case-insensitive matching lets payload JSON use camelCase keys for these PascalCase
    /// properties.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    // The public signing key is embedded as a resource.
    public static string ReadPublicKey()
    {
        // GetManifestResourceStream returns null when no resource has this name, and that null is
        // turned into an exception here.
        using var stream = typeof(UpdateProtocol).Assembly.GetManifestResourceStream(PublicKeyResource)
            ?? throw new InvalidOperationException("The update verification key is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static Version ParseVersion(string value)
    {
        // TryParse needs at least major.minor, and Build is -1 when the third part is absent, so
        // "1.2" is refused while "1.2.3" passes.
        if (!Version.TryParse(value, out var version) || version.Major < 0 || version.Build < 0)
            throw new InvalidDataException("Invalid release version.");
        return new Version(version.Major, version.Minor, version.Build, Math.Max(0, version.Revision));
    }

    public static UpdateRelease Verify(string envelope, string? publicKey = null)
    {
        // Limits the envelope to 256 KiB of characters before any parsing.
        if (envelope.Length > 256 * 1024) throw new InvalidDataException("Update metadata is too large.");
        var signed = JsonSerializer.Deserialize<SignedRelease>(envelope, Json) ?? throw new InvalidDataException("Empty update metadata.");
        // The signature covers these decoded bytes rather than a re-serialized object, so the
        // payload is deserialized only after VerifyData succeeds.
        var payload = Convert.FromBase64String(signed.Payload);
        using var rsa = RSA.Create();
        // A PEM key passed by the caller replaces the embedded one.
        rsa.ImportFromPem(publicKey ?? ReadPublicKey());
        if (!rsa.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new InvalidDataException("The update signature is invalid. Nothing has been installed.");
        var release = JsonSerializer.Deserialize<UpdateRelease>(payload, Json) ?? throw new InvalidDataException("Empty release.");
        Validate(release);
        return release;
    }

    public static void Validate(UpdateRelease release)
    {
        if (release.Product != "ObtaVex" || release.Channel != "stable")
            throw new InvalidDataException("This release is not for ObtaVex stable.");
        // Called alone only for its exception on an unparsable version.
        ParseVersion(release.Version);
        if (ParseVersion(release.MinimumVersion) > ParseVersion(release.Version))
            throw new InvalidDataException("Invalid minimum release version.");
        // Throws UriFormatException for an empty or relative URL, so a release without a download
        // address fails here.
        var uri = new Uri(release.DownloadUrl, UriKind.Absolute);
        var feed = new Uri(FeedUrl);
        // Each condition pins one part of the URL: HTTPS only, the feed's host and port, no
        // credentials, a path under the releases folder ending in .exe, and no query or fragment.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Authority != feed.Authority || uri.UserInfo.Length != 0 ||
            !uri.AbsolutePath.StartsWith(ReleasesPath, StringComparison.Ordinal) ||
            !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new InvalidDataException("Unexpected update download location.");
        // Size must be between 1 byte and 4 GiB, and the hash must be exactly 64 hex digits in
        // either case, matching what VerifyInstaller compares.
        if (release.Size is <= 0 or > 4L * 1024 * 1024 * 1024 || release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid update file metadata.");
        // Prevent replay of an older (still validly signed) release after the support window.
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
        // The size check runs first, so a file of the wrong length is refused without hashing;
        // ToHexString yields uppercase, hence the case-insensitive comparison.
        if (stream.Length != release.Size || !Convert.ToHexString(SHA256.HashData(stream)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded setup did not pass verification. Please download it again.");
    }

    /// <summary>
    /// The updater holds this file open with no sharing while it installs.
    /// </summary>
    public static string LeasePath(string installDirectory) => Path.Combine(installDirectory, "Data", "Updates", "install.lock");

    public static bool IsInstalling(string installDirectory)
    {
        var path = LeasePath(installDirectory);
        if (!File.Exists(path)) return false;
        // This open allows every kind of sharing, so it fails only while another handle holds the
        // file with FileShare.None; a leftover lock file that nobody holds reports false.
        try { using var exclusive = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete); return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
}
