/*
 * Applies a fixed default column layout to the F9 help grid's column list, chosen by a settings
 * key. Each key maps to an ordered array of default columns, and a column's position in that array
 * becomes its display order. TryApply matches each column to a default by property name, ignoring
 * case. A matched column is shown and gets the default's header, pixel width and display path. Any
 * other column is hidden and numbered after the defaults, in the order it appears in the list.
 */
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Default F9 help grid column order, headers, widths and visibility per header setting key (Party, Product, StockBatch).
/// Columns that are not predefined are hidden and placed after the predefined ones.
/// </summary>
public static class HelpWindowDefaultLayouts
{
    /// <summary>
    /// Header and DisplayMemberPath left null mean the column keeps its current value, while Width
    /// falls back to 100 when it is not given.
    /// </summary>
    private sealed record DefaultCol(string Property, string? Header = null, double Width = 100, string? DisplayMemberPath = null);

    /// <summary>
    /// Keys are matched ignoring case, so "party" finds the Party layout; within each array the
    /// element index is the display order.
    /// </summary>
    private static readonly Dictionary<string, DefaultCol[]> Layouts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Party"] =
        [
            new DefaultCol("Name", "Party Name", 260),
            new DefaultCol("City", "City", 110),
            new DefaultCol("ClosingBalance", "Balance", 100),
            new DefaultCol("Area", "Area", 100),
            new DefaultCol("Mobile", "Mobile", 100),
            new DefaultCol("Phone", "Phone", 90),
            new DefaultCol("LedgerAccountGroup", "Account Head Group", 140),
            new DefaultCol("GSTIN", "GST No", 120),
            new DefaultCol("GstStatus", "GST Status", 90),
            new DefaultCol("DrugLicenseNumber", "DL No1", 110),
            new DefaultCol("DrugLicenseNumber2", "DL No2", 110),
            new DefaultCol("Code", "Code", 80),
            new DefaultCol("State", "State", 90),
            new DefaultCol("Email", "Email", 140),
            new DefaultCol("Salesman", "Salesman", 100),
            new DefaultCol("CreditLimit", "Credit Limit", 90),
            new DefaultCol("CreditDays", "Credit Days", 80),
        ],
        ["Product"] =
        [
            new DefaultCol("ItemName", "Item Name", 220),
            new DefaultCol("Pack", "Pack", 70),
            new DefaultCol("ClosingQty", "Stock", 70),
            new DefaultCol("CompanyDivision", "Company Division", 140),
            new DefaultCol("Tax", "GST%", 60, "Rate"),
            new DefaultCol("HSN", "HSN", 90),
            new DefaultCol("RetailPrimaryStockQty", "Stock(Pri)", 80),
            new DefaultCol("PrimaryUnit", "Unit(Pri)", 70),
            new DefaultCol("SecondaryUnitStockQty", "Stock(Sec)", 80),
            new DefaultCol("SecondaryUnit", "Unit(Sec)", 70),
            new DefaultCol("RetailStockDisplay", "Retail Stock", 110),
            new DefaultCol("Code", "Code", 80),
            new DefaultCol("Mrp", "MRP", 70),
            new DefaultCol("SaleRate1", "Sale Rate", 80),
            new DefaultCol("PurchaseRate", "Pur Rate", 80),
            new DefaultCol("ItemGroup", "Item Group", 100),
            new DefaultCol("Barcode", "Barcode", 100),
        ],
        ["StockBatch"] =
        [
            new DefaultCol("BatchNo"),
            new DefaultCol("ExpiryDate", Width: 80),
            new DefaultCol("ClosingQty", Width: 70),
            new DefaultCol("HoldQty", Width: 70),
            new DefaultCol("AvailableQty", Width: 80),
            new DefaultCol("IsOnHold", Width: 70),
            new DefaultCol("MRP", Width: 70),
            new DefaultCol("SaleRate", "PTR", 70),
            new DefaultCol("PurchaseRate", "PTS", 70),
            new DefaultCol("EPR", Width: 70),
            new DefaultCol("NPR", Width: 70),
            new DefaultCol("ClosingFreeQty", Width: 80),
            new DefaultCol("HasManualMetadataOverride", Width: 80),
        ],
    };

    public static bool TryApply(List<ColumnDefinition> columns, string? settingsKey)
    {
        // A blank or unknown key returns false and leaves every column unchanged.
        if (string.IsNullOrWhiteSpace(settingsKey) || !Layouts.TryGetValue(settingsKey, out var defaults))
            return false;

        // Only the first entry for a property is kept, so a repeated property keeps its earlier
        // index and settings.
        var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var defByProp = new Dictionary<string, DefaultCol>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < defaults.Length; i++)
        {
            var d = defaults[i];
            if (!order.ContainsKey(d.Property))
            {
                order[d.Property] = i;
                defByProp[d.Property] = d;
            }
        }

        // Hidden extra columns are numbered from the default count upward; Party has 17 defaults,
        // so its first unmatched column gets 17 and the next gets 18.
        var extraOrder = defaults.Length;
        foreach (var col in columns)
        {
            // Property names are compared ignoring case, the same as the layout keys.
            if (order.TryGetValue(col.PropertyName, out var idx) &&
                defByProp.TryGetValue(col.PropertyName, out var def))
            {
                col.IsVisible = true;
                col.DisplayOrder = idx;
                // StockBatch entries such as BatchNo give no header, so those columns keep the
                // header they already have.
                if (!string.IsNullOrWhiteSpace(def.Header))
                    col.Header = def.Header;
                // Every default column has a width above zero because the record's width defaults
                // to 100, so matched columns always get a fixed pixel width.
                if (def.Width > 0)
                    col.Width = new System.Windows.Controls.DataGridLength(def.Width, System.Windows.Controls.DataGridLengthUnitType.Pixel);
                // Only the Product Tax column sets a display path ("Rate"), so its cells show that
                // member instead.
                if (!string.IsNullOrWhiteSpace(def.DisplayMemberPath))
                    col.DisplayMemberPath = def.DisplayMemberPath;
            }
            else
            {
                col.IsVisible = false;
                col.DisplayOrder = extraOrder++;
            }
        }

        // Returns true whenever the key is known, even if no column in the list matched.
        return true;
    }
}
