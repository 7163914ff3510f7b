/*
 * Stores stock sales statement options as indented JSON files in a Config folder under the
 * application base directory: one default file and one file per main company. A company load first
 * resolves the default and then, if the company id is positive and its file reads, returns the
 * company file whole with no field merging. A missing file, a null result or any read or parse
 * exception falls back quietly. Every returned options object has gone through
 * NormalizeLegacyFields.
 */
using System.IO;
using System.Text.Json;
using ObtaVex.Models.DTOs;

//this for saving report formart and default stock sales statement default print format
namespace ObtaVex.Services;

public static class StockSalesStatementSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// With no file or a failed read, the result is a JSON round-trip copy of the fallback, so
    /// callers can change it without touching the passed-in instance.
    /// </summary>
    public static StockSalesStatementOptions LoadDefault(
        StockSalesStatementOptions? defaults = null)
    {
        // Without a supplied fallback, a new default-constructed options object is used.
        defaults ??= new StockSalesStatementOptions();
        var path = GetDefaultPath();
        if (!File.Exists(path)) return Clone(defaults);
        try
        {
            var loaded = JsonSerializer.Deserialize<StockSalesStatementOptions>(
                File.ReadAllText(path), JsonOptions);
            if (loaded == null) return Clone(defaults);
            loaded.NormalizeLegacyFields();
            return loaded;
        }
        catch
        {
            // Every exception, including one from NormalizeLegacyFields, ends in the fallback
            // copy.
            return Clone(defaults);
        }
    }

    public static StockSalesStatementOptions LoadForCompany(
        int? mainCompanyId,
        StockSalesStatementOptions? defaults = null)
    {
        // The company fallback is the resolved default, so a missing company file yields the saved
        // default file rather than the bare defaults argument.
        defaults = LoadDefault(defaults);
        // A null, zero or negative id skips the company file entirely.
        if (!mainCompanyId.HasValue || mainCompanyId.Value <= 0) return defaults;
        var path = GetPath(mainCompanyId.Value);
        if (!File.Exists(path)) return defaults;

        try
        {
            var loaded = JsonSerializer.Deserialize<StockSalesStatementOptions>(
                File.ReadAllText(path), JsonOptions);
            if (loaded == null) return defaults;
            loaded.NormalizeLegacyFields();
            // The company file replaces the default completely; settings in the default file do
            // not fill gaps in it.
            return loaded;
        }
        catch
        {
            return defaults;
        }
    }

    public static void SaveDefault(StockSalesStatementOptions options)
    {
        if (options == null) return;
        // Normalization changes the caller's object in place before it is written.
        options.NormalizeLegacyFields();
        var path = GetDefaultPath();
        // This creates the Config folder on the first save and does nothing if the folder already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(options, JsonOptions));
    }

    public static void SaveForCompany(int mainCompanyId, StockSalesStatementOptions options)
    {
        if (mainCompanyId <= 0 || options == null) return;
        options.NormalizeLegacyFields();
        // The company id is added to MainCompanyIds only when the list is empty, so a list that is
        // already filled is saved unchanged.
        if (options.MainCompanyIds.Count == 0)
            options.MainCompanyIds.Add(mainCompanyId);
        var path = GetPath(mainCompanyId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(options, JsonOptions));
    }

    /// <summary>
    /// The round trip through JsonOptions copies only what the serializer writes. A null result
    /// becomes a fresh options object.
    /// </summary>
    private static StockSalesStatementOptions Clone(StockSalesStatementOptions source)
    {
        var cloned = JsonSerializer.Deserialize<StockSalesStatementOptions>(
            JsonSerializer.Serialize(source, JsonOptions), JsonOptions)
            ?? new StockSalesStatementOptions();
        cloned.NormalizeLegacyFields();
        return cloned;
    }

    private static string GetDefaultPath() =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config",
            "Report_StockSalesStatement_Default.json");

    /// <summary>
    /// Company files differ from each other only by the numeric id in the file name.
    /// </summary>
    private static string GetPath(int mainCompanyId) =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config",
            $"Report_StockSalesStatement_Company_{mainCompanyId}.json");
}
