/*
 * Numbers the items of a WPF Menu in depth-first order and parses typed numbers such as "12" or
 * "12n" back into a number and a flag. Apply runs one counter and one key table across the whole
 * tree, so items with the same key (same Tag, same Click handler names, or same path) share a
 * number. It writes the number in front of each header and into an attached property. The header
 * from before the first numbering is kept in a second attached property, so later Apply calls
 * rebuild from it. Reveal opens the submenus leading to one item and focuses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Services;

/// <summary>
/// Deterministic numbering of the whole main menu.
/// </summary>
public static class MenuGoCatalog
{
    /// <summary>
    /// Stores an item's header as first seen; null until OriginalHeader reads that item.
    /// </summary>
    private static readonly DependencyProperty OriginalHeaderProperty =
        DependencyProperty.RegisterAttached(
            "OriginalHeader",
            typeof(string),
            typeof(MenuGoCatalog),
            new PropertyMetadata(null));

    /// <summary>
    /// Number written by Walk; the default 0 means the item was not numbered.
    /// </summary>
    private static readonly DependencyProperty NumberProperty =
        DependencyProperty.RegisterAttached(
            "Number",
            typeof(int),
            typeof(MenuGoCatalog),
            new PropertyMetadata(0));

    /// <summary>
    /// Non-public UIElement member holding the routed-event handler table; if reflection finds
    /// nothing here, no Click method names are read.
    /// </summary>
    private static readonly PropertyInfo? EventHandlersStoreProperty =
        typeof(UIElement).GetProperty(
            "EventHandlersStore",
            BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Looked up on the first handler store and reused for every later item.
    /// </summary>
    private static MethodInfo? _getRoutedEventHandlers;

    public sealed record Entry(
        int Number,
        string Label,
        string Path,
        MenuItem Item,
        bool OpensSubmenu,
        string? ClickMethod);

    /// <summary>
    /// Accepts digits with at most one trailing N or n: "12" and "12n" pass; "n", "1n2" and "1nn"
    /// fail. Null or empty returns true.
    /// </summary>
    public static bool IsGoText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        var sawN = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsDigit(c))
            {
                if (sawN)
                {
                    return false;
                }
            }
            else if (c == 'N' || c == 'n')
            {
                if (sawN || i == 0)
                {
                    return false;
                }

                sawN = true;
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Example: " 42n " is trimmed, sets openNew and parses 42. Unlike IsGoText, empty text returns
    /// false, and digits too large for int fail in int.TryParse.
    /// </summary>
    public static bool TryParseGo(string? text, out int number, out bool openNew)
    {
        number = 0;
        openNew = false;
        var t = (text ?? string.Empty).Trim();
        if (t.Length == 0 || !IsGoText(t))
        {
            return false;
        }

        if (t.EndsWith('n') || t.EndsWith('N'))
        {
            openNew = true;
            t = t[..^1];
        }

        return t.Length > 0 && int.TryParse(t, out number);
    }

    public static int GetNumber(MenuItem item) => (int)item.GetValue(NumberProperty);

    /// <summary>Remove an existing number prefix before renumbering.</summary>
    public static string StripNumberPrefix(string text)
    {
        // Example: "12  Save" returns "Save"; "12" alone or "2024Report" come back unchanged
        // because no whitespace follows the digits.
        var i = 0;
        while (i < text.Length && char.IsDigit(text[i])) i++;
        if (i == 0 || i >= text.Length || !char.IsWhiteSpace(text[i]))
        {
            return text;
        }

        return text[i..].TrimStart();
    }

    public static string CleanLabel(object? header)
    {
        if (header is not string raw)
        {
            return string.Empty;
        }

        // A non-string header gives an empty label, which makes Walk skip the item.
        return StripNumberPrefix(raw)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("&&", "&", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Number the entire current menu tree.
    /// </summary>
    public static IReadOnlyList<Entry> Apply(Menu menu)
    {
        // Shared by all top-level branches, so a key repeated anywhere in the menu reuses its
        // first number.
        var entries = new List<Entry>();
        var assigned = new Dictionary<string, int>(StringComparer.Ordinal);
        var next = 1;

        foreach (var top in menu.Items.OfType<MenuItem>())
        {
            Walk(top, [], entries, assigned, ref next);
        }

        return entries;
    }

    public static void Reveal(Menu menu, MenuItem item)
    {
        foreach (var top in menu.Items.OfType<MenuItem>())
        {
            // Closes every open submenu so that only the branch leading to the item stays open.
            CloseBranch(top);
        }

        var chain = new List<MenuItem>();
        for (MenuItem? current = item; current is not null; current = current.Parent as MenuItem)
        {
            chain.Add(current);
        }

        // Reversed so that each parent opens before its child.
        chain.Reverse();
        foreach (var header in chain)
        {
            header.IsSubmenuOpen = true;
        }

        item.Focus();
        Keyboard.Focus(item);
    }

    private static void CloseBranch(MenuItem item)
    {
        foreach (var child in item.Items.OfType<MenuItem>())
        {
            CloseBranch(child);
        }

        item.IsSubmenuOpen = false;
    }

    private static void Walk(
        MenuItem item,
        List<string> parents,
        List<Entry> entries,
        Dictionary<string, int> assigned,
        ref int next)
    {
        // Built from the unnumbered header, so repeated Apply calls replace the prefix instead of
        // adding another.
        var rawHeader = OriginalHeader(item);
        var label = CleanLabel(rawHeader);
        // A blank label skips the item and its whole subtree, and no number is used up.
        if (string.IsNullOrWhiteSpace(label))
        {
            return;
        }

        var path = new List<string>(parents) { label };
        var joined = string.Join("  ›  ", path);
        // Branches are keyed by path, so each location gets its own number. Leaves are keyed by
        // command, so one handler placed under two menus gets one number.
        var isCycle = item.Name == "OpenWindowsMenuItem"
                      || item.Items.OfType<MenuItem>().Any();
        var key = isCycle ? "path:" + joined : CommandKey(item, joined);

        if (!assigned.TryGetValue(key, out var number))
        {
            number = next++;
            assigned[key] = number;
        }

        // StripNumberPrefix later removes these digits and spaces to recover the title.
        item.Header = $"{number}  {rawHeader}";
        item.SetValue(NumberProperty, number);
        entries.Add(new Entry(
            number,
            label,
            joined,
            item,
            isCycle,
            TryGetClickMethodName(item)));

        // Its children are never walked, so they keep number 0.
        if (item.Name == "OpenWindowsMenuItem")
        {
            return;
        }

        foreach (var child in item.Items.OfType<MenuItem>())
        {
            Walk(child, path, entries, assigned, ref next);
        }
    }

    private static string OriginalHeader(MenuItem item)
    {
        if (item.GetValue(OriginalHeaderProperty) is string saved)
        {
            return saved;
        }

        var current = item.Header as string ?? string.Empty;
        item.SetValue(OriginalHeaderProperty, current);
        return current;
    }

    /// <summary>
    /// Tag comes first, then the Click handler names, then the path. The prefixes keep the three
    /// kinds of key from matching one another.
    /// </summary>
    private static string CommandKey(MenuItem item, string path)
    {
        if (item.Tag is string tag && !string.IsNullOrWhiteSpace(tag))
        {
            return "tag:" + tag.Trim();
        }

        var method = TryGetClickMethodName(item);
        if (!string.IsNullOrEmpty(method))
        {
            return "click:" + method;
        }

        return "path:" + path;
    }

    /// <summary>
    /// Method names for the routed Click handlers attached to this MenuItem.
    /// </summary>
    private static string? TryGetClickMethodName(MenuItem item)
    {
        var store = EventHandlersStoreProperty?.GetValue(item);
        if (store is null)
        {
            return null;
        }

        _getRoutedEventHandlers ??= store.GetType().GetMethod(
            "GetRoutedEventHandlers",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (_getRoutedEventHandlers?.Invoke(store, [MenuItem.ClickEvent]) is not Array handlers
            || handlers.Length == 0)
        {
            return null;
        }

        // Sorted ordinally and joined with '+', e.g. "OnOpen+OnSave", so the order in which
        // handlers were attached does not change the key.
        var names = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var entry in handlers)
        {
            if (entry is null)
            {
                continue;
            }

            var type = entry.GetType();
            // Reads the delegate from a Handler property, or else from a non-public _handler
            // field.
            var handler = type.GetProperty("Handler")?.GetValue(entry) as Delegate
                          ?? type.GetField(
                              "_handler",
                              BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(entry) as Delegate;
            foreach (var invocation in handler?.GetInvocationList() ?? [])
            {
                if (!string.IsNullOrEmpty(invocation.Method.Name))
                {
                    names.Add(invocation.Method.Name);
                }
            }
        }

        return names.Count == 0 ? null : string.Join("+", names);
    }
}
