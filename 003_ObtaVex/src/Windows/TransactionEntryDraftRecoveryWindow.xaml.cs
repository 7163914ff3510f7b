/*
 * Shows a modal list of the current user's unfinished transaction-entry drafts and lets them
 * restore one, discard one, or leave them for later. TryShowOnStartup calls PurgeStaleDrafts with
 * 14, lists the remaining drafts, fills any missing year label or screen title, and opens the
 * window only when at least one draft remains. The window copies the envelopes, binds display rows
 * built from them, and maps the selected row back to its envelope by screen key and financial year
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class TransactionEntryDraftRecoveryWindow : Window
{
    /// <summary>
    /// The grid is rebuilt from this list after each discard, so it must stay in step with the rows
    /// shown.
    /// </summary>
    private readonly List<TransactionEntryDraftEnvelope> _drafts;
    private readonly string _username;

    public TransactionEntryDraftRecoveryWindow(
        IReadOnlyList<TransactionEntryDraftEnvelope> drafts,
        string              username)
    {
        InitializeComponent();
        _drafts   = drafts.ToList();
        _username = username;

        // Rows are bound instead of envelopes, and the first row is preselected so Restore and
        // Discard work without a click.
        DraftsGrid.ItemsSource = _drafts.Select(TransactionEntryDraftRow.FromEnvelope).ToList();
        if (DraftsGrid.Items.Count > 0)
            DraftsGrid.SelectedIndex = 0;
    }

    private TransactionEntryDraftEnvelope? GetSelectedDraft()
    {
        if (DraftsGrid.SelectedItem is not TransactionEntryDraftRow row)
            return null;

        // Screen key (ignoring case) plus year id identifies a draft here; if two envelopes share
        // both, the first one is returned.
        return _drafts.FirstOrDefault(d =>
            string.Equals(d.ScreenKey, row.ScreenKey, StringComparison.OrdinalIgnoreCase) &&
            d.FinancialYearId == row.FinancialYearId);
    }

    private void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        var draft = GetSelectedDraft();
        if (draft is null)
        {
            MessageBox.Show(this, "Select a draft to restore.", "Recover Draft",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // DialogResult true marks a restore, though TryShowOnStartup does not read the result.
        TransactionEntryDraftLauncher.RestoreDraft(draft, this);
        DialogResult = true;
        Close();
    }

    private void DiscardButton_Click(object sender, RoutedEventArgs e)
    {
        var draft = GetSelectedDraft();
        if (draft is null)
        {
            MessageBox.Show(this, "Select a draft to discard.", "Recover Draft",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // No is the default button, so pressing Enter declines the discard.
        var confirm = MessageBox.Show(
            this,
            $"Discard the unfinished {draft.ScreenTitle} draft?",
            "Discard Draft",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirm != MessageBoxResult.Yes)
            return;

        TransactionEntryDraftService.DeleteDraft(_username, draft.ScreenKey, draft.FinancialYearId);
        // The index is read before ItemsSource is replaced, because the rebuild loses the
        // selection; with three rows and the last (index 2) discarded, Math.Min(2, 1) selects the
        // new last row.
        int selectedIndex = DraftsGrid.SelectedIndex;
        _drafts.Remove(draft);
        DraftsGrid.ItemsSource = _drafts.Select(TransactionEntryDraftRow.FromEnvelope).ToList();

        // With nothing left to recover, the window closes by itself as if Later was chosen.
        if (_drafts.Count == 0)
        {
            DialogResult = false;
            Close();
            return;
        }

        DraftsGrid.SelectedIndex = Math.Min(selectedIndex, _drafts.Count - 1);
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public static void TryShowOnStartup(Window owner)
    {
        var username = TransactionEntryDraftService.ResolveUsername();
        TransactionEntryDraftService.PurgeStaleDrafts(username, 14);
        var drafts = TransactionEntryDraftService.ListDrafts(username);
        if (drafts.Count == 0)
            return;

        // Fill in a missing year label, resolved against each draft's own year.
        var dbManager = App.Services.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
        foreach (var draft in drafts)
        {
            // ??= fills only a null label, so an empty label stays; GetAvailableYears is called
            // once per draft that needs a label.
            draft.Summary.FinancialYearLabel ??= ResolveFinancialYearLabel(dbManager, draft.FinancialYearId);
            // A blank title is replaced by the display title looked up for the screen key.
            draft.ScreenTitle = string.IsNullOrWhiteSpace(draft.ScreenTitle)
                ? TransactionEntryDraftScreenKeys.GetDisplayTitle(draft.ScreenKey)
                : draft.ScreenTitle;
        }

        var window = new TransactionEntryDraftRecoveryWindow(drafts, username) { Owner = owner };
        window.ShowDialog();
    }

    private static string? ResolveFinancialYearLabel(
        ObtaVex.Services.Interfaces.IDatabaseManager databaseManager,
        int financialYearId)
    {
        var year = databaseManager.GetAvailableYears()
            .FirstOrDefault(y => y.FinancialYearId == financialYearId);
        // Falls back to the numeric year id when no matching year exists.
        return year?.DisplayName ?? financialYearId.ToString();
    }

    private sealed class TransactionEntryDraftRow
    {
        public string ScreenKey { get; init; } = string.Empty;
        public string ScreenTitle { get; init; } = string.Empty;
        public string PartyName { get; init; } = "—";
        public int ItemCount { get; init; }
        public string NetTotalDisplay { get; init; } = "—";
        public string FinancialYearLabel { get; init; } = "—";
        public string SavedAtDisplay { get; init; } = string.Empty;
        public int FinancialYearId { get; init; }

        /// <summary>
        /// Missing party or net total show "—"; the net total uses two decimals, and the save time
        /// is converted from UTC to local time in 12-hour form.
        /// </summary>
        public static TransactionEntryDraftRow FromEnvelope(TransactionEntryDraftEnvelope draft)
        {
            return new TransactionEntryDraftRow
            {
                ScreenKey = draft.ScreenKey,
                ScreenTitle = draft.ScreenTitle,
                PartyName = string.IsNullOrWhiteSpace(draft.Summary.PartyName) ? "—" : draft.Summary.PartyName!,
                ItemCount = draft.Summary.ItemCount,
                NetTotalDisplay = draft.Summary.NetTotal.HasValue ? draft.Summary.NetTotal.Value.ToString("N2") : "—",
                FinancialYearLabel = draft.Summary.FinancialYearLabel ?? draft.FinancialYearId.ToString(),
                SavedAtDisplay = draft.SavedAtUtc.ToLocalTime().ToString("dd/MM/yyyy hh:mm tt"),
                FinancialYearId = draft.FinancialYearId
            };
        }
    }
}
