/*
 * Builds a help catalog of keyboard shortcuts and row or cell color legends for transaction entry
 * screens. Each entry holds a name, a key or visual cue, and an explanation. Only the batch help
 * explanation depends on the screen name, and every other entry is identical for every screen.
 * Each call allocates a new list. The texts only describe behavior, and nothing in this code binds
 * keys or colors rows.
 */
using System.Collections.Generic;

namespace ObtaVex.Services
{
    /// <summary>
    /// Static and stateless, with no fields, so GetShortcuts needs no setup and no instance.
    /// </summary>
    public static class TransactionEntryShortcutCatalog
    {
        /// <summary>
        /// screenName is compared with ordinal, case-sensitive equality against "Purchase Invoice"
        /// and "Sales Return". Any other value, including null, an empty string or a differently
        /// cased name, falls through to the in-stock batch hint without throwing. The returned list
        /// keeps the order of the initializer below.
        /// </summary>
        public static IReadOnlyList<TransactionEntryShortcutItem> GetShortcuts(string screenName)
        {
            // The nested conditional picks exactly one of three texts. For example, "Purchase
            // Invoice" gives the existing stock batches text, "Sales Return" gives the sold
            // batches text, and "Sales Invoice" or "purchase invoice" gives the in-stock text. The
            // chosen text is used only as the explanation of the Batch help (F5) entry.
            string batchTypeHint = screenName == "Purchase Invoice"
                ? "Opens batch picker for the current product (existing stock batches)."
                : screenName == "Sales Return"
                    ? "Opens return batch picker (sold batches for party/product)."
                    : "Opens batch picker for the current product (in-stock batches).";

            // Each item is built positionally from three strings in the order name, key or cue,
            // explanation, so swapping arguments silently mislabels the help. Some keys repeat
            // with different scopes, such as Esc, F1, F4 and F7, so the parenthesized context in
            // the key text is what tells those entries apart. Several entries are color legends
            // like Red row or Blue M cell, so the second string is not always a key. The 60-day
            // near expiry default and the menu names under F9 and Ctrl+F9 are fixed text here and
            // must be edited by hand if that behavior changes.
            return new List<TransactionEntryShortcutItem>
            {
                new("Save entry", "F10", "Save the current invoice / return / purchase."),
                new("Print bill", "Ctrl+P", "Send the saved document to the printer."),
                new("Print preview", "Ctrl+Shift+P", "Preview the bill on screen before printing."),
                new("Account postings", "F8", "View ledger postings and bill settlements for the saved document."),
                new("Shortcut help", "Ctrl+H or Alt+H", "Open this shortcuts reference from anywhere on the entry screen."),
                new("Close entry (staged)", "Esc", "From Qty, Batch, or a later column when Qty and Free are both zero, Esc returns to Product. Esc on Product leaves the item grid for levy/footer. From levy/footer → header. From header → close screen."),
                new("Return to item grid", "F4", "From the header, open the last item on its last tab-stop column. From the footer, return to the last worked item row."),
                new("Item to Qty", "Up / Down / Left on Product", "Leaving the Product column for another line lands on that line's Qty when the product is already chosen."),
                new("Remove empty item row", "Esc (on Product)", "Esc on Product removes a blank row, or a product row whose Qty and Free are both zero, then moves to levy/Save."),
                new("Product help", "F1 (in item grid)", "Open product picker for the current row."),
                new("Field / master help", "F1 (outside grid)", "Open help for the focused header field (party, series, etc.)."),
                new("Batch help", "F5 (in item grid)", batchTypeHint),
                new("All batches in batch help", "F7 (in batch help)", "Toggle between in-stock batches only and all batches for the product."),
                new("With Stock in product help", "With Stock tick, or F7", "Show only products that have stock. The tick stays on this computer until you clear it."),
                new("Create batch", "F2 (batch help)", "On sales/challan with negative stock enabled, create a new zero-stock batch; F3 edits an existing batch."),
                new("List header filter", "▾ (list/report header)", "Select values to show in this column. Report filters affect the on-screen grid only."),
                new("Expired stock", "Red row", "Batch expiry has passed. Item row is red if any active batch is expired."),
                new("Near expiry", "Amber row", "Batch expires within the days set in Settings → Billing (default 60); expired takes priority on items."),
                new("Reverse account balance", "Purple row", "Asset account has a credit balance, or liability account has a debit balance."),
                new("Retail cash bill pending", "Pink row", "Retail Sale list: Cash bill whose Pending tender amount is not zero."),
                new("Unadjusted voucher", "Amber Remark cell", "Receipt/Payment/Journal: Bill-to-Bill with a positive No Adjustment or Advance amount; only the Remark/Narration cell is colored."),
                new("Modified document", "Blue M cell", "Document has been modified at least once; only the Modify Count cell is colored."),
                new("Reprinted document", "Green P cell", "Document has been printed more than once; only the Print Count cell is colored."),
                new("Open ledger from help", "F4 (in Party / Product / Batch help)", "Party help → account ledger. Product help → item ledger (all batches). Batch help → item ledger for that batch."),
                new("Party / supplier history", "F6", "Show or hide inline party product history panel."),
                new("Item history menu", "F9", "After item select: Sale To Party / Sale To All / Purchase Detail (years from History settings)."),
                new("Load challan menu", "Ctrl+F9", "Sales invoice: Sale Challan / Sale Return Challan — load pending lines."),
                new("New item row", "Ctrl+Insert", "Add a new line and open product help."),
                new("Delete item row", "Ctrl+D", "Delete the current or remembered item row."),
                new("Focus party / supplier", "Alt+P", "Jump focus to party (customer) or supplier field."),
                new("Focus invoice / note date", "Alt+D", "Jump focus to document date."),
                new("Focus due date", "Alt+U", "Jump focus to due date (when visible)."),
                new("Focus GST / bill type", "Alt+G", "Jump focus to GST type or bill type field."),
                new("Focus levy grid", "Alt+L", "Jump focus to levy / charges footer grid."),
                new("Focus series", "Alt+S", "Jump focus to document series (when multiple series exist)."),
                new("Jump to item row 1–9", "Alt+1 … Alt+9", "Focus the corresponding item row (1 = first line)."),
                new("Next field in item grid", "Enter", "On Product, Enter opens product help while Qty and Free are still zero, even after a product was chosen. On other columns, Enter moves to the next editable column."),
                new("Start item entry", "Enter (last header field)", "After the last header field, focus the preferred item row."),
                new("Type existing batch (Purchase)", "Batch column", "Enter an existing batch number to auto-load rate, expiry, MRP, and sale rate from stock."),
            };
        }
    }
}
