/*
 * Sets up a purchase invoice entry form. On load it brings the year database schema up to date,
 * lays out and themes the form, and applies the saved entry settings, which set header field
 * visibility, tab order, the footer and which item columns can be edited. The levy (footer charge)
 * lines come from the master database, are filtered by those settings and bound to a grid; any
 * change to a line recalculates totals. Dirty tracking starts only after loading is done. Loading
 * also wires the history, account posting and bill settlement panels, and unloading saves grid
 * state and disposes the hosts so a later load can rebuild them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows;

public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
{
    private void ApplyEntrySettings()
    {
        // Settings are read again on every call, because this method also runs as the
        // live-settings callback whenever the PurchaseInvoice settings change.
        var settings = TransactionEntrySettingsService.GetSettings("PurchaseInvoice");

        SetHeaderFieldVisible(BillTypeLabel, BillTypeCombo, IsHeaderFieldVisible("BillType", settings.HeaderFields));
        SetHeaderFieldVisible(DueDateLabel, DueDateText, IsHeaderFieldVisible("DueDate", settings.HeaderFields));
        TransactionEntryLiveSettings.SetHeaderFieldVisible(DateLabel, InvoiceDateText, IsHeaderFieldVisible("Date", settings.HeaderFields));

        // The bill row holds both fields, so it stays visible if either is visible; e.g. BillType
        // hidden and DueDate visible shows the row with only the due date.
        var billRowVisible = IsHeaderFieldVisible("BillType", settings.HeaderFields)
            || IsHeaderFieldVisible("DueDate", settings.HeaderFields);
        BillPanel.Visibility = billRowVisible ? Visibility.Visible : Visibility.Collapsed;

        var billNoVisible = IsHeaderFieldVisible("PartyBillNo", settings.HeaderFields);
        var billDateVisible = IsHeaderFieldVisible("PartyBillDate", settings.HeaderFields);
        // One label captions both the party bill number and date, so it stays visible while either
        // of them is shown.
        var billDetailsVisible = billNoVisible || billDateVisible;
        PartyBillNoLabel.Visibility = billDetailsVisible ? Visibility.Visible : Visibility.Collapsed;
        PartyBillNoText.Visibility = billNoVisible ? Visibility.Visible : Visibility.Collapsed;
        PartyBillDateLabel.Visibility = billDateVisible ? Visibility.Visible : Visibility.Collapsed;
        PartyBillDateText.Visibility = billDateVisible ? Visibility.Visible : Visibility.Collapsed;

        var orderNoVisible = IsHeaderFieldVisible("OrderNo", settings.HeaderFields);
        var orderDateVisible = IsHeaderFieldVisible("OrderDate", settings.HeaderFields);
        // The order number label likewise captions both order fields.
        OrderNoLabel.Visibility = (orderNoVisible || orderDateVisible) ? Visibility.Visible : Visibility.Collapsed;
        OrderNoText.Visibility = orderNoVisible ? Visibility.Visible : Visibility.Collapsed;
        OrderDateText.Visibility = orderDateVisible ? Visibility.Visible : Visibility.Collapsed;

        var transportVisible = IsHeaderFieldVisible("Transport", settings.HeaderFields);
        SetHeaderFieldVisible(TransportLabel, TransportCombo, transportVisible);
        OtherPanel.Visibility = transportVisible ? Visibility.Visible : Visibility.Collapsed;

        if (!IsHeaderFieldVisible("Remarks", settings.HeaderFields))
        {
            RemarksLabel.Visibility = Visibility.Collapsed;
            RemarksPanel.Visibility = Visibility.Collapsed;
        }

        // Keys match the header field keys in the settings, ignoring case. The map is rebuilt on
        // each call so tab indexes follow the current settings.
        _headerFieldMap = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
        {
            { "Series", SeriesCombo },
            { "InvoiceNo", InvoiceNoText },
            { "Date", InvoiceDateText },
            { "Party", PartyCombo },
            { "BillType", BillTypeCombo },
            { "DueDate", DueDateText },
            { "PartyBillNo", PartyBillNoText },
            { "PartyBillDate", PartyBillDateText },
            { "OrderNo", OrderNoText },
            { "OrderDate", OrderDateText },
            { "Transport", TransportCombo },
            { "Remarks", RemarksText },
        };
        TransactionEntryUiHelper.ApplyTabIndex(_headerFieldMap, settings.HeaderFields);
        _headerFieldSettings = settings.HeaderFields;
        TransactionEntryUiHelper.ApplyLevyGridSettings(LevyLinesGrid, settings.FooterFields);
        EnsureLevyGstColumnsEditable();

        // A settings list with no SummaryPanel entry leaves the summary visible.
        var summaryPanelVisible = settings.FooterFields.FirstOrDefault(f => f.Key == "SummaryPanel")?.IsVisible ?? true;
        SummaryPanelBorder.Visibility = summaryPanelVisible ? Visibility.Visible : Visibility.Collapsed;

        _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
            ItemsGrid, "PurchaseInvoice", EntryGridSettingsKey);
        // If the helper finds no editable line columns, this default set is used so the item grid
        // stays editable.
        if (_editableGridColumns.Length == 0)
        {
            _editableGridColumns = ["Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "GST%", "MRP", "Sale Rate"];
        }
    }

    private void SetupLevyFooter(PurchaseInvoice? invoiceOverride = null)
    {
        // The override lets a caller load levy lines from another invoice. With neither present,
        // lines load with zero discount, charges, TCS/TDS and adjustment.
        var invoice = invoiceOverride ?? _purchaseInvoice;
        using var master = Master();
        // Only active levy types, in display order, are read without tracking. The context is
        // disposed when the method returns.
        _levyTypes = master.LevyTypes.AsNoTracking()
            .Where(t => t.IsActive)
            .OrderBy(t => t.DisplayOrder)
            .ToList();
        _levyLines = TransactionLevyFooterHelper.LoadLevyLines(
            master, LevyDocumentScope.Purchase,
            null,
            invoice?.LevyLines,
            invoice?.FooterDiscount ?? 0,
            invoice?.OtherCharges ?? 0,
            invoice?.OtherChargesGst ?? 0,
            invoice?.TcsTds ?? 0,
            invoice?.Adjustment ?? 0,
            invoice?.Id);

        // Hidden levies are removed before the collection is bound, so they never show in the
        // grid.
        FilterLevyLinesBySettings();

        LevySignColumn.ItemsSource = LevyFooterUiHelper.SignOptions;
        LevyLinesGrid.ItemsSource = _levyLines;

        // Every loaded line recalculates totals on any property change, so grid edits and code
        // changes both update the footer.
        foreach (var line in _levyLines)
        {
            line.PropertyChanged += (_, _) => RecalculateTotals();
        }

        EnsureLevyGstColumnsEditable();
        RecalculateTotals();
    }

    private void FilterLevyLinesBySettings()
    {
        // Footer fields set to hidden are matched against levy codes, ignoring case. The LevyGrid
        // entry is left out, so hiding it never removes a levy line.
        var hiddenKeys = TransactionEntrySettingsService.GetSettings("PurchaseInvoice")
            .FooterFields
            .Where(f => !f.IsVisible && f.Key != "LevyGrid")
            .Select(f => f.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The loop runs backwards so RemoveAt does not shift lines that are still to be checked.
        for (var i = _levyLines.Count - 1; i >= 0; i--)
        {
            if (hiddenKeys.Contains(_levyLines[i].LevyCode))
            {
                _levyLines.RemoveAt(i);
            }
        }
    }

    private void LevyLinesGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        var header = e.Column.Header?.ToString() ?? string.Empty;
        if (e.Row.Item is LevyLineViewModel line)
        {
            // When a master type is found, its GST flag overrides the line's flag each time an
            // edit starts.
            var masterType = ResolveLevyType(line);
            if (masterType != null)
            {
                line.GstApplicable = masterType.GstApplicable;
            }

            if (header is "GST%" or "GST Amt")
            {
                // GST columns are locked only when neither the line nor its master type is GST
                // applicable and the line has no GST rate or amount. A charge with flag false and
                // zero rate and amount is cancelled; the same charge with GstRate 18 is editable
                // and is flagged applicable.
                if (!line.GstApplicable && masterType?.GstApplicable != true
                    && line.GstRate <= 0 && line.GstAmount <= 0)
                {
                    e.Cancel = true;
                    return;
                }

                line.GstApplicable = true;
                return;
            }
        }

        // Other columns, and rows that are not levy lines, use the shared levy editor handling.
        LevyGridEditorHelper.OnBeginningEdit(e, _levyTypes);
    }

    private ObtaVex.Models.LevyType? ResolveLevyType(LevyLineViewModel line)
    {
        // An empty type list is reloaded from the master database before matching.
        if (_levyTypes.Count == 0)
        {
            RefreshLevyTypesFromMaster();
        }

        // The type is matched by Id first, then by code ignoring case, so lines without a valid
        // type id can still resolve; null means no active type matches.
        return _levyTypes.FirstOrDefault(t => t.Id == line.LevyTypeId)
            ?? _levyTypes.FirstOrDefault(t =>
                string.Equals(t.Code, line.LevyCode, StringComparison.OrdinalIgnoreCase));
    }

    private void RefreshLevyTypesFromMaster()
    {
        using var master = Master();
        _levyTypes = master.LevyTypes.AsNoTracking()
            .Where(t => t.IsActive)
            .OrderBy(t => t.DisplayOrder)
            .ToList();
        // After a reload, the GST flags on existing lines are brought in line with the master
        // types.
        TransactionLevyFooterHelper.SyncGstFlagsFromMaster(_levyLines, _levyTypes);
    }

    private void EnsureLevyGstColumnsEditable()
    {
        foreach (var column in LevyLinesGrid.Columns)
        {
            var header = column.Header?.ToString() ?? string.Empty;
            if (header is "GST%" or "GST Amt")
            {
                // This runs after the levy grid settings are applied and after binding, so these
                // two columns end up editable whatever the settings set.
                column.IsReadOnly = false;
            }
        }
    }

    private void LevyLinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit)
        {
            return;
        }

        // CellEditEnding fires before the edited value reaches the bound line, so the totals are
        // recomputed later at Background priority, once the value has been committed.
        Dispatcher.BeginInvoke(new Action(RecalculateTotals), DispatcherPriority.Background);
    }

    private void LevyLinesGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        LevyGridEditorHelper.OnPreparingCellForEdit(e);
    }

    private void LevyLinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        LevyGridEditorHelper.HandlePreviewKeyDown(LevyLinesGrid, e, Dispatcher, () => EditToolbar.FocusSave());
    }

    private bool IsLevyGridFocusable()
    {
        // The levy grid takes focus only if it is shown, enabled, a tab stop and has at least one
        // line.
        return LevyLinesGrid.Visibility == Visibility.Visible
            && LevyLinesGrid.IsEnabled
            && LevyLinesGrid.IsTabStop
            && _levyLines.Count > 0;
    }

    private void FocusAfterItemsGrid()
    {
        // Focus moves after pending input-priority work. If the levy grid cannot take focus, or no
        // amount cell could be focused, the Save button gets focus.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsLevyGridFocusable() && LevyGridEditorHelper.FocusFirstAmount(LevyLinesGrid, Dispatcher))
            {
                return;
            }

            EditToolbar.FocusSave();
        }), DispatcherPriority.Input);
    }

    private void FocusLevyGrid() => FocusAfterItemsGrid();

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The year database schema is upgraded before any other step reads from it, and the
        // context is released at once.
        using (var db = Year())
        {
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(db);
        }

        TransactionEntryResponsiveLayoutHelper.Wire(this);
        TransactionEntryResponsiveLayoutHelper.Apply(this);
        UiThemeApplicator.Apply(this);
        TransactionEntryUiHelper.ApplyHeaderLayout(this);
        TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);
        TransactionEntryUiHelper.ApplyBoldColumnHeaders(LevyLinesGrid);
        LevyGridEditorHelper.ApplyEditingChrome(LevyLinesGrid);
        EnsureLevyGstColumnsEditable();
        TransactionEntryUiHelper.ApplyEntryGridColumnAlignment(ItemsGrid,
        [
            "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "Disc Amt", "EPR", "NPR",
            "GST%", "GST Amt", "MRP", "Sale Rate", "WSL Margin %", "WSL Margin Amt", "RTL Margin %", "RTL Margin Amt", "Amount"
        ]);
        // The ??= prevents a second live-settings instance on a repeated load; Unloaded disposes
        // the instance and clears the field, so the next load creates a new one.
        _liveSettings ??= new TransactionEntryLiveSettings("PurchaseInvoice", ApplyEntrySettings);
        ApplyEntrySettings();
        WireKeyboardNavigation();
        BuildAltFocusShortcuts();
        ItemsGrid.LostKeyboardFocus += (_, _) =>
            TransactionEntryFocusShortcuts.RememberItemRow(ItemsGrid, ref _lastItemsGridRowIndex);
        WireHistoryPanel();
        WireAccountPostingPanel();
        BringToFront();
        // Dirty tracking stays off until here, so values filled in while loading are not counted
        // as user edits; the change handlers are wired right after.
        _suppressDirtyTracking = false;
        WireEntryDirtyTracking();
        InitDraftSupport();
        SetInitialFocus();
        PurchaseMarginPreviewSettingsService.SettingsChanged += OnPurchaseMarginSettingsChanged;
        Unloaded += OnPurchaseEditUnloaded;
        // Runs without waiting, so loading does not block on the settlement query.
        _ = RefreshBillSettlementsAsync();
    }

    private async Task RefreshBillSettlementsAsync()
    {
        // In edit mode the saved invoice number is preferred, falling back to the text box; a new
        // entry uses only the text box.
        var billNo = _isEditMode
            ? _purchaseInvoice?.InvoiceNo ?? InvoiceNoText.Text?.Trim()
            : InvoiceNoText.Text?.Trim();
        if (string.IsNullOrWhiteSpace(billNo))
        {
            BillSettlementPanel.Clear();
            return;
        }

        // If the net total text does not parse, netTotal stays 0.
        decimal.TryParse(NetTotalText.Text, out var netTotal);
        IEnumerable<BillSettlementHistoryLine>? draftLines = null;
        // Only unsaved edits bring in draft credit and debit note adjustments, and only those
        // above zero, marked as unsaved. A clean form passes null.
        if (_entryDirty)
        {
            var fromDrafts = new List<BillSettlementHistoryLine>();
            fromDrafts.AddRange(_creditAdjustments
                .Where(d => d.AdjustedAmount > 0)
                .Select(d => new BillSettlementHistoryLine
                {
                    SettlementType = "Credit Note",
                    DocumentNo = d.CreditNoteNo,
                    DocumentDate = d.CreditNoteDate,
                    Amount = d.AdjustedAmount,
                    SourceDocumentId = d.CreditNoteId,
                    DocumentKind = BillSettlementDocumentKind.CreditNote,
                    IsUnsaved = true
                }));
            fromDrafts.AddRange(_debitAdjustments
                .Where(d => d.AdjustedAmount > 0)
                .Select(d => new BillSettlementHistoryLine
                {
                    SettlementType = "Debit Note",
                    DocumentNo = d.DebitNoteNo,
                    DocumentDate = d.DebitNoteDate,
                    Amount = d.AdjustedAmount,
                    SourceDocumentId = d.DebitNoteId,
                    DocumentKind = BillSettlementDocumentKind.DebitNote,
                    IsUnsaved = true
                }));
            draftLines = fromDrafts;
        }

        // The party comes from the combo, else from the loaded invoice. A document id is passed
        // only for a saved invoice with Id above 0.
        await BillSettlementPanel.RefreshAsync(
            billNo: billNo!,
            isPurchaseBill: true,
            billAmount: netTotal,
            draftLines: draftLines,
            partyId: PartyCombo.SelectedValue as int? ?? _purchaseInvoice?.PartyId,
            documentId: _purchaseInvoice?.Id is > 0 ? _purchaseInvoice.Id : null);
    }

    private void OnPurchaseMarginSettingsChanged()
    {
        // The update runs on this control's dispatcher at Background priority, so the item view
        // models and the footer are changed on the UI thread.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_itemViewModels == null)
            {
                return;
            }

            foreach (var item in _itemViewModels)
            {
                item.RefreshMarginPreview();
            }

            RefreshFooterSummary();
        }), DispatcherPriority.Background);
    }

    private void OnPurchaseEditUnloaded(object? sender, RoutedEventArgs e)
    {
        PurchaseMarginPreviewSettingsService.SettingsChanged -= OnPurchaseMarginSettingsChanged;
    }

    private void MarkEntryDirty()
    {
        // Draft listeners are notified even while tracking is suppressed; only the dirty flag is
        // held back.
        if (!_suppressDirtyTracking)
        {
            _entryDirty = true;
        }

        NotifyDraftChanged();
    }

    private void WireEntryDirtyTracking()
    {
        TransactionEntryExitHelper.WireDirtyTracking(
            () => _suppressDirtyTracking,
            MarkEntryDirty,
            [PartyCombo, BillTypeCombo, SeriesCombo],
            [InvoiceDateText, DueDateText, PartyBillNoText, PartyBillDateText, OrderNoText, OrderDateText, RemarksText]);

        TransactionEntryExitHelper.WireEditableComboDirtyTracking(
            () => _suppressDirtyTracking,
            MarkEntryDirty,
            [TransportCombo]);

        TransactionEntryExitHelper.WireCollectionDirtyTracking(
            () => _suppressDirtyTracking,
            MarkEntryDirty,
            _levyLines,
            _levyLines);

        TransactionEntryExitHelper.WireCollectionDirtyTracking(
            () => _suppressDirtyTracking,
            MarkEntryDirty,
            _itemViewModels,
            _itemViewModels);
    }

    private void TryCloseEntry()
    {
        // A false result means the close was refused, so the entry stays open and stays dirty.
        if (!TransactionEntryExitHelper.TryAcceptClose(
                _entryDirty,
                "Purchase Invoice",
                Window.GetWindow(this),
                OnDraftDiscarded))
        {
            return;
        }

        // The dirty flag is cleared only after the close is accepted, before the close callback
        // and the child window close run.
        _entryDirty = false;
        _onCloseCallback?.Invoke();
        CloseChildWindow();
    }

    private void BringToFront()
    {
        // The walk climbs the visual tree to the first MDI child window hosted on a Canvas, raises
        // it and focuses it. With no such ancestor, nothing happens.
        DependencyObject? current = Parent;
        while (current != null)
        {
            if (current is MDIChildWindow window && window.Parent is System.Windows.Controls.Canvas)
            {
                window.BringToFront();
                window.Focus();
                return;
            }
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // Grid column state is saved. The history host and live settings are disposed and cleared
        // so the next load can recreate them.
        TransactionEntryUiHelper.SaveEntryGridState(ItemsGrid, EntryGridSettingsKey);
        _historyHost?.Dispose();
        _historyHost = null;
        _liveSettings?.Dispose();
        _liveSettings = null;
    }

    private void WireHistoryPanel()
    {
        // Any earlier host is disposed first, because loading can happen more than once.
        _historyHost?.Dispose();
        _historyHost = new TransactionEntryInlineHistoryHost(
            ItemsGrid,
            InlineHistoryOverlayShell,
            EntryBodyGrid,
            InlineHistoryOverlay,
            App.Services.GetRequiredService<ICrossYearHistoryService>(),
            () => PartyCombo.SelectedValue as int?,
            GetActiveLineProductId,
            GetCurrentRowIndex,
            ApplyHistoryRowToLine,
            EntryHistoryContext.Purchase,
            "PurchaseInvoice");

        // When a party is already selected, as when editing a saved invoice, the history host is
        // told at once instead of waiting for a party change.
        if (PartyCombo.SelectedValue is int partyId && partyId > 0)
        {
            _historyHost.OnPartyChanged();
        }
    }

    private void WireAccountPostingPanel()
    {
        _accountPostingHost = new TransactionAccountPostingHost(_databaseManager);
        _accountPostingHost.Mount(FooterReservedBorder);

        // A saved invoice shows its account postings; a new entry shows a placeholder.
        if (_purchaseInvoice?.Id is > 0)
        {
            _ = _accountPostingHost.RefreshAsync(DocumentType.PurchaseInvoice, _purchaseInvoice.Id);
        }
        else
        {
            _accountPostingHost.ShowNewEntryPlaceholder();
        }
    }

    private int GetCurrentRowIndex()
    {
        var current = ItemsGrid.CurrentCell;
        // The current cell's row is preferred; otherwise the selected index is used, which is -1
        // when nothing is selected.
        return current.Item != null
            ? ItemsGrid.Items.IndexOf(current.Item)
            : ItemsGrid.SelectedIndex;
    }

    private int? GetActiveLineProductId()
    {
        // The product is looked up from the current cell row, then the selected row, then the last
        // line with a product. The result is null when no line has one.
        if (ItemsGrid.CurrentCell.Item is PurchaseInvoiceItemViewModel current && current.ProductId > 0)
        {
            return current.ProductId;
        }

        if (ItemsGrid.SelectedItem is PurchaseInvoiceItemViewModel selected && selected.ProductId > 0)
        {
            return selected.ProductId;
        }

        return _itemViewModels?.LastOrDefault(i => i.ProductId > 0)?.ProductId;
    }

    private void ApplyHistoryRowToLine(PartyItemHistory row)
    {
        var current = ItemsGrid.CurrentCell;
        // The same row lookup as GetCurrentRowIndex; the index is then used on _itemViewModels, so
        // grid order must match collection order.
        var index = current.Item != null
            ? ItemsGrid.Items.IndexOf(current.Item)
            : ItemsGrid.SelectedIndex;
        if (index < 0 || _itemViewModels == null || index >= _itemViewModels.Count)
        {
            return;
        }

        var vm = _itemViewModels[index];
        // Rows without a product are left as they are.
        if (vm.ProductId == 0)
        {
            return;
        }

        // Only a non-empty batch and a positive rate are copied over; e.g. a history row with rate
        // 0 keeps the line's current rate.
        if (!string.IsNullOrWhiteSpace(row.BatchNo))
        {
            vm.BatchNo = row.BatchNo;
        }

        if (row.Rate > 0m)
        {
            vm.Rate = row.Rate;
        }

        // After totals, footer and grid are refreshed, focus moves to the row's Qty cell for
        // entering a quantity.
        RecalculateTotals();
        RefreshFooterSummary();
        SafeRefreshGrid();
        FocusGridCell(index, "Qty");
    }
}
