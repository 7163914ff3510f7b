/*
 * Reads a configurable batch label and show flags for batch, expiry and MRP from ISettingsService.
 * It applies them to several column models: entry line columns, help-window columns, DataGrid
 * columns, report column options and print headings. Each property getter resolves the settings
 * service and reads the stored value afresh, so values written by Save show up on the next read
 * with no cache kept here. Columns are matched by case-insensitive key, header text or binding
 * path. The Apply methods only hide columns or rename headers; they never make a column visible
 * again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>Batch / Expiry / MRP labels and visibility.</summary>
public static class InventoryLabelSettings
{
    /// <summary>
    /// Keys in the settings store. The three show flags are written as bool.ToString text
    /// ("True"/"False") and read back with bool.TryParse.
    /// </summary>
    public const string BatchLabelKey = "MobileBatchLabel";
    public const string ShowBatchKey = "MobileShowBatch";
    public const string ShowExpiryKey = "MobileShowExpiry";
    public const string ShowMrpKey = "MobileShowMrp";
    /// <summary>
    /// Besides serving as defaults, DefaultBatchLabel and DefaultExpiryLabel are the column keys
    /// and headings that the Apply methods match against.
    /// </summary>
    public const string DefaultBatchLabel = "Batch";
    public const string LotNoLabel = "Lot No";
    public const string DefaultExpiryLabel = "Expiry";
    public const string DefaultExpiryShortLabel = "Exp";
    public const string SystemBatchNo = "GENERAL";

    public static string BatchLabel
    {
        get
        {
            // A missing service or a blank stored value falls back to "Batch"; a stored value is
            // returned trimmed.
            var label = ResolveSettings()?.GetSetting(BatchLabelKey, DefaultBatchLabel)?.Trim();
            return string.IsNullOrWhiteSpace(label) ? DefaultBatchLabel : label;
        }
    }

    public static bool ShowBatch
    {
        get
        {
            var s = ResolveSettings()?.GetSetting(ShowBatchKey, bool.TrueString);
            // Only text that bool.TryParse reads as false hides the batch. No service, no value,
            // or unparseable text such as "no" all count as shown, and the same rule holds for
            // ShowExpiry and ShowMrp.
            return !bool.TryParse(s, out var v) || v;
        }
    }

    public static bool ShowExpiry
    {
        get
        {
            var s = ResolveSettings()?.GetSetting(ShowExpiryKey, bool.TrueString);
            return !bool.TryParse(s, out var v) || v;
        }
    }

    public static bool ShowMrp
    {
        get
        {
            var s = ResolveSettings()?.GetSetting(ShowMrpKey, bool.TrueString);
            return !bool.TryParse(s, out var v) || v;
        }
    }

    public static bool UseSingleBatchMode => !ShowBatch;
    /// <summary>
    /// Expiry labels are fixed rather than stored, so only the expiry show flag is configurable.
    /// </summary>
    public static string ExpiryLabel => DefaultExpiryLabel;
    public static string ExpiryShortLabel => DefaultExpiryShortLabel;

    /// <summary>
    /// E.g. a stored label "Lot No" gives "Select Lot No".
    /// </summary>
    public static string SelectBatchTitle => $"Select {BatchLabel}";

    /// <summary>
    /// Does nothing when no settings service can be resolved. A blank or whitespace label is stored
    /// as "Batch", and any other label is trimmed.
    /// </summary>
    public static void Save(string? batchLabel, bool showBatch, bool showExpiry, bool showMrp)
    {
        var settings = ResolveSettings();
        if (settings == null)
            return;

        var normalized = string.IsNullOrWhiteSpace(batchLabel) ? DefaultBatchLabel : batchLabel.Trim();
        settings.SetSetting(BatchLabelKey, normalized);
        settings.SetSetting(ShowBatchKey, showBatch.ToString());
        settings.SetSetting(ShowExpiryKey, showExpiry.ToString());
        settings.SetSetting(ShowMrpKey, showMrp.ToString());
        HelpWindowColumnService.ClearCache();
    }

    /// <summary>Legacy two-arg save — batch and MRP stay shown.</summary>
    public static void Save(string? batchLabel, bool showExpiry)
    {
        // Batch and MRP are forced to shown, overwriting any stored false for them.
        Save(batchLabel, true, showExpiry, true);
    }

    /// <summary>Format FEFO display, e.g. "Mar-S1 · Exp 10/26".</summary>
    public static string FormatBatchDisplay(string? batchNo, DateTime? expiryDate = null)
    {
        // With batch hidden, only the expiry part can appear, e.g. "Exp 10/26". An empty string is
        // returned when expiry is hidden or no date is given.
        if (!ShowBatch)
        {
            if (ShowExpiry && expiryDate.HasValue)
                return ExpiryShortLabel + " " + expiryDate.Value.ToString("MM/yy", CultureInfo.InvariantCulture);
            return string.Empty;
        }

        // A blank batch number shows as a dash. E.g. batch "S1" with an October 2026 expiry gives
        // "S1 · Exp 10/26"; dates are always formatted MM/yy in the invariant culture.
        var batch = string.IsNullOrWhiteSpace(batchNo) ? "—" : batchNo.Trim();
        if (!ShowExpiry)
            return batch;

        if (!expiryDate.HasValue)
            return batch;

        return $"{batch} · {ExpiryShortLabel} {expiryDate.Value.ToString("MM/yy", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Entry columns are matched by key only ("Batch", "Expiry", "MRP"). A hidden column also loses
    /// its tab stop so keyboard navigation skips it, and the MRP label is left unchanged.
    /// </summary>
    public static void ApplyToLineColumns(IList<EntryFieldSetting>? columns)
    {
        if (columns == null || columns.Count == 0)
            return;

        foreach (var col in columns)
        {
            if (string.Equals(col.Key, DefaultBatchLabel, StringComparison.OrdinalIgnoreCase))
            {
                col.Label = BatchLabel;
                if (!ShowBatch)
                {
                    col.IsVisible = false;
                    col.TabStop = false;
                }
            }
            else if (string.Equals(col.Key, DefaultExpiryLabel, StringComparison.OrdinalIgnoreCase))
            {
                col.Label = ExpiryLabel;
                if (!ShowExpiry)
                {
                    col.IsVisible = false;
                    col.TabStop = false;
                }
            }
            else if (string.Equals(col.Key, "MRP", StringComparison.OrdinalIgnoreCase))
            {
                if (!ShowMrp)
                {
                    col.IsVisible = false;
                    col.TabStop = false;
                }
            }
        }
    }

    public static void ApplyToHelpColumns(IEnumerable<ColumnDefinition>? columns)
    {
        if (columns == null)
            return;

        foreach (var col in columns)
        {
            if (string.Equals(col.PropertyName, "BatchNo", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(col.Header, DefaultBatchLabel, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(col.Header, "Batch No", StringComparison.OrdinalIgnoreCase))
            {
                // With the default label the longer "Batch No" heading is used; a custom label
                // such as "Lot No" replaces it.
                col.Header = BatchLabel == DefaultBatchLabel ? "Batch No" : BatchLabel;
                if (!ShowBatch)
                    col.IsVisible = false;
            }
            else if (string.Equals(col.PropertyName, "MRP", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(col.Header, "MRP", StringComparison.OrdinalIgnoreCase))
            {
                if (!ShowMrp)
                    col.IsVisible = false;
            }
            else if (string.Equals(col.PropertyName, "ExpiryDate", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(col.Header, DefaultExpiryLabel, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(col.Header, "Expiry Date", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(col.Header, DefaultExpiryShortLabel, StringComparison.OrdinalIgnoreCase))
            {
                // ExpiryLabel is fixed to the default, so this heading always becomes "Expiry
                // Date".
                col.Header = ExpiryLabel == DefaultExpiryLabel ? "Expiry Date" : ExpiryLabel;
                if (!ShowExpiry)
                    col.IsVisible = false;
            }
        }
    }

    public static void ApplyToDataGrid(System.Windows.Controls.DataGrid? grid)
    {
        if (grid?.Columns == null)
            return;

        foreach (var col in grid.Columns)
        {
            var header = col.Header?.ToString()?.Trim() ?? "";
            // Only DataGridBoundColumn columns with a Binding yield a path; other column kinds are
            // matched by header text alone.
            var path = (col as System.Windows.Controls.DataGridBoundColumn)?.Binding as System.Windows.Data.Binding;
            var bindingPath = path?.Path?.Path ?? "";

            if (string.Equals(header, DefaultBatchLabel, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(header, "Batch No", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(bindingPath, "BatchNo", StringComparison.OrdinalIgnoreCase))
            {
                // A "Batch No" heading is kept only while the label is the default. A plain
                // "Batch" heading, or any heading when a custom label is set, becomes BatchLabel.
                col.Header = string.Equals(header, "Batch No", StringComparison.OrdinalIgnoreCase) && BatchLabel == DefaultBatchLabel
                    ? "Batch No"
                    : BatchLabel;
                if (!ShowBatch)
                    col.Visibility = System.Windows.Visibility.Collapsed;
            }
            else if (string.Equals(header, "MRP", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(bindingPath, "Mrp", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(bindingPath, "MRP", StringComparison.OrdinalIgnoreCase))
            {
                if (!ShowMrp)
                    col.Visibility = System.Windows.Visibility.Collapsed;
            }
            else if (string.Equals(header, DefaultExpiryLabel, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(header, "Expiry Date", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(header, DefaultExpiryShortLabel, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(bindingPath, "ExpiryText", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(bindingPath, "ExpiryDate", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(bindingPath, "ExpiryDisplay", StringComparison.OrdinalIgnoreCase))
            {
                // A short "Exp" heading stays short; every other expiry match gets the full label.
                col.Header = string.Equals(header, DefaultExpiryShortLabel, StringComparison.OrdinalIgnoreCase)
                    ? ExpiryShortLabel
                    : ExpiryLabel;
                if (!ShowExpiry)
                    col.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }

    public static void ApplyToReportColumns(IEnumerable<ObtaVex.Models.DTOs.ReportColumnOption>? columns)
    {
        if (columns == null)
            return;

        foreach (var col in columns)
        {
            var bindingPath = col.BindingPath ?? string.Empty;
            // Report columns are matched by binding path only, including nested paths such as
            // "Item.BatchNo"; headers are not consulted.
            if (bindingPath.Equals("BatchNo", StringComparison.OrdinalIgnoreCase)
                || bindingPath.EndsWith(".BatchNo", StringComparison.OrdinalIgnoreCase))
            {
                col.Header = BatchLabel;
                if (!ShowBatch)
                    col.IsVisible = false;
            }
            else if (bindingPath.Equals("MRP", StringComparison.OrdinalIgnoreCase)
                     || bindingPath.Equals("Mrp", StringComparison.OrdinalIgnoreCase)
                     || bindingPath.EndsWith(".MRP", StringComparison.OrdinalIgnoreCase)
                     || bindingPath.EndsWith(".Mrp", StringComparison.OrdinalIgnoreCase))
            {
                if (!ShowMrp)
                    col.IsVisible = false;
            }
            else if (bindingPath.Equals("ExpiryDate", StringComparison.OrdinalIgnoreCase)
                     || bindingPath.EndsWith(".ExpiryDate", StringComparison.OrdinalIgnoreCase)
                     || bindingPath.Equals(DefaultExpiryLabel, StringComparison.OrdinalIgnoreCase))
            {
                col.Header = ExpiryLabel;
                if (!ShowExpiry)
                    col.IsVisible = false;
            }
        }
    }

    /// <summary>Remap Batch / Expiry print headings and hide empty columns when settings change.</summary>
    public static (string[] Headings, double[]? ColumnWidths) ApplyToPrintColumns(string[] headings, double[]? widths = null)
    {
        // A null or empty heading array comes back unchanged, except that null becomes an empty
        // array.
        if (headings == null || headings.Length == 0)
            return (headings ?? Array.Empty<string>(), widths);

        var outHeadings = new List<string>(headings.Length);
        // Widths stay parallel to headings. A dropped heading drops the width at the same index,
        // and headings past the end of a shorter width array get no width.
        var outWidths = widths == null ? null : new List<double>(widths.Length);

        for (var i = 0; i < headings.Length; i++)
        {
            var original = headings[i];
            var mapped = MapHeading(original);
            // A column is removed only when MapHeading blanked it because its batch, expiry or MRP
            // flag is off; headings that are blank for other reasons are kept. E.g.
            // ["Item","Batch","MRP"] with widths [3,2,1] and ShowBatch false gives ["Item","MRP"]
            // and [3,1].
            if (string.IsNullOrWhiteSpace(mapped) &&
                (IsBatchHeading(original) && !ShowBatch ||
                 IsExpiryHeading(original) && !ShowExpiry ||
                 IsMrpHeading(original) && !ShowMrp))
                continue;

            outHeadings.Add(mapped);
            if (outWidths != null && widths != null && i < widths.Length)
                outWidths.Add(widths[i]);
        }

        return (outHeadings.ToArray(), outWidths?.ToArray());
    }

    public static string MapHeading(string? heading)
    {
        // "Lot No" counts as a batch heading here and in print filtering, although the column
        // Apply methods do not match it.
        if (IsBatchHeading(heading))
        {
            if (!ShowBatch)
                return string.Empty;
            return string.Equals(heading, "Batch No", StringComparison.OrdinalIgnoreCase) && BatchLabel == DefaultBatchLabel
                ? "Batch No"
                : BatchLabel;
        }

        if (string.Equals(heading, DefaultExpiryShortLabel, StringComparison.OrdinalIgnoreCase))
            return ShowExpiry ? ExpiryShortLabel : string.Empty;

        if (string.Equals(heading, DefaultExpiryLabel, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(heading, "Expiry Date", StringComparison.OrdinalIgnoreCase))
            return ShowExpiry ? ExpiryLabel : string.Empty;

        if (IsMrpHeading(heading) && !ShowMrp)
            return string.Empty;

        // Headings that match nothing, including null, come back unchanged.
        return heading!;
    }

    public static string[] MapHeadings(params string?[] headings)
    {
        // Routes through ApplyToPrintColumns, so hidden columns are removed from the result rather
        // than returned as empty strings.
        return ApplyToPrintColumns(headings!, null).Headings;
    }

    private static bool IsBatchHeading(string? heading) =>
        string.Equals(heading, DefaultBatchLabel, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(heading, "Batch No", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(heading, LotNoLabel, StringComparison.OrdinalIgnoreCase);

    private static bool IsExpiryHeading(string? heading) =>
        string.Equals(heading, DefaultExpiryShortLabel, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(heading, DefaultExpiryLabel, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(heading, "Expiry Date", StringComparison.OrdinalIgnoreCase);

    private static bool IsMrpHeading(string? heading) =>
        string.Equals(heading, "MRP", StringComparison.OrdinalIgnoreCase);

    /// <summary>Opening Stock & Batch help only — never applies to Sales Invoice batch picker or line batch column.</summary>
    public static bool IsStockBatchHelpKey(string? settingsKey)
    {
        if (string.IsNullOrWhiteSpace(settingsKey))
            return false;
        // The Contains test already covers an exact match, so any key holding "StockBatch" in any
        // case qualifies, e.g. "OpeningStockBatchHelp".
        return settingsKey.Contains("StockBatch", StringComparison.OrdinalIgnoreCase)
               || string.Equals(settingsKey, "StockBatch", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the application's service provider first, then the headless report bootstrap.
    /// Exceptions from either are swallowed, and a null result means no settings, which every
    /// caller treats as defaults or a no-op.
    /// </summary>
    private static ISettingsService? ResolveSettings()
    {
        try
        {
            var settings = AppServiceProvider.Current?.GetService<ISettingsService>();
            if (settings != null)
                return settings;
        }
        catch
        {
            // AppServiceProvider.Current unavailable during some print/export paths.
        }

        try
        {
            return HeadlessReportServiceBootstrap.GetRequiredService<ISettingsService>();
        }
        catch
        {
            return null;
        }
    }
}
