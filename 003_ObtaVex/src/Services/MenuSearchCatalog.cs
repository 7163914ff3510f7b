/*
 * Builds a list of the menu's leaf commands, then filters and ranks it against a typed query. List
 * keeps only the items without child MenuItems that MenuVisibilityService.IsReachable accepts, and
 * it takes their numbers from MenuGoCatalog. Filter keeps the hits that contain every term, sorts
 * the best ranks first and returns at most 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace ObtaVex.Services;

public static class MenuSearchCatalog
{
    public sealed record Hit(
        string Title,
        string Path,
        string Shortcut,
        MenuItem Item,
        int Number)
    {
        /// <summary>
        /// Number 0 means the item was never numbered, so no prefix is shown.
        /// </summary>
        public string DisplayTitle => Number > 0
            ? $"{Number}  {Title}"
            : Title;
    }

    public static IReadOnlyList<Hit> List(Menu menu)
    {
        var hits = new List<Hit>();
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            Walk(item, [], hits);
        }

        return hits;
    }

    public static IReadOnlyList<Hit> Filter(IReadOnlyList<Hit> hits, string? query)
    {
        var terms = (query ?? string.Empty).Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        IEnumerable<Hit> filtered = hits;
        if (terms.Length > 0)
        {
            filtered = hits.Where(hit =>
            {
                // Every term must appear, ignoring case, so "1" also matches item 12.
                var haystack = $"{hit.Number} {hit.Title} {hit.Path} {hit.Shortcut}";
                return terms.All(term =>
                    haystack.Contains(term, StringComparison.OrdinalIgnoreCase));
            });
        }

        // Hits with equal rank are ordered by path.
        return filtered
            .OrderBy(hit => Rank(hit, terms))
            .ThenBy(hit => hit.Path, StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToList();
    }

    private static void Walk(MenuItem item, List<string> parents, List<Hit> hits)
    {
        if (item.Name == "OpenWindowsMenuItem")
        {
            return;
        }

        var title = CleanHeader(item.Header);
        if (string.IsNullOrWhiteSpace(title))
        {
            return;
        }

        var path = new List<string>(parents) { title };
        var children = item.Items.OfType<MenuItem>().ToList();
        // Branches are not hits, but their children are still walked.
        if (children.Count == 0 && MenuVisibilityService.IsReachable(item))
        {
            hits.Add(new Hit(
                title,
                string.Join("  ›  ", path),
                item.InputGestureText ?? string.Empty,
                item,
                MenuGoCatalog.GetNumber(item)));
        }

        foreach (var child in children)
        {
            Walk(child, path, hits);
        }
    }

    private static int Rank(Hit hit, string[] terms)
    {
        if (terms.Length == 0)
        {
            return 1;
        }

        // An exact number ranks first, e.g. "12" puts item 12 above titles that contain "12".
        if (terms.Length == 1 && int.TryParse(terms[0], out var number)
            && hit.Number == number)
        {
            return 0;
        }

        // The terms are matched as one phrase: a title prefix ranks 0, a title containing it 1, a
        // shortcut containing it 2, anything else 3.
        var whole = string.Join(' ', terms);
        if (hit.Title.StartsWith(whole, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (hit.Title.Contains(whole, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        if (hit.Shortcut.Contains(whole, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        return 3;
    }

    private static string CleanHeader(object? header)
    {
        if (header is not string raw)
        {
            return string.Empty;
        }

        // Strips the number prefix that MenuGoCatalog.Apply writes into headers.
        return MenuGoCatalog.StripNumberPrefix(raw)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("&&", "&", StringComparison.Ordinal)
            .Trim();
    }
}
