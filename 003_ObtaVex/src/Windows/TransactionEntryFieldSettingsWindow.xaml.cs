/*
 * Lets a user pick a transaction entry screen and edit its stored entry settings: header, line and
 * footer field grids, save behaviour, prompts, retail options, retail payment slots, history panel
 * preferences and purchase margin preview preferences. The constructor fills the combo boxes and
 * loads everything for the default screen, and each change in ScreenCombo reloads the per-screen
 * parts into the `_settings` object and the bound collections. Save_Click copies the grid and
 * control values back into that same `_settings` object and persists it. It then mirrors retail
 * payment slots onto the retail return screen, re-reads the slots, and saves history and margin
 * preferences through their own services.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObtaVex.Windows;

public partial class TransactionEntryFieldSettingsWindow : Window
{
    /// <summary>
    /// Key of the screen being edited; it starts as the same value ScreenCombo is set to in the
    /// constructor, and every per-screen load and save uses it.
    /// </summary>
    private string _screenKey = "SalesInvoice";
    /// <summary>
    /// Settings object for the current screen, replaced on each screen load; Save_Click changes
    /// this instance in place and then persists it.
    /// </summary>
    private TransactionEntrySettings _settings = new();
    /// <summary>
    /// Grid-bound copies of the field settings, rebuilt by each LoadScreenSettings call; edits stay
    /// here until Save_Click writes them back by field key.
    /// </summary>
    private ObservableCollection<FieldSettingViewModel> _headerFields = new();
    private ObservableCollection<FieldSettingViewModel> _lineFields = new();
    private ObservableCollection<FieldSettingViewModel> _footerFields = new();
    /// <summary>
    /// Rows for the payment slot grid, where a PartyId of 0 stands for "no ledger" and becomes null
    /// again on save.
    /// </summary>
    private ObservableCollection<RetailPaymentSlotViewModel> _retailPaymentSlots = new();

    /// <summary>
    /// Ledger choice for a payment slot; Id 0 is the "(Select ledger)" placeholder that
    /// LoadLedgerOptions puts first.
    /// </summary>
    public sealed class LedgerOption
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
    }

    /// <summary>
    /// Public because the window is its own DataContext, so bindings can resolve this list by name.
    /// </summary>
    public IReadOnlyList<LedgerOption> LedgerOptions { get; private set; } = Array.Empty<LedgerOption>();

    /// <summary>
    /// Item sources are set before any load method runs, so the SelectedValue assignments in those
    /// methods have items to match; LoadRetailDoctors in particular runs before LoadScreenSettings
    /// sets the default doctor.
    /// </summary>
    public TransactionEntryFieldSettingsWindow()
    {
        InitializeComponent();
        DataContext = this;
        // SelectedValuePath "Value" makes SelectedValue the enum itself, which Save_Click
        // pattern-matches on.
        SaveF10BehaviourCombo.ItemsSource = new[]
        {
            new { Value = TransactionSaveF10Behaviour.SaveAndNew, Label = "Save and New" },
            new { Value = TransactionSaveF10Behaviour.SaveAndClose, Label = "Save and Close (return to list)" },
            new { Value = TransactionSaveF10Behaviour.SavePrintAndNew, Label = "Save, Print and New" },
            new { Value = TransactionSaveF10Behaviour.SavePrintExportAndNew, Label = "Save, Print & Export and New" },
            new { Value = TransactionSaveF10Behaviour.SavePrintEmailAndNew, Label = "Save, Print & Email and New" }
        };
        SaveF10BehaviourCombo.DisplayMemberPath = "Label";
        SaveF10BehaviourCombo.SelectedValuePath = "Value";
        HistoryDisplayModeCombo.ItemsSource = new[]
        {
            new { Value = TransactionEntryHistoryDisplayMode.Collapsible, Label = "Collapsible (F6 toggle)" },
            new { Value = TransactionEntryHistoryDisplayMode.AlwaysOn, Label = "Always on" }
        };
        HistoryDisplayModeCombo.DisplayMemberPath = "Label";
        HistoryDisplayModeCombo.SelectedValuePath = "Value";
        RetailerGstAssumptionCombo.ItemsSource = GstStatusOptions.All;
        RetailerGstAssumptionCombo.DisplayMemberPath = "Label";
        RetailerGstAssumptionCombo.SelectedValuePath = "Value";
        MrpTaxTreatmentCombo.ItemsSource = new[]
        {
            new { Value = MrpTaxTreatment.Inclusive, Label = "MRP is GST inclusive" },
            new { Value = MrpTaxTreatment.Exclusive, Label = "MRP is GST exclusive" }
        };
        MrpTaxTreatmentCombo.DisplayMemberPath = "Label";
        MrpTaxTreatmentCombo.SelectedValuePath = "Value";
        // Lists every registered screen by key, so SelectedValue is the string key that
        // ScreenCombo_SelectionChanged reads.
        ScreenCombo.ItemsSource = TransactionEntryScreenRegistry.All
            .Select(s => new { Key = s.Key, Label = s.Label })
            .ToList();
        ScreenCombo.DisplayMemberPath = "Label";
        ScreenCombo.SelectedValuePath = "Key";
        ScreenCombo.SelectedValue = _screenKey;
        LoadRetailDoctors();
        LoadLedgerOptions();
        LoadScreenSettings();
        LoadHistoryPreferences();
        LoadPurchaseMarginPreferences();
    }

    private void ScreenCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a cleared selection, so the previous screen's data stays loaded.
        if (ScreenCombo.SelectedValue is not string key) return;
        _screenKey = key;
        LoadScreenSettings();
        // Only per-screen data is reloaded here; purchase margin preferences are shared and were
        // loaded once in the constructor.
        LoadHistoryPreferences();
    }

    private void LoadScreenSettings()
    {
        TransactionEntrySettingsService.Reload(_screenKey);
        _settings = TransactionEntrySettingsService.GetSettings(_screenKey);

        // Header and line fields are limited to the keys the catalog allows for this screen;
        // fields left out stay in `_settings` unchanged and keep their stored values on save.
        var applicableHeaders = TransactionEntryFieldCatalog.GetApplicableHeaderKeys(_screenKey);
        var applicableLines = TransactionEntryFieldCatalog.GetApplicableLineColumnKeys(_screenKey);

        _headerFields = new ObservableCollection<FieldSettingViewModel>(
            _settings.HeaderFields
                .Where(f => applicableHeaders.Contains(f.Key))
                .OrderBy(f => f.TabOrder)
                .Select(ToViewModel));

        _lineFields = new ObservableCollection<FieldSettingViewModel>(
            _settings.LineColumns
                .Where(f => applicableLines.Contains(f.Key))
                .OrderBy(f => f.TabOrder)
                .Select(ToViewModel));

        // Footer fields are shown unfiltered, ordered by their stored tab order like the other two
        // grids.
        _footerFields = new ObservableCollection<FieldSettingViewModel>(
            _settings.FooterFields
                .OrderBy(f => f.TabOrder)
                .Select(ToViewModel));

        HeaderFieldsGrid.ItemsSource = _headerFields;
        LineColumnsGrid.ItemsSource = _lineFields;
        FooterFieldsGrid.ItemsSource = _footerFields;
        AutoFullSchemeCheckBox.IsChecked = _settings.AutoFullSchemeEnabled;
        SaveF10BehaviourCombo.SelectedValue = _settings.SaveF10Behaviour;
        PromptAdjustPendingCreditNotesCheck.IsChecked = _settings.PromptAdjustPendingCreditNotes;
        PromptAdjustPendingDebitNotesCheck.IsChecked = _settings.PromptAdjustPendingDebitNotes;
        PromptSettlePurchaseReturnChallanClaimsCheck.IsChecked = _settings.PromptSettlePurchaseReturnChallanClaims;
        RetailPatientCodeAutoCheck.IsChecked = _settings.RetailPatientCodeAuto;
        RetailPatientAutoHelpCheck.IsChecked = _settings.RetailPatientAutoHelp;
        RetailDoctorAutoHelpCheck.IsChecked = _settings.RetailDoctorAutoHelp;
        // A null DefaultRetailDoctorId matches no item, so the combo shows no selection.
        DefaultRetailDoctorCombo.SelectedValue = _settings.DefaultRetailDoctorId;
        LoadRetailPaymentSlots();
        UpdateTabVisibilityForScreen();
    }

    /// <summary>
    /// Slots are normalized before display, and a null PartyId becomes 0 so the row matches the
    /// "(Select ledger)" entry.
    /// </summary>
    private void LoadRetailPaymentSlots()
    {
        var normalized = RetailPaymentAllocationHelper.NormalizeSlots(_settings.RetailPaymentSlots);
        _retailPaymentSlots = new ObservableCollection<RetailPaymentSlotViewModel>(
            normalized.Select(s => new RetailPaymentSlotViewModel
            {
                DisplayOrder = s.DisplayOrder,
                IsActive = s.IsActive,
                Label = s.Label,
                PartyId = s.PartyId ?? 0,
                IsPendingSlot = s.IsPendingSlot
            }));
        RetailPaymentSlotsGrid.ItemsSource = _retailPaymentSlots;
        RetailPaymentModesEnabledCheck.IsChecked = _settings.RetailPaymentModesEnabled;
        // The grid can be edited only while payment modes are on; the check box handler keeps this
        // in step afterwards.
        RetailPaymentSlotsGrid.IsEnabled = _settings.RetailPaymentModesEnabled;
    }

    private void RetailPaymentModesEnabledCheck_Changed(object sender, RoutedEventArgs e)
    {
        RetailPaymentSlotsGrid.IsEnabled = RetailPaymentModesEnabledCheck.IsChecked == true;
    }

    /// <summary>
    /// Active parties ordered by name, with the Id 0 placeholder inserted first; if anything
    /// throws, the list holds only the placeholder.
    /// </summary>
    private void LoadLedgerOptions()
    {
        try
        {
            var db = App.Services.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
            using var ctx = db.GetMasterContext();
            var items = ctx.Parties
                .AsNoTracking()
                .Where(p => p.IsActive)
                .OrderBy(p => p.Name)
                .Select(p => new LedgerOption { Id = p.Id, Name = p.Name })
                .ToList();
            items.Insert(0, new LedgerOption { Id = 0, Name = "(Select ledger)" });
            LedgerOptions = items;
        }
        catch
        {
            LedgerOptions = new[] { new LedgerOption { Id = 0, Name = "(Select ledger)" } };
        }
    }

    /// <summary>
    /// Shows or hides tabs and prompts for the current screen, using the screen key for retail and
    /// note prompts and the resolved profile for margin and history. For example "PurchaseInvoice"
    /// shows all three note and claim prompts, while "SalesInvoice" shows only the credit-note
    /// prompt.
    /// </summary>
    private void UpdateTabVisibilityForScreen()
    {
        var isRetailInvoice = string.Equals(_screenKey, "RetailSalesInvoice", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(_screenKey, "RetailSalesReturn", StringComparison.OrdinalIgnoreCase);
        var profile = TransactionEntryScreenRegistry.ResolveProfile(_screenKey);
        // Range patterns depend on the declaration order of TransactionEntryProfile values: every
        // profile declared from PurchaseInvoice to PurchaseOrder counts as a purchase screen.
        var showMarginPreview = profile is >= TransactionEntryProfile.PurchaseInvoice
            and <= TransactionEntryProfile.PurchaseOrder;
        var showPartyOrderHistory = isRetailInvoice
            || profile is >= TransactionEntryProfile.SalesInvoice and <= TransactionEntryProfile.SalesQuotation;

        RetailSettingsTab.Visibility = isRetailInvoice ? Visibility.Visible : Visibility.Collapsed;
        PurchaseMarginTab.Visibility = showMarginPreview ? Visibility.Visible : Visibility.Collapsed;
        // Retail screens turn on showPartyOrderHistory but still hide these options; for them it
        // only affects the scheme tab below.
        PartyOrderHistoryOptions.Visibility = showPartyOrderHistory && !isRetailInvoice ? Visibility.Visible : Visibility.Collapsed;
        SchemeTab.Visibility = showPartyOrderHistory || showMarginPreview ? Visibility.Visible : Visibility.Collapsed;

        var showAdjustPending = string.Equals(_screenKey, "SalesInvoice", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(_screenKey, "RetailSalesInvoice", StringComparison.OrdinalIgnoreCase);
        var showAdjustPendingDebit = string.Equals(_screenKey, "PurchaseInvoice", StringComparison.OrdinalIgnoreCase);
        // The credit-note prompt is also shown for PurchaseInvoice, together with the debit-note
        // and challan prompts.
        PromptAdjustPendingCreditNotesCheck.Visibility =
            showAdjustPending || showAdjustPendingDebit ? Visibility.Visible : Visibility.Collapsed;
        PromptAdjustPendingDebitNotesCheck.Visibility =
            showAdjustPendingDebit ? Visibility.Visible : Visibility.Collapsed;
        PromptSettlePurchaseReturnChallanClaimsCheck.Visibility =
            showAdjustPendingDebit ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Same pattern as LoadLedgerOptions: active doctors by name, an Id 0 "(None)" entry first, and
    /// only that entry if loading fails.
    /// </summary>
    private void LoadRetailDoctors()
    {
        try
        {
            var db = App.Services.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
            using var ctx = db.GetMasterContext();
            var items = ctx.RetailDoctors.AsNoTracking()
                .Where(d => d.IsActive)
                .OrderBy(d => d.Name)
                .Select(d => new RetailDoctorOption { Id = d.Id, Name = d.Name })
                .ToList();
            items.Insert(0, new RetailDoctorOption { Id = 0, Name = "(None)" });
            DefaultRetailDoctorCombo.ItemsSource = items;
        }
        catch
        {
            DefaultRetailDoctorCombo.ItemsSource = new[] { new RetailDoctorOption { Id = 0, Name = "(None)" } };
        }
    }

    private sealed class RetailDoctorOption
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
    }

    /// <summary>
    /// The field's Label is copied into FieldName, which ApplyGridToSettings writes back as the
    /// label when it is not blank.
    /// </summary>
    private static FieldSettingViewModel ToViewModel(EntryFieldSetting field) => new()
    {
        FieldKey = field.Key,
        FieldName = field.Label,
        IsVisible = field.IsVisible,
        Width = field.Width,
        TabOrder = field.TabOrder,
        TabStop = field.TabStop
    };

    /// <summary>
    /// "N0" can add group separators (1200 shows as "1,200" in en-US); double.TryParse with default
    /// styles accepts thousands separators, so Save_Click reads such text back as 1200.
    /// </summary>
    private void LoadHistoryPreferences()
    {
        var hist = TransactionEntryHistoryPreferencesService.Get(_screenKey);
        HistoryDisplayModeCombo.SelectedValue = hist.DisplayMode;
        HistoryPanelHeightText.Text = hist.PanelHeight.ToString("N0");
        ItemHistoryYearsText.Text = hist.ItemHistoryYears.ToString();
        PartyOrderPanelAutoOnCheck.IsChecked = hist.PartyOrderPanelAutoOn;
        PartyOrderPanelWidthText.Text = hist.PartyOrderPanelWidth.ToString("N0");
    }

    private void LoadPurchaseMarginPreferences()
    {
        var s = PurchaseMarginPreviewSettingsService.Get();
        RetailerGstAssumptionCombo.SelectedValue = s.RetailerGstAssumption;
        MrpTaxTreatmentCombo.SelectedValue = s.MrpTaxTreatment;
        RetailerPtrDiscountText.Text = s.RetailerPtrDiscountPercent.ToString("N2");
        ShowBothRetailerSchemesCheck.IsChecked = s.ShowBothRetailerSchemes;
    }

    /// <summary>
    /// Pending cell edits are committed before anything is read, so a value still being typed
    /// reaches the view models.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        CommitSettingsGridEdits();
        ApplyGridToSettings(_headerFields, _settings.HeaderFields);
        ApplyGridToSettings(_lineFields, _settings.LineColumns);
        // Runs after the line grid is copied, so whatever it sets on line columns takes precedence
        // over grid edits.
        InventoryLabelSettings.ApplyToLineColumns(_settings.LineColumns);
        ApplyGridToSettings(_footerFields, _settings.FooterFields);
        _settings.AutoFullSchemeEnabled = AutoFullSchemeCheckBox.IsChecked == true;
        // With nothing selected, the previously stored F10 behaviour is kept.
        if (SaveF10BehaviourCombo.SelectedValue is TransactionSaveF10Behaviour saveMode)
            _settings.SaveF10Behaviour = saveMode;
        _settings.PromptAdjustPendingCreditNotes = PromptAdjustPendingCreditNotesCheck.IsChecked == true;
        _settings.PromptAdjustPendingDebitNotes = PromptAdjustPendingDebitNotesCheck.IsChecked == true;
        _settings.PromptSettlePurchaseReturnChallanClaims = PromptSettlePurchaseReturnChallanClaimsCheck.IsChecked == true;
        _settings.RetailPatientCodeAuto = RetailPatientCodeAutoCheck.IsChecked == true;
        _settings.RetailPatientAutoHelp = RetailPatientAutoHelpCheck.IsChecked == true;
        _settings.RetailDoctorAutoHelp = RetailDoctorAutoHelpCheck.IsChecked == true;
        // The "(None)" entry (Id 0) and an empty selection both store null.
        _settings.DefaultRetailDoctorId = DefaultRetailDoctorCombo.SelectedValue is int did && did > 0 ? did : null;
        _settings.RetailPaymentModesEnabled = RetailPaymentModesEnabledCheck.IsChecked == true;
        // The slot grid is committed here, just before its rows are turned into settings.
        RetailPaymentSlotsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Labels are trimmed, and PartyId 0 becomes null, so an unset ledger is stored as no
        // ledger before normalizing.
        _settings.RetailPaymentSlots = _retailPaymentSlots
            .Select(s => new RetailPaymentSlotSetting
            {
                DisplayOrder = s.DisplayOrder,
                IsActive = s.IsActive,
                Label = s.Label?.Trim() ?? string.Empty,
                PartyId = s.PartyId <= 0 ? null : s.PartyId,
                IsPendingSlot = s.IsPendingSlot
            })
            .ToList();
        _settings.RetailPaymentSlots = RetailPaymentAllocationHelper.NormalizeSlots(_settings.RetailPaymentSlots);
        // With payment modes on, the cash account's party id is passed for both ledger arguments
        // of ApplyDefaultLedgers.
        if (_settings.RetailPaymentModesEnabled)
        {
            try
            {
                var systemLedgers = App.Services.GetRequiredService<ObtaVex.Services.ISystemLedgerAccountService>();
                var cashPartyId = systemLedgers.GetPartyId(SystemLedgerRole.CashAccount);
                RetailPaymentAllocationHelper.ApplyDefaultLedgers(_settings.RetailPaymentSlots, cashPartyId, cashPartyId);
            }
            catch
            {
            }
        }

        TransactionEntrySettingsService.SaveSettings(_screenKey, _settings);
        // Saving the retail invoice also copies its payment mode flag and slots onto the retail
        // return settings, building new slot objects so the two screens never hold the same
        // instances.
        if (string.Equals(_screenKey, "RetailSalesInvoice", StringComparison.OrdinalIgnoreCase))
        {
            var returnSettings = TransactionEntrySettingsService.GetSettings("RetailSalesReturn");
            returnSettings.RetailPaymentModesEnabled = _settings.RetailPaymentModesEnabled;
            returnSettings.RetailPaymentSlots = RetailPaymentAllocationHelper.NormalizeSlots(_settings.RetailPaymentSlots
                .Select(s => new RetailPaymentSlotSetting
                {
                    Label = s.Label,
                    PartyId = s.PartyId,
                    IsActive = s.IsActive,
                    IsPendingSlot = s.IsPendingSlot,
                    DisplayOrder = s.DisplayOrder
                })
                .ToList());
            TransactionEntrySettingsService.SaveSettings("RetailSalesReturn", returnSettings);
        }

        // Re-reads the saved settings and rebinds the slot grid, so the user sees the normalized
        // slots with default ledgers filled in.
        TransactionEntrySettingsService.Reload(_screenKey);
        LoadRetailPaymentSlots();
        // The whole history block, including width and years, is skipped unless a mode is selected
        // and the height parses to at least 80.
        if (HistoryDisplayModeCombo.SelectedValue is TransactionEntryHistoryDisplayMode mode
            && double.TryParse(HistoryPanelHeightText.Text, out var height)
            && height >= 80)
        {
            var hist = TransactionEntryHistoryPreferencesService.Get(_screenKey);
            hist.DisplayMode = mode;
            // The cast truncates, so "120.7" is stored as 120.
            hist.PanelHeight = (int)height;
            // Always-on mode also marks the panel expanded.
            if (mode == TransactionEntryHistoryDisplayMode.AlwaysOn)
                hist.Expanded = true;
            hist.PartyOrderPanelAutoOn = PartyOrderPanelAutoOnCheck.IsChecked == true;
            // A width under 280 or unparsable text keeps the stored width.
            if (double.TryParse(PartyOrderPanelWidthText.Text, out var partyW) && partyW >= 280)
                hist.PartyOrderPanelWidth = (int)partyW;
            // Years are capped at 10 and default to 3 when the text is not a positive integer:
            // "15" gives 10, "0" or "abc" gives 3.
            if (int.TryParse(ItemHistoryYearsText.Text, out var histYears) && histYears > 0)
                hist.ItemHistoryYears = histYears > 10 ? 10 : histYears;
            else
                hist.ItemHistoryYears = 3;
            TransactionEntryHistoryPreferencesService.Save(_screenKey, hist);
        }

        // Margin preferences are shared rather than per screen, and are saved only when both
        // combos have a value and the discount text parses.
        if (RetailerGstAssumptionCombo.SelectedValue is GstStatus rGst
            && MrpTaxTreatmentCombo.SelectedValue is MrpTaxTreatment mrpTax
            && decimal.TryParse(RetailerPtrDiscountText.Text, out var rPtr))
        {
            var margin = PurchaseMarginPreviewSettingsService.Get();
            margin.RetailerGstAssumption = rGst;
            margin.MrpTaxTreatment = mrpTax;
            // Clamps the discount to 0–100: "-5" stores 0 and "150" stores 100.
            margin.RetailerPtrDiscountPercent = rPtr < 0 ? 0 : rPtr > 100 ? 100 : rPtr;
            margin.ShowBothRetailerSchemes = ShowBothRetailerSchemesCheck.IsChecked == true;
            PurchaseMarginPreviewSettingsService.Save(margin);
        }

        MessageBox.Show($"Settings saved for '{_screenKey}' only.\n\nHeader, Line Columns, Footer/Levies, History, Scheme, and Save (F10) are per entry type.\nPurchase Margin (when shown) is shared across purchase screens.\nBatch heading and Expiry visibility follow firm Settings → Billing (Inventory labels).\nOther Column Headings may be renamed; Catalog Key stays fixed so Enter navigation keeps working.",
            "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Matches rows to settings by field key; a row with no matching key is ignored, and a blank
    /// name leaves the stored label unchanged.
    /// </summary>
    private static void ApplyGridToSettings(ObservableCollection<FieldSettingViewModel> grid,
        List<EntryFieldSetting> target)
    {
        foreach (var vm in grid)
        {
            var setting = target.FirstOrDefault(f => f.Key == vm.FieldKey);
            if (setting != null)
            {
                setting.IsVisible = vm.IsVisible;
                setting.Width = vm.Width;
                setting.TabOrder = vm.TabOrder;
                setting.TabStop = vm.TabStop;
                if (!string.IsNullOrWhiteSpace(vm.FieldName))
                    setting.Label = vm.FieldName.Trim();
            }
        }
    }

    /// <summary>
    /// Commits the row being edited in each field grid so its values reach the bound view models.
    /// </summary>
    private void CommitSettingsGridEdits()
    {
        HeaderFieldsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        LineColumnsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        FooterFieldsGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Editable row for one payment slot, turned back into a RetailPaymentSlotSetting on save.
    /// </summary>
    private sealed class RetailPaymentSlotViewModel
    {
        public int DisplayOrder { get; set; }
        public string Label { get; set; } = string.Empty;
        public int PartyId { get; set; }
        public bool IsActive { get; set; }
        public bool IsPendingSlot { get; set; }
    }
}
