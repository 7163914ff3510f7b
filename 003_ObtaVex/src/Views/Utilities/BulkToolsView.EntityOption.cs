/*
 * Collects what the bulk tools need to describe and carry out work: a picker entry for a master or
 * transaction kind, a helper that builds a list of planned-change lines, and a query that gathers
 * the IDs of master records to delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Views.Utilities;

public partial class BulkToolsView : UserControl
{
    /// <summary>
    /// ToString returns Label, so a control that shows the item itself displays its label.
    /// </summary>
    private sealed class EntityOption
    {
        public string Label { get; init; } = string.Empty;
        public string Group { get; init; } = string.Empty;
        public bool IsMaster { get; init; }
        public BulkMasterKind? MasterKind { get; init; }
        public BulkTransactionKind? TxnKind { get; init; }
        public override string ToString() => Label;
    }

    private static void PlanIf(bool selected, string name, string value, List<string> planned)
    {
        if (!selected) return;
        // A blank value leaves just the name, so "Rate" with "" adds "Rate", while "Rate" with "5"
        // adds "Rate: 5".
        planned.Add(string.IsNullOrWhiteSpace(value) ? name : $"{name}: {value}");
    }

    private async System.Threading.Tasks.Task<System.Collections.Generic.List<int>> GetMasterDeleteTargetIdsAsync(BulkMasterKind kind, MasterDbContext master)
    {
        switch (kind)
        {
            case BulkMasterKind.Party:
                // Only the Id column is read, so no entities are loaded for change tracking.
                return await ApplyPartyDeleteFilters(master.Parties.AsNoTracking()).Select(p => p.Id).ToListAsync();
            case BulkMasterKind.Product:
                return await ApplyProductDeleteFilters(master.Products.AsNoTracking()).Select(p => p.Id).ToListAsync();
            case BulkMasterKind.LedgerGroup:
                {
                    var q = master.LedgerGroups.AsNoTracking().AsQueryable();
                    // With no group filter set, every ledger group is a delete target.
                    if (_delFilterGroupId is int gid) q = q.Where(g => g.LedgerAccountGroupId == gid);
                    return await q.Select(g => g.Id).ToListAsync();
                }
            default:
                // Other kinds return an empty list, so they select nothing for deletion.
                return new List<int>();
        }
    }
}
