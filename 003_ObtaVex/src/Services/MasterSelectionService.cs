/*
 * Opens modal pickers for master records and returns the chosen entity, remembering the last pick
 * under a key. ShowEntityHelp works out columns and navigation includes, then hands off to
 * ShowEntityHelpInternal. For most types that method loads every row up front through
 * LoadEntityItems and EnsureAnchorInList. For Product and Party it starts with an empty list and
 * gives the window delegates that fetch a first page, search results and single rows. The
 * object-list overload and ShowAccountPicker show rows the caller already has. The static helpers
 * supply fixed column layouts, focus choice, display text, and reflection-based Id and
 * search-filter building.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;
using ColumnDefinition = ObtaVex.Windows.ColumnDefinition;

namespace ObtaVex.Services;

public partial class MasterSelectionService
{
    /// <summary>
    /// Used only when building help columns through HelpWindowColumnService. Item loading does not
    /// use it; each load opens and disposes its own context from MasterDbContextFactory.
    /// </summary>
    private readonly MasterDbContext _context;
    private readonly ThemeService _themeService;
    /// <summary>
    /// Static, so one table is shared by every instance for the life of the process. Keys ignore
    /// case, so "party" and "Party" share an entry. GetLastUsedRecordId reads it only when
    /// HelpSelectionMemory returns no value.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, int> _lastUsedRecords = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Row cap for the first page of both Product and Party help. The lock filter runs after the
    /// cap, so a page can hold fewer rows than this.
    /// </summary>
    private const int ProductHelpFirstPageSize = 80;

    public MasterSelectionService(MasterDbContext context, ThemeService themeService)
    {
        _context = context;
        _themeService = themeService;
    }

    /// <summary>
    /// The value from HelpSelectionMemory wins. The in-process dictionary is consulted only when
    /// that returns null. Both lookups use the same resolved key, so a Party pick saved with no
    /// settings key is read back under "Party".
    /// </summary>
    public static int? GetLastUsedRecordId<T>(string? settingsKey = null) where T : class
    {
        string key = ResolveSelectionKey<T>(settingsKey);
        int? stored = HelpSelectionMemory.Get(key);
        if (!stored.HasValue && _lastUsedRecords.TryGetValue(key, out var id))
            return id;
        return stored;
    }

    /// <summary>
    /// Writes the same id to both stores, keeping the static fallback in step with
    /// HelpSelectionMemory.
    /// </summary>
    public static void SetLastUsedRecordId<T>(int id, string? settingsKey = null) where T : class
    {
        string key = ResolveSelectionKey<T>(settingsKey);
        _lastUsedRecords[key] = id;
        HelpSelectionMemory.Set(key, id);
    }

    /// <summary>
    /// A null, empty or whitespace key falls back to the entity type name. For example, settingsKey
    /// "  " with T = Party gives "Party"; settingsKey "SaleParty" is used as is.
    /// </summary>
    private static string ResolveSelectionKey<T>(string? settingsKey) where T : class
    {
        return string.IsNullOrWhiteSpace(settingsKey) ? typeof(T).Name : settingsKey;
    }

    /// <summary>
    /// Generic entry point. It resolves the settings key, fills Product quick filters, builds the
    /// column layout and works out which navigations to load, then passes everything to
    /// ShowEntityHelpInternal. Returns the selected entity, or null on cancel or error.
    /// </summary>
    public T? ShowEntityHelp<T>(
        string title,
        Func<IQueryable<T>, IQueryable<T>>? filter = null,
        string? initialSearchText = null,
        int? initialSelectedId = null,
        string? settingsKey = null,
        List<QuickFilterDef>? quickFilters = null,
        string? masterEditKey = null,
        Func<List<object>>? reloadItems = null,
        string? preferredPartyAccountGroupCode = null,
        Action<T>? itemAction = null,
        string? itemActionLabel = null,
        params string[] includes) where T : class
    {
        // The resolved key drives both the saved column layout and the selection memory used later
        // in ShowEntityHelpInternal.
        string effectiveSettingsKey = HelpWindowColumnService.ResolveSettingsKey(typeof(T), settingsKey);
        // Product gets its default quick filters only when the caller supplied none. A non-empty
        // caller list is kept unchanged.
        if (typeof(T) == typeof(Product) && (quickFilters == null || quickFilters.Count == 0))
            quickFilters = ProductHelpSettings.CreateQuickFilters();
        // Columns come from the type and its saved settings. The navigation includes below are
        // derived from these columns, so the columns must be built first.
        var columns = HelpWindowColumnService.BuildColumns(typeof(T), effectiveSettingsKey, _context);
        // Joins column-derived includes with caller includes, drops blank paths and removes
        // duplicates ignoring case, keeping the first spelling. Example: "Tax", "tax" and ""
        // become just "Tax".
        string[] effectiveIncludes = HelpWindowColumnService.GetNavigationIncludes(typeof(T), columns)
            .Concat(includes ?? Array.Empty<string>())
            .Where(include => !string.IsNullOrWhiteSpace(include))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // For Product the include list is narrowed to a fixed set of shortcut paths.
        if (typeof(T) == typeof(Product))
        {
            var productShortcutPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                nameof(Product.Tax),
                "HSN",
                nameof(Product.CompanyDivision),
                nameof(Product.ItemCategory),
                nameof(Product.ItemGroup),
            };
            // Any include not in the set is dropped, whether it came from a column or from the
            // caller. "HSN" is matched as a literal path, ignoring case.
            effectiveIncludes = effectiveIncludes.Where(productShortcutPaths.Contains).ToArray();
        }
        // A null masterEditKey falls back to the type name, so master edit is switched on unless
        // the caller passes a blank key.
        return ShowEntityHelpInternal(
            title,
            filter,
            initialSearchText,
            initialSelectedId,
            effectiveSettingsKey,
            columns,
            quickFilters,
            masterEditKey ?? typeof(T).Name,
            reloadItems,
            effectiveIncludes,
            preferredPartyAccountGroupCode,
            itemAction,
            itemActionLabel);
    }

    /// <summary>
    /// Forwards to ShowEntityHelp with no settings key, quick filters, master-edit key, reload or
    /// item action, so the column layout is built from the type's settings.
    /// </summary>
    public T? ShowSelectionWindow<T>(
        string title,
        List<ColumnDefinition> columns,
        Func<IQueryable<T>, IQueryable<T>>? filter = null,
        string? initialSearchText = null,
        int? initialSelectedId = null,
        params string[] includes) where T : class
    {
        return ShowEntityHelp<T>(
            title,
            filter,
            initialSearchText,
            initialSelectedId,
            settingsKey: null,
            quickFilters: null,
            masterEditKey: null,
            reloadItems: null,
            itemAction: null,
            itemActionLabel: null,
            includes: includes);
    }

    /// <summary>
    /// Loads items for help from the given master DB context.
    /// </summary>
    public static List<object> LoadEntityItemsForHelp<T>(
        ObtaVex.Data.MasterDbContext context,
        Func<IQueryable<T>, IQueryable<T>>? filter,
        params string[] includes) where T : class
    {
        // Same as LoadEntityItems with no search text: filter, includes, client-side sort and lock
        // filtering.
        return LoadEntityItems(context, filter, includes);
    }

    /// <summary>Product help: first page only (TOP N rows).</summary>
    private static List<object> LoadProductHelpFirstPage(
        Func<IQueryable<Product>, IQueryable<Product>>? filter,
        string[] includes)
    {
        // Each call opens and disposes its own context. The rows are loaded with AsNoTracking and
        // their includes are loaded eagerly, so they can be used after the context is disposed.
        using var context = ObtaVex.Data.MasterDbContextFactory.Create();
        var query = context.Set<Product>().AsNoTracking();
        foreach (var inc in includes)
        {
            // An include that throws while the query is being built is skipped, so one bad path
            // does not stop the page from loading.
            try { query = query.Include(inc); } catch { /* skip */ }
        }
        // A caller filter replaces the default entirely. With no filter, only active products are
        // kept, ordered by ItemName. With a filter, no ordering is added here, so Take keeps
        // whatever order the filter produces.
        if (filter != null)
            query = filter(query);
        else
            query = query.Where(p => p.IsActive).OrderBy(p => p.ItemName);

        // Take runs on the server, so at most 80 rows are read. Blank sale rates are then filled
        // for display, and the lock filter may remove some of the rows.
        var items = query.Take(ProductHelpFirstPageSize).ToList();
        ProductHelpRateDisplay.FillBlankSaleRates(items);
        return MasterLockService.FilterForPicker(items.Cast<object>().ToList());
    }

    /// <summary>
    /// Same flow as the Product first page, but it orders by Name, does not fill rates, and uses
    /// the same row cap.
    /// </summary>
    private static List<object> LoadPartyHelpFirstPage(
        Func<IQueryable<Party>, IQueryable<Party>>? filter,
        string[] includes)
    {
        using var context = ObtaVex.Data.MasterDbContextFactory.Create();
        var query = context.Set<Party>().AsNoTracking();
        foreach (var inc in includes)
        {
            try { query = query.Include(inc); } catch { /* skip */ }
        }
        if (filter != null)
            query = filter(query);
        else
            query = query.Where(party => party.IsActive).OrderBy(party => party.Name);

        return MasterLockService.FilterForPicker(
            query.Take(ProductHelpFirstPageSize).ToList().Cast<object>().ToList());
    }

    /// <summary>
    /// Full-list load used for non-server-search types and for search reloads. The order of steps
    /// is: includes, caller filter, text search, split query, materialise, then fill Product rates,
    /// sort in place and apply the lock filter.
    /// </summary>
    private static List<object> LoadEntityItems<T>(
        ObtaVex.Data.MasterDbContext context,
        Func<IQueryable<T>, IQueryable<T>>? filter,
        string[] includes,
        string? searchText = null) where T : class
    {
        IQueryable<T> query = context.Set<T>().AsNoTracking();
        // Invalid include paths that throw during query composition are skipped silently.
        foreach (var inc in includes)
        {
            try { query = query.Include(inc); }
            catch (Exception) { /* Skip invalid includes */ }
        }
        // The caller's filter is applied before the text search, so a search only narrows rows
        // already within the caller's scope.
        if (filter != null)
            query = filter(query);

        // The search text is trimmed here. Whitespace-only text counts as no search, so the full
        // filtered list loads.
        if (!string.IsNullOrWhiteSpace(searchText))
            query = ApplyHelpSearchFilter(query, searchText.Trim());

        // Avoid cartesian explosion on multi-join queries; Product stays a single query.
        if (includes.Length > 0 && typeof(T) != typeof(Product))
            query = query.AsSplitQuery();

        // The rows are materialised as objects. Only the first row's type decides whether Product
        // rate filling runs, and an empty result skips it.
        var rows = query.ToList().Cast<object>().ToList();
        if (rows.Count > 0 && rows[0] is Product)
            ProductHelpRateDisplay.FillBlankSaleRates(rows.Cast<Product>());
        // Rows are sorted in memory after loading, so any order set by the caller's filter is
        // replaced by MasterListSortHelper's order before lock filtering.
        ObtaVex.Services.MasterListSortHelper.SortListInPlace(rows);
        return MasterLockService.FilterForPicker(rows);
    }

    /// <summary>Inserts the anchor row at the top when it is missing from the list and no search text is set.</summary>
    public static List<object> EnsureAnchorInList<T>(
        ObtaVex.Data.MasterDbContext context,
        List<object> items,
        int? anchorId,
        Func<IQueryable<T>, IQueryable<T>>? filter,
        string[] includes,
        string? searchText) where T : class
    {
        // Nothing is added when there is no anchor, when the anchor is zero or negative, or when
        // search text is present, so search results are never padded. Example: anchorId 0 returns
        // the list untouched.
        if (!anchorId.HasValue || anchorId.Value <= 0 || !string.IsNullOrWhiteSpace(searchText))
        {
            return items;
        }

        // If the anchor is already in the list, the list is returned without another query.
        if (items.Exists(item => GetEntityId(item) == anchorId.Value))
        {
            return items;
        }

        // The anchor is fetched through the same filter and includes as the list. A record the
        // filter excludes comes back null, and the list stays unchanged.
        T? anchor = LoadEntityById(context, anchorId.Value, filter, includes);
        if (anchor == null)
        {
            return items;
        }

        // The same list instance is changed in place and returned, with the anchor first.
        items.Insert(0, anchor);
        return items;
    }

    /// <summary>
    /// Builds and shows the MasterSelectionWindow, wires reload and edit delegates, and records the
    /// chosen id. Every failure path shows a message and returns null, and the loading context is
    /// disposed in the outer finally.
    /// </summary>
    private T? ShowEntityHelpInternal<T>(
        string title,
        Func<IQueryable<T>, IQueryable<T>>? filter,
        string? initialSearchText,
        int? initialSelectedId,
        string settingsKey,
        List<ColumnDefinition> columns,
        List<QuickFilterDef>? quickFilters,
        string masterEditKey,
        Func<List<object>>? reloadItems,
        string[] includes,
        string? preferredPartyAccountGroupCode = null,
        Action<T>? itemAction = null,
        string? itemActionLabel = null) where T : class
    {
        // Product and Party are never preloaded. The window fetches their first page in the
        // background and runs searches through the reload delegate.
        bool serverSearchMode =
            typeof(T) == typeof(Product)
            || typeof(T) == typeof(Party);

        ObtaVex.Data.MasterDbContext? context = null;
        try
        {
            List<object> items;
            int? anchorId;

            if (serverSearchMode)
            {
                // Starts empty. The focus id is the caller's id or the remembered one, and the
                // window is expected to apply it once rows arrive.
                items = new List<object>();
                anchorId = initialSelectedId ?? GetLastUsedRecordId<T>(settingsKey);
            }
            else
            {
                // This context lives until the outer finally, where it is disposed. It is shared
                // by the full load and the anchor lookup.
                context = ObtaVex.Data.MasterDbContextFactory.Create();
                items = LoadEntityItems(context, filter, includes, initialSearchText);
                // The focus candidate may be a remembered id, but EnsureAnchorInList receives only
                // initialSelectedId. A remembered record is therefore focused only if the load
                // already returned it.
                anchorId = initialSelectedId ?? GetLastUsedRecordId<T>(settingsKey);
                items = EnsureAnchorInList(
                    context,
                    items,
                    initialSelectedId,
                    filter,
                    includes,
                    initialSearchText);
            }

            if (!serverSearchMode)
            {
                // A caller id found in the list is focused directly. Otherwise ResolveHelpFocusId
                // chooses. Example: caller id 12 present gives 12; caller id null and remembered 7
                // absent from a plain master list still gives 7, because that method returns the
                // preference unchanged for non-batch, non-product types.
                if (initialSelectedId.HasValue && items.Exists(i => GetEntityId(i) == initialSelectedId))
                    anchorId = initialSelectedId;
                else
                    anchorId = ResolveHelpFocusId(items, anchorId, typeof(T));
            }

            // The window receives the rows, the layout, the focus id and the settings key used to
            // save its layout.
            var dialog = new MasterSelectionWindow(title, items, columns, _themeService, initialSearchText, anchorId, settingsKey);
            if (itemAction != null)
            {
                // The action runs only for items of type T; anything else is ignored. The label
                // defaults to "Action".
                dialog.AddItemAction(itemActionLabel ?? "Action", item =>
                {
                    if (item is T selected)
                        itemAction(selected);
                });
            }
            // Selection focus is preferred over the search text only when the caller gave both an
            // id and search text.
            if (initialSelectedId.HasValue && !string.IsNullOrWhiteSpace(initialSearchText))
                dialog.PreferInitialSelectionFocus();

            // Reloads re-insert only the caller-supplied id, captured here, not a remembered one.
            int? anchorIdForReload = initialSelectedId;
            // Each call opens a fresh context and disposes it after loading. The delegate serves
            // both server search reloads and the master-edit refresh, which passes null search
            // text and so reloads the full list.
            var loadItems = new Func<string?, List<object>>(searchText =>
            {
                using var reloadContext = ObtaVex.Data.MasterDbContextFactory.Create();
                var results = LoadEntityItems(
                    reloadContext,
                    filter,
                    includes,
                    searchText);
                return EnsureAnchorInList(reloadContext, results, anchorIdForReload, filter, includes, searchText);
            });
            dialog.EnableServerSearchReload(loadItems);
            // Reloads a single row through the same filter and includes. The delegate returns null
            // when the record no longer passes the filter.
            dialog.EnableReloadItemById(id =>
            {
                using var reloadContext = ObtaVex.Data.MasterDbContextFactory.Create();
                return LoadEntityById<T>(reloadContext, id, filter, includes);
            });
            // After a master edit the list is refreshed with no search text.
            if (!string.IsNullOrWhiteSpace(masterEditKey))
                dialog.EnableMasterEdit(
                    masterEditKey,
                    () => loadItems(null),
                    preferredPartyAccountGroupCode,
                    true);
            if (quickFilters != null && quickFilters.Count > 0)
                dialog.SetQuickFilters(quickFilters);

            // At runtime T is exactly Product or Party here, so the as-casts succeed. A null
            // caller filter stays null and the default active and ordered query is used.
            if (serverSearchMode)
            {
                if (typeof(T) == typeof(ObtaVex.Models.Product))
                {
                    var productFilter = filter as Func<IQueryable<ObtaVex.Models.Product>, IQueryable<ObtaVex.Models.Product>>;
                    var productIncludes = includes;
                    // The Party branch below reuses the same first-page hook with the Party
                    // loader.
                    dialog.EnableProductFirstPage(() =>
                        MasterSelectionService.LoadProductHelpFirstPage(productFilter, productIncludes));
                }
                else if (typeof(T) == typeof(ObtaVex.Models.Party))
                {
                    var partyFilter = filter as Func<IQueryable<ObtaVex.Models.Party>, IQueryable<ObtaVex.Models.Party>>;
                    var partyIncludes = includes;
                    dialog.EnableProductFirstPage(() =>
                        MasterSelectionService.LoadPartyHelpFirstPage(partyFilter, partyIncludes));
                }
                // The background load starts with the trimmed initial search text, or with null
                // when the text is blank.
                dialog.BeginInitialBackgroundLoad(
                    string.IsNullOrWhiteSpace(initialSearchText) ? null : initialSearchText.Trim());
            }

            // If setting the owner throws, the dialog is shown without an owner.
            try { DialogOwnerHelper.TrySetOwner(dialog, context: null); } catch (Exception) { dialog.Owner = null; }

            bool? result;
            try
            {
                // If the dialog cannot be shown, a message appears and null is returned. The
                // finally block reactivates the main window on every path: closed, cancelled or
                // failed.
                result = dialog.ShowDialog();
            }
            catch (Exception dialogEx)
            {
                MessageBox.Show(
                    "Error showing selection dialog: " + dialogEx.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return null;
            }
            finally
            {
                FormShortcutService.ActivateMainWindowIfNoDialogOpen();
            }

            // Only an OK result counts. The selection must be a T. Its Id is remembered under the
            // resolved settings key in both stores, and a selection with no readable Id is still
            // returned without being remembered.
            if (result == true)
            {
                try
                {
                    T? selectedItem = dialog.SelectedItem as T;
                    if (selectedItem != null)
                    {
                        int? id = GetId(selectedItem);
                        if (id.HasValue)
                            SetLastUsedRecordId<T>(id.Value, settingsKey);
                        return selectedItem;
                    }
                }
                catch (Exception itemEx)
                {
                    MessageBox.Show(
                        "Error getting selected item: " + itemEx.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            // Errors from loading or building the dialog are written to error.log before the
            // message appears. Dialog display errors are handled above and never reach here.
            LogHelpLoadFailure(typeof(T).Name, ex);
            MessageBox.Show(
                "Error loading " + typeof(T).Name + ": " + ex.Message,
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return null;
        }
        finally
        {
            // The context is null in server-search mode and when creation failed, so disposal is
            // skipped then.
            context?.Dispose();
        }
    }

    /// <summary>
    /// Builds columns from header, property and display-path triples. A property that cannot be
    /// found on T is skipped without error. PropertyName keeps the spelling the caller gave, and
    /// the width comes from the property's type.
    /// </summary>
    public static List<ColumnDefinition> CreateColumns<T>(params (string Header, string PropertyName, string DisplayMemberPath)[] columns)
    {
        var columnDefinitions = new List<ColumnDefinition>();
        var type = typeof(T);

        // Lookup ignores case, so "itemname" finds ItemName.
        foreach (var (header, propertyName, displayMemberPath) in columns)
        {
            // Try to find the property with case-insensitive search first
            var propInfo = type.GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            
            // If not found with IgnoreCase, try case-sensitive
            if (propInfo == null)
            {
                propInfo = type.GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            }

            if (propInfo != null)
            {
                columnDefinitions.Add(new ColumnDefinition
                {
                    Header = header,
                    PropertyName = propertyName,
                    PropertyType = propInfo.PropertyType,
                    DisplayMemberPath = displayMemberPath,
                    Width = GetDefaultWidth(propInfo.PropertyType)
                });
            }
        }

        return columnDefinitions;
    }

    /// <summary>
    /// Appends a timestamped entry with the message, one level of inner message and the stack trace
    /// to error.log in the project root. Any failure while writing is swallowed so logging never
    /// raises a new error.
    /// </summary>
    private static void LogHelpLoadFailure(string entityName, Exception ex)
    {
        try
        {
            string appDir = ObtaVex.Services.DatabaseService.GetProjectRootDirectory();
            string logPath = System.IO.Path.Combine(appDir, "error.log");
            string msg = ex.InnerException != null ? ex.Message + "\n  Inner: " + ex.InnerException.Message : ex.Message;
            System.IO.File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] HELP LOAD {entityName}:\n{msg}\n{ex.StackTrace}\n\n");
        }
        catch { }
    }

    /// <summary>
    /// Typed wrapper over the reflection-based GetEntityId.
    /// </summary>
    private static int? GetId<T>(T item) where T : class
    {
        return GetEntityId(item);
    }

    /// <summary>
    /// Reads a public property named Id by reflection. It returns null for a null item, for a type
    /// with no Id property, and for any exception raised while reading. An Id that is not an int or
    /// int? fails the cast and also gives null.
    /// </summary>
    public static int? GetEntityId(object? item)
    {
        if (item == null)
            return null;

        try
        {
            PropertyInfo? prop = item.GetType().GetProperty("Id");
            if (prop != null)
            {
                return (int?)prop.GetValue(item);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Resolves which help row should be focused after load. The last-used batch wins when it has stock;
    /// otherwise in-stock batches with the earliest expiry are preferred before zero-closing rows.
    /// </summary>
    public static int? ResolveHelpFocusId(IReadOnlyList<object> items, int? preferredId, Type entityType)
    {
        // An empty or null list gives null even when a preferred id was passed.
        if (items == null || items.Count == 0)
            return null;

        // The runtime type of the first item is checked as well, so a null or generic entityType
        // still detects batch and product lists.
        bool isBatch = entityType == typeof(ObtaVex.Models.StockBatch)
            || items[0] is ObtaVex.Models.StockBatch;
        bool isProduct = entityType == typeof(ObtaVex.Models.Product) || items[0] is ObtaVex.Models.Product;

        // For products, a preferred id present in the list wins. Otherwise the first product by
        // ItemName, ignoring case, is chosen. preferredId is returned only when the list holds no
        // Product instances.
        if (isProduct)
        {
            if (preferredId.HasValue && items.Any(i => GetEntityId(i) == preferredId))
                return preferredId;

            return items.OfType<ObtaVex.Models.Product>()
                .OrderBy(p => p.ItemName, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault()?.Id ?? preferredId;
        }

        // For any other type the preference is returned unchanged, even when it is null or missing
        // from the list.
        if (!isBatch)
        {
            return preferredId;
        }

        var batches = items.OfType<ObtaVex.Models.StockBatch>().ToList();
        if (batches.Count == 0)
            return preferredId;

        // A preferred batch wins only when it is in the list and has stock.
        if (preferredId.HasValue)
        {
            var preferred = batches.FirstOrDefault(b => b.Id == preferredId.Value);
            if (preferred != null && IsStockBatchFocusable(preferred))
                return preferred.Id;
        }

        // Among batches with stock, the earliest expiry is chosen. A missing expiry sorts last,
        // and BatchNo breaks ties ignoring case. Example: A (later expiry, qty 5), B (earlier
        // expiry, qty 0) and C (no expiry, qty 3) give A, because B has no stock and C sorts last.
        var focusable = batches.Where(IsStockBatchFocusable).ToList();
        var chosen = focusable
            .OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue)
            .ThenBy(b => b.BatchNo, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        // When no batch has stock, the highest ClosingQty is taken, with earlier expiry breaking
        // ties. For example, a batch at 0 beats one at -2.
        chosen ??= batches
            .OrderByDescending(b => b.ClosingQty)
            .ThenBy(b => b.ExpiryDate ?? DateTime.MaxValue)
            .FirstOrDefault();

        return chosen?.Id;
    }

    /// <summary>
    /// Only a strictly positive closing quantity counts as focusable. Zero and negative stock do
    /// not.
    /// </summary>
    private static bool IsStockBatchFocusable(ObtaVex.Models.StockBatch batch) =>
        batch.ClosingQty > 0;

    /// <summary>
    /// Tries the preferred property, then Name, ItemName, Code, BatchNo and PrintName. The first
    /// property whose value has non-blank ToString text is returned. Example: Name "" and Code
    /// "P01" give "P01". Missing properties are skipped, and null is returned when none match.
    /// </summary>
    public static string? ResolveDisplayText(object? item, string? preferredProperty = null)
    {
        if (item == null)
            return null;

        Type type = item.GetType();
        foreach (string? propName in new[] { preferredProperty, "Name", "ItemName", "Code", "BatchNo", "PrintName" })
        {
            if (string.IsNullOrWhiteSpace(propName))
                continue;
            string? text = type.GetProperty(propName)?.GetValue(item)?.ToString();
            if (!string.IsNullOrWhiteSpace(text))
                return text;
        }

        return null;
    }

    /// <summary>
    /// Fixed widths by type, nullable forms included: bool 80, int 100, decimal 120, DateTime 150.
    /// Every other type gets a one-share star width that fills the remaining space.
    /// </summary>
    private static System.Windows.Controls.DataGridLength GetDefaultWidth(Type propertyType)
    {
        if (propertyType == typeof(bool) || propertyType == typeof(bool?))
            return new DataGridLength(80);
        if (propertyType == typeof(int) || propertyType == typeof(int?))
            return new DataGridLength(100);
        if (propertyType == typeof(decimal) || propertyType == typeof(decimal?))
            return new DataGridLength(120);
        if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?))
            return new DataGridLength(150);

        return new DataGridLength(1, DataGridLengthUnitType.Star);
    }

    /// <summary>
    /// The fixed layouts below set PropertyType by hand rather than by reflection. Star widths
    /// share the leftover space in proportion, so a 2-star Name column gets twice the space of a
    /// 1-star column.
    /// </summary>
    public static List<ColumnDefinition> GetMainCompanyColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Email", PropertyName = "Email", PropertyType = typeof(string), Width = new DataGridLength(180) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    /// <summary>
    /// MainCompany is typed as object and shows the Name of that navigation through
    /// DisplayMemberPath.
    /// </summary>
    public static List<ColumnDefinition> GetCompanyDivisionColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Short Name", PropertyName = "ShortName", PropertyType = typeof(string), Width = new DataGridLength(120) },
            new ColumnDefinition { Header = "Cycle", PropertyName = "Cycle", PropertyType = typeof(int), Width = new DataGridLength(60) },
            new ColumnDefinition { Header = "Main Company", PropertyName = "MainCompany", PropertyType = typeof(object), DisplayMemberPath = "Name", Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    public static List<ColumnDefinition> GetItemGroupColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Description", PropertyName = "Description", PropertyType = typeof(string), Width = new DataGridLength(3, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    public static List<ColumnDefinition> GetItemCategoryColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Description", PropertyName = "Description", PropertyType = typeof(string), Width = new DataGridLength(3, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    public static List<ColumnDefinition> GetDrugSaltColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Description", PropertyName = "Description", PropertyType = typeof(string), Width = new DataGridLength(3, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    public static List<ColumnDefinition> GetHSNColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(150) },
            new ColumnDefinition { Header = "Description", PropertyName = "Description", PropertyType = typeof(string), Width = new DataGridLength(3, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    public static List<ColumnDefinition> GetTaxColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Rate", PropertyName = "Rate", PropertyType = typeof(decimal), Width = new DataGridLength(120) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    /// <summary>
    /// Company Division and Item Group show the Name of their navigations. Sale Rate reads
    /// SaleRate1, which the Product loaders fill when blank before display.
    /// </summary>
    public static List<ColumnDefinition> GetProductColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Item Name", PropertyName = "ItemName", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Pack", PropertyName = "Pack", PropertyType = typeof(string), Width = new DataGridLength(80) },
            new ColumnDefinition { Header = "Company Division", PropertyName = "CompanyDivision", PropertyType = typeof(object), DisplayMemberPath = "Name", Width = new DataGridLength(150) },
            new ColumnDefinition { Header = "Item Group", PropertyName = "ItemGroup", PropertyType = typeof(object), DisplayMemberPath = "Name", Width = new DataGridLength(120) },
            new ColumnDefinition { Header = "MRP", PropertyName = "Mrp", PropertyType = typeof(decimal), Width = new DataGridLength(80) },
            new ColumnDefinition { Header = "Sale Rate", PropertyName = "SaleRate1", PropertyType = typeof(decimal), Width = new DataGridLength(90) },
            new ColumnDefinition { Header = "Pur.Rate", PropertyName = "PurchaseRate", PropertyType = typeof(decimal), Width = new DataGridLength(90) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(60) }
        };
    }

    /// <summary>
    /// City and State are navigations shown through their Name property.
    /// </summary>
    public static List<ColumnDefinition> GetPartyColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(120) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "GSTIN", PropertyName = "GSTIN", PropertyType = typeof(string), Width = new DataGridLength(150) },
            new ColumnDefinition { Header = "City", PropertyName = "City", PropertyType = typeof(object), DisplayMemberPath = "Name", Width = new DataGridLength(150) },
            new ColumnDefinition { Header = "State", PropertyName = "State", PropertyType = typeof(object), DisplayMemberPath = "Name", Width = new DataGridLength(150) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    public static List<ColumnDefinition> GetRetailDoctorColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Mobile", PropertyName = "Mobile", PropertyType = typeof(string), Width = new DataGridLength(120) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    public static List<ColumnDefinition> GetStateColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "GST Code", PropertyName = "GSTCode", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    public static List<ColumnDefinition> GetRootColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Description", PropertyName = "Description", PropertyType = typeof(string), Width = new DataGridLength(3, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    public static List<ColumnDefinition> GetCityColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "State", PropertyName = "State", PropertyType = typeof(object), DisplayMemberPath = "Name", Width = new DataGridLength(150) },
            new ColumnDefinition { Header = "Description", PropertyName = "Description", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    /// <summary>
    /// Root, State and City are each navigations shown through Name.
    /// </summary>
    public static List<ColumnDefinition> GetAreaColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Root", PropertyName = "Root", PropertyType = typeof(object), DisplayMemberPath = "Name", Width = new DataGridLength(120) },
            new ColumnDefinition { Header = "State", PropertyName = "State", PropertyType = typeof(object), DisplayMemberPath = "Name", Width = new DataGridLength(120) },
            new ColumnDefinition { Header = "City", PropertyName = "City", PropertyType = typeof(object), DisplayMemberPath = "Name", Width = new DataGridLength(120) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    public static List<ColumnDefinition> GetLedgerAccountGroupColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Description", PropertyName = "Description", PropertyType = typeof(string), Width = new DataGridLength(3, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    /// <summary>
    /// The account group column shows the Name of the LedgerAccountGroup navigation.
    /// </summary>
    public static List<ColumnDefinition> GetLedgerGroupColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Account Group", PropertyName = "LedgerAccountGroup", PropertyType = typeof(object), DisplayMemberPath = "Name", Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Description", PropertyName = "Description", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    public static List<ColumnDefinition> GetCategoryColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Description", PropertyName = "Description", PropertyType = typeof(string), Width = new DataGridLength(3, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    public static List<ColumnDefinition> GetSalesmanColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
            new ColumnDefinition { Header = "Mobile", PropertyName = "Mobile", PropertyType = typeof(string), Width = new DataGridLength(120) },
            new ColumnDefinition { Header = "Phone", PropertyName = "Phone", PropertyType = typeof(string), Width = new DataGridLength(120) },
            new ColumnDefinition { Header = "Email", PropertyName = "Email", PropertyType = typeof(string), Width = new DataGridLength(200) },
            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
        };
    }

    /// <summary>
    /// Shows rows the caller already loaded. It works out the entity type and layout, chooses a
    /// focus row from remembered picks and sets up master edit, including built-in stock-batch
    /// editing. The chosen id is saved in HelpSelectionMemory only, not in the static dictionary.
    /// </summary>
    public object? ShowSelectionWindow(
        string title,
        IEnumerable<object> items,
        List<ColumnDefinition>? columns = null,
        string? initialSearchText = null,
        int? initialSelectedId = null,
        List<QuickFilterDef>? quickFilters = null,
        string? masterEditKey = null,
        Func<List<object>>? reloadItems = null,
        Type? entityType = null,
        string? settingsKey = null,
        Action<object>? onItemDoubleClickDetails = null,
        string? selectionMemoryKey = null,
        Func<int?>? createStockBatch = null)
    {
        try
        {
            // The lock filter is applied to the displayed rows. The unfiltered itemsList is kept
            // and later supplies the stock batch product ids.
            var itemsList = items.ToList();
            var filteredList = MasterLockService.FilterForPicker(itemsList);
            var resolvedEntityType = entityType;
            // With no explicit type, the first visible item's runtime type is used, unless it is
            // an anonymous type or its name starts with '<'. An empty list leaves the type
            // unknown.
            if (resolvedEntityType == null && filteredList.Count > 0)
            {
                var itemType = filteredList[0].GetType();
                if (!itemType.Name.Contains("AnonymousType") && !itemType.Name.StartsWith('<'))
                    resolvedEntityType = itemType;
            }

            string effectiveSettingsKey;
            // For a known type, the columns are always rebuilt from its settings, replacing any
            // columns the caller passed.
            if (resolvedEntityType != null)
            {
                effectiveSettingsKey = HelpWindowColumnService.ResolveSettingsKey(resolvedEntityType, settingsKey);
                columns = HelpWindowColumnService.BuildColumns(resolvedEntityType, effectiveSettingsKey, _context);
            }
            else
            {
                // For an unknown type the key comes from the title unless settingsKey is given.
                // Example: "Select Batch Type" becomes "BatchType". Caller columns are kept, or an
                // empty list is used.
                effectiveSettingsKey = HelpWindowColumnService.ResolveSettingsKey(
                    typeof(object),
                    settingsKey ?? title.Replace("Select ", "").Replace(" ", ""));
                columns ??= new List<ColumnDefinition>();
            }

            // Memory uses its own key when given, and the layout settings key otherwise.
            string rememberKey = string.IsNullOrWhiteSpace(selectionMemoryKey) ? effectiveSettingsKey : selectionMemoryKey;
            int? anchorId = initialSelectedId;
            // The remembered pick is used only when the caller gave neither an id nor search text.
            if (!anchorId.HasValue && string.IsNullOrWhiteSpace(initialSearchText))
                anchorId = HelpSelectionMemory.Get(rememberKey);
            // The focus is resolved against the visible, lock-filtered rows.
            anchorId = ResolveHelpFocusId(filteredList, anchorId, resolvedEntityType);

            var dialog = new MasterSelectionWindow(title, filteredList, columns, _themeService, initialSearchText, anchorId, effectiveSettingsKey);
            // A caller-supplied edit key with a reload delegate takes precedence. Only when those
            // are absent does a StockBatch list get the built-in batch editing below.
            if (!string.IsNullOrWhiteSpace(masterEditKey) && reloadItems != null)
            {
                dialog.EnableMasterEdit(masterEditKey, reloadItems);
            }
            else if (resolvedEntityType == typeof(ObtaVex.Models.StockBatch))
            {
                // Positive product ids from every passed batch, locked ones included, with
                // duplicates removed. With none, batch editing is not enabled.
                var productIds = itemsList.OfType<ObtaVex.Models.StockBatch>()
                    .Select(b => b.ProductId)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToArray();
                if (productIds.Length > 0)
                {
                    // Each refresh opens a context on the active year and disposes it afterwards.
                    // It reloads only Primary batches for those products, newest expiry first.
                    // When a create callback is supplied, expired batches are dropped for sales
                    // billing.
                    dialog.EnableMasterEdit("StockBatch", () =>
                    {
                        using var ctx = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>()
                            .GetActiveYearContext();
                        var batches = ctx.StockBatches.AsNoTracking()
                            .Where(b => productIds.Contains(b.ProductId) && b.StockType == "Primary")
                            .OrderByDescending(b => b.ExpiryDate)
                            .ToList();
                        if (createStockBatch != null)
                            batches = ExpiryDateService.ExcludeExpiredForSalesBilling(batches).ToList();
                        return batches.Cast<object>().ToList();
                    }, null, false);
                    // Creating batches from the picker needs both a create callback and the
                    // setting that allows negative billing quantity.
                    if (createStockBatch != null && StockBillingSettings.AllowNegativeBillingQty)
                        dialog.EnableStockBatchCreation(createStockBatch);
                }
            }
            if (quickFilters != null && quickFilters.Count > 0)
                dialog.SetQuickFilters(quickFilters);
            if (onItemDoubleClickDetails != null)
                dialog.OnItemDoubleClickDetails = onItemDoubleClickDetails;

            // If setting the owner throws, the dialog is shown without an owner.
            try { DialogOwnerHelper.TrySetOwner(dialog, context: null); } catch { dialog.Owner = null; }

            bool? result;
            try
            {
                // If the dialog cannot be shown, a message appears and null is returned. The
                // finally block reactivates the main window on every path.
                result = dialog.ShowDialog();
            }
            catch (Exception dialogEx)
            {
                MessageBox.Show(
                    "Error showing selection dialog: " + dialogEx.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return null;
            }
            finally
            {
                FormShortcutService.ActivateMainWindowIfNoDialogOpen();
            }

            // On OK the selection is returned even if it has no readable Id. The id is remembered
            // only when one is found.
            if (result == true)
            {
                try
                {
                    var selectedItem = dialog.SelectedItem;
                    var id = GetEntityId(selectedItem);
                    if (id.HasValue)
                        HelpSelectionMemory.Set(rememberKey, id.Value);
                    return selectedItem;
                }
                catch (Exception itemEx)
                {
                    MessageBox.Show(
                        "Error getting selected item: " + itemEx.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            // Any other failure, such as column building or dialog construction, shows a message
            // and returns null.
            MessageBox.Show($"Error showing selection window: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    /// <summary>
    /// loadRows runs once when the picker opens and again after each master edit. Nothing is
    /// remembered, and null is returned on cancel or when the selection is not an AccountPickerRow.
    /// </summary>
    public AccountPickerRow? ShowAccountPicker(
        string title,
        Func<List<AccountPickerRow>> loadRows,
        List<ColumnDefinition> columns,
        string? initialSearchText,
        int? initialSelectedId,
        string? settingsKey,
        List<QuickFilterDef>? quickFilters = null)
    {
        try
        {
            var items = loadRows().Cast<object>().ToList();
            var dialog = new MasterSelectionWindow(
                title, items, columns, _themeService,
                initialSearchText, initialSelectedId, settingsKey);
            // The master-edit key is worked out per row by AccountMasterHelp, rather than being
            // one fixed key.
            dialog.EnableContextMasterEdit(AccountMasterHelp.ResolveMasterEditKey, () => loadRows().Cast<object>().ToList());
            if (quickFilters != null && quickFilters.Count > 0)
                dialog.SetQuickFilters(quickFilters);
            try { DialogOwnerHelper.TrySetOwner(dialog, context: null); } catch { dialog.Owner = null; }

            if (dialog.ShowDialog() != true)
                return null;

            return dialog.SelectedItem as AccountPickerRow;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error showing account picker: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }
    /// <summary>
    /// One row by Id through the same filter and includes as the list, so a record the filter
    /// excludes comes back as null.
    /// </summary>
    private static T? LoadEntityById<T>(
        MasterDbContext context,
        int id,
        Func<IQueryable<T>, IQueryable<T>>? filter,
        string[] includes) where T : class
    {
        // Same include handling and filter as LoadEntityItems, but with no text search, sorting or
        // lock filtering.
        IQueryable<T> query = context.Set<T>().AsNoTracking();
        foreach (var inc in includes)
        {
            try { query = query.Include(inc); }
            catch (Exception) { /* Skip invalid includes */ }
        }
        if (filter != null)
            query = filter(query);

        // The Id column is matched through EF.Property after the filter, so the comparison becomes
        // part of the database query. An id outside the filter's scope returns null.
        var entity = query.FirstOrDefault(e => EF.Property<int>(e, "Id") == id);
        // A single Product gets the same blank sale-rate filling as list rows, so a reloaded row
        // displays like the others.
        if (entity is Product product)
            ProductHelpRateDisplay.FillBlankSaleRates(new[] { product });
        return entity;
    }

    /// <summary>Help search fields matched on the server, when the entity has them.</summary>
    private static readonly string[] HelpSearchProperties = ["Code", "Name", "ItemName", "ShortName", "PrintName"];

    /// <summary>
    /// Keeps rows whose code or name (the help's search fields) contains the text, ignoring case;
    /// an entity with none of those fields is left unfiltered.
    /// </summary>
    private static IQueryable<T> ApplyHelpSearchFilter<T>(IQueryable<T> query, string searchText) where T : class
    {
        // Keeps only names that exist on T as public instance string properties. Example: an
        // entity with string Code and int Name searches Code alone.
        var properties = HelpSearchProperties
            .Select(name => typeof(T).GetProperty(name, BindingFlags.Public | BindingFlags.Instance))
            .Where(property => property != null && property.PropertyType == typeof(string))
            .ToList();
        // With no searchable fields, or blank text, the query is returned unchanged.
        if (properties.Count == 0 || string.IsNullOrWhiteSpace(searchText))
            return query;

        // The needle is trimmed and lowercased with the invariant culture. Each property is
        // compared as value != null && value.ToLower().Contains(needle). Example: " Par " becomes
        // "par" and matches "Paracetamol".
        var needle = System.Linq.Expressions.Expression.Constant(searchText.Trim().ToLowerInvariant());
        var row = System.Linq.Expressions.Expression.Parameter(typeof(T), "row");
        var toLower = typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!;
        var contains = typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) })!;
        System.Linq.Expressions.Expression? any = null;
        foreach (var property in properties)
        {
            var value = System.Linq.Expressions.Expression.Property(row, property!);
            var match = System.Linq.Expressions.Expression.AndAlso(
                System.Linq.Expressions.Expression.NotEqual(value, System.Linq.Expressions.Expression.Constant(null, typeof(string))),
                System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Call(value, toLower), contains, needle));
            // Matches are joined with OR, so a row is kept when any one searchable field contains
            // the text.
            any = any == null ? match : System.Linq.Expressions.Expression.OrElse(any, match);
        }

        // The built lambda is wrapped in Where, so the query stays an IQueryable and the search
        // runs together with the rest of the query when it executes.
        return query.Where(System.Linq.Expressions.Expression.Lambda<Func<T, bool>>(any!, row));
    }
}
