/*
 * Stores which challan status filter was chosen for each list key, and applies that filter to
 * challan statuses. All settings live in one JSON file in the application config folder. Load and
 * Save each re-read the whole file, and Save writes the full dictionary back, so entries for other
 * lists are kept.
 */
using ObtaVex.Models.Enums;
using System.Text.Json;
using System.IO;

namespace ObtaVex.Services;

public static class ChallanListStatusFilterService
{
    /// <summary>
    /// Without a converter, System.Text.Json writes the enum values as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string GetLabel(ChallanListStatusFilter filter) => filter switch
    {
        ChallanListStatusFilter.OpenAndPartial => "Open+Partial",
        ChallanListStatusFilter.Open => "Open",
        ChallanListStatusFilter.Partial => "Partial",
        ChallanListStatusFilter.Full => "Full",
        _ => "All"
    };

    public static ChallanListStatusFilter Load(string listStorageKey)
    {
        var data = LoadAll();
        // A key that was never saved, or a missing or unreadable file, yields All.
        return data.TryGetValue(listStorageKey, out var saved) ? saved : ChallanListStatusFilter.All;
    }

    public static void Save(string listStorageKey, ChallanListStatusFilter filter)
    {
        var data = LoadAll();
        data[listStorageKey] = filter;
        var path = GetSettingsFilePath();
        // The config directory is created on first save so that WriteAllText does not fail on a
        // missing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(data, JsonOptions));
    }

    public static bool Matches(ChallanStatus status, ChallanListStatusFilter filter) => filter switch
    {
        ChallanListStatusFilter.OpenAndPartial => status is ChallanStatus.Open or ChallanStatus.PartiallyConverted,
        ChallanListStatusFilter.Open => status == ChallanStatus.Open,
        ChallanListStatusFilter.Partial => status == ChallanStatus.PartiallyConverted,
        ChallanListStatusFilter.Full => status == ChallanStatus.Converted,
        _ => true
    };

    public static IEnumerable<T> FilterInMemory<T>(IEnumerable<T> source, Func<T, ChallanStatus> statusSelector,
        ChallanListStatusFilter filter) =>
        filter == ChallanListStatusFilter.All
            ? source
            : source.Where(item => Matches(statusSelector(item), filter));

    private static Dictionary<string, ChallanListStatusFilter> LoadAll()
    {
        var path = GetSettingsFilePath();
        if (!File.Exists(path))
            return new Dictionary<string, ChallanListStatusFilter>(StringComparer.OrdinalIgnoreCase);
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, ChallanListStatusFilter>>(File.ReadAllText(path), JsonOptions)
                   ?? new Dictionary<string, ChallanListStatusFilter>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, ChallanListStatusFilter>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static string GetSettingsFilePath() =>
        AppPaths.GetApplicationConfigFile("ChallanListStatusFilters.json");
}
