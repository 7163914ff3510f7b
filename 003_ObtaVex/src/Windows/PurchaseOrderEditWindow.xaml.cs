/*
 * Supplier choice decides which company divisions the picker offers, and the first selected
 * division fills the cycle period dates. Suggested order lines are then worked out on a background
 * thread from the supplier, divisions, period, ratio and the chosen sources, and replace the
 * grid's item collection. LoadDivisionPickerItems sets _supplierHasMappedDivisions as a side
 * effect, so ReloadSupplierDivisions must call it before reading that flag. _itemViewModels is
 * shared by suggestion, removal of non-positive lines and the grid, and each rebuild renumbers
 * serials from 1. A saved order can also be converted into a purchase invoice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using WpfClipboard = System.Windows.Clipboard;

namespace ObtaVex.Windows
{
    public partial class PurchaseOrderEditControl : UserControl, ITransactionEntryDraftProvider
    {
        /// <summary>Supplier division mappings included for the picker, or all active when none are mapped.</summary>
        private List<object> LoadDivisionPickerItems()
        {
            using var master = Master();
            var supplierId = PartyCombo.SelectedValue as int?;
            IQueryable<CompanyDivision> query = master.CompanyDivisions
                .AsNoTracking()
                .Include(d => d.MainCompany)
                .Where(d => d.IsActive);

            // With no supplier selected the picker gets an empty list and the mapping flag is
            // cleared, so nothing can be picked until a supplier is chosen.
            if (supplierId.HasValue && supplierId.Value > 0)
            {
                var mappedIds = master.CompanyDivisionSuppliers.AsNoTracking()
                    .Where(s => s.PartyId == supplierId.Value && s.IsActive)
                    .Select(s => s.CompanyDivisionId)
                    .Distinct()
                    .ToList();

                // This flag outlives the call: ReloadSupplierDivisions reads it straight after
                // loading to decide on auto-selecting and focusing.
                _supplierHasMappedDivisions = mappedIds.Count > 0;
                if (_supplierHasMappedDivisions)
                {
                    // The in-memory id list is sent to the database as an IN filter by Entity
                    // Framework.
                    query = query.Where(d => mappedIds.Contains(d.Id));
                }
            }
            else
            {
                _supplierHasMappedDivisions = false;
                return new List<object>();
            }

            return query.OrderBy(d => d.Name).Cast<object>().ToList();
        }

        /// <summary>
        /// Reloads the picker for the current supplier and keeps only preferred ids that are still
        /// offered. A lone mapped division may be picked automatically, and focus can move to the
        /// picker afterwards.
        /// </summary>
        private void ReloadSupplierDivisions(bool autoFocusIfMapped, IReadOnlyList<int>? preferredDivisionIds = null)
        {
            EnsureDivisionPickerConfigured();
            // The flag stays raised only while the selection is rewritten here, and the finally
            // block lowers it even if loading throws.
            _suppressDivisionSuggest = true;
            try
            {
                var divisions = LoadDivisionPickerItems().OfType<CompanyDivision>().ToList();
                // Preferred ids are cut down to positive, distinct ids present in the reloaded
                // list. For example, [3, 0, 3, 9] with only division 3 loaded gives [3].
                var ids = (preferredDivisionIds ?? Array.Empty<int>())
                    .Where(id => id > 0 && divisions.Any(d => d.Id == id))
                    .Distinct()
                    .ToList();

                // Auto-selection happens only when nothing preferred survived and the supplier has
                // exactly one mapped division. Unmapped suppliers, which see every active
                // division, are never auto-filled.
                if (ids.Count == 0 && autoFocusIfMapped && _supplierHasMappedDivisions && divisions.Count == 1)
                {
                    ids.Add(divisions[0].Id);
                }

                if (ids.Count > 0)
                {
                    DivisionPick.SetSelection(ids,
                        ids.Select(id =>
                        {
                            // First cannot fail here because every id was already checked against
                            // the loaded divisions.
                            var d = divisions.First(x => x.Id == id);
                            return (d.Id, d.Name);
                        }));
                }
                else
                {
                    DivisionPick.ClearSelection();
                }
            }
            finally
            {
                _suppressDivisionSuggest = false;
            }

            // This runs after the try/finally, so the period dates follow whatever selection ended
            // up in the picker, including an auto-picked one.
            if (DivisionPick.SelectedIds.Count > 0)
            {
                ApplyCycleDatesFromSelectedDivision();
            }

            if (_allowAutoSuggest && autoFocusIfMapped && _supplierHasMappedDivisions)
            {
                // Deferring to Input priority lets the current layout and input work finish before
                // focus moves, and the picker opens only when nothing was selected.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    DivisionPick.FocusInput();
                    if (DivisionPick.SelectedIds.Count == 0)
                    {
                        DivisionPick.OpenPicker();
                    }
                });
            }
        }

        private void ApplyCycleDatesFromSelectedDivision()
        {
            // Only the first selected id is used, so with several divisions the period comes from
            // that one. An empty selection yields 0 and returns early.
            var selectedId = DivisionPick.SelectedIds.FirstOrDefault();
            if (selectedId <= 0)
            {
                return;
            }

            using var master = Master();
            var division = master.CompanyDivisions.AsNoTracking().FirstOrDefault(d => d.Id == selectedId);
            if (division == null)
            {
                return;
            }

            // Any dates already typed in both period boxes are overwritten.
            var (cycleFrom, cycleTo) = StatementCycleService.GetCurrentPeriod(division);
            PeriodFromText.Text = DateEntryService.ToDisplayString(cycleFrom);
            PeriodToText.Text = DateEntryService.ToDisplayString(cycleTo);
        }

        private DateTime? TryReadPeriodDate(TextBox? box)
        {
            if (box == null || string.IsNullOrWhiteSpace(box.Text))
            {
                return null;
            }

            // A parse failure gives null rather than an error, and any time part is dropped.
            return DateEntryService.TryParse(box.Text, out var parsed, out _) ? parsed.Date : null;
        }

        private decimal? TryReadRatio()
        {
            var raw = RatioText.Text?.Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Invariant parsing is tried first with thousands separators disallowed, so "1.5"
            // reads as 1.5 in any culture. If that fails, current-culture parsing can still accept
            // "1,5" where a comma is the decimal mark.
            if (decimal.TryParse(raw, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var inv))
            {
                return inv;
            }

            return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out var local)
                ? local
                : null;
        }

        private async void GenerateSuggestedLines()
        {
            // The flag guards this async void handler against a second run while a background
            // suggestion is still pending.
            if (_isLoadingPurchaseSuggestions)
            {
                return;
            }

            if (PartyCombo.SelectedValue is not int supplierId)
            {
                MessageBox.Show("Select a supplier first.", "Purchase Order", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var divisionIds = DivisionPick.SelectedIds.Where(id => id > 0).Distinct().ToList();
            if (divisionIds.Count == 0)
            {
                MessageBox.Show("Select one or more divisions (F1).", "Purchase Order", MessageBoxButton.OK, MessageBoxImage.Information);
                DivisionPick.FocusInput();
                return;
            }

            // Dates are filled from the division only when a box is blank, so user-entered dates
            // are kept.
            if (string.IsNullOrWhiteSpace(PeriodFromText.Text) || string.IsNullOrWhiteSpace(PeriodToText.Text))
            {
                ApplyCycleDatesFromSelectedDivision();
            }

            var from = TryReadPeriodDate(PeriodFromText);
            var to = TryReadPeriodDate(PeriodToText);
            if (!from.HasValue || !to.HasValue)
            {
                MessageBox.Show("Cycle period dates are required.", "Purchase Order", MessageBoxButton.OK, MessageBoxImage.Information);
                PeriodFromText.Focus();
                return;
            }

            // A blank or unparseable ratio falls back to 1.5. The box is rewritten in invariant
            // form, so 2 shows as "2" and 1.5 as "1.5".
            var ratio = TryReadRatio() ?? 1.5m;
            RatioText.Text = ratio.ToString("0.##", CultureInfo.InvariantCulture);

            // Confirmation is asked only if some line already has a product; blank rows are
            // replaced silently.
            if (_itemViewModels != null && _itemViewModels.Any(i => i.ProductId > 0))
            {
                if (MessageBox.Show(
                        "Replace current items with eligible items from the selected sources? Overlapping sources use the highest required quantity.",
                        "Suggest Purchase Order",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            try
            {
                _isLoadingPurchaseSuggestions = true;
                BtnGenerateOrder.IsEnabled = false;
                // Disabling the whole control blocks edits to supplier, divisions and lines while
                // the background query runs.
                IsEnabled = false;

                var loadSales = LoadSalesCheck.IsChecked == true;
                var loadMinMax = LoadMinMaxCheck.IsChecked == true;
                var loadIndents = LoadIndentsCheck.IsChecked == true;
                // Values are copied into locals so the worker-thread lambda never touches UI
                // controls.
                var editingSupplierId = supplierId;
                var orderId = _currentDocumentId;

                var lines = await Task.Run(() => PurchaseOrderSuggestService.Suggest(
                    _databaseManager,
                    divisionIds,
                    from.Value,
                    to.Value,
                    ratio,
                    loadSales,
                    loadMinMax,
                    loadIndents,
                    editingSupplierId,
                    orderId));

                // Once the await returns, results are dropped without a message if the control was
                // unloaded or the supplier changed. The finally block still re-enables the UI.
                if (!IsLoaded || PartyCombo.SelectedValue is not int currentSupplierId || currentSupplierId != supplierId)
                {
                    return;
                }

                // The division set is compared ignoring order, so [2, 5] and [5, 2] count as
                // unchanged.
                if (!DivisionPick.SelectedIds.OrderBy(i => i).SequenceEqual(divisionIds.OrderBy(i => i)))
                {
                    return;
                }

                _purchaseMetricKey = null;
                ApplySuggestedLines(lines);
                if (lines.Count == 0)
                {
                    MessageBox.Show("No eligible positive quantities for the selected supplier, divisions and sources.",
                        "Suggest Purchase Order", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Suggest Purchase Order", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isLoadingPurchaseSuggestions = false;
                BtnGenerateOrder.IsEnabled = true;
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Replaces all grid lines with the suggestions, numbering them from 1. Each line gets its
        /// own copy of the indent id list.
        /// </summary>
        private void ApplySuggestedLines(List<PurchaseOrderSuggestLine> lines)
        {
            if (_itemViewModels == null)
            {
                _itemViewModels = new ObservableCollection<PurchaseOrderItemViewModel>();
            }

            _itemViewModels.Clear();
            var serial = 1;
            foreach (var line in lines)
            {
                var vm = new PurchaseOrderItemViewModel(_databaseManager)
                {
                    SerialNo = serial++,
                    ProductId = line.ProductId,
                    IndentIds = line.IndentIds.ToList(),
                    Pack = line.Pack,
                    Qty = line.OrderQty,
                    Rate = line.Rate,
                    GSTRate = line.GstRate,
                    Mrp = line.Mrp,
                    NetPurchaseRate = line.NetPurchaseRate,
                    SaleRate1 = line.SaleRate1
                };
                vm.SetCachedProductName(line.ProductName);
                // Every property change on a line triggers a full totals recalculation.
                vm.PropertyChanged += (_, _) => RecalculateTotals();
                _itemViewModels.Add(vm);
            }

            // An empty result still leaves one blank row so the grid stays editable.
            if (_itemViewModels.Count == 0)
            {
                _itemViewModels.Add(new PurchaseOrderItemViewModel(_databaseManager) { SerialNo = 1 });
            }

            ItemsGrid.ItemsSource = _itemViewModels;
            RecalculateTotals();
            MarkEntryDirty();

            // The Qty cell of the first line is focused only when that line holds a product.
            if (_itemViewModels.Count > 0 && _itemViewModels[0].ProductId > 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () => FocusGridCell(0, nameof(PurchaseOrderItemViewModel.Qty)));
            }
        }

        private void RemoveNonPositiveQty_Click(object sender, RoutedEventArgs e)
        {
            if (_itemViewModels == null)
            {
                return;
            }

            // Pending cell and row edits are committed first, so a Qty just typed is counted
            // before filtering.
            ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // Rows without a product are kept whatever their Qty. A product row with Qty 0 or -1
            // is removed.
            var kept = _itemViewModels
                .Where(line => line.ProductId <= 0 || line.Qty > 0)
                .ToList();

            var removed = _itemViewModels.Count - kept.Count;
            if (removed == 0)
            {
                MessageBox.Show("No zero or negative Qty lines to remove.", "Remove ≤0 Qty",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A new collection is built with serials renumbered in order, for example kept rows 1,
            // 3 and 4 become 1, 2 and 3.
            var renumbered = new ObservableCollection<PurchaseOrderItemViewModel>();
            var serial = 1;
            foreach (var line in kept)
            {
                line.SerialNo = serial++;
                renumbered.Add(line);
            }

            if (renumbered.Count == 0)
            {
                renumbered.Add(new PurchaseOrderItemViewModel(_databaseManager) { SerialNo = 1 });
            }

            // The grid is pointed at the new instance, because it was bound to the old collection.
            // Kept rows keep their existing totals handlers.
            _itemViewModels = renumbered;
            ItemsGrid.ItemsSource = _itemViewModels;
            RecalculateTotals();
            MarkEntryDirty();

            if (_itemViewModels[0].ProductId > 0)
            {
                FocusGridCell(0, nameof(PurchaseOrderItemViewModel.Qty));
            }
        }

        /// <summary>
        /// Converts the saved order into a purchase invoice through the conversion service, then
        /// opens the invoice screen with the returned navigation ids. Any failure is shown as a
        /// warning.
        /// </summary>
        private async void BtnConvertToBill_Click(object sender, RoutedEventArgs e)
        {
            // Conversion needs the order on screen to be saved, and is refused when the one this
            // screen was opened with was fully fulfilled, since nothing remains to bill.
            if (_currentDocumentId <= 0 ||
                _purchaseOrder?.Id == _currentDocumentId && _purchaseOrder.Status == OrderStatus.FullyFulfilled)
            {
                MessageBox.Show("Save the order first and ensure it has pending quantity to convert.", "Convert to Bill", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var service = App.Services.GetRequiredService<IDocumentConversionService>();
                var navigationIds = await service.ConvertOrdersToPurchaseInvoice(new List<int> { _currentDocumentId });
                // The close callback is handed on so the invoice screen can run it in place of
                // this one.
                ChallanBillConversionLauncher.OpenPurchaseInvoiceFromConversion(navigationIds, _onCloseCallback);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Convert to Bill", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
