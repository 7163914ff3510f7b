using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Shared helpers for function-key help dialogs and master combo population on transaction entry screens.
/// </summary>
public static class TransactionEntryMasterHelpHelper
{
    /// <summary>Minimal combo shape for one selected master row (Party, Student, Doctor, etc.).</summary>
    public sealed record MasterComboItem(int Id, string Name);

    /// <summary>Prepare a master combo for lazy population via the topic's Load* method (not IsSelected lookup).</summary>
    public static void ConfigureLazyMasterCombo(ComboBox combo)
    {
        // Clearing the source leaves the combo empty until the topic's Load method supplies rows;
        // both paths must agree with MasterComboItem's Name and Id.
        combo.ItemsSource = null;
        combo.DisplayMemberPath = "Name";
        combo.SelectedValuePath = "Id";
    }

    /// <summary>Apply a master picked from Ctrl+F1 — no hidden "Loading…" placeholder row.</summary>
    public static void ApplyComboSelection(ComboBox combo, int id, string displayName)
    {
        // Zero and negative ids are ignored, so the combo keeps whatever it showed before.
        if (id <= 0) return;

        // A one-row source holding only the picked master means SelectedValue resolves without
        // loading the whole master list.
        combo.ItemsSource = new[] { new MasterComboItem(id, displayName) };
        combo.DisplayMemberPath = "Name";
        combo.SelectedValuePath = "Id";
        combo.SelectedValue = id;
        // Text is set after SelectedValue so an editable combo shows the name even if the template
        // has not refreshed yet.
        combo.Text = displayName;
    }

    /// <summary>Select a persisted party on open — no unsaved <c>-1</c> walk-in sentinel.</summary>
    public static void ApplyPartyComboSelection(ComboBox combo, MasterDbContext master, int partyId)
    {
        if (partyId > 0)
        {
            var party = master.Parties.AsNoTracking()
                .Where(p => p.Id == partyId)
                .Select(p => new { p.Id, p.Name })
                .FirstOrDefault();
            if (party != null)
            {
                ApplyComboSelection(combo, party.Id, party.Name);
                return;
            }
        }

        // Reached for non-positive ids and for ids with no Party row; the combo is left blank
        // rather than showing a stale party.
        combo.ItemsSource = null;
        combo.SelectedValue = null;
        combo.Text = string.Empty;
    }

    public static int? ResolveComboMasterId(ComboBox combo)
    {
        // SelectedValue is checked first; SelectedItem covers combos where SelectedValuePath did
        // not yield an int.
        if (combo.SelectedValue is int id && id > 0)
            return id;
        if (combo.SelectedItem is MasterComboItem item && item.Id > 0)
            return item.Id;
        return null;
    }

    /// <summary>Prefer picked id when set; otherwise use typed text as a help search prefix.</summary>
    public static string? ResolveInitialSearchText(string fieldText, int? masterId)
    {
        // A picked id wins over typed text, so the help dialog opens on the record instead of
        // filtering by the text.
        if (masterId is > 0)
            return null;
        return string.IsNullOrWhiteSpace(fieldText) ? null : fieldText.Trim();
    }

    /// <summary>Row FK first; otherwise remembered last-used for the product help dialog.</summary>
    public static int? ResolveProductHelpSelectedId(int? rowProductId, string settingsKey = "Product")
    {
        if (rowProductId is > 0)
            return rowProductId;
        // Falls back to the last-used product for this settings key when the row has no product
        // yet.
        return MasterSelectionService.GetLastUsedRecordId<Product>(settingsKey);
    }

    /// <summary>Pick batch by typed <paramref name="currentBatchNo"/> in the loaded list, else remembered pick.</summary>
    public static int? ResolveStockBatchHelpSelectedId(
        IEnumerable<StockBatch> batches,
        string? currentBatchNo,
        int productId)
    {
        if (!string.IsNullOrWhiteSpace(currentBatchNo))
        {
            var batchNo = currentBatchNo.Trim();
            // Batch numbers match case-insensitively after trimming, so "ab12 " finds "AB12".
            var match = batches.FirstOrDefault(b =>
                string.Equals(b.BatchNo, batchNo, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                return match.Id;
        }

        // The remembered pick is per product, keyed as "StockBatch_" plus the product id, e.g.
        // "StockBatch_42".
        return HelpSelectionMemory.Get($"StockBatch_{productId}");
    }

    /// <summary>After Ctrl+F1 pick, advance from the combo without the dialog's extra UI handoff.</summary>
    public static void AdvanceHeaderAfterMasterPick(
        System.Windows.UIElement field,
        Func<System.Windows.UIElement[]> getVisibleFields,
        Action? onAdvanceFromLast = null)
    {
        // Deferred at Input priority so the move runs after the combo finishes handling the
        // selection.
        field.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            () => TransactionEntryFocusShortcuts.AdvanceFromField(field, getVisibleFields, onAdvanceFromLast));
    }
}
