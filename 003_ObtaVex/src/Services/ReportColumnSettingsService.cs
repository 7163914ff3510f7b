/*
 * Stores report run options per report key as indented JSON files in a Config folder under the
 * application base directory, and exports or imports them as a package. LoadOrCreate merges a
 * saved file's columns with the current defaults, so new columns appear while saved widths,
 * visibility and order survive. A missing or unreadable file yields a copy of the defaults. Every
 * file name goes through GetOptionsPath, which rejects keys that would resolve outside the Config
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public static class ReportColumnSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Read or merge failures fall back to a clone of the defaults. An invalid key still throws
    /// from GetOptionsPath, which runs before the try.
    /// </summary>
    public static ReportRunOptions LoadOrCreate(string reportKey, ReportRunOptions defaults)
    {
        var path = GetOptionsPath(reportKey);
        // Defaults are cloned so that ApplyInventoryLabels changes the copy and not the caller's
        // defaults object.
        if (!File.Exists(path))
            return ApplyInventoryLabels(Clone(defaults));

        try
        {
            var json = File.ReadAllText(path);
            var saved = JsonSerializer.Deserialize<ReportRunOptions>(json, JsonOptions);
            if (saved is null)
                return ApplyInventoryLabels(Clone(defaults));

            // The key comes from the requested report, not from the saved JSON.
            saved.ReportKey = reportKey;
            MergeColumns(saved, defaults.Columns);
            if (DepartmentalDrugReport.Handles(reportKey))
                saved.Columns = DepartmentalDrugReport.ColumnOptions(reportKey, saved.Columns);
            // For this register, City and BillAmount are moved next to PartyName and City when the
            // merge left them at the end.
            if (string.Equals(reportKey, "InvoiceDetailRegister", StringComparison.OrdinalIgnoreCase))
            {
                PlaceAppendedColumnAfter(saved, "City", "PartyName");
                PlaceAppendedColumnAfter(saved, "BillAmount", "City");
            }
            // Files without a filter or runtime section take these from the defaults.
            saved.Filter ??= defaults.Filter;
            saved.Runtime ??= defaults.Runtime;
            return ApplyInventoryLabels(saved);
        }
        catch
        {
            return ApplyInventoryLabels(Clone(defaults));
        }
    }

    private static ReportRunOptions ApplyInventoryLabels(ReportRunOptions options)
    {
        InventoryLabelSettings.ApplyToReportColumns(options.Columns);
        return options;
    }

    public static void Save(ReportRunOptions options)
    {
        // Options without a key are silently not saved.
        if (string.IsNullOrWhiteSpace(options.ReportKey))
            return;

        var path = GetOptionsPath(options.ReportKey);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(options, JsonOptions);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Saved columns keep their order, visibility and positive widths; headers and formats come
    /// from the defaults where present; default columns missing from the save are appended. For
    /// example, saved B (order 0) and A (order 1) with defaults A, B, C gives B, A, C numbered 0,
    /// 1, 2. With no defaults the saved list is left unchanged.
    /// </summary>
    private static void MergeColumns(ReportRunOptions saved, List<ReportColumnOption> defaults)
    {
        if (defaults.Count == 0)
            return;

        // Columns without a binding path are dropped, and among paths that match
        // case-insensitively only the first is kept.
        var savedByPath = (saved.Columns ?? [])
            .Where(c => !string.IsNullOrWhiteSpace(c.BindingPath))
            .GroupBy(c => c.BindingPath, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(c => c.DisplayOrder)
            .ThenBy(c => c.BindingPath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var defaultsByPath = defaults
            .Where(c => !string.IsNullOrWhiteSpace(c.BindingPath))
            .GroupBy(c => c.BindingPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var merged = new List<ReportColumnOption>();
        var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var saved_col in savedByPath)
        {
            defaultsByPath.TryGetValue(saved_col.BindingPath, out var default_col);
            // A width of zero or less falls back to the default width, or to 110 when no default
            // exists for the path. Star sizing is kept only when there is no positive saved width.
            merged.Add(new ReportColumnOption
            {
                Header = string.IsNullOrWhiteSpace(default_col?.Header) ? saved_col.Header : default_col!.Header,
                BindingPath = saved_col.BindingPath,
                StringFormat = default_col?.StringFormat ?? saved_col.StringFormat,
                Width = saved_col.Width > 0.0 ? saved_col.Width : default_col?.Width ?? 110.0,
                PrintWidth = saved_col.PrintWidth > 0.0 ? saved_col.PrintWidth : default_col?.PrintWidth ?? 0.0,
                IsStarWidth = saved_col.Width <= 0.0 && (saved_col.IsStarWidth || (default_col?.IsStarWidth ?? false)),
                IsVisible = saved_col.IsVisible,
                DisplayOrder = merged.Count
            });
            consumed.Add(saved_col.BindingPath);
        }

        foreach (var default_col in defaults)
        {
            // Defaults already taken from the save are skipped; the rest follow all saved columns,
            // in default order.
            if (string.IsNullOrWhiteSpace(default_col.BindingPath) || consumed.Contains(default_col.BindingPath))
                continue;

            merged.Add(new ReportColumnOption
            {
                Header = default_col.Header,
                BindingPath = default_col.BindingPath,
                StringFormat = default_col.StringFormat,
                Width = default_col.Width,
                PrintWidth = default_col.PrintWidth,
                IsStarWidth = default_col.IsStarWidth,
                IsVisible = default_col.IsVisible,
                DisplayOrder = merged.Count
            });
        }

        // DisplayOrder has been renumbered from zero in list order.
        saved.Columns = merged;
    }

    /// <summary>
    /// Moves the last column to just after the anchor, but only when that last column has
    /// appendedPath. For example, PartyName, Date, Amount, City becomes PartyName, City, Date,
    /// Amount, renumbered 0 to 3. Nothing changes with fewer than two columns, a missing anchor, or
    /// an anchor already second to last.
    /// </summary>
    private static void PlaceAppendedColumnAfter(ReportRunOptions saved, string appendedPath, string afterPath)
    {
        var columns = saved.Columns;
        if (columns == null || columns.Count < 2)
            return;

        var appended = columns[^1];
        if (!string.Equals(appended.BindingPath, appendedPath, StringComparison.OrdinalIgnoreCase))
            return;

        var anchorIndex = columns.FindIndex(c =>
            string.Equals(c.BindingPath, afterPath, StringComparison.OrdinalIgnoreCase));
        if (anchorIndex < 0 || anchorIndex == columns.Count - 2)
            return;

        columns.RemoveAt(columns.Count - 1);
        columns.Insert(anchorIndex + 1, appended);
        for (var i = 0; i < columns.Count; i++)
            columns[i].DisplayOrder = i;
    }

    /// <summary>
    /// Deep copy by a JSON round trip; if deserializing yields null, the source itself is returned.
    /// </summary>
    private static ReportRunOptions Clone(ReportRunOptions source)
    {
        var json = JsonSerializer.Serialize(source, JsonOptions);
        return JsonSerializer.Deserialize<ReportRunOptions>(json, JsonOptions) ?? source;
    }

    /// <summary>
    /// Throws ArgumentException when the resolved file's folder is not the Config folder itself.
    /// For example, the key "a/b" would resolve into a Report_a subfolder.
    /// </summary>
    private static string GetOptionsPath(string reportKey)
    {
        var configDir = Path.GetFullPath(GetConfigDirectory());
        var path = Path.GetFullPath(Path.Combine(configDir, $"Report_{reportKey}_Options.json"));
        if (!string.Equals(Path.GetDirectoryName(path), configDir, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Invalid report key '{reportKey}'.", nameof(reportKey));
        return path;
    }

    /// <summary>
    /// Reports whether GetOptionsPath accepts the key, without throwing.
    /// </summary>
    private static bool IsValidReportKey(string reportKey)
    {
        try
        {
            GetOptionsPath(reportKey);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static string GetConfigDirectory()
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
    }

    /// <summary>
    /// Throws FileNotFoundException when nothing is saved for the key. If the file deserializes to
    /// null, a blank options object holding only the key is stored instead.
    /// </summary>
    public static string ExportSettings(string reportKey, string targetFilePath)
    {
        var optionsPath = GetOptionsPath(reportKey);
        if (!File.Exists(optionsPath))
            throw new System.IO.FileNotFoundException($"No saved settings found for '{reportKey}'.");

        var package = new ReportSettingsPackage { ExportedAt = DateTime.UtcNow };
        package.Reports.Add(new ReportSettingsEntry
        {
            ReportKey = reportKey,
            Options = JsonSerializer.Deserialize<ReportRunOptions>(File.ReadAllText(optionsPath), JsonOptions) ?? new ReportRunOptions { ReportKey = reportKey }
        });

        var json = JsonSerializer.Serialize(package, JsonOptions);
        File.WriteAllText(targetFilePath, json);
        return targetFilePath;
    }

    /// <summary>
    /// A missing Config folder gives an empty package. Files that fail to read or parse, or that
    /// parse to null, are skipped.
    /// </summary>
    public static string ExportAllSettings(string targetFilePath)
    {
        var configDir = GetConfigDirectory();
        var package = new ReportSettingsPackage { ExportedAt = DateTime.UtcNow };

        if (Directory.Exists(configDir))
        {
            foreach (var file in Directory.GetFiles(configDir, "Report_*_Options.json"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // The key is taken from the file name between the prefix and the suffix, so
                // Report_Sales_Options gives Sales. It overrides any key stored in the file.
                var reportKey = name.StartsWith("Report_", StringComparison.Ordinal) && name.EndsWith("_Options", StringComparison.Ordinal)
                    ? name["Report_".Length..^"_Options".Length]
                    : name;

                try
                {
                    var options = JsonSerializer.Deserialize<ReportRunOptions>(File.ReadAllText(file), JsonOptions);
                    if (options is null) continue;
                    options.ReportKey = reportKey;
                    package.Reports.Add(new ReportSettingsEntry { ReportKey = reportKey, Options = options });
                }
                catch
                {
                    // skip unreadable files
                }
            }
        }

        var json = JsonSerializer.Serialize(package, JsonOptions);
        File.WriteAllText(targetFilePath, json);
        return targetFilePath;
    }

    /// <summary>
    /// Returns the number of entries saved, each overwriting that key's file, and throws if the
    /// package has no reports. Entries with a blank key, no options, or a key GetOptionsPath
    /// rejects are skipped.
    /// </summary>
    public static int ImportSettings(string sourceFilePath)
    {
        var json = File.ReadAllText(sourceFilePath);
        var package = JsonSerializer.Deserialize<ReportSettingsPackage>(json, JsonOptions);
        if (package?.Reports is null || package.Reports.Count == 0)
            throw new System.InvalidOperationException("The settings file does not contain any report configuration.");

        Directory.CreateDirectory(GetConfigDirectory());
        var imported = 0;
        foreach (var entry in package.Reports)
        {
            if (string.IsNullOrWhiteSpace(entry.ReportKey) || entry.Options is null || !IsValidReportKey(entry.ReportKey))
                continue;

            // Save names the file from Options.ReportKey, so the entry's key is copied in first.
            entry.Options.ReportKey = entry.ReportKey;
            Save(entry.Options);
            imported++;
        }

        return imported;
    }
}

/// <summary>
/// Version and ExportedAt are written on export; ImportSettings reads only Reports.
/// </summary>
public sealed class ReportSettingsPackage
{
    public int Version { get; set; } = 1;
    public DateTime ExportedAt { get; set; } = DateTime.UtcNow;
    public List<ReportSettingsEntry> Reports { get; set; } = new();
}

public sealed class ReportSettingsEntry
{
    public string ReportKey { get; set; } = string.Empty;
    public ReportRunOptions Options { get; set; } = new();
}
