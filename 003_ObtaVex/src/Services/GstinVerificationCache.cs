/*
 * Stores GSTIN verification results in one JSON file under the application data directory, and
 * turns raw service JSON into GstinVerificationResult. Providers pass a response body to
 * GstinVerificationJsonMapper.Map, callers store the result with SaveAsync, and TryGetFresh
 * returns a stored result while it is younger than the configured number of days. Every read and
 * write rebuilds the whole dictionary from disk through LoadAll, keyed by the trimmed, upper-cased
 * GSTIN.
 */
using System.IO;
using System.Text.Json;

namespace ObtaVex.Services;

public sealed class GstinVerificationCache
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Static, so all cache instances in the process share one gate for the read-modify-write in
    /// SaveAsync; TryGetFresh reads without taking it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly int _cacheDays;

    /// <summary>
    /// Negative values are clamped to 0, which turns lookups off while SaveAsync still writes.
    /// </summary>
    public GstinVerificationCache(int cacheDays) => _cacheDays = Math.Max(0, cacheDays);

    /// <summary>
    /// Loads the whole map, replaces this GSTIN's entry and rewrites the file; if the file could
    /// not be read, LoadAll yields an empty map and the rewritten file holds only this result.
    /// </summary>
    public async Task SaveAsync(GstinVerificationResult result)
    {
        await Gate.WaitAsync();
        try
        {
            Dictionary<string, GstinVerificationResult> all = LoadAll();
            // Trimming and upper-casing put " 27abc" and "27ABC" on one key, matching the
            // normalisation in TryGetFresh.
            all[result.Gstin.Trim().ToUpperInvariant()] = result;
            string path = GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(all, JsonOptions));
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Returns the entry only if VerifiedAtUtc falls within the last _cacheDays days: with 7 days,
    /// a result verified 8 days ago gives null, as does every lookup when _cacheDays is 0.
    /// </summary>
    public GstinVerificationResult? TryGetFresh(string gstin)
    {
        if (_cacheDays <= 0) return null;
        return LoadAll().TryGetValue(gstin.Trim().ToUpperInvariant(), out GstinVerificationResult? result) &&
               result.VerifiedAtUtc >= DateTime.UtcNow.AddDays(-_cacheDays) ? result : null;
    }

    /// <summary>
    /// A missing file, a JSON null, or any read or parse failure gives an empty map, so callers get
    /// no exception from here.
    /// </summary>
    private static Dictionary<string, GstinVerificationResult> LoadAll()
    {
        try
        {
            string path = GetPath();
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, GstinVerificationResult>>(File.ReadAllText(path), JsonOptions)
                  ?? new Dictionary<string, GstinVerificationResult>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, GstinVerificationResult>(StringComparer.OrdinalIgnoreCase);
        }
        catch { return new Dictionary<string, GstinVerificationResult>(StringComparer.OrdinalIgnoreCase); }
    }

    private static string GetPath() => Path.Combine(AppPaths.GetApplicationDataDirectory(), "GST", "gstin-verification-cache.json");
}

internal static class GstinVerificationJsonMapper
{
    /// <summary>
    /// Each field is looked up under several alternative names and the first usable one wins, and
    /// the result is stamped with the current UTC time so the cache can judge its age. Throws when
    /// no GSTIN comes back, using the service's own error text if it sent one, or when the returned
    /// GSTIN differs from the requested one.
    /// </summary>
    public static GstinVerificationResult Map(string json, string requestedGstin, string source)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // Only one wrapper level is stripped; fields outside the chosen wrapper object are not
        // seen.
        JsonElement root = Unwrap(document.RootElement);
        string? error = FindString(root, "error", "message", "msg", "errorMessage");
        string? returnedGstin = FindString(root, "gstin", "gstinNumber", "taxpayerGstin");
        if (string.IsNullOrWhiteSpace(returnedGstin))
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                ? "The verification service did not return taxpayer details. Check the CAPTCHA and try again."
                : error);
        if (!string.Equals(returnedGstin.Trim(), requestedGstin.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The verification service returned a different GSTIN.");

        // Precedence: a top-level string address, then a string adr or address inside a pradr
        // object, then a structured pradr.addr; the loop below runs only if all of these are
        // empty.
        string? address = FindString(root, "address", "principalAddress", "pradr", "adr");
        if (TryFindProperty(root, "pradr", out JsonElement pradr) && pradr.ValueKind == JsonValueKind.Object)
        {
            address = FindString(pradr, "adr", "address") ?? address;
            if (TryFindProperty(pradr, "addr", out JsonElement addr)) address = ReadAddress(addr) ?? address;
        }
        if (string.IsNullOrWhiteSpace(address))
        {
            foreach (string name in new[] { "address", "principalAddress", "addr" })
            {
                if (TryFindProperty(root, name, out JsonElement found)) address = ReadAddress(found);
                if (!string.IsNullOrWhiteSpace(address)) break;
            }
        }

        return new GstinVerificationResult
        {
            Gstin = returnedGstin.Trim().ToUpperInvariant(),
            LegalName = FindString(root, "lgnm", "legalName", "legalNameOfBusiness"),
            TradeName = FindString(root, "tradeNam", "tradeName"),
            RegistrationStatus = FindString(root, "sts", "status", "registrationStatus"),
            TaxpayerType = FindString(root, "dty", "taxpayerType", "registrationType"),
            Constitution = FindString(root, "ctb", "constitution", "constitutionOfBusiness"),
            PrincipalAddress = address,
            RegistrationDate = FindString(root, "rgdt", "registrationDate"),
            CancellationDate = FindString(root, "cxdt", "cancellationDate"),
            EInvoiceStatus = FindString(root, "einvoiceStatus", "eInvoiceStatus"),
            Source = source,
            VerifiedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Returns the first of data, result, taxpayer or taxpayerDetails that is an object, checked in
    /// that order, otherwise the root itself.
    /// </summary>
    private static JsonElement Unwrap(JsonElement root)
    {
        foreach (string name in new[] { "data", "result", "taxpayer", "taxpayerDetails" })
            if (TryFindProperty(root, name, out JsonElement nested) && nested.ValueKind == JsonValueKind.Object) return nested;
        return root;
    }

    /// <summary>
    /// A string is returned as is; an object is flattened from flat number to pin code, dropping
    /// blanks and case-insensitive repeats, so flno "2", st "MG Road", dst "Pune", city "PUNE",
    /// pncd "411001" becomes "2, MG Road, Pune, 411001".
    /// </summary>
    private static string? ReadAddress(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String) return element.GetString();
        if (element.ValueKind != JsonValueKind.Object) return null;
        var parts = new[]
        {
            FindString(element, "flno", "flatNo", "floorNo"),
            FindString(element, "bno", "buildingNo", "doorNo"),
            FindString(element, "bnm", "buildingName"),
            FindString(element, "st", "street"),
            FindString(element, "loc", "location", "locality"),
            FindString(element, "dst", "district"),
            FindString(element, "city"),
            FindString(element, "stcd", "stateName", "state"),
            FindString(element, "pncd", "pinCode", "pincode")
        }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase);
        string joined = string.Join(", ", parts);
        return string.IsNullOrWhiteSpace(joined) ? null : joined;
    }

    /// <summary>
    /// Returns the first name holding a string, number or boolean, the last two as their JSON text;
    /// objects, arrays and nulls are skipped so a later name can still match.
    /// </summary>
    private static string? FindString(JsonElement element, params string[] names)
    {
        foreach (string name in names)
        {
            if (TryFindProperty(element, name, out JsonElement value))
            {
                if (value.ValueKind == JsonValueKind.String) return value.GetString();
                if (value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False) return value.ToString();
            }
        }
        return null;
    }

    /// <summary>
    /// Case-insensitive linear scan; the first matching property wins, and non-objects never match.
    /// </summary>
    private static bool TryFindProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty property in element.EnumerateObject())
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) { value = property.Value; return true; }
        value = default;
        return false;
    }
}
