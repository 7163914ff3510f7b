/*
 * Builds, merges, saves and applies WPF DataGrid column settings for an entity type, and filters
 * rows in memory by typed text. GenerateColumnConfigs reflects over the type's public readable
 * properties to make a default catalog. It sorts them into plain, foreign-key and navigation
 * columns, then patches list and audit columns by name. MergeColumnConfigs lays a user's saved
 * list over that catalog; SaveColumnConfig writes that list to a JSON file per key and
 * LoadColumnConfig reads it back. ApplyColumnsToDataGrid then rebuilds the grid from the merged
 * list, choosing a column kind, binding path and converter for each visible entry, while the Show
 * Total flag is kept in a second JSON file per key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows;
using ObtaVex.Models;
using ObtaVex.Data;
using ObtaVex.Converters;
using System.IO;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Collections;

namespace ObtaVex.Services
{
    /// <summary>
    /// Service for managing DataGrid columns with column picker functionality
    /// </summary>
    public class DataGridService
    {
        /// <summary>
        /// Generate column configs from entity type using reflection
        /// </summary>
        public static List<DataGridColumnConfig> GenerateColumnConfigs<T>(MasterDbContext context = null)
        {
            // Columns are emitted in passes that share one running order counter: plain
            // properties, then foreign keys (each with a resolved name column when it has a
            // navigation partner), then navigations not yet covered, then the list and audit
            // patches. DisplayOrder therefore rises in that sequence.
            var configs = new List<DataGridColumnConfig>();
            var entityType = typeof(T);

            // Write-only properties are dropped here, so no pass below ever sees them.
            var properties = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead)
                .ToList();

            // A foreign key is an int, long or nullable of either whose name ends in "Id" and is
            // not "Id" itself. An int PartyId qualifies; a string or Guid PartyId falls through to
            // the plain pass instead.
            var allFkProperties = properties
                .Where(p => p.Name.EndsWith("Id") && 
                           p.Name != "Id" && 
                           IsForeignKeyProperty(p))
                .ToList();

            // Navigation properties never become plain columns. They appear only as a resolved
            // column beside a paired key or in the later navigation pass, so a navigation with no
            // matching integer Id gets no column.
            var navigationProperties = properties
                .Where(p => IsNavigationProperty(p))
                .ToList();

            // Generic enumerables such as List<T> are set aside here so they stay out of the plain
            // pass; no later pass adds them either.
            var collectionProperties = properties
                .Where(p => IsCollectionProperty(p))
                .ToList();

            var fkNames = new HashSet<string>(allFkProperties.Select(p => p.Name));
            var navNames = new HashSet<string>(navigationProperties.Select(p => p.Name));
            var collectionNames = new HashSet<string>(collectionProperties.Select(p => p.Name));
            // A property lands in the plain pass only when its name is in none of the three sets:
            // key, navigation or collection.
            var regularProperties = properties
                .Where(p => !fkNames.Contains(p.Name) && 
                           !navNames.Contains(p.Name) && 
                           !collectionNames.Contains(p.Name))
                .ToList();

            // Pairs each key with the navigation named by stripping its trailing "Id". For
            // example, CompanyDivisionId pairs with CompanyDivision when that property exists and
            // counts as a navigation.
            var fkNavPairs = new Dictionary<string, PropertyInfo>();
            foreach (var fkProp in allFkProperties)
            {
                // Key names end in "Id" and are not "Id" itself, so at least one character remains
                // after dropping the last two.
                var navName = fkProp.Name.Substring(0, fkProp.Name.Length - 2);
                var navProp = navigationProperties.FirstOrDefault(n => n.Name == navName);
                if (navProp != null)
                {
                    fkNavPairs[fkProp.Name] = navProp;
                }
            }

            int order = 0;
            // GetPropertyOrder ranks well-known names first. OrderBy is stable, so properties of
            // equal rank keep the order in which GetProperties returned them.
            foreach (var prop in regularProperties.OrderBy(p => GetPropertyOrder(p)))
            {
                // Plain columns take width, visibility and filterability from the property's type
                // and name. A property with no setter, or only a private one, is marked read-only.
                var config = new DataGridColumnConfig
                {
                    EntityType = entityType,
                    PropertyName = prop.Name,
                    Header = GetDisplayName(prop),
                    PropertyType = GetPropertyType(prop),
                    DisplayMemberPath = null,
                    Width = GetDefaultWidth(prop),
                    WidthUnit = DataGridLengthUnitType.Pixel,
                    DisplayOrder = order++,
                    IsVisible = ShouldShowProperty(prop),
                    IsFilterable = IsFilterableProperty(prop),
                    IsReadOnly = prop.SetMethod == null || prop.SetMethod.IsPrivate
                };
                configs.Add(config);
            }

            // Each key yields either two columns (a resolved name column followed by its hidden
            // raw Id) or, with no navigation partner, only the hidden Id. Both forms of the Id
            // column are read-only, 80 pixels wide and filterable.
            foreach (var fkProp in allFkProperties.OrderBy(p => GetPropertyOrder(p)))
            {
                if (fkNavPairs.TryGetValue(fkProp.Name, out var navProp))
                {
                    // Falls back to "Name" when the navigation type offers none of Name, Prefix
                    // (for DocumentSeries), Code or Title, so the binding path is never null here.
                    var displayMember = GetNavDisplayMember(navProp.PropertyType) ?? "Name";
                    // The resolved column uses the navigation's name as PropertyName and string as
                    // its type. CreateColumn then binds it as Navigation.Member, e.g. "Party.Name"
                    // with the header "Party Name".
                    var resolvedConfig = new DataGridColumnConfig
                    {
                        EntityType = entityType,
                        PropertyName = navProp.Name,
                        Header = GetFkDisplayName(navProp.Name, displayMember),
                        PropertyType = typeof(string),
                        DisplayMemberPath = displayMember,
                        Width = 150,
                        WidthUnit = DataGridLengthUnitType.Pixel,
                        DisplayOrder = order++,
                        IsVisible = ShouldShowFkResolvedProperty(fkProp.Name),
                        IsFilterable = true,
                        IsReadOnly = true
                    };
                    configs.Add(resolvedConfig);

                    var idConfig = new DataGridColumnConfig
                    {
                        EntityType = entityType,
                        PropertyName = fkProp.Name,
                        Header = GetDisplayName(fkProp),
                        PropertyType = GetPropertyType(fkProp),
                        DisplayMemberPath = null,
                        Width = 80,
                        WidthUnit = DataGridLengthUnitType.Pixel,
                        DisplayOrder = order++,
                        IsVisible = false,
                        IsFilterable = true,
                        IsReadOnly = true
                    };
                    configs.Add(idConfig);
                }
                else
                {
                    var idConfig = new DataGridColumnConfig
                    {
                        EntityType = entityType,
                        PropertyName = fkProp.Name,
                        Header = GetDisplayName(fkProp),
                        PropertyType = GetPropertyType(fkProp),
                        DisplayMemberPath = null,
                        Width = 80,
                        WidthUnit = DataGridLengthUnitType.Pixel,
                        DisplayOrder = order++,
                        IsVisible = false,
                        IsFilterable = true,
                        IsReadOnly = true
                    };
                    configs.Add(idConfig);
                }
            }

            // Covers a navigation whose Id partner is not among the key names gathered above but
            // which HasForeignKeyIdProperty still finds as int or int?. A navigation type with no
            // Name, Prefix, Code or Title yields nothing here.
            foreach (var navProp in navigationProperties.OrderBy(p => GetPropertyOrder(p)))
            {
                var fkIdName = navProp.Name + "Id";
                
                if (!fkNames.Contains(fkIdName))
                {
                    if (HasForeignKeyIdProperty(entityType, navProp))
                    {
                        var displayMember = GetNavDisplayMember(navProp.PropertyType);
                        if (displayMember != null)
                        {
                            var config = new DataGridColumnConfig
                            {
                                EntityType = entityType,
                                PropertyName = navProp.Name,
                                Header = GetDisplayName(navProp),
                                PropertyType = typeof(string),
                                DisplayMemberPath = displayMember,
                                Width = 150,
                                WidthUnit = DataGridLengthUnitType.Pixel,
                                DisplayOrder = order++,
                                IsVisible = ShouldShowProperty(navProp),
                                IsFilterable = true,
                                IsReadOnly = true
                            };
                            configs.Add(config);
                        }
                    }
                }
            }

            // The patch steps run last and find columns by case-insensitive name. They adjust
            // whatever the passes above produced and append any new columns after all the others.
            AppendTransactionListColumns(entityType, configs);
            AppendDocumentAuditColumns(entityType, configs);

            return configs;
        }

        /// <summary>
        /// Lays the saved list over the current catalog. Saved entries keep their saved order and
        /// take the catalog's property facts; saved entries unknown to the catalog are kept as
        /// copies; catalog columns never saved are appended. A null or empty saved list returns the
        /// catalog instance itself, not a copy.
        /// </summary>
        public static List<DataGridColumnConfig> MergeColumnConfigs(
            List<DataGridColumnConfig> catalog,
            List<DataGridColumnConfig> saved)
        {
            if (saved == null || saved.Count == 0)
            {
                return catalog;
            }

            // Catalog names must be unique ignoring case, or ToDictionary throws; saved names are
            // matched against them ignoring case as well.
            var catalogByName = catalog.ToDictionary(
                c => c.PropertyName,
                StringComparer.OrdinalIgnoreCase);

            var merged = new List<DataGridColumnConfig>();
            // Example: a catalog of A(0), B(1), C(2) and a saved list of C(0), A(1) give C(0) and
            // A(1), then B renumbered to 2.
            foreach (var savedConfig in saved.OrderBy(c => c.DisplayOrder))
            {
                if (catalogByName.TryGetValue(savedConfig.PropertyName, out var catalogConfig))
                {
                    merged.Add(MergeColumnConfig(catalogConfig, savedConfig));
                    // Removing the match means a second saved entry with the same name is copied
                    // as an unknown column. Whatever remains in the dictionary is exactly the
                    // catalog columns that were never saved.
                    catalogByName.Remove(savedConfig.PropertyName);
                }
                else
                {
                    merged.Add(CloneColumnConfig(savedConfig));
                }
            }

            // Leftover columns are numbered from the merged count, not from the highest saved
            // order. With saved orders 5 and 9, the first leftover gets 2.
            var remainingOrder = merged.Count;
            foreach (var catalogConfig in catalogByName.Values.OrderBy(c => c.DisplayOrder))
            {
                var clone = CloneColumnConfig(catalogConfig);
                clone.DisplayOrder = remainingOrder++;
                merged.Add(clone);
            }

            return merged;
        }

        /// <summary>
        /// EntityType, PropertyName and IsReadOnly come from the catalog alone, while PropertyType
        /// and DisplayMemberPath fall back to the saved values only when the catalog's are null.
        /// Header (unless blank), Width (if positive), unit, order, visibility and filterability
        /// come from the saved entry. ShowTotal is nullable, so a saved null defers to the
        /// catalog's value.
        /// </summary>
        private static DataGridColumnConfig MergeColumnConfig(
            DataGridColumnConfig catalog,
            DataGridColumnConfig saved)
        {
            return new DataGridColumnConfig
            {
                EntityType = catalog.EntityType,
                PropertyName = catalog.PropertyName,
                Header = string.IsNullOrWhiteSpace(saved.Header) ? catalog.Header : saved.Header,
                PropertyType = catalog.PropertyType ?? saved.PropertyType,
                DisplayMemberPath = catalog.DisplayMemberPath ?? saved.DisplayMemberPath,
                Width = saved.Width > 0 ? saved.Width : catalog.Width,
                WidthUnit = saved.WidthUnit,
                DisplayOrder = saved.DisplayOrder,
                IsVisible = saved.IsVisible,
                IsFilterable = saved.IsFilterable,
                IsReadOnly = catalog.IsReadOnly,
                ShowTotal = saved.ShowTotal ?? catalog.ShowTotal
            };
        }

        /// <summary>
        /// Copies field by field so every merged entry is a new object, separate from the entries
        /// in the lists passed in.
        /// </summary>
        private static DataGridColumnConfig CloneColumnConfig(DataGridColumnConfig source)
        {
            return new DataGridColumnConfig
            {
                EntityType = source.EntityType,
                PropertyName = source.PropertyName,
                Header = source.Header,
                PropertyType = source.PropertyType,
                DisplayMemberPath = source.DisplayMemberPath,
                Width = source.Width,
                WidthUnit = source.WidthUnit,
                DisplayOrder = source.DisplayOrder,
                IsVisible = source.IsVisible,
                IsFilterable = source.IsFilterable,
                IsReadOnly = source.IsReadOnly,
                ShowTotal = source.ShowTotal
            };
        }

        /// <summary>
        /// Settled is forced visible and read-only at 72 pixels whenever it is present. The
        /// Party-derived columns, DispatchThrough and the DocumentSeries and FinancialYear headers
        /// are handled only when the entity has a public Party property whose type is exactly
        /// Party.
        /// </summary>
        private static void AppendTransactionListColumns(Type entityType, List<DataGridColumnConfig> configs)
        {
            var settledColumn = configs.FirstOrDefault(c =>
                string.Equals(c.PropertyName, "Settled", StringComparison.OrdinalIgnoreCase));
            if (settledColumn != null)
            {
                settledColumn.Header = "Settled";
                settledColumn.Width = 72;
                settledColumn.WidthUnit = DataGridLengthUnitType.Pixel;
                settledColumn.IsVisible = true;
                settledColumn.IsReadOnly = true;
            }

            var partyProperty = entityType.GetProperty("Party", BindingFlags.Public | BindingFlags.Instance);
            // Returning here also skips the DocumentSeries and FinancialYear adjustments further
            // down, so those columns keep their generated header and path.
            if (partyProperty == null || partyProperty.PropertyType != typeof(Party))
            {
                return;
            }

            // These three entries leave EntityType unset and get bound by CreateColumn as paths
            // such as "Party.City.Name". All three start hidden, so a user must switch them on.
            AddListColumnIfMissing(configs, new DataGridColumnConfig
            {
                PropertyName = "Party.City",
                Header = "City",
                PropertyType = typeof(string),
                DisplayMemberPath = "Name",
                Width = 110,
                WidthUnit = DataGridLengthUnitType.Pixel,
                IsVisible = false,
                IsFilterable = true,
                IsReadOnly = true
            });

            AddListColumnIfMissing(configs, new DataGridColumnConfig
            {
                PropertyName = "Party.Area",
                Header = "Area",
                PropertyType = typeof(string),
                DisplayMemberPath = "Name",
                Width = 110,
                WidthUnit = DataGridLengthUnitType.Pixel,
                IsVisible = false,
                IsFilterable = true,
                IsReadOnly = true
            });

            AddListColumnIfMissing(configs, new DataGridColumnConfig
            {
                PropertyName = "Party.Root",
                Header = "Route",
                PropertyType = typeof(string),
                DisplayMemberPath = "Name",
                Width = 110,
                WidthUnit = DataGridLengthUnitType.Pixel,
                IsVisible = false,
                IsFilterable = true,
                IsReadOnly = true
            });

            // DispatchThrough has no DisplayMemberPath, so it binds directly, and it is typed
            // string here whatever the property's real type is.
            if (entityType.GetProperty("DispatchThrough", BindingFlags.Public | BindingFlags.Instance) != null)
            {
                AddListColumnIfMissing(configs, new DataGridColumnConfig
                {
                    PropertyName = "DispatchThrough",
                    Header = "Dispatch Through",
                    PropertyType = typeof(string),
                    Width = 140,
                    WidthUnit = DataGridLengthUnitType.Pixel,
                    IsVisible = false,
                    IsFilterable = true,
                    IsReadOnly = true
                });
            }

            // The DocumentSeries column, when present, has its path overridden to Prefix even if
            // the paired pass chose Name because the type has a Name property.
            var seriesColumn = configs.FirstOrDefault(c =>
                string.Equals(c.PropertyName, "DocumentSeries", StringComparison.OrdinalIgnoreCase));
            if (seriesColumn != null)
            {
                seriesColumn.Header = "Document Series";
                seriesColumn.DisplayMemberPath = "Prefix";
            }

            var fyColumn = configs.FirstOrDefault(c =>
                string.Equals(c.PropertyName, "FinancialYear", StringComparison.OrdinalIgnoreCase));
            if (fyColumn != null)
            {
                fyColumn.Header = "Financial Year";
            }
        }

        /// <summary>
        /// Runs only for entities exposing a public PrintCount property. It then adds or reshapes
        /// the five audit columns in a fixed order and hides the two user Id columns.
        /// </summary>
        private static void AppendDocumentAuditColumns(Type entityType, List<DataGridColumnConfig> configs)
        {
            if (entityType.GetProperty("PrintCount", BindingFlags.Public | BindingFlags.Instance) == null)
            {
                return;
            }

            ConfigureAuditColumn(configs, "PrintCount", "P", typeof(int), 40, visible: true);
            ConfigureAuditColumn(configs, "ModifyCount", "M", typeof(int), 40, visible: true);
            // ModifiedDate is forced visible here although ShouldShowProperty lists it as hidden
            // by default; CreatedByUsername is forced hidden.
            ConfigureAuditColumn(configs, "ModifiedDate", "Last Modified", typeof(DateTime?), 140, visible: true);
            ConfigureAuditColumn(configs, "LastModifiedByUsername", "User", typeof(string), 110, visible: true);
            ConfigureAuditColumn(configs, "CreatedByUsername", "Created By", typeof(string), 110, visible: false);

            // These two columns are hidden only if they already exist; nothing is added for them.
            foreach (var hidden in new[] { "CreatedByUserId", "LastModifiedByUserId" })
            {
                var column = configs.FirstOrDefault(c =>
                    string.Equals(c.PropertyName, hidden, StringComparison.OrdinalIgnoreCase));
                if (column != null)
                {
                    column.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Adds the column at the end when it is missing. Otherwise it forces the header,
        /// visibility and read-only flag, and only ever widens: an int column at its 100-pixel
        /// default stays 100 against a 40 minimum, while a 30-pixel column becomes 40.
        /// </summary>
        private static void ConfigureAuditColumn(
            List<DataGridColumnConfig> configs,
            string propertyName,
            string header,
            Type propertyType,
            double width,
            bool visible)
        {
            var column = configs.FirstOrDefault(c =>
                string.Equals(c.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));
            if (column == null)
            {
                AddListColumnIfMissing(configs, new DataGridColumnConfig
                {
                    PropertyName = propertyName,
                    Header = header,
                    PropertyType = propertyType,
                    Width = width,
                    WidthUnit = DataGridLengthUnitType.Pixel,
                    IsVisible = visible,
                    IsFilterable = true,
                    IsReadOnly = true
                });
                return;
            }

            column.Header = header;
            column.IsVisible = visible;
            column.IsReadOnly = true;
            if (column.Width < width)
            {
                column.Width = width;
            }
        }

        /// <summary>
        /// A name already present, compared ignoring case, is left alone, so calling this twice for
        /// the same name adds one column. The new column's order equals the list length, placing it
        /// after entries numbered 0 to n-1.
        /// </summary>
        private static void AddListColumnIfMissing(List<DataGridColumnConfig> configs, DataGridColumnConfig column)
        {
            if (configs.Any(c => string.Equals(c.PropertyName, column.PropertyName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            column.DisplayOrder = configs.Count;
            configs.Add(column);
        }

        /// <summary>
        /// Check if property is a foreign key (ends with Id)
        /// </summary>
        private static bool IsForeignKeyProperty(PropertyInfo property)
        {
            // Repeats the caller's name test so the method holds on its own. Only int, long and
            // their nullables count as keys.
            if (!property.Name.EndsWith("Id") || property.Name == "Id")
                return false;

            var propType = property.PropertyType;
            return propType == typeof(int) || propType == typeof(int?) ||
                   propType == typeof(long) || propType == typeof(long?);
        }

        /// <summary>
        /// Check if property is a collection (List, ICollection, etc.)
        /// </summary>
        private static bool IsCollectionProperty(PropertyInfo property)
        {
            var propType = property.PropertyType;
            // Only generic types that implement IEnumerable count, so List<T> and ICollection<T>
            // do and arrays do not.
            if (propType == typeof(string)) return false;
            return propType.IsGenericType && 
                   typeof(System.Collections.IEnumerable).IsAssignableFrom(propType);
        }

        /// <summary>
        /// Determine the best display member ("Name", "Prefix", "Code", "Title") for a navigation property type.
        /// </summary>
        private static string? GetNavDisplayMember(Type navType)
        {
            // Unwraps Nullable<T> so a struct navigation type is probed for members directly.
            if (navType.IsGenericType && navType.GetGenericTypeDefinition() == typeof(Nullable<>))
                navType = Nullable.GetUnderlyingType(navType) ?? navType;

            // Members are chosen in priority order: a Name property wins, then a type named
            // DocumentSeries uses Prefix, then Code, then Title. Null means no usable member; the
            // key pass then substitutes "Name", while the navigation pass adds no column.
            if (navType.GetProperty("Name") != null) return "Name";
            if (navType.Name == "DocumentSeries") return "Prefix";
            if (navType.GetProperty("Code") != null) return "Code";
            if (navType.GetProperty("Title") != null) return "Title";
            return null;
        }

        /// <summary>
        /// Create a user-friendly display header from a navigation property name + display member.
        /// E.g. navName="Party", displayMember="Name" → "Party Name"
        /// </summary>
        private static string GetFkDisplayName(string navigationPropertyName, string displayMember)
        {
            // Inserts a space before every capital and trims the leading one: "CompanyDivision"
            // with "Name" gives "Company Division Name". Runs of capitals split letter by letter,
            // so "GSTRate" would read "G S T Rate".
            var navDisplay = System.Text.RegularExpressions.Regex.Replace(
                navigationPropertyName,
                @"([A-Z])",
                " $1",
                System.Text.RegularExpressions.RegexOptions.Compiled).Trim();
            return $"{navDisplay} {displayMember}";
        }

        /// <summary>
        /// Decide whether the resolved-name column (e.g. "Party Name") should be shown by default.
        /// </summary>
        private static bool ShouldShowFkResolvedProperty(string fkPropertyName)
        {
            // Matched ignoring case. A key not listed here still gets its resolved column, but
            // hidden.
            var essentialFkNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "PartyId", "SalesmanId", "StateId", "CityId", "CategoryId",
                "AreaId", "CompanyId", "CompanyDivisionId", "ItemGroupId"
            };
            return essentialFkNames.Contains(fkPropertyName);
        }

        /// <summary>
        /// Apply selected columns to DataGrid
        /// </summary>
        public static void ApplyColumnsToDataGrid(DataGrid dataGrid, List<DataGridColumnConfig> configs, object? itemsSource = null)
        {
            // The grid's existing columns are cleared and rebuilt. The serial number column always
            // comes first and is not part of the config list.
            dataGrid.Columns.Clear();

            var srNoColumn = new System.Windows.Controls.DataGridTemplateColumn
            {
                Header = "SRNO",
                Width = new System.Windows.Controls.DataGridLength(60, System.Windows.Controls.DataGridLengthUnitType.Pixel),
                IsReadOnly = true
            };

            // The cell is a centred TextBlock named SRNOCell, with no binding set on it here.
            var cellTemplate = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            cellTemplate.SetValue(System.Windows.Controls.TextBlock.HorizontalAlignmentProperty, 
                System.Windows.HorizontalAlignment.Center);
            cellTemplate.SetValue(System.Windows.Controls.TextBlock.VerticalAlignmentProperty, 
                System.Windows.VerticalAlignment.Center);
            cellTemplate.SetValue(System.Windows.FrameworkElement.NameProperty, "SRNOCell");

            var template = new System.Windows.DataTemplate();
            template.VisualTree = cellTemplate;

            srNoColumn.CellTemplate = template;
            dataGrid.Columns.Add(srNoColumn);

            // Hidden entries are skipped entirely rather than added collapsed, so showing one
            // takes another call with an updated list.
            var visibleConfigs = configs
                .Where(c => c.IsVisible)
                .OrderBy(c => c.DisplayOrder)
                .ToList();

            foreach (var config in visibleConfigs)
            {
                // An entry with a null PropertyType, such as a saved type name that could not be
                // resolved, produces no column.
                var column = CreateColumn(config);
                if (column == null) continue;

                // Every column is fixed in pixels and forced read-only, whatever the config's unit
                // or IsReadOnly says.
                column.Width = new DataGridLength(PixelWidth(config), DataGridLengthUnitType.Pixel);
                column.Header = config.Header;
                column.IsReadOnly = true;

                var headerText = config.Header ?? "";
                // The minimum width gives about 8 pixels per header character plus 20, with a
                // floor of 50: "Amount" gives 68 and "P" gives 50.
                column.MinWidth = Math.Max(50, headerText.Length * 8 + 20);
                
                dataGrid.Columns.Add(column);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: no type, bool, display path, enum,
        /// date, then a plain text column. Path-bound columns are typed string, so testing the path
        /// before the type keeps them from binding to the navigation object itself.
        /// </summary>
        private static DataGridColumn? CreateColumn(DataGridColumnConfig config)
        {
            if (config.PropertyType == null) return null;

            // Both bool and bool? are tested because patch-added and file-loaded configs keep the
            // type they were given, while generated ones are already unwrapped.
            if (config.PropertyType == typeof(bool) || config.PropertyType == typeof(bool?))
            {
                return new DataGridCheckBoxColumn
                {
                    Binding = new Binding(config.PropertyName)
                };
            }

            if (config.DisplayMemberPath != null)
            {
                var textColumn = new DataGridTextColumn
                {
                    Binding = new Binding($"{config.PropertyName}.{config.DisplayMemberPath}")
                };
                GridColumnAlignmentHelper.ApplyToTextColumn(textColumn, typeof(string), config.PropertyName);
                return textColumn;
            }

            if (config.PropertyType.IsEnum)
            {
                var textColumn = new DataGridTextColumn
                {
                    Binding = new Binding(config.PropertyName)
                };
                GridColumnAlignmentHelper.ApplyToTextColumn(textColumn, typeof(string), config.PropertyName);
                return textColumn;
            }

            if (config.PropertyType == typeof(DateTime) || config.PropertyType == typeof(DateTime?))
            {
                Binding dateBinding;
                // Expiry properties display through a converter instead of a date format. Other
                // dates show the day only, plus the time for the names IsDateTimeWithClock lists.
                if (ExpiryDateService.IsExpiryProperty(config.PropertyName))
                {
                    dateBinding = new Binding(config.PropertyName)
                    {
                        Converter = ExpiryDateDisplayConverter.Instance
                    };
                }
                else
                {
                    var columnFormat = IsDateTimeWithClock(config.PropertyName)
                        ? "dd/MM/yyyy HH:mm"
                        : "dd/MM/yyyy";

                    dateBinding = new Binding(config.PropertyName)
                    {
                        StringFormat = columnFormat
                    };
                }

                var textColumn = new DataGridTextColumn
                {
                    Binding = dateBinding
                };
                GridColumnAlignmentHelper.ApplyToTextColumn(textColumn, typeof(string), config.PropertyName);
                return textColumn;
            }

            // Any other type falls through to a text column. Its alignment follows the real
            // property type, and the helper also receives the balance-column flag for this name.
            var standardColumn = new DataGridTextColumn
            {
                Binding = CreatePropertyBinding(config)
            };
            GridColumnAlignmentHelper.ApplyToTextColumn(
                standardColumn,
                config.PropertyType,
                config.PropertyName,
                HelpWindowDisplayHelper.IsBalanceColumnBold(config.PropertyName));

            return standardColumn;
        }

        /// <summary>
        /// Create the binding for a plain property column, choosing a display converter where one applies
        /// </summary>
        private static Binding CreatePropertyBinding(DataGridColumnConfig config)
        {
            // The first matching rule wins: the ledger balance converter, then the quantity
            // converter (for decimal, double or int only), then the expiry converter. A quantity
            // name on a string property falls through to the later checks.
            if (MasterDisplayFormatService.IsLedgerBalanceProperty(config.PropertyName))
            {
                return new Binding(config.PropertyName)
                {
                    Converter = LedgerBalanceDrCrConverter.Instance
                };
            }

            if (QtyDecimalPolicy.IsEnteredQtyOrFree(config.PropertyName))
            {
                var type = config.PropertyType;
                if (type != null &&
                    (type == typeof(decimal) || type == typeof(decimal?) ||
                     type == typeof(double) || type == typeof(double?) ||
                     type == typeof(int) || type == typeof(int?)))
                {
                    return new Binding(config.PropertyName)
                    {
                        Converter = QtyDisplayConverter.Instance
                    };
                }
            }

            if (ExpiryDateService.IsExpiryProperty(config.PropertyName))
            {
                return new Binding(config.PropertyName)
                {
                    Converter = ExpiryDateDisplayConverter.Instance
                };
            }

            return new Binding(config.PropertyName);
        }

        /// <summary>
        /// Get display name from PropertyInfo using DisplayAttribute
        /// </summary>
        private static string GetDisplayName(PropertyInfo property)
        {
            // A non-empty Display(Name) attribute wins outright, and navigations keep their raw
            // name. Anything else gets a space before each capital, so "NetTotal" becomes "Net
            // Total" and "GSTAmount" becomes "G S T Amount".
            var displayAttr = property.GetCustomAttribute<DisplayAttribute>();
            if (displayAttr != null && !string.IsNullOrEmpty(displayAttr.Name))
                return displayAttr.Name;

            var name = property.Name;
            
            if (IsNavigationProperty(property))
                return name;
            
            return Regex.Replace(name, @"([A-Z])", " $1", RegexOptions.Compiled).Trim();
        }

        /// <summary>
        /// Get property type (unwrap nullable if needed)
        /// </summary>
        private static Type GetPropertyType(PropertyInfo property)
        {
            // Unwraps Nullable<T>, so callers see int rather than int? and need only test the
            // plain type.
            var propType = property.PropertyType;
            
            if (propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                return Nullable.GetUnderlyingType(propType)!;
            }
            
            return propType;
        }

        /// <summary>
        /// Get display member path for navigation properties
        /// </summary>
        private static string? GetDisplayMemberPath(PropertyInfo property)
        {
            if (!IsNavigationProperty(property))
                return null;

            var navType = GetPropertyType(property);
            if (navType == null)
                return null;

            if (navType.GetProperty("Name") != null)
                return "Name";

            if (navType.GetProperty("Code") != null)
                return "Code";

            return null;
        }

        /// <summary>
        /// Check if property is a navigation property (class type, not primitive)
        /// </summary>
        private static bool IsNavigationProperty(PropertyInfo property)
        {
            // Returns false for primitives, string, decimal, DateTime, Guid, enums, nullables of
            // those and generic enumerables. Every other type counts as a navigation, including
            // classes, other structs such as TimeSpan, and non-generic arrays.
            var propType = property.PropertyType;
            
            if (propType.IsPrimitive || propType == typeof(string) || 
                propType == typeof(decimal) || propType == typeof(DateTime) ||
                propType == typeof(Guid) || propType.IsEnum)
                return false;

            if (propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                var underlyingType = Nullable.GetUnderlyingType(propType);
                if (underlyingType != null && 
                    (underlyingType.IsPrimitive || underlyingType == typeof(decimal) || 
                     underlyingType == typeof(DateTime) || underlyingType == typeof(Guid) ||
                     underlyingType.IsEnum))
                {
                    return false;
                }
            }

            if (propType.IsGenericType && 
                typeof(System.Collections.IEnumerable).IsAssignableFrom(propType))
                return false;
                
            return !propType.IsPrimitive && propType != typeof(string) && 
                   propType != typeof(decimal) && propType != typeof(DateTime) &&
                   propType != typeof(Guid) && !propType.IsEnum;
        }

        /// <summary>
        /// Check if navigation property has a corresponding FK ID property
        /// </summary>
        private static bool HasForeignKeyIdProperty(Type entityType, PropertyInfo navProperty)
        {
            // Only int or int? keys count here, unlike IsForeignKeyProperty, which also accepts
            // long.
            var fkIdName = navProperty.Name + "Id";
            var fkProperty = entityType.GetProperty(fkIdName, BindingFlags.Public | BindingFlags.Instance);
            return fkProperty != null && 
                   (fkProperty.PropertyType == typeof(int) || fkProperty.PropertyType == typeof(int?));
        }

        /// <summary>
        /// Get default column width based on property type
        /// </summary>
        private static double GetDefaultWidth(PropertyInfo property)
        {
            // Widths by type: bool 80, int 100, decimal or double 120, date 150, navigation 150,
            // anything else 100. Strings get 8 pixels per MaxLength character capped at 300, or
            // 200 without the attribute; MaxLength 20 gives 160 and 50 gives 300.
            var type = GetPropertyType(property);
            if (type == null) return 100;

            if (type == typeof(bool) || type == typeof(bool?)) return 80;
            if (type == typeof(int) || type == typeof(int?)) return 100;
            if (type == typeof(decimal) || type == typeof(decimal?) || 
                type == typeof(double) || type == typeof(double?)) return 120;
            if (type == typeof(DateTime) || type == typeof(DateTime?)) return 150;
            if (type == typeof(string))
            {
                var maxLenAttr = property.GetCustomAttribute<MaxLengthAttribute>();
                if (maxLenAttr != null)
                    return Math.Min(maxLenAttr.Length * 8, 300);
                return 200;
            }

            if (IsNavigationProperty(property))
                return 150;

            return 100;
        }

        /// <summary>
        /// A positive pixel width is used as is. Otherwise any stored number of 40 or more is still
        /// taken as pixels and anything smaller becomes 120, so a star width of 1 gives 120 and a
        /// pixel width of 0 gives 120.
        /// </summary>
        private static double PixelWidth(DataGridColumnConfig config)
        {
            if (config.WidthUnit == DataGridLengthUnitType.Pixel && config.Width > 0)
                return config.Width;
            return config.Width >= 40 ? config.Width : 120;
        }

        /// <summary>
        /// Determine default visibility for a property
        /// </summary>
        private static bool ShouldShowProperty(PropertyInfo property)
        {
            // Rules apply in order and the first match decides, so an essential name stays visible
            // even if a later rule would hide it.
            var name = property.Name;

            var essentialNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Id", "Code", "Name", "ItemName", "InvoiceNo", "VoucherNo", "NoteNo", "OrderNo",
                "ChallanNo", "NetTotal", "Amount", "SubTotal", "GSTAmount",
                "IsActive", "Pack", "BatchNo", "ExpiryDate", "MRP",
                "PrintCount", "ModifyCount", "LastModifiedByUsername", "Settled"
            };
            if (essentialNames.Contains(name))
                return true;

            if (OptionalGridFieldDefaults.IsHiddenByDefault(name))
                return false;

            // Names ending in "Date" are shown, except four that merely skip this rule and fall
            // through. CreatedDate and ModifiedDate then hit the hidden list, while OrderDate and
            // ChallanDate end up visible unless OptionalGridFieldDefaults hid them earlier.
            if (name.EndsWith("Date") && name != "CreatedDate" && name != "ModifiedDate" && 
                name != "OrderDate" && name != "ChallanDate")
                return true;

            var hiddenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "CreatedDate", "ModifiedDate", "CreatedByUsername", "CreatedByUserId", "LastModifiedByUserId",
                "OpeningQty", "ReceivedQty", "DespatchedQty", "OpeningBalance",
                "TotalDebit", "TotalCredit", "FinancialYearId", "DocumentSeriesId"
            };
            if (hiddenNames.Contains(name)) 
                return false;

            // Any remaining name ending in Id is hidden, including non-key ids such as a Guid
            // column that went through the plain pass.
            if (name.EndsWith("Id") && name != "Id")
                return false;

            return true;
        }

        /// <summary>
        /// Matched ignoring case. These names get "dd/MM/yyyy HH:mm" in CreateColumn, while other
        /// dates get "dd/MM/yyyy".
        /// </summary>
        private static bool IsDateTimeWithClock(string propertyName)
        {
            return string.Equals(propertyName, "ModifiedDate", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(propertyName, "CreatedDate", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(propertyName, "LastLogin", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(propertyName, "OccurredAt", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Check if property is filterable
        /// </summary>
        private static bool IsFilterableProperty(PropertyInfo property)
        {
            // The type is already unwrapped, so only string, int, decimal, DateTime and bool are
            // filterable; long, double, enums and navigations are not.
            var type = GetPropertyType(property);
            if (type == null) return false;

            return type == typeof(string) || type == typeof(int) || type == typeof(int?) ||
                   type == typeof(decimal) || type == typeof(decimal?) || type == typeof(DateTime) ||
                   type == typeof(DateTime?) || type == typeof(bool) || type == typeof(bool?);
        }

        /// <summary>
        /// Get property order for display (lower = earlier)
        /// </summary>
        private static int GetPropertyOrder(PropertyInfo property)
        {
            // Names compare case-sensitively here, unlike the visibility sets. Lower ranks sort
            // first: Id 0, Code 1, names 2, document numbers 3, other dates 4, totals 5, tax and
            // discount 6, unknown 100, keys 200, ClosingBalance 997, IsActive 998, created and
            // modified dates 999.
            var name = property.Name;
            
            if (name == "Id") return 0;
            if (name == "Code") return 1;
            if (name == "Name" || name == "ItemName") return 2;
            if (name == "InvoiceNo" || name == "VoucherNo" || name == "NoteNo" || 
                name == "OrderNo" || name == "ChallanNo") return 3;
            if (name.EndsWith("Date") && name != "CreatedDate" && name != "ModifiedDate") return 4;
            if (name == "NetTotal" || name == "Amount" || name == "SubTotal") return 5;
            if (name == "GSTAmount" || name == "Discount") return 6;
            if (name == "IsActive") return 998;
            if (name == "ClosingBalance") return 997;
            if (name == "CreatedDate" || name == "ModifiedDate") return 999;
            if (name.EndsWith("Id") && name != "Id") return 200;
            
            return 100;
        }

        /// <summary>
        /// Apply in-memory filtering based on filter values dictionary
        /// </summary>
        public static IEnumerable<T> ApplyFilter<T>(IEnumerable<T> source, Dictionary<string, string>? filters)
        {
            // Filters combine with AND and run lazily: the chained Where clauses execute only when
            // the result is enumerated. A blank filter value is skipped.
            if (filters == null || filters.Count == 0)
                return source;

            var filtered = source;

            foreach (var filter in filters)
            {
                if (string.IsNullOrWhiteSpace(filter.Value))
                    continue;

                // The filter text is trimmed and lowered once. Row values are lowered per row with
                // ToLower, both under the current culture.
                var filterValue = filter.Value.Trim().ToLower();
                var propertyName = filter.Key;

                filtered = filtered.Where(item =>
                {
                    // The property lookup ignores case. An unknown name lets every row through
                    // instead of emptying the result.
                    var property = typeof(T).GetProperty(propertyName, 
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    
                    if (property == null)
                        return true;

                    var value = property.GetValue(item);
                    // A null cell fails any non-blank filter, so rows with empty values drop out.
                    if (value == null)
                        return false;

                    var propType = GetPropertyType(property);

                    if (propType == typeof(string))
                    {
                        // Strings match as substrings, so "ram" matches "Ramesh".
                        return value.ToString()?.ToLower().Contains(filterValue) ?? false;
                    }
                    else if (propType == typeof(int) || propType == typeof(int?))
                    {
                        // Integers match exactly when the text parses, so "12" does not match 123.
                        // Text that does not parse falls through to the substring test at the end.
                        if (int.TryParse(filterValue, out int intValue))
                        {
                            return value is int val && val == intValue;
                        }
                    }
                    else if (propType == typeof(bool) || propType == typeof(bool?))
                    {
                        // Booleans compare only when the text is "true" or "false"; any other text
                        // falls through to a substring test against "true" or "false".
                        if (bool.TryParse(filterValue, out bool boolValue))
                        {
                            return value is bool val && val == boolValue;
                        }
                    }
                    else if (IsNavigationProperty(property))
                    {
                        var navType = GetPropertyType(property);
                        if (navType != null)
                        {
                            // A related object is matched on its Name, or else its Code. With
                            // neither, the final ToString test applies to the object itself.
                            var displayProp = navType.GetProperty("Name") ?? navType.GetProperty("Code");
                            if (displayProp != null)
                            {
                                return displayProp.GetValue(value)?.ToString()?.ToLower().Contains(filterValue) ?? false;
                            }
                        }
                    }

                    // Everything else, such as decimals and dates, matches as a substring of its
                    // current-culture ToString text.
                    return value.ToString()?.ToLower().Contains(filterValue) ?? false;
                });
            }

            return filtered;
        }

        /// <summary>
        /// Save "Show Total" setting to file
        /// </summary>
        public static void SaveShowTotals(bool showTotals, string storageKey)
        {
            try
            {
                // The flag lives in {storageKey}_Settings.json, apart from the columns file, and
                // the folder is created on first save.
                var configPath = AppPaths.GetApplicationConfigFile($"{storageKey}_Settings.json");
                var directory = Path.GetDirectoryName(configPath);
                
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var settings = new { ShowTotals = showTotals };
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                
                // Any exception is swallowed, so after a failed write the previous file, or no
                // file, remains and the caller is not told.
                File.WriteAllText(configPath, json);
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Load "Show Total" setting from file
        /// </summary>
        public static bool LoadShowTotals(string storageKey, bool defaultValue = true)
        {
            try
            {
                var configPath = AppPaths.GetApplicationConfigFile($"{storageKey}_Settings.json");
                // A missing file, a missing ShowTotals member, a non-boolean value or unreadable
                // JSON all end with defaultValue being returned.
                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath);
                    var settings = JsonSerializer.Deserialize<JsonElement>(json);
                    
                    if (settings.TryGetProperty("ShowTotals", out var showTotalsElement))
                    {
                        return showTotalsElement.GetBoolean();
                    }
                }
            }
            catch
            {
            }
            return defaultValue;
        }

        /// <summary>
        /// Save column configurations to file
        /// </summary>
        public static void SaveColumnConfig<T>(List<DataGridColumnConfig> configs, string storageKey)
        {
            try
            {
                // Only these fields are written: EntityType is dropped, and the type is stored by
                // full name for LoadColumnConfig to resolve. Under default options WidthUnit is
                // written as its number, which matches the GetInt32 read on load.
                var serializableConfigs = configs.Select(c => new
                {
                    c.PropertyName,
                    c.Header,
                    PropertyTypeName = c.PropertyType?.FullName,
                    c.DisplayMemberPath,
                    c.Width,
                    c.WidthUnit,
                    c.DisplayOrder,
                    c.IsVisible,
                    c.IsFilterable,
                    c.IsReadOnly,
                    c.ShowTotal
                }).ToList();

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };
                var json = JsonSerializer.Serialize(serializableConfigs, options);

                var configPath = AppPaths.GetApplicationConfigFile($"{storageKey}_Columns.json");
                var directory = Path.GetDirectoryName(configPath);

                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // As with the settings file, a failure anywhere above is swallowed without notice.
                File.WriteAllText(configPath, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Load column configurations from file
        /// </summary>
        public static List<DataGridColumnConfig>? LoadColumnConfig<T>(string storageKey)
        {
            // Returns null when there is no file, when the JSON is null, or when any entry holds a
            // value of the wrong kind, since one throw discards the whole list. "[]" gives an
            // empty list, which MergeColumnConfigs treats as nothing saved.
            try
            {
                var configPath = AppPaths.GetApplicationConfigFile($"{storageKey}_Columns.json");
                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath);
                    var elements = JsonSerializer.Deserialize<List<JsonElement>>(json);
                    if (elements == null) return null;

                    var configs = new List<DataGridColumnConfig>();
                    foreach (var item in elements)
                    {
                        // Members absent from an entry keep the DataGridColumnConfig defaults, so
                        // a file with fewer fields still loads.
                        var column = new DataGridColumnConfig();

                        if (item.TryGetProperty("PropertyName", out var prop1))
                            column.PropertyName = prop1.GetString() ?? "";
                        if (item.TryGetProperty("Header", out var header))
                            column.Header = header.GetString() ?? "";
                        // Type.GetType with a bare full name finds types in the calling assembly
                        // or the core library and yields null otherwise. MergeColumnConfig then
                        // restores the type from the catalog for matching names.
                        if (item.TryGetProperty("PropertyTypeName", out var typeName))
                        {
                            var typeStr = typeName.GetString();
                            if (!string.IsNullOrEmpty(typeStr))
                                column.PropertyType = Type.GetType(typeStr);
                        }
                        // A JSON null becomes a null path, so a plain column does not bind through
                        // a member.
                        if (item.TryGetProperty("DisplayMemberPath", out var displayPath))
                            column.DisplayMemberPath = displayPath.ValueKind == JsonValueKind.Null ? null : displayPath.GetString();
                        if (item.TryGetProperty("Width", out var width))
                            column.Width = width.GetDouble();
                        // The number is cast to the enum with no range check; it is expected to be
                        // the value SaveColumnConfig wrote.
                        if (item.TryGetProperty("WidthUnit", out var unit))
                            column.WidthUnit = (DataGridLengthUnitType)unit.GetInt32();
                        if (item.TryGetProperty("DisplayOrder", out var order))
                            column.DisplayOrder = order.GetInt32();
                        if (item.TryGetProperty("IsVisible", out var visible))
                            column.IsVisible = visible.GetBoolean();
                        if (item.TryGetProperty("IsFilterable", out var filterable))
                            column.IsFilterable = filterable.GetBoolean();
                        if (item.TryGetProperty("IsReadOnly", out var readOnly))
                            column.IsReadOnly = readOnly.GetBoolean();
                        // Keeps null distinct from false so the merge can fall back to the
                        // catalog's ShowTotal.
                        if (item.TryGetProperty("ShowTotal", out var showTotal))
                            column.ShowTotal = showTotal.ValueKind == JsonValueKind.Null ? null : showTotal.GetBoolean();

                        configs.Add(column);
                    }

                    return configs;
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
