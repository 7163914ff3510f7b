using System.Globalization;

namespace ObtaVex.Services;

/// <summary>
/// Multi-select filter ids stored as comma-separated text (e.g. "3,7,12") beside the older
/// single-id column of stock adjustment entries and purchase orders.
/// </summary>
public static class StockAdjustmentFilterIds
{
    /// <summary>Positive distinct ids in their given order; null when there are none.</summary>
    public static string? ToCsv(IEnumerable<int>? ids)
    {
        var list = (ids ?? []).Where(id => id > 0).Distinct().ToList();
        return list.Count == 0 ? null : string.Join(",", list.Select(id => id.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Reads the stored list; an empty list falls back to the single id when it is positive.
    /// Parts that are not positive numbers are skipped.
    /// </summary>
    public static List<int> FromCsv(string? csv, int? singleId)
    {
        var ids = (csv ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        if (ids.Count == 0 && singleId is > 0)
            ids.Add(singleId.Value);
        return ids;
    }
}
