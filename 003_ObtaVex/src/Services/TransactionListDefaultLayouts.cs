/*
 * Holds fixed default column layouts for the sales and purchase transaction grids and applies one
 * of them to a grid's column configs by storage key. TryApply edits the given configs in place.
 * Each config named in the layout becomes visible, takes the layout's header and pixel width, and
 * is positioned in layout order. Every other config is hidden and numbered after those. Return
 * layouts bind different property names (NoteNo, NetAmount, Amount) under the same headings the
 * invoice layouts use.
 */
using System.Linq;
using System.Windows.Controls;
using ObtaVex.Models;

namespace ObtaVex.Services
{
    /// <summary>
    /// Default column width and display names for Sales/Purchase transaction grids.
    /// </summary>
    public static class TransactionListDefaultLayouts
    {
        /// <summary>
        /// Property is matched against a config's PropertyName as one whole string, ignoring case.
        /// A dotted path such as Party.City therefore matches only a config with exactly that name.
        /// DisplayMemberPath is optional and is applied only when it is not blank.
        /// </summary>
        private sealed record DefaultCol(
            string Property,
            string Header,
            double Width,
            string? DisplayMemberPath = null);

        /// <summary>Sales / RetailSales invoice style.</summary>
        private static readonly DefaultCol[] SalesStyle =
        [
            new("InvoiceNo", "Invoice No", 110),
            new("InvoiceDate", "Invoice Date", 95),
            new("Party", "Party Name", 220, "Name"),
            new("Party.City", "City", 100, "Name"),
            new("NetTotal", "Bill Amount", 95),
            new("BillType", "Pay Type", 80),
            new("Party.Area", "Area", 100, "Name"),
            new("ModifyCount", "M", 40),
            new("PrintCount", "P", 40),
            new("DispatchThrough", "Goods Thru", 110),
            new("Transport", "Transport", 100),
            new("SubTotal", "SubTotal", 85),
            new("Discount", "Discount", 75),
            new("GSTAmount", "GSTAmt", 75),
            new("ChallanNo", "Challan No", 100),
            new("ChallanDate", "Challan Date", 95),
            new("Salesman", "Salesman", 100, "Name"),
            new("DueDate", "Due Date", 90),
            new("ItemCount", "Items", 55)
        ];

        /// <summary>Sales Return / RetailSales return — Amount = SubTotal.</summary>
        private static readonly DefaultCol[] SalesReturnStyle =
        [
            new("NoteNo", "Invoice No", 110),
            new("NoteDate", "Invoice Date", 95),
            new("Party", "Party Name", 220, "Name"),
            new("Party.City", "City", 100, "Name"),
            new("NetAmount", "Bill Amount", 95),
            new("BillType", "Pay Type", 80),
            new("Party.Area", "Area", 100, "Name"),
            new("ModifyCount", "M", 40),
            new("PrintCount", "P", 40),
            new("DispatchThrough", "Goods Thru", 110),
            new("Transport", "Transport", 100),
            new("Amount", "SubTotal", 85),
            new("GSTAmount", "GSTAmt", 75),
            new("Salesman", "Salesman", 100, "Name"),
            new("ItemCount", "Items", 55)
        ];

        /// <summary>SalesChallan / SalesReturnChallan.</summary>
        private static readonly DefaultCol[] SalesChallanStyle =
        [
            new("ChallanNo", "Invoice No", 110),
            new("ChallanDate", "Invoice Date", 95),
            new("Party", "Party Name", 220, "Name"),
            new("Party.City", "City", 100, "Name"),
            new("NetTotal", "Bill Amount", 95),
            new("BillType", "Pay Type", 80),
            new("Party.Area", "Area", 100, "Name"),
            new("ModifyCount", "M", 40),
            new("PrintCount", "P", 40),
            new("DispatchThrough", "Goods Thru", 110),
            new("Transport", "Transport", 100),
            new("SubTotal", "SubTotal", 85),
            new("Discount", "Discount", 75),
            new("GSTAmount", "GSTAmt", 75),
            new("Salesman", "Salesman", 100, "Name"),
            new("ItemCount", "Items", 55)
        ];

        /// <summary>Purchase invoice style.</summary>
        private static readonly DefaultCol[] PurchaseStyle =
        [
            new("InvoiceNo", "Entry No", 110),
            new("InvoiceDate", "Entry Date", 95),
            new("Party", "Party Name", 220, "Name"),
            new("Party.City", "City", 100, "Name"),
            new("NetTotal", "Bill Amount", 95),
            new("BillType", "Pay Type", 80),
            new("PartyBillNo", "Party Bill No", 110),
            new("PartyBillDate", "Party Bill Date", 100),
            new("Party.Area", "Area", 100, "Name"),
            new("ModifyCount", "M", 40),
            new("Transport", "Transport", 100),
            new("SubTotal", "SubTotal", 85),
            new("Discount", "Discount", 75),
            new("GSTAmount", "GSTAmt", 75),
            new("ChallanNo", "Challan No", 100),
            new("ChallanDate", "Challan Date", 95),
            new("PrintCount", "P", 40),
            new("ItemCount", "Items", 55)
        ];

        /// <summary>Purchase return — no Goods Thru / Salesman columns.</summary>
        private static readonly DefaultCol[] PurchaseReturnStyle =
        [
            new("NoteNo", "Entry No", 110),
            new("NoteDate", "Entry Date", 95),
            new("Party", "Party Name", 220, "Name"),
            new("Party.City", "City", 100, "Name"),
            new("NetAmount", "Bill Amount", 95),
            new("BillType", "Pay Type", 80),
            new("PartyBillNo", "Party Bill No", 110),
            new("PartyBillDate", "Party Bill Date", 100),
            new("Party.Area", "Area", 100, "Name"),
            new("ModifyCount", "M", 40),
            new("Transport", "Transport", 100),
            new("Amount", "SubTotal", 85),
            new("GSTAmount", "GSTAmt", 75),
            new("PrintCount", "P", 40),
            new("ItemCount", "Items", 55)
        ];

        /// <summary>Purchase challan — no Goods Thru / Salesman columns.</summary>
        private static readonly DefaultCol[] PurchaseChallanStyle =
        [
            new("ChallanNo", "Entry No", 110),
            new("ChallanDate", "Entry Date", 95),
            new("Party", "Party Name", 220, "Name"),
            new("Party.City", "City", 100, "Name"),
            new("NetTotal", "Bill Amount", 95),
            new("BillType", "Pay Type", 80),
            new("PartyBillNo", "Party Bill No", 110),
            new("PartyBillDate", "Party Bill Date", 100),
            new("Party.Area", "Area", 100, "Name"),
            new("ModifyCount", "M", 40),
            new("Transport", "Transport", 100),
            new("SubTotal", "SubTotal", 85),
            new("Discount", "Discount", 75),
            new("GSTAmount", "GSTAmt", 75),
            new("PrintCount", "P", 40),
            new("ItemCount", "Items", 55)
        ];

        /// <summary>
        /// Lookup ignores key case. Some arrays serve two keys, so editing one changes both grids;
        /// SalesStyle, for example, drives both SalesInvoice and RetailSalesInvoice.
        /// </summary>
        private static readonly Dictionary<string, DefaultCol[]> ByStorageKey =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["SalesInvoice"] = SalesStyle,
                ["RetailSalesInvoice"] = SalesStyle,
                ["SalesReturn"] = SalesReturnStyle,
                ["RetailSalesReturn"] = SalesReturnStyle,
                ["SalesChallan"] = SalesChallanStyle,
                ["SalesReturnChallan"] = SalesChallanStyle,
                ["PurchaseInvoice"] = PurchaseStyle,
                ["PurchaseReturn"] = PurchaseReturnStyle,
                ["PurchaseChallan"] = PurchaseChallanStyle,
                ["PurchaseReturnChallan"] = PurchaseChallanStyle
            };

        /// <summary>
        /// Applies default visibility, order, and width for a known grid storage key.
        /// Only columns defined in the style are shown; others are hidden and follow in their current order.
        /// </summary>
        public static bool TryApply(List<DataGridColumnConfig> configs, string? storageKey)
        {
            // A blank or unknown key returns false and leaves every config unchanged.
            if (string.IsNullOrWhiteSpace(storageKey) || !ByStorageKey.TryGetValue(storageKey, out var defaults))
                return false;
            // An empty list also returns false without changes.
            if (configs.Count == 0)
                return false;

            // Two configs whose property names differ only in case make ToDictionary throw
            // ArgumentException, so names must be unique under that comparison.
            var byProp = configs.ToDictionary(c => c.PropertyName, StringComparer.OrdinalIgnoreCase);
            var usedProps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // One counter runs through both loops. Visible columns get 0, 1, 2 and so on in layout
            // order, and hidden ones continue from there; with three layout columns found, the
            // first hidden column gets 3.
            var order = 0;

            foreach (var d in defaults)
            {
                // Layout entries with no matching config are skipped without using a number, which
                // keeps visible positions contiguous.
                if (!byProp.TryGetValue(d.Property, out var col))
                    continue;

                // Visibility, header and width are overwritten even if they had been changed
                // before.
                col.IsVisible = true;
                col.DisplayOrder = order++;
                col.Header = d.Header;
                col.Width = d.Width;
                // Width becomes an absolute pixel size, replacing whatever sizing unit the config
                // had.
                col.WidthUnit = DataGridLengthUnitType.Pixel;
                // Without a layout path, the config keeps its existing DisplayMemberPath.
                if (!string.IsNullOrWhiteSpace(d.DisplayMemberPath))
                    col.DisplayMemberPath = d.DisplayMemberPath;
                // Recorded so the second loop knows which configs were already placed.
                usedProps.Add(d.Property);
            }

            // The remaining configs are numbered in their list order, not by their old
            // DisplayOrder. Their header and width are left untouched.
            foreach (var col in configs)
            {
                if (!usedProps.Contains(col.PropertyName))
                {
                    col.IsVisible = false;
                    col.DisplayOrder = order++;
                }
            }

            // Returns false when no layout property matched. By that point every config has still
            // been hidden and renumbered.
            return usedProps.Count > 0;
        }
    }
}
