/*
 * Turns two lists of account entries into the rows of a two-column T-form report. Each row pairs a
 * left-side line (debit or liabilities) with a right-side line (credit or assets). BuildHierarchy
 * walks a parent-linked group tree and honours the expanded/collapsed state of each group.
 * BuildTradingOrProfitLoss and BuildBalanceSheet take flat entries, sort them and insert
 * group-name headers. Every path first builds one SideLine list per side, then PairSides zips the
 * two lists, adds a section header row at the top and a Total row at the end.
 */
#nullable enable

using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>Builds T-form Final Account rows: Dr side | Cr side.</summary>
public static class FinalAccountTFormBuilder
{
    /// <summary>
    /// Hierarchical builder giving every side its own collapsible tree
    /// (groups under groups, ledgers under innermost groups).
    /// </summary>
    public static List<FinalAccountTFormRow> BuildHierarchy(FinalAccountHierarchy hierarchy)
    {
        // Balance sheets use Liabilities/Assets labels without prefixes; other statements use
        // Debit/Credit with To/By prefixes. With ShowZeroHeads on, the side string must equal
        // FinalAccountGroup.Side.
        if (hierarchy.IsBalanceSheet)
        {
            var liab = BuildHierarchySide(
                hierarchy.Liabilities, hierarchy.Groups, hierarchy.ExpandedLeftGroupIds, hierarchy.ShowZeroHeads, "Liabilities",
                e => e.AccountGroupId, e => e.AccountName, e => e.Amount, e => e.SortOrder);
            var asst = BuildHierarchySide(
                hierarchy.Assets, hierarchy.Groups, hierarchy.ExpandedRightGroupIds, hierarchy.ShowZeroHeads, "Assets",
                e => e.AccountGroupId, e => e.AccountName, e => e.Amount, e => e.SortOrder);
            // Totals are summed over every source entry, so they do not depend on which groups are
            // expanded or hidden.
            return PairSides(
                liab, asst,
                hierarchy.Liabilities.Sum(e => e.Amount),
                hierarchy.Assets.Sum(e => e.Amount), "Liabilities", "Assets");
        }

        var debit = BuildHierarchySide(
            hierarchy.Debit, hierarchy.Groups, hierarchy.ExpandedLeftGroupIds, hierarchy.ShowZeroHeads, "Debit",
            e => e.AccountGroupId, e => e.AccountName, e => e.Amount, e => e.SortOrder, name => PrefixToBy(name, debitSide: true));
        var credit = BuildHierarchySide(
            hierarchy.Credit, hierarchy.Groups, hierarchy.ExpandedRightGroupIds, hierarchy.ShowZeroHeads, "Credit",
            e => e.AccountGroupId, e => e.AccountName, e => e.Amount, e => e.SortOrder, name => PrefixToBy(name, debitSide: false));
        return PairSides(
            debit, credit,
            hierarchy.Debit.Sum(e => e.Amount), hierarchy.Credit.Sum(e => e.Amount),
            "Debit (Dr)", "Credit (Cr)");
    }

    /// <summary>
    /// Produces one side's display lines in depth-first order, group headers first and then their
    /// contents.
    /// </summary>
    private static List<SideLine> BuildHierarchySide<T>(
        IEnumerable<T> source,
        IReadOnlyList<FinalAccountGroup> groups,
        IReadOnlySet<int> expanded,
        bool showZero,
        string side,
        Func<T, int> groupId,
        Func<T, string> name,
        Func<T, decimal> amount,
        Func<T, int> order,
        Func<string, string>? prefix = null)
    {
        var entries = source.ToList();
        var groupMap = groups.ToDictionary(g => g.Id);
        var lines = new List<SideLine>();

        // Groups reachable from the group of any entry, walking to the root (guards cycles).
        var visible = new HashSet<int>();
        // Marks every ancestor of each ledger's group as visible. For example, a ledger in group 7
        // whose parent is 3 (with no parent) makes {7, 3} visible. The per-entry path set stops
        // the walk if a parent chain loops back.
        foreach (var e in entries.Where(e => groupId(e) > 0))
        {
            int id = groupId(e);
            var path = new HashSet<int>();
            while (groupMap.TryGetValue(id, out var g) && path.Add(id))
            {
                visible.Add(id);
                // A null parent becomes 0, which ends the walk unless a group has Id 0.
                id = g.ParentId ?? 0;
            }
        }
        // Groups reached through entries stay visible whatever their Side; this only adds the
        // remaining groups of this side.
        if (showZero)
        {
            // "Show zero-balance head accounts": include every group of this side.
            foreach (var g in groups.Where(g => g.Side == side)) visible.Add(g.Id);
        }

        var byGroup = entries.GroupBy(groupId).ToDictionary(g => g.Key, g => g.ToList());
        // Maps each parent id to its sorted visible children. A group whose parent is not visible
        // is keyed under 0, so it is promoted to the top level.
        var children = groups
            .Where(g => visible.Contains(g.Id))
            .GroupBy(g => g.ParentId is int p && visible.Contains(p) ? p : 0)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList());

        // Sums a group's own ledgers plus all visible descendants. For example, group 3 with a 100
        // ledger and child 7 with a 50 ledger gives 150. Removing the id afterwards limits the
        // guard to the current branch.
        decimal Subtotal(int id, HashSet<int> path)
        {
            if (!path.Add(id)) return 0m; // cycle guard
            decimal total = byGroup.GetValueOrDefault(id)?.Sum(amount) ?? 0m;
            foreach (var child in children.GetValueOrDefault(id) ?? [])
                total += Subtotal(child.Id, path);
            path.Remove(id);
            return total;
        }

        void Walk(FinalAccountGroup group, int depth, HashSet<int> path)
        {
            if (!path.Add(group.Id)) return; // cycle guard
            // A header always shows its whole subtree total, even when collapsed.
            decimal total = Subtotal(group.Id, []);
            // Zero-total groups and everything beneath them are dropped unless zero heads are
            // requested.
            if (!showZero && total == 0m)
            {
                path.Remove(group.Id);
                return;
            }

            lines.Add(new SideLine
            {
                Particulars = new string(' ', depth * 3) + (expanded.Contains(group.Id) ? "▼ " : "▶ ") + (prefix?.Invoke(group.Name) ?? group.Name),
                Amount = total,
                IsGroupHeader = true,
                GroupId = group.Id
            });

            // Collapsed groups show only their header. Expanded groups list child groups before
            // their own ledgers, which keep source order.
            if (expanded.Contains(group.Id))
            {
                foreach (var child in children.GetValueOrDefault(group.Id) ?? [])
                    Walk(child, depth + 1, path);
                foreach (var e in byGroup.GetValueOrDefault(group.Id) ?? [])
                    lines.Add(new SideLine
                    {
                        Particulars = new string(' ', (depth + 1) * 3) + (prefix?.Invoke(name(e)) ?? name(e)),
                        Amount = amount(e),
                        Source = e
                    });
            }
            path.Remove(group.Id);
        }

        // Ledgers whose group is missing are rendered directly.
        var ungrouped = entries.Where(e => !groupMap.ContainsKey(groupId(e)))
                               .Select(e => (Order: order(e), Group: (FinalAccountGroup?)null, Entry: e))
                               .ToList();
        // Root groups and ungrouped ledgers are merged into one ordering, by SortOrder and then by
        // name. The entry name is read only for ungrouped items, because ?? short-circuits on a
        // group's name.
        var topLevel = (children.GetValueOrDefault(0) ?? [])
                        .Select(g => (Order: g.SortOrder, Group: (FinalAccountGroup?)g, Entry: (T)default!))
                        .Concat(ungrouped)
                        .OrderBy(x => x.Order)
                        .ThenBy(x => x.Group?.Name ?? name(x.Entry!));

        foreach (var item in topLevel)
        {
            if (item.Group is not null) Walk(item.Group, 0, []);
            else lines.Add(new SideLine { Particulars = prefix?.Invoke(name(item.Entry!)) ?? name(item.Entry!), Amount = amount(item.Entry!), Source = item.Entry! });
        }

        return lines;
    }

    public static List<FinalAccountTFormRow> BuildTradingOrProfitLoss(
        IEnumerable<ProfitLossEntry> debitEntries,
        IEnumerable<ProfitLossEntry> creditEntries,
        bool useToByPrefix = true)
    {
        // Reuses the input when it is already a list, so the amounts can be summed again without
        // enumerating twice.
        var debit = debitEntries as IList<ProfitLossEntry> ?? debitEntries.ToList();
        var credit = creditEntries as IList<ProfitLossEntry> ?? creditEntries.ToList();
        var left = ExpandProfitLossSide(debit, debitSide: true, useToByPrefix);
        var right = ExpandProfitLossSide(credit, debitSide: false, useToByPrefix);
        return PairSides(left, right, debit.Sum(e => e.Amount), credit.Sum(e => e.Amount), "Debit (Dr)", "Credit (Cr)");
    }

    public static List<FinalAccountTFormRow> BuildBalanceSheet(
        IEnumerable<BalanceSheetEntry> liabilities,
        IEnumerable<BalanceSheetEntry> assets)
    {
        var liab = liabilities as IList<BalanceSheetEntry> ?? liabilities.ToList();
        var assetList = assets as IList<BalanceSheetEntry> ?? assets.ToList();
        var left = ExpandBalanceSide(liab);
        var right = ExpandBalanceSide(assetList);
        return PairSides(
            left,
            right,
            liab.Sum(e => e.Amount),
            assetList.Sum(e => e.Amount),
            leftHeader: "Liabilities",
            rightHeader: "Assets");
    }

    private static List<SideLine> ExpandProfitLossSide(IList<ProfitLossEntry> entries, bool debitSide, bool useToByPrefix)
    {
        // Sorting by group after SortOrder keeps entries of one group adjacent, which
        // ExpandGrouped needs to emit a single header per group.
        var ordered = entries
            .OrderBy(e => e.SortOrder)
            .ThenBy(e => e.GroupName)
            .ThenBy(e => e.AccountName)
            .ToList();

        return ExpandGrouped(
            ordered,
            e => e.GroupName,
            e => e.AccountName,
            e => e.Amount,
            e => e.IsGroupSummary,
            e => e,
            // P&L uses To/By prefixes instead of indentation.
            useToByPrefix ? name => PrefixToBy(name, debitSide) : null);
    }

    private static List<SideLine> ExpandBalanceSide(IList<BalanceSheetEntry> entries)
    {
        var ordered = entries
            .OrderBy(e => e.SortOrder)
            .ThenBy(e => e.GroupName)
            .ThenBy(e => e.AccountName)
            .ToList();

        return ExpandGrouped(
            ordered,
            e => e.GroupName,
            e => e.AccountName,
            e => e.Amount,
            e => e.IsGroupSummary,
            e => e);
    }

    /// <summary>
    /// Walks pre-sorted entries and emits a header line whenever the group name changes.
    /// </summary>
    private static List<SideLine> ExpandGrouped<T>(
        List<T> ordered,
        Func<T, string> groupName,
        Func<T, string> accountName,
        Func<T, decimal> amount,
        Func<T, bool> isGroupSummary,
        Func<T, object> source,
        Func<string, string>? namePrefix = null)
    {
        var lines = new List<SideLine>();
        string? currentGroup = null;
        // Headers appear only if at least one entry is not a group summary and there is more than
        // one distinct group name, compared case-insensitively. For example, if every entry is in
        // "Current Assets", no headers or indentation are added.
        bool groupHeaders = ordered.Any(e => !isGroupSummary(e))
            && ordered.Select(groupName).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;

        foreach (var entry in ordered)
        {
            var group = groupName(entry) ?? string.Empty;
            // Summary entries never start a header and do not update currentGroup.
            if (groupHeaders && !isGroupSummary(entry) && !string.Equals(group, currentGroup, StringComparison.OrdinalIgnoreCase))
            {
                currentGroup = group;
                // A blank group name still becomes the current group but produces no header line.
                if (!string.IsNullOrWhiteSpace(group))
                    lines.Add(new SideLine { Particulars = group, Amount = null, IsGroupHeader = true });
            }

            var name = accountName(entry) ?? string.Empty;
            // A prefix replaces the two-space indentation, so prefixed lines are never indented.
            if (namePrefix is not null)
                name = namePrefix(name);
            else if (groupHeaders && !isGroupSummary(entry))
                name = "  " + name;

            lines.Add(new SideLine
            {
                Particulars = name,
                Amount = amount(entry),
                Source = source(entry)
            });
        }

        return lines;
    }

    /// <summary>Credit lines start with "By"; debit lines with "To".</summary>
    private static string PrefixToBy(string name, bool debitSide)
    {
        // Names that already start with "To " or "By " (any case) are returned trimmed but
        // otherwise unchanged. For example, debit "Purchases" becomes "To Purchases", while "by
        // Sales" stays as it is.
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0) return trimmed;
        if (trimmed.StartsWith("To ", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("By ", StringComparison.OrdinalIgnoreCase))
            return trimmed;
        return debitSide ? $"To {trimmed}" : $"By {trimmed}";
    }

    /// <summary>
    /// Zips the two sides index by index and pads the shorter side with empty particulars and null
    /// amounts. For example, 3 left lines and 5 right lines give 5 body rows, plus the header and
    /// Total rows, 7 in all.
    /// </summary>
    private static List<FinalAccountTFormRow> PairSides(
        List<SideLine> left,
        List<SideLine> right,
        decimal leftTotal,
        decimal rightTotal,
        string leftHeader,
        string rightHeader)
    {
        var rows = new List<FinalAccountTFormRow>
        {
            new()
            {
                LeftParticulars = leftHeader,
                RightParticulars = rightHeader,
                IsSectionHeader = true
            }
        };

        int i = 0, j = 0;
        while (i < left.Count || j < right.Count)
        {
            var l = i < left.Count ? left[i] : null;
            var r = j < right.Count ? right[j] : null;
            rows.Add(new FinalAccountTFormRow
            {
                LeftParticulars = l?.Particulars ?? string.Empty,
                LeftAmount = l?.Amount,
                LeftSource = l?.Source,
                LeftGroupId = l?.GroupId ?? 0,
                LeftIsGroup = l?.IsGroupHeader ?? false,
                RightParticulars = r?.Particulars ?? string.Empty,
                RightAmount = r?.Amount,
                RightSource = r?.Source,
                RightGroupId = r?.GroupId ?? 0,
                RightIsGroup = r?.IsGroupHeader ?? false,
                IsGroupHeader = l?.IsGroupHeader == true || (r?.IsGroupHeader ?? false),
            });
            if (l != null) i++;
            if (r != null) j++;
        }

        // The Total row uses the totals passed in, not a sum of the displayed lines.
        rows.Add(new FinalAccountTFormRow
        {
            LeftParticulars = "Total",
            LeftAmount = leftTotal,
            RightParticulars = "Total",
            RightAmount = rightTotal,
            IsTotalRow = true
        });

        return rows;
    }

    /// <summary>
    /// GroupId stays 0 except for hierarchy group headers, and Amount is null for the flat
    /// group-name headers.
    /// </summary>
    private sealed class SideLine
    {
        public string Particulars { get; init; } = string.Empty;
        public decimal? Amount { get; init; }
        public object? Source { get; init; }
        public bool IsGroupHeader { get; init; }
        public int GroupId { get; init; }
    }
}
