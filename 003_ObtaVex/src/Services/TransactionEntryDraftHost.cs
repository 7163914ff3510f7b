/*
 * Autosaves an entry screen's unsaved state a few seconds after edits stop, and helps a new entry
 * offer to restore a saved draft. ScheduleSave restarts a three-second timer whose tick runs
 * FlushNow, which saves through TransactionEntryDraftService only when the screen is dirty and the
 * provider reports real content. DiscardDraft deletes the file and blocks all later saves from
 * this host.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Debounced autosave host for a transaction entry modal.
/// </summary>
public sealed class TransactionEntryDraftHost : IDisposable
{
    private readonly ITransactionEntryDraftProvider _provider;
    private readonly IDatabaseManager _databaseManager;
    private readonly Func<bool> _isDirty;
    private readonly DispatcherTimer _timer;
    private readonly string _username;
    private bool _disposed;
    /// <summary>
    /// Set by DiscardDraft and never cleared, so once a draft is discarded this host no longer
    /// saves.
    /// </summary>
    private bool _suppressSave;

    public TransactionEntryDraftHost(
        ITransactionEntryDraftProvider provider,
        IDatabaseManager databaseManager,
        Func<bool> isDirty)
    {
        _provider = provider;
        _databaseManager = databaseManager;
        _isDirty = isDirty;
        // Resolved once, so every save and delete from this host uses the same folder even if the
        // session name changes later.
        _username = TransactionEntryDraftService.ResolveUsername();
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        _timer.Tick += (_, _) => FlushNow();
    }

    public void ScheduleSave()
    {
        if (_disposed || _suppressSave)
            return;

        // Stop then Start restarts the countdown, so a burst of edits produces one save three
        // seconds after the last one.
        _timer.Stop();
        _timer.Start();
    }

    public void FlushNow()
    {
        // Stopping first makes the repeating timer fire once per quiet period rather than every
        // three seconds.
        _timer.Stop();

        if (_disposed || _suppressSave)
            return;

        if (!_isDirty() || !_provider.HasMeaningfulDraftContent())
            return;

        // Username and financial year are stamped here so the file lands at the path DiscardDraft
        // and TryLoadDraftForNewEntry compute.
        try
        {
            var draft = _provider.CaptureDraft();
            draft.Username = _username;
            draft.FinancialYearId = TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager);
            TransactionEntryDraftService.SaveDraft(draft);
        }
        catch
        {
            // Draft failures must never block entry or close.
        }
    }

    public void ClearDraftAfterSave()
    {
        DiscardDraft();
    }

    public void DiscardDraft()
    {
        // Suppression comes first so a pending tick cannot write the draft back after it is
        // deleted.
        _suppressSave = true;
        _timer.Stop();

        TransactionEntryDraftService.DeleteDraft(
            _username,
            _provider.ScreenKey,
            TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager));
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // With this flag set, ScheduleSave and FlushNow return at once, so no later tick or call
        // writes a draft.
        _disposed = true;
        FlushNow();
        _timer.Stop();
    }

    public static bool TryPromptRestoreOnNewEntry(TransactionEntryDraftEnvelope draft,
        Window owner,
        out bool restore)
    {
        // Returns true when the user chose Yes (restore true) or No (restore false); Cancel, which
        // is the default button, or closing the box returns false.
        restore = false;

        var savedLocal = draft.SavedAtUtc.ToLocalTime();
        // A missing party or net total shows a dash; a net total of 1234.5 prints as 1,234.50
        // under a culture that groups with commas.
        var partyDisplay = string.IsNullOrWhiteSpace(draft.Summary.PartyName) ? "—" : draft.Summary.PartyName;
        var netTotal = draft.Summary.NetTotal.HasValue
            ? draft.Summary.NetTotal.Value.ToString("N2")
            : "—";

        var message =
            "Recover unfinished " + draft.ScreenTitle + "?\n\n" +
            "Party/Supplier: " + partyDisplay + "\n" +
            "Items: " + draft.Summary.ItemCount + "\n" +
            "Net total: " + netTotal + "\n" +
            "Saved: " + savedLocal.ToString("dd/MM/yyyy hh:mm tt");

        var result = MessageBox.Show(
            owner,
            message,
            "Recover Draft",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            MessageBoxResult.Cancel);

        if (result == MessageBoxResult.Yes)
        {
            restore = true;
            return true;
        }

        if (result == MessageBoxResult.No)
        {
            restore = false;
            return true;
        }

        return false;
    }

    public static TransactionEntryDraftEnvelope? TryLoadDraftForNewEntry(
        string screenKey,
        IDatabaseManager databaseManager)
    {
        // Resolves user and year the same way the host does, so it finds the file a host's
        // FlushNow wrote for this screen key.
        var username = TransactionEntryDraftService.ResolveUsername();
        var fyId = TransactionEntryDraftService.ResolveFinancialYearId(databaseManager);
        return TransactionEntryDraftService.LoadDraft(username, screenKey, fyId);
    }
}
