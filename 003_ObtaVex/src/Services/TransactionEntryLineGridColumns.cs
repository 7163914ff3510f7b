/*
 * Builds and finds DataGrid columns for transaction line entry grids. A static table of column
 * specs, keyed by header text, drives EnsureColumns. EnsureColumns asks the field catalog which
 * keys a screen uses and appends each missing column, sending Disposition and Replacement to
 * dedicated combo-box and check-box builders. Each column built here is stamped with a key through
 * an attached property. FindColumn and ResolveColumnKey can then match a column by stamped key
 * first, then by header, then by a setting's label. StampColumnKeys adds the same stamps to
 * columns declared elsewhere.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ObtaVex.ViewModels;

namespace ObtaVex.Services;

/// <summary>
/// Shared DataGrid column factory for transaction line entry screens.
/// </summary>
public static class TransactionEntryLineGridColumns
{
    /// <summary>
    /// Key is both the header text and the stamped key. Width is in device-independent pixels
    /// unless IsStarWidth is set, in which case CreateTextColumn ignores Width and uses 2*.
    /// </summary>
    private sealed record ColumnSpec(
        string Key,
        string BindingPath,
        bool ReadOnly = false,
        string? StringFormat = null,
        double Width = 70,
        bool IsStarWidth = false);

    /// <summary>Attached on <see cref="DataGridColumn"/> — avoids replacing <see cref="DataGridColumn.Header"/> with wrappers.</summary>
    private static readonly DependencyProperty EntryColumnKeyProperty =
        DependencyProperty.RegisterAttached(
            "EntryColumnKey",
            typeof(string),
            typeof(TransactionEntryLineGridColumns),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Returns an empty string for an unstamped column, because the attached property defaults to
    /// string.Empty.
    /// </summary>
    public static string GetColumnKey(DataGridColumn column) =>
        column.GetValue(EntryColumnKeyProperty) as string ?? string.Empty;

    public static void SetColumnKey(DataGridColumn column, string key) =>
        column.SetValue(EntryColumnKeyProperty, key);

    /// <summary>
    /// A blank or whitespace-only stamp falls back to the header text, which is not trimmed here. A
    /// null column or a null header gives an empty string.
    /// </summary>
    public static string GetColumnKeyOrHeader(DataGridColumn column)
    {
        if (column is null) return string.Empty;
        var key = GetColumnKey(column);
        return string.IsNullOrWhiteSpace(key)
            ? column.Header?.ToString() ?? string.Empty
            : key;
    }

    /// <summary>
    /// Resolves a key in this order: stamped key, then trimmed header. When settings are passed, a
    /// header equal to a setting's Label or Key, ignoring case, yields that setting's Key. For
    /// example, an unstamped column headed " Amount " with a setting whose Label is "Amount"
    /// returns that setting's Key. If no setting matches, the trimmed header is returned.
    /// </summary>
    public static string ResolveColumnKey(
        DataGridColumn column,
        IReadOnlyList<EntryFieldSetting>? lineSettings = null)
    {
        if (column is null) return string.Empty;

        var stamped = GetColumnKey(column);
        if (!string.IsNullOrWhiteSpace(stamped))
            return stamped;

        var header = column.Header?.ToString()?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(header))
            return string.Empty;

        if (lineSettings is not null)
        {
            // A blank Label never matches. If several settings match, the first in list order
            // wins.
            var setting = lineSettings.FirstOrDefault(s =>
                (!string.IsNullOrWhiteSpace(s.Label) && s.Label.Equals(header, StringComparison.OrdinalIgnoreCase))
                || s.Key.Equals(header, StringComparison.OrdinalIgnoreCase));
            if (setting is not null)
                return setting.Key;
        }

        return header;
    }

    /// <summary>
    /// The first pass stamps each setting's key on the column FindColumn locates for it, by stamp,
    /// header or label. The second pass stamps still-unstamped columns whose trimmed header equals
    /// a standard spec key. Columns matching neither pass stay unstamped and keep resolving by
    /// header.
    /// </summary>
    public static void StampColumnKeys(DataGrid grid, IReadOnlyList<EntryFieldSetting> columnSettings)
    {
        foreach (var setting in columnSettings)
        {
            var column = FindColumn(grid, setting.Key, columnSettings);
            if (column is not null)
                SetColumnKey(column, setting.Key);
        }

        foreach (var column in grid.Columns)
        {
            // Skipping stamped columns keeps the setting keys from the first pass intact.
            if (!string.IsNullOrWhiteSpace(GetColumnKey(column))) continue;
            var header = column.Header?.ToString()?.Trim() ?? string.Empty;
            // The SpecByKey lookup ignores case, so a header "rate" gets stamped with "rate", not
            // "Rate".
            if (!string.IsNullOrWhiteSpace(header) && SpecByKey.ContainsKey(header))
                SetColumnKey(column, header);
        }
    }

    /// <summary>
    /// Searches in three tiers, each taking the first column in grid order: stamped key, then raw
    /// header text (not trimmed, unlike ResolveColumnKey), then the Label of the setting whose Key
    /// matches. Returns null for blank input or when no tier matches.
    /// </summary>
    public static DataGridColumn? FindColumn(
        DataGrid grid,
        string keyOrHeader,
        IReadOnlyList<EntryFieldSetting>? columnSettings = null)
    {
        if (string.IsNullOrWhiteSpace(keyOrHeader))
            return null;

        var byStableKey = grid.Columns.FirstOrDefault(c =>
            string.Equals(GetColumnKey(c), keyOrHeader, StringComparison.OrdinalIgnoreCase));
        if (byStableKey is not null)
            return byStableKey;

        var byHeader = grid.Columns.FirstOrDefault(c =>
            string.Equals(c.Header?.ToString(), keyOrHeader, StringComparison.OrdinalIgnoreCase));
        if (byHeader is not null)
            return byHeader;

        if (columnSettings is not null)
        {
            var setting = columnSettings.FirstOrDefault(s =>
                s.Key.Equals(keyOrHeader, StringComparison.OrdinalIgnoreCase));
            if (setting is not null && !string.IsNullOrWhiteSpace(setting.Label))
            {
                var byLabel = grid.Columns.FirstOrDefault(c =>
                    string.Equals(c.Header?.ToString(), setting.Label, StringComparison.OrdinalIgnoreCase));
                if (byLabel is not null)
                    return byLabel;
            }
        }

        return null;
    }

    /// <summary>
    /// The order of these specs does not set the column order; EnsureColumns appends columns in
    /// catalog order. Read-only specs get OneWay bindings. "N2" shows two decimals with group
    /// separators, and "0.###" shows up to three decimals with no trailing zeros. EnsureColumns
    /// never builds the Replacement entry as a text column, because it handles that key earlier.
    /// The entry still lets StampColumnKeys recognise a "Replacement" header.
    /// </summary>
    private static readonly IReadOnlyList<ColumnSpec> StandardSpecs = new[]
    {
        new ColumnSpec("#", "SerialNo", true, null, 30),
        new ColumnSpec("Product", "ProductName", true, null, 200, true),
        new ColumnSpec("Pack", "Pack", true, null, 55),
        new ColumnSpec("Batch", "BatchNo", false, null, 80),
        new ColumnSpec("Expiry", "ExpiryText", false, null, 70),
        new ColumnSpec("SystemQty", "SystemQty", true, "N2", 80),
        new ColumnSpec("RackQty", "RackQty", false, null, 70),
        new ColumnSpec("AdjustQty", "AdjustmentQty", true, "N2", 80),
        new ColumnSpec("PTR", "Ptr", true, null, 65),
        new ColumnSpec("PTS", "Pts", true, null, 65),
        new ColumnSpec("PTR Amt", "PtrAmount", true, "N2", 75),
        new ColumnSpec("PTS Amt", "PtsAmount", true, "N2", 75),
        new ColumnSpec("Qty", "Qty", false, null, 50),
        new ColumnSpec("Primary Unit Qty", "PrimaryUnitQty", true, "0.###", 82),
        new ColumnSpec("Secondary Unit Qty", "SecondaryUnitQty", true, "0", 92),
        new ColumnSpec("Free", "FreeQtyDisplay", false, null, 45),
        new ColumnSpec("Replacement", "IsReplacement", false, null, 70),
        new ColumnSpec("Rate", "Rate", false, null, 70),
        new ColumnSpec("Disc Rs", "Discount3", false, null, 60),
        new ColumnSpec("Rate After Disc Rs", "RateAfterDiscRs", true, null, 72),
        new ColumnSpec("Disc1%", "Discount1", false, null, 55),
        new ColumnSpec("Rate After Disc1", "RateAfterDisc1", true, null, 72),
        new ColumnSpec("Disc2%", "Discount2", false, null, 55),
        new ColumnSpec("Rate After Disc2", "RateAfterDisc2", true, null, 72),
        new ColumnSpec("Disc4%", "Discount4", false, null, 55),
        new ColumnSpec("Rate After Disc4", "RateAfterDisc4", true, null, 72),
        new ColumnSpec("Disc Amt", "Discount", true, "N2", 65),
        new ColumnSpec("EPR", "EPR", true, null, 60),
        new ColumnSpec("NPR", "NPR", true, null, 60),
        new ColumnSpec("GST%", "GSTRate", false, null, 50),
        new ColumnSpec("GST Amt", "GSTAmount", true, "N2", 65),
        new ColumnSpec("MRP", "Mrp", true, "N2", 65),
        new ColumnSpec("Sale Rate", "SaleRate1", false, null, 70),
        new ColumnSpec("Sale Rate 2", "SaleRate2", false, null, 70),
        new ColumnSpec("Sale Rate 3", "SaleRate3", false, null, 70),
        new ColumnSpec("Sale Rate 4", "SaleRate4", false, null, 70),
        new ColumnSpec("Margin%", "MarginPercent", true, "N2", 60),
        new ColumnSpec("WSL Margin %", "WholesalerMarginPercent", true, "N2", 58),
        new ColumnSpec("WSL Margin Amt", "WholesalerMarginAmount", true, "N2", 72),
        new ColumnSpec("RTL Margin %", "RetailerMarginPercent", true, "N2", 58),
        new ColumnSpec("RTL Margin Amt", "RetailerMarginAmount", true, "N2", 72),
        new ColumnSpec("RTL Cmp %", "RetailerCompositeMarginPercent", true, "N2", 58),
        new ColumnSpec("RTL Cmp Amt", "RetailerCompositeMarginAmount", true, "N2", 72),
        new ColumnSpec("Taxable", "TaxableAmount", true, "N2", 80),
        new ColumnSpec("Amount", "Amount", true, "N2", 80),
        new ColumnSpec("Net", "Net", true, "N2", 75),
        new ColumnSpec("HSN", "HSNCode", true, null, 70),
        new ColumnSpec("Scheme Qty", "SchemeQty", false, null, 55),
        new ColumnSpec("Scheme Free", "SchemeFreeQty", false, null, 55),
        new ColumnSpec("Given Scheme", "GivenSchemeEditText", false, null, 75),
        new ColumnSpec("Claim", "ClaimFreeQtyDisplay", true, null, 45),
        new ColumnSpec("Source Flag", "SourceFlag", true, null, 52),
        new ColumnSpec("Source Inv", "SourceInvoiceNoDisplay", true, null, 110),
        new ColumnSpec("Source Inv Date", "SourceInvoiceDateDisplay", true, null, 95),
        new ColumnSpec("Source Challan", "SourceChallanNo", true, null, 100),
        new ColumnSpec("Source Challan Date", "SourceChallanDateDisplay", true, null, 95),
        new ColumnSpec("Line Remark", "LineRemark", false, null, 120)
    };

    /// <summary>
    /// ToDictionary throws on duplicate keys when the type initialises, so each Key above must be
    /// unique ignoring case.
    /// </summary>
    private static readonly Dictionary<string, ColumnSpec> SpecByKey =
        StandardSpecs.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Calling this twice adds nothing, because existing columns are left alone. Keys with no spec
    /// and no special case are skipped silently.
    /// </summary>
    public static void EnsureColumns(DataGrid grid, string screenKey)
    {
        foreach (var key in TransactionEntryFieldCatalog.GetApplicableLineColumnKeys(screenKey))
        {
            if (string.Equals(key, "Disposition", StringComparison.OrdinalIgnoreCase))
            {
                EnsureDispositionColumn(grid, screenKey);
                continue;
            }

            if (string.Equals(key, "Replacement", StringComparison.OrdinalIgnoreCase))
            {
                EnsureReplacementColumn(grid);
                continue;
            }

            if (!SpecByKey.TryGetValue(key, out var spec))
                continue;

            // No settings are passed here, so only a stamped key or an exact header counts.
            // Running StampColumnKeys first lets columns headed by a setting label be recognised.
            if (FindColumn(grid, key) is not null)
                continue;

            grid.Columns.Add(CreateTextColumn(spec));
        }
    }

    /// <summary>
    /// The profile decides the binding. Sales-return screens bind Disposition at width 120, and
    /// purchase-return screens bind SourceDisposition at width 140, each with its own option list.
    /// Any other profile adds no column.
    /// </summary>
    private static void EnsureDispositionColumn(DataGrid grid, string screenKey)
    {
        if (FindColumn(grid, "Disposition") is not null)
            return;

        var profile = TransactionEntryScreenRegistry.ResolveProfile(screenKey);
        switch (profile)
        {
            case TransactionEntryProfile.SalesReturn:
            case TransactionEntryProfile.SalesReturnChallan:
                // The PropertyChanged trigger writes the choice to the row as soon as the
                // selection changes, instead of when the cell loses focus.
                grid.Columns.Add(new DataGridComboBoxColumn
                {
                    Header = "Disposition",
                    Width = 120,
                    ItemsSource = ObtaVex.ViewModels.SalesReturnItemViewModel.DispositionOptions,
                    SelectedItemBinding = new Binding("Disposition") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
                }.WithEntryColumnKey("Disposition"));
                break;
            case TransactionEntryProfile.PurchaseReturn:
            case TransactionEntryProfile.PurchaseReturnChallan:
                grid.Columns.Add(new DataGridComboBoxColumn
                {
                    Header = "Disposition",
                    Width = 140,
                    ItemsSource = PurchaseReturnLineItem.DispositionOptions,
                    SelectedItemBinding = new Binding("SourceDisposition") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
                }.WithEntryColumnKey("Disposition"));
                break;
        }
    }

    private static void EnsureReplacementColumn(DataGrid grid)
    {
        if (FindColumn(grid, "Replacement") is not null)
            return;

        // The PropertyChanged trigger writes each tick to IsReplacement at once, instead of
        // waiting for the cell to lose focus.
        grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Replacement",
            Width = 70,
            Binding = new Binding("IsReplacement") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
        }.WithEntryColumnKey("Replacement"));
    }

    /// <summary>
    /// Editable specs bind TwoWay and commit on LostFocus, so a value is written when the user
    /// leaves the cell. Read-only specs bind OneWay.
    /// </summary>
    private static DataGridTextColumn CreateTextColumn(ColumnSpec spec)
    {
        var binding = new Binding(spec.BindingPath)
        {
            UpdateSourceTrigger = spec.ReadOnly ? UpdateSourceTrigger.PropertyChanged : UpdateSourceTrigger.LostFocus,
            Mode = spec.ReadOnly ? BindingMode.OneWay : BindingMode.TwoWay
        };

        // The converter and the StringFormat exclude each other. Paths accepted by
        // QtyDecimalPolicy.IsEnteredQtyOrFree use QtyDisplayConverter even if the spec has a
        // format.
        if (QtyDecimalPolicy.IsEnteredQtyOrFree(spec.BindingPath))
            binding.Converter = QtyDisplayConverter.Instance;
        else if (!string.IsNullOrEmpty(spec.StringFormat))
            binding.StringFormat = spec.StringFormat;

        var column = new DataGridTextColumn
        {
            Header = spec.Key,
            Binding = binding,
            Width = spec.IsStarWidth
                ? new DataGridLength(2, DataGridLengthUnitType.Star)
                : new DataGridLength(spec.Width),
            IsReadOnly = spec.ReadOnly
        };
        // Stamping lets FindColumn's first tier find the column even if its Header is changed
        // later.
        SetColumnKey(column, spec.Key);
        return column;
    }

    /// <summary>
    /// Works as an extension so a column can be built in an object initializer, stamped and passed
    /// to Columns.Add in one expression.
    /// </summary>
    private static T WithEntryColumnKey<T>(this T column, string key) where T : DataGridColumn
    {
        SetColumnKey(column, key);
        return column;
    }
}
