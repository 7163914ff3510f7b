/*
 * Provides the create and edit form for one drug salt record, working on a MasterDbContext passed
 * in by the host. With no record passed in, it fills the code from AutoCodeService; with one, it
 * shows that record's values. Saving validates required fields and code uniqueness, uppercases the
 * text, inserts or updates the entity and calls SaveChanges. On failure it undoes the tracked
 * change so the shared context is not left dirty. After a successful save, MasterSaveReturnHelper
 * gets the saved Id, the close action and the optional callbacks; Escape or Cancel closes the
 * enclosing MDI child window.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Windows;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class DrugSaltMasterEditControl : System.Windows.Controls.UserControl
    {
        private readonly MasterDbContext _context;
        private DrugSalt? _drugSalt;
        /// <summary>
        /// True when an existing record was passed in; ResetForNewEntry sets it to false so the
        /// form switches to create mode.
        /// </summary>
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        /// <summary>
        /// Supplies the next code for new records; when none is passed in, one is built on the same
        /// context and theme service.
        /// </summary>
        private readonly AutoCodeService _autoCodeService;
        
        private readonly Action _onSaveCallback;
        private readonly Action _onCloseCallback;
        /// <summary>
        /// Receives the Id of the record just saved, so a caller can select it; it gets 0 when
        /// there is no record.
        /// </summary>
        private readonly Action<int> _onSavedWithIdCallback;
        private const string ScreenKey = "DrugSaltMaster";

        public DrugSaltMasterEditControl(
            MasterDbContext context,
            ThemeService themeService,
            AutoCodeService autoCodeService,
            DrugSalt? drugSalt = null,
            Action? onSaveCallback = null,
            Action? onCloseCallback = null,
            Action<int>? onSavedWithId = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);
            // The context is required, while the theme and code services fall back to new
            // instances and each callback may be null.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _drugSalt = drugSalt;
            _isEditMode = drugSalt != null;
            _themeService = themeService ?? new ThemeService();
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Handlers are attached before the fields are filled, so they are in place when
            // LoadDrugSalt sets text and focus.
            AttachInputHandlers();
            LoadDrugSalt();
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

        private void LoadDrugSalt()
        {
            if (_isEditMode && _drugSalt != null)
            {
                CodeTextBox.Text = _drugSalt.Code;
                NameTextBox.Text = _drugSalt.Name;
                DescriptionTextBox.Text = _drugSalt.Description ?? string.Empty;
                IsActiveCheckBox.IsChecked = _drugSalt.IsActive;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
            else
            {
                try
                {
                    // A failed or blank code generation leaves the code box empty for the user to
                    // type in; the error is shown only as a warning and the form stays usable.
                    var autoCode = _autoCodeService.GenerateDrugSaltCode();
                    if (!string.IsNullOrWhiteSpace(autoCode))
                    {
                        CodeTextBox.Text = autoCode;
                        // Puts the caret after the generated code so typing extends it rather than
                        // overwriting it.
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Error generating drug/salt code: {ex.Message}", 
                        "Code Generation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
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
            // Validation runs before any entity change, so a rejected form leaves the context
            // untouched.
            if (!ValidateForm()) return;

            try
            {
                var code = ObtaVex.Services.InputService.ToUppercase(CodeTextBox.Text.Trim());
                var name = ObtaVex.Services.InputService.ToUppercase(NameTextBox.Text.Trim());
                var description = DescriptionTextBox.Text?.Trim();
                // A blank description is stored as null, not as an empty string.
                var descriptionUpper = string.IsNullOrWhiteSpace(description) ? null : ObtaVex.Services.InputService.ToUppercase(description);
                // An indeterminate checkbox counts as active.
                var isActive = IsActiveCheckBox.IsChecked ?? true;

                if (_isEditMode && _drugSalt != null)
                {
                    _drugSalt.Code = code;
                    _drugSalt.Name = name;
                    _drugSalt.Description = descriptionUpper;
                    _drugSalt.IsActive = isActive;
                    // Update marks the whole entity as modified, so all of its columns are
                    // written, not just the changed ones.
                    _context.DrugSalts.Update(_drugSalt);
                }
                else
                {
                    var newDrugSalt = new DrugSalt
                    {
                        Code = code,
                        Name = name,
                        Description = descriptionUpper,
                        IsActive = isActive
                    };
                    _context.DrugSalts.Add(newDrugSalt);
                    // Keeping the new entity lets GetSavedMasterId read the database-generated Id
                    // after SaveChanges.
                    _drugSalt = newDrugSalt;
                }

                _context.SaveChanges();
                AfterMasterSaveSuccess("Drug salt saved successfully.");
            }
            catch (Exception ex)
            {
                // A new entity still in the Added state is detached and forgotten, so the next
                // save attempt does not insert it twice and no stale Id is reported.
                if (!_isEditMode && _drugSalt != null &&
                    _context.Entry(_drugSalt).State == Microsoft.EntityFrameworkCore.EntityState.Added)
                {
                    _context.Entry(_drugSalt).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                    _drugSalt = null;
                }
                else if (_drugSalt != null &&
                    _context.Entry(_drugSalt).State == Microsoft.EntityFrameworkCore.EntityState.Modified)
                {
                    // Copies the database's original values back over the entity and marks it
                    // unchanged, so a later save on the shared context does not resend the failed
                    // edit; the text boxes still show what the user typed.
                    _context.Entry(_drugSalt).CurrentValues.SetValues(_context.Entry(_drugSalt).OriginalValues);
                    _context.Entry(_drugSalt).State = Microsoft.EntityFrameworkCore.EntityState.Unchanged;
                }
                System.Windows.MessageBox.Show($"Error saving drug/salt: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(CodeTextBox.Text))
            {
                System.Windows.MessageBox.Show("Code is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                System.Windows.MessageBox.Show("Name is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return false;
            }

            // The duplicate check uses the same trimmed and uppercased form that ExecuteSave
            // stores, so the check matches what will be written.
            var codeValue = ObtaVex.Services.InputService.ToUppercase(CodeTextBox.Text.Trim());
            if (_isEditMode && _drugSalt != null)
            {
                // In edit mode the record's own Id is excluded, so saving an unchanged code does
                // not count as a duplicate of itself.
                if (_context.DrugSalts.Any(d => d.Code == codeValue && d.Id != _drugSalt.Id))
                {
                    System.Windows.MessageBox.Show("Another drug/salt with the same code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            else
            {
                if (_context.DrugSalts.Any(d => d.Code == codeValue))
                {
                    System.Windows.MessageBox.Show("Drug/salt code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// F10 saves and Escape closes the hosting window and then runs the close callback; Handled
        /// stops the keys reaching inner controls.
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
                CloseChildWindow();
                _onCloseCallback?.Invoke();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same key map as the preview handler, reached only when the preview handler did not mark
        /// the key handled.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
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

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, sender as UIElement);
        }

        private void AfterMasterSaveSuccess(string successMessage)
        {
            MasterSaveReturnHelper.AfterSuccessfulSave(
                successMessage,
                CloseChildWindow,
                _onSaveCallback,
                _onSavedWithIdCallback,
                GetSavedMasterId());
        }

        private int GetSavedMasterId()
        {
            // Gives 0 when no record is held, for example after a failed insert cleared _drugSalt.
            return _drugSalt?.Id ?? 0;
        }

        private void ResetForNewEntry()
        {
            _drugSalt = null;
            _isEditMode = false;
            CodeTextBox.Text = string.Empty;
            NameTextBox.Text = string.Empty;
            DescriptionTextBox.Text = string.Empty;
            IsActiveCheckBox.IsChecked = true;
            // With edit mode off, this takes the create branch and fills in a new generated code.
            LoadDrugSalt();
        }

        /// <summary>
        /// Only code and name go to print and export; description and active status are left out.
        /// </summary>
        private IReadOnlyList<(string Name, string Value)> GetExportFields()
        {
            return new List<(string Name, string Value)>
            {
                ("Code", CodeTextBox.Text),
                ("Name", NameTextBox.Text),
            };
        }

        private void PrintCurrentRecord() =>
            MasterEditToolbarHelper.PrintKeyFields("Drug Salt", GetExportFields());

        private void ExportCurrentRecord() =>
            MasterEditToolbarHelper.ExportKeyFieldsCsv("Drug Salt", string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(), GetExportFields());

        private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();

        private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Only records that are already saved (positive Id) can be reloaded from the database.
            if (_drugSalt == null || _drugSalt.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("Drug Salt");
                return;
            }

            try
            {
                // Reload overwrites the tracked entity with database values, dropping unsaved
                // changes to it, then LoadDrugSalt puts those values back in the fields.
                _context?.Entry(_drugSalt).Reload();
                LoadDrugSalt();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseChildWindow()
        {
            // Walks up the visual tree and closes the first MDIChildWindow found; if the control
            // is not hosted in one, nothing is closed.
            DependencyObject? parent = this;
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
