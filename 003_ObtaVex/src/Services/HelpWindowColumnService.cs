/*
 * Builds the column list for a help grid by layering sources in a fixed order: columns generated
 * from the entity type, then a built-in default layout or a JSON default file, then the user's
 * saved settings, then a sort by display order and, for stock batch keys, label settings. The
 * result is cached per settings key, and the cache is cleared by key or fully.
 * GetNavigationIncludes turns visible columns into the navigation property names to eager-load.
 * CaptureGridState turns a live DataGrid back into config records that the same merge can read
 * later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Windows;
using ColumnDefinition = ObtaVex.Windows.ColumnDefinition;

namespace ObtaVex.Services
{
    /// <summary>
    /// Help’en sütun tanımlarını, navigasyon eager-load include’larını ve grid snapshot’larını üretir.
    /// MasterSelectionWindow / HelpWindow yaşam döngüsünden bağımsız statik yardımcı.
    /// </summary>
    public static class HelpWindowColumnService
    {
        /// <summary>
        /// Shared by every caller for the whole process and keyed case-insensitively, so "Customer"
        /// and "customer" share one entry. It holds copies made by CloneColumn, so callers who
        /// change their returned list do not change what is cached.
        /// </summary>
        private static readonly Dictionary<string, List<ColumnDefinition>> ColumnCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// HelpWindow yardım ayarlarıyla gerçek tablo kolon ayarları arasındaki tek UI menüsü anahtarı.
        /// </summary>
        public static string ResolveSettingsKey(Type entityType, string? contextKey = null)
        {
            // A caller key wins even if it differs from the entity name, so one entity type can
            // have several independent layouts under different keys.
            if (!string.IsNullOrWhiteSpace(contextKey))
            {
                return contextKey;
            }

            // With no usable key, the short type name is used, such as "StockBatch" rather than
            // its namespace-qualified name.
            return entityType.Name;
        }

        /// <summary>Ayarlar kaydedildikten sonra: sütun tanımlarını yeniden üret.</summary>
        public static void InvalidateCache(string? settingsKey)
        {
            // A null or blank key is ignored, and removing a key that is not cached does nothing.
            if (!string.IsNullOrWhiteSpace(settingsKey))
            {
                ColumnCache.Remove(settingsKey);
            }
        }

        public static List<ColumnDefinition> BuildColumns(Type entityType, string? settingsKey = null, MasterDbContext? context = null)
        {
            // The same resolved key drives the cache lookup, the default layout, the JSON file
            // name, the saved settings and the stock batch check, so all of them stay aligned.
            var cacheKey = ResolveSettingsKey(entityType, settingsKey);
            if (ColumnCache.TryGetValue(cacheKey, out var cached))
            {
                // On a cache hit each definition is cloned, so the caller gets a list it may
                // freely change.
                return cached.Select(CloneColumn).ToList();
            }

            var columns = MasterSelectionWindow.GenerateAllColumnsWithFkResolution(entityType);
            // The JSON defaults are read only when no built-in layout applied for this key. The
            // two never combine.
            if (!HelpWindowDefaultLayouts.TryApply(columns, cacheKey))
            {
                ApplyDefaultJsonSettings(columns, cacheKey, entityType);
            }

            // Saved user settings are applied after the defaults, so they override them.
            var savedSettings = HelpWindowSettingsService.LoadColumnSettings(cacheKey);
            if (savedSettings != null && savedSettings.Count > 0)
            {
                ApplySavedSettings(columns, savedSettings);
            }

            // Sorting comes after every merge step, so display orders from defaults and saved
            // settings both count. JSON entries with no order get int.MaxValue and end up last.
            SortByDisplayOrder(columns);

            // The label settings run after sorting, so any changes they make are final in the
            // result and in the cache.
            if (entityType == typeof(StockBatch) || InventoryLabelSettings.IsStockBatchHelpKey(cacheKey))
            {
                InventoryLabelSettings.ApplyToHelpColumns(columns);
            }

            // The cache gets clones while the caller gets the original list, so later changes by
            // the caller do not leak into the cache.
            ColumnCache[cacheKey] = columns.Select(CloneColumn).ToList();
            return columns;
        }

        public static void ClearCache() => ColumnCache.Clear();

        /// <summary>
        /// Makes a shallow copy of the listed properties only. Any other member of ColumnDefinition
        /// is left at its default in the copy.
        /// </summary>
        private static ColumnDefinition CloneColumn(ColumnDefinition source) => new()
        {
            Header = source.Header,
            PropertyName = source.PropertyName,
            PropertyType = source.PropertyType,
            Width = source.Width,
            DisplayMemberPath = source.DisplayMemberPath,
            IsVisible = source.IsVisible,
            DisplayOrder = source.DisplayOrder,
            ShowTotal = source.ShowTotal
        };

        public static List<ColumnDefinition> BuildColumns<T>(string? settingsKey = null, MasterDbContext? context = null)
            where T : class => BuildColumns(typeof(T), settingsKey, context);

        /// <summary>Entity tipindeki navigasyon (class) özelliklerini Include/ThenInclude dizisine çevirir.</summary>
        public static string[] GetNavigationIncludes(Type entityType, IEnumerable<ColumnDefinition>? columns = null)
        {
            // A property counts as navigation if IsNavigationPropertyType accepts its type.
            // Collection properties are rejected there, so only single-reference navigations are
            // returned.
            var navigationProps = new HashSet<string>(
                entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && IsNavigationPropertyType(p.PropertyType))
                    .Select(p => p.Name),
                StringComparer.OrdinalIgnoreCase);

            // Without columns, every reference navigation is returned, whether or not it is shown.
            if (columns == null)
            {
                return navigationProps.ToArray();
            }

            var includes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only visible columns are considered, so hidden columns cause no eager loading.
            foreach (var col in columns.Where(c => c.IsVisible))
            {
                var propName = col.PropertyName ?? string.Empty;
                if (navigationProps.Contains(propName))
                {
                    includes.Add(propName);
                    continue;
                }

                // For a dotted path such as "Customer.Name", the root "Customer" is included when
                // it is a navigation. The test dotIndex > 0 skips paths that start with a dot.
                var dotIndex = propName.IndexOf('.');
                if (dotIndex > 0)
                {
                    var root = propName[..dotIndex];
                    if (navigationProps.Contains(root))
                    {
                        includes.Add(root);
                    }
                }
            }

            return includes.ToArray();
        }

        public static string[] GetNavigationIncludes<T>(IEnumerable<ColumnDefinition>? columns = null)
            where T : class => GetNavigationIncludes(typeof(T), columns);

        private static void ApplySavedSettings(List<ColumnDefinition> columns, List<DataGridColumnConfig> saved)
        {
            // Saved entries are matched by property name, ignoring case. Two saved entries with
            // the same name make ToDictionary throw.
            var savedByProperty = saved.ToDictionary(s => s.PropertyName, s => s, StringComparer.OrdinalIgnoreCase);

            foreach (var col in columns)
            {
                if (!savedByProperty.TryGetValue(col.PropertyName, out var savedCol))
                {
                    continue;
                }

                // Visibility and order are always taken from the saved entry. Header, width and
                // display path only replace the current value when the saved value is non-blank or
                // positive, and a null ShowTotal keeps the current one.
                col.IsVisible = savedCol.IsVisible;
                col.DisplayOrder = savedCol.DisplayOrder;
                col.ShowTotal = savedCol.ShowTotal ?? col.ShowTotal;
                if (!string.IsNullOrWhiteSpace(savedCol.Header))
                {
                    col.Header = savedCol.Header;
                }

                if (savedCol.Width > 0)
                {
                    col.Width = new DataGridLength(savedCol.Width, savedCol.WidthUnit);
                }

                if (!string.IsNullOrWhiteSpace(savedCol.DisplayMemberPath))
                {
                    col.DisplayMemberPath = savedCol.DisplayMemberPath;
                }
            }

            // Saved entries that match no generated column are added as new columns, with string
            // as the type when none was saved.
            foreach (var savedCol in saved.Where(s => !columns.Any(c => string.Equals(c.PropertyName, s.PropertyName, StringComparison.OrdinalIgnoreCase))))
            {
                columns.Add(new ColumnDefinition
                {
                    PropertyName = savedCol.PropertyName,
                    Header = savedCol.Header,
                    PropertyType = savedCol.PropertyType ?? typeof(string),
                    DisplayMemberPath = savedCol.DisplayMemberPath,
                    Width = new DataGridLength(savedCol.Width, savedCol.WidthUnit),
                    IsVisible = savedCol.IsVisible,
                    DisplayOrder = savedCol.DisplayOrder,
                    ShowTotal = savedCol.ShowTotal
                });
            }
        }

        private static void ApplyDefaultJsonSettings(List<ColumnDefinition> columns, string settingsKey, Type entityType)
        {
            try
            {
                // Any exception in this block, such as a missing file, bad JSON or a value of the
                // wrong kind, is swallowed. The columns then stay exactly as generated.
                var projectRoot = DatabaseService.GetProjectRootDirectory();
                var jsonPath = Path.Combine(projectRoot, "Config", $"HelpWindow_{settingsKey}_Settings.json");
                // The file name follows the settings key. For key "Customer" it is
                // Config/HelpWindow_Customer_Settings.json.
                if (!File.Exists(jsonPath))
                {
                    return;
                }

                var settings = JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(jsonPath));
                if (settings == null)
                {
                    return;
                }

                // All entries are parsed first and applied together at the end. If one entry fails
                // to parse, none of the defaults are applied.
                var saved = new List<DataGridColumnConfig>();
                foreach (var item in settings)
                {
                    // Entries with no property name are skipped. Missing fields fall back to width
                    // 100 in pixels, order int.MaxValue and visible, and ShowTotal is null when
                    // the field is absent or null.
                    var propName = item.TryGetProperty("PropertyName", out var prop) ? prop.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(propName))
                    {
                        continue;
                    }

                    saved.Add(new DataGridColumnConfig
                    {
                        PropertyName = propName,
                        Header = item.TryGetProperty("Header", out var header) ? header.GetString() ?? propName : propName,
                        Width = item.TryGetProperty("Width", out var width) ? width.GetDouble() : 100,
                        WidthUnit = item.TryGetProperty("WidthUnit", out var unit) ? (DataGridLengthUnitType)unit.GetInt32() : DataGridLengthUnitType.Pixel,
                        DisplayOrder = item.TryGetProperty("DisplayOrder", out var order) ? order.GetInt32() : int.MaxValue,
                        IsVisible = !item.TryGetProperty("IsVisible", out var visible) || visible.GetBoolean(),
                        DisplayMemberPath = item.TryGetProperty("DisplayMemberPath", out var display) ? display.GetString() : null,
                        ShowTotal = item.TryGetProperty("ShowTotal", out var showTotal) && showTotal.ValueKind != JsonValueKind.Null
                            ? showTotal.GetBoolean()
                            : null
                    });
                }

                if (saved.Count > 0)
                {
                    ApplySavedSettings(columns, saved);
                }
            }
            catch
            {
                // ignore corrupted config
            }
        }

        private static void SortByDisplayOrder(List<ColumnDefinition> columns)
        {
            // Orders with lower values come first.
            columns.Sort((a, b) => a.DisplayOrder.CompareTo(b.DisplayOrder));
        }

        /// <summary>
        /// HelpWindow’daki ayar hedefi: göründüğü gibi geçerli sıra, genişlik ve görünürlük.
        /// </summary>
        public static List<DataGridColumnConfig> CaptureGridState(
            DataGrid grid,
            IReadOnlyList<ColumnDefinition> columnDefinitions)
        {
            var result = new List<DataGridColumnConfig>();
            // When several definitions share a header, the first one wins, so duplicate headers do
            // not throw here.
            var byHeader = columnDefinitions
                .GroupBy(c => c.Header, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Two definitions with the same property name, ignoring case, make this throw.
            var byProperty = columnDefinitions.ToDictionary(c => c.PropertyName, c => c, StringComparer.OrdinalIgnoreCase);

            // Walking the grid columns by DisplayIndex gives the order the user sees, not the
            // order in the collection.
            foreach (var gridCol in grid.Columns.OrderBy(c => c.DisplayIndex))
            {
                // A header element whose Uid holds the property name gives an exact match. Plain
                // text headers are matched by header text instead.
                var uid = (gridCol.Header as FrameworkElement)?.Uid;
                ColumnDefinition? definition = null;

                if (!string.IsNullOrWhiteSpace(uid) && byProperty.TryGetValue(uid, out var byUid))
                {
                    definition = byUid;
                }
                else
                {
                    var header = gridCol.Header as string ?? gridCol.Header?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(header) && byHeader.TryGetValue(header, out var byHeaderMatch))
                    {
                        definition = byHeaderMatch;
                    }
                    else
                    {
                        definition = byProperty.Values.FirstOrDefault(c =>
                            string.Equals(c.Header, header, StringComparison.OrdinalIgnoreCase));
                    }
                }

                // Grid columns that match no definition are dropped from the snapshot.
                if (definition == null)
                {
                    continue;
                }

                // Every captured grid column is saved as visible, with its width in pixels. A
                // rendered width of 0 falls back to the definition's width value. A negative
                // DisplayIndex falls back to the current result count.
                result.Add(new DataGridColumnConfig
                {
                    PropertyName = definition.PropertyName,
                    Header = definition.Header,
                    Width = gridCol.ActualWidth > 0 ? gridCol.ActualWidth : definition.Width.Value,
                    WidthUnit = DataGridLengthUnitType.Pixel,
                    DisplayOrder = gridCol.DisplayIndex >= 0 ? gridCol.DisplayIndex : result.Count,
                    IsVisible = true,
                    DisplayMemberPath = definition.DisplayMemberPath,
                    PropertyType = definition.PropertyType,
                    ShowTotal = definition.ShowTotal
                });
            }

            // Hidden definitions are added after the grid columns unless a grid column already
            // covered that property.
            var saveSet = new HashSet<string>(result.Select(c => c.PropertyName), StringComparer.OrdinalIgnoreCase);
            // For example, with three matched grid columns and two hidden definitions whose order
            // is -1, those two get orders 3 and 4. A hidden definition with order 0 or more keeps
            // its own order.
            var nextOrder = result.Count;
            foreach (var hidden in columnDefinitions.Where(c => !c.IsVisible))
            {
                if (!saveSet.Contains(hidden.PropertyName))
                {
                    result.Add(new DataGridColumnConfig
                    {
                        PropertyName = hidden.PropertyName,
                        Header = hidden.Header,
                        Width = hidden.Width.Value,
                        WidthUnit = hidden.Width.UnitType,
                        DisplayOrder = hidden.DisplayOrder >= 0 ? hidden.DisplayOrder : nextOrder++,
                        IsVisible = false,
                        DisplayMemberPath = hidden.DisplayMemberPath,
                        PropertyType = hidden.PropertyType,
                        ShowTotal = hidden.ShowTotal
                    });
                }
            }

            return result;
        }

        private static bool IsNavigationPropertyType(Type type)
        {
            // Plain values such as scalars, strings, dates, GUIDs, enums and byte arrays are never
            // navigations.
            if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid) || type.IsEnum
                || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(byte[]))
            {
                return false;
            }

            // Nullable forms of those value types are excluded as well, for example int? or
            // DateTime?.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                var underlying = Nullable.GetUnderlyingType(type);
                if (underlying != null && (underlying.IsPrimitive || underlying == typeof(decimal) || underlying == typeof(DateTime) || underlying.IsEnum
                    || underlying == typeof(Guid) || underlying == typeof(DateTimeOffset) || underlying == typeof(TimeSpan)))
                {
                    return false;
                }
            }

            // Generic enumerables such as List<Order> are collection navigations and are left out,
            // so only single references remain.
            if (type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
            {
                return false;
            }

            // Any type that reaches this point and is not primitive counts as navigation;
            // DateTimeOffset, TimeSpan and byte arrays are excluded above.
            return type.Namespace?.StartsWith("ObtaVex", StringComparison.Ordinal) == true
                || !type.IsPrimitive;
        }
    }
}
