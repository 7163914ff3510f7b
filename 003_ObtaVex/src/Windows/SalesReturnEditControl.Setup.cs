/*
 * Sets up the sales return entry screen: per-screen entry settings decide header and footer
 * visibility and tab order, the series list drives note numbering, levy footer lines are loaded
 * and filtered, a loaded note is copied into the header controls, and its items are turned into
 * grid view models. Shared state ties the steps together. SetupLevyFooter fills _levyLines and
 * _levyTypes, which ApplyEntrySettings and the focus helpers read. The items grid's ItemsSource
 * and _itemViewModels decide whether editable columns come from the grid and whether tax-tick
 * changes are applied. Totals are recalculated whenever levy lines, item lines or the tax tick
 * change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.IO.Packaging;
using System.Windows.Markup;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;
using ObtaVex;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Printing;
using ObtaVex.ViewModels;
using QRCoder;

namespace ObtaVex.Windows;

public partial class SalesReturnEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
{
    // === EntrySettings-driven visibility & tabindex ===

    private void ApplyEntrySettings()
    {
        // One settings object, keyed by SettingsScreenKey, drives every visibility, tab-stop and
        // column decision below.
        var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);

        // --- Header: Bill Ref (Doc) block ---
        TransactionEntryLiveSettings.SetHeaderFieldVisible(SeriesLabel, SeriesCombo, IsFieldVisible(new EntrySettings(settings), "Series"));
        TransactionEntryLiveSettings.SetHeaderFieldVisible(NoteNoLabel, NoteNoText, IsFieldVisible(new EntrySettings(settings), "NoteNo"));
        TransactionEntryLiveSettings.SetHeaderFieldVisible(DateLabel, NoteDateText, IsFieldVisible(new EntrySettings(settings), "Date"));
        // The document block collapses only when Series, NoteNo and Date are all hidden; hiding
        // just NoteNo, for example, keeps the border visible with two fields.
        var docBlockVisible = IsFieldVisible(new EntrySettings(settings), "Series") ||
                              IsFieldVisible(new EntrySettings(settings), "NoteNo") ||
                              IsFieldVisible(new EntrySettings(settings), "Date");
        DocBlockBorder.Visibility = docBlockVisible ? Visibility.Visible : Visibility.Collapsed;

        // --- Header: Party block ---
        PartyBlockBorder.Visibility = IsFieldVisible(new EntrySettings(settings), "Party") ? Visibility.Visible : Visibility.Collapsed;

        // Retail mode replaces the reference, other and info blocks with the patient panel and
        // reshapes the header grid. The non-retail reference fields are not touched on this path.
        if (_isRetailMode)
        {
            var showPatientCode = IsFieldVisible(new EntrySettings(settings), "PatientCode");
            var showPatientMobile = IsFieldVisible(new EntrySettings(settings), "PatientMobile");
            var showPatientName = IsFieldVisible(new EntrySettings(settings), "PatientName");
            var showPatientPlace = IsFieldVisible(new EntrySettings(settings), "PatientPlace");
            var showPatientEmail = IsFieldVisible(new EntrySettings(settings), "PatientEmail");
            var showDoctorName = IsFieldVisible(new EntrySettings(settings), "DoctorName");

            SetHeaderFieldVisible(PatientCodeLabel, PatientCodeText, showPatientCode);
            SetHeaderFieldVisible(PatientMobileLabel, PatientMobileText, showPatientMobile);
            SetHeaderFieldVisible(PatientNameLabel, PatientNameText, showPatientName);
            SetHeaderFieldVisible(PatientPlaceLabel, PatientPlaceText, showPatientPlace);
            SetHeaderFieldVisible(PatientEmailLabel, PatientEmailText, showPatientEmail);
            SetHeaderFieldVisible(DoctorNameLabel, DoctorNameText, showDoctorName);

            // With RetailPatientCodeAuto on, the patient code is read-only and skipped by focus
            // and tabbing. Otherwise its tab stop follows the PatientCode header setting,
            // defaulting to true when that setting has no entry.
            PatientCodeText.IsReadOnly = settings.RetailPatientCodeAuto;
            PatientCodeText.Focusable = !settings.RetailPatientCodeAuto;
            PatientCodeText.IsTabStop = !settings.RetailPatientCodeAuto &&
                                        (settings.HeaderFields.FirstOrDefault(f => f.Key == "PatientCode")?.TabStop ?? true);

            // These blocks are collapsed in retail mode whatever their settings say.
            RefsBlockBorder.Visibility = Visibility.Collapsed;
            OtherPanel.Visibility = Visibility.Collapsed;
            InfoBlockBorder.Visibility = Visibility.Collapsed;

            RetailPatientPanel.Visibility = Visibility.Visible;
            PartyBlockBorder.MinWidth = 520;
            // Column 1 takes all remaining width and columns 2 to 4 get zero width. The header
            // grid must therefore have at least five column definitions, or the indexer throws.
            EntryHeaderGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            EntryHeaderGrid.ColumnDefinitions[2].Width = new GridLength(0);
            EntryHeaderGrid.ColumnDefinitions[3].Width = new GridLength(0);
            EntryHeaderGrid.ColumnDefinitions[4].Width = new GridLength(0);
        }
        else
        {
            // The reference block follows the same rule as the document block: it is visible if
            // any one of Reason, SourceInvoiceNo or SourceInvoiceDate is visible.
            TransactionEntryLiveSettings.SetHeaderFieldVisible(ReasonLabel, ReasonText, IsFieldVisible(new EntrySettings(settings), "Reason"));
            TransactionEntryLiveSettings.SetHeaderFieldVisible(SourceInvoiceLabel, SourceInvoiceNoText, IsFieldVisible(new EntrySettings(settings), "SourceInvoiceNo"));
            TransactionEntryLiveSettings.SetHeaderFieldVisible(SourceInvoiceDateLabel, SourceInvoiceDateText, IsFieldVisible(new EntrySettings(settings), "SourceInvoiceDate"));
            var refsBlockVisible = IsFieldVisible(new EntrySettings(settings), "Reason") ||
                                   IsFieldVisible(new EntrySettings(settings), "SourceInvoiceNo") ||
                                   IsFieldVisible(new EntrySettings(settings), "SourceInvoiceDate");
            RefsBlockBorder.Visibility = refsBlockVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        // --- Footer: Remarks ---
        if (!IsFieldVisible(new EntrySettings(settings), "Remarks"))
        {
            // Only the hidden case is handled. When Remarks is visible, the label and panel keep
            // whatever Visibility they already have.
            RemarksLabel.Visibility = Visibility.Collapsed;
            RemarksPanel.Visibility = Visibility.Collapsed;
        }

        // --- Footer: Levy grid columns ---
        TransactionEntryUiHelper.ApplyLevyGridSettings(LevyLinesGrid, settings.FooterFields);
        // The ?? binds before the conditional, so a missing SummaryPanel entry counts as visible.
        // The TotalsPanel check below works the same way.
        var summaryFields = settings.FooterFields.FirstOrDefault(f => f.Key == "SummaryPanel");
        SummaryPanelBorder.Visibility = summaryFields?.IsVisible ?? true ? Visibility.Visible : Visibility.Collapsed;

        var totalsField = settings.FooterFields.FirstOrDefault(f => f.Key == "TotalsPanel");
        TotalsPanelBorder.Visibility = totalsField?.IsVisible ?? true ? Visibility.Visible : Visibility.Collapsed;

        // The levy footer is rebuilt only if an earlier SetupLevyFooter already loaded levy types.
        // This re-filters the lines against the current settings.
        if (_levyTypes.Count > 0)
            SetupLevyFooter();

        // --- Apply tabindex to header fields ---
        var fieldMap = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
        {
            ["Series"] = SeriesCombo,
            ["NoteNo"] = NoteNoText,
            ["Date"] = NoteDateText,
            ["Party"] = PartyCombo,
            ["Reason"] = ReasonText,
            ["SourceInvoiceNo"] = SourceInvoiceNoText,
            ["SourceInvoiceDate"] = SourceInvoiceDateText,
            ["Remarks"] = RemarksText
        };
        // Patient fields take part in tab ordering only in retail mode. Keys are matched to header
        // settings without regard to case.
        if (_isRetailMode)
        {
            fieldMap["PatientCode"] = PatientCodeText;
            fieldMap["PatientMobile"] = PatientMobileText;
            fieldMap["PatientName"] = PatientNameText;
            fieldMap["PatientPlace"] = PatientPlaceText;
            fieldMap["PatientEmail"] = PatientEmailText;
            fieldMap["DoctorName"] = DoctorNameText;
        }
        TransactionEntryUiHelper.ApplyTabIndex(fieldMap, settings.HeaderFields);
        // The map and header settings are kept in fields for later use by other parts of this
        // class.
        _headerFieldMap = fieldMap;
        _headerFieldSettings = settings.HeaderFields;

        // Once the grid is bound, the editable keys come from its actual columns. Before binding,
        // they come from the line column settings.
        if (ItemsGrid.ItemsSource != null)
            _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(ItemsGrid, SettingsScreenKey, EntryGridSettingsKey);
        else
            _editableGridColumns = TransactionEntryUiHelper.GetEditableLineColumnKeys(settings.LineColumns);
        // When no column is editable, this fixed list is used; SetupItemsGrid applies the same
        // fallback.
        if (_editableGridColumns.Length == 0)
        {
            _editableGridColumns =
            [
                "Batch", "Expiry", "Qty", "Rate", "Disc1%", "Disc2%", "Disc4%", "GST%", "Disposition"
            ];
        }
    }

    /// <summary>
    /// Shows or hides a label and its field together. It is used for the retail patient fields,
    /// while the other fields go through TransactionEntryLiveSettings.
    /// </summary>
    private static void SetHeaderFieldVisible(TextBlock label, FrameworkElement field, bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        label.Visibility = visibility;
        field.Visibility = visibility;
    }

    /// <summary>
    /// Any exception leaves the series and party controls as they were, and the screen still opens.
    /// </summary>
    private void LoadHeaderLookups()
    {
        try
        {
            var seriesList = _salesEntryDataBridge.GetCreditNoteSeries(_isRetailMode);
            SeriesCombo.ItemsSource = seriesList;
            SeriesCombo.DisplayMemberPath = "Prefix";
            SeriesCombo.SelectedValuePath = "Id";
            // The first series is preselected. Only a new note gets a generated number; in edit
            // mode BindNoteToControls later shows the stored number.
            if (seriesList.Count >= 1)
            {
                SeriesCombo.SelectedItem = seriesList[0];
                if (!_isEditMode) GenerateNoteNumber();
            }

            // The party combo is set up for lazy loading rather than given a list here.
            TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(PartyCombo);
        }
        catch (Exception) { /* Header lookups are non-critical */ }
    }

    // === Levy / Second Discounts ===

    private void SetupLevyFooter()
    {
        // Handlers are detached from the old lines before the list is replaced, so those lines no
        // longer trigger totals recalculation.
        foreach (var l in _levyLines)
            l.PropertyChanged -= OnLevyLinePropertyChanged;

        using var master = Master();
        // Only active levy types are used, in display order.
        _levyTypes = master.LevyTypes.AsNoTracking().Where(t => t.IsActive).OrderBy(t => t.DisplayOrder).ToList();
        // The note's stored footer discount, other charges, GST on other charges, TCS/TDS and
        // adjustment seed the lines. For a new note each is 0 and the id is null.
        _levyLines = TransactionLevyFooterHelper.LoadLevyLines(master, LevyDocumentScope.Sales, null, null,
            _creditNote?.FooterDiscount ?? 0, _creditNote?.OtherCharges ?? 0, _creditNote?.OtherChargesGst ?? 0,
            _creditNote?.TcsTds ?? 0, _creditNote?.Adjustment ?? 0, _creditNote?.Id);
        // Filtering happens before binding and before handlers are attached, so hidden levy codes
        // never reach the grid.
        FilterLevyLinesBySettings();

        LevySignColumn.ItemsSource = LevyFooterUiHelper.SignOptions;
        LevyLinesGrid.ItemsSource = _levyLines;

        foreach (var l in _levyLines)
            l.PropertyChanged += OnLevyLinePropertyChanged;

        RecalculateTotals();
    }

    /// <summary>
    /// Any property change on any levy line triggers a full totals recalculation.
    /// </summary>
    private void OnLevyLinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RecalculateTotals();
    }

    /// <summary>
    /// Removes levy lines whose LevyCode matches a hidden footer field key, compared without regard
    /// to case. The LevyGrid key is excluded because it governs the grid itself, not a levy line.
    /// </summary>
    private void FilterLevyLinesBySettings()
    {
        var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
        var hiddenCodes = settings.FooterFields
            .Where(f => !f.IsVisible && f.Key != "LevyGrid")
            .Select(f => f.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The loop runs backwards so that RemoveAt does not shift indexes that are still to be
        // checked.
        for (var i = _levyLines.Count - 1; i >= 0; i--)
        {
            if (hiddenCodes.Contains(_levyLines[i].LevyCode))
                _levyLines.RemoveAt(i);
        }
    }

    private void LevyLinesGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        LevyGridEditorHelper.OnBeginningEdit(e, _levyTypes);
        // After the shared helper runs, GST% edits are cancelled on lines without GST. Rate% can
        // be edited only on lines whose amount is read-only.
        if (e.Row.Item is LevyLineViewModel line)
        {
            if (e.Column.Header?.ToString() == "GST%" && !line.GstApplicable) e.Cancel = true;
            if (e.Column.Header?.ToString() == "Rate%" && !line.IsAmountReadOnly) e.Cancel = true;
        }
    }

    private void LevyLinesGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        LevyGridEditorHelper.OnPreparingCellForEdit(e);
    }

    private void LevyLinesGrid_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Keyboard navigation is delegated to the helper, with focusing Save passed as the way out
        // of the grid.
        LevyGridEditorHelper.HandlePreviewKeyDown(LevyLinesGrid, e, Dispatcher, EditToolbar.FocusSave);
    }

    private bool IsLevyGridFocusable()
    {
        // The grid is focusable only when it is visible, enabled, a tab stop, and holds at least
        // one levy line.
        return LevyLinesGrid.Visibility == Visibility.Visible && LevyLinesGrid.IsEnabled && LevyLinesGrid.IsTabStop && _levyLines.Count > 0;
    }

    private void FocusAfterItemsGrid()
    {
        // Deferred to Input priority so it runs after the current key handling. Focus lands on the
        // first levy amount when possible, otherwise on Save.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsLevyGridFocusable() && LevyGridEditorHelper.FocusFirstAmount(LevyLinesGrid, Dispatcher)) return;
            EditToolbar.FocusSave();
        }), DispatcherPriority.Input);
    }

    private void LevyLinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits are ignored. Recalculation after a commit waits until Background
        // priority so the edited value has reached the line first.
        if (e.EditAction != DataGridEditAction.Commit) return;
        Dispatcher.BeginInvoke(new Action(RecalculateTotals), DispatcherPriority.Background);
    }

    private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isEditMode) GenerateNoteNumber();
    }

    /// <summary>
    /// Shows the number that PeekNextNumber returns for the selected series. SelectedValue is the
    /// series Id because SelectedValuePath is "Id". Any failure shows "(Auto)".
    /// </summary>
    private void GenerateNoteNumber()
    {
        try
        {
            var service = new DocumentNumberService(_databaseManager);
            var seriesId = SeriesCombo.SelectedValue as int?;
            NoteNoText.Text = service.PeekNextNumber(DocumentType.CreditNote, seriesId);
        }
        catch { NoteNoText.Text = "(Auto)"; }
    }

    private void SetInitialFocus()
    {
        TransactionEntryInitialFocusHelper.FocusHeader(
            this,
            GetVisibleHeaderFields,
            TryShowSeriesHelpForInitialFocus);
    }

    /// <summary>
    /// Series help opens at initial focus only for a new note with two or more series. With zero or
    /// one series, false is returned and normal header focus applies.
    /// </summary>
    private bool TryShowSeriesHelpForInitialFocus()
    {
        if (_isEditMode)
            return false;

        if (SeriesCombo.ItemsSource is not IList items || items.Count <= 1)
            return false;

        ShowSeriesHelp();
        return true;
    }

    private void BindNoteToControls()
    {
        // A new note gets today's date. Its number is generated only when the field is blank or
        // still shows "(Auto)", for example after an earlier failed attempt.
        if (_creditNote == null)
        {
            NoteDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            if (string.IsNullOrWhiteSpace(NoteNoText.Text) || NoteNoText.Text == "(Auto)")
                GenerateNoteNumber();
            return;
        }

        NoteNoText.Text = _creditNote.NoteNo;
        NoteDateText.Text = DateEntryService.ToDisplayString(_creditNote.NoteDate);
        using (var master = Master())
        {
            TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, _creditNote.PartyId);
        }
        ReasonText.Text = _creditNote.Reason;
        RemarksText.Text = _creditNote.Remarks ?? "";
        // The linked invoice id is kept in a field, separate from the note, and is used below to
        // fill the source invoice fields.
        _linkedSalesInvoiceId = _creditNote.LinkedSalesInvoiceId;
        if (_isRetailMode)
        {
            _selectedRetailPatientId = _creditNote.RetailPatientId;
            _selectedRetailDoctorId = _creditNote.RetailDoctorId;
            PatientCodeText.Text = _creditNote.PatientCode ?? "";
            PatientNameText.Text = _creditNote.PatientName ?? "";
            PatientMobileText.Text = _creditNote.PatientMobile ?? "";
            PatientEmailText.Text = _creditNote.PatientEmail ?? "";
            PatientPlaceText.Text = _creditNote.PatientPlace ?? "";
            DoctorNameText.Text = _creditNote.DoctorName ?? "";
            RetailBillTypeText.Text = _creditNote.BillType.ToString();
        }
        // The source invoice number and date are read from the year database. If no invoice with
        // that id exists, both fields keep their current text.
        if (_linkedSalesInvoiceId.HasValue)
        {
            using var year = Year();
            var si = year.SalesInvoices.AsNoTracking().FirstOrDefault(s => s.Id == _linkedSalesInvoiceId.Value);
            if (si != null)
            {
                SourceInvoiceNoText.Text = si.InvoiceNo;
                SourceInvoiceDateText.Text = DateEntryService.ToDisplayString(si.InvoiceDate);
            }
        }
        UpdatePartyInfoDisplay();

        // Suppression stops TaxApplicableCheck_Changed from running ApplyTaxTick while the stored
        // value is set programmatically, so the saved line GST rates stay as loaded.
        _suppressTaxTick = true;
        TaxApplicableCheck.IsChecked = _creditNote.TaxApplicable;
        _suppressTaxTick = false;
        RecalculateTotals();
    }

    private void TaxApplicableCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Tick changes are ignored while suppressed or before the items grid has built its line
        // collection.
        if (_suppressTaxTick || _itemViewModels == null) return;
        ApplyTaxTick(TaxApplicableCheck.IsChecked == true);
    }

    /// <summary>
    /// When taxed, a line gets its cached rate if that is above 0. Failing that, a line whose rate
    /// is 0 or less gets its product's tax rate. With a cache of 18, a line currently at 5 becomes
    /// 18; a line at 0 with no cache and a product rate of 12 becomes 12. Either way every line is
    /// recalculated, then the totals.
    /// </summary>
    private void ApplyTaxTick(bool taxed)
    {
        if (_itemViewModels == null) return;
        var taxByProductId = new Dictionary<int, decimal>();
        if (taxed)
        {
            // Only products on lines that have no rate and no cached rate are queried, each id
            // once, in one query.
            var missing = _itemViewModels
                .Where(line => line.ProductId > 0 && line.GstRate <= 0 && !_cachedGstRates.ContainsKey(line))
                .Select(line => line.ProductId)
                .Distinct()
                .ToList();
            if (missing.Count > 0)
            {
                using var master = Master();
                // A product without a tax record maps to rate 0.
                taxByProductId = master.Products.AsNoTracking().Include(product => product.Tax)
                    .Where(product => missing.Contains(product.Id))
                    .ToDictionary(product => product.Id, product => product.Tax?.Rate ?? 0);
            }
        }

        foreach (var l in _itemViewModels)
        {
            if (taxed)
            {
                if (_cachedGstRates.TryGetValue(l, out var cachedRate) && cachedRate > 0)
                    l.GstRate = cachedRate;
                else if (l.GstRate <= 0 && taxByProductId.TryGetValue(l.ProductId, out var productRate))
                    l.GstRate = productRate;
            }
            RecalculateLine(l);
        }
        RecalculateTotals();
    }

    // ==================== ITEMS GRID ====================

    private void SetupItemsGrid()
    {
        _itemViewModels = new ObservableCollection<SalesReturnItemViewModel>();

        if (_creditNote?.Items != null && _creditNote.Items.Count > 0)
        {
            // Preload all products in batch to avoid N+1 queries
            var productIds = _creditNote.Items.Select(i => i.ProductId).Distinct().ToList();
            // Names and no-discount flags are loaded once for all distinct product ids, then
            // looked up per line. A product with no name found shows an empty string.
            var productInfo = LoadProductNames(productIds);
            var schemeExcludedByProductId = LoadNoDiscountFlags(productIds);

            int serial = 1;
            foreach (var item in _creditNote.Items)
            {
                // Stored amounts (discount, taxable, GST, net) are copied as saved, not
                // recalculated. The conversion factor is normalized before use.
                var lineViewModel = new SalesReturnItemViewModel
                {
                    SerialNo = serial++,
                    ProductId = item.ProductId,
                    ProductName = productInfo.GetValueOrDefault(item.ProductId, string.Empty),
                    BatchNo = item.BatchNo ?? string.Empty,
                    ExpiryDate = item.ExpiryDate,
                    ExpiryText = ExpiryDateService.ToDisplayString(item.ExpiryDate),
                    ReturnQty = item.Qty,
                    FreeQty = item.FreeQty,
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                    Rate = item.Rate,
                    NoDiscount = schemeExcludedByProductId.GetValueOrDefault(item.ProductId),
                    Disc1 = item.Discount1,
                    Disc2 = item.Discount2,
                    SchemeSaleQty = item.SchemeQty,
                    SchemeFreeQty = item.SchemeFreeQty,
                    GstRate = item.GSTRate,
                    DiscountAmount = item.Discount,
                    TaxableAmount = item.Amount,
                    GstAmount = item.GSTAmount,
                    NetAmount = item.NetAmount,
                    Disposition = item.ReturnDisposition,
                    SourceSalesInvoiceId = item.SourceSalesInvoiceId,
                    SourceSalesInvoiceItemId = item.SourceSalesInvoiceItemId,
                    SourceItemId = item.SourceItemId,
                    SourceDocumentId = item.SourceDocumentId,
                    SourceChallanNo = item.SourceChallanNo,
                    SourceChallanDate = item.SourceChallanDate,
                    Mrp = item.Mrp
                };
                // Retail lines need their conversion synced, as the next step after the line is
                // built.
                if (_isRetailMode)
                    SyncRetailReturnConversion(lineViewModel);
                // Handlers are attached here because the CollectionChanged subscription, which
                // attaches them for new items, is added only after this loop.
                lineViewModel.PropertyChanged += OnLinePropertyChanged;
                _itemViewModels.Add(lineViewModel);
            }
            // Runs once after all lines exist, using the whole note.
            RebuildPrefilledConversionFromNote(_creditNote);
        }
        else
        {
            // A new note starts with one blank row.
            AddNewItemRow();
        }

        ItemsGrid.ItemsSource = _itemViewModels;
        // The editable keys are rebuilt from the now-bound grid, with the same fallback list as
        // ApplyEntrySettings.
        _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(ItemsGrid, SettingsScreenKey, EntryGridSettingsKey);
        if (_editableGridColumns.Length == 0)
        {
            _editableGridColumns =
            [
                "Batch", "Expiry", "Qty", "Rate", "Disc1%", "Disc2%", "Disc4%", "GST%", "Disposition"
            ];
        }

        // When the tax tick is off, every line is recalculated through ApplyTaxTick(false) so
        // amounts match the untaxed state.
        if (!(TaxApplicableCheck.IsChecked ?? false))
            ApplyTaxTick(false);

        // Each add or remove recalculates totals and renumbers lines. Newly added lines get the
        // property handler.
        _itemViewModels.CollectionChanged += (_, e) =>
        {
            RecalculateTotals();
            UpdateSerialNumbers();
            if (e.NewItems != null)
                foreach (SalesReturnItemViewModel item in e.NewItems)
                    item.PropertyChanged += OnLinePropertyChanged;
        };

        // Changing the selection or current cell refreshes the footer summary and notifies the
        // history host, if one is set.
        ItemsGrid.SelectionChanged += (_, _) =>
        {
            RefreshFooterSummary();
            _historyHost?.OnGridLineFocus();
        };
        ItemsGrid.CurrentCellChanged += (_, _) =>
        {
            RefreshFooterSummary();
            _historyHost?.OnGridLineFocus();
        };
        // The refresh is deferred to Background priority so it runs after the focus change
        // settles.
        ItemsGrid.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(new Action(RefreshFooterSummary), DispatcherPriority.Background);

        UpdateSerialNumbers();
        RecalculateTotals();
    }

    private void UpdateSerialNumbers()
    {
        if (_itemViewModels == null) return;
        for (int i = 0; i < _itemViewModels.Count; i++)
            _itemViewModels[i].SerialNo = i + 1;

        int itemCount = _itemViewModels.Count(i => i.ProductId > 0 && i.ReturnQty > 0);
        ItemCountText.Text = $"Items: {itemCount}";
        HeaderItemCountText.Text = itemCount.ToString();
    }
}
