/*
 * Edits one party's list of per-product sale rate drafts in a dialog. The constructor builds the
 * grid's collection from Copy() of each incoming draft, and callers read the edited list through
 * Rates. Products come in through the product picker, opened by the Add button or F1. A product
 * already in the list is only re-selected. RefreshSnapshots lets PartyItemRateSnapshot.Apply
 * update the drafts from the master and active-year databases, both on open and when a row is
 * added. OK commits pending grid edits, refreshes the drafts again, and refuses to close while a
 * row has neither a positive sale rate nor a discount.
 */
using ObtaVex.Services;
using ObtaVex.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Windows
{
    public partial class PartyProductSaleRateWindow : Window
    {
        private readonly MasterSelectionService _selection;
        private readonly ObservableCollection<PartyProductSaleRateDraft> _rates;

        /// <summary>
        /// Exposes the working collection itself, so after a true DialogResult the caller sees
        /// every add, remove and edit made in the grid.
        /// </summary>
        public IReadOnlyList<PartyProductSaleRateDraft> Rates => _rates;

        public PartyProductSaleRateWindow(
            MasterSelectionService selection,
            IReadOnlyList<PartyProductSaleRateDraft> rates)
        {
            InitializeComponent();
            _selection = selection;
            _rates = new ObservableCollection<PartyProductSaleRateDraft>(
                rates.Select(rate => rate.Copy()));
            RefreshSnapshots(_rates);
            RatesGrid.ItemsSource = _rates;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                // F1 runs the same path as the Add button. It is marked handled so the key goes no
                // further.
                Add_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var selected = _selection.ShowEntityHelp<Product>(
                "Select Product",
                q => q.Where(p => p.IsActive).OrderBy(p => p.ItemName),
                null,
                null,
                "Product",
                null,
                "Product",
                null,
                null,
                null,
                null);
            if (selected == null)
            {
                return;
            }

            // Products are matched by Id, so picking a product a second time only moves the
            // selection to its existing row.
            var existing = _rates.FirstOrDefault(rate => rate.ProductId == selected.Id);
            if (existing != null)
            {
                RatesGrid.SelectedItem = existing;
                RatesGrid.ScrollIntoView(existing);
                return;
            }

            var draft = new PartyProductSaleRateDraft
            {
                ProductId = selected.Id,
                ProductName = selected.ItemName,
                Pack = selected.Pack ?? string.Empty,
                SaleRate = selected.SaleRate1
            };

            // The refresh runs before the fallback below so that Ptr can be read. For example,
            // SaleRate1 0 and Ptr 12.5 give a SaleRate of 12.5; if SaleRate1 is 8, it stays 8.
            RefreshSnapshots([draft]);
            if (draft.SaleRate <= 0 && draft.Ptr > 0)
            {
                draft.SaleRate = draft.Ptr;
            }

            _rates.Add(draft);
            RatesGrid.SelectedItem = draft;
            RatesGrid.ScrollIntoView(draft);
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (RatesGrid.SelectedItem is PartyProductSaleRateDraft selected)
            {
                _rates.Remove(selected);
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Commits the cell first, then the row, so a value still being typed is written to its
            // draft before validation reads it.
            RatesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            RatesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            RefreshSnapshots(_rates);

            // A zero or negative rate is accepted only on a row with a discount. The first row
            // failing this is selected and the dialog stays open.
            var missingPrice = _rates.FirstOrDefault(rate =>
                rate.SaleRate <= 0 && !rate.HasDiscount);
            if (missingPrice != null)
            {
                MessageBox.Show(
                    this,
                    $"Enter a sale rate or a discount for {missingPrice.ProductName}. Remove the product to leave it off this list.",
                    "Party Sale Rates",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                RatesGrid.SelectedItem = missingPrice;
                return;
            }

            DialogResult = true;
        }

        private static void RefreshSnapshots(IList<PartyProductSaleRateDraft> drafts)
        {
            // With no service provider, or nothing to refresh, the method returns without touching
            // the drafts. Both contexts are disposed once Apply returns.
            var manager = App.Services?.GetRequiredService<Services.Interfaces.IDatabaseManager>();
            if (manager == null || drafts.Count == 0) return;
            using var masterContext = manager.GetMasterContext();
            using var yearContext = manager.GetActiveYearContext();
            PartyItemRateSnapshot.Apply(masterContext, yearContext, drafts);
        }
    }
}
