/*
 * Selects master records for multi-delete. It collects the IDs of Party, Product and Ledger Group
 * rows that match the related-master filters held in the _delFilter… fields, and it can also show
 * a multi-select picker over a master entity query. DeleteSelectAllMatching_Click and
 * RefreshDeleteMatchHintAsync both go through HasAnyDeleteFilters and LoadMatchingMasterIdsAsync,
 * so the hint's count and the button's selection come from the same query. ShowMasterPick builds
 * columns, adds EF includes, fills missing Party/Salesman references, shows
 * MasterMultiSelectionWindow and reduces the chosen items to distinct positive Id values. Each
 * database step opens its own master context and disposes it when it finishes.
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
        /// <summary>
        /// Replaces the delete selection with every ID the filters match. Only the three supported
        /// master kinds get through. The new set is committed only after a confirmation that states
        /// its size, so on cancel, an empty result or an exception, _deleteIds keeps its earlier
        /// value.
        /// </summary>
        private async void DeleteSelectAllMatching_Click(object sender, RoutedEventArgs e)
        {
            var opt = SelectedDelete;
            if (opt == null)
                return;

            // Options without a master kind, such as transaction options, fail here and are sent
            // to Select matching….
            if (!(opt.IsMaster && opt.MasterKind.HasValue))
            {
                MessageBox.Show(
                    "Select all matching is for Party, Product, and Ledger Group. Use Select matching… for transactions.",
                    "Multi-Delete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var kind = opt.MasterKind.Value;
            // A master kind outside these three is turned away even though it passed the check
            // above, because delete filters exist only for these kinds.
            if (kind is not (BulkMasterKind.Party or BulkMasterKind.Product or BulkMasterKind.LedgerGroup))
            {
                MessageBox.Show(
                    "Select all matching is available for Party, Product, and Ledger Group. Pick a related-master filter first, or use Select matching….",
                    "Multi-Delete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // With no filter set, LoadMatchingMasterIdsAsync falls through to
            // _db.GetMasterEntityIds, so the user must agree before that wide selection is loaded.
            if (!HasAnyDeleteFilters(kind))
            {
                var all = MessageBox.Show(
                    "No related-master filter is set. This will select every row of this type.\n\nContinue?",
                    "Select all matching",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (all != MessageBoxResult.Yes)
                    return;
            }

            try
            {
                // The context lives only for this try block and is disposed before any later
                // message box returns control.
                await using var master = _db.GetMasterContext();
                var ids = await LoadMatchingMasterIdsAsync(master, kind);
                // An empty match leaves any earlier selection untouched.
                if (ids.Count == 0)
                {
                    MessageBox.Show("No rows match the current filters.", "Select all matching", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var confirm = MessageBox.Show(
                    $"Select all {ids.Count} matching {opt.Label} row(s)? You can still Preview before Delete.",
                    "Select all matching",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes)
                    return;

                // Assigning replaces earlier picks rather than adding to them, so 12 matches show
                // as "12 chosen" no matter what was chosen before.
                _deleteIds = ids;
                DeleteSelectionLabel.Text = $"{_deleteIds.Count} chosen";
            }
            catch (Exception ex)
            {
                // Errors from opening the context or running the query appear as a warning, and
                // the selection does not change.
                MessageBox.Show(ex.Message, "Select all matching", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The master path is checked first, so an option that has both a master kind and a
        /// transaction kind is picked as a master. An option with neither returns an empty list.
        /// </summary>
        private async Task<List<int>> PickManyAsync(EntityOption opt, bool applyDeleteFilters = false)
        {
            if (opt.IsMaster && opt.MasterKind.HasValue)
                return await Pick(opt.MasterKind.Value, applyDeleteFilters);

            if (opt.TxnKind.HasValue)
                return await PickTransactionIdsAsync(opt.TxnKind.Value);

            return new List<int>();
        }

        /// <summary>
        /// Loads every row of the query into memory before the dialog opens. A cancelled dialog
        /// returns an empty list, and items whose Id is missing or not positive are dropped.
        /// </summary>
        private async Task<List<int>> ShowMasterPick<T>(string title, IQueryable<T> query, string settingsKey,
            DbContext modelContext) where T : class
        {
            var columns = BuildBulkPickColumns(typeof(T), settingsKey);
            // Includes have to be added before ToListAsync so that navigation-based columns have
            // their related objects when the window displays them.
            query = IncludeMappedNavigations(modelContext, query, columns);

            var raw = await query.ToListAsync();
            var items = raw.Cast<object>().ToList();
            // Fills Party/Salesman references that the includes left null, so lookup columns still
            // show names.
            await HydrateMasterLookupsAsync(items);

            var win = new MasterMultiSelectionWindow(
                title,
                items,
                columns,
                _theme,
                settingsKey: settingsKey)
            {
                Owner = Window.GetWindow(this)
            };

            var ok = win.ShowDialog() == true;
            if (!ok)
                return new List<int>();

            return win.SelectedItems
                .Select(ExtractId)
                .Where(id => id > 0)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Adds an Include only when a path exactly matches a navigation name on T's EF entity
        /// type, compared case-insensitively. A dotted path never matches a single name and is
        /// skipped. If T is not in the model, the set is empty and the query comes back unchanged.
        /// </summary>
        private static IQueryable<T> IncludeMappedNavigations<T>(DbContext modelContext,
            IQueryable<T> query, IReadOnlyList<ObtaVex.Windows.ColumnDefinition> columns) where T : class
        {
            var entity = modelContext.Model.FindEntityType(typeof(T));
            var navNames = entity?.GetNavigations().Select(navigation => navigation.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var path in HelpWindowColumnService.GetNavigationIncludes(typeof(T), columns))
            {
                if (navNames.Contains(path))
                    query = query.Include(path);
            }

            return query;
        }

        /// <summary>
        /// Works by reflection on the first item's runtime type, so items are expected to share one
        /// type. A lookup runs only when Party or Salesman is a writable property, the matching Id
        /// property exists, and some item has a null reference with a positive ID. Each kind takes
        /// one query over the distinct IDs, and an item whose ID is not found keeps its null
        /// reference.
        /// </summary>
        private async Task HydrateMasterLookupsAsync(IReadOnlyList<object> items)
        {
            if (items.Count == 0)
                return;

            var t = items[0].GetType();
            var partyNav = t.GetProperty("Party");
            var partyIdProp = t.GetProperty("PartyId");
            var salesmanNav = t.GetProperty("Salesman");
            var salesmanIdProp = t.GetProperty("SalesmanId");

            // Example: three items with PartyId 5, 5 and 0 and a null Party give needsParty true,
            // and the ID list below becomes [5].
            var needsParty = partyNav?.CanWrite == true && partyIdProp != null &&
                items.Any(item => partyNav.GetValue(item) == null && partyIdProp.GetValue(item) is int pid && pid > 0);
            var needsSalesman = salesmanNav?.CanWrite == true && salesmanIdProp != null &&
                items.Any(item => salesmanNav.GetValue(item) == null && salesmanIdProp.GetValue(item) is int sid && sid > 0);

            if (!needsParty && !needsSalesman)
                return;

            await using var master = _db.GetMasterContext();

            if (needsParty && partyNav != null && partyIdProp != null)
            {
                var ids = items
                    .Select(item => partyIdProp.GetValue(item) is int pid ? pid : 0)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();
                // Rows are loaded untracked, and every item with the same ID receives the same
                // Party instance from the map.
                var parties = await master.Parties.AsNoTracking()
                    .Where(p => ids.Contains(p.Id))
                    .ToListAsync();
                var map = parties.ToDictionary(p => p.Id);

                foreach (var item in items)
                {
                    if (partyNav.GetValue(item) != null)
                        continue;
                    if (partyIdProp.GetValue(item) is not int pid || pid <= 0)
                        continue;
                    if (map.TryGetValue(pid, out var party))
                        partyNav.SetValue(item, party);
                }
            }

            if (needsSalesman && salesmanNav != null && salesmanIdProp != null)
            {
                var ids = items
                    .Select(item => salesmanIdProp.GetValue(item) is int sid ? sid : 0)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();
                var salesmen = await master.Salesmen.AsNoTracking()
                    .Where(s => ids.Contains(s.Id))
                    .ToListAsync();
                var map = salesmen.ToDictionary(s => s.Id);

                foreach (var item in items)
                {
                    if (salesmanNav.GetValue(item) != null)
                        continue;
                    if (salesmanIdProp.GetValue(item) is not int sid || sid <= 0)
                        continue;
                    if (map.TryGetValue(sid, out var salesman))
                        salesmanNav.SetValue(item, salesman);
                }
            }
        }

        /// <summary>
        /// Saved Help Settings win. The business-column reveal runs only when nothing is saved for
        /// this key, whether the result is null or empty.
        /// </summary>
        private static List<ObtaVex.Windows.ColumnDefinition> BuildBulkPickColumns(Type entityType, string settingsKey)
        {
            var saved = HelpWindowSettingsService.LoadColumnSettings(settingsKey);
            var columns = HelpWindowColumnService.BuildColumns(entityType, settingsKey);
            if (saved == null || saved.Count == 0)
                RevealBusinessColumns(columns);
            return columns;
        }

        /// <summary>
        /// Bulk delete/create pick lists should read like gridContent on the master:
        /// show business fields (Party, CreditLimit, …), hide raw ID columns unless
        /// the user opened Help Settings and turned them on.
        /// </summary>
        private static void RevealBusinessColumns(List<ObtaVex.Windows.ColumnDefinition> columns)
        {
            // Every column's IsVisible is overwritten in both directions. "PartyId" with no
            // DisplayMemberPath is hidden as a raw ID, but with a DisplayMemberPath it stays
            // visible unless OptionalGridFieldDefaults hides it. "Id" is always hidden through the
            // audit list.
            foreach (var column in columns)
            {
                var name = column.PropertyName ?? string.Empty;
                var isRawId = name.EndsWith("Id", StringComparison.Ordinal) &&
                              string.IsNullOrEmpty(column.DisplayMemberPath);
                var isAuditOnly = name is "Id" or "CreatedDate" or "ModifiedDate"
                    or "CreatedBy" or "ModifiedBy";

                column.IsVisible = !isRawId && !isAuditOnly &&
                    !OptionalGridFieldDefaults.IsHiddenByDefault(name);
            }
        }

        /// <summary>
        /// _delFilterGroupId is shared with the Ledger Group kind, where it selects groups by their
        /// parent group.
        /// </summary>
        private bool HasPartyDeleteFilters() =>
            _delFilterGroupId.HasValue || _delFilterAreaId.HasValue || _delFilterCityId.HasValue ||
            _delFilterStateId.HasValue || _delFilterRootId.HasValue || _delFilterCategoryId.HasValue ||
            _delFilterSalesmanId.HasValue || _delFilterDeliveryManId.HasValue;

        private bool HasProductDeleteFilters() =>
            _delFilterMainCompanyId.HasValue || _delFilterDivisionId.HasValue || _delFilterItemGroupId.HasValue ||
            _delFilterItemCategoryId.HasValue || _delFilterHsnId.HasValue || _delFilterTaxId.HasValue ||
            _delFilterDrugSaltId.HasValue;

        /// <summary>
        /// Kinds outside these three report no filters, which sends them to the unfiltered branch
        /// of LoadMatchingMasterIdsAsync.
        /// </summary>
        private bool HasAnyDeleteFilters(BulkMasterKind kind) => kind switch
        {
            BulkMasterKind.Party => HasPartyDeleteFilters(),
            BulkMasterKind.Product => HasProductDeleteFilters(),
            BulkMasterKind.LedgerGroup => _delFilterGroupId.HasValue,
            _ => false
        };

        /// <summary>
        /// Each filter that is set adds a Where, so filters combine with AND and null fields are
        /// skipped. For example, group 3 with area 7 keeps only parties in both.
        /// </summary>
        private IQueryable<Party> ApplyPartyDeleteFilters(IQueryable<Party> query)
        {
            if (_delFilterGroupId is int groupId)
                query = query.Where(p => p.LedgerAccountGroupId == groupId);
            if (_delFilterAreaId is int areaId)
                query = query.Where(p => p.AreaId == areaId);
            if (_delFilterCityId is int cityId)
                query = query.Where(p => p.CityId == cityId);
            if (_delFilterStateId is int stateId)
                query = query.Where(p => p.StateId == stateId);
            if (_delFilterRootId is int rootId)
                query = query.Where(p => p.RootId == rootId);
            if (_delFilterCategoryId is int categoryId)
                query = query.Where(p => p.CategoryId == categoryId);
            if (_delFilterSalesmanId is int salesmanId)
                query = query.Where(p => p.SalesmanId == salesmanId);
            if (_delFilterDeliveryManId is int deliveryManId)
                query = query.Where(p => p.DeliveryManId == deliveryManId);
            return query;
        }

        private IQueryable<Product> ApplyProductDeleteFilters(IQueryable<Product> query)
        {
            // The main company is reached through CompanyDivision, so when this filter is set,
            // products without a division are excluded.
            if (_delFilterMainCompanyId is int mainCompanyId)
                query = query.Where(p => p.CompanyDivision != null && p.CompanyDivision.MainCompanyId == mainCompanyId);
            if (_delFilterDivisionId is int divisionId)
                query = query.Where(p => p.CompanyDivisionId == divisionId);
            if (_delFilterItemGroupId is int itemGroupId)
                query = query.Where(p => p.ItemGroupId == itemGroupId);
            if (_delFilterItemCategoryId is int itemCategoryId)
                query = query.Where(p => p.ItemCategoryId == itemCategoryId);
            if (_delFilterHsnId is int hsnId)
                query = query.Where(p => p.HSNId == hsnId);
            if (_delFilterTaxId is int taxId)
                query = query.Where(p => p.TaxId == taxId);
            if (_delFilterDrugSaltId is int drugSaltId)
                query = query.Where(p => p.DrugSaltId == drugSaltId);
            return query;
        }

        /// <summary>
        /// The when guards send a kind to its filtered query only when at least one of its filters
        /// is set, and otherwise to _db.GetMasterEntityIds. Filtered branches keep only IsActive
        /// rows. The Ledger Group branch returns groups whose LedgerAccountGroupId equals
        /// _delFilterGroupId.
        /// </summary>
        private async Task<List<int>> LoadMatchingMasterIdsAsync(MasterDbContext master, BulkMasterKind kind) => kind switch
        {
            BulkMasterKind.Party when HasPartyDeleteFilters() =>
                await ApplyPartyDeleteFilters(master.Parties.AsNoTracking().Where(p => p.IsActive))
                    .Select(p => p.Id).ToListAsync(),
            BulkMasterKind.Product when HasProductDeleteFilters() =>
                await ApplyProductDeleteFilters(master.Products.AsNoTracking().Where(p => p.IsActive))
                    .Select(p => p.Id).ToListAsync(),
            BulkMasterKind.LedgerGroup when _delFilterGroupId is int rootId =>
                await master.LedgerGroups.AsNoTracking()
                    .Where(g => g.IsActive && g.LedgerAccountGroupId == rootId)
                    .Select(g => g.Id).ToListAsync(),
            _ => await _db.GetMasterEntityIds(kind)
        };

        /// <summary>
        /// Keeps the hint text in step with the filters. It is cleared for unsupported options,
        /// shows guidance without querying when no filter is set, and otherwise shows the count
        /// from the same query the select-all button uses.
        /// </summary>
        private async Task RefreshDeleteMatchHintAsync()
        {
            // There is nothing to update while the hint element is null.
            if (DeleteFilterHint == null)
                return;

            var opt = SelectedDelete;
            // Unlike the click handler, this test looks only at MasterKind. A null option gives a
            // null kind, the pattern fails and the hint is cleared.
            if (!(opt?.MasterKind is BulkMasterKind.Party or BulkMasterKind.Product or BulkMasterKind.LedgerGroup))
            {
                DeleteFilterHint.Text = string.Empty;
                return;
            }

            var kind = opt!.MasterKind!.Value;
            if (!HasAnyDeleteFilters(kind))
            {
                DeleteFilterHint.Text =
                    "No filter set — Select matching… shows every row. Pick an Account Head, Area, Division, or other related master to narrow the list.";
                return;
            }

            try
            {
                await using var master = _db.GetMasterContext();
                var count = (await LoadMatchingMasterIdsAsync(master, kind)).Count;
                // SelectedDelete is read again after the await, so the label names the option that
                // is current when the count arrives.
                DeleteFilterHint.Text = $"{count} {SelectedDelete?.Label} row(s) match the current filters.";
            }
            catch (Exception ex)
            {
                // Query failures are shown in the hint rather than in a dialog.
                DeleteFilterHint.Text = "Could not count matches: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns 0 when the type has no Id property or its value is not an int, and
        /// ShowMasterPick filters those zeros out.
        /// </summary>
        private static int ExtractId(object item)
        {
            var idProp = item.GetType().GetProperty("Id");
            return idProp?.GetValue(item) is int id ? id : 0;
        }
    }
}
