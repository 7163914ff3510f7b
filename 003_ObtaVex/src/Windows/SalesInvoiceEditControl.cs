/*
 * Lets a sales invoice editor place products into grid rows, load its header lookups, apply
 * per-screen entry settings to header fields and grid columns, build the levy footer and reload
 * credit adjustments. Products chosen from a party summary or from item history go into a row
 * found by the grid's current cell or selection, and each change is followed by the same refresh
 * sequence: totals or footer, serial numbers, grid, then focus. The header and footer setup reads
 * the settings for this screen's key and stores the field-to-control map, the header field
 * settings and the editable column keys in fields that the rest of the control uses later. Levy
 * lines are loaded from the current invoice, or with zero amounts when there is none. Each levy
 * line recalculates totals when it changes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Resources;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using System.Windows.Input;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Data;
using System.Printing;
using ObtaVex.Printing;
using ObtaVex.ViewModels;
using System.Windows.Documents;
using System.Linq;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using ClosedXML.Excel;

namespace ObtaVex.Windows;

public partial class SalesInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
{
    #region Draft One Bill

    /// <summary>
    /// Picks the row that receives an ordered product. The current grid row is used if it has no
    /// product, otherwise the first row without a product, otherwise a new blank row is appended.
    /// For example, with ProductIds [5, 0, 7] and the current row at 2, the result is 1; with [5,
    /// 7] a third row is added and 2 is returned.
    /// </summary>
    private int ResolveOrderTargetRowIndex()
    {
        if (_itemViewModels == null) return 0;

        // GetCurrentRowIndex can return -1 or an index past the list, so the range check comes
        // before the ProductId test.
        int gridRow = GetCurrentRowIndex();
        if (gridRow >= 0
            && gridRow < _itemViewModels.Count
            && _itemViewModels[gridRow].ProductId == 0)
            return gridRow;

        for (int i = 0; i < _itemViewModels.Count; i++)
        {
            if (_itemViewModels[i].ProductId == 0)
                return i;
        }

        _itemViewModels.Add(new SalesInvoiceItemViewModel(_databaseManager, _isRetailMode));
        return _itemViewModels.Count - 1;
    }

    /// <summary>
    /// Pads the list with blank rows until rowIndex exists, so a list of 2 rows and rowIndex 4
    /// gains three rows. The summary line is applied with the party's two discounts, and the footer
    /// is refreshed before the grid. Focus then moves to the Product cell and item help continues
    /// to batch help for the same row.
    /// </summary>
    private void ApplyProductFromSummary(int rowIndex, PartySalesProductSummaryLine line)
    {
        if (_itemViewModels == null) return;
        while (_itemViewModels.Count <= rowIndex)
            _itemViewModels.Add(new SalesInvoiceItemViewModel(_databaseManager, _isRetailMode));

        SalesInvoiceItemViewModel row = _itemViewModels[rowIndex];
        row.ApplyPartyOrderLine(line, _partyDiscount1, _partyDiscount2);
        // Rates and discount are reapplied from the row's product snapshot only in wholesale mode.
        // Retail rows keep what ApplyPartyOrderLine set.
        if (!_isRetailMode)
        {
            ApplyWholesaleRates(row, row.ProductSnapshot, null);
            ApplyWholesaleDiscount(row, row.ProductSnapshot);
        }
        RefreshFooterSummary();
        UpdateSerialNumbers();
        SafeRefreshGrid();
        FocusGridCell(rowIndex, "Product");
        EntryHelpFlowHelper.ContinueAfterProductPick(Dispatcher, _historyHost, () => ShowBatchHelpForRow(rowIndex));
    }

    /// <summary>
    /// Mounts the posting panel into the footer border. It starts loading postings for a saved
    /// invoice, or shows the new-entry placeholder.
    /// </summary>
    private void WireAccountPostingPanel()
    {
        _accountPostingHost = new TransactionAccountPostingHost(_databaseManager);
        _accountPostingHost.Mount(FooterReservedBorder);
        // The lifted comparison is false when _salesInvoice is null, so a missing invoice takes
        // the placeholder branch like Id 0.
        if (_salesInvoice?.Id > 0)
            _accountPostingHost.RefreshAsync(DocumentType.SalesInvoice, _salesInvoice.Id);
        else
            _accountPostingHost.ShowNewEntryPlaceholder();
    }

    #endregion

    /// <summary>
    /// Prefers the row of the current cell and falls back to SelectedIndex, which is -1 when
    /// nothing is selected.
    /// </summary>
    private int GetCurrentRowIndex()
    {
        if (ItemsGrid.CurrentCell.Item != null)
            return ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
        return ItemsGrid.SelectedIndex;
    }

    /// <summary>
    /// Looks first at the current cell's row, then the selected row, then the last row in the list
    /// that has a product. Each source counts only if its ProductId is positive, and the result is
    /// null when no row has a product.
    /// </summary>
    private int? GetActiveLineProductId()
    {
        if (ItemsGrid.CurrentCell.Item is SalesInvoiceItemViewModel current
            && current.ProductId > 0)
            return current.ProductId;
        if (ItemsGrid.SelectedItem is SalesInvoiceItemViewModel selected
            && selected.ProductId > 0)
            return selected.ProductId;
        return _itemViewModels?.LastOrDefault(i => i.ProductId > 0)?.ProductId;
    }

    /// <summary>
    /// Passes lambdas rather than values, so the party, product and name are read when the menu
    /// needs them. The product-name lookup follows the same three-step order as
    /// GetActiveLineProductId.
    /// </summary>
    private void ShowItemHistoryF9Menu()
    {
        TransactionEntryF9Helper.ShowItemHistoryMenu(
            ItemsGrid,
            () => PartyCombo.SelectedValue as int?,
            GetActiveLineProductId,
            () => ItemsGrid.CurrentCell.Item is SalesInvoiceItemViewModel current
                  ? current.ProductName
                  : ItemsGrid.SelectedItem is SalesInvoiceItemViewModel selected
                      ? selected.ProductName
                      : _itemViewModels?.LastOrDefault(i => i.ProductId > 0)?.ProductName,
            GetSelectedPartyName);
    }

    /// <summary>
    /// Copies a history entry's batch and rate into the active line. A blank batch or a rate of
    /// zero or less leaves the line's own value. Nothing happens when the row index is out of range
    /// or the line has no product. On success totals are recalculated and focus moves to Qty.
    /// </summary>
    private void ApplyHistoryRowToLine(PartyItemHistory row)
    {
        var cell = ItemsGrid.CurrentCell;
        int idx = cell.Item != null
            ? ItemsGrid.Items.IndexOf(cell.Item)
            : ItemsGrid.SelectedIndex;
        if (idx < 0 || _itemViewModels == null || idx >= _itemViewModels.Count) return;
        var line = _itemViewModels[idx];
        if (line.ProductId == 0) return;
        if (!string.IsNullOrWhiteSpace(row.BatchNo))
            line.BatchNo = row.BatchNo;
        if (row.Rate > 0)
            line.Rate = row.Rate;
        RecalculateTotals();
        RefreshFooterSummary();
        SafeRefreshGrid();
        FocusGridCell(idx, "Qty");
    }

    /// <summary>
    /// Starts from the logical Parent and then walks visual parents until it finds an MDI child
    /// window placed on a Canvas. It raises and focuses only the first such window.
    /// </summary>
    private void BringToFront()
    {
        DependencyObject obj = this.Parent;
        while (obj != null)
        {
            if (obj is MDIChildWindow child && child.Parent is Canvas)
            {
                child.BringToFront();
                child.Focus();
                return;
            }
            obj = VisualTreeHelper.GetParent(obj);
        }
    }

    /// <summary>
    /// Prepares the active year's sales data, then fills the series combo, the dispatch and
    /// transport suggestion lists and the lazy master combos. An exception at any step skips every
    /// step after it.
    /// </summary>
    private void LoadHeaderLookups()
    {
        try
        {
            _salesEntryDataBridge.EnsureActiveYearSalesOperationalData();

            var seriesList = _salesEntryDataBridge.GetSalesInvoiceSeries(_isRetailMode);
            SeriesCombo.ItemsSource = seriesList;
            SeriesCombo.DisplayMemberPath = "Prefix";
            SeriesCombo.SelectedValuePath = "Id";
            ApplySeriesNavigationRules(seriesList);

            // The first series is always preselected. An invoice number is generated here only
            // when exactly one series is available.
            if (seriesList.Count >= 1)
            {
                SeriesCombo.SelectedItem = seriesList[0];
                if (seriesList.Count == 1)
                    GenerateInvoiceNumber();
            }

            using (var year = Year())
            {
                // Both history queries skip null and empty text and run newest-first by Id without
                // change tracking.
                _dispatchHistory = ObtaVex.Services.RecentDocumentText.LatestDistinct(
                    Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(year.SalesInvoices)
                        .Where(x => x.DispatchThrough != null && x.DispatchThrough != "")
                        .OrderByDescending(x => x.Id).Select(x => x.DispatchThrough),
                    300, 50);
                _transportHistory = ObtaVex.Services.RecentDocumentText.LatestDistinct(
                    Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(year.SalesInvoices)
                        .Where(x => x.Transport != null && x.Transport != "")
                        .OrderByDescending(x => x.Id).Select(x => x.Transport),
                    300, 50);
            }

            using (Master())
            {
                TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(PartyCombo);
                TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(ShipToPartyCombo);
                TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(SalesmanCombo);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A single series is never a tab stop. With two or more, the Series header setting decides,
    /// and it counts as a tab stop when the setting is absent.
    /// </summary>
    private void ApplySeriesNavigationRules(List<DocumentSeries> seriesList)
    {
        var header = TransactionEntrySettingsService.GetSettings(SettingsScreenKey).HeaderFields;
        var seriesField = header.FirstOrDefault(f => f.Key == "Series");

        // One allowed series → no tab stops. Multiple → user touching series must keep flowing.
        if (seriesList.Count <= 1)
        {
            SeriesCombo.IsTabStop = false;
            return;
        }

        SeriesCombo.IsTabStop = seriesField?.TabStop ?? true;
    }

    /// <summary>
    /// Applies this screen's field settings to the header, patient block, footer and grid. It
    /// records the header field map, the header settings and the editable column keys for use
    /// elsewhere.
    /// </summary>
    private void ApplyEntrySettings()
    {
        var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
        static bool Visible(string key, TransactionEntrySettings s) => RetailHeaderFieldVisible(key, s.HeaderFields);
        bool showChallanNo = Visible("ChallanNo", settings);
        bool showChallanDate = Visible("ChallanDate", settings);
        // A group's label and panel stay visible if either of its two fields is visible. Each text
        // box follows its own setting.
        bool showChallan = showChallanNo || showChallanDate;
        ChallanLabel.Visibility = showChallan ? Visibility.Visible : Visibility.Collapsed;
        ChallanPanel.Visibility = showChallan ? Visibility.Visible : Visibility.Collapsed;
        ChallanNoText.Visibility = showChallanNo ? Visibility.Visible : Visibility.Collapsed;
        ChallanDateText.Visibility = showChallanDate ? Visibility.Visible : Visibility.Collapsed;

        bool showOrderNo = Visible("OrderNo", settings);
        bool showOrderDate = Visible("OrderDate", settings);
        bool showOrder = showOrderNo || showOrderDate;
        OrderLabel.Visibility = showOrder ? Visibility.Visible : Visibility.Collapsed;
        OrderPanel.Visibility = showOrder ? Visibility.Visible : Visibility.Collapsed;
        OrderNoText.Visibility = showOrderNo ? Visibility.Visible : Visibility.Collapsed;
        OrderDateText.Visibility = showOrderDate ? Visibility.Visible : Visibility.Collapsed;

        SetHeaderFieldVisible(BillTypeLabel, BillTypeCombo, Visible("BillType", settings));
        SetHeaderFieldVisible(DueDateLabel, DueDateText, Visible("DueDate", settings));
        TransactionEntryLiveSettings.SetHeaderFieldVisible(DateLabel, InvoiceDateText, Visible("Date", settings));
        // Special sale is offered only in wholesale. Retail mode also clears the check so a hidden
        // value cannot stay set.
        bool showSpecialSale = !_isRetailMode && Visible("SpecialSale", settings);
        SpecialSaleCheck.Visibility = showSpecialSale ? Visibility.Visible : Visibility.Collapsed;
        if (_isRetailMode)
            SpecialSaleCheck.IsChecked = false;
        bool showDispatch = Visible("DispatchThrough", settings);
        SetHeaderFieldVisible(DispatchThroughLabel, DispatchThroughCombo, showDispatch);
        bool showTransport = Visible("Transport", settings);
        SetHeaderFieldVisible(TransportLabel, TransportCombo, showTransport);
        bool showSalesman = Visible("Salesman", settings);
        SetHeaderFieldVisible(SalesmanLabel, SalesmanCombo, showSalesman);
        ApplyBillToShipToPanelVisibility();

        if (_isRetailMode)
        {
            bool showPatientCode = Visible("PatientCode", settings);
            bool showPatientName = Visible("PatientName", settings);
            bool showPatientMobile = Visible("PatientMobile", settings);
            bool showPatientPlace = Visible("PatientPlace", settings);
            bool showPatientEmail = Visible("PatientEmail", settings);
            bool showDoctorName = Visible("DoctorName", settings);

            SetHeaderFieldVisible(PatientCodeLabel, PatientCodeText, showPatientCode);
            SetHeaderFieldVisible(PatientNameLabel, PatientNameText, showPatientName);
            SetHeaderFieldVisible(PatientMobileLabel, PatientMobileText, showPatientMobile);
            SetHeaderFieldVisible(PatientPlaceLabel, PatientPlaceText, showPatientPlace);
            SetHeaderFieldVisible(PatientEmailLabel, PatientEmailText, showPatientEmail);
            SetHeaderFieldVisible(DoctorNameLabel, DoctorNameText, showDoctorName);

            bool showPatientPanel = showPatientCode || showPatientName || showPatientMobile
                            || showPatientPlace || showPatientEmail || showDoctorName;
            RetailPatientPanel.Visibility = showPatientPanel ? Visibility.Visible : Visibility.Collapsed;

            // An automatic patient code is read-only and cannot take focus or a tab stop. A manual
            // code follows its TabStop setting, which counts as true when absent.
            PatientCodeText.IsReadOnly = settings.RetailPatientCodeAuto;
            PatientCodeText.Focusable = !settings.RetailPatientCodeAuto;
            PatientCodeText.IsTabStop = !settings.RetailPatientCodeAuto
                && (settings.HeaderFields.FirstOrDefault(f => f.Key == "PatientCode")?.TabStop ?? true);
        }

        // Remarks are only collapsed here, never made visible again by this method.
        if (!Visible("Remarks", settings))
        {
            RemarksLabel.Visibility = Visibility.Collapsed;
            RemarksPanel.Visibility = Visibility.Collapsed;
        }

        bool showSalesmanPanel = showDispatch || showTransport || showSalesman;
        SalesmanPanel.Visibility = showSalesmanPanel ? Visibility.Visible : Visibility.Collapsed;
        // Retail mode hides these blocks whatever the settings say, overriding the SalesmanPanel
        // visibility set just above.
        if (_isRetailMode)
        {
            ReferencesBlockBorder.Visibility = Visibility.Collapsed;
            SalesmanPanel.Visibility = Visibility.Collapsed;
            InfoBlockBorder.Visibility = Visibility.Collapsed;
        }

        // Keys match settings field keys without regard to case. ApplyTabIndex uses this map to
        // order header controls by the settings.
        var headerControls = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
        {
            ["Series"] = SeriesCombo,
            ["InvoiceNo"] = InvoiceNoText,
            ["Date"] = InvoiceDateText,
            ["Party"] = PartyCombo,
            ["BillType"] = BillTypeCombo,
            ["DueDate"] = DueDateText,
            ["ChallanNo"] = ChallanNoText,
            ["ChallanDate"] = ChallanDateText,
            ["DispatchThrough"] = DispatchThroughCombo,
            ["Transport"] = TransportCombo,
            ["Salesman"] = SalesmanCombo,
            ["OrderNo"] = OrderNoText,
            ["OrderDate"] = OrderDateText,
            ["Remarks"] = RemarksText,
            ["PatientCode"] = PatientCodeText,
            ["PatientName"] = PatientNameText,
            ["PatientMobile"] = PatientMobileText,
            ["PatientPlace"] = PatientPlaceText,
            ["PatientEmail"] = PatientEmailText,
            ["DoctorName"] = DoctorNameText
        };
        TransactionEntryUiHelper.ApplyTabIndex(headerControls, settings.HeaderFields);

        // Set again after ApplyTabIndex, so an automatic patient code ends up neither a tab stop
        // nor focusable.
        if (_isRetailMode && settings.RetailPatientCodeAuto)
        {
            PatientCodeText.IsTabStop = false;
            PatientCodeText.Focusable = false;
        }

        // In retail the party is locked until unlocked. Once unlocked it stays out of the tab
        // order.
        if (_isRetailMode)
        {
            if (!_retailPartyUnlocked)
                LockRetailPartySelection();
            else
                PartyCombo.IsTabStop = false;
        }

        _headerFieldMap = headerControls;
        _headerFieldSettings = settings.HeaderFields;
        TransactionEntryUiHelper.ApplyLevyGridSettings(LevyLinesGrid, settings.FooterFields);

        // The summary panel shows unless a SummaryPanel footer setting says otherwise.
        bool showSummaryPanel = settings.FooterFields
            .FirstOrDefault(f => f.Key == "SummaryPanel")?.IsVisible ?? true;
        SummaryPanelBorder.Visibility = showSummaryPanel ? Visibility.Visible : Visibility.Collapsed;

        _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(ItemsGrid, SettingsScreenKey, EntryGridSettingsKey);

        // secondary unit is retail-only; wholesale stays on primary unit.
        if (!_isRetailMode)
        {
            // Hides unit columns in wholesale mode; the column key, or the header when there is no
            // key, identifies each column.
            foreach (var column in ItemsGrid.Columns)
            {
                var key = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(column);
                if (key == "Unit"
                    || key == "Primary Unit Qty"
                    || key == "Secondary Unit Qty")
                    column.Visibility = Visibility.Collapsed;
            }

            // Unit is also removed from the editable keys so keyboard editing cannot reach the
            // hidden column.
            _editableGridColumns = _editableGridColumns
                .Where(c => !string.Equals(c, "Unit", StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        // Used when the settings leave no editable column at all.
        if (_editableGridColumns.Length == 0)
            _editableGridColumns = new[] { "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };

        // Retail keeps only unit, batch, expiry, qty and free columns. If none of these is
        // editable, the earlier list stays. For example, ["Qty", "Rate"] becomes ["Qty"], while
        // ["Rate", "GST%"] is left unchanged.
        if (_isRetailMode)
        {
            var retailAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Unit",
                "Batch",
                "Expiry",
                "Qty",
                "Free"
            };
            var filtered = _editableGridColumns.Where(retailAllowed.Contains).ToArray();
            if (filtered.Length > 0)
                _editableGridColumns = filtered;
        }
    }

    /// <summary>
    /// Loads active levy types in display order, then levy lines for the current invoice. Lines
    /// hidden by settings are filtered out before the grid is bound and the change handlers are
    /// attached.
    /// </summary>
    private void SetupLevyFooter()
    {
        using var master = Master();
        _levyTypes = master.LevyTypes.AsNoTracking()
            .Where(t => t.IsActive)
            .OrderBy(t => t.DisplayOrder)
            .ToList();

        // With no invoice every amount passed is 0 and the id is null.
        var d = _salesInvoice;
        _levyLines = TransactionLevyFooterHelper.LoadLevyLines(
            master,
            LevyDocumentScope.Sales,
            d?.LevyLines,
            null,
            d?.FooterDiscount ?? 0m,
            d?.OtherCharges ?? 0m,
            d?.OtherChargesGst ?? 0m,
            d?.TcsTds ?? 0m,
            d?.Adjustment ?? 0m,
            d?.Id);

        FilterLevyLinesBySettings();

        LevySignColumn.ItemsSource = LevyFooterUiHelper.SignOptions;
        LevyLinesGrid.ItemsSource = _levyLines;

        // Handlers are attached after filtering, so lines already removed are never subscribed.
        foreach (var line in _levyLines)
            line.PropertyChanged += (_, __) => RecalculateTotals();

        RecalculateTotals();
    }

    /// <summary>
    /// Removes a levy line when its code is hidden by a footer setting or is not among the default
    /// visible codes for this screen. LevyGrid is excluded from the hidden set because it is a grid
    /// setting, not a levy code. The loop runs backwards so RemoveAt does not shift rows still to
    /// be checked.
    /// </summary>
    private void FilterLevyLinesBySettings()
    {
        string formKey = SettingsScreenKey;
        var settings = TransactionEntrySettingsService.GetSettings(formKey);
        var hiddenLevyCodes = settings.FooterFields
            .Where(f => !f.IsVisible && f.Key != "LevyGrid")
            .Select(f => f.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var editableLevyCodes = TransactionEntryLevyDefaults.GetDefaultVisibleLevyCodes(formKey);

        for (int i = _levyLines.Count - 1; i >= 0; i--)
        {
            string code = _levyLines[i].LevyCode;
            if (hiddenLevyCodes.Contains(code) || !editableLevyCodes.Contains(code))
                _levyLines.RemoveAt(i);
        }
    }

    private void LevyLinesGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        LevyGridEditorHelper.OnBeginningEdit(e, _levyTypes);
    }

    private void LevyLinesGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        LevyGridEditorHelper.OnPreparingCellForEdit(e);
    }

    private void LevyLinesGrid_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        LevyGridEditorHelper.HandlePreviewKeyDown(
            LevyLinesGrid,
            e,
            Dispatcher,
            () => EditToolbar.FocusSave());
    }

    /// <summary>
    /// Cancelled edits are ignored. The recalculation is queued at Background priority so it runs
    /// after the committed value reaches the line.
    /// </summary>
    private void LevyLinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit)
            return;
        Dispatcher.BeginInvoke(new Action(RecalculateTotals), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The grid needs to be visible, enabled and a tab stop, and it must hold at least one line.
    /// </summary>
    private bool IsLevyGridFocusable()
        => LevyLinesGrid.Visibility == Visibility.Visible
           && LevyLinesGrid.IsEnabled
           && LevyLinesGrid.IsTabStop
           && _levyLines.Count > 0;

    /// <summary>
    /// Queued at Input priority. Focus goes to the first levy amount when that succeeds, and to the
    /// Save button otherwise.
    /// </summary>
    private void FocusAfterItemsGrid()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsLevyGridFocusable() && LevyGridEditorHelper.FocusFirstAmount(LevyLinesGrid, Dispatcher))
                return;
            EditToolbar.FocusSave();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void FocusLevyGrid()
    {
        FocusAfterItemsGrid();
    }

    /// <summary>Re-populate <see cref="_creditAdjustments"/> from the freshly-loaded invoice. Safe to call repeatedly.</summary>
    private void LoadCreditAdjustments()
    {
        // Clearing first means repeated loads never duplicate entries. A null collection leaves
        // the list empty, and entries are copied in credit note date order.
        _creditAdjustments.Clear();
        if (_salesInvoice?.CreditAdjustments == null) return;
        foreach (var a in _salesInvoice.CreditAdjustments.OrderBy(a => a.CreditNoteDate))
        {
            _creditAdjustments.Add(new Models.DTOs.SalesInvoiceCreditAdjustmentDto
            {
                CreditNoteId = a.CreditNoteId,
                CreditNoteNo = a.CreditNoteNo,
                CreditNoteDate = a.CreditNoteDate,
                AdjustedAmount = a.AdjustedAmount
            });
        }
    }
}
