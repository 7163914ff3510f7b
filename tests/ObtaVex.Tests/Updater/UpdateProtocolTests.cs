/*
 * Exercises the update protocol's signed-release checks with an RSA key pair made in-process. A
 * release record is serialized, signed with RSA-PSS over SHA-256, and wrapped as a base64 payload
 * plus signature, which Verify unpacks. Validate, EnsureCanInstall and VerifyInstaller then check
 * the result. The extern alias lets one test run the same envelope through two assemblies'
 * UpdateProtocol: the one under the global alias and the one under the Updater alias.
 */
extern alias Updater;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Updater::ObtaVex.Services.Updates;
using Xunit;

namespace ObtaVex.Tests.Updater;

// Part 004: the updater's signed-release checks, run with a key pair the test makes itself.
public sealed class UpdateProtocolTests
{
    /// <summary>
    /// Static, so one key pair is generated once and shared by every test; PublicKey exports its
    /// public half as PEM for Verify.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);
    private static string PublicKey => Key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Hash and size come from setup, or from the single byte [1] when none is given, so setup [5,
    /// 6, 7] yields Size 3. Published yesterday and expiring in 30 days, the defaults pass the time
    /// checks.
    /// </summary>
    private static UpdateRelease Release(string version = "2.0.0", bool maintenance = false, byte[]? setup = null) => new()
    {
        Version = version,
        MinimumVersion = "1.0.0",
        DownloadUrl = "https://updates.example/updates/obtavex/releases/setup-" + version + ".exe",
        Sha256 = Convert.ToHexString(SHA256.HashData(setup ?? [1])),
        Size = (setup ?? [1]).Length,
        RequiresMaintenance = maintenance,
        PublishedUtc = DateTimeOffset.UtcNow.AddDays(-1),
        ExpiresUtc = DateTimeOffset.UtcNow.AddDays(30)
    };

    private static string Sign(UpdateRelease release)
    {
        // Serializing with UpdateProtocol.Json means the signed bytes are exactly the payload
        // Verify later decodes and checks.
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, UpdateProtocol.Json);
        var signature = Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.Serialize(new SignedRelease(Convert.ToBase64String(payload), Convert.ToBase64String(signature)));
    }

    [Fact]
    public void SignedReleaseVerifiesAndATamperedOneIsRefused()
    {
        var envelope = Sign(Release());
        Assert.Equal("2.0.0", UpdateProtocol.Verify(envelope, PublicKey).Version);

        var signed = JsonSerializer.Deserialize<SignedRelease>(envelope)!;
        // Rewriting the version changes the payload bytes while the old signature is kept, so
        // verification must fail. The DownloadUrl's "2.0.0" is rewritten too.
        var tampered = Encoding.UTF8.GetString(Convert.FromBase64String(signed.Payload)).Replace("2.0.0", "9.0.0");
        var forged = JsonSerializer.Serialize(signed with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(tampered)) });
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(forged, PublicKey));
    }

    [Fact]
    public void OneSignedReleasePassesTheApplicationsAndTheUpdatersChecks()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, [1]);
            var envelope = Sign(Release());
            // global:: selects the other assembly's UpdateProtocol, so one envelope and one
            // installer file are checked by both builds.
            var fetched = global::ObtaVex.Services.Updates.UpdateProtocol.Verify(envelope, PublicKey);
            global::ObtaVex.Services.Updates.UpdateProtocol.EnsureCanInstall(fetched, "1.5.0");
            global::ObtaVex.Services.Updates.UpdateProtocol.VerifyInstaller(path, fetched);
            var installing = UpdateProtocol.Verify(envelope, PublicKey);
            UpdateProtocol.EnsureCanInstall(installing, "1.5.0");
            UpdateProtocol.VerifyInstaller(path, installing);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ShippedKeyIsAPublicKeyThatRefusesThisTestsSignature()
    {
        var shipped = UpdateProtocol.ReadPublicKey();
        Assert.StartsWith("-----BEGIN PUBLIC KEY-----", shipped);
        Assert.DoesNotContain("PRIVATE", shipped);
        // Verify without a key argument uses the shipped key, which did not make this signature.
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(Sign(Release())));
    }

    [Fact]
    public void ValidateRefusesForeignHostExpiredListingAndBadHash()
    {
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Validate(Release() with { DownloadUrl = "https://elsewhere.example/updates/obtavex/releases/setup.exe" }));
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Validate(Release() with { ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1) }));
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Validate(Release() with { Sha256 = "abc" }));
    }

    [Fact]
    public void EnsureCanInstallRefusesDowngradeAndMaintenanceReleases()
    {
        // 1.5.0 lies above MinimumVersion 1.0.0 and below Version 2.0.0, so it passes. An equal
        // version, a maintenance release and 0.9.0, which is under the minimum, each throw.
        UpdateProtocol.EnsureCanInstall(Release(), "1.5.0");
        Assert.Throws<InvalidOperationException>(() => UpdateProtocol.EnsureCanInstall(Release(), "2.0.0"));
        Assert.Throws<InvalidOperationException>(() => UpdateProtocol.EnsureCanInstall(Release(maintenance: true), "1.5.0"));
        Assert.Throws<InvalidOperationException>(() => UpdateProtocol.EnsureCanInstall(Release(), "0.9.0"));
    }

    [Fact]
    public void VerifyInstallerChecksSizeAndHash()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, [5, 6, 7]);
            UpdateProtocol.VerifyInstaller(path, Release(setup: [5, 6, 7]));
            // Both byte arrays are three long, so the size check passes and only the hash mismatch
            // can cause the refusal.
            Assert.Throws<InvalidDataException>(() => UpdateProtocol.VerifyInstaller(path, Release(setup: [5, 6, 8])));
        }
        finally { File.Delete(path); }
    }
}
