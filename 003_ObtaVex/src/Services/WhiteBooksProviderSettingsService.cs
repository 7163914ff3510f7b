using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObtaVex.Services;

public sealed class WhiteBooksProviderSettingsService
{
    public const int CurrentSchemaVersion = 4;
    public const string SandboxEnvironment = "Sandbox";
    public const string ProductionEnvironment = "Production";
    public const string LegacyV103Contract = "LegacyV103";
    public const string OAuthV1Contract = "OAuthV1";

    /// <summary>
    /// This entropy is mixed into every DPAPI call, so changing it makes all stored credentials
    /// undecryptable.
    /// </summary>
    private static readonly byte[] SecretEntropy =
        Encoding.UTF8.GetBytes("ObtaVex.WhiteBooks.Provider.v1");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public static IReadOnlyList<string> ParameterSourceOptions { get; } = new[]
    {
        "Credentials.RegisteredEmail",
        "Credentials.Username", "Credentials.Password",
        "Credentials.ClientId",        "Credentials.ClientSecret",
        "Profile.Gstin", "Profile.IpAddress", "Profile.EInvoiceIpAddress",
        "Provider.AuthenticationToken", "Provider.IRN",
        "Firm.GSTIN", "Firm.Name", "Firm.LegalName", "Firm.TradeName",
        "Firm.Address1", "Firm.Address2", "Firm.City", "Firm.Pincode", "Firm.StateCode",
        "Party.GSTIN", "Party.PrintName", "Party.Address1", "Party.LegalName",
        "Party.TradeName", "Party.Address2", "Party.City", "Party.Pincode", "Party.StateCode",
        "Invoice.Number", "Invoice.Date", "Invoice.SupplyType", "Invoice.SubSupplyType",
        "Invoice.SubSupplyDescription", "Invoice.ReverseCharge", "Invoice.EcommerceGstin",
        "Invoice.PlaceOfSupply", "Invoice.DocumentType", "Invoice.TransactionType",
        "Invoice.TaxableValue", "Invoice.CgstValue", "Invoice.SgstValue",
        "Invoice.IgstValue", "Invoice.CessValue", "Invoice.OtherValue",
        "Invoice.DiscountValue", "Invoice.RoundingAmount", "Invoice.NetTotal",
        "Invoice.TransportMode", "Invoice.TransportDistance",
        "Invoice.TransporterName", "Invoice.TransporterId",
        "Invoice.TransportDocumentNumber", "Invoice.TransportDocumentDate",
        "Invoice.VehicleNumber", "Invoice.VehicleType", "Invoice.ShipToGSTIN",
        "Invoice.ShipToTradeName", "Invoice.ShipToAddress1", "Invoice.ShipToAddress2",
        "Invoice.ShipToPlace", "Invoice.ShipToPincode", "Invoice.ShipToStateCode",
        "Invoice.ItemList", "Invoice.DispatchFromName", "Invoice.DispatchFromAddress1",
        "Invoice.DispatchFromAddress2", "Invoice.DispatchFromPlace",
        "Invoice.DispatchFromPincode", "Invoice.DispatchFromStateCode",
        "Calculated.MainHsnCode", "Constant"
    };

    /// <summary>
    /// Returns defaults when no file exists yet, so the first open shows a usable form. Credentials
    /// stay encrypted here; LoadCredentials decrypts them separately.
    /// </summary>
    public WhiteBooksProviderSettings Load(UserSessionContext session)
    {
        EnsureSuperAdmin(session);
        var path = SharedInstallPaths.GetWhiteBooksConfigPath();
        if (!File.Exists(path)) return WhiteBooksProviderSettings.CreateDefault();
        try
        {
            var settings = JsonSerializer.Deserialize<WhiteBooksProviderSettings>(File.ReadAllText(path), JsonOptions)
                ?? throw new InvalidDataException("The WhiteBooks settings file is empty.");
            // Order matters: defaults are merged first so the locked-rule and casing steps always
            // have profiles and rule lists to work on.
            MergeDefaults(settings);
            NormalizeLockedRules(settings);
            NormalizeSafetyPolicy(settings);
            NormalizeWhiteBooksCasing(settings);
            return settings;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                $"WhiteBooks settings could not be read. Correct or restore '{path}'.", exception);
        }
    }

    public WhiteBooksCredentialBundle LoadCredentials(
        WhiteBooksProviderSettings settings,
        UserSessionContext session)
    {
        EnsureSuperAdmin(session);
        return new WhiteBooksCredentialBundle
        {
            Sandbox = DecryptCredentials(settings.Sandbox),
            Production = DecryptCredentials(settings.Production)
        };
    }

    /// <summary>
    /// Runs without a session check because the background service has no user session. Unlike
    /// Load, JSON errors are not wrapped, and invalid settings throw instead of returning.
    /// </summary>
    public WhiteBooksProviderRuntimeConfiguration LoadForServiceHost()
    {
        var path = SharedInstallPaths.GetWhiteBooksConfigPath();
        if (!File.Exists(path))
            throw new FileNotFoundException("WhiteBooks provider settings have not been saved.", path);

        var settings = JsonSerializer.Deserialize<WhiteBooksProviderSettings>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException("The WhiteBooks settings file is empty.");
        MergeDefaults(settings);
        NormalizeLockedRules(settings);
        NormalizeSafetyPolicy(settings);
        NormalizeWhiteBooksCasing(settings);
        var credentials = new WhiteBooksCredentialBundle
        {
            Sandbox = DecryptCredentials(settings.Sandbox),
            Production = DecryptCredentials(settings.Production)
        };
        var errors = Validate(settings, credentials);
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));

        // Anything other than Production selects Sandbox, but Validate has already rejected any
        // other value.
        var production = settings.ActiveEnvironment == ProductionEnvironment;
        return new WhiteBooksProviderRuntimeConfiguration(
            settings,
            production ? settings.Production : settings.Sandbox,
            production ? credentials.Production : credentials.Sandbox);
    }

    /// <summary>
    /// Returns every problem rather than stopping at the first, so the admin sees all errors
    /// together; an empty list means valid.
    /// </summary>
    public IReadOnlyList<string> Validate(
        WhiteBooksProviderSettings settings,
        WhiteBooksCredentialBundle credentials)
    {
        var errors = new List<string>();
        if (settings.SchemaVersion > CurrentSchemaVersion)
            errors.Add($"Settings schema {settings.SchemaVersion} is newer than this application supports.");
        // Both profiles are always checked for URLs, paths, contract and GSTIN, but credentials
        // are required only for the active profile, and only while the provider is enabled.
        ValidateProfile(SandboxEnvironment, settings.Sandbox, credentials.Sandbox,
            settings.Enabled && settings.ActiveEnvironment == SandboxEnvironment, errors);
        ValidateProfile(ProductionEnvironment, settings.Production, credentials.Production,
            settings.Enabled && settings.ActiveEnvironment == ProductionEnvironment, errors);
        if (settings.ActiveEnvironment is not (SandboxEnvironment or ProductionEnvironment))
            errors.Add("Active environment must be Sandbox or Production.");
        if (settings.Operations.TimeoutSeconds is < 10 or > 300)
            errors.Add("API timeout must be between 10 and 300 seconds.");
        if (settings.Operations.MaxRetryCount is < 0 or > 10)
            errors.Add("Retry count must be between 0 and 10.");
        if (settings.Operations.RetryDelaySeconds is < 5 or > 3600)
            errors.Add("Retry delay must be between 5 and 3600 seconds.");
        if (settings.Operations.BatchSize is < 1 or > 1000)
            errors.Add("Queue batch size must be between 1 and 1000 invoices.");
        ValidateParameterRules("e-Way Bill", settings.Parameters, errors);
        ValidateParameterRules("e-Invoice", settings.EInvoiceParameters, errors);
        return errors;
    }

    private static void ValidateParameterRules(
        string catalog,
        IEnumerable<WhiteBooksParameterRule> rules,
        ICollection<string> errors)
    {
        // Duplicates are matched after trimming and ignoring case, so "Gstin" and " GSTIN"
        // collide. Blank names are left out here and reported once each below.
        foreach (var duplicate in rules
                     .Where(rule => !string.IsNullOrWhiteSpace(rule.ApiParameter))
                     .GroupBy(rule => rule.ApiParameter.Trim(), StringComparer.OrdinalIgnoreCase)
                     .Where(group => group.Count() > 1)
                     .Select(group => group.Key))
            errors.Add($"{catalog} parameter '{duplicate}' appears more than once.");
        foreach (var rule in rules)
        {
            if (string.IsNullOrWhiteSpace(rule.ApiParameter))
                errors.Add($"An {catalog} API parameter has no name.");
            if (rule.Required && string.IsNullOrWhiteSpace(rule.Source) &&
                string.IsNullOrWhiteSpace(rule.DefaultValue))
                errors.Add($"Required {catalog} parameter '{rule.ApiParameter}' needs a source or default value.");
        }
    }

    public void Save(
        WhiteBooksProviderSettings settings,
        WhiteBooksCredentialBundle credentials,
        UserSessionContext session)
    {
        EnsureSuperAdmin(session);
        // Save runs the same merge and normalise steps as Load, so what is validated and written
        // matches what a later Load or the service host will see.
        MergeDefaults(settings);
        NormalizeLockedRules(settings);
        NormalizeSafetyPolicy(settings);
        NormalizeWhiteBooksCasing(settings);
        var errors = Validate(settings, credentials);
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));

        // The previous file is read only to diff for the audit; if it cannot be parsed, previous
        // stays null and the entry says "Configuration created".
        WhiteBooksProviderSettings? previous = null;
        var path = SharedInstallPaths.GetWhiteBooksConfigPath();
        if (File.Exists(path))
            try { previous = JsonSerializer.Deserialize<WhiteBooksProviderSettings>(File.ReadAllText(path), JsonOptions); }
            catch { /* Corrupt previous content is replaced only after explicit Save. */ }

        // Credentials are encrypted into the profiles only after validation passes, so a rejected
        // save leaves the settings object without new protected blobs.
        ApplyCredentials(settings.Sandbox, credentials.Sandbox);
        ApplyCredentials(settings.Production, credentials.Production);
        // The stored schema is stamped as current on every save; Validate rejects anything newer
        // before this point.
        settings.SchemaVersion = CurrentSchemaVersion;
        settings.ModifiedByUsername = session.CurrentUsername;
        settings.ModifiedUtc = DateTime.UtcNow;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a sibling temp file and then moving it over the target means a crash
        // mid-write leaves the old file intact instead of a truncated one.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(temporary, path, overwrite: true);
        // The audit runs only after the move succeeds, so a failed write never logs a change that
        // was not saved.
        AppendAudit(previous, settings, credentials, session);
    }

    /// <summary>
    /// Passwords and client secrets show only whether they are set; identifiers are partly masked
    /// by Mask.
    /// </summary>
    public string CreateRedactedPreview(
        WhiteBooksProviderSettings settings,
        WhiteBooksCredentialBundle credentials)
    {
        var profile = settings.ActiveEnvironment == ProductionEnvironment
            ? settings.Production : settings.Sandbox;
        var secrets = settings.ActiveEnvironment == ProductionEnvironment
            ? credentials.Production : credentials.Sandbox;
        return JsonSerializer.Serialize(new
        {
            settings.SchemaVersion, settings.Enabled, settings.ActiveEnvironment,
            Profile = new
            {
                profile.ContractVersion, profile.BaseUrl, profile.AuthenticationPath,
                profile.GeneratePath, profile.UpdatePartBPath, profile.UpdateTransporterPath,
                profile.ExtendValidityPath, profile.CancelPath, profile.GetDetailsPath,
                EInvoiceEndpoints = new
                {
                    profile.EInvoiceAuthenticationPath, profile.EInvoiceGstinDetailsPath,
                    profile.EInvoiceGenerateIrnPath, profile.EInvoiceCancelIrnPath,
                    profile.EInvoiceGenerateEWayBillPath, profile.EInvoiceGetEWayBillByIrnPath,
                    profile.EInvoiceGetIrnPath, profile.EInvoiceGetIrnByDocumentPath
                },
                RegisteredEmail = Mask(secrets.RegisteredEmail),
                Username = Mask(secrets.Username),
                Password = HasValue(secrets.Password) ? "*** protected ***" : "(not set)",
                ClientId = Mask(secrets.ClientId),
                ClientSecret = HasValue(secrets.ClientSecret) ? "*** protected ***" : "(not set)",
                profile.Gstin, profile.IpAddressMode, profile.FixedIpAddress,
                profile.EInvoiceIpAddressMode, profile.EInvoiceFixedIpAddress, profile.Irp
            },
            settings.Operations,
            ApiParameters = settings.Parameters.Select(rule => new
            {
                rule.Category, rule.ApiParameter, rule.Source, rule.DefaultValue,
                rule.Required, rule.AllowDocumentOverride, rule.IsSystemLocked
            }),
            EInvoiceApiParameters = settings.EInvoiceParameters.Select(rule => new
            {
                rule.Category, rule.ApiParameter, rule.Source, rule.DefaultValue,
                rule.Required, rule.AllowDocumentOverride, rule.IsSystemLocked
            })
        }, JsonOptions);
    }

    private static void ValidateProfile(
        string label,
        WhiteBooksEnvironmentProfile profile,
        WhiteBooksCredentialDraft credentials,
        bool providerEnabled,
        ICollection<string> errors)
    {
        if (!Uri.TryCreate(profile.BaseUrl, UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps)
            errors.Add($"{label} base URL must be an absolute HTTPS URL.");
        foreach (var path in new[]
        {
            ("authentication", profile.AuthenticationPath), ("generation", profile.GeneratePath),
            ("Part-B", profile.UpdatePartBPath), ("transporter", profile.UpdateTransporterPath),
            ("extension", profile.ExtendValidityPath), ("cancellation", profile.CancelPath),
            ("details", profile.GetDetailsPath), ("e-Invoice authentication", profile.EInvoiceAuthenticationPath),
            ("e-Invoice GSTIN details", profile.EInvoiceGstinDetailsPath),
            ("e-Invoice Generate IRN", profile.EInvoiceGenerateIrnPath),
            ("e-Invoice Cancel IRN", profile.EInvoiceCancelIrnPath),
            ("e-Invoice Generate e-Way Bill", profile.EInvoiceGenerateEWayBillPath),
            ("e-Invoice Get e-Way Bill", profile.EInvoiceGetEWayBillByIrnPath),
            ("e-Invoice Get IRN", profile.EInvoiceGetIrnPath),
            ("e-Invoice Get IRN by document", profile.EInvoiceGetIrnByDocumentPath)
        })
        {
            // Every endpoint path must start with '/', which lets it be joined to the base URL,
            // whose trailing slash NormalizeWhiteBooksCasing strips.
            if (string.IsNullOrWhiteSpace(path.Item2) || !path.Item2.Trim().StartsWith('/'))
                errors.Add($"{label} {path.Item1} path must start with '/'.");
        }
        if (profile.ContractVersion is not (LegacyV103Contract or OAuthV1Contract))
            errors.Add($"{label} contract must be LegacyV103 or OAuthV1.");
        ValidateFixedIp(label, "e-Way Bill", profile.IpAddressMode, profile.FixedIpAddress, errors);
        ValidateFixedIp(label, "e-Invoice", profile.EInvoiceIpAddressMode, profile.EInvoiceFixedIpAddress, errors);
        if (!string.IsNullOrWhiteSpace(profile.Gstin))
        {
            var gstin = profile.Gstin.Trim();
            // Sandbox only checks 15 letters or digits so provider dummy GSTINs pass; Production
            // uses the full structure and check-digit validator. An empty GSTIN is skipped here
            // and required below only for LegacyV103.
            var valid = label == SandboxEnvironment
                ? gstin.Length == 15 && gstin.All(char.IsLetterOrDigit)
                : GstIdentityValidator.IsValidGstin(gstin);
            if (!valid) errors.Add(label == SandboxEnvironment
                ? "Sandbox GSTIN must contain exactly 15 letters/digits. Provider-issued dummy GSTINs are permitted."
                : "Production GSTIN is not valid (local structure/check-digit validation).");
        }
        if (!providerEnabled) return;
        if (!HasValue(credentials.ClientId)) errors.Add($"{label} Client ID is required while WhiteBooks is enabled.");
        if (!HasValue(credentials.ClientSecret)) errors.Add($"{label} Client Secret is required while WhiteBooks is enabled.");
        // Client ID and secret are needed for both contracts; email, username, password and GSTIN
        // only for LegacyV103.
        if (profile.ContractVersion == LegacyV103Contract)
        {
            if (!HasValue(credentials.RegisteredEmail)) errors.Add($"{label} registered email is required for the v1.03 contract.");
            else if (!MailAddress.TryCreate(credentials.RegisteredEmail, out _)) errors.Add($"{label} registered email is not valid.");
            if (!HasValue(credentials.Username)) errors.Add($"{label} username is required for the v1.03 contract.");
            if (!HasValue(credentials.Password)) errors.Add($"{label} password is required for the v1.03 contract.");
            if (string.IsNullOrWhiteSpace(profile.Gstin)) errors.Add($"{label} GSTIN is required for the v1.03 contract.");
        }
    }

    /// <summary>
    /// Adds any default rule whose API parameter name is missing, compared ignoring case, so new
    /// parameters appear in older files without overwriting admin edits. Both lists are then
    /// re-sorted by SortOrder and name.
    /// </summary>
    private static void MergeDefaults(WhiteBooksProviderSettings settings)
    {
        settings.Sandbox ??= WhiteBooksEnvironmentProfile.CreateSandbox();
        settings.Production ??= WhiteBooksEnvironmentProfile.CreateProduction();
        settings.Operations ??= new WhiteBooksOperationPolicy();
        settings.Parameters ??= new();
        settings.EInvoiceParameters ??= new();
        var existing = settings.Parameters
            .Where(rule => !string.IsNullOrWhiteSpace(rule.ApiParameter))
            .Select(rule => rule.ApiParameter)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in WhiteBooksParameterRule.CreateDefaults())
            if (!existing.Contains(rule.ApiParameter)) settings.Parameters.Add(rule);
        settings.Parameters = settings.Parameters
            .OrderBy(rule => rule.SortOrder).ThenBy(rule => rule.ApiParameter, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var existingInvoiceParameters = settings.EInvoiceParameters
            .Where(rule => !string.IsNullOrWhiteSpace(rule.ApiParameter))
            .Select(rule => rule.ApiParameter)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in WhiteBooksParameterRule.CreateEInvoiceDefaults())
            if (!existingInvoiceParameters.Contains(rule.ApiParameter))
                settings.EInvoiceParameters.Add(rule);
        settings.EInvoiceParameters = settings.EInvoiceParameters
            .OrderBy(rule => rule.SortOrder)
            .ThenBy(rule => rule.ApiParameter, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Locked rules are reset to their default source, default value and required flag on every
    /// load and save, and can never be overridden per document, so edits to them in the file or UI
    /// do not persist.
    /// </summary>
    private static void NormalizeLockedRules(WhiteBooksProviderSettings settings)
    {
        var defaults = WhiteBooksParameterRule.CreateDefaults()
            .Where(rule => rule.IsSystemLocked)
            .ToDictionary(rule => rule.ApiParameter, StringComparer.OrdinalIgnoreCase);
        foreach (var rule in settings.Parameters)
        {
            if (!defaults.TryGetValue(rule.ApiParameter, out var locked)) continue;
            rule.IsSystemLocked = true;
            rule.Source = locked.Source;
            rule.DefaultValue = locked.DefaultValue;
            rule.Required = locked.Required;
            rule.AllowDocumentOverride = false;
        }

        var invoiceDefaults = WhiteBooksParameterRule.CreateEInvoiceDefaults()
            .Where(rule => rule.IsSystemLocked)
            .ToDictionary(rule => rule.ApiParameter, StringComparer.OrdinalIgnoreCase);
        foreach (var rule in settings.EInvoiceParameters)
        {
            if (!invoiceDefaults.TryGetValue(rule.ApiParameter, out var locked)) continue;
            rule.IsSystemLocked = true;
            rule.Source = locked.Source;
            rule.DefaultValue = locked.DefaultValue;
            rule.Required = locked.Required;
            rule.AllowDocumentOverride = false;
        }
    }

    /// <summary>
    /// These two options are forced on regardless of what was stored, so they cannot be turned off
    /// through the file.
    /// </summary>
    private static void NormalizeSafetyPolicy(WhiteBooksProviderSettings settings)
    {
        settings.Operations.KeepManualJsonFallback = true;
        settings.Operations.RedactRequestLogs = true;
    }

    /// <summary>
    /// Only the base URL and the e-Way Bill paths are lowercased; the e-Invoice paths keep their
    /// stored casing.
    /// </summary>
    private static void NormalizeWhiteBooksCasing(WhiteBooksProviderSettings settings)
    {
        foreach (var profile in new[] { settings.Sandbox, settings.Production })
        {
            // Trimming the trailing slash stops a double slash when a path such as "/auth" is
            // appended.
            profile.BaseUrl = profile.BaseUrl.Trim().TrimEnd('/').ToLowerInvariant();
            profile.AuthenticationPath = NormalizeEndpointPath(profile.AuthenticationPath);
            profile.GeneratePath = NormalizeEndpointPath(profile.GeneratePath);
            profile.UpdatePartBPath = NormalizeEndpointPath(profile.UpdatePartBPath);
            profile.UpdateTransporterPath = NormalizeEndpointPath(profile.UpdateTransporterPath);
            profile.ExtendValidityPath = NormalizeEndpointPath(profile.ExtendValidityPath);
            profile.CancelPath = NormalizeEndpointPath(profile.CancelPath);
            profile.GetDetailsPath = NormalizeEndpointPath(profile.GetDetailsPath);
        }
    }

    /// <summary>
    /// A null value becomes empty and is kept empty, so validation still reports it as missing. For
    /// example " Auth/Token " becomes "/auth/token".
    /// </summary>
    internal static string NormalizeEndpointPath(string value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (!string.IsNullOrEmpty(normalized) && !normalized.StartsWith('/'))
            normalized = "/" + normalized;
        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// The email is lowercased on decrypt as well as on save, so values stored before that rule
    /// compare the same way.
    /// </summary>
    private static WhiteBooksCredentialDraft DecryptCredentials(WhiteBooksEnvironmentProfile profile) => new()
    {
        RegisteredEmail = Unprotect(profile.ProtectedRegisteredEmail).Trim().ToLowerInvariant(),
        Username = Unprotect(profile.ProtectedUsername), Password = Unprotect(profile.ProtectedPassword),
        ClientId = Unprotect(profile.ProtectedClientId), ClientSecret = Unprotect(profile.ProtectedClientSecret)
    };

    private static void ApplyCredentials(WhiteBooksEnvironmentProfile profile, WhiteBooksCredentialDraft credential)
    {
        // The caller's draft is changed in place, so the email the audit and caller see is the
        // stored form.
        credential.RegisteredEmail = credential.RegisteredEmail.Trim().ToLowerInvariant();
        profile.ProtectedRegisteredEmail = Protect(credential.RegisteredEmail);
        profile.ProtectedUsername = Protect(credential.Username);
        profile.ProtectedPassword = Protect(credential.Password);
        profile.ProtectedClientId = Protect(credential.ClientId);
        profile.ProtectedClientSecret = Protect(credential.ClientSecret);
    }

    /// <summary>
    /// Blank values are stored as empty rather than encrypted, so HasValue and HasAny see them as
    /// unset after a round trip. Encryption uses CurrentUser scope, so only the same Windows
    /// account can decrypt.
    /// </summary>
    private static string Protect(string plainText) => string.IsNullOrWhiteSpace(plainText)
        ? string.Empty
        : Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plainText), SecretEntropy, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Empty or whitespace input decrypts to empty, matching Protect, so an unset credential
    /// round-trips without touching DPAPI.
    /// </summary>
    private static string Unprotect(string protectedText)
    {
        if (string.IsNullOrWhiteSpace(protectedText)) return string.Empty;
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(protectedText), SecretEntropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            // Bad Base64 and DPAPI failures both mean the blob cannot be read by this account;
            // they are reported together so the message points at re-entering credentials as the
            // service's Windows user.
            throw new InvalidDataException(
                "A protected WhiteBooks credential cannot be decrypted by this Windows user. Re-enter the credentials while signed in as the same Windows user that runs ObtaVex ServiceHost.",
                exception);
        }
    }

    /// <summary>
    /// Only names of changed fields are logged, never their values, and credentials appear only as
    /// saved or cleared. The file gets one JSON object per line.
    /// </summary>
    private static void AppendAudit(
        WhiteBooksProviderSettings? previous,
        WhiteBooksProviderSettings current,
        WhiteBooksCredentialBundle credentials,
        UserSessionContext session)
    {
        var changes = new List<string>();
        if (previous is null) changes.Add("Configuration created");
        else
        {
            AddChange(changes, "Enabled", previous.Enabled, current.Enabled);
            AddChange(changes, "ActiveEnvironment", previous.ActiveEnvironment, current.ActiveEnvironment);
            if (previous.Sandbox is null) changes.Add($"{SandboxEnvironment} profile added");
            else AddProfileChanges(changes, SandboxEnvironment, previous.Sandbox, current.Sandbox);
            if (previous.Production is null) changes.Add($"{ProductionEnvironment} profile added");
            else AddProfileChanges(changes, ProductionEnvironment, previous.Production, current.Production);
            // Lists and policies are compared by their serialized JSON, so reordering rules also
            // counts as a change.
            if (JsonSerializer.Serialize(previous.Operations) != JsonSerializer.Serialize(current.Operations))
                changes.Add("Operation policy changed");
            if (JsonSerializer.Serialize(previous.Parameters) != JsonSerializer.Serialize(current.Parameters))
                changes.Add("e-Way Bill parameter mapping changed");
            if (JsonSerializer.Serialize(previous.EInvoiceParameters) != JsonSerializer.Serialize(current.EInvoiceParameters))
                changes.Add("e-Invoice parameter mapping changed");
        }
        changes.Add($"Sandbox credentials {(credentials.Sandbox.HasAny ? "saved encrypted" : "cleared")}");
        changes.Add($"Production credentials {(credentials.Production.HasAny ? "saved encrypted" : "cleared")}");
        var entry = new
        {
            UtcTimestamp = DateTime.UtcNow,
            ChangedByUsername = session.CurrentUsername,
            MachineName = Environment.MachineName,
            Changes = changes
        };
        File.AppendAllText(SharedInstallPaths.GetWhiteBooksSettingsAuditPath(), JsonSerializer.Serialize(entry) + Environment.NewLine);
    }

    private static void AddProfileChanges(
        ICollection<string> changes,
        string label,
        WhiteBooksEnvironmentProfile before,
        WhiteBooksEnvironmentProfile after)
    {
        AddChange(changes, $"{label}.ContractVersion", before.ContractVersion, after.ContractVersion);
        AddChange(changes, $"{label}.BaseUrl", before.BaseUrl, after.BaseUrl);
        AddChange(changes, $"{label}.Gstin", before.Gstin, after.Gstin);
        AddChange(changes, $"{label}.IpAddressMode", before.IpAddressMode, after.IpAddressMode);
        AddChange(changes, $"{label}.FixedIpAddress", before.FixedIpAddress, after.FixedIpAddress);
        AddChange(changes, $"{label}.EInvoiceIpAddressMode",
            before.EInvoiceIpAddressMode, after.EInvoiceIpAddressMode);
        AddChange(changes, $"{label}.EInvoiceFixedIpAddress",
            before.EInvoiceFixedIpAddress, after.EInvoiceFixedIpAddress);
        // EndpointSignature stands in for comparing every path one by one.
        if (before.EndpointSignature != after.EndpointSignature) changes.Add($"{label} endpoint paths changed");
    }

    private static void AddChange<T>(ICollection<string> changes, string name, T before, T after)
    {
        if (!EqualityComparer<T>.Default.Equals(before, after)) changes.Add($"{name} changed");
    }

    private static void EnsureSuperAdmin(UserSessionContext session)
    {
        if (!session.IsSuperAdmin)
            throw new UnauthorizedAccessException("WhiteBooks provider settings can be changed only by SuperAdmin.");
    }

    /// <summary>
    /// Keeps at most the last 4 characters and never shows more than 12 stars. For example
    /// "abcdefgh" gives "****efgh", and any value of 4 or fewer characters gives "****", so short
    /// values are not exposed.
    /// </summary>
    private static string Mask(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "(not set)";
        var trimmed = value.Trim();
        return trimmed.Length <= 4
            ? "****"
            : new string('*', Math.Min(12, trimmed.Length - 4)) + trimmed[^4..];
    }

    private static bool HasValue(string value) => !string.IsNullOrWhiteSpace(value);

    private static void ValidateFixedIp(
        string environment,
        string catalog,
        string mode,
        string ip,
        ICollection<string> errors)
    {
        // The IP is checked only in Fixed mode, matched ignoring case; other modes ignore the
        // stored address.
        if (!string.Equals(mode, "Fixed", StringComparison.OrdinalIgnoreCase)) return;
        if (!System.Net.IPAddress.TryParse(ip, out _)) errors.Add(
            $"{environment} {catalog} fixed public IP address is not a valid IPv4 or IPv6 address.");
    }
}
