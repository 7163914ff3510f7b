/*
 * Checks a JSON license file against this computer and also issues such files.
 * ValidateCurrentLicense reads the file (by default Config/license.dat under the install root)
 * into LicensePayload. It then applies the machine, expiry and signature checks in that order,
 * turning each failure, and any exception while reading or checking, into a SoftwareLicenseStatus
 * with IsValid false. IssueLicenseJson builds the same pipe-joined body and HMAC-SHA256 signature
 * that VerifySignature recomputes, so both must format fields identically. GetMachineId supplies
 * the identifier a license is bound to.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObtaVex.Services;

/// <summary>
/// MachineId is filled in every outcome so it can be shown for activation; ClientName and ExpiresOn
/// are set only on the machine-mismatch, expired and valid outcomes.
/// </summary>
public sealed class SoftwareLicenseStatus
{
    public bool IsValid { get; init; }
    public string Message { get; init; } = string.Empty;
    public string MachineId { get; init; } = string.Empty;
    public string? ClientName { get; init; }
    public DateTime? ExpiresOn { get; init; }
}

public static class SoftwareLicenseService
{
    private const string DefaultLicenseRelativePath = "Config/license.dat";

    /// <summary>
    /// Hashes machine name, user name and OS version with SHA-256 and keeps the first 16 uppercase
    /// hex characters (8 bytes). The id therefore changes if any of the three changes, including a
    /// different user on the same machine.
    /// </summary>
    public static string GetMachineId()
    {
        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash)[..16];
    }

    public static SoftwareLicenseStatus ValidateCurrentLicense(string? licenseFilePath = null)
    {
        var path = licenseFilePath
            ?? Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), DefaultLicenseRelativePath);

        if (!File.Exists(path))
        {
            return new SoftwareLicenseStatus
            {
                IsValid = false,
                MachineId = GetMachineId(),
                Message = "License file not found. Contact your vendor for activation."
            };
        }

        try
        {
            var json = File.ReadAllText(path);
            var payload = JsonSerializer.Deserialize<LicensePayload>(json);
            if (payload is null)
                return Invalid("License file is invalid.");

            // A blank MachineId in the payload skips this check, so such a license is accepted on
            // any computer; otherwise the ids are compared case-insensitively.
            if (!string.Equals(payload.MachineId, GetMachineId(), StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(payload.MachineId))
            {
                return new SoftwareLicenseStatus
                {
                    IsValid = false,
                    MachineId = GetMachineId(),
                    ClientName = payload.ClientName,
                    ExpiresOn = payload.ExpiresOn,
                    Message = "License is not registered for this computer."
                };
            }

            // Only the date part counts: a license expiring today still passes, and it fails from
            // the next day on.
            if (payload.ExpiresOn.HasValue && payload.ExpiresOn.Value.Date < DateTime.Today)
            {
                return new SoftwareLicenseStatus
                {
                    IsValid = false,
                    MachineId = GetMachineId(),
                    ClientName = payload.ClientName,
                    ExpiresOn = payload.ExpiresOn,
                    Message = $"License expired on {payload.ExpiresOn:dd-MMM-yyyy}."
                };
            }

            // The signature is checked after the machine and expiry tests, so a file with a wrong
            // signature can still be reported as belonging to another computer or as expired.
            if (!VerifySignature(payload))
                return Invalid("License signature verification failed.");

            return new SoftwareLicenseStatus
            {
                IsValid = true,
                MachineId = GetMachineId(),
                ClientName = payload.ClientName,
                ExpiresOn = payload.ExpiresOn,
                Message = "License is valid."
            };
        }
        catch (Exception ex)
        {
            return Invalid("Could not read license: " + ex.Message);
        }
    }

    private static SoftwareLicenseStatus Invalid(string message) => new()
    {
        IsValid = false,
        MachineId = GetMachineId(),
        Message = message
    };

    private static bool VerifySignature(LicensePayload payload)
    {
        if (string.IsNullOrWhiteSpace(payload.Signature))
            return false;

        // The body layout must match IssueLicenseJson exactly: ClientName|MachineId|ExpiresOn in
        // round-trip "O" format|Edition, where a null expiry gives an empty segment. The
        // comparison ignores case.
        var body = $"{payload.ClientName}|{payload.MachineId}|{payload.ExpiresOn:O}|{payload.Edition}";
        var expected = ComputeSignature(body);
        return string.Equals(expected, payload.Signature, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the HMAC-SHA256 of the UTF-8 body as uppercase hex. The key is the UTF-8 bytes of a
    /// constant in the code, so issuing and checking share the same key.
    /// </summary>
    internal static string ComputeSignature(string body)
    {
        var key = Encoding.UTF8.GetBytes("LICENSE_SIGNING_KEY_PLACEHOLDER");
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(body)));
    }

    /// <summary>Generates license JSON for a client (vendor tool).</summary>
    public static string IssueLicenseJson(string clientName, string machineId, string edition, DateTime? expiresOn)
    {
        if (string.IsNullOrWhiteSpace(clientName))
            throw new ArgumentException("Client name is required.", nameof(clientName));

        // Expiry is cut to its date with Unspecified kind, so "O" writes it without a zone suffix;
        // a Local or Utc kind would add an offset or Z to the signed text.
        var normalizedExpires = expiresOn.HasValue
            ? DateTime.SpecifyKind(expiresOn.Value.Date, DateTimeKind.Unspecified)
            : (DateTime?)null;

        // MachineId is trimmed and uppercased, and a blank one is stored empty, which the
        // validator treats as not tied to any computer; Edition falls back to Standard.
        var payload = new LicensePayload
        {
            ClientName = clientName.Trim(),
            MachineId = string.IsNullOrWhiteSpace(machineId)
                ? string.Empty
                : machineId.Trim().ToUpperInvariant(),
            Edition = string.IsNullOrWhiteSpace(edition) ? "Standard" : edition.Trim(),
            ExpiresOn = normalizedExpires
        };

        var body = $"{payload.ClientName}|{payload.MachineId}|{payload.ExpiresOn:O}|{payload.Edition}";
        payload.Signature = ComputeSignature(body);

        return JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Creates the parent folder when the path has one, then replaces any existing file with the
    /// text written as UTF-8.
    /// </summary>
    public static void SaveLicenseFile(string path, string json)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        File.WriteAllText(path, json, Encoding.UTF8);
    }

    private sealed class LicensePayload
    {
        public string ClientName { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
        public string Edition { get; set; } = "Standard";
        public DateTime? ExpiresOn { get; set; }
        public string Signature { get; set; } = string.Empty;
    }
}
