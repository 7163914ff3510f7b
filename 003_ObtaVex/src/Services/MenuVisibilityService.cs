/*
 * Derives a key for each item of a WPF Menu from its cleaned header path, keeps the hidden keys in
 * the MenuVisibilitySettings table of the master database, and applies them by collapsing and
 * disabling matching items. Saving, seeding and applying all rely on the keys AddItem builds, so a
 * stored key only takes effect while it matches that scheme. After hiding, Apply collapses parents
 * left without visible children. The availability checks then read that state through each item's
 * MenuItem ancestors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class MenuVisibilityService
{
    /// <summary>
    /// Hidden on first setup in Retail mode, and the retail keys below are hidden in every other
    /// mode; both are matched against AddItem keys, so they must keep its lower-case, hyphen and
    /// slash form.
    /// </summary>
    public static readonly string[] WholesaleDocumentKeys =
    {
        "transactions/sales/sales-invoice",
        "transactions/sales/sales-return-credit-note",
        "transactions/accounting/sales-return-credit-note"
    };

    public static readonly string[] RetailDocumentKeys =
    {
        "transactions/sales/retail-pharmacy-sale",
        "transactions/sales/retail-sale-return"
    };

    /// <summary>
    /// Pre-order over the menu, so a key's duplicate suffix depends on item order: reordering the
    /// menu can move a stored key to another item.
    /// </summary>
    public static IReadOnlyList<MenuCatalogEntry> BuildCatalog(Menu menu)
    {
        var result = new List<MenuCatalogEntry>();
        var usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (MenuItem item in menu.Items.OfType<MenuItem>())
            AddItem(item, [], result, usedKeys);

        return result;
    }

    public static HashSet<string> LoadHiddenKeys()
    {
        using var db = new MasterDbContext(DatabaseService.CreateMasterOptions());
        return db.MenuVisibilitySettings
            .AsNoTracking()
            .Where(setting => setting.IsHidden)
            .Select(setting => setting.MenuKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rewrites the whole table in one SaveChanges: all rows are removed and a hidden row is added
    /// per catalog entry whose key is in hiddenKeys, so keys with no catalog entry, install
    /// defaults included, are dropped.
    /// </summary>
    public static void SaveHiddenEntries(
        IEnumerable<MenuCatalogEntry> catalog,
        ISet<string> hiddenKeys,
        UserSessionContext session)
    {
        if (!session.IsSuperAdmin)
            throw new UnauthorizedAccessException("Only SuperAdmin can change global menu visibility.");

        using var db = new MasterDbContext(DatabaseService.CreateMasterOptions());
        var existing = db.MenuVisibilitySettings.ToList();
        db.MenuVisibilitySettings.RemoveRange(existing);

        var now = DateTime.Now;
        var username = session.CurrentUsername;
        foreach (var entry in catalog.Where(entry => hiddenKeys.Contains(entry.Key)))
        {
            db.MenuVisibilitySettings.Add(new MenuVisibilitySetting
            {
                MenuKey = entry.Key,
                DisplayPath = entry.DisplayPath,
                IsHidden = true,
                ModifiedByUsername = username,
                ModifiedDate = now
            });
        }

        db.SaveChanges();
    }

    public static void EnsureTradeDocumentDefaults(ClientBusinessMode mode)
    {
        using var db = new MasterDbContext(DatabaseService.CreateMasterOptions());
        // Seeds only an empty table, so once any row exists the defaults are never reapplied.
        if (db.MenuVisibilitySettings.Any()) return;

        var keys = mode == ClientBusinessMode.Retail
            ? WholesaleDocumentKeys
            : RetailDocumentKeys;

        var now = DateTime.Now;
        foreach (var key in keys)
        {
            db.MenuVisibilitySettings.Add(new MenuVisibilitySetting
            {
                MenuKey = key,
                DisplayPath = key,
                IsHidden = true,
                ModifiedByUsername = "install",
                ModifiedDate = now
            });
        }

        db.SaveChanges();
    }

    public static bool IsReachable(MenuItem item) => IsEffectivelyVisible(item);

    /// <summary>
    /// A header with no match counts as available; otherwise at least one match must be effectively
    /// visible. Pass header in cleaned form, without underscores.
    /// </summary>
    public static bool IsHeaderAvailable(Menu menu, string header)
    {
        var matches = Enumerate(menu.Items)
            .Where(item => string.Equals(CleanHeader(item.Header), header, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return matches.Count == 0 || matches.Any(IsEffectivelyVisible);
    }

    public static void Apply(Menu menu, UserSessionContext? session)
    {
        // A null session still gets the hidden keys. Nothing here sets items Visible again, so
        // calling Apply after keys are unhidden does not reshow them on the same menu.
        if (session?.IsSuperAdmin == true) return;

        var hiddenKeys = LoadHiddenKeys();
        if (hiddenKeys.Count == 0) return;

        foreach (var entry in BuildCatalog(menu))
        {
            if (!hiddenKeys.Contains(entry.Key)) continue;
            entry.MenuItem.Visibility = System.Windows.Visibility.Collapsed;
            entry.MenuItem.IsEnabled = false;
        }

        foreach (MenuItem item in menu.Items.OfType<MenuItem>())
            CollapseEmptyBranches(item);
    }

    public static bool IsToolbarActionAvailable(Menu menu, string actionId)
    {
        var matches = Enumerate(menu.Items)
            .Where(item => item.Tag is string tag && string.Equals(tag, actionId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return matches.Count == 0 || matches.Any(IsEffectivelyVisible);
    }

    private static void AddItem(
        MenuItem item,
        IReadOnlyList<string> parents,
        ICollection<MenuCatalogEntry> result,
        ISet<string> usedKeys)
    {
        // Excluded and blank-header items, including non-string headers, return before recursion,
        // so their whole subtree stays out of the catalog.
        if (ShouldExclude(item)) return;

        var header = CleanHeader(item.Header);
        if (string.IsNullOrWhiteSpace(header)) return;

        var path = parents.Append(header).ToArray();
        var displayPath = string.Join("  ›  ", path);
        var key = string.Join("/", path.Select(ToKeySegment));
        var uniqueKey = key;
        // Duplicates get a counter, case ignored: two "Reports" items under "Sales" become
        // sales/reports and sales/reports#2.
        var suffix = 2;
        while (!usedKeys.Add(uniqueKey))
            uniqueKey = $"{key}#{suffix++}";

        result.Add(new MenuCatalogEntry(uniqueKey, displayPath, item));

        foreach (MenuItem child in item.Items.OfType<MenuItem>())
            AddItem(child, path, result, usedKeys);
    }

    private static bool ShouldExclude(MenuItem item) =>
        item.Name is "OpenWindowsMenuItem" or "MenuVisibilitySettingsMenuItem";

    private static string CleanHeader(object? header)
    {
        var value = header as string;
        if (value is null) return string.Empty;
        // Removes every underscore, not only access-key markers, and turns && into &.
        return MenuGoCatalog.StripNumberPrefix(value)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("&&", "&", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Lower-cases letters and digits, maps space, &amp;, - and / to a hyphen and drops the rest;
    /// hyphen runs are only trimmed at the ends, so "Sales Return/Credit Note" gives
    /// sales-return-credit-note but "Sales Return &amp; Credit Note" gives
    /// sales-return---credit-note.
    /// </summary>
    private static string ToKeySegment(string value)
    {
        var chars = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
                chars.Append(char.ToLowerInvariant(ch));
            else if (ch is ' ' or '&' or '-' or '/')
                chars.Append('-');
        }
        return chars.ToString().Trim('-');
    }

    /// <summary>
    /// Post-order, so children settle first; an item with MenuItem children is collapsed and
    /// disabled when none of them is Visible, while leaves stay as they are.
    /// </summary>
    private static bool CollapseEmptyBranches(MenuItem item)
    {
        var children = item.Items.OfType<MenuItem>().ToList();
        foreach (var child in children) CollapseEmptyBranches(child);

        if (children.Count > 0 && children.All(child => child.Visibility != System.Windows.Visibility.Visible))
        {
            item.Visibility = System.Windows.Visibility.Collapsed;
            item.IsEnabled = false;
        }

        return item.Visibility == System.Windows.Visibility.Visible;
    }

    private static bool IsEffectivelyVisible(MenuItem item)
    {
        if (item.Visibility != System.Windows.Visibility.Visible || !item.IsEnabled)
            return false;

        // Walks up the logical tree from the item itself, so a hidden, collapsed or disabled
        // MenuItem ancestor also makes it unreachable.
        for (System.Windows.DependencyObject? current = item;
             current != null;
             current = System.Windows.LogicalTreeHelper.GetParent(current))
        {
            if (current is MenuItem menuItem &&
                (menuItem.Visibility != System.Windows.Visibility.Visible || !menuItem.IsEnabled))
            {
                return false;
            }
        }

        return true;
    }

    private static IEnumerable<MenuItem> Enumerate(ItemCollection items)
    {
        foreach (MenuItem item in items.OfType<MenuItem>())
        {
            yield return item;
            foreach (var child in Enumerate(item.Items))
                yield return child;
        }
    }
}
