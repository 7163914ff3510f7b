/*
 * Handles the "Free" column of a WPF sales-line DataGrid and applies free-goods or discount
 * schemes to ISalesSchemeLineTarget lines. Keystrokes (H for half, N for net, zero or a clear key
 * to remove) reach TryHandleFreeColumnKey or the text-input handler, either directly or through
 * handlers that AttachFreeColumnEditorKeys hooks onto the editing TextBox. They cancel the cell
 * edit, change the line, record it in a static slot, and move to the next column.
 * TryHandleFreeCellEditEnding consumes that record within 750 ms, so the keystroke is not treated
 * again as a typed free quantity. Half and net schemes take their basis from the line, then the
 * received purchase scheme, then a dialog, and remove any earlier scheme discount from Discount3
 * before applying.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;

namespace ObtaVex.Services;

public static class SalesSchemeGridHelper
{
    /// <summary>
    /// Holds the quantity a line had when its qty edit began, so the end of the edit can be
    /// compared against it.
    /// </summary>
    private sealed class QtyEditBaseline
    {
        public decimal Value { get; set; }
    }

    /// <summary>
    /// Bundles the arguments of AttachFreeColumnEditorKeys so the static preview handlers can get
    /// them back from TextBox.Tag.
    /// </summary>
    private sealed class FreeEditorTag
    {
        public FreeEditorTag(
            ISalesSchemeLineTarget line,
            IDatabaseManager databaseManager,
            bool autoFullSchemeEnabled,
            Window? owner,
            Action? afterApply,
            bool allowClaimPrompt)
        {
            Line = line;
            DatabaseManager = databaseManager;
            AutoFullSchemeEnabled = autoFullSchemeEnabled;
            Owner = owner;
            AfterApply = afterApply;
            AllowClaimPrompt = allowClaimPrompt;
        }

        public ISalesSchemeLineTarget Line { get; }
        public IDatabaseManager DatabaseManager { get; }
        public bool AutoFullSchemeEnabled { get; }
        public Window? Owner { get; }
        public Action? AfterApply { get; }
        public bool AllowClaimPrompt { get; }
    }

    /// <summary>
    /// Keyed by the line item object itself and held weakly, so an entry is dropped once its line
    /// item is no longer referenced elsewhere.
    /// </summary>
    private static readonly ConditionalWeakTable<object, QtyEditBaseline> QtyEditBaselines = new();
    /// <summary>
    /// One slot for the whole process: the line most recently changed by a scheme key, and the
    /// Environment.TickCount64 time in milliseconds when it was changed.
    /// </summary>
    private static ISalesSchemeLineTarget? _keyboardSchemeLine;
    private static long _keyboardSchemeAt;

    /// <summary>
    /// Overwrites any earlier baseline for the same item. lineItem must not be null, because
    /// ConditionalWeakTable rejects null keys.
    /// </summary>
    public static void CaptureQtyEditBaseline(object? lineItem, decimal currentQty)
    {
        QtyEditBaselines.GetOrCreateValue(lineItem!).Value = currentQty;
    }

    /// <summary>
    /// Prefers the number typed in the editor over currentQty. For example, baseline 10 and editor
    /// text "1,000" parse to 1000, so the result is true. If no baseline was captured, it falls
    /// back to comparing the editor with currentQty. The baseline is kept, so later calls compare
    /// against it until it is captured again.
    /// </summary>
    public static bool QtyChangedSinceEditStarted(object? lineItem, DataGridCellEditEndingEventArgs e, decimal currentQty)
    {
        var qtyForCompare = currentQty;
        if (e.EditingElement is TextBox tb && TryParseQty(tb.Text, out var parsedQty))
            qtyForCompare = parsedQty;

        if (QtyEditBaselines.TryGetValue(lineItem!, out var baseline))
            return qtyForCompare != baseline.Value;

        return QtyEditorValueChanged(e, currentQty);
    }

    /// <summary>
    /// An editor that is not a TextBox counts as changed. Text that is not blank and does not parse
    /// also counts as changed.
    /// </summary>
    public static bool QtyEditorValueChanged(DataGridCellEditEndingEventArgs e, decimal currentQty)
    {
        if (e.EditingElement is not TextBox tb)
            return true;

        if (!TryParseQty(tb.Text, out var editedQty))
        {
            var editorText = (tb.Text ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(editorText))
                return true;

            // A blank editor is treated as zero. With currentQty 5 the result is true; with
            // currentQty 0 it is false.
            return currentQty != 0m;
        }

        return editedQty != currentQty;
    }

    private static bool TryParseQty(string? text, out decimal value)
    {
        // All commas are removed before parsing, so "1,250.5" becomes "1250.5". Blank text returns
        // false with value 0.
        var t = (text ?? string.Empty).Trim().Replace(",", "");
        if (string.IsNullOrWhiteSpace(t))
        {
            value = 0m;
            return false;
        }

        // Tries the current culture first, with thousands separators disallowed, and then the
        // invariant culture.
        return decimal.TryParse(t, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out value)
               || decimal.TryParse(t, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Replaces any existing Tag on the TextBox with the latest line and options.
    /// </summary>
    public static void AttachFreeColumnEditorKeys(
        TextBox textBox,
        DataGrid grid,
        ISalesSchemeLineTarget line,
        IDatabaseManager databaseManager,
        bool autoFullSchemeEnabled,
        Window? owner,
        Action? afterApply = null,
        bool allowClaimPrompt = true)
    {
        textBox.Tag = new FreeEditorTag(line, databaseManager, autoFullSchemeEnabled, owner, afterApply, allowClaimPrompt);
        // Unsubscribing before subscribing means an editor that is attached again still gets
        // exactly one handler of each kind.
        textBox.PreviewKeyDown -= FreeEditor_OnPreviewKeyDown;
        textBox.PreviewKeyDown += FreeEditor_OnPreviewKeyDown;
        textBox.PreviewTextInput -= FreeEditor_OnPreviewTextInput;
        textBox.PreviewTextInput += FreeEditor_OnPreviewTextInput;
    }

    /// <summary>
    /// Handles non-character keys such as Delete, Back and Escape, as well as H and N, by passing
    /// them to TryHandleFreeColumnKey. That method checks the column and the product.
    /// </summary>
    private static void FreeEditor_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox || textBox.Tag is not FreeEditorTag tag)
            return;

        // Acts only on a TextBox that was built from a template, such as the cell's editing
        // template.
        if (textBox.TemplatedParent is not FrameworkElement)
            return;

        // Shortcuts apply only while typing would replace the whole content. Once the user has
        // begun typing digits, keys edit normally.
        if (!IsEditorFresh(textBox))
            return;

        var grid = FindParentDataGrid(textBox);
        if (grid == null)
            return;

        TryHandleFreeColumnKey(e, grid, tag.Line, tag.DatabaseManager, tag.AutoFullSchemeEnabled, tag.Owner, tag.AfterApply, tag.AllowClaimPrompt);
    }

    /// <summary>
    /// Handles typed characters. Only 0, H and N are recognised, in either case. Unlike the
    /// key-down path, it does not check the column or ProductId, and it passes tag.Owner as given,
    /// with no fallback to the grid's window.
    /// </summary>
    private static void FreeEditor_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox || textBox.Tag is not FreeEditorTag tag)
            return;

        var text = e.Text?.Trim() ?? string.Empty;
        if (text.Length != 1)
            return;

        // Do not use char.IsDigit — it accepts Unicode digits (Arabic, etc.) and would clear scheme as if user typed 0.
        var ch = char.ToUpperInvariant(text[0]);
        if (ch is not ('0' or 'H' or 'N'))
            return;

        if (!IsEditorFresh(textBox))
            return;

        // Typing 0 on a line that has no scheme is left alone, so it enters the digit as normal.
        if (ch == '0' && tag.Line.SchemeApplicationMode == SchemeApplicationMode.None)
            return;

        var grid = FindParentDataGrid(textBox);
        if (grid == null)
            return;

        // Marking the input handled keeps the character out of the TextBox. Cancelling the cell
        // edit discards any text already in the editor before the scheme writes FreeQty.
        e.Handled = true;
        grid.CancelEdit(DataGridEditingUnit.Cell);

        if (ch == 'H')
        {
            MarkKeyboardSchemeHandled(tag.Line);
            ApplyHalfScheme(tag.Line, tag.DatabaseManager, tag.Owner, tag.AllowClaimPrompt);
            tag.AfterApply?.Invoke();
            MoveToNextEditableColumn(grid);
        }
        else if (ch == 'N')
        {
            MarkKeyboardSchemeHandled(tag.Line);
            ApplyNetScheme(tag.Line, tag.DatabaseManager, tag.Owner, tag.AllowClaimPrompt);
            tag.AfterApply?.Invoke();
            MoveToNextEditableColumn(grid);
        }
        else if (tag.Line.SchemeApplicationMode != SchemeApplicationMode.None)
        {
            MarkKeyboardSchemeHandled(tag.Line);
            ClearSchemeApplication(tag.Line);
            tag.AfterApply?.Invoke();
        }
    }

    /// <summary>
    /// Example: text "12" with both characters selected counts as fresh, while "1" with the caret
    /// after it does not.
    /// </summary>
    private static bool IsEditorFresh(TextBox textBox)
    {
        var text = textBox.Text ?? string.Empty;
        return text.Length == 0 || textBox.SelectionLength >= text.Length;
    }

    /// <summary>
    /// Walks up the visual tree from the editor. It returns null when the editor is no longer
    /// inside a DataGrid.
    /// </summary>
    private static DataGrid? FindParentDataGrid(DependencyObject? child)
    {
        while (child != null)
        {
            if (child is DataGrid grid)
                return grid;
            child = VisualTreeHelper.GetParent(child);
        }

        return null;
    }

    /// <summary>
    /// Returns true when the key was consumed as a scheme command. It returns false when the line
    /// has no product, the current column is not Free, or the key is not a shortcut, and the caller
    /// then handles the key as usual.
    /// </summary>
    public static bool TryHandleFreeColumnKey(
        KeyEventArgs e,
        DataGrid grid,
        ISalesSchemeLineTarget line,
        IDatabaseManager databaseManager,
        bool autoFullSchemeEnabled,
        Window? owner,
        Action? afterApply = null,
        bool allowClaimPrompt = true)
    {
        if (line == null || line.ProductId <= 0)
            return false;

        var columnKey = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(grid.CurrentCell.Column);
        if (!string.Equals(columnKey, "Free", StringComparison.OrdinalIgnoreCase))
            return false;

        // With Alt involved, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Falls back to the grid's window, so messages and the claim warning still have an owner.
        var window = owner ?? Window.GetWindow(grid);

        if (key == Key.H && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            grid.CancelEdit(DataGridEditingUnit.Cell);
            MarkKeyboardSchemeHandled(line);
            ApplyHalfScheme(line, databaseManager, window, allowClaimPrompt);
            afterApply?.Invoke();
            MoveToNextEditableColumn(grid);
            return true;
        }

        if (IsNetKey(key) && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            grid.CancelEdit(DataGridEditingUnit.Cell);
            MarkKeyboardSchemeHandled(line);
            ApplyNetScheme(line, databaseManager, window, allowClaimPrompt);
            afterApply?.Invoke();
            MoveToNextEditableColumn(grid);
            return true;
        }

        // Clear keys act only on a line that already has a scheme. For example, Escape on an
        // AutoFull line removes the scheme, while Delete on a line with mode None falls through to
        // normal editing.
        if (IsClearSchemeKey(key) && Keyboard.Modifiers == ModifierKeys.None &&
            line.SchemeApplicationMode is
                SchemeApplicationMode.AutoFull or
                SchemeApplicationMode.HalfAmount or
                SchemeApplicationMode.NetAmount or
                SchemeApplicationMode.ManualFree or
                SchemeApplicationMode.Claim)
        {
            e.Handled = true;
            grid.CancelEdit(DataGridEditingUnit.Cell);
            MarkKeyboardSchemeHandled(line);
            ClearSchemeApplication(line);
            afterApply?.Invoke();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false, so the caller handles the edit itself, when the column is not Free or the
    /// line has no product. Every other path returns true.
    /// </summary>
    public static bool TryHandleFreeCellEditEnding(
        DataGridCellEditEndingEventArgs e,
        ISalesSchemeLineTarget line,
        IDatabaseManager databaseManager,
        Window? owner,
        Action recalculateTotals,
        bool allowClaimPrompt = true)
    {
        var columnKey = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
        if (!string.Equals(columnKey, "Free", StringComparison.OrdinalIgnoreCase))
            return false;

        if (line.ProductId <= 0)
            return false;

        // A cancelled edit, including the one the key handlers trigger through CancelEdit, changes
        // nothing and skips the totals recalculation.
        if (e.EditAction == DataGridEditAction.Cancel)
            return true;

        // Pushes the editor text into the bound property now, so FreeQty below reflects what was
        // typed.
        if (e.EditingElement is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        // A scheme key just changed this line, so the free quantity it set is kept and only totals
        // are recalculated.
        if (TryConsumeKeyboardSchemeHandled(line))
        {
            recalculateTotals();
            return true;
        }

        // On a half or net line, clearing the free text or entering "0", "0.0" or "0.00" removes
        // the scheme. Any other value keeps the scheme mode.
        if (line.SchemeApplicationMode is SchemeApplicationMode.HalfAmount or SchemeApplicationMode.NetAmount)
        {
            if (e.EditingElement is TextBox schemeFreeTextBox &&
                (string.IsNullOrWhiteSpace(schemeFreeTextBox.Text) ||
                 schemeFreeTextBox.Text.Trim() is "0" or "0.0" or "0.00"))
            {
                ClearSchemeApplication(line);
            }

            recalculateTotals();
            return true;
        }

        // A positive free quantity typed by the user becomes a manual or claim scheme. Zero on a
        // line that had a scheme clears it.
        if (line.FreeQty > 0)
            OnManualFreeQtyChanged(line, databaseManager, owner, allowClaimPrompt);
        else if (line.SchemeApplicationMode != SchemeApplicationMode.None)
            ClearSchemeApplication(line);

        recalculateTotals();
        return true;
    }

    private static void MarkKeyboardSchemeHandled(ISalesSchemeLineTarget line)
    {
        _keyboardSchemeLine = line;
        _keyboardSchemeAt = Environment.TickCount64;
    }

    /// <summary>
    /// Succeeds only for the same line object and within 750 ms. For example, a line marked at
    /// 10000 and checked at 10600 succeeds, but at 10800 it fails. The slot is emptied only on
    /// success.
    /// </summary>
    private static bool TryConsumeKeyboardSchemeHandled(ISalesSchemeLineTarget line)
    {
        if (!ReferenceEquals(_keyboardSchemeLine, line))
            return false;

        if (Environment.TickCount64 - _keyboardSchemeAt > 750)
            return false;

        _keyboardSchemeLine = null;
        return true;
    }

    /// <summary>
    /// Leaves untouched the modes the user chose: half, net, manual free and claim. Only lines with
    /// no scheme or an AutoFull scheme are re-evaluated. A null result from the service leaves the
    /// line unchanged.
    /// </summary>
    public static void TryAutoApplyFullScheme(ISalesSchemeLineTarget line, IDatabaseManager databaseManager, bool autoFullSchemeEnabled)
    {
        if (!autoFullSchemeEnabled)
            return;

        if (line.ProductId <= 0 || line.Qty <= 0)
            return;

        if (line.SchemeApplicationMode is SchemeApplicationMode.HalfAmount or SchemeApplicationMode.NetAmount or
            SchemeApplicationMode.ManualFree or SchemeApplicationMode.Claim)
            return;

        var result = SalesSchemeApplicationService.TryAutoApplyFullFree(
            databaseManager,
            line.ProductId,
            line.BatchNo,
            line.Qty,
            line.Rate);

        if (result == null)
            return;

        ApplySchemeResult(line, result);
    }

    /// <summary>
    /// Works like TryAutoApplyFullScheme but uses the scheme already stored on the line instead of
    /// querying the database.
    /// </summary>
    public static void TryAutoApplyFullSchemeFromLineScheme(ISalesSchemeLineTarget line, bool autoFullSchemeEnabled)
    {
        if (!autoFullSchemeEnabled)
            return;

        if (line.ProductId <= 0 || line.Qty <= 0)
            return;

        if (line.SchemeApplicationMode is SchemeApplicationMode.HalfAmount or SchemeApplicationMode.NetAmount or
            SchemeApplicationMode.ManualFree or SchemeApplicationMode.Claim)
            return;

        // A negative given sale quantity is treated as 0, which then stops the method on the next
        // check.
        var given = line.GivenSchemeSaleQty > 0 ? line.GivenSchemeSaleQty : 0m;
        var givenFree = line.GivenSchemeFreeQty;
        if (given <= 0 || givenFree <= 0)
            return;

        if (!SalesSchemeApplicationService.CanAutoApplyFullFree(line.Qty, given))
            return;

        var free = SalesSchemeApplicationService.CalculateFullFreeQty(line.Qty, given, givenFree);
        if (free <= 0)
            return;

        ApplySchemeResult(line, new SchemeApplyResult
        {
            Success = true,
            Mode = SchemeApplicationMode.AutoFull,
            FreeQty = free,
            Discount3 = 0m,
            SchemeDiscountAmount = 0m,
            GivenSchemeSaleQty = given,
            GivenSchemeFreeQty = givenFree,
            IsSchemeClaim = false
        });
    }

    /// <summary>
    /// Returns silently when no usable basis is found, for example when the scheme dialog is
    /// cancelled and returns (0, 0).
    /// </summary>
    public static void ApplyHalfScheme(ISalesSchemeLineTarget line, IDatabaseManager databaseManager, Window? owner, bool allowClaimPrompt = true)
    {
        var (halfGiven, halfGivenFree, isClaim) = ResolveSchemeBasis(line, databaseManager, owner, allowClaimPrompt);

        if (halfGiven <= 0 || halfGivenFree <= 0)
            return;

        var result = SalesSchemeApplicationService.ApplyHalfScheme(line.Qty, line.Rate, halfGiven, halfGivenFree, isClaim);
        if (!result.Success)
        {
            // A failed result is shown only when there is an owner window. Either way, the line is
            // left unchanged.
            if (owner != null)
            {
                MessageBox.Show(
                    owner,
                    result.Message,
                    "Scheme",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return;
        }

        // Removes the discount added by a previous half or net scheme from Discount3 before the
        // new result is applied, so discounts are not stacked; a failed result leaves the line
        // unchanged.
        ClearPriorSchemeAmounts(line);

        if (isClaim && owner != null)
            WarnClaim(owner);

        ApplySchemeResult(line, result);
    }

    /// <summary>
    /// Follows the same steps as ApplyHalfScheme, but calls the service's net calculation.
    /// </summary>
    public static void ApplyNetScheme(ISalesSchemeLineTarget line, IDatabaseManager databaseManager, Window? owner, bool allowClaimPrompt = true)
    {
        var (netGiven, netGivenFree, isClaim) = ResolveSchemeBasis(line, databaseManager, owner, allowClaimPrompt);

        if (netGiven <= 0 || netGivenFree <= 0)
            return;

        var result = SalesSchemeApplicationService.ApplyNetScheme(line.Qty, line.Rate, netGiven, netGivenFree, isClaim);
        if (!result.Success)
        {
            if (owner != null)
            {
                MessageBox.Show(
                    owner,
                    result.Message,
                    "Scheme",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return;
        }

        ClearPriorSchemeAmounts(line);
        if (isClaim && owner != null)
            WarnClaim(owner);

        ApplySchemeResult(line, result);
    }

    /// <summary>
    /// Runs after the user types a free quantity. It records the scheme basis and the claim
    /// quantity, and never adds a scheme discount.
    /// </summary>
    public static void OnManualFreeQtyChanged(ISalesSchemeLineTarget line, IDatabaseManager databaseManager, Window? owner, bool allowClaimPrompt = true)
    {
        if (line.FreeQty <= 0)
        {
            if (line.SchemeApplicationMode != SchemeApplicationMode.None)
                ClearSchemeApplication(line);
            return;
        }

        // A typed free quantity replaces a half or net scheme, so the discount that scheme added
        // to Discount3 is removed first.
        if (line.SchemeApplicationMode is SchemeApplicationMode.HalfAmount or SchemeApplicationMode.NetAmount)
            ClearPriorSchemeAmounts(line);

        // Without claim prompts there is no database lookup. The line becomes ManualFree and is
        // never a claim.
        if (!allowClaimPrompt)
        {
            if (line.GivenSchemeSaleQty <= 0 || line.GivenSchemeFreeQty <= 0)
            {
                // Fills the basis only when it is missing. It uses the current Qty, or keeps the
                // old sale quantity when Qty is not positive.
                line.GivenSchemeSaleQty = line.Qty > 0 ? line.Qty : line.GivenSchemeSaleQty;
                line.GivenSchemeFreeQty = line.FreeQty;
            }

            line.IsSchemeClaim = false;
            line.ClaimFreeQty = 0m;
            line.SchemeDespatchFreeQty = 0m;
            line.SchemeApplicationMode = SchemeApplicationMode.ManualFree;
            line.SchemeDiscountAmount = 0m;
            line.NotifySchemePropertiesChanged();
            return;
        }

        var receivedScheme = SalesSchemeApplicationService.ResolveReceivedScheme(databaseManager, line.ProductId, line.BatchNo);
        var hasPoScheme = receivedScheme != null && receivedScheme.HasPurchaseScheme;

        decimal givenSale;
        decimal givenFree;
        // A purchase scheme on the received stock for this product and batch sets the basis, and
        // the line becomes Claim. Otherwise the basis is the current qty paired with the typed
        // free quantity, and the line becomes ManualFree.
        if (hasPoScheme)
        {
            givenSale = receivedScheme!.NormalizedSaleQty;
            givenFree = receivedScheme.NormalizedFreeQty;
            line.GivenSchemeSaleQty = givenSale;
            line.GivenSchemeFreeQty = givenFree;
        }
        else
        {
            givenSale = line.Qty > 0 ? line.Qty : line.GivenSchemeSaleQty;
            givenFree = line.FreeQty;
            line.GivenSchemeSaleQty = givenSale;
            line.GivenSchemeFreeQty = givenFree;
        }

        line.ClaimFreeQty = SalesSchemeApplicationService.CalculateClaimFreeQty(
            line.FreeQty,
            line.Qty,
            givenSale,
            givenFree,
            hasPoScheme);

        // The mode can be Claim while IsSchemeClaim stays false, when the service finds no claim
        // quantity.
        line.IsSchemeClaim = line.ClaimFreeQty > 0;
        line.SchemeDespatchFreeQty = 0m;
        line.SchemeApplicationMode = hasPoScheme
            ? SchemeApplicationMode.Claim
            : SchemeApplicationMode.ManualFree;
        line.SchemeDiscountAmount = 0m;
        line.NotifySchemePropertiesChanged();
    }

    /// <summary>
    /// The given scheme quantities are kept, so a later H or N reuses them without showing the
    /// dialog again.
    /// </summary>
    public static void ClearSchemeApplication(ISalesSchemeLineTarget line)
    {
        // Must run before the mode is reset, because it removes the scheme discount from Discount3
        // only while the mode is still half or net.
        ClearPriorSchemeAmounts(line);
        line.FreeQty = 0m;
        line.SchemeDiscountAmount = 0m;
        line.ClaimFreeQty = 0m;
        line.SchemeDespatchFreeQty = 0m;
        line.SchemeApplicationMode = SchemeApplicationMode.None;
        line.IsSchemeClaim = false;
        line.NotifySchemePropertiesChanged();
    }

    private static bool IsNetKey(Key key)
        => key == Key.N;

    /// <summary>
    /// The digit 0 from either the top row or the number pad clears a scheme, as do Delete, Back
    /// and Escape.
    /// </summary>
    private static bool IsClearSchemeKey(Key key)
        => key is Key.Delete or Key.Back or Key.D0 or Key.NumPad0 or Key.Escape;

    private static void MoveToNextEditableColumn(DataGrid grid)
    {
        // Deferred at Input priority so it runs after the current key event and the CancelEdit
        // have finished.
        grid.Dispatcher.BeginInvoke(() => MoveToNextEditableColumnCore(grid), System.Windows.Threading.DispatcherPriority.Input);
    }

    private static void MoveToNextEditableColumnCore(DataGrid grid)
    {
        try
        {
            // Scans the columns to the right of the current one. It skips read-only columns and
            // those headed blank, "#", "Product" or "Pack", and starts editing the first one left.
            // If none qualify, focus stays where it is.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            var currentCell = grid.CurrentCell;
            if (currentCell.Column == null || currentCell.Item == null)
                return;

            var startIndex = grid.Columns.IndexOf(currentCell.Column) + 1;
            for (var i = startIndex; i < grid.Columns.Count; i++)
            {
                var column = grid.Columns[i];
                if (column.IsReadOnly)
                    continue;

                var header = column.Header?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(header) || header == "#" || header == "Product" || header == "Pack")
                    continue;

                grid.CurrentCell = new DataGridCellInfo(currentCell.Item, column);
                grid.BeginEdit();
                break;
            }
        }
        catch
        {
            // ignore navigation errors after key handling
        }
    }

    /// <summary>
    /// Chooses the scheme basis in order. First is the line's own given scheme, with its claim flag
    /// honoured only when prompts are allowed. Next is the received purchase scheme, which is never
    /// a claim. Last is the dialog, where an entered scheme counts as a claim whenever prompts are
    /// allowed.
    /// </summary>
    private static (decimal GivenSale, decimal GivenFree, bool IsClaim) ResolveSchemeBasis(
        ISalesSchemeLineTarget line,
        IDatabaseManager databaseManager,
        Window? owner,
        bool allowClaimPrompt)
    {
        if (line.GivenSchemeSaleQty > 0 && line.GivenSchemeFreeQty > 0)
            return (line.GivenSchemeSaleQty, line.GivenSchemeFreeQty, allowClaimPrompt && line.IsSchemeClaim);

        // Skipped when prompts are disallowed, so the dialog may then open even though purchase
        // stock has a scheme.
        if (allowClaimPrompt)
        {
            var received = SalesSchemeApplicationService.ResolveReceivedScheme(databaseManager, line.ProductId, line.BatchNo);
            if (received is { HasPurchaseScheme: true })
                return (received.NormalizedSaleQty, received.NormalizedFreeQty, false);
        }

        var (given, givenFree) = PromptSchemeIfNeeded(line, owner);
        return (given, givenFree, allowClaimPrompt);
    }

    private static (decimal SchemeSaleQty, decimal SchemeFreeQty) PromptSchemeIfNeeded(
        ISalesSchemeLineTarget line,
        Window? owner)
    {
        if (line.GivenSchemeSaleQty > 0 && line.GivenSchemeFreeQty > 0)
            return (line.GivenSchemeSaleQty, line.GivenSchemeFreeQty);

        var dialog = new SchemeInputWindow(null);
        if (owner != null)
            dialog.Owner = owner;
        dialog.ShowDialog();
        // A cancelled dialog returns (0, 0), and callers treat that as "do nothing".
        if (!dialog.Confirmed)
            return (0m, 0m);

        return (dialog.SchemeSaleQty, dialog.SchemeFreeQty);
    }

    /// <summary>
    /// Example: Discount3 15 and SchemeDiscountAmount 10 give Discount3 5. If Discount3 is below
    /// the scheme amount, or the scheme amount is 0, Discount3 is set to 0 outright. For other
    /// modes Discount3 is untouched.
    /// </summary>
    private static void ClearPriorSchemeAmounts(ISalesSchemeLineTarget line)
    {
        if (line.SchemeApplicationMode is SchemeApplicationMode.HalfAmount or SchemeApplicationMode.NetAmount)
        {
            if (line.SchemeDiscountAmount > 0 && line.Discount3 >= line.SchemeDiscountAmount)
                line.Discount3 = Math.Max(0m, line.Discount3 - line.SchemeDiscountAmount);
            else
                line.Discount3 = 0m;
        }

        line.SchemeDiscountAmount = 0m;
    }

    /// <summary>
    /// Copies every scheme field from the result and raises one change notification at the end.
    /// </summary>
    private static void ApplySchemeResult(ISalesSchemeLineTarget line, SchemeApplyResult result)
    {
        line.SchemeApplicationMode = result.Mode;
        line.IsSchemeClaim = result.IsSchemeClaim;
        line.GivenSchemeSaleQty = result.GivenSchemeSaleQty;
        line.GivenSchemeFreeQty = result.GivenSchemeFreeQty;
        line.SchemeDiscountAmount = result.SchemeDiscountAmount;
        line.FreeQty = result.FreeQty;
        line.SchemeDespatchFreeQty = result.SchemeDespatchFreeQty;
        line.ClaimFreeQty = result.ClaimFreeQty;

        // Only half and net results write Discount3. Auto-full and other results leave the user's
        // Discount3 as it is.
        if (result.Mode is SchemeApplicationMode.HalfAmount or SchemeApplicationMode.NetAmount)
            line.Discount3 = result.Discount3;

        line.NotifySchemePropertiesChanged();
    }

    /// <summary>
    /// Shown only after a claim-based half or net scheme has passed the service and is about to be
    /// applied.
    /// </summary>
    private static void WarnClaim(Window owner)
    {
        MessageBox.Show(
            owner,
            "No matching purchase scheme on this batch. This free/scheme will be tracked as a company claim for reimbursement.",
            "Scheme Claim",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
}
