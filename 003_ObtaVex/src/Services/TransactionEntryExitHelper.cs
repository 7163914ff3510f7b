using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ObtaVex.Services;

/// <summary>
/// Shared Escape-staged focus exit for transaction entry windows:
/// Items grid → Footer → Header.
/// </summary>
public static class TransactionEntryExitHelper
{
    /// <summary>
    /// Invokes the appropriate exit action based on which area has focus.
    /// </summary>
    public static void HandleStagedEscape(
        bool focusInItemsGrid,
        bool focusInFooterArea,
        Action exitItemsGridToFooter,
        Action exitFooterToHeader,
        Action closeEntry)
    {
        // Order matters: the items grid is checked before the footer, so if both flags are true
        // the grid-to-footer exit wins. When neither is true, focus is taken to be in the header
        // and the entry closes.
        if (focusInItemsGrid)
            exitItemsGridToFooter();
        else if (focusInFooterArea)
            exitFooterToHeader();
        else
            closeEntry();
    }

    /// <summary>
    /// True when focus is within footer-area controls (levy grid, summary panel, toolbar, etc.).
    /// </summary>
    public static bool IsFocusInTransactionFooterArea(
        DependencyObject? focused,
        FrameworkElement levyGrid,
        FrameworkElement summaryPanel,
        FrameworkElement? netTotalText = null,
        FrameworkElement? totalsPanel = null,
        FrameworkElement? toolbar = null,
        FrameworkElement? postingBorder = null)
    {
        // Levy grid and summary panel are always checked. The optional areas below count only when
        // supplied, so a window without a toolbar or posting border just passes null.
        if (TransactionEntryFocusShortcuts.IsFocusWithin(focused, levyGrid)) return true;
        if (TransactionEntryFocusShortcuts.IsFocusWithin(focused, summaryPanel)) return true;
        if (netTotalText != null && TransactionEntryFocusShortcuts.IsFocusWithin(focused, netTotalText)) return true;
        if (totalsPanel != null && TransactionEntryFocusShortcuts.IsFocusWithin(focused, totalsPanel)) return true;
        if (toolbar != null && TransactionEntryFocusShortcuts.IsFocusWithin(focused, toolbar)) return true;
        // With no posting border, this returns false rather than treating a missing area as a
        // match.
        return postingBorder != null && TransactionEntryFocusShortcuts.IsFocusWithin(focused, postingBorder);
    }

    /// <summary>
    /// Shows a Yes / No discard-changes confirmation. Returns false unless the user confirms.
    /// </summary>
    public static bool ConfirmDiscardChanges(string documentLabel, Window? owner = null)
    {
        // No is the default result, so Enter or closing the box without choosing keeps the entry
        // open.
        var message = "You have unsaved changes. Discard them and close?";
        var caption = $"Close {documentLabel}";
        var r = owner != null
            ? MessageBox.Show(
                owner,
                message,
                caption,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No)
            : MessageBox.Show(
                message,
                caption,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
        return r == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Accepts window close: no prompt when clean; prompts when dirty.
    /// Calls <paramref name="onIntentionalDiscard"/> whenever the close is accepted.
    /// </summary>
    public static bool TryAcceptClose(bool isDirty, string documentLabel, Window owner, Action? onIntentionalDiscard = null)
    {
        // A clean entry skips the prompt entirely. A dirty one is accepted only on an explicit
        // Yes.
        if (isDirty && !ConfirmDiscardChanges(documentLabel, owner))
            return false;

        // Runs on every accepted close, clean or dirty, so callers can clear their dirty state
        // before the window actually closes.
        onIntentionalDiscard?.Invoke();
        return true;
    }

    /// <summary>
    /// Wires dirty tracking on the given combo boxes and text boxes.
    /// </summary>
    public static void WireDirtyTracking(
        Func<bool> isSuppressed,
        Action markDirty,
        IEnumerable<ComboBox> combos,
        IEnumerable<TextBox> textBoxes)
    {
        foreach (var combo in combos)
        {
            combo.SelectionChanged += (_, _) =>
            {
                // The suppression check runs at event time, not wiring time, so programmatic loads
                // can switch it on and off without rewiring.
                if (!isSuppressed())
                    markDirty();
            };
        }

        foreach (var tb in textBoxes)
        {
            tb.TextChanged += (_, _) =>
            {
                if (!isSuppressed())
                    markDirty();
            };
        }
    }

    /// <summary>
    /// Editable product combos host an inner <see cref="TextBox"/> — track its text changes, not just SelectionChanged.
    /// </summary>
    public static void WireEditableComboDirtyTracking(
        Func<bool> isSuppressed,
        Action markDirty,
        params ComboBox[] combos)
    {
        foreach (var combo in combos)
        {
            // handledEventsToo is needed because the inner text box's TextChanged may already be
            // marked handled by the combo before it bubbles here, and a plain handler would then
            // miss typed edits.
            combo.AddHandler(
                TextBoxBase.TextChangedEvent,
                new System.Windows.Controls.TextChangedEventHandler((_, _) =>
                {
                    if (!isSuppressed())
                        markDirty();
                }),
                handledEventsToo: true);
        }
    }

    /// <summary>
    /// Marks dirty on list structure changes and property changes on individual items.
    /// </summary>
    public static void WireCollectionDirtyTracking(
        Func<bool> isSuppressed,
        Action markDirty,
        INotifyCollectionChanged? collection,
        IEnumerable<INotifyPropertyChanged>? existingItems = null)
    {
        if (collection != null)
        {
            collection.CollectionChanged += (_, e) =>
            {
                // Any add, remove, move, replace or reset marks dirty, even when the change leaves
                // no new items.
                if (!isSuppressed())
                    markDirty();

                // Removals and resets carry no NewItems. Handlers on removed items are never
                // detached, so editing a removed item that is still referenced elsewhere can still
                // mark dirty.
                if (e.NewItems == null)
                    return;

                // Each added item must implement INotifyPropertyChanged, or the cast throws inside
                // the handler. Items added after wiring get their handler here.
                foreach (INotifyPropertyChanged item in e.NewItems)
                {
                    item.PropertyChanged += (_, _) =>
                    {
                        if (!isSuppressed())
                            markDirty();
                    };
                }
            };
        }

        // Items already in the collection raise no CollectionChanged, so they must be passed here
        // to have their edits tracked.
        if (existingItems == null)
            return;

        foreach (var item in existingItems)
        {
            item.PropertyChanged += (_, _) =>
            {
                if (!isSuppressed())
                    markDirty();
            };
        }
    }
}
