/*
 * Provides a form that creates or edits one HSN record through a MasterDbContext supplied by the
 * caller. On load it wires uppercase and navigation helpers to both text boxes, then fills the
 * fields from the given entity or asks AutoCodeService for a fresh code. Save, from the button or
 * F10, validates that the code is present and unique, uppercases the inputs, adds or updates the
 * entity and calls SaveChanges, restoring the entity's tracked state if that fails. On success,
 * MasterSaveReturnHelper receives the close action, both callbacks and the saved Id. Cancel and
 * Esc close the hosting MDIChildWindow and then invoke the close callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    /// <summary>
    /// User control for adding/editing HSN master records
    /// </summary>
    public partial class HSNMasterEditControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Supplied by the caller and not disposed here; the list window passes its own context, so
        /// entities changed here are the same tracked objects that window shows.
        /// </summary>
        private readonly MasterDbContext _context;
        /// <summary>
        /// Null while creating a record; after a successful insert it holds the new entity so that
        /// its database-assigned Id can be reported.
        /// </summary>
        private HSN? _hsn;
        /// <summary>
        /// Chooses both how LoadHSN fills the form and which duplicate-code query ValidateForm
        /// runs.
        /// </summary>
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        private readonly AutoCodeService _autoCodeService;
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        /// <summary>
        /// Receives the saved record's Id, as computed by GetSavedMasterId, through
        /// MasterSaveReturnHelper.
        /// </summary>
        private readonly Action<int>? _onSavedWithIdCallback;

        public HSNMasterEditControl(
            MasterDbContext context,
            ThemeService themeService,
            AutoCodeService autoCodeService,
            HSN? hsn = null,
            Action? onSaveCallback = null,
            Action? onCloseCallback = null,
            Action<int>? onSavedWithId = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _hsn = hsn;
            _isEditMode = hsn != null;
            // A null theme service is replaced by a new one, and a null code service is built on
            // the same context so generated codes come from the data being edited.
            _themeService = themeService ?? new ThemeService();
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Helpers are attached before LoadHSN so that text set by the load already passes
            // through the uppercase converter.
            AttachInputHandlers();
            LoadHSN();
        }

        private void AttachInputHandlers()
        {
            InputService.AttachUppercaseConverter(CodeTextBox);
            InputService.AttachUppercaseConverter(DescriptionTextBox);
            NavigationService.AttachNavigationHandler(CodeTextBox);
            NavigationService.AttachNavigationHandler(DescriptionTextBox);
        }

        private const string ScreenKey = "HSNMaster";

        private void LoadHSN()
        {
            if (_isEditMode && _hsn != null)
            {
                CodeTextBox.Text = _hsn.Code;
                // A null description is shown as an empty box; ExecuteSave turns an empty box back
                // into null.
                DescriptionTextBox.Text = _hsn.Description ?? string.Empty;
                IsActiveCheckBox.IsChecked = _hsn.IsActive;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
            else
            {
                try
                {
                    // A generation failure only warns; the user can still type a code by hand, and
                    // Active still defaults to checked.
                    var autoCode = _autoCodeService.GenerateHSNCode();
                    if (!string.IsNullOrWhiteSpace(autoCode))
                    {
                        CodeTextBox.Text = autoCode;
                        // The caret is placed after the generated code so that typing appends to
                        // it.
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error generating HSN code: {ex.Message}",
                        "Code Generation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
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
                // The code was already checked as non-blank, and it is saved in the same trimmed,
                // uppercased form that ValidateForm searched for, so the duplicate check and the
                // stored value agree.
                var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
                // Whitespace-only text trims to empty and is stored as null; for example "  "
                // becomes null, while " abc " becomes "ABC".
                var description = DescriptionTextBox.Text?.Trim();
                if (!string.IsNullOrEmpty(description))
                    description = InputService.ToUppercase(description);
                // An indeterminate (null) check box counts as active.
                var isActive = IsActiveCheckBox.IsChecked ?? true;

                if (_isEditMode && _hsn != null)
                {
                    _hsn.Code = code;
                    _hsn.Description = string.IsNullOrEmpty(description) ? null : description;
                    _hsn.IsActive = isActive;
                    // Update marks every property of the entity as modified, not only those whose
                    // values changed.
                    _context.HSNs.Update(_hsn);
                }
                else
                {
                    var newHSN = new HSN
                    {
                        Code = code,
                        Description = string.IsNullOrEmpty(description) ? null : description,
                        IsActive = isActive
                    };
                    _context.HSNs.Add(newHSN);
                    // Keeping the new entity lets GetSavedMasterId read its Id after SaveChanges
                    // and lets the catch block below find and detach it.
                    _hsn = newHSN;
                }

                // If SaveChanges throws, a new entity is detached and a changed one gets its
                // loaded values back, so nothing unsaved stays in the shared context.
                _context.SaveChanges();
                AfterMasterSaveSuccess("HSN saved successfully.");
            }
            catch (Exception ex)
            {
                if (_hsn != null)
                {
                    var entry = _context.Entry(_hsn);
                    if (entry.State == EntityState.Added)
                    {
                        entry.State = EntityState.Detached;
                        // Clearing the reference means that the next Save builds a new entity
                        // instead of reusing the detached one.
                        _hsn = null;
                    }
                    else if (entry.State == EntityState.Modified)
                    {
                        // The entity's values return to its original values, while the text boxes
                        // keep what the user typed, so a retry writes those values again.
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                    }
                }
                MessageBox.Show($"Error saving HSN: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(CodeTextBox.Text))
            {
                MessageBox.Show("Code is required.",
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                return false;
            }

            // The value is transformed exactly as ExecuteSave transforms it, so the query looks
            // for the code that would actually be written.
            var codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());

            if (_isEditMode && _hsn != null)
            {
                var existing = _context.HSNs
                    .Any(h => h.Code == codeValue && h.Id != _hsn.Id);
                if (existing)
                {
                    MessageBox.Show("Another HSN with the same code already exists.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            else
            {
                var existing = _context.HSNs.Any(h => h.Code == codeValue);
                if (existing)
                {
                    MessageBox.Show("HSN code already exists.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }

            return true;
        }

        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F10 is handled in the preview pass, before the focused text box sees it, and marking
            // it handled stops further routing.
            if (KeyboardService.IsKey(e, Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // The guard receives the same close sequence that Cancel_Click runs and decides
                // whether to run it.
                MasterEditEscGuard.TryHandleEscape(this, e, () => { CloseChildWindow(); _onCloseCallback?.Invoke(); });
            }
        }

        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The same key mapping as the preview handler, for key events that reach the bubbling
            // handler.
            if (KeyboardService.IsKey(e, Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                MasterEditEscGuard.TryHandleEscape(this, e, () => { CloseChildWindow(); _onCloseCallback?.Invoke(); });
            }
        }

        private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, sender as UIElement);
        }

        private void AfterMasterSaveSuccess(string successMessage)
        {
            // The close action, both callbacks and the Id are handed over together, and the helper
            // decides how to use them.
            MasterSaveReturnHelper.AfterSuccessfulSave(
                successMessage,
                CloseChildWindow,
                _onSaveCallback,
                _onSavedWithIdCallback,
                GetSavedMasterId());
        }

        private int GetSavedMasterId()
        {
            // Returns 0 when there is no entity; after an insert it is whatever Id SaveChanges
            // wrote back to the new entity.
            return _hsn?.Id ?? 0;
        }

        private void ResetForNewEntry()
        {
            // Clearing the entity and edit flag sends LoadHSN down the new-entry path, which
            // requests a fresh code and checks Active.
            _hsn = null;
            _isEditMode = false;
            CodeTextBox.Text = string.Empty;
            DescriptionTextBox.Text = string.Empty;
            IsActiveCheckBox.IsChecked = true;
            LoadHSN();
        }

        /// <summary>
        /// Only the code field is printed or exported; the description and active flag are not
        /// included.
        /// </summary>
        private IReadOnlyList<(string Heading, string Value)> GetExportFields() =>
            new List<(string, string)> { ("Code", CodeTextBox.Text) };

        private void PrintCurrentRecord()
        {
            MasterEditToolbarHelper.PrintKeyFields("HSN", GetExportFields());
        }

        private void ExportCurrentRecord()
        {
            MasterEditToolbarHelper.ExportKeyFieldsCsv("HSN",
                string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
                GetExportFields());
        }

        private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();
        private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // An Id of 0 or less means the record has not been stored, so there is nothing to read
            // back.
            if (_hsn == null || _hsn.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("HSN");
                return;
            }
            try
            {
                // Reload overwrites the entity's values with the database row, and LoadHSN then
                // copies them into the form, discarding unsaved typing.
                _context?.Entry(_hsn).Reload();
                LoadHSN();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseChildWindow()
        {
            // Walks up the visual tree and closes only the first MDIChildWindow found; if there is
            // none, nothing closes.
            DependencyObject? current = this;
            while (current != null)
            {
                if (current is MDIChildWindow childWindow)
                {
                    childWindow.Close();
                    break;
                }
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
        }
    }
}
