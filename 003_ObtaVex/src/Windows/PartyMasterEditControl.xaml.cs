/*
 * Edits one party record inside an MDI child window. The constructor fills the lookup combos from
 * the shared MasterDbContext, and LoadParty then either clears the form for a new entry or copies
 * an existing Party into it. The selected account group decides, through
 * UpdateTradingFieldsVisibility, which rows of the General-tab grid are shown and which defaults
 * are applied. Saving runs ValidateForm, copies the controls back into the entity in
 * GetPartyFromForm, and commits the party together with any edited product sale rates in one
 * database transaction. GSTIN verification and the master selection windows only change what is on
 * screen; nothing is stored until Save runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    /// <summary>
    /// UserControl version of Party Master for embedding in MDIChildWindow
    /// </summary>
    public partial class PartyMasterEditControl : UserControl
    {
        /// <summary>
        /// The record being edited, or null while a new party is entered. In edit mode
        /// GetPartyFromForm writes straight into this instance. After a new party is saved, it
        /// holds the added entity. A failed first save sets it back to null.
        /// </summary>
        private ObtaVex.Models.Party? _party;
        /// <summary>
        /// The shared context, which may be null. When it is null, no services are created, the
        /// lookup lists stay empty, duplicate checks are skipped and ExecuteSave writes nothing.
        /// </summary>
        private MasterDbContext? _context;
        /// <summary>
        /// Chooses between Update and Add in ExecuteSave and lets ValidateForm leave the party's
        /// own row out of the duplicate checks. It also stops UpdateTradingFieldsVisibility and the
        /// print-name handlers from overwriting values that were loaded from the record.
        /// </summary>
        private bool _isEditMode;
        /// <summary>
        /// Created in InitializeServices only when a context exists. SaleRates_Click creates one on
        /// demand if it is still null. The help actions and browse buttons return early without it.
        /// </summary>
        private MasterSelectionService? _selectionService;
        private ThemeService? _themeService;
        /// <summary>
        /// Used only by the new-party branch of LoadParty, to put a generated code into
        /// CodeTextBox.
        /// </summary>
        private AutoCodeService? _autoCodeService;
        /// <summary>
        /// Passed to MasterSaveReturnHelper after a successful save, together with the id callback
        /// and the saved party's Id.
        /// </summary>
        private Action? _onSaveCallback;
        private Action<int>? _onSavedWithIdCallback;
        /// <summary>
        /// Invoked after CloseChildWindow when the user confirms closing through Cancel or Escape.
        /// It is not called after a save.
        /// </summary>
        private Action? _onCloseCallback;
        /// <summary>
        /// Time of the last lookup reload. It starts at MinValue, so the first activation always
        /// reloads. RefreshLookupData skips any activation that comes within 500 ms of this time.
        /// </summary>
        private DateTime _lastLookupRefresh = DateTime.MinValue;
        /// <summary>
        /// Account group Code to preselect for a new party. LoadParty matches it against the loaded
        /// items, ignoring case. If nothing matches, the account head is left empty.
        /// </summary>
        private readonly string? _preferredAccountGroupCode;
        /// <summary>
        /// The window whose Activated and Closed events are subscribed. It is kept so the same
        /// handlers can be removed from the same instance, and so a move to another window is
        /// noticed in AttachWindowHandlers.
        /// </summary>
        private Window? _parentWindow;
        /// <summary>
        /// True once the print name counts as the user's own. In new-party mode this stops
        /// NameTextBox_TextChanged from copying Name into PrintName until the print name is cleared
        /// again.
        /// </summary>
        private bool _isPrintNameManuallyEdited;
        private const string ScreenKey = "PartyMaster";
        /// <summary>
        /// Product sale rate rows edited in PartyProductSaleRateWindow. It stays null until that
        /// window is first opened, and only ExecuteSave writes these rows to the database.
        /// </summary>
        private List<PartyProductSaleRateDraft>? _saleRateDrafts;
        /// <summary>
        /// Set once the drafts have been read, from the database for a saved party or as an empty
        /// list. Reopening the window then keeps unsaved edits instead of reading the database
        /// again.
        /// </summary>
        private bool _saleRatesLoaded;
        /// <summary>
        /// Set only when the sale-rate window is accepted. ExecuteSave replaces the stored rates
        /// only while this is true, and clears it after they are written.
        /// </summary>
        private bool _saleRatesDirty;

        public ObtaVex.Models.Party? Party => _party;
        /// <summary>
        /// Set to true only after the transaction in ExecuteSave commits. Only ResetForNewEntry
        /// sets it back to false.
        /// </summary>
        public bool IsSaved { get; private set; }

        /// <summary>
        /// The constructor stores its arguments, then runs setup in a fixed order.
        /// InitializeServices comes first because LoadParty needs _autoCodeService to propose a
        /// code. LoadComboBoxes comes next because selecting ids, and finding the preferred account
        /// group, needs the item lists to be filled. LoadParty runs last.
        /// </summary>
        public PartyMasterEditControl(ObtaVex.Models.Party? party, MasterDbContext? context, bool isEditMode, Action? onSaveCallback = null, Action? onCloseCallback = null, Action<int>? onSavedWithId = null, string? preferredAccountGroupCode = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);

            // The Envelope button is added in code. Its handler only prints for a party that
            // already has a database Id.
            EditToolbar.AddCustomButton("Envelope", Envelope_Click,
                "Preview and print an envelope for this saved party (Ctrl+F9). Save first if you changed the address.");

            _party = party;
            _context = context;
            _isEditMode = isEditMode;
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
            _preferredAccountGroupCode = preferredAccountGroupCode;

            InitializeServices();
            LoadComboBoxes();
            // LoadParty runs before the account-group SelectionChanged subscription below. Filling
            // the form therefore does not fire that handler, and LoadParty calls
            // UpdateTradingFieldsVisibility itself at the end of both branches.
            LoadParty();

            // When the account group changes, show/hide the relevant field rows
            LedgerAccountGroupCombo.SelectionChanged += (_, _) => UpdateTradingFieldsVisibility();

            // AttachAutoHelp needs the combos and services to be ready. It runs when Loaded fires,
            // and right away if the control is already loaded when it is built.
            this.Loaded += (s, e) =>
            {
                // Attach auto help when control is loaded and all combos are initialized
                AttachAutoHelp();
            };
            
            // Also attach immediately if control is already loaded
            if (this.IsLoaded)
            {
                AttachAutoHelp();
            }
        }

        /// <summary>
        /// Puts a master row picked from a selection window into its combo. The lists are reloaded
        /// first, so a row created from inside the selection window, which is not yet in the old
        /// list, can be selected.
        /// </summary>
        private void ApplyLookupSelection(ComboBox combo, int selectedId)
        {
            // Without a context there is nothing to reload, so the id is set directly and the
            // editable text is brought in line with it.
            if (_context == null)
            {
                combo.SelectedValue = selectedId;
                MasterComboSelectionHelper.SyncEditableText(combo);
                return;
            }

            // Replacing ItemsSource in LoadComboBoxes can drop the current selection in every
            // lookup combo. All eight selections are therefore captured first and restored after
            // the reload.
            var selections = MasterComboSelectionHelper.CaptureSelections(
                StateCombo,
                CityCombo,
                AreaCombo,
                RootCombo,
                LedgerAccountGroupCombo,
                CategoryCombo,
                SalesmanCombo,
                DeliveryManCombo);
            LoadComboBoxes();
            MasterComboSelectionHelper.RestoreSelections(selections);
            // The chosen id is set after the restore, so that restoring the old selections cannot
            // overwrite the value just picked.
            combo.SelectedValue = selectedId;
            MasterComboSelectionHelper.SyncEditableText(combo);
            // A new city selection may fill an empty state and PIN code from the city record.
            // ApplyCityLinkedDefaults never overwrites values that are already present.
            if (ReferenceEquals(combo, CityCombo))
                ApplyCityLinkedDefaults();
        }

        /// <summary>
        /// Gives each of the eight lookup combos a help action and a function that returns the
        /// combo's current id. Each help action opens a selection window limited to active rows,
        /// seeded with the typed text and the current id, and applies any pick through
        /// ApplyLookupSelection. Without a selection service or a context, nothing is attached.
        /// </summary>
        private void AttachAutoHelp()
        {
            if (_selectionService == null || _context == null) return;

            AutoHelpService.AttachAutoHelp(
                StateCombo,
                () => {
                    // The text typed into the editable combo becomes the search text, and the
                    // current id lets the window start on the row that is already selected.
                    var searchText = MasterComboSelectionHelper.ResolveHelpSearchText(StateCombo);
                    var selectedId = StateCombo.SelectedValue as int?;
                    var selected = _selectionService.ShowSelectionWindow<State>(
                        "Select State",
                        new List<ColumnDefinition>
                        {
                            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
                            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                            new ColumnDefinition { Header = "GST Code", PropertyName = "GSTCode", PropertyType = typeof(string), Width = new DataGridLength(100) },
                            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
                        },
                        query => query.Where(s => s.IsActive),
                        searchText,
                        selectedId
                    );
                    if (selected != null)
                    {
                        ApplyLookupSelection(StateCombo, selected.Id);
                    }
                },
                () => StateCombo.SelectedValue as int?
            );

            AutoHelpService.AttachAutoHelp(
                CityCombo,
                () => {
                    var searchText = MasterComboSelectionHelper.ResolveHelpSearchText(CityCombo);
                    var selectedId = CityCombo.SelectedValue as int?;
                    // The City window gets a State column, shown through its Name, and the extra
                    // "State" argument. The City browse button passes the same argument.
                    var selected = _selectionService.ShowSelectionWindow<City>(
                        "Select City",
                        new List<ColumnDefinition>
                        {
                            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
                            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                            new ColumnDefinition { Header = "State", PropertyName = "State", PropertyType = typeof(object), DisplayMemberPath = "Name", Width = new DataGridLength(150) },
                            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
                        },
                        query => query.Where(c => c.IsActive),
                        searchText,
                        selectedId,
                        "State"
                    );
                    if (selected != null)
                    {
                        ApplyLookupSelection(CityCombo, selected.Id);
                    }
                },
                () => CityCombo.SelectedValue as int?
            );

            AutoHelpService.AttachAutoHelp(
                AreaCombo,
                () => {
                    var searchText = MasterComboSelectionHelper.ResolveHelpSearchText(AreaCombo);
                    var selectedId = AreaCombo.SelectedValue as int?;
                    var selected = _selectionService.ShowSelectionWindow<Area>(
                        "Select Area",
                        new List<ColumnDefinition>
                        {
                            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
                            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                            new ColumnDefinition { Header = "Description", PropertyName = "Description", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
                        },
                        query => query.Where(a => a.IsActive),
                        searchText,
                        selectedId
                    );
                    if (selected != null)
                    {
                        ApplyLookupSelection(AreaCombo, selected.Id);
                    }
                },
                () => AreaCombo.SelectedValue as int?
            );

            AutoHelpService.AttachAutoHelp(
                RootCombo,
                () => {
                    var searchText = MasterComboSelectionHelper.ResolveHelpSearchText(RootCombo);
                    var selectedId = RootCombo.SelectedValue as int?;
                    // Route, account head, category and salesman take their column sets from
                    // MasterSelectionService. State, city, area and delivery man build theirs
                    // inline.
                    var selected = _selectionService.ShowSelectionWindow<Root>(
                        "Select Route",
                        MasterSelectionService.GetRootColumns(),
                        query => query.Where(r => r.IsActive),
                        searchText,
                        selectedId
                    );
                    if (selected != null)
                    {
                        ApplyLookupSelection(RootCombo, selected.Id);
                    }
                },
                () => RootCombo.SelectedValue as int?
            );

            AutoHelpService.AttachAutoHelp(
                LedgerAccountGroupCombo,
                () => {
                    var searchText = MasterComboSelectionHelper.ResolveHelpSearchText(LedgerAccountGroupCombo);
                    var selectedId = LedgerAccountGroupCombo.SelectedValue as int?;
                    var selected = _selectionService.ShowSelectionWindow<LedgerAccountGroup>(
                        "Select Account Head",
                        MasterSelectionService.GetLedgerAccountGroupColumns(),
                        query => query.Where(l => l.IsActive),
                        searchText,
                        selectedId
                    );
                    if (selected != null)
                    {
                        ApplyLookupSelection(LedgerAccountGroupCombo, selected.Id);
                        // A change of account head changes which trading fields are shown and
                        // which defaults apply, so visibility is recalculated right after the pick
                        // is applied.
                        UpdateTradingFieldsVisibility();
                    }
                },
                () => LedgerAccountGroupCombo.SelectedValue as int?
            );

            AutoHelpService.AttachAutoHelp(
                CategoryCombo,
                () => {
                    var searchText = MasterComboSelectionHelper.ResolveHelpSearchText(CategoryCombo);
                    var selectedId = CategoryCombo.SelectedValue as int?;
                    var selected = _selectionService.ShowSelectionWindow<Category>(
                        "Select Category",
                        MasterSelectionService.GetCategoryColumns(),
                        query => query.Where(c => c.IsActive),
                        searchText,
                        selectedId
                    );
                    if (selected != null)
                    {
                        ApplyLookupSelection(CategoryCombo, selected.Id);
                    }
                },
                () => CategoryCombo.SelectedValue as int?
            );

            AutoHelpService.AttachAutoHelp(
                SalesmanCombo,
                () => {
                    var searchText = MasterComboSelectionHelper.ResolveHelpSearchText(SalesmanCombo);
                    var selectedId = SalesmanCombo.SelectedValue as int?;
                    var selected = _selectionService.ShowSelectionWindow<Salesman>(
                        "Select Salesman",
                        MasterSelectionService.GetSalesmanColumns(),
                        query => query.Where(s => s.IsActive),
                        searchText,
                        selectedId
                    );
                    if (selected != null)
                    {
                        ApplyLookupSelection(SalesmanCombo, selected.Id);
                    }
                },
                () => SalesmanCombo.SelectedValue as int?
            );

            AutoHelpService.AttachAutoHelp(
                DeliveryManCombo,
                () => {
                    var searchText = MasterComboSelectionHelper.ResolveHelpSearchText(DeliveryManCombo);
                    var selectedId = DeliveryManCombo.SelectedValue as int?;
                    var selected = _selectionService.ShowSelectionWindow<DeliveryMan>(
                        "Select Delivery Man",
                        new List<ColumnDefinition>
                        {
                            new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
                            new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                            new ColumnDefinition { Header = "Mobile", PropertyName = "Mobile", PropertyType = typeof(string), Width = new DataGridLength(120) },
                            new ColumnDefinition { Header = "Phone", PropertyName = "Phone", PropertyType = typeof(string), Width = new DataGridLength(120) },
                            new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
                        },
                        query => query.Where(d => d.IsActive),
                        searchText,
                        selectedId
                    );
                    if (selected != null)
                    {
                        ApplyLookupSelection(DeliveryManCombo, selected.Id);
                    }
                },
                () => DeliveryManCombo.SelectedValue as int?
            );
        }

        /// <summary>
        /// Creates the services and prepares the controls that do not depend on loaded data. It
        /// runs before any lookup list is filled.
        /// </summary>
        private void InitializeServices()
        {
            // All three services share one ThemeService instance and the control's context. None
            // are created without a context.
            if (_context != null)
            {
                _themeService = new ThemeService();
                _selectionService = new MasterSelectionService(_context, _themeService);
                _autoCodeService = new AutoCodeService(_context, _themeService);
            }
            // The enum combos hold the enum values themselves. LoadParty and GetPartyFromForm
            // therefore read and write SelectedItem as typed enum values, and any other value
            // falls back to a default.
            BalanceTypeCombo.ItemsSource = Enum.GetValues(typeof(BalanceType));
            BillTypeCombo.ItemsSource = Enum.GetValues(typeof(BillType));
            RateTypeCombo.ItemsSource = Enum.GetValues(typeof(RateType));
            OutstandingControlCombo.ItemsSource = Enum.GetValues(typeof(OutstandingControl));
            // GstStatusCombo is bound to GstStatusOptions.All, showing Label and selecting by
            // Value. Code elsewhere sets and reads it through SelectedValue as a GstStatus.
            GstStatusCombo.ItemsSource = GstStatusOptions.All;
            GstStatusCombo.DisplayMemberPath = "Label";
            GstStatusCombo.SelectedValuePath = "Value";

            // Uppercase conversion goes to the identity, name, contact and address boxes. Remark,
            // mobile, phones, email and the Telegram fields keep their case as typed.
            InputService.AttachUppercaseConverter(CodeTextBox);
            InputService.AttachUppercaseConverter(ReferenceNumberTextBox);
            InputService.AttachUppercaseConverter(NameTextBox);
            InputService.AttachUppercaseConverter(PrintNameTextBox);
            InputService.AttachUppercaseConverter(GSTINTextBox);
            InputService.AttachUppercaseConverter(DrugLicenseTextBox);
            InputService.AttachUppercaseConverter(DrugLicense2TextBox);
            InputService.AttachUppercaseConverter(PanNumberTextBox);
            InputService.AttachUppercaseConverter(FssaiNumberTextBox);
            InputService.AttachUppercaseConverter(AadhaarNumberTextBox);
            InputService.AttachUppercaseConverter(ContactPersonTextBox);
            InputService.AttachUppercaseConverter(AddressLine1TextBox);
            InputService.AttachUppercaseConverter(AddressLine2TextBox);
            InputService.AttachUppercaseConverter(AddressLine3TextBox);
            InputService.AttachUppercaseConverter(PinCodeTextBox);

            // Keyboard navigation handlers go to every text entry box, plus GstStatusCombo.
            NavigationService.AttachNavigationHandler(NameTextBox);
            NavigationService.AttachNavigationHandler(ReferenceNumberTextBox);
            NavigationService.AttachNavigationHandler(CodeTextBox);
            NavigationService.AttachNavigationHandler(PrintNameTextBox);
            NavigationService.AttachNavigationHandler(GSTINTextBox);
            NavigationService.AttachNavigationHandler(DrugLicenseTextBox);
            NavigationService.AttachNavigationHandler(DrugLicense2TextBox);
            NavigationService.AttachNavigationHandler(PanNumberTextBox);
            NavigationService.AttachNavigationHandler(FssaiNumberTextBox);
            NavigationService.AttachNavigationHandler(AadhaarNumberTextBox);
            NavigationService.AttachNavigationHandler(ContactPersonTextBox);
            NavigationService.AttachNavigationHandler(RemarkTextBox);
            NavigationService.AttachNavigationHandler(AddressLine1TextBox);
            NavigationService.AttachNavigationHandler(AddressLine2TextBox);
            NavigationService.AttachNavigationHandler(AddressLine3TextBox);
            NavigationService.AttachNavigationHandler(PinCodeTextBox);
            NavigationService.AttachNavigationHandler(MobileTextBox);
            NavigationService.AttachNavigationHandler(Phone1TextBox);
            NavigationService.AttachNavigationHandler(Phone2TextBox);
            NavigationService.AttachNavigationHandler(EmailTextBox);
            NavigationService.AttachNavigationHandler(Discount1TextBox);
            NavigationService.AttachNavigationHandler(Discount2TextBox);
            NavigationService.AttachNavigationHandler(InterestRateTextBox);
            NavigationService.AttachNavigationHandler(DepreciationRateTextBox);
            NavigationService.AttachNavigationHandler(CapitalShareTextBox);
            NavigationService.AttachNavigationHandler(GstStatusCombo);
            NavigationService.AttachNavigationHandler(TelegramChatIdTextBox);
            NavigationService.AttachNavigationHandler(TelegramUsernameTextBox);
            NavigationService.AttachNavigationHandler(CreditDaysTextBox);
            NavigationService.AttachNavigationHandler(CreditLimitTextBox);
            // The Active check box and the email box get shared configuration from
            // MasterLockService.
            MasterLockService.ConfigureActiveCheckbox(IsActiveCheckBox);

            MasterLockService.ConfigureEmailTextBox(EmailTextBox);
        }

        /// <summary>
        /// Refills all eight lookup combos with active rows only. Account groups are ordered by
        /// Code and the rest by Name. Because ItemsSource is replaced, callers that must keep
        /// selections, such as ApplyLookupSelection and RefreshLookupData, capture them before
        /// calling and restore them after.
        /// </summary>
        private void LoadComboBoxes()
        {
            try
            {
                if (_context == null) return;
                
                // Check if context is disposed
                try
                {
                    // Reading the Database property is used as a probe. On a disposed DbContext it
                    // throws ObjectDisposedException, which is reported with a specific message
                    // before any query runs.
                    _ = _context.Database;
                }
                catch (ObjectDisposedException)
                {
                    MessageBox.Show("Database context has been disposed. Please close and reopen the form.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Each list is loaded with its own query and made concrete with ToList, so the
                // combos hold plain lists rather than live queries.
                StateCombo.ItemsSource = _context.States.Where(s => s.IsActive).OrderBy(s => s.Name).ToList();
                CityCombo.ItemsSource = _context.Cities.Where(c => c.IsActive).OrderBy(c => c.Name).ToList();
                AreaCombo.ItemsSource = _context.Areas.Where(a => a.IsActive).OrderBy(a => a.Name).ToList();
                RootCombo.ItemsSource = _context.Roots.Where(r => r.IsActive).OrderBy(r => r.Name).ToList();
                LedgerAccountGroupCombo.ItemsSource = _context.LedgerAccountGroups.Where(l => l.IsActive).OrderBy(l => l.Code).ToList();
                CategoryCombo.ItemsSource = _context.Categories.Where(c => c.IsActive).OrderBy(c => c.Name).ToList();
                SalesmanCombo.ItemsSource = _context.Salesmen.Where(s => s.IsActive).OrderBy(s => s.Name).ToList();
                DeliveryManCombo.ItemsSource = _context.DeliveryMen.Where(d => d.IsActive).OrderBy(d => d.Name).ToList();
            }
            catch (Exception ex)
            {
                // Any other failure is shown as a message. Lists that were already assigned before
                // the failure keep their new contents.
                MessageBox.Show($"Error loading combo boxes: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills every control either with blank new-party defaults or from the loaded Party. Both
        /// branches end by focusing the code box and reconciling field visibility with the account
        /// group.
        /// </summary>
        private void LoadParty()
        {
            if (_party == null)
            {
                try
                {
                    // A code is generated only when the service exists. If generation throws, a
                    // warning is shown and the rest of the form is still cleared.
                    if (_autoCodeService != null)
                    {
                        CodeTextBox.Text = _autoCodeService.GeneratePartyCode();
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(
                        $"Error generating code: {ex.Message}",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                // Every text box and lookup is emptied explicitly, so a form reused for a new
                // entry carries nothing over from an earlier record.
                ReferenceNumberTextBox.Text = string.Empty;
                NameTextBox.Text = string.Empty;
                PrintNameTextBox.Text = string.Empty;
                GSTINTextBox.Text = string.Empty;
                DrugLicenseTextBox.Text = string.Empty;
                DrugLicense2TextBox.Text = string.Empty;
                PanNumberTextBox.Text = string.Empty;
                FssaiNumberTextBox.Text = string.Empty;
                AadhaarNumberTextBox.Text = string.Empty;
                ContactPersonTextBox.Text = string.Empty;
                RemarkTextBox.Text = string.Empty;
                GstStatusCombo.SelectedValue = GstStatus.Regular;
                AddressLine1TextBox.Text = string.Empty;
                AddressLine2TextBox.Text = string.Empty;
                AddressLine3TextBox.Text = string.Empty;
                PinCodeTextBox.Text = string.Empty;
                MobileTextBox.Text = string.Empty;
                WhatsAppOptInCheckBox.IsChecked = false;
                CustomerAppCheckBox.IsChecked = false;
                CustomerAppPinBox.Password = string.Empty;
                Phone1TextBox.Text = string.Empty;
                Phone2TextBox.Text = string.Empty;
                EmailTextBox.Text = string.Empty;
                TelegramChatIdTextBox.Text = string.Empty;
                TelegramUsernameTextBox.Text = string.Empty;
                StateCombo.SelectedIndex = -1;
                StateCombo.Text = string.Empty;
                CityCombo.SelectedIndex = -1;
                CityCombo.Text = string.Empty;
                AreaCombo.SelectedIndex = -1;
                AreaCombo.Text = string.Empty;
                RootCombo.SelectedIndex = -1;
                RootCombo.Text = string.Empty;

                // A preferred group code, when given, selects the matching loaded account group.
                // If no item matches, match is null and the account head is left unselected.
                string? defaultGroupCode = _preferredAccountGroupCode;
                if (!string.IsNullOrWhiteSpace(defaultGroupCode))
                {
                    var match = LedgerAccountGroupCombo.Items.Cast<LedgerAccountGroup>()
                        .FirstOrDefault(g => string.Equals(g.Code, defaultGroupCode, StringComparison.OrdinalIgnoreCase));
                    LedgerAccountGroupCombo.SelectedValue = match?.Id;
                }
                else
                {
                    LedgerAccountGroupCombo.SelectedIndex = -1;
                    LedgerAccountGroupCombo.Text = string.Empty;
                }

                CategoryCombo.SelectedIndex = -1;
                SalesmanCombo.SelectedIndex = -1;
                DeliveryManCombo.SelectedIndex = -1;
                // New parties start with zero credit days and zero credit limit, no outstanding
                // control, credit bills, the first sale rate, zero discounts and rates, and the
                // Active box checked.
                CreditDaysTextBox.Text = "0";
                CreditLimitTextBox.Text = "0";
                OutstandingControlCombo.SelectedItem = OutstandingControl.None;
                // if a trading-party group was preselected, apply its Dr/Cr default
                // (recomputed after the account group is resolved below)
                ApplyDefaultBalanceTypeForSelectedGroup();
                BillTypeCombo.SelectedItem = BillType.Credit;
                RateTypeCombo.SelectedItem = RateType.SaleRate1;
                Discount1TextBox.Text = "0";
                Discount2TextBox.Text = "0";
                InterestRateTextBox.Text = "0";
                DepreciationRateTextBox.Text = "0";
                CapitalShareTextBox.Text = "0";
                IsActiveCheckBox.IsChecked = true;
                // A new entry starts with the print name following the name, until the user types
                // a print name of their own.
                _isPrintNameManuallyEdited = false;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);

                // Reconcile field visibility with the preselected account group
                UpdateTradingFieldsVisibility();
            }
            else
            {
                // The edit branch copies each stored value into its control, turning null strings
                // into empty text.
                CodeTextBox.Text = _party.Code;
                ReferenceNumberTextBox.Text = _party.ReferenceNumber ?? string.Empty;
                NameTextBox.Text = _party.Name;
                PrintNameTextBox.Text = _party.PrintName ?? string.Empty;
                GSTINTextBox.Text = _party.GSTIN ?? string.Empty;
                DrugLicenseTextBox.Text = _party.DrugLicenseNumber ?? string.Empty;
                DrugLicense2TextBox.Text = _party.DrugLicenseNumber2 ?? string.Empty;
                PanNumberTextBox.Text = _party.PanNumber ?? string.Empty;
                FssaiNumberTextBox.Text = _party.FssaiNumber ?? string.Empty;
                AadhaarNumberTextBox.Text = _party.AadhaarNumber ?? string.Empty;
                ContactPersonTextBox.Text = _party.ContactPerson ?? string.Empty;
                RemarkTextBox.Text = _party.Remark ?? string.Empty;
                GstStatusCombo.SelectedValue = _party.GstStatus;
                AddressLine1TextBox.Text = _party.AddressLine1 ?? string.Empty;
                AddressLine2TextBox.Text = _party.AddressLine2 ?? string.Empty;
                AddressLine3TextBox.Text = _party.AddressLine3 ?? string.Empty;
                if (string.IsNullOrWhiteSpace(AddressLine1TextBox.Text) &&
                    !string.IsNullOrWhiteSpace(_party.Address))
                {
                    var oldAddressLines = _party.Address.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (oldAddressLines.Length > 0) AddressLine1TextBox.Text = oldAddressLines[0];
                    if (oldAddressLines.Length > 1) AddressLine2TextBox.Text = oldAddressLines[1];
                    if (oldAddressLines.Length > 2) AddressLine3TextBox.Text = oldAddressLines[2];
                }
                PinCodeTextBox.Text = _party.PinCode ?? string.Empty;
                MobileTextBox.Text = _party.Mobile ?? string.Empty;
                WhatsAppOptInCheckBox.IsChecked = _party.WhatsAppOptIn;
                CustomerAppCheckBox.IsChecked = _party.CustomerAppEnabled;
                // The stored PIN is never shown. An empty box on save keeps the existing hash,
                // because GetPartyFromForm hashes only a newly typed PIN.
                CustomerAppPinBox.Password = string.Empty;
                // Phone1 falls back to the older single Phone field when Phone1 is null.
                Phone1TextBox.Text = _party.Phone1 ?? _party.Phone ?? string.Empty;
                Phone2TextBox.Text = _party.Phone2 ?? string.Empty;
                EmailTextBox.Text = _party.Email ?? string.Empty;
                TelegramChatIdTextBox.Text = _party.TelegramChatId ?? string.Empty;
                TelegramUsernameTextBox.Text = _party.TelegramUsername ?? string.Empty;
                // In edit mode the stored print name counts as the user's own. The print-name
                // handlers also return early in edit mode, so loading never rewrites it.
                _isPrintNameManuallyEdited = true;
                StateCombo.SelectedValue = _party.StateId;
                CityCombo.SelectedValue = _party.CityId;
                AreaCombo.SelectedValue = _party.AreaId;
                RootCombo.SelectedValue = _party.RootId;
                LedgerAccountGroupCombo.SelectedValue = _party.LedgerAccountGroupId;
                CategoryCombo.SelectedValue = _party.CategoryId;
                SalesmanCombo.SelectedValue = _party.SalesmanId;
                DeliveryManCombo.SelectedValue = _party.DeliveryManId;
                // Text is synced after all ids are set, so each editable combo shows the name of
                // its selected item.
                SyncAllLookupComboText();
                BalanceTypeCombo.SelectedItem = _party.BalanceType;
                BillTypeCombo.SelectedItem = _party.DefaultBillType;
                RateTypeCombo.SelectedItem = _party.DefaultRateType;
                // The numbers are formatted with the invariant culture, so ParseDecimal reads them
                // back on its first attempt. With "0.##", 12.50 is shown as "12.5" and 10 as "10".
                // The rate fields keep up to four decimals.
                Discount1TextBox.Text = _party.Discount1.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                Discount2TextBox.Text = _party.Discount2.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                InterestRateTextBox.Text = _party.InterestRate.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                DepreciationRateTextBox.Text = _party.DepreciationRate.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                CapitalShareTextBox.Text = _party.CapitalSharePercent.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                CreditDaysTextBox.Text = _party.CreditDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
                CreditLimitTextBox.Text = _party.CreditLimit.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                OutstandingControlCombo.SelectedItem = _party.OutstandingControl;
                IsActiveCheckBox.IsChecked = _party.IsActive;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);

                // Reconcile field visibility with the loaded account group
                UpdateTradingFieldsVisibility();
            }
        }

        /// <summary>Whether the currently selected account group is the fixed trading-party group.</summary>
        private bool IsTradingPartySelected()
        {
            // Returns false without a context or without a selected group. The check of whether
            // the group id is the trading-party group is left to PartyAccountHelper.
            return _context != null && PartyAccountHelper.IsTradingPartyGroupId(_context, LedgerAccountGroupCombo.SelectedValue as int?);
        }

        /// <summary>
        /// Applies the fixed balance-type default for the selected account group: a trading
        /// party defaults to bill-to-bill, every other group to on-account.
        /// </summary>
        private void ApplyDefaultBalanceTypeForSelectedGroup()
        {
            // Called from LoadParty for new entries and from UpdateTradingFieldsVisibility outside
            // edit mode. This default therefore overwrites any balance type chosen earlier
            // whenever the account head changes on a new party.
            BalanceTypeCombo.SelectedItem = IsTradingPartySelected() ? BalanceType.BillToBill : BalanceType.OnAccount;
        }

        // The General-tab form content lives in the Grid that holds BalanceTypeCombo.
        // Account-type-specific fields (trading-party only) are grouped by Grid.Row, so a
        // whole field row can be shown/hidden together with its label row.
        private Grid GeneralTabGrid => (Grid)BalanceTypeCombo.Parent;

        /// <summary>
        /// Shows or collapses every child of the General-tab grid in one row, labels included. It
        /// also sets the tab stop of input controls, so collapsed inputs are taken out of the tab
        /// order. The row numbers refer to the XAML layout, and the numbers used in
        /// UpdateTradingFieldsVisibility must change if that layout changes.
        /// </summary>
        private void SetGeneralTabRowVisibility(int row, bool visible)
        {
            var vis = visible ? Visibility.Visible : Visibility.Collapsed;
            foreach (UIElement child in GeneralTabGrid.Children)
            {
                if (Grid.GetRow(child) != row)
                    continue;

                if (child is FrameworkElement element)
                    element.Visibility = vis;
                ApplyInputTabStop(child, visible);
            }
        }

        /// <summary>
        /// Works like SetGeneralTabRowVisibility but only on children whose column is within
        /// columnFrom to columnTo, both ends included. A call with range 6 to 8 touches columns 6,
        /// 7 and 8.
        /// </summary>
        private void SetGeneralTabColumnRangeVisibility(int row, int columnFrom, int columnTo, bool visible)
        {
            var vis = visible ? Visibility.Visible : Visibility.Collapsed;
            foreach (UIElement child in GeneralTabGrid.Children)
            {
                if (Grid.GetRow(child) != row)
                    continue;

                int col = Grid.GetColumn(child);
                if (col < columnFrom || col > columnTo)
                    continue;

                if (child is FrameworkElement element)
                    element.Visibility = vis;
                ApplyInputTabStop(child, visible);
            }
        }

        /// <summary>
        /// Only text boxes, combo boxes, date pickers and focusable check boxes have their tab stop
        /// changed. Labels and other elements keep theirs.
        /// </summary>
        private static void ApplyInputTabStop(UIElement child, bool tabStop)
        {
            switch (child)
            {
                case TextBox textBox:
                    textBox.IsTabStop = tabStop;
                    break;
                case ComboBox comboBox:
                    comboBox.IsTabStop = tabStop;
                    break;
                case CheckBox checkBox when checkBox.Focusable:
                    checkBox.IsTabStop = tabStop;
                    break;
                case DatePicker datePicker:
                    datePicker.IsTabStop = tabStop;
                    break;
            }
        }

        /// <summary>
        /// Shows the trading-party fields (discount, category, salesman, delivery man)
        /// only when the selected account group is the fixed trading-party group, and
        /// resets them when not. Credit/outstanding/remarks stay visible for any group.
        /// </summary>
        private void UpdateTradingFieldsVisibility()
        {
            // Cash and bank groups are tested separately because they keep one column range of row
            // 3 visible even though they are not trading parties.
            bool showTrading = IsTradingPartySelected();
            bool isCashOrBankGroup = _context != null
                && PartyAccountHelper.IsCashOrBankGroupId(_context, LedgerAccountGroupCombo.SelectedValue as int?);

            // Row 2: the discount fields sit in the columns to the right of Account Head,
            // so target a column range.
            SetGeneralTabColumnRangeVisibility(2, 3, 4, showTrading);  // Discount 1 & its label
            SetGeneralTabColumnRangeVisibility(2, 6, 8, showTrading);  // Discount 2 & its label
            // Row 3 shows only for trading parties; its columns 3-4 also stay
            // visible for cash/bank groups.
            SetGeneralTabRowVisibility(3, showTrading);
            // The order of these calls matters. Row 3 is collapsed as a whole first, and then
            // columns 3 and 4 are shown again for trading or cash/bank groups. For a cash group,
            // showTrading is false and isCashOrBankGroup is true, so only those two columns of row
            // 3 remain visible. Swapping the two calls would hide them.
            SetGeneralTabColumnRangeVisibility(3, 3, 4, showTrading || isCashOrBankGroup);
            // Rows 4 and 5 hold only trading-party fields.
            SetGeneralTabRowVisibility(4, showTrading);
            SetGeneralTabRowVisibility(5, showTrading);

            // Account Head always stays in tab order so the cursor never skips over a
            // field that is collapsed by visibility.
            LedgerAccountGroupCombo.IsTabStop = true;
            // The account head could have lost its tab stop if it sits in one of the ranges
            // touched above, so it is restored to be both a tab stop and focusable after every
            // pass.
            LedgerAccountGroupCombo.Focusable = true;

            // In edit mode only visibility changes. Returning here keeps the stored balance type,
            // bill type, credit fields and trading fields as loaded.
            if (_isEditMode) return;

            // Outside edit mode, each change of group reapplies the Dr/Cr default. A trading party
            // keeps everything else as entered, so the method returns here for it.
            ApplyDefaultBalanceTypeForSelectedGroup();
            if (showTrading) return;

            // Cash/Bank cannot be party accounts for sales/purchase bills and normally
            // do not carry business-party credit fields. Keep screen entry and the
            // saved party record consistent with that rule.
            BillTypeCombo.SelectedItem = isCashOrBankGroup ? BillType.Cash : BillType.Credit;
            OutstandingControlCombo.SelectedItem = OutstandingControl.None;
            CreditDaysTextBox.Text = "0";
            CreditLimitTextBox.Text = "0";

            // Hidden fields revert to non-trading defaults so nothing stale is applied
            Discount1TextBox.Text = "0";
            Discount2TextBox.Text = "0";
            CategoryCombo.SelectedIndex = -1;
            SalesmanCombo.SelectedIndex = -1;
            DeliveryManCombo.SelectedIndex = -1;
        }

        /// <summary>
        /// Throws InvalidOperationException when validation fails, so Save_Click skips the success
        /// path. ValidateForm has already shown its message, and the throw comes before the try
        /// below, so it gets no second dialog. Any failure inside the try is shown here and rethrown.
        /// </summary>
        private void ExecuteSave()
        {
            // Validation runs before the try block, so its failure is reported only by
            // ValidateForm. Only save errors reach the catch below.
            if (!ValidateForm())
                throw new InvalidOperationException("Validation failed.");

            try
            {
                if (_context == null) return;

                // The old area, route and city ids must be read before GetPartyFromForm. In edit
                // mode that method writes the form values into the same _party instance, so
                // reading afterwards would return the new values.
                var oldAreaId = _isEditMode ? _party?.AreaId : null;
                var oldRootId = _isEditMode ? _party?.RootId : null;
                var oldCityId = _isEditMode ? _party?.CityId : null;
                var party = GetPartyFromForm();
                // The party from the form and its previous area, route and city ids go to
                // PartySequenceService before anything is saved. For a new party the old ids are
                // null.
                new PartySequenceService(_context).EnsureAppendOrder(party, oldAreaId, oldRootId, oldCityId);

                // In edit mode the form values are already in _party, because GetPartyFromForm
                // reused it, so the instance is marked for update. A new instance is added
                // instead, and _party takes it so its Id can be read after saving.
                if (_isEditMode && _party != null)
                {
                    _party.ModifiedDate = DateTime.Now;
                    _context.Parties.Update(_party);
                }
                else
                {
                    party.CreatedDate = DateTime.Now;
                    _context.Parties.Add(party);
                    _party = party;
                }

                // The transaction covers both SaveChanges calls, so the party row and the sale
                // rate rows are committed together or not at all.
                using var transaction = _context.Database.BeginTransaction();
                // The first SaveChanges gives a new party its database Id. The sale rate
                // replacement needs that Id, which is why it runs as a second step.
                _context.SaveChanges();
                // Rates are written only when the sale-rate window was accepted and the party has
                // an Id. An unchanged draft list leaves the stored rates as they are.
                if (_saleRatesDirty && _party?.Id > 0)
                {
                    PartyProductSaleRateStore.Replace(_context, _party.Id, _saleRateDrafts ?? new List<PartyProductSaleRateDraft>());
                    _context.SaveChanges();
                    _saleRatesDirty = false;
                }
                // IsSaved is set only after the commit. Any earlier exception leaves it as it was.
                transaction.Commit();
                IsSaved = true;
            }
            catch (Exception ex)
            {
                // Reaching this catch means the transaction never committed. The cleanup below
                // keeps the shared context from holding changes that would go out with the next
                // SaveChanges anywhere else.
                MessageBox.Show($"Error saving party: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // The transaction rolled back, so the shared context keeps nothing of this save:
                // pending rate rows and a new party are let go, and an edited party is read back.
                if (_context != null && _party != null)
                {
                    // Every sale rate entry still tracked as added, modified or deleted is
                    // detached, whichever party it belongs to. This drops the rows that Replace
                    // queued.
                    foreach (var rate in _context.ChangeTracker.Entries<PartyProductSaleRate>().Where(en => en.State != EntityState.Unchanged).ToList())
                        rate.State = EntityState.Detached;
                    if (_isEditMode)
                    {
                        // An edited party is read back from the database, which overwrites the
                        // form values that GetPartyFromForm wrote into it. The form keeps showing
                        // what the user typed.
                        _context.Entry(_party).Reload();
                    }
                    else
                    {
                        // A new party is detached and _party is cleared, so the next save attempt
                        // adds it again instead of updating an entity the database never stored.
                        _context.Entry(_party).State = EntityState.Detached;
                        _party = null;
                    }
                }
                // Rethrowing tells Save_Click to skip the success path. The error has already been
                // shown above.
                throw;
            }
        }

        /// <summary>
        /// Runs ExecuteSave, and on success passes the saved party's Id to the shared after-save
        /// helper. F10 also reaches this handler through the key handlers.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExecuteSave();
                // The Id passed here is the one assigned by the database, because _party points at
                // the saved entity. A null _party gives 0.
                MasterSaveReturnHelper.AfterSuccessfulSave(
                    "Party saved successfully.",
                    CloseChildWindow,
                    _onSaveCallback,
                    _onSavedWithIdCallback,
                    _party?.Id ?? 0);
            }
            catch (InvalidOperationException)
            {
                // Validation message already shown
            }
            catch
            {
                // Save failure message already displayed by ExecuteSave
            }
        }

        /// <summary>
        /// Clears the record, edit mode, saved flag and sale rate state, then lets LoadParty take
        /// its new-party branch. Clearing the drafts makes the next sale-rate window start empty
        /// instead of showing the previous party's rows.
        /// </summary>
        private void ResetForNewEntry()
        {
            _party = null;
            _isEditMode = false;
            IsSaved = false;
            _saleRateDrafts = null;
            _saleRatesLoaded = false;
            _saleRatesDirty = false;
            LoadParty();
        }

        /// <summary>
        /// Opens the sale-rate editor for this party. Nothing is written to the database here;
        /// accepted rows wait in _saleRateDrafts until ExecuteSave.
        /// </summary>
        private void SaleRates_Click(object sender, RoutedEventArgs e)
        {
            if (_context == null)
            {
                return;
            }

            if (!_saleRatesLoaded)
            {
                // Drafts are read once. A saved party loads its stored rates, and an unsaved one
                // starts with an empty list. Later openings reuse the drafts in memory, including
                // unsaved edits.
                _saleRateDrafts = _party?.Id > 0
                    ? PartyProductSaleRateStore.LoadDrafts(_context, _party.Id)
                    : new List<PartyProductSaleRateDraft>();
                _saleRatesLoaded = true;
            }

            // The selection service is created here if InitializeServices did not create one,
            // reusing the existing theme service or making a new one.
            _selectionService ??= new MasterSelectionService(_context, _themeService ?? new ThemeService());
            var window = new PartyProductSaleRateWindow(_selectionService, _saleRateDrafts ?? new List<PartyProductSaleRateDraft>());
            var owner = Window.GetWindow(this);
            if (owner != null) window.Owner = owner;

            // Closing the window without accepting leaves both the drafts and the dirty flag as
            // they were.
            if (window.ShowDialog() != true) return;
            // Each accepted rate is copied with Copy, so the stored drafts are separate instances
            // from the rows the window returned.
            _saleRateDrafts = window.Rates.Select(rate => rate.Copy()).ToList();
            _saleRatesDirty = true;
        }

        /// <summary>
        /// The key fields shared by Print and Export, taken from what is on screen, so unsaved
        /// edits are included. Active reports true when the check box has no value.
        /// </summary>
        private IReadOnlyList<(string FieldName, string FieldValue)> GetExportFields()
        {
            return new List<(string FieldName, string FieldValue)>
            {
                ("Code", CodeTextBox.Text),
                ("Name", NameTextBox.Text),
                ("Print Name", PrintNameTextBox.Text),
                ("GSTIN", GSTINTextBox.Text),
                ("Mobile", MobileTextBox.Text),
                ("Email", EmailTextBox.Text),
                ("City", CityCombo.Text),
                ("Active", (IsActiveCheckBox.IsChecked ?? true).ToString())
            };
        }

        private void PrintCurrentRecord()
        {
            MasterEditToolbarHelper.PrintKeyFields("Party Master", GetExportFields());
        }

        private void ExportCurrentRecord()
        {
            // The export name is the trimmed party code, or "party" when the code box is blank.
            MasterEditToolbarHelper.ExportKeyFieldsCsv(
                "Party Master",
                string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "party" : CodeTextBox.Text.Trim(),
                GetExportFields());
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            PrintCurrentRecord();
        }

        /// <summary>
        /// Prints from the stored record through its Id, so a party that has not been saved is
        /// refused with a message instead.
        /// </summary>
        private void Envelope_Click(object sender, RoutedEventArgs e)
        {
            if (_party == null || _party.Id <= 0)
            {
                MessageBox.Show(Window.GetWindow(this), "Save the party before printing an envelope.",
                    "Envelope", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            PartyEnvelopePrintService.TryPrintEnvelope(_party.Id);
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            ExportCurrentRecord();
        }

        /// <summary>
        /// Checks the GSTIN locally first and offers online verification only for a value that
        /// passes. The verified details are then copied into the form on request.
        /// </summary>
        private void VerifyGstin_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed, uppercased value is checked, and it is written back into the box once
            // it passes, so the box and the verified value match.
            var gstin = GSTINTextBox.Text?.Trim().ToUpperInvariant();
            if (!GstIdentityValidator.IsValidGstin(gstin))
            {
                MessageBox.Show(Window.GetWindow(this),
                    "Enter a valid GSTIN first. The state code, PAN pattern, required 'Z' and check digit must all be correct before online verification.",
                    "Verify GSTIN Online", MessageBoxButton.OK, MessageBoxImage.Information);
                GSTINTextBox.Focus();
                GSTINTextBox.SelectAll();
                return;
            }

            GSTINTextBox.Text = gstin;
            var owner = Window.GetWindow(this);
            var method = ThreeChoiceDialog.Show(
                owner,
                "Verify GSTIN Online",
                "Choose how to verify this GSTIN. Verification is manual and does not run during party or invoice save.",
                "GST Portal + CAPTCHA",
                "Configured Provider API",
                "Cancel");
            if (method == ThreeChoiceDialog.Choice.Cancel) return;

            // Primary chooses the GST portal with CAPTCHA. Any other choice that is not Cancel
            // chooses the configured provider API.
            var verificationMode = method == ThreeChoiceDialog.Choice.Primary
                ? GstinVerificationWindow.VerificationMode.GstPortalCaptcha
                : GstinVerificationWindow.VerificationMode.ProviderApi;
            var window = new GstinVerificationWindow(gstin, verificationMode);
            if (owner != null) window.Owner = owner;
            // Details are applied only when the window is accepted and returns a result. Any other
            // outcome leaves the form unchanged.
            if (window.ShowDialog() != true || window.VerifiedResult == null) return;

            ApplyVerifiedGstinDetails(window.VerifiedResult, window);
        }

        /// <summary>
        /// Copies only the parts chosen in the verification window: the name, the address, and the
        /// registration details. The form is changed but not saved.
        /// </summary>
        private void ApplyVerifiedGstinDetails(
            GstinVerificationResult result,
            GstinVerificationWindow selection)
        {
            // The chosen name fills both Name and PrintName. A choice other than trade name or
            // legal name, or an empty value, leaves both boxes unchanged.
            var selectedName = selection.SelectedPartyName switch
            {
                GstinVerificationWindow.PartyNameChoice.TradeName => result.TradeName,
                GstinVerificationWindow.PartyNameChoice.LegalName => result.LegalName,
                _ => null
            };
            if (!string.IsNullOrWhiteSpace(selectedName))
            {
                NameTextBox.Text = selectedName.Trim();
                PrintNameTextBox.Text = selectedName.Trim();
            }

            // The verified address is split into up to three lines by SplitVerifiedAddress, and
            // all three boxes are overwritten, with empty text where there is no line.
            if (selection.ApplyAddress && !string.IsNullOrWhiteSpace(result.PrincipalAddress))
            {
                var parts = SplitVerifiedAddress(result.PrincipalAddress);
                AddressLine1TextBox.Text = parts.ElementAtOrDefault(0) ?? string.Empty;
                AddressLine2TextBox.Text = parts.ElementAtOrDefault(1) ?? string.Empty;
                AddressLine3TextBox.Text = parts.ElementAtOrDefault(2) ?? string.Empty;
            }

            // Registration applies the PAN, the state and the GST status. For a taxpayer type such
            // as "Composition", the case-insensitive match on "compo" selects Composite; any other
            // value, or null, selects Regular.
            if (selection.ApplyRegistration)
            {
                // The PAN is read from characters 2 to 11 of the GSTIN, and the state code from
                // its first two characters.
                PanNumberTextBox.Text = result.Gstin.Substring(2, 10);
                var stateCode = result.Gstin.Substring(0, 2);
                // The state is looked up first among the states already tracked by the context,
                // comparing the trimmed GST code while ignoring case. Only when none matches is
                // the database queried, without tracking and with an exact match.
                var knownState = _context?.States.Local.FirstOrDefault(
                    x => string.Equals(x.GSTCode?.Trim(), stateCode, StringComparison.OrdinalIgnoreCase))
                    ?? _context?.States.AsNoTracking().FirstOrDefault(x => x.GSTCode == stateCode);
                // When no state has that GST code, the state combo keeps its current selection.
                if (knownState != null)
                {
                    StateCombo.SelectedValue = knownState.Id;
                    MasterComboSelectionHelper.SyncEditableText(StateCombo);
                }
                // Officer-held designations remain manual; verified normal registration is regular.
                GstStatusCombo.SelectedValue = result.TaxpayerType?.Contains("compo", StringComparison.OrdinalIgnoreCase) == true
                    ? GstStatus.Composite
                    : GstStatus.Regular;
            }

            MessageBox.Show(Window.GetWindow(this),
                "Selected verified details were copied into Party Master. Review them and use Save to commit the party; online verification never saves automatically.",
                "GSTIN Verified", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Turns a verified address into at most three lines of up to 200 characters each. The text
        /// is cleaned and split into parts. Three or more short parts are grouped by
        /// BalanceAddressComponents; anything else is cut by length at a comma or space.
        /// </summary>
        private static string[] SplitVerifiedAddress(string address)
        {
            // CR becomes LF, and the text is split on commas, line breaks and semicolons. Each
            // part is trimmed, runs of spaces and tabs become single spaces, and blank parts are
            // dropped. For example, "12 MG Road, Near  Park; Sector 5\nPune" gives the four parts
            // "12 MG Road", "Near Park", "Sector 5" and "Pune".
            var raw = address
                .Replace('\r', '\n')
                .Split(new[] { ',', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(part => string.Join(" ", part.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)))
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .ToList();
            var text = string.Join(", ", raw);
            // Text longer than 600 characters is cut at the last space at or before index 596, or
            // after 597 characters when there is none. Trailing commas and spaces are removed,
            // "..." is added, and the parts are split again on commas. This keeps the total within
            // the three 200-character lines.
            if (text.Length > 600)
            {
                int i = text.LastIndexOf(' ', 596);
                text = text[..(i > 0 ? i : 597)].TrimEnd(',', ' ') + "...";
                raw = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }

            // Parts are grouped whole only when there are at least three of them and none is over
            // 200 characters. A single longer part goes through the length-based loop below.
            if (raw.Count >= 3 && raw.All(part => part.Length <= 200))
                return BalanceAddressComponents(raw);

            // The length-based loop fills lines front to back. The last line takes whatever text
            // is left.
            var lines = new List<string>(3);
            while (!string.IsNullOrWhiteSpace(text) && lines.Count < 3)
            {
                int linesLeft = 3 - lines.Count;
                if (linesLeft == 1)
                {
                    lines.Add(text.Trim().TrimEnd(','));
                    break;
                }

                // minimum makes the later lines able to hold the rest at 200 each, and target aims
                // for an even share of at most 200. For 450 characters with three lines left,
                // minimum is max(1, 450 - 400) = 50 and target is min(200, max(50, 150)) = 150.
                int minimum = Math.Max(1, text.Length - 200 * (linesLeft - 1));
                int target = Math.Min(200, Math.Max(minimum, (int)Math.Ceiling(text.Length / (double)linesLeft)));
                int split = FindSmartAddressBreak(text, target, minimum);
                lines.Add(text.Substring(0, split).Trim().TrimEnd(',', ';'));
                text = text.Substring(split).TrimStart(' ', ',', ';');
            }

            return lines.ToArray();
        }

        /// <summary>
        /// Tries every way to cut the ordered parts into three consecutive groups and keeps the
        /// grouping whose line lengths vary least, judged by the sum of squared differences from
        /// the mean. Groupings with a line over 200 characters are skipped. A tie keeps the earlier
        /// grouping, because only a strictly lower score replaces the best one.
        /// </summary>
        private static string[] BalanceAddressComponents(IReadOnlyList<string> parts)
        {
            string[]? best = null; double bestScore = double.MaxValue;
            for (int first = 1; first <= parts.Count - 2; first++)
            for (int second = first + 1; second <= parts.Count - 1; second++)
            {
                string Join(int start, int count) => string.Join(", ", parts.Skip(start).Take(count));
                var candidate = new[] { Join(0, first), Join(first, second - first), Join(second, parts.Count - second) };
                if (candidate.Any(line => line.Length > 200)) continue;
                var avg = candidate.Average(line => line.Length);
                var score = candidate.Sum(line => Math.Pow(line.Length - avg, 2));
                // For "12 MG Road", "Near Park", "Sector 5" and "Pune", the cut (1,2) gives
                // lengths 10, 9 and 14, with mean 11 and score 1+4+9 = 14. The cut (1,3) gives 10,
                // 19 and 4, scoring 114. The cut (2,3) gives 21, 8 and 4, scoring 158. So the cut
                // (1,2) is kept.
                if (score < bestScore) { best = candidate; bestScore = score; }
            }
            // When every grouping has a line over 200 characters, the joined text is split by
            // length instead.
            return best ?? SplitAddressTextByLength(string.Join(", ", parts));
        }

        /// <summary>
        /// Splits an address into at most three lines of up to 200 characters, breaking
        /// at a comma or space where possible; an over-long last line is cut with "...".
        /// </summary>
        private static string[] SplitAddressTextByLength(string address)
        {
            const int maxLength = 200;
            var remaining = address.Trim();
            var lines = new List<string>(3);

            while (!string.IsNullOrWhiteSpace(remaining) &&
                   lines.Count < 3)
            {
                int remaining_lines = 3 - lines.Count;
                if (remaining_lines == 1)
                {
                    // The last line is capped at 200 characters: a longer remainder keeps its
                    // first 197 characters, trimmed at the end, with "..." added.
                    lines.Add(remaining.Length <= maxLength
                        ? remaining
                        : remaining.Substring(0, maxLength - 3).TrimEnd() + "...");
                    break;
                }

                // target and minimum are worked out the same way as in SplitVerifiedAddress, so a
                // break near an even share also leaves enough room for the remaining lines.
                int target = Math.Min(maxLength, (int)Math.Ceiling(remaining.Length / (double)remaining_lines));
                int minimum = Math.Max(1, remaining.Length - (maxLength * (remaining_lines - 1)));
                int split = FindSmartAddressBreak(remaining, target, minimum);
                // The separator stays at the end of the cut line and is trimmed there. Leading
                // separators and spaces are trimmed from the rest, so no line starts or ends with
                // a comma or semicolon.
                lines.Add(remaining.Substring(0, split).Trim().TrimEnd(',', ';'));
                remaining = remaining.Substring(split).TrimStart(' ', ',', ';');
            }

            return lines.ToArray();
        }

        /// <summary>
        /// Returns the position just after the last separator at or before from, or -1 when that
        /// separator lies before minimumIndex or there is none. For "AB, CD, EF" with separator
        /// ',', from 5 and minimumIndex 1, it finds the comma at index 2 and returns 3.
        /// </summary>
        internal static int FindBreakBefore(string text, char separator, int from, int minimumIndex)
        {
            int index = text.LastIndexOf(separator, Math.Min(from, text.Length - 1));
            return index < minimumIndex ? -1 : index + 1;
        }

        /// <summary>
        /// Returns the position just after the first separator at or after from. It returns -1 when
        /// there is none or when it lies at index 200 or beyond, so the first line never grows past
        /// the 200-character limit.
        /// </summary>
        internal static int FindBreakAfter(string text, char separator, int from)
        {
            int index = text.IndexOf(separator, Math.Min(from, text.Length - 1));
            return index < 0 || index >= 200 ? -1 : index + 1;
        }

        /// <summary>
        /// Commas are tried before spaces. For each separator, a break at or before target is
        /// preferred, then one after it that still respects minimum. When neither separator works,
        /// the text is cut at the larger of minimum and target, capped at 200.
        /// </summary>
        private static int FindSmartAddressBreak(string value, int target, int minimum)
        {
            foreach (var separator in new[] { ',', ' ' })
            {
                var before = FindBreakBefore(value, separator, target, minimum);
                if (before > 0) return before;
                var after = FindBreakAfter(value, separator, target);
                if (after >= minimum) return after;
            }
            return Math.Min(200, Math.Max(minimum, target));
        }

        /// <summary>
        /// Reloads the saved party from the database and redraws the form, dropping unsaved edits
        /// on the tracked entity. A party that is not saved, or a missing context, only gets the
        /// "nothing to refresh" message.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_party == null || _party.Id <= 0 || _context == null)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("party");
                return;
            }

            try
            {
                // Reload overwrites the entity's values with the stored row, and LoadParty then
                // takes its edit branch to show them.
                _context.Entry(_party).Reload();
                LoadParty();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Refresh failed:\n{ex.Message}",
                    "Refresh",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation and only then closes the host window and notifies the owner. This
        /// matches what Escape does in the key handlers.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (FormShortcutService.ShowCloseConfirmation("Party Entry"))
            {
                CloseChildWindow();
                _onCloseCallback?.Invoke();
            }
        }

        /// <summary>
        /// Checks the form in a fixed order and stops at the first failure. Each failure shows its
        /// own message and moves focus to the field at fault, so ExecuteSave only has to test the
        /// returned value.
        /// </summary>
        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(CodeTextBox.Text))
            {
                System.Windows.MessageBox.Show("Party code is required.", "Validation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                return false;
            }
            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                System.Windows.MessageBox.Show("Name is required.", "Validation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return false;
            }
            // Number checks accept blank text as zero, the same way ParseDecimal later reads it.
            if (!TryGetDecimalFromTextBox(InterestRateTextBox, "Interest %", out _))
                return false;
            if (!TryGetDecimalFromTextBox(DepreciationRateTextBox, "Depreciation %", out _))
                return false;
            if (!TryGetDecimalFromTextBox(CapitalShareTextBox, "Profit share %", out _))
                return false;
            // Account Head is mandatory for every account type
            if (!(LedgerAccountGroupCombo.SelectedValue is int selectedGroupId) || selectedGroupId <= 0)
            {
                // An account head that is missing, not an int, or zero or below blocks the save
                // for every kind of party.
                System.Windows.MessageBox.Show("Account Head is required.", "Validation Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                LedgerAccountGroupCombo.Focus();
                return false;
            }
            // Discounts are checked only for trading parties. For other groups they are hidden and
            // then reset by GetPartyFromForm.
            if (IsTradingPartySelected())
            {
                if (!TryGetDecimalFromTextBox(Discount1TextBox, "Discount 1", out _))
                    return false;
                if (!TryGetDecimalFromTextBox(Discount2TextBox, "Discount 2", out _))
                    return false;
            }
            if (_context != null)
            {
                try
                {
                    // The code is compared with case, as typed and trimmed. In edit mode the
                    // party's own row is excluded, so keeping its code does not count as a duplicate.
                    var code = CodeTextBox.Text.Trim();
                    // Without a context both duplicate checks are skipped. Any query error is
                    // shown and the save is blocked.
                    if (_isEditMode && _party != null
                        ? _context.Parties.Any(p => p.Id != _party.Id && p.Code == code)
                        : _context.Parties.Any(p => p.Code == code))
                    {
                        System.Windows.MessageBox.Show("Party code already exists.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        CodeTextBox.Focus();
                        CodeTextBox.SelectAll();
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error validating party code: {ex.Message}", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            try
            {
                if (_context != null)
                {
                    var name = NameTextBox.Text.Trim();
                    // Names are compared after trimming and lowercasing both sides, so "ABC
                    // Traders" and "abc traders" count as the same name.
                    var duplicateExists = _isEditMode && _party != null
                        ? _context.Parties.Any(p => p.Id != _party.Id && p.Name.ToLower() == name.ToLower())
                        : _context.Parties.Any(p => p.Name.ToLower() == name.ToLower());

                    if (duplicateExists)
                    {
                        System.Windows.MessageBox.Show(
                            $"A party named '{name}' already exists. " +
                            "Duplicate party names are not allowed.",
                            "Validation Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        NameTextBox.Focus();
                        NameTextBox.SelectAll();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Error validating party name: {ex.Message}",
                    "Validation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
            // MultiEmailService decides what a valid email value is and supplies the message shown
            // when it is not.
            if (!MultiEmailService.TryValidate(EmailTextBox.Text, out string? emailError))
            {
                System.Windows.MessageBox.Show(
                    emailError,
                    "Validation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                EmailTextBox.Focus();
                return false;
            }

            var gstin = GSTINTextBox.Text?.Trim();
            // A blank GSTIN is allowed. A non-blank one must pass the same local structural check
            // that verification uses.
            if (!string.IsNullOrWhiteSpace(gstin) && !GstIdentityValidator.IsValidGstin(gstin))
            {
                MessageBox.Show(
                    "GSTIN format/check digit is invalid. Correct it before saving. " +
                    "This is a local structural check; registration status must be verified from GST Portal/provider.",
                    "GSTIN Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                GSTINTextBox.Focus();
                GSTINTextBox.SelectAll();
                return false;
            }

            // Customer app sign-in needs a mobile number (the match key) and a PIN.
            if (CustomerAppCheckBox.IsChecked == true)
            {
                // Only the digits in the mobile number are counted. Spaces, dashes and a leading
                // plus are ignored, so a number with nine digits fails however it is formatted.
                var phoneDigits = new string((MobileTextBox.Text ?? "").Where(char.IsDigit).ToArray());
                if (phoneDigits.Length < 10)
                {
                    MessageBox.Show("Customer app sign-in needs a mobile number with at least 10 digits.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    MobileTextBox.Focus();
                    return false;
                }

                var pin = CustomerAppPinBox.Password.Trim();
                // A saved party that already has both a PIN hash and a salt may leave the PIN box
                // empty to keep its current PIN.
                bool hasExistingPin = _party != null &&
                    !string.IsNullOrWhiteSpace(_party.CustomerAppPinHash) &&
                    !string.IsNullOrWhiteSpace(_party.CustomerAppPinSalt);
                if (pin.Length == 0 && !hasExistingPin)
                {
                    MessageBox.Show("Enter a 4 to 6 digit PIN for the customer app.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CustomerAppPinBox.Focus();
                    return false;
                }
                // A typed PIN must be 4 to 6 digits. "12a4" and "1234567" are both rejected.
                if (pin.Length > 0 && (pin.Length < 4 || pin.Length > 6 || pin.Any(c => !char.IsDigit(c))))
                {
                    MessageBox.Show("The customer app PIN must be 4 to 6 digits.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CustomerAppPinBox.Focus();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies every control into a Party, reusing the tracked _party when there is one, and
        /// returns it without saving. ExecuteSave relies on this reuse: in edit mode, calling this
        /// method has already changed the tracked entity.
        /// </summary>
        private ObtaVex.Models.Party GetPartyFromForm()
        {
            var party = _party ?? new ObtaVex.Models.Party();
            party.Code = CodeTextBox.Text.Trim();
            // Blank optional text is stored as null rather than an empty string. Other text is
            // trimmed.
            party.ReferenceNumber = string.IsNullOrWhiteSpace(ReferenceNumberTextBox.Text) ? null : ReferenceNumberTextBox.Text.Trim();
            party.Name = NameTextBox.Text.Trim();
            party.PrintName = string.IsNullOrWhiteSpace(PrintNameTextBox.Text) ? null : PrintNameTextBox.Text.Trim();
            party.GSTIN = string.IsNullOrWhiteSpace(GSTINTextBox.Text) ? null : GSTINTextBox.Text.Trim();
            party.DrugLicenseNumber = string.IsNullOrWhiteSpace(DrugLicenseTextBox.Text) ? null : DrugLicenseTextBox.Text.Trim();
            party.DrugLicenseNumber2 = string.IsNullOrWhiteSpace(DrugLicense2TextBox.Text) ? null : DrugLicense2TextBox.Text.Trim();
            party.PanNumber = string.IsNullOrWhiteSpace(PanNumberTextBox.Text) ? null : PanNumberTextBox.Text.Trim();
            party.FssaiNumber = string.IsNullOrWhiteSpace(FssaiNumberTextBox.Text) ? null : FssaiNumberTextBox.Text.Trim();
            party.AadhaarNumber = string.IsNullOrWhiteSpace(AadhaarNumberTextBox.Text) ? null : AadhaarNumberTextBox.Text.Trim();
            party.ContactPerson = string.IsNullOrWhiteSpace(ContactPersonTextBox.Text) ? null : ContactPersonTextBox.Text.Trim();
            party.Remark = string.IsNullOrWhiteSpace(RemarkTextBox.Text) ? null : RemarkTextBox.Text.Trim();
            party.GstStatus = GstStatusCombo.SelectedValue is GstStatus gstStatus
                ? gstStatus
                : GstStatus.Regular;
            var addressLine1 = string.IsNullOrWhiteSpace(AddressLine1TextBox.Text) ? null : AddressLine1TextBox.Text.Trim();
            var addressLine2 = string.IsNullOrWhiteSpace(AddressLine2TextBox.Text) ? null : AddressLine2TextBox.Text.Trim();
            var addressLine3 = string.IsNullOrWhiteSpace(AddressLine3TextBox.Text) ? null : AddressLine3TextBox.Text.Trim();
            party.AddressLine1 = addressLine1;
            party.AddressLine2 = addressLine2;
            party.AddressLine3 = addressLine3;
            party.Address = string.Join(
                Environment.NewLine,
                new[] { addressLine1, addressLine2, addressLine3 }.Where(line => !string.IsNullOrWhiteSpace(line)));
            party.PinCode = string.IsNullOrWhiteSpace(PinCodeTextBox.Text) ? null : PinCodeTextBox.Text.Trim();
            party.Mobile = string.IsNullOrWhiteSpace(MobileTextBox.Text) ? null : MobileTextBox.Text.Trim();
            var whatsAppOptIn = WhatsAppOptInCheckBox.IsChecked == true;
            // The opt-in time is kept from the first opt-in while the box stays checked, and
            // cleared when it is unchecked. Saving again does not move it.
            party.WhatsAppOptInUtc = whatsAppOptIn ? party.WhatsAppOptInUtc ?? DateTime.UtcNow : null;
            party.WhatsAppOptIn = whatsAppOptIn;
            party.CustomerAppEnabled = CustomerAppCheckBox.IsChecked == true;
            var newPin = CustomerAppPinBox.Password.Trim();
            // A PIN is hashed only when the app is enabled and a new PIN was typed. Otherwise the
            // stored hash and salt stay as they are, even when the app is disabled.
            if (party.CustomerAppEnabled && newPin.Length > 0)
            {
                (party.CustomerAppPinHash, party.CustomerAppPinSalt) = HashCustomerPin(newPin);
            }
            party.Phone1 = string.IsNullOrWhiteSpace(Phone1TextBox.Text) ? null : Phone1TextBox.Text.Trim();
            party.Phone2 = string.IsNullOrWhiteSpace(Phone2TextBox.Text) ? null : Phone2TextBox.Text.Trim();
            // Phone mirrors Phone1, so the older field keeps pointing to the first phone number.
            party.Phone = party.Phone1;
            party.Email = MultiEmailService.NormalizeForStorage(EmailTextBox.Text);
            party.TelegramChatId = string.IsNullOrWhiteSpace(TelegramChatIdTextBox.Text) ? null : TelegramChatIdTextBox.Text.Trim();
            // A leading "@" is removed from the Telegram username, so "@shopname" is stored as
            // "shopname".
            party.TelegramUsername = string.IsNullOrWhiteSpace(TelegramUsernameTextBox.Text) ? null : TelegramUsernameTextBox.Text.Trim().TrimStart('@');
            // Use Id directly since ComboBox ItemsSource is set to List<State>, List<City>, etc.
            party.StateId = StateCombo.SelectedValue as int?;
            // A combo with nothing selected gives null, so the matching foreign key is cleared.
            party.CityId = CityCombo.SelectedValue as int?;
            party.AreaId = AreaCombo.SelectedValue as int?;
            party.RootId = RootCombo.SelectedValue as int?;
            party.LedgerAccountGroupId = LedgerAccountGroupCombo.SelectedValue as int?;
            party.CategoryId = CategoryCombo.SelectedValue as int?;
            party.SalesmanId = SalesmanCombo.SelectedValue as int?;
            party.DeliveryManId = DeliveryManCombo.SelectedValue as int?;
            // A missing or non-enum selection falls back to bill-to-bill, credit bills, the first
            // sale rate and no outstanding control.
            party.BalanceType = BalanceTypeCombo.SelectedItem is BalanceType balanceType 
                ? balanceType 
                : BalanceType.BillToBill;
            party.DefaultBillType = BillTypeCombo.SelectedItem is BillType billType 
                ? billType 
                : BillType.Credit;
            party.DefaultRateType = RateTypeCombo.SelectedItem is RateType rateType 
                ? rateType 
                : RateType.SaleRate1;
            party.Discount1 = ParseDecimal(Discount1TextBox.Text);
            party.Discount2 = ParseDecimal(Discount2TextBox.Text);
            party.InterestRate = ParseDecimal(InterestRateTextBox.Text);
            party.DepreciationRate = ParseDecimal(DepreciationRateTextBox.Text);
            party.CapitalSharePercent = ParseDecimal(CapitalShareTextBox.Text);
            // Credit days that cannot be parsed become 0, and negative values are raised to 0, so
            // "-5" is stored as 0.
            party.CreditDays = int.TryParse(CreditDaysTextBox.Text, out var creditDays) ? Math.Max(0, creditDays) : 0;
            party.CreditLimit = ParseDecimal(CreditLimitTextBox.Text);
            party.OutstandingControl = OutstandingControlCombo.SelectedItem is OutstandingControl outstandingControl 
                ? outstandingControl 
                : OutstandingControl.None;
            party.IsActive = IsActiveCheckBox.IsChecked ?? true;
            // Edit mode always updates the modified time. A new party gets a creation time only if
            // it has none yet. ExecuteSave sets these times again just before saving.
            if (_isEditMode)
            {
                party.ModifiedDate = DateTime.Now;
            }
            else if (party.CreatedDate == default)
            {
                party.CreatedDate = DateTime.Now;
            }
            // The party goes to MasterTextNormalizer after all fields are set, so it sees the
            // final values.
            MasterTextNormalizer.ApplyParty(party);

            // Defense in depth: a non-trading party never carries the trading-only
            // fields, even if their control rows were hidden and never visited.
            if (_context != null && !PartyAccountHelper.IsTradingPartyGroupId(_context, party.LedgerAccountGroupId))
                PartyAccountHelper.ApplyNonTradingDefaults(party);

            return party;
        }

        /// <summary>
        /// Blank or unreadable text becomes 0. Invariant-culture parsing is tried first with
        /// thousands separators not allowed, so "12.5" always means twelve and a half. The current
        /// culture is tried next, with separators allowed; under a culture that uses a comma as its
        /// decimal mark, "12,5" also gives 12.5.
        /// </summary>
        private static decimal ParseDecimal(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0m;

            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var value))
                return value;

            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value))
                return value;

            return 0m;
        }

        /// <summary>
        /// Uses the same two parsing attempts as ParseDecimal, but reports a value that cannot be
        /// read and focuses that box. Blank text counts as valid zero.
        /// </summary>
        private bool TryGetDecimalFromTextBox(TextBox textBox, string fieldLabel, out decimal value)
        {
            value = 0m;
            var raw = textBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(raw))
                return true;

            if (decimal.TryParse(raw, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out value))
                return true;

            if (decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value))
                return true;

            System.Windows.MessageBox.Show(
                $"{fieldLabel} must be a valid number.",
                "Validation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            textBox.Focus();
            textBox.SelectAll();
            return false;
        }

        /// <summary>
        /// Enter is left unhandled here. Every other key goes to NavigationService.
        /// </summary>
        private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                return;
            }

            NavigationService.HandleNavigationKey(e, sender as UIElement);
        }

        /// <summary>
        /// On Enter, the enum-backed combos simply move on, while a lookup combo without a valid
        /// selection opens its selection window. Keys other than Enter go to NavigationService.
        /// Events already handled elsewhere are ignored.
        /// </summary>
        private void ComboBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Handled || sender is not ComboBox comboBox)
            {
                return;
            }

            if (e.Key == Key.Enter)
            {
                if (ReferenceEquals(comboBox, BalanceTypeCombo) ||
                    ReferenceEquals(comboBox, BillTypeCombo) ||
                    ReferenceEquals(comboBox, RateTypeCombo) ||
                    ReferenceEquals(comboBox, OutstandingControlCombo) ||
                    ReferenceEquals(comboBox, GstStatusCombo))
                {
                    // GstStatusCombo can hold typed text without a selection, so a label that
                    // GstStatusOptions recognises is turned into the selected value before focus
                    // moves on.
                    if (ReferenceEquals(comboBox, GstStatusCombo) &&
                        !string.IsNullOrWhiteSpace(comboBox.Text) &&
                        GstStatusOptions.TryParseLabel(comboBox.Text, out var gstStatus))
                        GstStatusCombo.SelectedValue = gstStatus;
                    NavigationService.HandleNavigationKey(e, comboBox);
                    return;
                }

                // A lookup combo with a valid selection, or with its drop-down open, is left to
                // its own Enter handling. Only unresolved typed text goes on to the selection
                // window.
                if (MasterComboNavigationHelper.HasValidSelection(comboBox))
                    return;

                if (comboBox.IsDropDownOpen)
                    return;

                // Area, route, category, salesman and delivery man are optional, so Enter on an
                // empty one moves on. An empty state, city or account head opens its selection
                // window instead.
                if (string.IsNullOrWhiteSpace(comboBox.Text) &&
                    (ReferenceEquals(comboBox, SalesmanCombo)
                     || ReferenceEquals(comboBox, DeliveryManCombo)
                     || ReferenceEquals(comboBox, AreaCombo)
                     || ReferenceEquals(comboBox, RootCombo)
                     || ReferenceEquals(comboBox, CategoryCombo)))
                {
                    NavigationService.HandleNavigationKey(e, comboBox);
                    return;
                }

                // Marking the event handled keeps other handlers from acting on the same Enter
                // while the selection window opens.
                e.Handled = true;
                OpenMasterHelpForCombo(comboBox);
                return;
            }

            NavigationService.HandleNavigationKey(e, comboBox);
        }

        /// <summary>
        /// Sends the combo to its browse handler. A combo that is not one of the eight lookups does
        /// nothing.
        /// </summary>
        private void OpenMasterHelpForCombo(ComboBox cb)
        {
            if (ReferenceEquals(cb, StateCombo))
                StateCombo_Browse_Click(cb, new RoutedEventArgs());
            else if (ReferenceEquals(cb, CityCombo))
                CityCombo_Browse_Click(cb, new RoutedEventArgs());
            else if (ReferenceEquals(cb, AreaCombo))
                AreaCombo_Browse_Click(cb, new RoutedEventArgs());
            else if (ReferenceEquals(cb, RootCombo))
                RootCombo_Browse_Click(cb, new RoutedEventArgs());
            else if (ReferenceEquals(cb, LedgerAccountGroupCombo))
                LedgerAccountGroupCombo_Browse_Click(cb, new RoutedEventArgs());
            else if (ReferenceEquals(cb, CategoryCombo))
                CategoryCombo_Browse_Click(cb, new RoutedEventArgs());
            else if (ReferenceEquals(cb, SalesmanCombo))
                SalesmanCombo_Browse_Click(cb, new RoutedEventArgs());
            else if (ReferenceEquals(cb, DeliveryManCombo))
                DeliveryManCombo_Browse_Click(cb, new RoutedEventArgs());
        }

        /// <summary>
        /// The browse handlers open the same kind of selection window as the auto help, but with no
        /// search text and no current id. Each sends a pick through ApplyLookupSelection and shows
        /// any error as a message.
        /// </summary>
        private void StateCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectionService == null || _context == null) return;
                var selected = _selectionService.ShowSelectionWindow<State>(
                    "Select State",
                    new List<ColumnDefinition>
                    {
                        new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
                        new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                        new ColumnDefinition { Header = "GST Code", PropertyName = "GSTCode", PropertyType = typeof(string), Width = new DataGridLength(100) },
                        new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
                    },
                    query => query.Where(s => s.IsActive));
                if (selected != null)
                {
                    ApplyLookupSelection(StateCombo, selected.Id);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error browsing states: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CityCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectionService == null || _context == null) return;
                // The City browse window also shows each city's PIN code, which the auto help list
                // does not.
                var selected = _selectionService.ShowSelectionWindow<City>(
                    "Select City",
                    new List<ColumnDefinition>
                    {
                        new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
                        new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                        new ColumnDefinition { Header = "State", PropertyName = "State", PropertyType = typeof(object), DisplayMemberPath = "Name", Width = new DataGridLength(150) },
                        new ColumnDefinition { Header = "Pin", PropertyName = "Pincode", PropertyType = typeof(string), Width = new DataGridLength(90) },
                        new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
                    },
                    query => query.Where(c => c.IsActive),
                    null, null, "State");
                if (selected != null)
                {
                    ApplyLookupSelection(CityCombo, selected.Id);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error browsing cities: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AreaCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectionService == null || _context == null) return;
                var selected = _selectionService.ShowSelectionWindow<Area>(
                    "Select Area",
                    new List<ColumnDefinition>
                    {
                        new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
                        new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                        new ColumnDefinition { Header = "Description", PropertyName = "Description", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                        new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
                    },
                    query => query.Where(a => a.IsActive));
                if (selected != null)
                {
                    ApplyLookupSelection(AreaCombo, selected.Id);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error browsing areas: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RootCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectionService == null || _context == null) return;
                var selected = _selectionService.ShowSelectionWindow<Root>(
                    "Select Route",
                    new List<ColumnDefinition>
                    {
                        new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
                        new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                        new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
                    },
                    query => query.Where(r => r.IsActive));
                if (selected != null)
                {
                    ApplyLookupSelection(RootCombo, selected.Id);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error browsing routes: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LedgerAccountGroupCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectionService == null || _context == null) return;
                var selected = _selectionService.ShowSelectionWindow<LedgerAccountGroup>(
                    "Select Account Head",
                    MasterSelectionService.GetLedgerAccountGroupColumns(),
                    query => query.Where(l => l.IsActive));
                if (selected != null)
                {
                    ApplyLookupSelection(LedgerAccountGroupCombo, selected.Id);
                    // As with the auto help, picking an account head here recalculates visibility
                    // and the group-based defaults.
                    UpdateTradingFieldsVisibility();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error browsing account heads: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CategoryCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectionService == null || _context == null) return;
                var selected = _selectionService.ShowSelectionWindow<Category>(
                    "Select Category",
                    new List<ColumnDefinition>
                    {
                        new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
                        new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                        new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
                    },
                    query => query.Where(c => c.IsActive));
                if (selected != null)
                {
                    ApplyLookupSelection(CategoryCombo, selected.Id);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error browsing categories: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SalesmanCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectionService == null || _context == null) return;
                var selected = _selectionService.ShowSelectionWindow<Salesman>(
                    "Select Salesman",
                    MasterSelectionService.GetSalesmanColumns(),
                    query => query.Where(s => s.IsActive));
                if (selected != null)
                {
                    ApplyLookupSelection(SalesmanCombo, selected.Id);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error browsing salesmen: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeliveryManCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectionService == null || _context == null) return;
                var selected = _selectionService.ShowSelectionWindow<DeliveryMan>(
                    "Select Delivery Man",
                    new List<ColumnDefinition>
                    {
                        new ColumnDefinition { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
                        new ColumnDefinition { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                        new ColumnDefinition { Header = "Mobile", PropertyName = "Mobile", PropertyType = typeof(string), Width = new DataGridLength(120) },
                        new ColumnDefinition { Header = "Phone", PropertyName = "Phone", PropertyType = typeof(string), Width = new DataGridLength(120) },
                        new ColumnDefinition { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
                    },
                    query => query.Where(d => d.IsActive));
                if (selected != null)
                {
                    ApplyLookupSelection(DeliveryManCombo, selected.Id);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error browsing delivery men: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The preview handler runs before the focused control sees the key. F10 saves, Ctrl+F9
        /// prints the envelope, and Escape asks before closing. Each of these marks the key
        /// handled.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10))
            {
                Save_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.F9 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Envelope_Click(this, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                if (FormShortcutService.ShowCloseConfirmation("Party Entry"))
                {
                    CloseChildWindow();
                    _onCloseCallback?.Invoke();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// A fallback for the same keys. It acts only on events not already handled, so one press
        /// of F10 or Escape is not processed twice.
        /// </summary>
        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10) && !e.Handled)
            {
                Save_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && !e.Handled)
            {
                if (FormShortcutService.ShowCloseConfirmation("Party Entry"))
                {
                    CloseChildWindow();
                    _onCloseCallback?.Invoke();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Subscribes to the host window's events and the print-name handlers. Because these
        /// handlers are added here, after the constructor has filled the form, loading the record
        /// does not run them.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AttachWindowHandlers();
            
            // Add event handlers for auto-generate print name
            NameTextBox.TextChanged += NameTextBox_TextChanged;
            PrintNameTextBox.TextChanged += PrintNameTextBox_TextChanged;
            // Focus is set again at Loaded priority, after layout, because the earlier call in
            // LoadParty can run before the control is shown.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Removes everything added in UserControl_Loaded, so a control loaded again does not get
        /// duplicate handlers.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            DetachWindowHandlers();
            
            // Remove event handlers
            NameTextBox.TextChanged -= NameTextBox_TextChanged;
            PrintNameTextBox.TextChanged -= PrintNameTextBox_TextChanged;
        }

        /// <summary>
        /// Subscribes only when the host window differs from the one already recorded. The old
        /// window's handlers are removed first, so each window is subscribed at most once.
        /// </summary>
        private void AttachWindowHandlers()
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                if (!ReferenceEquals(_parentWindow, window))
                {
                    DetachWindowHandlers();
                    _parentWindow = window;
                    _parentWindow.Activated += ParentWindow_Activated;
                    _parentWindow.Closed += ParentWindow_Closed;
                }
            }
        }

        private void DetachWindowHandlers()
        {
            if (_parentWindow != null)
            {
                _parentWindow.Activated -= ParentWindow_Activated;
                _parentWindow.Closed -= ParentWindow_Closed;
                _parentWindow = null;
            }
        }

        /// <summary>
        /// Each time the host window is activated, the lookup lists are reloaded, so masters added
        /// elsewhere appear without reopening the form.
        /// </summary>
        private void ParentWindow_Activated(object? sender, EventArgs e)
        {
            RefreshLookupData();
        }

        /// <summary>
        /// Closing the window removes both handlers and clears the reference.
        /// </summary>
        private void ParentWindow_Closed(object? sender, EventArgs e)
        {
            DetachWindowHandlers();
        }

        /// <summary>
        /// Makes each editable lookup combo show the text of its selected item after ids were set
        /// from code.
        /// </summary>
        private void SyncAllLookupComboText()
        {
            MasterComboSelectionHelper.SyncEditableText(StateCombo);
            MasterComboSelectionHelper.SyncEditableText(CityCombo);
            MasterComboSelectionHelper.SyncEditableText(AreaCombo);
            MasterComboSelectionHelper.SyncEditableText(RootCombo);
            MasterComboSelectionHelper.SyncEditableText(LedgerAccountGroupCombo);
            MasterComboSelectionHelper.SyncEditableText(CategoryCombo);
            MasterComboSelectionHelper.SyncEditableText(SalesmanCombo);
            MasterComboSelectionHelper.SyncEditableText(DeliveryManCombo);
        }

        /// <summary>
        /// Reloads all lookup lists and restores each combo's selected id. An id whose row is no
        /// longer active is absent from the new list, so that combo ends up with no selection.
        /// </summary>
        private void RefreshLookupData()
        {
            if (_context == null || StateCombo == null) return;
            
            // Activations within 500 ms of the last reload are skipped, so a burst of activations
            // causes one reload.
            if ((DateTime.Now - _lastLookupRefresh).TotalMilliseconds < 500) return;

            var selectedStateId = GetSelectedId(StateCombo);
            var selectedCityId = GetSelectedId(CityCombo);
            var selectedAreaId = GetSelectedId(AreaCombo);
            var selectedRootId = GetSelectedId(RootCombo);
            var selectedLedgerId = GetSelectedId(LedgerAccountGroupCombo);
            var selectedCategoryId = GetSelectedId(CategoryCombo);
            var selectedSalesmanId = GetSelectedId(SalesmanCombo);
            var selectedDeliveryManId = GetSelectedId(DeliveryManCombo);

            // Selections are read into locals before LoadComboBoxes, because replacing the item
            // lists can clear them.
            LoadComboBoxes();

            StateCombo.SelectedValue = selectedStateId;
            CityCombo.SelectedValue = selectedCityId;
            AreaCombo.SelectedValue = selectedAreaId;
            RootCombo.SelectedValue = selectedRootId;
            LedgerAccountGroupCombo.SelectedValue = selectedLedgerId;
            CategoryCombo.SelectedValue = selectedCategoryId;
            SalesmanCombo.SelectedValue = selectedSalesmanId;
            DeliveryManCombo.SelectedValue = selectedDeliveryManId;
            SyncAllLookupComboText();

            _lastLookupRefresh = DateTime.Now;
        }

        /// <summary>
        /// Returns null for a missing combo or a selected value that is not an int.
        /// </summary>
        private static int? GetSelectedId(Selector? combo)
        {
            return combo?.SelectedValue is int id ? id : null;
        }

        /// <summary>
        /// For a new party, copies the uppercased, trimmed name into PrintName until the user sets
        /// a print name of their own. Edit mode never copies.
        /// </summary>
        private void NameTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isEditMode) return;

            // PrintName is empty again: resume mirroring Name. Re-checked on every
            // Name edit, so a manual print name can always be cleared to come back.
            if (_isPrintNameManuallyEdited && string.IsNullOrWhiteSpace(PrintNameTextBox.Text))
                _isPrintNameManuallyEdited = false;

            if (_isPrintNameManuallyEdited)
                return;

            // Setting PrintName here raises PrintNameTextBox_TextChanged. Focus is not in that box
            // at this point, so the copy is not mistaken for a manual edit.
            var nameText = InputService.ToUppercase(NameTextBox.Text?.Trim());
            PrintNameTextBox.Text = nameText;
        }

        /// <summary>
        /// Tracks whether the print name is the user's own in new-party mode. Clearing the box
        /// hands control back to the Name copy.
        /// </summary>
        private void PrintNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isEditMode) return;

            // PrintName is now empty again: stop treating the value as a manual
            // override so the next Name edit repopulates it automatically.
            if (string.IsNullOrWhiteSpace(PrintNameTextBox.Text))
            {
                _isPrintNameManuallyEdited = false;
                return;
            }

            // Mark as manually edited ONLY when the user actually typed into the
            // PrintName box. Text set from code (form load, Name mirror) must not
            // block the Name → PrintName auto-fill.
            if (PrintNameTextBox.IsKeyboardFocusWithin)
                _isPrintNameManuallyEdited = true;
        }

        /// <summary>
        /// Handler for city selection changes. It fills the state and PIN code only where they are
        /// still empty.
        /// </summary>
        private void CityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyCityLinkedDefaults();
        }

        /// <summary>
        /// Fills an empty state and an empty PIN code from the selected city. Values the user
        /// already entered are never replaced.
        /// </summary>
        private void ApplyCityLinkedDefaults()
        {
            if (CityCombo == null || _context == null) return;
            var selectedCity = CityCombo.SelectedItem as City;
            // If the selected id is not among the loaded items, the city is read from the database
            // without tracking, so its state and PIN code are still available.
            if (selectedCity == null &&
                CityCombo.SelectedValue is int cityId && cityId > 0)
            {
                selectedCity = _context.Cities.AsNoTracking().FirstOrDefault(c => c.Id == cityId);
            }

            if (selectedCity == null) return;

            if (selectedCity.StateId is int cityStateId && cityStateId > 0)
            {
                // The city's state is applied only when no positive state id is selected. A state
                // chosen earlier is kept, even if it differs from the city's.
                if (!(StateCombo.SelectedValue is int selectedStateId && selectedStateId > 0))
                {
                    StateCombo.SelectedValue = cityStateId;
                    MasterComboSelectionHelper.SyncEditableText(StateCombo);
                }
            }

            if (!string.IsNullOrWhiteSpace(selectedCity.Pincode) &&
                string.IsNullOrWhiteSpace(PinCodeTextBox.Text))
            {
                PinCodeTextBox.Text = InputService.ToUppercase(selectedCity.Pincode.Trim());
            }
        }

        /// <summary>
        /// Salts and hashes the customer app PIN (PBKDF2-SHA256, 100k iterations).
        /// Returns (hash, salt) as Base64 strings.
        /// </summary>
        private static (string Hash, string Salt) HashCustomerPin(string pin)
        {
            // Each new PIN gets a fresh 32-byte random salt and a 32-byte PBKDF2 output. Checking
            // a PIN later needs the same iteration count, hash algorithm and output length, so
            // changing any of them would make stored hashes unmatchable.
            var salt = new byte[32];
            System.Security.Cryptography.RandomNumberGenerator.Fill(salt);
            using var pbkdf2 = new System.Security.Cryptography.Rfc2898DeriveBytes(
                pin, salt, 100_000, System.Security.Cryptography.HashAlgorithmName.SHA256);
            return (Convert.ToBase64String(pbkdf2.GetBytes(32)), Convert.ToBase64String(salt));
        }

        /// <summary>
        /// Walks up the visual tree from this control and closes the first MDIChildWindow it finds.
        /// When the control is not inside one, nothing is closed.
        /// </summary>
        private void CloseChildWindow()
        {
            var parent = this as DependencyObject;
            while (parent != null)
            {
                if (parent is MDIChildWindow child)
                {
                    child.Close();
                    return;
                }
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
        }
    }
}
