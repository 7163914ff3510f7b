/*
 * Fills and reads back the report's grouping controls and builds its document series filter.
 * Grouping works in one of two modes chosen by _profile.SupportsMainSubGrouping: main and sub
 * combo boxes with their own display radios, or one check box per allowed level with a single
 * display choice. PopulateMainSubGroupCombos must fill the combos before
 * ApplyMainSubGroupSelections can select saved levels, and BuildGroupHierarchyFromUi and the
 * Resolve methods later turn the controls back into option values. The series list is built once
 * from the active year's database, and SelectSeriesFilter picks the saved choice from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Views.Reports;

public partial class ReportOptionsView : UserControl
{
    /// <summary>
    /// Copies the eight listed properties into a new instance, so the copy can be edited without
    /// changing the source; any property not listed keeps its default.
    /// </summary>
    private static ObtaVex.Models.DTOs.ReportColumnOption CloneColumn(ObtaVex.Models.DTOs.ReportColumnOption source) =>
        new()
        {
            Header = source.Header,
            BindingPath = source.BindingPath,
            StringFormat = source.StringFormat,
            Width = source.Width,
            PrintWidth = source.PrintWidth,
            IsStarWidth = source.IsStarWidth,
            IsVisible = source.IsVisible,
            DisplayOrder = source.DisplayOrder
        };

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// PreviewKeyDown tunnels down from the root, so marking a handled shortcut stops the focused
    /// child control from also acting on the key.
    /// </summary>
    private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (TryHandleShortcut(e))
            e.Handled = true;
    }

    private void PopulateMainSubGroupCombos()
    {
        MainGroupCombo.Items.Clear();
        SubGroupCombo.Items.Clear();
        // The "(None)" entry at index 0 is the fallback used by SelectGroupCombo and the value
        // ReadGroupCombo returns when nothing is chosen; both combos get the same levels, so any
        // level can be main or sub.
        MainGroupCombo.Items.Add(new ComboBoxItem { Content = "(None)", Tag = ReportGroupLevel.None });
        SubGroupCombo.Items.Add(new ComboBoxItem { Content = "(None)", Tag = ReportGroupLevel.None });
        foreach (var level in _profile.AllowedGroupLevels)
        {
            var label = FormatGroupLevelLabel(level);
            MainGroupCombo.Items.Add(new ComboBoxItem { Content = label, Tag = level });
            SubGroupCombo.Items.Add(new ComboBoxItem { Content = label, Tag = level });
        }

        MainGroupCombo.SelectedIndex = 0;
        SubGroupCombo.SelectedIndex = 0;
    }

    private void ApplyMainSubGroupSelections(ReportRunOptions options)
    {
        // Only the first two hierarchy entries map to main and sub; any further levels are not
        // shown in this mode.
        var main = options.GroupHierarchy.Count > 0 ? options.GroupHierarchy[0] : ReportGroupLevel.None;
        var sub = options.GroupHierarchy.Count > 1 ? options.GroupHierarchy[1] : ReportGroupLevel.None;

        SelectGroupCombo(MainGroupCombo, main);
        SelectGroupCombo(SubGroupCombo, sub);

        // Each radio is set by an equality test, so a display value that is neither Heading nor
        // Inline leaves both radios of a pair unchecked.
        MainHeadingRadio.IsChecked = options.GroupDisplay == ReportGroupDisplay.Heading;
        MainInlineRadio.IsChecked = options.GroupDisplay == ReportGroupDisplay.Inline;
        SubHeadingRadio.IsChecked = options.SubGroupDisplay == ReportGroupDisplay.Heading;
        SubInlineRadio.IsChecked = options.SubGroupDisplay == ReportGroupDisplay.Inline;
    }

    private static void SelectGroupCombo(ComboBox combo, ReportGroupLevel level)
    {
        foreach (ComboBoxItem item in combo.Items)
        {
            // Matches on the item's Tag; a saved level missing from the profile's allowed list
            // falls through to "(None)".
            if (item.Tag is ReportGroupLevel l && l == level)
            {
                combo.SelectedItem = item;
                return;
            }
        }

        combo.SelectedIndex = 0;
    }

    private List<ReportGroupLevel> BuildGroupHierarchyFromUi()
    {
        // In check-box mode the hierarchy follows AllowedGroupLevels order, not the order the
        // boxes were ticked, and levels without a check box are skipped.
        if (!_profile.SupportsMainSubGrouping)
            return _profile.AllowedGroupLevels.Where(level =>
                _groupChecks.TryGetValue(level, out var c) && c.IsChecked == true).ToList();

        var list = new List<ReportGroupLevel>();
        var main = ReadGroupCombo(MainGroupCombo);
        var sub = ReadGroupCombo(SubGroupCombo);
        if (main != ReportGroupLevel.None)
            list.Add(main);
        // A sub equal to main is dropped, so Party in both combos gives [Party]; with main
        // "(None)" and sub City the result is [City], making the sub the only level.
        if (sub != ReportGroupLevel.None && sub != main)
            list.Add(sub);
        return list;
    }

    private static ReportGroupLevel ReadGroupCombo(ComboBox combo)
    {
        return combo.SelectedItem is ComboBoxItem { Tag: ReportGroupLevel level } ? level : ReportGroupLevel.None;
    }

    private ReportGroupDisplay ResolveMainGroupDisplay()
    {
        // Only an explicitly checked Inline radio gives Inline; unchecked or null defaults to
        // Heading.
        if (_profile.SupportsMainSubGrouping)
            return MainInlineRadio.IsChecked == true ? ReportGroupDisplay.Inline : ReportGroupDisplay.Heading;
        return InlineDisplayRadio.IsChecked == true ? ReportGroupDisplay.Inline : ReportGroupDisplay.Heading;
    }

    private ReportGroupDisplay ResolveSubGroupDisplay()
    {
        if (_profile.SupportsMainSubGrouping)
            return SubInlineRadio.IsChecked == true ? ReportGroupDisplay.Inline : ReportGroupDisplay.Heading;
        // Without main and sub grouping there is one display choice, so the sub level mirrors the
        // main one.
        return ResolveMainGroupDisplay();
    }

    /// <summary>
    /// Levels not listed fall back to their enum name as the label.
    /// </summary>
    private static string FormatGroupLevelLabel(ReportGroupLevel level) => level switch
    {
        ReportGroupLevel.Division => "Division",
        ReportGroupLevel.Item => "Item",
        ReportGroupLevel.Product => "Product",
        ReportGroupLevel.Company => "Company",
        ReportGroupLevel.Party => "Party",
        ReportGroupLevel.Salesman => "Salesman",
        ReportGroupLevel.Area => "Area",
        ReportGroupLevel.City => "City",
        ReportGroupLevel.Route => "Route",
        ReportGroupLevel.Date => "Date",
        ReportGroupLevel.Month => "Month",
        ReportGroupLevel.ItemGroup => "Item Group",
        ReportGroupLevel.ItemCategory => "Item Category",
        ReportGroupLevel.AccountGroup => "Account Head",
        ReportGroupLevel.Category => "Category",
        ReportGroupLevel.State => "State",
        ReportGroupLevel.Doctor => "Doctor",
        ReportGroupLevel.Designation => "Designation",
        ReportGroupLevel.Parent => "Parent Head",
        ReportGroupLevel.Nature => "Nature",
        ReportGroupLevel.Statement => "Statement",
        ReportGroupLevel.Hsn => "HSN",
        ReportGroupLevel.Tax => "Tax",
        ReportGroupLevel.DrugSalt => "Drug / Salt",
        ReportGroupLevel.AppliesTo => "Applies To",
        ReportGroupLevel.Effect => "Effect",
        ReportGroupLevel.Rate => "Rate",
        ReportGroupLevel.DocumentType => "Document",
        ReportGroupLevel.MainCompany => "Main Company",
        _ => level.ToString()
    };

    private void EnsureSeriesFilterItems()
    {
        // ItemsSource is assigned only at the end, so a non-null value means the list is complete,
        // and a second call does not add duplicate entries.
        if (SeriesFilterCombo.ItemsSource is not null)
            return;

        // The three fixed scope entries come first; "All series" at index 0 is the fallback in
        // SelectSeriesFilter.
        _seriesFilterItems.Add(new SeriesFilterItem(DocumentSeriesScope.All, null, "All series"));
        _seriesFilterItems.Add(new SeriesFilterItem(DocumentSeriesScope.Accounting, null, "Main series"));
        _seriesFilterItems.Add(new SeriesFilterItem(DocumentSeriesScope.StockOnly, null, "Stock-only series"));

        // Any exception while loading is swallowed, so the combo still gets the fixed entries plus
        // any rows added before the failure, and later calls do not retry.
        try
        {
            using var context = App.Services.GetRequiredService<IDatabaseManager>().GetActiveYearContext();
            var types = SeriesTypesForReport();
            // Rows are only read, so change tracking is off; ordering by prefix, then Id, gives a
            // stable list order.
            var rows = context.DocumentSeries.AsNoTracking()
                .Where(s => types.Contains(s.DocumentType))
                .OrderBy(s => s.Prefix)
                .ThenBy(s => s.Id)
                .ToList();
            foreach (var row in rows)
            {
                var prefix = string.IsNullOrWhiteSpace(row.Prefix) ? $"Series {row.Id}" : row.Prefix.Trim();
                // Shared prefixes are counted case-insensitively; two rows with "INV" become "INV
                // (SalesInvoice)" and "INV (CreditNote)", while a unique prefix stays plain.
                var label = rows.Count(s => string.Equals(s.Prefix, row.Prefix, StringComparison.OrdinalIgnoreCase)) > 1
                    ? $"{prefix} ({row.DocumentType})"
                    : prefix;
                if (!row.IsActive)
                    label += " (inactive)";
                _seriesFilterItems.Add(new SeriesFilterItem(DocumentSeriesScope.OneSeries, row.Id, label));
            }
        }
        catch
        {
        }

        SeriesFilterCombo.DisplayMemberPath = "Label";
        SeriesFilterCombo.ItemsSource = _seriesFilterItems;
    }

    private void SelectSeriesFilter(ReportRunOptions options)
    {
        EnsureSeriesFilterItems();
        // The saved scope and series id must both match; a series that no longer appears in the
        // list, for example, falls back to "All series".
        var choice = SeriesDocumentChoice.From(options);
        SeriesFilterCombo.SelectedItem = _seriesFilterItems.FirstOrDefault(i =>
            i.Scope == choice.Scope && i.SeriesId == choice.SeriesId) ?? _seriesFilterItems[0];
    }

    private DocumentType[] SeriesTypesForReport()
    {
        // An exact key match; the other keys are classified by case-insensitive substrings below.
        if (_reportKey == "QuotationRegister")
            return [DocumentType.SalesQuotation];

        var types = new List<DocumentType>();
        // Example: "PurchaseRegister" is purchase-only, "SalesRegister" is sales-only, and
        // "StockSalesSummary" contains "StockSales", so it is neither and gets both sales and
        // purchase types.
        var purchaseOnly = _reportKey.Contains("Purchase", StringComparison.OrdinalIgnoreCase)
                           && !_reportKey.Contains("Sale", StringComparison.OrdinalIgnoreCase);
        var salesProfitOnly = !purchaseOnly
                              && (_reportKey.Contains("Sale", StringComparison.OrdinalIgnoreCase)
                                  || _reportKey.Contains("Profit", StringComparison.OrdinalIgnoreCase))
                              && !_reportKey.Contains("StockSales", StringComparison.OrdinalIgnoreCase);

        if (_profile.SupportsIncludeStockOnlyDocuments)
        {
            if (!purchaseOnly)
            {
                types.Add(DocumentType.SalesInvoice);
                types.Add(DocumentType.CreditNote);
            }

            if (!salesProfitOnly)
            {
                types.Add(DocumentType.PurchaseInvoice);
                types.Add(DocumentType.DebitNote);
            }
        }

        // A key containing "Payment" is tested before "Receipt"; a key containing neither gets
        // both voucher types.
        if (_profile.SupportsIncludeStockSettlementVouchers)
        {
            if (_reportKey.Contains("Payment", StringComparison.OrdinalIgnoreCase))
                types.Add(DocumentType.Payment);
            else if (_reportKey.Contains("Receipt", StringComparison.OrdinalIgnoreCase))
                types.Add(DocumentType.Receipt);
            else
            {
                types.Add(DocumentType.Receipt);
                types.Add(DocumentType.Payment);
            }
        }

        // When neither profile flag adds a type, the filter falls back to sales and purchase
        // invoices, so the query never gets an empty type list.
        return types.Count > 0
            ? types.ToArray()
            : [DocumentType.SalesInvoice, DocumentType.PurchaseInvoice];
    }
}
