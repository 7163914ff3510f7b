/*
 * Works out which record ids a bulk action on one master table should act on. Rows the user has
 * selected in the view model take priority. Only when nothing is selected does the code query the
 * database for that table, optionally narrowing the result to inactive rows that match the view
 * model's name and remark text. Each table is projected into the same BulkExportRow shape, so one
 * filter and one id projection serve every kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Views.Utilities;

public partial class BulkToolsView : UserControl
{
    /// <summary>
    /// Returns distinct ids from the selection, or from the table of the given kind when nothing is
    /// selected. applyDeleteFilters matters only on the database path; a non-empty selection is
    /// returned as is, without any filtering.
    /// </summary>
    private async Task<List<int>> GetSelectedIdsAsync(BulkMasterKind kind, bool applyDeleteFilters)
    {
        // Without the expected view model there is no selection or filter text to read, so the
        // result is an empty list rather than an exception.
        if (DataContext is not BulkToolsViewModel vm)
            return [];

        // Duplicates are dropped so a row selected twice counts once; for example, selected ids 5,
        // 5 and 9 give [5, 9].
        var selected = vm.GetSelectedRows(kind)
            .Select(x => x.Id)
            .Distinct()
            .ToList();

        // A non-empty selection returns here before any query runs, so the delete filters below
        // never narrow rows the user picked by hand.
        if (selected.Count > 0)
            return selected;

        // A new context is created for each call and disposed asynchronously when the method
        // returns; AsNoTracking below means nothing read is tracked for saving.
        await using var db = new MasterDbContext();
        IQueryable<BulkExportRow> query;

        // Every branch maps its table to BulkExportRow and puts a table-specific column (website,
        // mobile, party code or code) into Extra. The shared predicate and the final id projection
        // can then work on one type.
        switch (kind)
        {
            case BulkMasterKind.Brands:
                query = db.Brands.AsNoTracking().Select(x => new BulkExportRow { Id = x.Id, Name = x.Name, IsActive = x.IsActive, Notes = x.Notes, Extra = x.Website, CreatedAt = x.CreatedAt, CreatedBy = x.CreatedBy });
                if (applyDeleteFilters)
                {
                    // Only inactive rows qualify. A null RemarkContains or NameContains switches
                    // that test off; otherwise the text must occur ignoring case, and a null note
                    // is compared as an empty string.
                    query = query.Where(x => !x.IsActive
                        && vm.InactiveSince == null
                        && (vm.RemarkContains == null || (x.Notes ?? string.Empty).Contains(vm.RemarkContains, StringComparison.OrdinalIgnoreCase))
                        && (vm.NameContains == null || x.Name.Contains(vm.NameContains, StringComparison.OrdinalIgnoreCase)));
                }
                break;

            case BulkMasterKind.PurchaseBoys:
                query = db.PurchaseByBoys.AsNoTracking().Select(x => new BulkExportRow { Id = x.Id, Name = x.Name, IsActive = x.IsActive, Notes = x.Notes, Extra = x.Mobile, CreatedAt = x.CreatedAt, CreatedBy = x.CreatedBy });
                if (applyDeleteFilters)
                {
                    // The predicate is the same for every kind, so any change to the filter rules
                    // must be repeated in each branch.
                    query = query.Where(x => !x.IsActive
                        && vm.InactiveSince == null
                        && (vm.RemarkContains == null || (x.Notes ?? string.Empty).Contains(vm.RemarkContains, StringComparison.OrdinalIgnoreCase))
                        && (vm.NameContains == null || x.Name.Contains(vm.NameContains, StringComparison.OrdinalIgnoreCase)));
                }
                break;

            case BulkMasterKind.Customers:
                query = db.Customers.AsNoTracking().Select(x => new BulkExportRow { Id = x.Id, Name = x.Name, IsActive = x.IsActive, Notes = x.Notes, Extra = x.PartyCode, CreatedAt = x.CreatedAt, CreatedBy = x.CreatedBy });
                if (applyDeleteFilters)
                {
                    query = query.Where(x => !x.IsActive
                        && vm.InactiveSince == null
                        && (vm.RemarkContains == null || (x.Notes ?? string.Empty).Contains(vm.RemarkContains, StringComparison.OrdinalIgnoreCase))
                        && (vm.NameContains == null || x.Name.Contains(vm.NameContains, StringComparison.OrdinalIgnoreCase)));
                }
                break;

            case BulkMasterKind.Suppliers:
                query = db.Suppliers.AsNoTracking().Select(x => new BulkExportRow { Id = x.Id, Name = x.Name, IsActive = x.IsActive, Notes = x.Notes, Extra = x.PartyCode, CreatedAt = x.CreatedAt, CreatedBy = x.CreatedBy });
                if (applyDeleteFilters)
                {
                    query = query.Where(x => !x.IsActive
                        && vm.InactiveSince == null
                        && (vm.RemarkContains == null || (x.Notes ?? string.Empty).Contains(vm.RemarkContains, StringComparison.OrdinalIgnoreCase))
                        && (vm.NameContains == null || x.Name.Contains(vm.NameContains, StringComparison.OrdinalIgnoreCase)));
                }
                break;

            case BulkMasterKind.Transporters:
                query = db.Transporters.AsNoTracking().Select(x => new BulkExportRow { Id = x.Id, Name = x.Name, IsActive = x.IsActive, Notes = x.Notes, Extra = x.PartyCode, CreatedAt = x.CreatedAt, CreatedBy = x.CreatedBy });
                if (applyDeleteFilters)
                {
                    query = query.Where(x => !x.IsActive
                        && vm.InactiveSince == null
                        && (vm.RemarkContains == null || (x.Notes ?? string.Empty).Contains(vm.RemarkContains, StringComparison.OrdinalIgnoreCase))
                        && (vm.NameContains == null || x.Name.Contains(vm.NameContains, StringComparison.OrdinalIgnoreCase)));
                }
                break;

            case BulkMasterKind.Areas:
                query = db.Areas.AsNoTracking().Select(x => new BulkExportRow { Id = x.Id, Name = x.Name, IsActive = x.IsActive, Notes = x.Notes, Extra = x.Code, CreatedAt = x.CreatedAt, CreatedBy = x.CreatedBy });
                if (applyDeleteFilters)
                {
                    query = query.Where(x => !x.IsActive
                        && vm.InactiveSince == null
                        && (vm.RemarkContains == null || (x.Notes ?? string.Empty).Contains(vm.RemarkContains, StringComparison.OrdinalIgnoreCase))
                        && (vm.NameContains == null || x.Name.Contains(vm.NameContains, StringComparison.OrdinalIgnoreCase)));
                }
                break;

            // An unrecognised kind yields no ids and no query is run.
            default:
                return [];
        }

        // Only the ids are fetched from the database. With applyDeleteFilters false, this is every
        // id in the chosen table.
        return await query.Select(x => x.Id).ToListAsync();
    }
}
