/*
 * Shows a form for creating or editing one Salesman and saves it through a MasterDbContext that
 * the caller owns and shares. In edit mode the form is filled from the passed entity; in create
 * mode it proposes a generated code and defaults Active to true. On save the form is validated
 * first, then the field text is trimmed and normalized, and the tracked entity is either updated
 * or a new one is added. Because the context is shared, a failed save puts the tracked entry back
 * so that a later SaveChanges from another screen does not write it. After a successful save,
 * MasterSaveReturnHelper receives the saved Id. Closing walks up the visual tree to the hosting
 * MDIChildWindow.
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
    /// <summary>
    /// Inline edit/create form specialised for Salesman master records, MDI embedded.
    /// </summary>
    public partial class SalesmanMasterEditControl : UserControl
    {
        private const string ScreenKey = "SalesmanMaster";

        /// <summary>
        /// Supplied by the creating window and never disposed here, so any entry left Added or
        /// Modified stays pending for every other user of the same context.
        /// </summary>
        private readonly MasterDbContext _context;
        /// <summary>
        /// Null in create mode until ExecuteSave adds a new entity; after that it holds the entity
        /// so GetSavedMasterId can read the Id filled in by SaveChanges.
        /// </summary>
        private Salesman? _salesman;
        /// <summary>
        /// Fixed from whether an entity was passed; it picks the update or add path and which
        /// duplicate-code query ValidateForm runs.
        /// </summary>
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        private readonly AutoCodeService _autoCodeService;
        /// <summary>
        /// Receives the saved record's Id, or 0 when no entity is held.
        /// </summary>
        private readonly Action<int>? _onSaveCallback;
        private readonly Action? _onCloseCallback;

        /// <summary>
        /// The context is mandatory, while the theme and code services fall back to new instances
        /// when null; the fallback AutoCodeService is built on the same context.
        /// </summary>
        public SalesmanMasterEditControl(MasterDbContext context, ThemeService themeService, AutoCodeService autoCodeService, Salesman? salesman = null, Action<int>? onSaveCallback = null, Action? onCloseCallback = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _salesman = salesman;
            _isEditMode = salesman != null;
            _themeService = themeService ?? new ThemeService();
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
        }

        /// <summary>
        /// Handlers are attached before the fields are filled, so the fields already have them when
        /// LoadSalesman writes text and sets focus.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AttachInputHandlers();
            LoadSalesman();
        }

        private void AttachInputHandlers()
        {
            InputService.AttachUppercaseConverter(CodeTextBox);
            InputService.AttachUppercaseConverter(NameTextBox);
            InputService.AttachUppercaseConverter(AddressTextBox);

            NavigationService.AttachNavigationHandler(CodeTextBox);
            NavigationService.AttachNavigationHandler(NameTextBox);
            NavigationService.AttachNavigationHandler(MobileTextBox);
            NavigationService.AttachNavigationHandler(PhoneTextBox);
            NavigationService.AttachNavigationHandler(EmailTextBox);
            NavigationService.AttachNavigationHandler(AddressTextBox);

            MasterLockService.ConfigureActiveCheckbox(IsActiveCheckBox);
            MasterLockService.ConfigureEmailTextBox(EmailTextBox);
        }

        /// <summary>
        /// In edit mode, null optional columns show as empty text. In create mode a code generation
        /// failure only warns, leaving the code field editable for manual entry.
        /// </summary>
        private void LoadSalesman()
        {
            if (_isEditMode && _salesman != null)
            {
                CodeTextBox.Text = _salesman.Code;
                NameTextBox.Text = _salesman.Name;
                MobileTextBox.Text = _salesman.Mobile ?? string.Empty;
                PhoneTextBox.Text = _salesman.Phone ?? string.Empty;
                EmailTextBox.Text = _salesman.Email ?? string.Empty;
                AddressTextBox.Text = _salesman.Address ?? string.Empty;
                IsActiveCheckBox.IsChecked = _salesman.IsActive;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
            else
            {
                try
                {
                    var code = _autoCodeService.GenerateSalesmanCode();
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        CodeTextBox.Text = code;
                        // The caret goes to the end so that typing appends to the generated code
                        // instead of inserting before it.
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error generating salesman code: {ex.Message}", "Code Generation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                IsActiveCheckBox.IsChecked = true;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ExecuteSave();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseChildWindow();
            _onCloseCallback?.Invoke();
        }

        private void ExecuteSave()
        {
            if (!ValidateForm())
                return;

            try
            {
                // Code and name are trimmed and passed through ToUppercase, the same normalization
                // that ValidateForm used for its duplicate check.
                var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
                var name = InputService.ToUppercase(NameTextBox.Text.Trim());
                var mobileVal = MobileTextBox.Text?.Trim();
                // Blank optional values are stored as null, not as empty strings; for example, a
                // mobile of "   " becomes null.
                var mobile = string.IsNullOrWhiteSpace(mobileVal) ? null : mobileVal;
                var phoneVal = PhoneTextBox.Text?.Trim();
                var phone = string.IsNullOrWhiteSpace(phoneVal) ? null : phoneVal;
                var email = MultiEmailService.NormalizeForStorage(EmailTextBox.Text?.Trim());

                var addressVal = AddressTextBox.Text?.Trim();
                // Address is normalized only when it is non-blank, so an empty address stays null.
                var address = string.IsNullOrWhiteSpace(addressVal) ? null : InputService.ToUppercase(addressVal);
                // An indeterminate checkbox (null) is saved as active.
                var isActive = IsActiveCheckBox.IsChecked ?? true;

                if (_isEditMode && _salesman != null)
                {
                    _salesman.Code = code;
                    _salesman.Name = name;
                    _salesman.Mobile = mobile;
                    _salesman.Phone = phone;
                    _salesman.Email = email;
                    _salesman.Address = address;
                    _salesman.IsActive = isActive;
                    _salesman.ModifiedDate = DateTime.Now;

                    // Marks the already-tracked entity as Modified so that the SaveChanges below
                    // writes every edited column.
                    _context.Salesmen.Update(_salesman);
                }
                else
                {
                    var newSalesman = new Salesman
                    {
                        Code = code,
                        Name = name,
                        Mobile = mobile,
                        Phone = phone,
                        Email = email,
                        Address = address,
                        IsActive = isActive,
                        CreatedDate = DateTime.Now
                    };
                    _context.Salesmen.Add(newSalesman);
                    // Assigned before SaveChanges so that the catch block can find and detach the
                    // Added entry, and so that GetSavedMasterId returns the new Id on success.
                    _salesman = newSalesman;
                    _context.SaveChanges();

                    AfterMasterSaveSuccess("Salesman saved successfully.");
                    return;
                }

                _context.SaveChanges();
                AfterMasterSaveSuccess("Salesman saved successfully.");
            }
            catch (Exception ex)
            {
                // Rolls back tracker state on the shared context. An Added entry is detached and
                // the reference cleared so a retry adds a fresh entity. A Modified entry gets its
                // original values back and becomes Unchanged, which also restores the object shown
                // in the list grid.
                if (_salesman != null)
                {
                    var entry = _context.Entry(_salesman);
                    if (entry.State == EntityState.Added)
                    {
                        entry.State = EntityState.Detached;
                        _salesman = null;
                    }
                    else if (entry.State == EntityState.Modified)
                    {
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                    }
                }
                MessageBox.Show($"Error saving salesman: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks run in order: required code, required name, code uniqueness, then email. The
        /// first failure shows a message, focuses the offending field and returns false.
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

            // Normalized the same way ExecuteSave stores it, so " ab1 " is compared as the stored
            // form of "AB1".
            var codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());

            if (_isEditMode && _salesman != null)
            {
                // The record's own Id is excluded, so saving an edit without changing its code is
                // not reported as a duplicate.
                if (_context.Salesmen.Any(s => s.Code == codeValue && s.Id != _salesman.Id))
                {
                    MessageBox.Show("Another salesman with the same code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            else
            {
                if (_context.Salesmen.Any(s => s.Code == codeValue))
                {
                    MessageBox.Show("Salesman code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }

            // The raw email text is validated, while ExecuteSave stores the NormalizeForStorage
            // result.
            if (!MultiEmailService.TryValidate(EmailTextBox.Text, out var emailErr))
            {
                MessageBox.Show(emailErr, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                EmailTextBox.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// The tunneling event sees F10 and Escape before the focused text box does; setting
        /// Handled stops the text boxes from acting on these keys.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CloseChildWindow();
                _onCloseCallback?.Invoke();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Bubbling counterpart with the same F10 (save) and Escape (close plus close callback)
        /// behaviour.
        /// </summary>
        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CloseChildWindow();
                _onCloseCallback?.Invoke();
                e.Handled = true;
            }
        }

        private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        /// <summary>
        /// Hands the message, the close action, the save callback and the saved Id to
        /// MasterSaveReturnHelper, which decides how the form returns after saving.
        /// </summary>
        private void AfterMasterSaveSuccess(string successMessage)
        {
            MasterSaveReturnHelper.AfterSuccessfulSave(
                successMessage,
                CloseChildWindow,
                null,
                _onSaveCallback,
                GetSavedMasterId());
        }

        private int GetSavedMasterId()
        {
            // Returns 0 when no entity is held, for example when the form was never saved.
            return _salesman?.Id ?? 0;
        }

        /// <summary>
        /// Clears the entity and switches to create mode, then reruns LoadSalesman, which fills a
        /// newly generated code and sets Active to true.
        /// </summary>
        private void ResetForNewEntry()
        {
            _salesman = null;
            _isEditMode = false;
            CodeTextBox.Text = string.Empty;
            NameTextBox.Text = string.Empty;
            IsActiveCheckBox.IsChecked = true;
            LoadSalesman();
        }

        /// <summary>
        /// Print and export both use only the code and name taken from the current field text,
        /// whether or not it has been saved.
        /// </summary>
        private IReadOnlyList<(string Label, string? Value)> GetExportFields()
        {
            return new[]
            {
                ("Code", CodeTextBox.Text),
                ("Name", NameTextBox.Text)
            };
        }

        private void PrintCurrentRecord()
        {
            MasterEditToolbarHelper.PrintKeyFields("Salesman", GetExportFields());
        }

        private void ExportCurrentRecord()
        {
            // Falls back to "export" as the name argument when the code field is blank; otherwise
            // the trimmed code is used.
            MasterEditToolbarHelper.ExportKeyFieldsCsv(
                "Salesman",
                string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
                GetExportFields());
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            PrintCurrentRecord();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            ExportCurrentRecord();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Only an entity that has a saved Id can be re-read from the database; a new, unsaved
            // form has nothing to refresh.
            if (_salesman == null || _salesman.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("Salesman");
                return;
            }

            try
            {
                if (_context != null)
                    _context.Entry(_salesman).Reload();
                LoadSalesman();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes the first MDIChildWindow found among the visual ancestors; if there is none,
        /// nothing is closed.
        /// </summary>
        private void CloseChildWindow()
        {
            DependencyObject? parent = this;
            while (parent != null)
            {
                if (parent is MDIChildWindow mdiChild)
                {
                    mdiChild.Close();
                    break;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
        }
    }
}
