/*
 * Stores each draft as one JSON file per user, screen key and financial year under the install
 * folder's Data/EntryDrafts directory. Saves write a temporary file and then move it into place;
 * reads return null instead of throwing on missing, unreadable or malformed files, and purging
 * removes expired or unparseable drafts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Persists per-user, per-financial-year transaction entry drafts as JSON files.
/// </summary>
public static class TransactionEntryDraftService
{
    /// <summary>
    /// Default age, in days, after which PurgeStaleDrafts deletes a draft.
    /// </summary>
    private const int DefaultRetentionDays = 14;

    public static string GetDraftFolder(string username)
    {
        // The user name is sanitized so a name with path characters stays a single folder under
        // EntryDrafts.
        var safeUser = SanitizeFileName(username);
        return Path.Combine(
            SharedInstallPaths.GetInstallRootDirectory(),
            "Data",
            "EntryDrafts",
            safeUser);
    }

    public static string GetDraftFilePath(string username, string screenKey, int financialYearId)
    {
        var safeKey = SanitizeFileName(screenKey);
        // For key SalesInvoice and year 3 the file is SalesInvoice_3.json, so a new save for the
        // same user, screen and year replaces the previous draft.
        return Path.Combine(GetDraftFolder(username), $"{safeKey}_{financialYearId}.json");
    }

    public static string ResolveUsername()
    {
        try
        {
            var session = AppServiceProvider.Current?.GetService<UserSessionContext>();
            var name = session?.CurrentUsername;
            // A blank name or the dash placeholder falls back to the operating system account
            // name.
            if (!string.IsNullOrWhiteSpace(name) && name != "—")
                return name;
        }
        catch
        {
            // Design-time or early startup before services are registered.
        }

        return Environment.UserName;
    }

    public static int ResolveFinancialYearId(IDatabaseManager databaseManager)
        => databaseManager.ActiveFinancialYearId;

    public static IReadOnlyList<TransactionEntryDraftEnvelope> ListDrafts(string username)
    {
        var folder = GetDraftFolder(username);
        if (!Directory.Exists(folder))
            return Array.Empty<TransactionEntryDraftEnvelope>();

        var drafts = new List<TransactionEntryDraftEnvelope>();
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            var envelope = TryReadEnvelope(file);
            if (envelope != null)
                drafts.Add(envelope);
        }

        // Unreadable files are skipped here rather than removed; removal is left to
        // PurgeStaleDrafts.
        return drafts.OrderByDescending(d => d.SavedAtUtc).ToList();
    }

    public static TransactionEntryDraftEnvelope? LoadDraft(string username, string screenKey, int financialYearId)
    {
        var path = GetDraftFilePath(username, screenKey, financialYearId);
        if (!File.Exists(path))
            return null;

        return TryReadEnvelope(path);
    }

    public static void SaveDraft(TransactionEntryDraftEnvelope draft)
    {
        // A draft without a screen key is dropped silently, since the key forms the file name.
        if (string.IsNullOrWhiteSpace(draft.ScreenKey))
            return;

        var path = GetDraftFilePath(draft.Username, draft.ScreenKey, draft.FinancialYearId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Version and timestamp are overwritten at every save, so the stored SavedAtUtc is the
        // last save time, not the envelope's creation time.
        draft.SchemaVersion = 1;
        draft.SavedAtUtc = DateTime.UtcNow;

        var json = JsonSerializer.Serialize(draft, TransactionEntryDraftJson.Options);
        var tempPath = path + ".tmp";
        // Writing to a .tmp file first means a failure while writing leaves the earlier draft
        // intact.
        File.WriteAllText(tempPath, json);

        // File.Move without the overwrite flag throws when the target exists, hence the delete
        // first.
        if (File.Exists(path))
            File.Delete(path);

        File.Move(tempPath, path);
    }

    public static void DeleteDraft(string username, string screenKey, int financialYearId)
    {
        var path = GetDraftFilePath(username, screenKey, financialYearId);
        if (File.Exists(path))
            File.Delete(path);
    }

    public static void PurgeStaleDrafts(string username, int maxAgeDays = DefaultRetentionDays)
    {
        var folder = GetDraftFolder(username);
        if (!Directory.Exists(folder))
            return;

        // With the default 14 days, a draft saved more than 14 days before now in UTC is deleted.
        var cutoff = DateTime.UtcNow.AddDays(-maxAgeDays);
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            TransactionEntryDraftEnvelope? envelope = null;
            try
            {
                envelope = TryReadEnvelope(file);
            }
            catch
            {
                // Corrupt or unreadable drafts are removed below.
            }

            // A null envelope means the file was unreadable or held JSON null, so it is deleted
            // alongside expired ones.
            if (envelope == null || envelope.SavedAtUtc < cutoff)
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    // Ignore cleanup failures.
                }
            }
        }
    }

    public static TransactionEntryDraftEnvelope CreateEnvelope<TPayload>(
        string username,
        int financialYearId,
        string screenKey,
        string screenTitle,
        bool isEditMode,
        int documentId,
        TransactionEntryDraftSummary summary,
        TPayload payload)
        where TPayload : class
    {
        // The payload is serialized to a JsonElement with the same options used for the file, so
        // any payload class fits one envelope type.
        return new TransactionEntryDraftEnvelope
        {
            SchemaVersion = 1,
            ScreenKey = screenKey,
            ScreenTitle = screenTitle,
            Username = username,
            FinancialYearId = financialYearId,
            SavedAtUtc = DateTime.UtcNow,
            IsEditMode = isEditMode,
            DocumentId = documentId,
            Summary = summary,
            Payload = JsonSerializer.SerializeToElement(payload, TransactionEntryDraftJson.Options)
        };
    }

    private static TransactionEntryDraftEnvelope? TryReadEnvelope(string path)
    {
        try
        {
            // Any exception from reading or parsing yields null, which callers either skip or
            // delete.
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<TransactionEntryDraftEnvelope>(json, TransactionEntryDraftJson.Options);
        }
        catch
        {
            return null;
        }
    }

    private static string SanitizeFileName(string value)
    {
        // Each invalid file name character becomes an underscore, so a/b becomes a_b; a blank
        // result becomes user.
        foreach (var c in Path.GetInvalidFileNameChars())
            value = value.Replace(c, '_');

        return string.IsNullOrWhiteSpace(value) ? "user" : value;
    }
}
