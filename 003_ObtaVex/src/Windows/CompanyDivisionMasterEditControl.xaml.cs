/*
 * Edits one company division record, either a division passed in for editing or a new one. When
 * the control loads it fills its combos, copies the division's fields and supplier mappings into
 * the controls, or generates a new code and applies defaults. On save it validates the form and
 * normalises the text. It then inserts or updates the division through the shared context and
 * saves once so the division has an Id, and only then writes the supplier mappings from the grid
 * and saves a second time. `_division` and `_isEditMode` together decide whether a save inserts or
 * updates. `_supplierRows` is both the grid's data and the list of suppliers the save writes.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Printing;
using ObtaVex.Printing.Contracts;
using ObtaVex.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Company division master edit control with toolbar and keyboard support
    /// </summary>
    public partial class CompanyDivisionMasterEditControl : UserControl
    {
        /// <summary>
        /// One context is used for the control's whole lifetime, so entities it tracks survive
        /// between saves; that is why the save path looks in `Local` first and the failure path
        /// restores entity state.
        /// </summary>
        private readonly MasterDbContext _context;
        /// <summary>
        /// Null while a new record is unsaved; after a successful save it holds the tracked entity,
        /// whose Id is handed to the callbacks and used for the supplier mappings.
        /// </summary>
        private CompanyDivision? _division;
        /// <summary>
        /// True when the control was built with a division, and set to true after every successful
        /// save, so a second save updates the row instead of inserting it again.
        /// </summary>
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        private readonly AutoCodeService _autoCodeService;
        private readonly MasterSelectionService _selectionService;
        /// <summary>
        /// Bound to `SuppliersGrid` in `UserControl_Loaded`; adding and removing rows only changes
        /// this list, and `SaveSupplierMappings` treats its contents and order as the set of
        /// mappings to store.
        /// </summary>
        private readonly ObservableCollection<DivisionSupplierRow> _supplierRows = new();
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        private readonly Action<int>? _onSavedWithIdCallback;
        private const string ScreenKey = "CompanyDivisionMaster";

        /// <summary>
        /// Only the context is required; missing services are replaced with new instances built on
        /// the same context. Passing a division selects edit mode. The controls are not filled here
        /// but in `UserControl_Loaded`.
        /// </summary>
        public CompanyDivisionMasterEditControl(
            MasterDbContext context,
            ThemeService themeService,
            AutoCodeService autoCodeService,
            MasterSelectionService selectionService,
            CompanyDivision? division = null,
            Action? onSaveCallback = null,
            Action? onCloseCallback = null,
            Action<int>? onSavedWithId = null)
        {
            InitializeComponent();
            ObtaVex.Services.MasterFormEnterNavigation.Attach(this);
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _division = division;
            _isEditMode = division != null;
            _themeService = themeService ?? new ThemeService();
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _selectionService = selectionService ?? new MasterSelectionService(_context, _themeService);
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
        }

        /// <summary>
        /// Order matters here: the frequency, weekday and main company combos get their items
        /// before `LoadDivision` assigns `SelectedItem` values that must exist in those lists. The
        /// grid is bound before rows are loaded into it, and the preview is computed last from the
        /// loaded values.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AttachInputHandlers();
            LoadFrequencyCombos();
            LoadComboBoxes();
            AttachAutoHelp();
            SuppliersGrid.ItemsSource = _supplierRows;
            LoadDivision();
            UpdateCyclePreview();
        }

        private void LoadFrequencyCombos()
        {
            // Binding the typed enum values makes `SelectedItem` a `StatementFrequency`, so the
            // `is StatementFrequency` checks in save and preview succeed; `ItemStringFormat` shows
            // each value's name.
            FrequencyCombo.ItemsSource = Enum.GetValues<StatementFrequency>();
            FrequencyCombo.DisplayMemberPath = null;
            FrequencyCombo.ItemStringFormat = "{0}";
            // Items are `DayOfWeek` values, so the stored `int` weekly day can be cast back and
            // selected directly.
            WeeklyDayCombo.ItemsSource = Enum.GetValues<DayOfWeek>();
        }

        private void AttachAutoHelp()
        {
            if (_selectionService == null)
            {
                return;
            }

            // The first delegate reloads the active companies, then opens the picker with the
            // combo's typed text as the search and the currently resolved id as the preselection,
            // and applies the chosen company. The second delegate reports the currently resolved
            // id to the helper.
            AutoHelpService.AttachAutoHelp(MainCompanyCombo,
                () =>
                {
                    RefreshMainCompanyCombo();
                    var searchText = MasterComboSelectionHelper.ResolveHelpSearchText(MainCompanyCombo);
                    var selectedId = ResolveMainCompanyId();
                    var selected = _selectionService.ShowSelectionWindow<MainCompany>(
                        "Select Main Company",
                        MasterSelectionService.GetMainCompanyColumns(),
                        query => query.Where(m => m.IsActive),
                        searchText,
                        selectedId);

                    if (selected != null)
                    {
                        SetMainCompanySelection(selected);
                    }
                },
                () => ResolveMainCompanyId());
        }

        private void AttachInputHandlers()
        {
            // Uppercase converters
            InputService.AttachUppercaseConverter(CodeTextBox);
            InputService.AttachUppercaseConverter(NameTextBox);
            InputService.AttachUppercaseConverter(ShortNameTextBox);
            InputService.AttachUppercaseConverter(RackTextBox);
            InputService.AttachUppercaseConverter(ShelfTextBox);

            // Navigation handlers
            NavigationService.AttachNavigationHandler(CodeTextBox);
            NavigationService.AttachNavigationHandler(MainCompanyCombo);
            NavigationService.AttachNavigationHandler(NameTextBox);
            NavigationService.AttachNavigationHandler(ShortNameTextBox);
            NavigationService.AttachNavigationHandler(MobileTextBox);
            NavigationService.AttachNavigationHandler(PhoneTextBox);
            NavigationService.AttachNavigationHandler(RackTextBox);
            NavigationService.AttachNavigationHandler(ShelfTextBox);
            NavigationService.AttachNavigationHandler(MultipleEmailsTextBox);
            NavigationService.AttachNavigationHandler(CycleTextBox);
            NavigationService.AttachNavigationHandler(FrequencyCombo);
            NavigationService.AttachNavigationHandler(WeeklyDayCombo);
            // Both lost focus and every text change refresh the preview, so it follows each
            // keystroke in the cycle box.
            CycleTextBox.LostFocus += (_, _) => UpdateCyclePreview();
            CycleTextBox.TextChanged += (_, _) => UpdateCyclePreview();

            MasterLockService.ConfigureActiveCheckbox(IsActiveCheckBox);
            MasterLockService.ConfigureEmailTextBox(MultipleEmailsTextBox);
        }

        private void LoadComboBoxes()
        {
            RefreshMainCompanyCombo();
        }

        /// <summary>
        /// Reloads the active companies, sorted by name, as untracked snapshots. When `selectId` is
        /// given, that company is selected. If the id belongs to an inactive company it is not in
        /// the list, `FirstOrDefault` returns null, and the combo stays unselected. Load errors are
        /// shown in a message box and not rethrown.
        /// </summary>
        private void RefreshMainCompanyCombo(int? selectId = null)
        {
            try
            {
                var companies = _context.MainCompanies
                    .AsNoTracking()
                    .Where(m => m.IsActive)
                    .OrderBy(m => m.Name)
                    .ToList();
                MainCompanyCombo.ItemsSource = companies;
                if (selectId.HasValue)
                {
                    SetMainCompanySelection(companies.FirstOrDefault(c => c.Id == selectId.Value));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading main companies: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets value, item and text together so that `ResolveMainCompanyId` succeeds on its first
        /// check. A null company is ignored, so a failed lookup leaves the current selection as it
        /// was.
        /// </summary>
        private void SetMainCompanySelection(MainCompany? company)
        {
            if (company == null)
            {
                return;
            }

            MainCompanyCombo.SelectedValue = company.Id;
            MainCompanyCombo.SelectedItem = company;
            MainCompanyCombo.Text = company.Name;
        }

        /// <summary>
        /// Tries the sources in order: an `int` `SelectedValue`, then a `MainCompany`
        /// `SelectedItem`, then the typed text. The trimmed text is matched exactly against an
        /// active company's name or code. Example: nothing is selected and the user typed "ABC", so
        /// the query looks for an active company named or coded "ABC". If none exists the result is
        /// null, which `ValidateForm` reports as a missing main company.
        /// </summary>
        private int? ResolveMainCompanyId()
        {
            if (MainCompanyCombo.SelectedValue is int id)
            {
                return id;
            }

            if (MainCompanyCombo.SelectedItem is MainCompany selected)
            {
                return selected.Id;
            }

            var text = MainCompanyCombo.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            return _context.MainCompanies
                .AsNoTracking()
                .Where(m => m.IsActive && (m.Name == text || m.Code == text))
                .Select(m => (int?)m.Id)
                .FirstOrDefault();
        }

        /// <summary>
        /// In edit mode each field of `_division` is copied into its control. Otherwise a code is
        /// generated and the new-record defaults are applied. Both paths end by focusing the code
        /// box.
        /// </summary>
        private void LoadDivision()
        {
            if (_isEditMode && _division != null)
            {
                CodeTextBox.Text = _division.Code;
                // Passing the division's company id both reloads the list and selects that company
                // in one step.
                RefreshMainCompanyCombo(_division.MainCompanyId);
                NameTextBox.Text = _division.Name;
                ShortNameTextBox.Text = _division.ShortName ?? string.Empty;
                MobileTextBox.Text = _division.Mobile ?? string.Empty;
                PhoneTextBox.Text = _division.Phone ?? string.Empty;
                RackTextBox.Text = _division.Rack ?? string.Empty;
                ShelfTextBox.Text = _division.Shelf ?? string.Empty;
                MultipleEmailsTextBox.Text = _division.MultipleEmails ?? string.Empty;
                WhatsAppOptInCheckBox.IsChecked = _division.WhatsAppOptIn;
                CycleTextBox.Text = _division.Cycle.ToString();
                FrequencyCombo.SelectedItem = _division.StatementFrequency;
                // A null weekly day is shown as Saturday. The combo is only enabled when the
                // frequency is Weekly, which matches `FrequencyCombo_SelectionChanged`.
                WeeklyDayCombo.SelectedItem = (DayOfWeek)(_division.WeeklyCollectionDay ?? (int)DayOfWeek.Saturday);
                WeeklyDayCombo.IsEnabled = _division.StatementFrequency == StatementFrequency.Weekly;
                IsActiveCheckBox.IsChecked = _division.IsActive;
                // Zero or negative discounts show as an empty box. The "0.##" format drops
                // trailing zeros, so 12.50 shows as "12.5" and 7.00 as "7".
                Discount1TextBox.Text = _division.Discount1 > 0 ? _division.Discount1.ToString("0.##") : "";
                Discount2TextBox.Text = _division.Discount2 > 0 ? _division.Discount2.ToString("0.##") : "";
                LoadSupplierMappings(_division.Id);
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
            else
            {
                try
                {
                    // If code generation fails, a warning is shown and the defaults below are
                    // still applied, leaving the code box for the user to fill.
                    var generatedCode = _autoCodeService.GenerateCompanyDivisionCode();
                    if (!string.IsNullOrWhiteSpace(generatedCode))
                    {
                        CodeTextBox.Text = generatedCode;
                        // The caret is placed after the generated code so that typing extends it
                        // rather than inserting at the start.
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error generating company division code: {ex.Message}", "Code Generation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                IsActiveCheckBox.IsChecked = true;
                Discount1TextBox.Text = "";
                Discount2TextBox.Text = "";
                // New records start with cycle day 1, Monthly frequency, Saturday preselected but
                // disabled, active checked and no suppliers.
                CycleTextBox.Text = "1";
                FrequencyCombo.SelectedItem = StatementFrequency.Monthly;
                WeeklyDayCombo.SelectedItem = DayOfWeek.Saturday;
                WeeklyDayCombo.IsEnabled = false;
                _supplierRows.Clear();
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
        }

        /// <summary>
        /// Rebuilds the grid rows from the database. Mappings are joined to their party, with the
        /// city included, filtered to this division, and ordered by `DisplayOrder` then party name.
        /// Because this is an inner join, a mapping whose party row is absent produces no row. A
        /// non-positive id only clears the list.
        /// </summary>
        private void LoadSupplierMappings(int divisionId)
        {
            _supplierRows.Clear();
            if (divisionId <= 0)
            {
                return;
            }

            var rows = _context.CompanyDivisionSuppliers
                .AsNoTracking()
                .Join(_context.Parties.AsNoTracking().Include(p => p.City),
                    map => map.PartyId,
                    party => party.Id,
                    (map, party) => new { map, party })
                .Where(x => x.map.CompanyDivisionId == divisionId)
                .OrderBy(x => x.map.DisplayOrder)
                .ThenBy(x => x.party.Name)
                .Select(x => new DivisionSupplierRow
                {
                    MappingId = x.map.Id,
                    PartyId = x.map.PartyId,
                    PartyCode = x.party.Code,
                    PartyName = x.party.Name,
                    CityName = x.party.City != null ? x.party.City.Name : string.Empty,
                    IsPrimary = x.map.IsPrimary,
                    IsActive = x.map.IsActive,
                    DisplayOrder = x.map.DisplayOrder
                })
                .ToList();

            foreach (var row in rows)
            {
                _supplierRows.Add(row);
            }
        }

        /// <summary>
        /// The picker lists only active parties that have a ledger account group with the code in
        /// the filter and are not already in the grid. The first supplier added becomes primary.
        /// `DisplayOrder` is the row count before the add, because the initializer is evaluated
        /// before `Add`; for example the third supplier gets 2. Nothing is written until the
        /// division is saved.
        /// </summary>
        private void AddSupplier_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A snapshot of the party ids already in the grid, taken before the picker opens
                // and captured by the filter lambda.
                var existingIds = _supplierRows.Select(r => r.PartyId).ToHashSet();
                var selected = _selectionService.ShowSelectionWindow<Party>(
                    "Select Supplier",
                    MasterSelectionService.GetPartyColumns(),
                    query => query
                        .Include(p => p.City)
                        .Include(p => p.LedgerAccountGroup)
                        .Where(p => p.IsActive
                                    && p.LedgerAccountGroup != null
                                    && p.LedgerAccountGroup.Code == "1000"
                                    && !existingIds.Contains(p.Id))
                        .OrderBy(p => p.Name));

                if (selected == null)
                {
                    return;
                }

                // This check repeats the exclusion made by the picker's filter, so a duplicate row
                // can never enter the grid through this handler.
                if (_supplierRows.Any(r => r.PartyId == selected.Id))
                {
                    MessageBox.Show("This supplier is already mapped.", "Suppliers",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                _supplierRows.Add(new DivisionSupplierRow
                {
                    PartyId = selected.Id,
                    PartyCode = selected.Code,
                    PartyName = selected.Name,
                    CityName = selected.City?.Name ?? string.Empty,
                    IsPrimary = _supplierRows.Count == 0,
                    IsActive = true,
                    DisplayOrder = _supplierRows.Count
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error adding supplier: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only the grid's list changes here; the stored mapping is deleted by
        /// `SaveSupplierMappings` on the next save.
        /// </summary>
        private void RemoveSupplier_Click(object sender, RoutedEventArgs e)
        {
            if (SuppliersGrid.SelectedItem is not DivisionSupplierRow row)
            {
                MessageBox.Show("Select a supplier row to remove.", "Suppliers",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _supplierRows.Remove(row);
        }

        /// <summary>
        /// Brings the stored mappings in line with the grid. Mappings whose party is no longer in
        /// the grid are removed, and the others are updated or added with `DisplayOrder` taken from
        /// their grid position. Only the first row flagged primary, in grid order, stays primary.
        /// Example: rows A(primary), B(primary), C become A primary, B and C not, with orders 0, 1,
        /// 2. Changes are only staged, and the caller saves them.
        /// </summary>
        private void SaveSupplierMappings(int divisionId)
        {
            // This is a tracked query, so the property changes made below on these entities are
            // written by the caller's `SaveChanges`.
            var existing = _context.CompanyDivisionSuppliers
                .Where(m => m.CompanyDivisionId == divisionId)
                .ToList();

            var keepPartyIds = _supplierRows.Select(r => r.PartyId).ToHashSet();

            foreach (var map in existing.Where(m => !keepPartyIds.Contains(m.PartyId)))
            {
                _context.CompanyDivisionSuppliers.Remove(map);
            }

            var displayOrder = 0;
            var hasPrimary = false;
            foreach (var row in _supplierRows)
            {
                // Once one row has claimed primary, `hasPrimary` stops every later flagged row
                // from also being stored as primary.
                var isPrimary = row.IsPrimary && !hasPrimary;
                if (isPrimary)
                {
                    hasPrimary = true;
                }

                var mapping = existing.FirstOrDefault(m => m.PartyId == row.PartyId);
                if (mapping == null)
                {
                    mapping = new CompanyDivisionSupplier
                    {
                        CompanyDivisionId = divisionId,
                        PartyId = row.PartyId
                    };
                    _context.CompanyDivisionSuppliers.Add(mapping);
                }

                mapping.IsPrimary = isPrimary;
                mapping.IsActive = row.IsActive;
                mapping.DisplayOrder = displayOrder++;
            }

            // When no row was flagged, the kept mapping with the lowest `DisplayOrder` is made
            // primary, looked up first among the entities this context tracks, which include the
            // ones just added. Example: unflagged rows B and C give B, order 0, the primary flag.
            if (!hasPrimary && _supplierRows.Count > 0)
            {
                var first = _context.CompanyDivisionSuppliers.Local
                    .Where(m => m.CompanyDivisionId == divisionId && keepPartyIds.Contains(m.PartyId))
                    .OrderBy(m => m.DisplayOrder)
                    .FirstOrDefault();
                if (first == null)
                {
                    // If the tracked set yields nothing, the fallback searches the mappings loaded
                    // from the database at the start of this method.
                    first = existing.Where(m => keepPartyIds.Contains(m.PartyId)).OrderBy(m => m.DisplayOrder).FirstOrDefault();
                }

                if (first != null)
                {
                    first.IsPrimary = true;
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ExecuteSave();
        }

        /// <summary>
        /// Closes the hosting window and then notifies the caller; nothing is written to the
        /// database.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseChildWindow();
            _onCloseCallback?.Invoke();
        }

        /// <summary>
        /// Normalises the input before writing: text is trimmed, and code, name, short name, rack
        /// and shelf are uppercased. Blank optional fields become null. The division is saved first
        /// so a new record receives its Id, and the supplier mappings, which need that Id, are
        /// saved in a second `SaveChanges`. On failure the division's tracked state is rolled back
        /// and the inner error is shown.
        /// </summary>
        private void ExecuteSave()
        {
            if (!ValidateForm())
            {
                return;
            }

            try
            {
                var codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());
                var mainCompanyId = ResolveMainCompanyId();
                var nameValue = InputService.ToUppercase(NameTextBox.Text.Trim());
                var shortNameValue = ShortNameTextBox.Text?.Trim();
                var shortNameProcessed = string.IsNullOrWhiteSpace(shortNameValue)
                    ? null
                    : InputService.ToUppercase(shortNameValue);
                var mobileValue = MobileTextBox.Text?.Trim();
                var mobileProcessed = string.IsNullOrWhiteSpace(mobileValue) ? null : mobileValue;
                var phoneValue = PhoneTextBox.Text?.Trim();
                var phoneProcessed = string.IsNullOrWhiteSpace(phoneValue) ? null : phoneValue;
                var rackValue = RackTextBox.Text?.Trim();
                var rackProcessed = string.IsNullOrWhiteSpace(rackValue) ? null : InputService.ToUppercase(rackValue);
                var shelfValue = ShelfTextBox.Text?.Trim();
                var shelfProcessed = string.IsNullOrWhiteSpace(shelfValue) ? null : InputService.ToUppercase(shelfValue);
                var emailValue = MultiEmailService.NormalizeForStorage(MultipleEmailsTextBox.Text?.Trim());
                var cycleDay = ParseCycleDay();
                // Falls back to Monthly when no frequency is selected, the same fallback the
                // preview uses.
                var frequency = FrequencyCombo.SelectedItem is StatementFrequency f ? f : StatementFrequency.Monthly;
                // A weekly day is stored only for Weekly frequency; any other frequency writes
                // null, so switching away from Weekly clears the stored day.
                int? weeklyDay = frequency == StatementFrequency.Weekly && WeeklyDayCombo.SelectedItem is DayOfWeek d
                    ? (int)d
                    : null;
                // An indeterminate checkbox (null) counts as active.
                var isActive = IsActiveCheckBox.IsChecked ?? true;
                var whatsAppOptIn = WhatsAppOptInCheckBox.IsChecked == true;

                if (_isEditMode && _division != null)
                {
                    // Checks the context's `Local` cache first, which avoids a database query when
                    // the entity is already tracked, and otherwise loads it. The edits are then
                    // made on the instance this context tracks, found by Id, rather than on the
                    // object passed in.
                    var division = _context.CompanyDivisions.Local.FirstOrDefault(d => d.Id == _division.Id)
                        ?? _context.CompanyDivisions.FirstOrDefault(d => d.Id == _division.Id);
                    if (division == null)
                    {
                        MessageBox.Show("Company division not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    division.Code = codeValue;
                    // `ValidateForm` has already required a resolvable company id, so
                    // `GetValueOrDefault` is not expected to produce 0 here.
                    division.MainCompanyId = mainCompanyId.GetValueOrDefault();
                    division.Name = nameValue;
                    division.ShortName = shortNameProcessed;
                    division.Mobile = mobileProcessed;
                    division.Phone = phoneProcessed;
                    division.Rack = rackProcessed;
                    division.Shelf = shelfProcessed;
                    division.MultipleEmails = emailValue;
                    // Keeps the original opt-in time while the box stays checked, stamps the
                    // current UTC time on a new opt-in, and clears the time on opt-out.
                    division.WhatsAppOptInUtc = whatsAppOptIn ? (division.WhatsAppOptInUtc ?? DateTime.UtcNow) : null;
                    division.WhatsAppOptIn = whatsAppOptIn;
                    division.Cycle = cycleDay;
                    division.StatementFrequency = frequency;
                    division.WeeklyCollectionDay = weeklyDay;
                    division.IsActive = isActive;
                    division.Discount1 = ParseDiscount(Discount1TextBox.Text);
                    division.Discount2 = ParseDiscount(Discount2TextBox.Text);
                    division.MainCompany = null;
                    // From here on `_division` refers to the tracked instance, so the Id and the
                    // rollback below apply to the entity that is actually saved.
                    _division = division;
                }
                else
                {
                    _division = new CompanyDivision
                    {
                        Code = codeValue,
                        MainCompanyId = mainCompanyId.GetValueOrDefault(),
                        Name = nameValue,
                        ShortName = shortNameProcessed,
                        Mobile = mobileProcessed,
                        Phone = phoneProcessed,
                        Rack = rackProcessed,
                        Shelf = shelfProcessed,
                        MultipleEmails = emailValue,
                        WhatsAppOptInUtc = whatsAppOptIn ? DateTime.UtcNow : null,
                        WhatsAppOptIn = whatsAppOptIn,
                        Cycle = cycleDay,
                        StatementFrequency = frequency,
                        WeeklyCollectionDay = weeklyDay,
                        IsActive = isActive,
                        Discount1 = ParseDiscount(Discount1TextBox.Text),
                        Discount2 = ParseDiscount(Discount2TextBox.Text),
                        CreatedDate = DateTime.Now
                    };

                    _context.CompanyDivisions.Add(_division);
                }

                // After this save a new division has its database-generated Id, which
                // `SaveSupplierMappings` needs for the new mapping rows.
                _context.SaveChanges();

                if (_division != null)
                {
                    // Switching to edit mode means a repeated save after success updates this row
                    // instead of inserting a duplicate.
                    _isEditMode = true;
                    SaveSupplierMappings(_division.Id);
                    _context.SaveChanges();
                }

                AfterMasterSaveSuccess("Company division saved successfully.");
            }
            catch (Exception ex)
            {
                // An entity still marked Added is detached so that a retry does not queue a second
                // insert. A Modified entity gets its original values back and is marked Unchanged,
                // so the shared context holds no pending edits to the division.
                if (_division != null && _context.Entry(_division).State == EntityState.Added)
                {
                    _context.Entry(_division).State = EntityState.Detached;
                }
                else if (_division != null && _context.Entry(_division).State == EntityState.Modified)
                {
                    _context.Entry(_division).CurrentValues.SetValues(_context.Entry(_division).OriginalValues);
                    _context.Entry(_division).State = EntityState.Unchanged;
                }

                // The inner exception is preferred because EF Core wraps database errors in a
                // `DbUpdateException` whose own message is generic.
                var message = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                MessageBox.Show($"Error saving company division: {message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure, showing a message and focusing
        /// the field at fault: code, main company, name, cycle day (an integer from 1 to 31),
        /// unique code, then the email list. Uniqueness compares the trimmed, uppercased code with
        /// every stored division, excluding the division's own Id in edit mode.
        /// </summary>
        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(CodeTextBox.Text))
            {
                MessageBox.Show("Code is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                return false;
            }

            if (!ResolveMainCompanyId().HasValue)
            {
                MessageBox.Show("Main Company is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                MainCompanyCombo.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                MessageBox.Show("Name is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return false;
            }

            if (!int.TryParse(CycleTextBox.Text?.Trim(), out var cycleDay) || cycleDay < 1 || cycleDay > 31)
            {
                MessageBox.Show("Cycle day must be between 1 and 31.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CycleTextBox.Focus();
                return false;
            }

            // Validate unique code
            var codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());
            if (_isEditMode && _division != null)
            {
                if (_context.CompanyDivisions.Any(d => d.Code == codeValue && d.Id != _division.Id))
                {
                    MessageBox.Show("Another company division with the same code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            else
            {
                if (_context.CompanyDivisions.Any(d => d.Code == codeValue))
                {
                    MessageBox.Show("Company division code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }

            if (!MultiEmailService.TryValidate(MultipleEmailsTextBox.Text, out var emailError))
            {
                MessageBox.Show(emailError, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                MultipleEmailsTextBox.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Empty, non-numeric, zero or negative text yields 0; for example "-5" gives 0 and "7.5"
        /// gives 7.5. `decimal.TryParse` uses the current culture's number format.
        /// </summary>
        private static decimal ParseDiscount(string? text)
        {
            if (!decimal.TryParse(text, out var value) || value <= 0)
            {
                return 0;
            }

            return value;
        }

        /// <summary>
        /// Clamps the value into the range 1 to 31: invalid or low values become 1 and high values
        /// become 31, so "abc" gives 1 and "45" gives 31. The preview calls this on every
        /// keystroke, so it never fails. `ValidateForm` rejects out-of-range text before any save.
        /// </summary>
        private int ParseCycleDay()
        {
            if (!int.TryParse(CycleTextBox.Text?.Trim(), out var day) || day < 1)
            {
                day = 1;
            }

            return Math.Min(day, 31);
        }

        /// <summary>
        /// The weekday picker is enabled only for Weekly, and the preview is refreshed because the
        /// period description depends on the frequency.
        /// </summary>
        private void FrequencyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            WeeklyDayCombo.IsEnabled = FrequencyCombo.SelectedItem is StatementFrequency f
                && f == StatementFrequency.Weekly;
            UpdateCyclePreview();
        }

        /// <summary>
        /// Builds a temporary, never-added division from the current controls, using the same
        /// fallbacks as save (Monthly and Saturday), and shows the period text the cycle service
        /// produces for it.
        /// </summary>
        private void UpdateCyclePreview()
        {
            var division = new CompanyDivision
            {
                Cycle = ParseCycleDay(),
                StatementFrequency = FrequencyCombo.SelectedItem is StatementFrequency f
                    ? f
                    : StatementFrequency.Monthly,
                WeeklyCollectionDay = WeeklyDayCombo.SelectedItem is DayOfWeek wd
                    ? (int)wd
                    : (int)DayOfWeek.Saturday
            };

            CyclePreviewText.Text = StatementCycleService.DescribePeriod(division);
        }

        /// <summary>
        /// The tunnelling handler sees keys before the focused child does. F10 saves and marks the
        /// key handled. Escape is passed to the guard together with the close-and-notify action to
        /// run.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ObtaVex.Services.KeyboardService.IsKey(e, Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                MasterEditEscGuard.TryHandleEscape(this, e, () =>
                {
                    CloseChildWindow();
                    _onCloseCallback?.Invoke();
                });
            }
        }

        /// <summary>
        /// Bubbling handler with the same F10 and Escape behaviour as the preview handler above.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (ObtaVex.Services.KeyboardService.IsKey(e, Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                MasterEditEscGuard.TryHandleEscape(this, e, () =>
                {
                    CloseChildWindow();
                    _onCloseCallback?.Invoke();
                });
            }
        }

        /// <summary>
        /// Enter in the cycle box refreshes the preview. Enter in any text box is then left to
        /// other handlers and is not passed to the navigation service; all other keys are.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender == CycleTextBox && e.Key == Key.Enter)
            {
                UpdateCyclePreview();
            }

            if (e.Key == Key.Enter)
            {
                return;
            }

            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        /// <summary>
        /// While a combo's drop-down is open, Enter is left to the combo so that it can commit the
        /// highlighted item.
        /// </summary>
        private void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.IsDropDownOpen && e.Key == Key.Enter)
            {
                return;
            }

            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        /// <summary>
        /// Opens the same active-company picker as auto-help, but without search text or a
        /// preselected id, and applies the choice.
        /// </summary>
        private void MainCompanyCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectionService == null || _context == null) return;
                RefreshMainCompanyCombo();
                var selected = _selectionService.ShowSelectionWindow<MainCompany>(
                    "Select Main Company",
                    MasterSelectionService.GetMainCompanyColumns(),
                    query => query.Where(m => m.IsActive));
                if (selected != null)
                {
                    SetMainCompanySelection(selected);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error browsing main companies: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Passes the close action, both callbacks and the saved Id to the shared helper.
        /// </summary>
        private void AfterMasterSaveSuccess(string successMessage)
        {
            MasterSaveReturnHelper.AfterSuccessfulSave(
                successMessage,
                CloseChildWindow,
                _onSaveCallback,
                _onSavedWithIdCallback,
                GetSavedMasterId());
        }

        /// <summary>
        /// Returns 0 when no division has been saved yet.
        /// </summary>
        private int GetSavedMasterId() => _division?.Id ?? 0;

        /// <summary>
        /// Clears the record, the mode and the fields. Because `_isEditMode` is now false,
        /// `LoadDivision` takes the new-record path and generates a fresh code and the defaults.
        /// </summary>
        private void ResetForNewEntry()
        {
            _division = null;
            _isEditMode = false;
            CodeTextBox.Text = string.Empty;
            NameTextBox.Text = string.Empty;
            ShortNameTextBox.Text = string.Empty;
            MobileTextBox.Text = string.Empty;
            PhoneTextBox.Text = string.Empty;
            RackTextBox.Text = string.Empty;
            ShelfTextBox.Text = string.Empty;
            MultipleEmailsTextBox.Text = string.Empty;
            WhatsAppOptInCheckBox.IsChecked = false;
            IsActiveCheckBox.IsChecked = true;
            _supplierRows.Clear();
            LoadDivision();
        }

        /// <summary>
        /// The key fields used by print and export: code, name, and supplier party names joined
        /// with "; ".
        /// </summary>
        private IReadOnlyList<(string Label, string? Value)> GetExportFields() =>
            new List<(string, string?)>
            {
                ("Code", CodeTextBox.Text),
                ("Name", NameTextBox.Text),
                ("Suppliers", string.Join("; ", _supplierRows.Select(r => r.PartyName)))
            };

        private void PrintCurrentRecord()
        {
            Services.MasterEditToolbarHelper.PrintKeyFields("Company Division", GetExportFields());
        }

        private void ExportCurrentRecord()
        {
            // Passes the trimmed code, or "export" when the code box is blank, to the export
            // helper as the record identifier.
            var code = string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim();
            Services.MasterEditToolbarHelper.ExportKeyFieldsCsv("Company Division", code, GetExportFields());
        }

        private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();
        private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

        /// <summary>
        /// Only a saved record (Id above 0) can be refreshed. Reloading overwrites the entity with
        /// database values. `LoadDivision` then repopulates every control and re-reads the supplier
        /// mappings, so any unsaved grid changes are discarded.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_division == null || _division.Id <= 0)
            {
                Services.MasterEditToolbarHelper.ShowNothingToRefresh("Company Division");
                return;
            }

            try
            {
                _context?.Entry(_division).Reload();
                LoadDivision();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Refresh failed:\n" + ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks up the visual tree to the nearest `MDIChildWindow` and closes it. If the control
        /// has no such ancestor, the walk ends at the root and nothing is closed.
        /// </summary>
        private void CloseChildWindow()
        {
            // Find parent MDIChildWindow and close it
            DependencyObject? parent = this;
            while (parent != null)
            {
                if (parent is MDIChildWindow childWindow)
                {
                    childWindow.Close();
                    break;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
        }

        /// <summary>
        /// A grid row for one supplier mapping. Only `IsPrimary` and `IsActive` raise change
        /// notifications, and their setters return early when the value is unchanged, so no
        /// redundant events fire. The other properties are set once when the row is created.
        /// </summary>
        private sealed class DivisionSupplierRow : INotifyPropertyChanged
        {
            public int MappingId { get; set; }
            public int PartyId { get; set; }
            public string PartyCode { get; set; } = string.Empty;
            public string PartyName { get; set; } = string.Empty;
            public string CityName { get; set; } = string.Empty;
            public int DisplayOrder { get; set; }
            private bool _isPrimary;
            public bool IsPrimary
            {
                get => _isPrimary;
                set
                {
                    if (_isPrimary == value) return;
                    _isPrimary = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// New rows default to active, matching the `IsActive = true` set when suppliers are
            /// added.
            /// </summary>
            private bool _isActive = true;
            public bool IsActive
            {
                get => _isActive;
                set
                {
                    if (_isActive == value) return;
                    _isActive = value;
                    OnPropertyChanged();
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            private void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
