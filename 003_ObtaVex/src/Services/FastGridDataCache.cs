/*
 * Resolves grid cell values from row objects by dotted property paths, then caches each row's text
 * and numeric results so that filtering, searching and totals over large read-only grids avoid
 * repeated reflection. FastGridColumnAccessor turns a column's property path and optional display
 * path into PropertyInfo chains, caching them per runtime type. For class values without a display
 * result, it falls back to a Name, Code, Description or Title property. FastGridDataCache builds
 * accessors from column configs, indexes them by property name ignoring case, and keeps one
 * RowCache per item by reference identity. RowMatches and CalculateTotals read through GetText and
 * TryGetDecimal, which fill that cache on first use and never refresh it, so Clear is the only way
 * to drop values after items change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ObtaVex.Models;
using ObtaVex.Windows;
using ObtaVex.Services;

namespace ObtaVex.Services;

/// <summary>
/// Pre-resolved column accessors for large, read-only DataForge grids.
/// This avoids repeated reflection during filtering, sorting and total calculation.
/// </summary>
public sealed class FastGridColumnAccessor
{
    private readonly string[] _pathSegments;
    private readonly string[] _displaySegments;
    /// <summary>
    /// Keyed by the runtime type of the object being walked; a null entry records that the path
    /// does not resolve on that type, so the lookup is not retried.
    /// </summary>
    private readonly Dictionary<Type, PropertyInfo[]?> _pathCache = new();
    private readonly Dictionary<Type, PropertyInfo[]?> _displayPathCache = new();

    public FastGridColumnAccessor(string propertyName, string? header, Type? propertyType, string? displayMemberPath, bool isVisible, int displayOrder, bool? showTotal = null)
    {
        PropertyName = propertyName;
        Header = header;
        // Unwraps nullable types and defaults a missing type to string, so int? becomes int and
        // null becomes string.
        PropertyType = Nullable.GetUnderlyingType(propertyType ?? typeof(string)) ?? propertyType ?? typeof(string);
        DisplayMemberPath = displayMemberPath;
        IsVisible = isVisible;
        DisplayOrder = displayOrder;
        IsNumeric = IsNumericType(PropertyType);
        ShowTotal = showTotal;
        // "Party.Name" splits into ["Party","Name"]; blank segments are dropped, so " Party..Name
        // " also gives two segments.
        _pathSegments = propertyName.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _displaySegments = string.IsNullOrWhiteSpace(displayMemberPath)
            ? Array.Empty<string>()
            : displayMemberPath.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public string PropertyName { get; }
    public string? Header { get; }
    public Type PropertyType { get; }
    public string? DisplayMemberPath { get; }
    public bool IsVisible { get; }
    public int DisplayOrder { get; }
    public bool IsNumeric { get; }
    public bool? ShowTotal { get; }
    /// <summary>
    /// A null ShowTotal counts as false here.
    /// </summary>
    public bool EffectiveShowTotal => ShowTotal == true;

    /// <summary>
    /// When the path cannot be resolved, the loop runs over an empty array, so the item itself goes
    /// on to display-path and fallback handling.
    /// </summary>
    public object? GetValue(object item)
    {
        object? current = item;
        foreach (var prop in ResolvePath(item.GetType(), _pathSegments, _pathCache) ?? Array.Empty<PropertyInfo>())
        {
            // A null intermediate value ends the walk with null instead of throwing.
            if (current == null) return null;
            current = prop.GetValue(current);
        }

        // Strings are returned before display-path and fallback handling, since string is a class
        // and would otherwise reach the Name/Code lookup.
        if (current == null || current is string)
            return current;

        // The display path is resolved against the runtime type of the value just read; if it does
        // not resolve there, control falls through to the fallback properties.
        if (_displaySegments.Length > 0)
        {
            var displayProps = ResolvePath(current.GetType(), _displaySegments, _displayPathCache);
            if (displayProps != null)
            {
                object? display = current;
                foreach (var prop in displayProps)
                {
                    if (display == null) return null;
                    display = prop.GetValue(display);
                }

                return display;
            }
        }

        // Only reference-type values get the fallback; structs such as DateTime or decimal are
        // returned unchanged. Properties are tried in order Name, Code, Description, Title, and
        // Prefix only for a type named DocumentSeries.
        if (current.GetType().IsClass)
        {
            var fallback = current.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                           ?? current.GetType().GetProperty("Code", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                           ?? current.GetType().GetProperty("Description", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                           ?? current.GetType().GetProperty("Title", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                           ?? (current.GetType().Name == "DocumentSeries"
                               ? current.GetType().GetProperty("Prefix", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                               : null);
            if (fallback != null) return fallback.GetValue(current);
        }

        return current;
    }

    /// <summary>
    /// The cache is keyed only by root type because each accessor owns its own cache and fixed
    /// segments. An empty segment list returns an empty array without caching.
    /// </summary>
    private static PropertyInfo[]? ResolvePath(Type rootType, string[] segments, Dictionary<Type, PropertyInfo[]?> cache)
    {
        if (segments.Length == 0)
            return Array.Empty<PropertyInfo>();

        if (cache.TryGetValue(rootType, out var cached))
            return cached;

        var props = new List<PropertyInfo>(segments.Length);
        var type = rootType;
        foreach (var segment in segments)
        {
            var prop = type.GetProperty(segment, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null)
            {
                cache[rootType] = null;
                return null;
            }

            props.Add(prop);
            // After the first segment, later segments are looked up on the declared property type
            // (nullable unwrapped), not on the runtime value's type.
            type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
        }

        var result = props.ToArray();
        cache[rootType] = result;
        return result;
    }

    /// <summary>
    /// Only byte, short, int, long, float, double and decimal count as numeric. Any other type is
    /// totalled as a count of non-blank cells.
    /// </summary>
    private static bool IsNumericType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long) ||
               type == typeof(float) || type == typeof(double) || type == typeof(decimal);
    }
}

/// <summary>
/// Per-grid text/numeric cache. A few MB of memory can avoid repeated item -> QT/VT -> Party/Product lookups.
/// </summary>
public sealed class FastGridDataCache
{
    /// <summary>
    /// When two columns share a property name (ignoring case), the first one wins for filters and
    /// text lookups.
    /// </summary>
    private readonly Dictionary<string, FastGridColumnAccessor> _columnsByProperty;
    private readonly IReadOnlyList<FastGridColumnAccessor> _visibleSearchColumns;
    private readonly IReadOnlyList<FastGridColumnAccessor> _totalColumns;
    /// <summary>
    /// Compares rows by reference identity, so two equal-valued rows get separate caches and model
    /// Equals overrides are never called.
    /// </summary>
    private readonly Dictionary<object, RowCache> _rows = new(ReferenceObjectComparer.Instance);

    public bool NumericTotalDefault { get; set; } = true;

    public FastGridDataCache(IEnumerable<DataGridColumnConfig> columns)
    {
        // Columns with a blank PropertyName are dropped and have no accessor.
        Columns = columns
            .Where(c => !string.IsNullOrWhiteSpace(c.PropertyName))
            .Select(c => new FastGridColumnAccessor(c.PropertyName, c.Header, c.PropertyType, c.DisplayMemberPath, c.IsVisible, c.DisplayOrder, c.ShowTotal))
            .ToList();
        _columnsByProperty = Columns
            .GroupBy(c => c.PropertyName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // DisplayOrder sets the order in which column texts are joined for all-column search.
        _visibleSearchColumns = Columns.Where(c => c.IsVisible).OrderBy(c => c.DisplayOrder).ToList();
        // Totals are only kept for columns that are visible and have ShowTotal explicitly true.
        _totalColumns = Columns
            .Where(c => c.IsVisible && c.ShowTotal == true)
            .OrderBy(c => c.DisplayOrder)
            .ToList();
    }

    /// <summary>
    /// Builds the same structures as the DataGridColumnConfig constructor, but from
    /// ColumnDefinition.
    /// </summary>
    public FastGridDataCache(IEnumerable<ColumnDefinition> columns)
    {
        Columns = columns
            .Where(c => !string.IsNullOrWhiteSpace(c.PropertyName))
            .Select(c => new FastGridColumnAccessor(c.PropertyName, c.Header, c.PropertyType, c.DisplayMemberPath, c.IsVisible, c.DisplayOrder, c.ShowTotal))
            .ToList();
        _columnsByProperty = Columns
            .GroupBy(c => c.PropertyName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        _visibleSearchColumns = Columns.Where(c => c.IsVisible).OrderBy(c => c.DisplayOrder).ToList();
        _totalColumns = Columns
            .Where(c => c.IsVisible && c.ShowTotal == true)
            .OrderBy(c => c.DisplayOrder)
            .ToList();
    }

    public IReadOnlyList<FastGridColumnAccessor> Columns { get; }
    public IReadOnlyList<FastGridColumnAccessor> VisibleSearchColumns => _visibleSearchColumns;
    public IReadOnlyList<FastGridColumnAccessor> TotalColumns => _totalColumns;
    public IReadOnlyList<FastGridColumnAccessor> NumericTotalColumns => TotalColumns;

    public void Clear()
    {
        _rows.Clear();
    }

    /// <summary>
    /// All conditions must hold together: text filters, then selected-value filters, then search.
    /// Filters naming an unknown property are skipped rather than failing the row.
    /// </summary>
    public bool RowMatches(object item,
        IReadOnlyDictionary<string, string> filters,
        string? searchText,
        string? searchFieldProperty,
        IReadOnlyDictionary<string, List<string>>? selectedValueFilters = null)
    {
        if (item == null) return false;

        if (filters != null && filters.Count > 0)
        {
            foreach (var filter in filters)
            {
                if (string.IsNullOrWhiteSpace(filter.Value)) continue;
                if (!_columnsByProperty.TryGetValue(filter.Key, out var column)) continue;
                var raw = GetText(item, column);

                // Case-insensitive substring match on the trimmed filter value, so the filter "abc
                // " matches the cell text "xABCy".
                if (!raw.Contains(filter.Value.Trim(), StringComparison.OrdinalIgnoreCase))
                    return false;
            }
        }

        if (selectedValueFilters != null && selectedValueFilters.Count > 0)
        {
            foreach (var filter in selectedValueFilters)
            {
                // An empty selection imposes no constraint. Otherwise the cell text must equal one
                // selected value, ignoring case; a null selection entry matches an empty cell.
                if (filter.Value == null || filter.Value.Count == 0) continue;
                if (!_columnsByProperty.TryGetValue(filter.Key, out var column)) continue;
                var raw = GetText(item, column);
                if (!filter.Value.Any(selected => string.Equals(selected ?? string.Empty, raw, StringComparison.OrdinalIgnoreCase)))
                    return false;
            }
        }

        if (string.IsNullOrWhiteSpace(searchText)) return true;
        var search = searchText.Trim();

        // With no field chosen, the search runs over the joined text of all visible columns.
        if (string.IsNullOrWhiteSpace(searchFieldProperty))
            return GetAllVisibleText(item).Contains(search, StringComparison.OrdinalIgnoreCase);

        if (_columnsByProperty.TryGetValue(searchFieldProperty, out var specific))
            return GetText(item, specific).Contains(search, StringComparison.OrdinalIgnoreCase);

        // A search field that names no known column makes every row fail.
        return false;
    }

    /// <summary>
    /// Numeric columns are summed, and other columns count rows with non-blank text. Values 5, null
    /// and 2.5 total 7.5, and texts "A", "" and "B" total 2. With no total columns, an empty
    /// dictionary is returned.
    /// </summary>
    public Dictionary<string, decimal> CalculateTotals(IEnumerable<object> items)
    {
        var columns = TotalColumns.GroupBy(c => c.PropertyName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        var totals = columns.ToDictionary(c => c.PropertyName, _ => 0m, StringComparer.OrdinalIgnoreCase);
        if (totals.Count == 0) return totals;

        foreach (var item in items)
        {
            foreach (var column in columns)
            {
                if (column.IsNumeric)
                {
                    if (TryGetDecimal(item, column, out var value))
                        totals[column.PropertyName] += value;
                }
                else if (!string.IsNullOrWhiteSpace(GetText(item, column)))
                {
                    totals[column.PropertyName] += 1;
                }
            }
        }

        return totals;
    }

    public string GetText(object item, string propertyName)
    {
        if (!_columnsByProperty.TryGetValue(propertyName, out var column))
            return string.Empty;

        return GetText(item, column);
    }

    private string GetAllVisibleText(object item)
    {
        var row = GetRowCache(item);
        if (row.AllVisibleSearchText != null) return row.AllVisibleSearchText;

        row.AllVisibleSearchText = string.Join("\u001F", VisibleSearchColumns.Select(c => GetText(item, c)));
        return row.AllVisibleSearchText;
    }

    private string GetText(object item, FastGridColumnAccessor column)
    {
        var row = GetRowCache(item);
        if (row.TextByProperty.TryGetValue(column.PropertyName, out var cached))
            return cached;

        var value = column.GetValue(item);
        // Ledger-balance formatting applies only when the column is numeric, the property is
        // recognised as a ledger balance, and the value is boxed as decimal.
        var text = column.IsNumeric && MasterDisplayFormatService.IsLedgerBalanceProperty(column.PropertyName) && value is decimal d
            ? MasterDisplayFormatService.FormatLedgerBalance(d)
            : FormatSearchValue(value);
        row.TextByProperty[column.PropertyName] = text;
        return text;
    }

    private bool TryGetDecimal(object item, FastGridColumnAccessor column, out decimal value)
    {
        var row = GetRowCache(item);
        // A cached null means conversion already failed for this cell, so it reports false without
        // converting again.
        if (row.NumericByProperty.TryGetValue(column.PropertyName, out var cached))
        {
            value = cached ?? 0m;
            return cached != null;
        }

        if (TryConvertDecimal(column.GetValue(item), out value))
        {
            row.NumericByProperty[column.PropertyName] = value;
            return true;
        }

        row.NumericByProperty[column.PropertyName] = null;
        return false;
    }

    private RowCache GetRowCache(object item)
    {
        if (_rows.TryGetValue(item, out var row)) return row;
        row = new RowCache();
        _rows[item] = row;
        return row;
    }

    private static string FormatSearchValue(object? value)
    {
        if (value == null) return string.Empty;
        // Dates are rendered in both day-first and ISO year-first forms, so either style of typed
        // date can match.
        if (value is DateTime date)
            return date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " " + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Booleans expand to several words so that "yes", "active" and "true" all match a true
        // cell.
        if (value is bool flag)
            return flag ? "true yes active" : "false no inactive";
        // Numbers are rendered in both current and invariant cultures, so a decimal typed with
        // either separator can match.
        if (value is IFormattable formattable)
            return formattable.ToString(null, CultureInfo.CurrentCulture) + " " + formattable.ToString(null, CultureInfo.InvariantCulture);
        return value.ToString() ?? string.Empty;
    }

    private static bool TryConvertDecimal(object? raw, out decimal value)
    {
        switch (raw)
        {
            // Only decimal, int, long and short take direct conversion here. Other types, byte
            // included, go through string parsing in the default case.
            case decimal decimalValue:
                value = decimalValue;
                return true;
            case int intValue:
                value = intValue;
                return true;
            case long longValue:
                value = longValue;
                return true;
            case short shortValue:
                value = shortValue;
                return true;
            // NaN and infinity are excluded, so those values fall through to string parsing.
            case double doubleValue when !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue):
                value = (decimal)doubleValue;
                return true;
            case float floatValue when !float.IsNaN(floatValue) && !float.IsInfinity(floatValue):
                value = (decimal)floatValue;
                return true;
            default:
                // The current culture is tried before the invariant one. A null raw gives a null
                // string, which both parses reject.
                return decimal.TryParse(raw?.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out value)
                       || decimal.TryParse(raw?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>
    /// Each field is filled lazily on first request for that row and column.
    /// </summary>
    private sealed class RowCache
    {
        public string? AllVisibleSearchText;
        public readonly Dictionary<string, string> TextByProperty = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, decimal?> NumericByProperty = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class ReferenceObjectComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceObjectComparer Instance = new();
        /// <summary>
        /// Declared with new because it hides object.Equals(object, object) while implementing the
        /// interface.
        /// </summary>
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
