/*
 * Edits one main company record: fields come from a passed-in entity or, for a new record, start
 * blank with a code from AutoCodeService. Save (button or F10) validates the form and copies the
 * trimmed, uppercased or nulled values onto the tracked entity, or onto a new one it adds. It then
 * calls SaveChanges on the context supplied by the caller. If saving fails, the entity's tracking
 * state is rolled back so the shared context does not retry it. On success, MasterSaveReturnHelper
 * gets the close action, the callbacks and the saved Id; Cancel and Escape close the enclosing MDI
 * child window and then run the close callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class MainCompanyMasterEditControl : UserControl
    {
        /// <summary>
        /// Supplied by the caller and shared with it, so Update, Add and the rollback in
        /// ExecuteSave change tracking state the caller's context also sees.
        /// </summary>
        private readonly MasterDbContext _context;
        /// <summary>
        /// Null for a new record until ExecuteSave adds one; after that it holds the added entity
        /// so the catch block can find its entry and GetSavedMasterId can read its Id.
        /// </summary>
        private MainCompany? _mainCompany;
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        private readonly AutoCodeService _autoCodeService;
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        private readonly Action<int>? _onSavedWithIdCallback;

        private const string ScreenKey = "MainCompanyMaster";

        public MainCompanyMasterEditControl(
            MasterDbContext context,
            ThemeService themeService,
            AutoCodeService autoCodeService,
            MainCompany? mainCompany = null,
            Action? onSaveCallback = null,
            Action? onCloseCallback = null,
            Action<int>? onSavedWithId = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _mainCompany = mainCompany;
            // Edit mode is decided here from whether an entity was supplied, and only
            // ResetForNewEntry changes it later.
            _isEditMode = mainCompany != null;
            _themeService = themeService ?? new ThemeService();
            // The fallback AutoCodeService is built from _context and _themeService, so those two
            // must be assigned before this line.
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
        }

        /// <summary>
        /// Runs on Loaded, so handlers, field values and initial focus are applied once the control
        /// is in the visual tree.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AttachInputHandlers();
            LoadMainCompany();
        }

        private void AttachInputHandlers()
        {
            InputService.AttachUppercaseConverter(CodeTextBox);
            InputService.AttachUppercaseConverter(NameTextBox);
            NavigationService.AttachNavigationHandler(CodeTextBox);
            NavigationService.AttachNavigationHandler(NameTextBox);
            NavigationService.AttachNavigationHandler(MobileTextBox);
            NavigationService.AttachNavigationHandler(PhoneTextBox);
            NavigationService.AttachNavigationHandler(EmailTextBox);

            // Master lock guards
            MasterLockService.ConfigureActiveCheckbox(IsActiveCheckBox);
            MasterLockService.ConfigureEmailTextBox(EmailTextBox);
        }

        private void LoadMainCompany()
        {
            if (_isEditMode && _mainCompany != null)
            {
                CodeTextBox.Text = _mainCompany.Code;
                NameTextBox.Text = _mainCompany.Name;
                MobileTextBox.Text = _mainCompany.Mobile ?? string.Empty;
                PhoneTextBox.Text = _mainCompany.Phone ?? string.Empty;
                EmailTextBox.Text = _mainCompany.Email ?? string.Empty;
                IsActiveCheckBox.IsChecked = _mainCompany.IsActive;
                // Zero or negative discounts show as an empty box; "0.##" keeps at most two
                // decimals, so 12.5 shows "12.5" and 10.00 shows "10".
                Discount1TextBox.Text = _mainCompany.Discount1 > 0 ? _mainCompany.Discount1.ToString("0.##") : "";
                Discount2TextBox.Text = _mainCompany.Discount2 > 0 ? _mainCompany.Discount2.ToString("0.##") : "";
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
            else
            {
                try
                {
                    // If generation throws, a warning is shown and the form still opens with an
                    // empty code the user can type.
                    var code = _autoCodeService.GenerateMainCompanyCode();
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        CodeTextBox.Text = code;
                        // Puts the caret after the generated code so typing appends to it.
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error generating main company code: {ex.Message}", "Code Generation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                IsActiveCheckBox.IsChecked = true;
                Discount1TextBox.Text = "";
                Discount2TextBox.Text = "";
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
        }


        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ExecuteSave();
        }

        private void ExecuteSave()
        {
            // Validation runs before any entity is touched, so a rejected form leaves the context
            // unchanged.
            if (!ValidateForm()) return;

            try
            {
                // Trimmed and uppercased the same way as in ValidateForm, so the duplicate check
                // tested the exact value stored here.
                var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
                var name = InputService.ToUppercase(NameTextBox.Text.Trim());
                var mobileRaw = MobileTextBox.Text?.Trim();
                // Blank or whitespace-only mobile and phone are stored as null, not as empty
                // strings.
                var mobile = string.IsNullOrWhiteSpace(mobileRaw) ? null : mobileRaw;
                var phoneRaw = PhoneTextBox.Text?.Trim();
                var phone = string.IsNullOrWhiteSpace(phoneRaw) ? null : phoneRaw;
                var email = MultiEmailService.NormalizeForStorage(EmailTextBox.Text?.Trim());
                // An indeterminate checkbox counts as active.
                var isActive = IsActiveCheckBox.IsChecked ?? true;

                if (_isEditMode && _mainCompany != null)
                {
                    _mainCompany.Code = code;
                    _mainCompany.Name = name;
                    _mainCompany.Mobile = mobile;
                    _mainCompany.Phone = phone;
                    _mainCompany.Email = email;
                    _mainCompany.IsActive = isActive;
                    _mainCompany.Discount1 = ParseDiscount(Discount1TextBox.Text);
                    _mainCompany.Discount2 = ParseDiscount(Discount2TextBox.Text);
                    // Marks the tracked entity as Modified so SaveChanges writes every property.
                    _context.MainCompanies.Update(_mainCompany);
                }
                else
                {
                    // CreatedDate is set only when adding, from local time; edits leave it as
                    // loaded.
                    var mainCompany = new MainCompany
                    {
                        Code = code,
                        Name = name,
                        Mobile = mobile,
                        Phone = phone,
                        Email = email,
                        IsActive = isActive,
                        Discount1 = ParseDiscount(Discount1TextBox.Text),
                        Discount2 = ParseDiscount(Discount2TextBox.Text),
                        CreatedDate = DateTime.Now
                    };
                    _context.MainCompanies.Add(mainCompany);
                    // Keeping the new entity lets the catch block detach it on failure and lets
                    // GetSavedMasterId read its Id on success.
                    _mainCompany = mainCompany;
                }

                // If this throws, the catch below detaches the added entity or restores the
                // modified one, so the next save does not attempt it again.
                _context.SaveChanges();
                AfterMasterSaveSuccess("Main company saved successfully.");
            }
            catch (Exception ex)
            {
                if (_mainCompany != null)
                {
                    // Rolling back keeps a failed change from being sent again by the next
                    // SaveChanges on this shared context.
                    var entry = _context.Entry(_mainCompany);
                    if (entry.State == EntityState.Added)
                    {
                        // A failed add is detached and the field cleared, so the next save builds
                        // a fresh entity instead of re-adding this one.
                        entry.State = EntityState.Detached;
                        _mainCompany = null;
                    }
                    else if (entry.State == EntityState.Modified)
                    {
                        // A failed edit restores the entity's loaded values; the text boxes still
                        // hold what the user typed, so saving again reapplies it.
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                    }
                }
                MessageBox.Show($"Error saving main company: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Empty, non-numeric or non-positive text returns 0.
        private static decimal ParseDiscount(string? text)
        {
            // Parsing uses the current culture because no format provider is given; "7.5" gives
            // 7.5, while "-3" or "abc" gives 0.
            if (decimal.TryParse(text, out var v) && v > 0) return v;
            return 0;
        }

        /// <summary>
        /// Checks run in order (code, name, code uniqueness, email) and stop at the first failure,
        /// focusing the box at fault.
        /// </summary>
        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(CodeTextBox.Text))
            {
                MessageBox.Show("Code is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                MessageBox.Show("Name is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return false;
            }

            var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
            // Queries the database; in edit mode the record's own Id is excluded, so editing Id 5
            // while keeping its code "ABC" is not a duplicate.
            var existing = _context.MainCompanies.FirstOrDefault(c =>
                c.Code == code && (!_isEditMode || c.Id != _mainCompany!.Id));
            if (existing != null)
            {
                MessageBox.Show($"A main company with code '{code}' already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                CodeTextBox.SelectAll();
                return false;
            }

            // The raw email text is validated here; NormalizeForStorage is applied only when
            // saving.
            if (!MultiEmailService.TryValidate(EmailTextBox.Text, out var emailError))
            {
                MessageBox.Show(emailError, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                EmailTextBox.Focus();
                return false;
            }

            return true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseChildWindow();
            _onCloseCallback?.Invoke();
        }

        /// <summary>
        /// Setting Handled for F10 here normally keeps the bubbling KeyDown for the same key press
        /// from running ExecuteSave a second time.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Whether Escape closes the window is left to MasterEditEscGuard; the lambda runs
                // only when it decides to close.
                MasterEditEscGuard.TryHandleEscape(this, e, () =>
                {
                    CloseChildWindow();
                    _onCloseCallback?.Invoke();
                });
            }
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10))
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

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, sender as UIElement);
        }

        // ---- Master save lifecycle ----

        private void AfterMasterSaveSuccess(string successMessage)
        {
            // The helper gets the close action, both parent callbacks and the Id, so the parent's
            // list can reload or select the saved record.
            MasterSaveReturnHelper.AfterSuccessfulSave(
                successMessage,
                closeEditWindow: CloseChildWindow,
                returnToParent: _onSaveCallback,
                returnToParentWithId: _onSavedWithIdCallback,
                savedId: GetSavedMasterId());
        }

        /// <summary>
        /// Returns 0 when no entity exists yet.
        /// </summary>
        private int GetSavedMasterId() => _mainCompany?.Id ?? 0;
        /// <summary>
        /// Switches to new-record mode and calls LoadMainCompany, whose new-record branch generates
        /// a fresh code and focuses the code box.
        /// </summary>
        private void ResetForNewEntry()
        {
            _mainCompany = null;
            _isEditMode = false;
            CodeTextBox.Text = string.Empty;
            NameTextBox.Text = string.Empty;
            IsActiveCheckBox.IsChecked = true;
            Discount1TextBox.Text = "";
            Discount2TextBox.Text = "";
            LoadMainCompany();
        }

        // ---- Master toolbar handlers ----
        private IReadOnlyList<(string Label, string Value)> GetExportFields() => new List<(string, string)>
        {
            ("Code", CodeTextBox.Text),
            ("Name", NameTextBox.Text)
        };

        /// <summary>
        /// Prints the current text box values, not the saved values, so unsaved edits appear in the
        /// output.
        /// </summary>
        private void PrintCurrentRecord()
            => MasterEditToolbarHelper.PrintKeyFields("Main Company", GetExportFields());

        /// <summary>
        /// The export name is based on the trimmed code, or on "export" when the code box is blank.
        /// </summary>
        private void ExportCurrentRecord()
            => MasterEditToolbarHelper.ExportKeyFieldsCsv("Main Company",
                string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
                GetExportFields());

        private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();
        private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

        /// <summary>
        /// Refresh needs an entity with a positive Id; Reload then overwrites its tracked values
        /// from the database, discarding unsaved changes to the entity before LoadMainCompany
        /// refills the form.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_mainCompany == null || _mainCompany.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("Main Company");
                return;
            }
            try
            {
                _context?.Entry(_mainCompany).Reload();
                LoadMainCompany();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks up the visual tree to the nearest MDIChildWindow and closes it; if the control has
        /// no such ancestor, nothing is closed.
        /// </summary>
        private void CloseChildWindow()
        {
            DependencyObject? parent = this;
            while (parent != null)
            {
                if (parent is MDIChildWindow mdiChild)
                {
                    mdiChild.Close();
                    return;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
        }
    }
}
