/*
 * Lists supplier-to-product mappings and lets the user search them, tick rows, and reassign,
 * deactivate or restore the ticked rows. Loaded mappings are wrapped in MappingRow objects kept in
 * _allRows, and the search filter builds _visibleRows from that list and rebinds the grid. Tick
 * state lives on each row, and actions read it from _allRows, so ticks on rows hidden by the
 * search still count. Each change action checks permission, calls the mapping service with the
 * ticked ids, and then reloads, which rebuilds the rows and clears every tick.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;

namespace ObtaVex.Windows;

public partial class PurchaseProductMappingWindow : Window
{
    private readonly SupplierProductMappingService _mappingService;
    private readonly PurchaseImportAuthorizationService _authorization;
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// The full loaded set, which is the source for both filtering and the selected-id lookup.
    /// </summary>
    private List<MappingRow> _allRows = new();
    /// <summary>
    /// The filtered subset bound to the grid; ApplyFilter replaces it on every keystroke.
    /// </summary>
    private ObservableCollection<MappingRow> _visibleRows = new();
    public PurchaseProductMappingWindow()
    {
        InitializeComponent();
        _mappingService = App.Services.GetRequiredService<SupplierProductMappingService>();
        _authorization = App.Services.GetRequiredService<PurchaseImportAuthorizationService>();
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        LoadMappings();
    }

    private void LoadMappings()
    {
        _allRows = _mappingService.GetMappings(true).Select(mapping => new MappingRow(mapping)).ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The search text and every compared field pass through the same Normalize, so matching
        // works on one common form. An empty normalized search shows all rows.
        var search = SupplierProductMappingService.Normalize(SearchText?.Text);
        var filtered = string.IsNullOrEmpty(search)
            ? _allRows
            : _allRows.Where(row => SupplierProductMappingService.Normalize(row.Supplier).Contains(search)
                || SupplierProductMappingService.Normalize(row.SupplierProductCode).Contains(search)
                || SupplierProductMappingService.Normalize(row.PrintedProductName).Contains(search)
                || SupplierProductMappingService.Normalize(row.Product).Contains(search))
                .ToList();
        _visibleRows = new ObservableCollection<MappingRow>(filtered);
        MappingsGrid.ItemsSource = _visibleRows;
        StatusText.Text = $"{_visibleRows.Count} mapping(s) | Space toggles selected rows";
    }

    private List<int> SelectedMappingIds()
    {
        // Distinct keeps each id once. Rows hidden by the current search are included when ticked.
        return _allRows.Where(row => row.IsSelected).Select(row => row.Id).Distinct().ToList();
    }

    private void ChangeProduct_Click(object sender, RoutedEventArgs e)
    {
        // TryDeny returns true when the user lacks the right, and the handler then stops.
        if (UserAuthorization.TryDeny("manage purchase product mappings", _authorization.CanManageMappings)) return;
        var ids = SelectedMappingIds();
        if (ids.Count == 0)
        {
            MessageBox.Show("Select one or more mappings.", "Change Product", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A product suggestion is computed only when exactly one mapping is ticked, from its
        // printed name and pack. With several ticked, the picker opens with no preset search or
        // product.
        var firstMapping = ids.Count == 1 ? _allRows.FirstOrDefault(row => row.Id == ids[0]) : null;
        var initialSuggestion = firstMapping == null
            ? null
            : _mappingService.FindSmartProductSuggestion(firstMapping.PrintedProductName, firstMapping.PrintedPack);
        // This master context exists only while the product picker is open and is disposed when
        // the handler returns.
        using var context = _databaseManager.GetMasterContext();
        var selectionService = new MasterSelectionService(context, new ThemeService());
        var product = selectionService.ShowEntityHelp<Product>(
            $"Assign Product to {ids.Count} Mapping(s)",
            query => query.Where(item => item.IsActive),
            initialSuggestion?.SearchText,
            initialSuggestion?.ProductId,
            "PurchaseMappingProduct");
        if (product == null) return;
        if (MessageBox.Show($"Assign {ids.Count} selected mapping(s) to:\n\n{product.Code} - {product.ItemName} ({product.Pack})?", "Change Product", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _mappingService.Reassign(ids, product.Id);
        LoadMappings();
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        if (UserAuthorization.TryDeny("delete purchase product mappings", _authorization.CanManageMappings)) return;
        var ids = SelectedMappingIds();
        // Unlike ChangeProduct, an empty selection returns silently with no message.
        if (ids.Count == 0) return;
        if (MessageBox.Show($"Delete/deactivate {ids.Count} selected mapping(s)?\n\nFuture imports will stop using them. Historical imports and Purchase Invoices will remain unchanged.", "Delete Product Mappings", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _mappingService.SetActive(ids, false);
        LoadMappings();
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (UserAuthorization.TryDeny("restore purchase product mappings", _authorization.CanManageMappings)) return;
        var ids = SelectedMappingIds();
        if (ids.Count == 0) return;
        // Restoring asks for no confirmation, unlike deactivation.
        _mappingService.SetActive(ids, true);
        LoadMappings();
    }

    private void MappingsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space) return;
        // Marking the key handled stops the DataGrid's own Space handling.
        e.Handled = true;
        // When nothing is highlighted, the current row is used. If any target row is unticked, all
        // get ticked; only when all are ticked are they cleared. For example, with 3 highlighted
        // rows and 2 of them ticked, Space ticks all 3, and pressing again clears all 3.
        var rows = MappingsGrid.SelectedItems.Cast<MappingRow>().ToList();
        if (rows.Count == 0 && MappingsGrid.CurrentItem is MappingRow current) rows.Add(current);
        bool shouldCheck = rows.Any(row => !row.IsSelected);
        foreach (var row in rows) row.IsSelected = shouldCheck;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Select All ticks only the visible rows, while Clear below unticks every row, including
        // hidden ones.
        foreach (var row in _visibleRows) row.IsSelected = true;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _allRows) row.IsSelected = false;
    }

    private void SearchText_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();
    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadMappings();
    /// <summary>
    /// When hosted inside an MDIChildWindow, that host window is closed; otherwise this window
    /// closes itself.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) { if (FindAncestor<MDIChildWindow>(MappingsGrid) is { } host) host.Close(); else Close(); }

    /// <summary>
    /// Walks up the visual tree from current and returns the first ancestor of type T, or null at
    /// the root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match)
                return match;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }
    /// <summary>
    /// A display snapshot of one mapping in which only IsSelected can change. It raises
    /// PropertyChanged so the bound tick column refreshes. Null code and pack become empty strings,
    /// and ModifiedBy falls back to CreatedBy.
    /// </summary>
    private sealed class MappingRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public MappingRow(SupplierProductMapping mapping)
        {
            Id = mapping.Id;
            Supplier = mapping.SupplierDisplay;
            SupplierProductCode = mapping.SupplierProductCode ?? string.Empty;
            PrintedProductName = mapping.PrintedProductName;
            PrintedPack = mapping.PrintedPack ?? string.Empty;
            Product = mapping.ProductDisplay;
            ActiveDisplay = mapping.IsActive ? "Yes" : "No";
            LastUsedDate = mapping.LastUsedDate;
            UseCount = mapping.UseCount;
            ModifiedBy = mapping.ModifiedBy ?? mapping.CreatedBy;
        }

        public int Id { get; }
        public string Supplier { get; }
        public string SupplierProductCode { get; }
        public string PrintedProductName { get; }
        public string PrintedPack { get; }
        public string Product { get; }
        public string ActiveDisplay { get; }
        public DateTime? LastUsedDate { get; }
        public int UseCount { get; }
        public string ModifiedBy { get; }
        public bool IsSelected
        {
            get => _isSelected;
            // Returning early when the value is unchanged avoids raising a change event for a
            // value that did not change.
            set { if (_isSelected == value) return; _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
