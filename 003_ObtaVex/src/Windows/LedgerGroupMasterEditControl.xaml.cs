/*
 * Provides a form for creating or editing one ledger group record, and is meant to sit inside an
 * MDI child window. The constructor fixes the mode from whether an entity was passed in. On load
 * the control wires input handlers, fills the account-group combo, then either copies the entity
 * into the fields or asks the auto-code service for a fresh code. Saving validates the form,
 * writes trimmed uppercase values into an existing or newly added entity on the caller's context,
 * and on failure rolls back that entity's tracking state so the shared context is not left holding
 * the failed change. Cancel and Escape close the enclosing child window and then run the close
 * callback, while a successful save hands the close action and callbacks to a helper.
 */
using System;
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
    public partial class LedgerGroupMasterEditControl : UserControl
    {
        /// <summary>
        /// The context comes from the caller, and the list window passes its own, so entities
        /// changed here are tracked by the same change tracker the list uses. This control never
        /// disposes it.
        /// </summary>
        private readonly MasterDbContext _context;
        private LedgerGroup _group;
        /// <summary>
        /// True only when an existing entity was supplied; ResetForNewEntry clears it. It selects
        /// the LoadGroup branch, the save branch and the form of the duplicate-code check.
        /// </summary>
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        private readonly AutoCodeService _autoCodeService;
        private readonly Action _onSaveCallback;
        private readonly Action _onCloseCallback;
        /// <summary>
        /// Receives the Id from GetSavedMasterId through MasterSaveReturnHelper after a successful
        /// save.
        /// </summary>
        private readonly Action<int> _onSavedWithIdCallback;
        private const string ScreenKey = "LedgerGroupMaster";

        public LedgerGroupMasterEditControl(MasterDbContext context, ThemeService themeService, AutoCodeService autoCodeService, LedgerGroup group = null, Action onSaveCallback = null, Action onCloseCallback = null, Action<int> onSavedWithId = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);
            // The context is the only required dependency. The theme and auto-code services fall
            // back to new instances, and the auto-code fallback is built on this same context.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _group = group;
            // Mode is fixed here from whether an entity was passed in, so a null group always
            // means a new record.
            _isEditMode = group != null;
            _themeService = themeService ?? new ThemeService();
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadGroup reads _ledgerAccountGroups to choose the default combo selection, so the
            // account groups must be loaded first.
            AttachInputHandlers();
            LoadAccountGroups();
            LoadGroup();
        }

        private void AttachInputHandlers()
        {
            InputService.AttachUppercaseConverter(CodeTextBox);
            InputService.AttachUppercaseConverter(NameTextBox);
            InputService.AttachUppercaseConverter(DescriptionTextBox);

            NavigationService.AttachNavigationHandler(CodeTextBox);
            NavigationService.AttachNavigationHandler(NameTextBox);
            NavigationService.AttachNavigationHandler(DescriptionTextBox);
        }

        /// <summary>
        /// Account groups ordered by name, cached for LoadGroup's default selection. It starts as
        /// an empty list, so the count check still works if loading throws.
        /// </summary>
        private System.Collections.Generic.List<LedgerAccountGroup> _ledgerAccountGroups = new System.Collections.Generic.List<LedgerAccountGroup>();

        private void LoadAccountGroups()
        {
            try
            {
                // Re-queried on every call, so Refresh and ResetForNewEntry pick up groups added
                // elsewhere.
                _ledgerAccountGroups = _context.LedgerAccountGroups
                    .OrderBy(g => g.Name)
                    .ToList();
                LedgerAccountGroupCombo.ItemsSource = _ledgerAccountGroups;
                // An empty list is only reported here and does not close the form. ValidateForm
                // will then block saving, because no account group can be selected.
                if (_ledgerAccountGroups.Count == 0)
                {
                    MessageBox.Show(
                        "No Ledger Account Groups found. Please create one (e.g., BALANCESHEET) in the Ledger Account Group master.",
                        "Account Groups Missing",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading ledger account groups: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadGroup()
        {
            if (_isEditMode && _group != null)
            {
                CodeTextBox.Text = _group.Code;
                NameTextBox.Text = _group.Name;
                DescriptionTextBox.Text = _group.Description ?? string.Empty;
                IsActiveCheckBox.IsChecked = _group.IsActive;
                // Setting a null id leaves the combo with nothing selected, and validation will
                // then ask for a group.
                LedgerAccountGroupCombo.SelectedValue = _group.LedgerAccountGroupId;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
            else
            {
                // New entry - generate Code
                try
                {
                    // A failure to generate a code is shown as a warning and does not stop the
                    // form. The user can type a code, and ValidateForm still requires one.
                    var newCode = _autoCodeService.GenerateLedgerGroupCode();
                    if (!string.IsNullOrWhiteSpace(newCode))
                    {
                        CodeTextBox.Text = newCode;
                        // The caret is placed after the generated code, so typing extends it
                        // rather than inserting at the start.
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception codeEx)
                {
                    MessageBox.Show($"Error generating ledger group code: {codeEx.Message}", "Code Generation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                IsActiveCheckBox.IsChecked = true;
                // New entries default to the first group by name. For example, with ASSETS and
                // BALANCESHEET, ASSETS is preselected. With no groups, index -1 leaves the combo
                // empty.
                LedgerAccountGroupCombo.SelectedIndex = _ledgerAccountGroups.Count > 0 ? 0 : -1;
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
            {
                return;
            }

            try
            {
                // Code and name are trimmed and uppercased the same way ValidateForm builds
                // codeValue, so the duplicate check compares the exact value that gets stored.
                string code = InputService.ToUppercase(CodeTextBox.Text.Trim());
                string name = InputService.ToUppercase(NameTextBox.Text.Trim());
                // A blank or whitespace-only description is saved as null rather than an empty
                // string; for example, "   " becomes null.
                string description = DescriptionTextBox.Text?.Trim();
                description = string.IsNullOrWhiteSpace(description)
                    ? null
                    : InputService.ToUppercase(description);
                // An indeterminate checkbox (null) is treated as active.
                bool isActive = IsActiveCheckBox.IsChecked ?? true;
                // Anything other than a boxed int, such as no selection, becomes null.
                // ValidateForm has already required a selection before this point.
                int? ledgerAccountGroupId = LedgerAccountGroupCombo.SelectedValue is int id ? id : null;

                if (_isEditMode && _group != null)
                {
                    _group.Code = code;
                    _group.Name = name;
                    _group.Description = description;
                    _group.IsActive = isActive;
                    _group.LedgerAccountGroupId = ledgerAccountGroupId;
                    _group.ModifiedDate = DateTime.Now;
                    // Update marks every property of the entity as modified, whether or not its
                    // value changed.
                    _context.LedgerGroups.Update(_group);
                }
                else
                {
                    var newLedgerGroup = new LedgerGroup
                    {
                        Code = code,
                        Name = name,
                        Description = description,
                        LedgerAccountGroupId = ledgerAccountGroupId,
                        IsActive = isActive,
                        CreatedDate = DateTime.Now
                    };
                    _context.LedgerGroups.Add(newLedgerGroup);
                    // Keeping the new entity in _group lets GetSavedMasterId read its Id after
                    // SaveChanges, and lets the catch block detach it if saving fails.
                    _group = newLedgerGroup;
                }

                _context.SaveChanges();
                AfterMasterSaveSuccess("Ledger group saved successfully.");
            }
            catch (Exception ex)
            {
                // The rollback stops the shared context from retrying the failed change on its
                // next SaveChanges. An added entity is detached and forgotten, so the next attempt
                // builds a fresh one; a modified entity gets its original values back.
                if (_group != null)
                {
                    var entry = _context.Entry(_group);
                    if (entry.State == EntityState.Added)
                    {
                        entry.State = EntityState.Detached;
                        _group = null;
                    }
                    else if (entry.State == EntityState.Modified)
                    {
                        // Restoring original values also reverts the in-memory object. The list
                        // window's grid can hold that same instance, because both windows query
                        // through one context.
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                    }
                }
                MessageBox.Show($"Error saving ledger group: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, focusing the field at fault. The
        /// duplicate check runs last because it is the only one that queries the database.
        /// </summary>
        private bool ValidateForm()
        {
            // Validate Code
            if (string.IsNullOrWhiteSpace(CodeTextBox.Text))
            {
                MessageBox.Show("Code is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                return false;
            }

            // Validate Name
            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                MessageBox.Show("Name is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return false;
            }

            // Validate Account Group
            if (LedgerAccountGroupCombo.SelectedValue == null)
            {
                MessageBox.Show(
                    "Account group is required. Please select (or create) an account group such as BALANCESHEET.",
                    "Validation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                LedgerAccountGroupCombo.Focus();
                return false;
            }

            // Check for duplicate code
            string codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());
            // In edit mode the record's own row is excluded, so saving without changing the code
            // does not count as a duplicate.
            if (_isEditMode && _group != null)
            {
                // This query runs against the database, so a code change held only in the change
                // tracker is not seen by it.
                if (_context.LedgerGroups.Any(g => g.Code == codeValue && g.Id != _group.Id))
                {
                    MessageBox.Show("Another ledger group with the same code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            else if (_context.LedgerGroups.Any(g => g.Code == codeValue))
            {
                MessageBox.Show("Ledger group code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                CodeTextBox.SelectAll();
                return false;
            }

            return true;
        }

        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F10 saves and Escape closes. Once this preview handler marks the event handled, the
            // bubbling KeyDown handler below does not run for it, so the save does not run twice.
            if (KeyboardService.IsKey(e, System.Windows.Input.Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                CloseChildWindow();
                _onCloseCallback?.Invoke();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles F10 and Escape only for key events that reach the bubbling phase without being
        /// handled in preview.
        /// </summary>
        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, System.Windows.Input.Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                CloseChildWindow();
                _onCloseCallback?.Invoke();
                e.Handled = true;
            }
        }

        private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, sender as System.Windows.UIElement);
        }

        private void AfterMasterSaveSuccess(string successMessage)
        {
            // The helper receives the message, the close action, both callbacks and the saved Id,
            // and decides what to do with them.
            MasterSaveReturnHelper.AfterSuccessfulSave(
                successMessage,
                CloseChildWindow,
                _onSaveCallback,
                _onSavedWithIdCallback,
                GetSavedMasterId());
        }

        private int GetSavedMasterId()
        {
            // Returns 0 when no entity is held, for example after a failed insert cleared _group.
            return _group?.Id ?? 0;
        }

        /// <summary>
        /// Unlike LoadGroup, this leaves the code box empty instead of requesting a generated code.
        /// </summary>
        private void ResetForNewEntry()
        {
            _group = null;
            _isEditMode = false;

            CodeTextBox.Text = string.Empty;
            NameTextBox.Text = string.Empty;
            DescriptionTextBox.Text = string.Empty;
            IsActiveCheckBox.IsChecked = true;

            LoadAccountGroups();
        }

        /// <summary>
        /// Only code and name are included in print and export, taken from the text boxes as
        /// currently typed rather than from the saved entity.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<(string Label, string Value)> GetExportFields()
        {
            return new[]
            {
                ("Code", CodeTextBox.Text),
                ("Name", NameTextBox.Text),
            };
        }

        private void PrintCurrentRecord()
        {
            MasterEditToolbarHelper.PrintKeyFields("Ledger Group", GetExportFields());
        }

        private void ExportCurrentRecord()
        {
            MasterEditToolbarHelper.ExportKeyFieldsCsv(
                "Ledger Group",
                string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
                GetExportFields());
        }

        private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();

        private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // A new, unsaved entry has either no entity or an Id that is not positive, so there is
            // no row to reload.
            if (_group == null || _group.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("Ledger Group");
                return;
            }

            try
            {
                // Reload overwrites the entity's values with the database row, and LoadGroup then
                // copies them back into the text boxes.
                _context?.Entry(_group).Reload();
                // Account groups are re-queried as well, so groups added or removed elsewhere
                // appear in the combo.
                LoadAccountGroups();
                // After a new entry is saved, _group is set but _isEditMode stays false, so the
                // fields keep their typed values.
                if (_isEditMode)
                {
                    LoadGroup();
                }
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
        /// Walks up the visual tree to the nearest MDIChildWindow and closes it. If there is no
        /// such ancestor, nothing is closed.
        /// </summary>
        private void CloseChildWindow()
        {
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(this);
            while (parent != null)
            {
                if (parent is MDIChildWindow mdiChild)
                {
                    mdiChild.Close();
                    break;
                }
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
        }
    }
}
