/*
 * Turns a saved grid column layout into the set of top-level property names that a List* query
 * should select, merged with keys the caller requires. It returns null when there is no saved
 * config or the config is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Builds EF Select(...) for List* grids from saved grid column config.
/// </summary>
public static class GridListColumns
{
    /// <summary>Property names from grid config + required keys (sort, edit, filter).</summary>
    public static IReadOnlyCollection<string>? For<T>(string? storageKey, params string?[] required) where T : class
    {
        var columns = DataGridService.LoadColumnConfig<T>(storageKey);
        if (columns == null || columns.Count == 0)
            return null;

        // The set is case-insensitive, so "Id" given as a required key and "id" from the config
        // count as one name.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in required)
        {
            if (!string.IsNullOrWhiteSpace(key))
                names.Add(key);
        }

        foreach (var column in columns)
        {
            // Hidden columns and columns without a property name add nothing.
            if (!column.IsVisible || string.IsNullOrWhiteSpace(column.PropertyName))
                continue;

            var propertyName = column.PropertyName;
            // A path such as "Party.Name" is cut to "Party", so the whole navigation property is
            // selected.
            var dotIndex = propertyName.IndexOf('.');
            if (dotIndex >= 0)
                propertyName = propertyName[..dotIndex];

            names.Add(propertyName);
        }

        return names;
    }

    /// <summary>
    /// A fixed list of invoice property names that can be passed as the required keys.
    /// </summary>
    public static readonly string[] InvoiceKeys =
    [
        "Id",
        "PartyId",
        "FinancialYearId",
        "DocumentSeriesId",
        "SalesmanId",
        "InvoiceNo",
        "InvoiceDate",
        "IsRetailSale",
        "NetTotal",
        "BillType",
        "ItemCount",
        "ModifyCount",
        "PrintCount"
    ];
}
