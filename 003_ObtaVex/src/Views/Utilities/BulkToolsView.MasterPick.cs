/*
 * For the chosen kind of master record, builds an ordered, read-only query over the matching table
 * and passes it to ShowMasterPick with a dialog title and a key string. The method returns the id
 * list from that call. Product, ledger group and party queries can be narrowed by the delete
 * filters. Every other kind lists all of its rows. A fresh database context is opened for each
 * call and stays open until the awaited pick finishes, so the query can still run against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Views.Utilities
{
    public partial class BulkToolsView : UserControl
    {
        /// <summary>
        /// applyDeleteFilters changes only the Product, LedgerGroup and Party cases. The other
        /// cases ignore it. Any kind not listed in the switch gets an empty list without opening a
        /// pick.
        /// </summary>
        private async Task<List<int>> Pick(BulkMasterKind kind, bool applyDeleteFilters)
        {
            // Built from the enum name, so BulkMasterKind.Tax gives "BulkPick.Tax". Every case
            // passes it to ShowMasterPick unchanged.
            string? args = "BulkPick." + kind.ToString();
            // await using disposes the context only after the returned task completes, which is
            // after ShowMasterPick has finished with db and the query built on it.
            await using var db = _db.GetMasterContext();
            switch (kind)
            {
                case BulkMasterKind.Product:
                {
                    // The order is set before any filter is added. Entity Framework composes the
                    // later Where into the same query, so filtered results stay sorted by
                    // ItemName.
                    IQueryable<Product> products = db.Products.AsNoTracking().OrderBy(p => p.ItemName);
                    if (applyDeleteFilters)
                        products = ApplyProductDeleteFilters(products);
                    // The "(filtered)" title needs both the flag and HasProductDeleteFilters. A
                    // caller passing false gets the plain title even when filters are set.
                    string title = applyDeleteFilters && HasProductDeleteFilters() ? "Select Products (filtered)" : "Select Products";
                    return await ShowMasterPick(title, products, args, db);
                }
                case BulkMasterKind.LedgerAccountGroup:
                    return await ShowMasterPick("Select Account Groups", db.LedgerAccountGroups.AsNoTracking().OrderBy(g => g.Name), args, db);
                case BulkMasterKind.LedgerGroup:
                {
                    IQueryable<LedgerGroup> groups = db.LedgerGroups.AsNoTracking().OrderBy(g => g.Name);
                    // The pattern match runs only when the nullable id has a value. With
                    // _delFilterGroupId = 5, only groups whose LedgerAccountGroupId is 5 remain.
                    // With null, every group is listed even when applyDeleteFilters is true.
                    if (applyDeleteFilters && _delFilterGroupId is int groupId)
                        groups = groups.Where(g => g.LedgerAccountGroupId == groupId);
                    // The title uses the same HasValue test as the filter, so "(filtered)" appears
                    // exactly when the Where was added.
                    string title = applyDeleteFilters && _delFilterGroupId.HasValue ? "Select Ledger Groups (filtered)" : "Select Ledger Groups";
                    return await ShowMasterPick(title, groups, args, db);
                }
                case BulkMasterKind.Area:
                    return await ShowMasterPick("Select Areas", db.Areas.AsNoTracking().OrderBy(a => a.Name), args, db);
                case BulkMasterKind.City:
                    return await ShowMasterPick("Select Cities", db.Cities.AsNoTracking().OrderBy(c => c.Name), args, db);
                case BulkMasterKind.State:
                    return await ShowMasterPick("Select States", db.States.AsNoTracking().OrderBy(s => s.Name), args, db);
                case BulkMasterKind.Root:
                    return await ShowMasterPick("Select Routes", db.Roots.AsNoTracking().OrderBy(r => r.Name), args, db);
                case BulkMasterKind.Category:
                    return await ShowMasterPick("Select Party Categories", db.Categories.AsNoTracking().OrderBy(c => c.Name), args, db);
                case BulkMasterKind.Salesman:
                    return await ShowMasterPick("Select Salesmen", db.Salesmen.AsNoTracking().OrderBy(s => s.Name), args, db);
                case BulkMasterKind.DeliveryMan:
                    return await ShowMasterPick("Select Delivery Men", db.DeliveryMen.AsNoTracking().OrderBy(d => d.Name), args, db);
                case BulkMasterKind.Transport:
                    return await ShowMasterPick("Select Transports", db.Transports.AsNoTracking().OrderBy(t => t.Name), args, db);
                case BulkMasterKind.CompanyDivision:
                    return await ShowMasterPick("Select Divisions", db.CompanyDivisions.AsNoTracking().OrderBy(d => d.Name), args, db);
                case BulkMasterKind.MainCompany:
                    return await ShowMasterPick("Select Companies", db.MainCompanies.AsNoTracking().OrderBy(c => c.Name), args, db);
                case BulkMasterKind.ItemGroup:
                    return await ShowMasterPick("Select Item Groups", db.ItemGroups.AsNoTracking().OrderBy(g => g.Name), args, db);
                case BulkMasterKind.ItemCategory:
                    return await ShowMasterPick("Select Item Categories", db.ItemCategories.AsNoTracking().OrderBy(c => c.Name), args, db);
                case BulkMasterKind.DrugSalt:
                    return await ShowMasterPick("Select Drug Salts", db.DrugSalts.AsNoTracking().OrderBy(d => d.Name), args, db);
                case BulkMasterKind.DrugSchedule:
                    return await ShowMasterPick("Select Drug Schedules", db.DrugSchedules.AsNoTracking().OrderBy(d => d.Name), args, db);
                case BulkMasterKind.HSN:
                    // HSN rows are ordered by Code; every other plain case orders by Name.
                    return await ShowMasterPick("Select HSN", db.HSNs.AsNoTracking().OrderBy(h => h.Code), args, db);
                case BulkMasterKind.Tax:
                    return await ShowMasterPick("Select Taxes", db.Taxes.AsNoTracking().OrderBy(t => t.Name), args, db);
                case BulkMasterKind.RetailPatient:
                    return await ShowMasterPick("Select Retail Patients", db.RetailPatients.AsNoTracking().OrderBy(p => p.Name), args, db);
                case BulkMasterKind.RetailDoctor:
                    return await ShowMasterPick("Select Retail Doctors", db.RetailDoctors.AsNoTracking().OrderBy(d => d.Name), args, db);
                case BulkMasterKind.Party:
                {
                    // Parties follow the same pattern as products: sort by Name, then optionally
                    // narrow with ApplyPartyDeleteFilters.
                    IQueryable<Party> parties = db.Parties.AsNoTracking().OrderBy(p => p.Name);
                    if (applyDeleteFilters)
                        parties = ApplyPartyDeleteFilters(parties);
                    string title = applyDeleteFilters && HasPartyDeleteFilters() ? "Select Parties (filtered)" : "Select Parties";
                    return await ShowMasterPick(title, parties, args, db);
                }
                default:
                    // An empty list rather than null lets callers iterate the result without a
                    // null check.
                    return new List<int>();
            }
        }
    }
}
