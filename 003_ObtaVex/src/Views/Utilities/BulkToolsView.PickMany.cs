/*
 * Lets the bulk tools pick many records at once, either master entries or transactions, and
 * returns the ids the user chose. PickManyMastersAsync opens a master context and builds a query
 * of active rows of the chosen kind. It narrows parties, products and ledger groups by the delete
 * filters when asked, then hands the query to ShowMasterPick. PickManyTransactionsAsync loads the
 * newest 500 records of the chosen kind and passes them to ShowPick, with column names and party
 * and amount selectors. Kinds with no case give an empty list.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;

namespace ObtaVex.Views.Utilities
{
    public partial class BulkToolsView : UserControl
    {
        private async Task<List<int>> PickManyMastersAsync(BulkMasterKind kind, bool applyDeleteFilters)
        {
            // The context lives until the method returns, and each arm awaits ShowMasterPick, so
            // the query it receives is used while the context is still open.
            await using var master = _db.GetMasterContext();
            // Each arm starts from active rows only, read without tracking, and passes the same
            // filter key to both ApplyQuery and ShowMasterPick.
            return kind switch
            {
                BulkMasterKind.Party => await ShowMasterPick("Select Parties",
                    ApplyQuery(master.Parties.AsNoTracking().Where(p => p.IsActive), p => p.Name, HelpWindowSettingsService.FilterPartiesKey),
                    HelpWindowSettingsService.FilterPartiesKey, master),
                BulkMasterKind.Area => await ShowMasterPick("Select Areas",
                    ApplyQuery(master.Areas.AsNoTracking().Where(a => a.IsActive), a => a.Name, HelpWindowSettingsService.FilterAreasKey),
                    HelpWindowSettingsService.FilterAreasKey, master),
                BulkMasterKind.City => await ShowMasterPick("Select Cities",
                    ApplyQuery(master.Cities.AsNoTracking().Where(c => c.IsActive), c => c.Name, HelpWindowSettingsService.FilterCitiesKey),
                    HelpWindowSettingsService.FilterCitiesKey, master),
                BulkMasterKind.State => await ShowMasterPick("Select States",
                    ApplyQuery(master.States.AsNoTracking().Where(s => s.IsActive), s => s.Name, HelpWindowSettingsService.FilterStatesKey),
                    HelpWindowSettingsService.FilterStatesKey, master),
                BulkMasterKind.Head => await ShowMasterPick("Select Root Accounts",
                    ApplyQuery(master.Heads.AsNoTracking().Where(r => r.IsActive), r => r.Name, HelpWindowSettingsService.FilterHeadsKey),
                    HelpWindowSettingsService.FilterHeadsKey, master),
                BulkMasterKind.Category => await ShowMasterPick("Select Account Heads",
                    ApplyQuery(master.Categories.AsNoTracking().Where(c => c.IsActive), c => c.Name, HelpWindowSettingsService.FilterCategoriesKey),
                    HelpWindowSettingsService.FilterCategoriesKey, master),
                BulkMasterKind.Salesman => await ShowMasterPick("Select Salesmen",
                    ApplyQuery(master.Salesmen.AsNoTracking().Where(s => s.IsActive), s => s.Name, HelpWindowSettingsService.FilterSalesmenKey),
                    HelpWindowSettingsService.FilterSalesmenKey, master),
                BulkMasterKind.DeliveryMan => await ShowMasterPick("Select Delivery Men",
                    ApplyQuery(master.DeliveryMen.AsNoTracking().Where(d => d.IsActive), d => d.Name, HelpWindowSettingsService.FilterDeliveryMenKey),
                    HelpWindowSettingsService.FilterDeliveryMenKey, master),
                BulkMasterKind.Product => await ShowMasterPick("Select Products",
                    ApplyQuery(master.Products.AsNoTracking().Where(p => p.IsActive), p => p.Name, HelpWindowSettingsService.FilterProductsKey),
                    HelpWindowSettingsService.FilterProductsKey, master),
                BulkMasterKind.LedgerGroup => await ShowMasterPick("Select Ledger Groups",
                    ApplyQuery(master.LedgerAccountGroups.AsNoTracking().Where(g => g.IsActive), g => g.Name, HelpWindowSettingsService.FilterLedgerGroupsKey),
                    HelpWindowSettingsService.FilterLedgerGroupsKey, master),
                _ => new List<int>()
            };

            // This is a local function so it can read kind and applyDeleteFilters. Where filters
            // apply, they are composed onto the query before anything runs against the database.
            IQueryable<T> ApplyQuery<T>(IQueryable<T> q, Expression<Func<T, string>> nameField, string filterKey) where T : class
            {
                if (kind == BulkMasterKind.Party)
                {
                    // The round trip through object lets the generic query be used as its entity
                    // type. It succeeds only because the Party arm passes a Party query, so kind
                    // and query type must match in every arm.
                    var pq = (IQueryable<Party>)(object)q;
                    // Delete filters are added only when the caller asks for them and at least one
                    // party filter is set. The Product branch below follows the same rule.
                    if (applyDeleteFilters && HasPartyDeleteFilters())
                        pq = ApplyPartyDeleteFilters(pq);
                    return (IQueryable<T>)(object)pq;
                }
                if (kind == BulkMasterKind.Product)
                {
                    var prodQ = (IQueryable<Product>)(object)q;
                    if (applyDeleteFilters && HasProductDeleteFilters())
                        prodQ = ApplyProductDeleteFilters(prodQ);
                    return (IQueryable<T>)(object)prodQ;
                }
                // Areas, cities, states, heads, categories, salesmen and delivery men come back
                // unchanged.
                if (kind != BulkMasterKind.LedgerGroup)
                    return q;
                var groupQ = (IQueryable<LedgerAccountGroup>)(object)q;
                if (applyDeleteFilters && HasLedgerGroupDeleteFilters())
                    groupQ = groupQ.Where(g => g.RootId == _delFilterGroupId!.Value);
                return (IQueryable<T>)(object)groupQ;
            }
        }

        private async Task<List<int>> PickManyTransactionsAsync(BulkTransactionKind kind)
        {
            // The page context serves purchases, orders, delivery notes, bookings, dispatches and
            // challan collections. Sales and POS bills come from the company context instead.
            await using var page = _db.GetPageContext();
            var company = _db.GetCompanyContext();
            // The filter is built with both arguments null and is used only by the sales and POS
            // queries.
            var effectiveFilter = BuildTransactionFilter(null, null);

            switch (kind)
            {
                case BulkTransactionKind.Sales:
                    // With no company context there is nothing to pick, so an empty list is
                    // returned without opening a dialog.
                    if (company == null)
                        return new List<int>();
                    await company.InitializeAsync();
                    // Only the 500 highest ids are offered, newest first, so older bills cannot be
                    // picked from this list. Every other kind below keeps the same limit.
                    var sales = await Sales.GetSales(company, effectiveFilter)
                        .OrderByDescending(s => s.Id).Take(500).ToListAsync();
                    // Party?.Name gives null for a bill with no Party, so the selector does not
                    // throw on a missing party. Bills and POS bills share BulkDeleteBillsKey.
                    return ShowPick("Select Bills", "SaleId", sales, "SaleNo", "InvDate",
                        s => s.Party?.Name, s => s.NetAmt, HelpWindowSettingsService.BulkDeleteBillsKey);

                case BulkTransactionKind.Pos:
                    if (company == null)
                        return new List<int>();
                    await company.InitializeAsync();
                    // The list query starts here and is awaited inside the ShowPick call, so the
                    // list is fully loaded before the dialog receives it.
                    var pos = new Services.BillServices.POS(company).GetPOSBills(effectiveFilter)
                        .OrderByDescending(p => p.Id).Take(500).ToListAsync();
                    return ShowPick("Select POS Bills", "POSId", await pos, "PosNo", "InvDate",
                        p => p.Party?.Name, p => p.NetAmt, HelpWindowSettingsService.BulkDeleteBillsKey);

                case BulkTransactionKind.Purchase:
                    // Purchases, purchase orders, delivery notes, bookings and dispatches pass no
                    // settings key, unlike bills and challan collections.
                    return ShowPick("Select Purchase",
                        "PurchaseId", await page.Purchases.OrderByDescending(p => p.PurchaseId).Take(500).ToListAsync(),
                        "BillNo", "BillDate", p => p.Party?.Name, p => p.NetAmt);

                case BulkTransactionKind.PurchaseOrder:
                    return ShowPick("Select Purchase Order",
                        "PurchaseOrderId", await page.PurchaseOrders.OrderByDescending(p => p.PurchaseOrderId).Take(500).ToListAsync(),
                        "OrderNo", "OrderDate", p => p.Party?.Name, p => p.NetAmt);

                case BulkTransactionKind.DeliveryNote:
                    return ShowPick("Select Delivery Note",
                        "DeliveryNoteId", await page.DeliveryNotes.OrderByDescending(d => d.DeliveryNoteId).Take(500).ToListAsync(),
                        "DNNo", "DeliveryDate", d => d.Party?.Name, d => d.NetAmount);

                case BulkTransactionKind.Booking:
                    return ShowPick("Select Booking",
                        "Id", await page.Bookings.OrderByDescending(b => b.Id).Take(500).ToListAsync(),
                        "BookNo", "BookDate", b => b.Party?.Name, b => b.NetAmt);

                case BulkTransactionKind.Dispatch:
                    // The amount shown is the delivery note's net amount, which is null when the
                    // dispatch has no delivery note.
                    return ShowPick("Select Dispatch",
                        "Id", await page.Dispatches.OrderByDescending(d => d.Id).Take(500).ToListAsync(),
                        "DispatchNo", "DispatchDate", d =>
                            {
                                // Party text lists the delivery note's party first, then each
                                // booking party in item order, skipping names already listed. For
                                // example, a note for A with items booked by A, B and B gives "A,
                                // B".
                                var pList = new List<string>();

                                // Party from Delivery Note
                                if (d.DeliveryNote?.Party?.Name != null)
                                    pList.Add(d.DeliveryNote.Party.Name);

                                // Booking Parties from Bookings
                                foreach (var item in d.Items)
                                {
                                    if (item.Booking?.Party != null && !pList.Contains(item.Booking.Party.Name))
                                        pList.Add(item.Booking.Party.Name);
                                }

                                // With neither a delivery note party nor any booking party, the
                                // column gets null rather than an empty string.
                                return pList.Count > 0 ? string.Join(", ", pList) : null;
                            }, d => d.DeliveryNote?.NetAmount);

                case BulkTransactionKind.ChallanCollection:
                    // Challan collections list the delivery man in place of a party, and the cash
                    // amount as the value.
                    return ShowPick("Select Challan Collection",
                        "Id", await page.ChallanCollections.OrderByDescending(c => c.Id).Take(500).ToListAsync(),
                        "CollectionNo", "Date", c => c.DeliveryMan?.Name, c => c.CashAmount,
                        HelpWindowSettingsService.BulkDeleteChallanCollectionKey);
            }

            // This is reached by any kind the switch does not handle.
            return new List<int>();
        }
    }
}
