/*
 * Edits one category record inside a child window, either filling the fields from an existing
 * tracked entity or starting a new record with a generated code. The constructor fixes the mode
 * from whether a category was passed, and UserControl_Loaded attaches the input handlers and then
 * calls LoadCategory. Saving, by button or F10, runs ValidateForm, writes the fields onto the
 * entity through the shared context, calls SaveChanges and passes the saved Id and callbacks to
 * MasterSaveReturnHelper. When a save fails, the tracked entity is rolled back so the shared
 * context keeps no pending change. Cancel and Escape close the nearest host window and then call
 * the close callback.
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
    public partial class CategoryMasterEditControl : UserControl
    {
        /// <summary>
        /// Shared with the caller and not disposed here. Entities loaded or added through it are
        /// the same instances the list window holds.
        /// </summary>
        private readonly MasterDbContext _context;
        private Category _category;
        /// <summary>
        /// Set once in the constructor from whether a category was passed. A new record that has
        /// been saved still leaves this false.
        /// </summary>
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        private readonly AutoCodeService _autoCodeService;
        private readonly Action _onSaveCallback;
        private readonly Action _onCloseCallback;
        private readonly Action<int> _onSavedWithIdCallback;

        /// <summary>
        /// Only the context is required. A missing theme service or code service is created here,
        /// and the code service is built on the same context. All three callbacks may be null.
        /// </summary>
        public CategoryMasterEditControl(MasterDbContext context, ThemeService themeService, AutoCodeService autoCodeService, Category category = null, Action onSaveCallback = null, Action onCloseCallback = null, Action<int> onSavedWithId = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _category = category;
            _isEditMode = category != null;
            _themeService = themeService ?? new ThemeService();
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AttachInputHandlers();
            LoadCategory();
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
        /// In edit mode, copies the entity into the controls and shows a null description as an
        /// empty box. Otherwise, asks the code service for the next category code and ticks Active
        /// by default. A blank result leaves the code box unchanged, and an exception only shows a
        /// warning, so the form still opens for manual entry.
        /// </summary>
        private void LoadCategory()
        {
            if (_isEditMode && _category != null)
            {
                CodeTextBox.Text = _category.Code;
                NameTextBox.Text = _category.Name;
                DescriptionTextBox.Text = _category.Description ?? string.Empty;
                IsActiveCheckBox.IsChecked = _category.IsActive;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
                return;
            }

            try
            {
                string code = _autoCodeService.GenerateCategoryCode();
                if (!string.IsNullOrWhiteSpace(code))
                {
                    CodeTextBox.Text = code;
                    // Places the caret at the end so that typing continues after the generated
                    // code rather than before it.
                    CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error generating category code: " + ex.Message, "Code Generation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            IsActiveCheckBox.IsChecked = true;
            MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ExecuteSave();
        }

        /// <summary>
        /// Closes the host window first, then runs the caller's callback; the list window passes
        /// FocusDataGrid here.
        /// </summary>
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
                // Code and name are stored trimmed and passed through ToUppercase, which is the
                // same form ValidateForm checked for duplicates.
                string code = InputService.ToUppercase(CodeTextBox.Text.Trim());
                string name = InputService.ToUppercase(NameTextBox.Text.Trim());
                string descriptionText = DescriptionTextBox.Text?.Trim();
                // An empty or whitespace-only description is stored as null, not as an empty
                // string.
                string description = string.IsNullOrWhiteSpace(descriptionText) ? null : InputService.ToUppercase(descriptionText);
                // An indeterminate check box (null) counts as active.
                bool isActive = IsActiveCheckBox.IsChecked.GetValueOrDefault(true);

                if (_isEditMode && _category != null)
                {
                    _category.Code = code;
                    _category.Name = name;
                    _category.Description = description;
                    _category.IsActive = isActive;
                    // Only ModifiedDate is set on edit; CreatedDate is set only for new rows
                    // below.
                    _category.ModifiedDate = DateTime.Now;
                    // The entity is the same instance the list window loaded from this shared
                    // context. Its fields are changed before SaveChanges, so a failed save restores
                    // the tracked entity's original values in the catch block.
                    _context.Categories.Update(_category);
                }
                else
                {
                    var category = new Category
                    {
                        Code = code,
                        Name = name,
                        Description = description,
                        IsActive = isActive,
                        CreatedDate = DateTime.Now
                    };
                    _context.Categories.Add(category);
                    // Kept so that GetSavedMasterId can return the new entity's Id after
                    // SaveChanges, and so that the catch block can undo the add.
                    _category = category;
                }

                _context.SaveChanges();
                AfterMasterSaveSuccess("Category saved successfully.");
            }
            catch (Exception ex)
            {
                // Rolls back so that later SaveChanges calls on the shared context don't carry
                // this failed change. An added entity is detached and _category cleared, so a
                // retry adds a fresh entity. A modified entity gets its original values back and
                // is marked Unchanged, which also restores what the list grid shows for it.
                if (_category != null)
                {
                    var entry = _context.Entry(_category);
                    if (entry.State == EntityState.Added)
                    {
                        entry.State = EntityState.Detached;
                        _category = null;
                    }
                    else if (entry.State == EntityState.Modified)
                    {
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                    }
                }
                MessageBox.Show("Error saving category: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks, in order, that the code is present, that the name is present, and then that the
        /// code is unique by querying the database. The first failure shows a message, moves focus
        /// to that field and returns false.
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

            string codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());

            if (_isEditMode && _category != null)
            {
                // In edit mode the record's own Id is excluded, so an unchanged code passes. For
                // example, editing Id 5 with code X fails only if another row with code X has a
                // different Id.
                if (_context.Categories.Any(c => c.Code == codeValue && c.Id != _category.Id))
                {
                    MessageBox.Show("Another category with the same code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            else if (_context.Categories.Any(c => c.Code == codeValue))
            {
                MessageBox.Show("Category code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                CodeTextBox.SelectAll();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tunnelling preview events reach this control before its text boxes, so F10 saves and
        /// Escape closes whichever child has focus.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                CloseChildWindow();
                _onCloseCallback?.Invoke();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles the same keys on the bubbling route.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                CloseChildWindow();
                _onCloseCallback?.Invoke();
                e.Handled = true;
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        /// <summary>
        /// Arguments are evaluated before the call, so the Id passed reflects the entity as it
        /// stands after SaveChanges.
        /// </summary>
        private void AfterMasterSaveSuccess(string successMessage)
        {
            MasterSaveReturnHelper.AfterSuccessfulSave(successMessage, CloseChildWindow, _onSaveCallback, _onSavedWithIdCallback, GetSavedMasterId());
        }

        private int GetSavedMasterId()
        {
            // Returns 0 when no entity is held, as after a failed add.
            return _category?.Id ?? 0;
        }

        /// <summary>
        /// Only code and name go to print and export; the description and the active flag are left
        /// out.
        /// </summary>
        private IReadOnlyList<(string, string)> GetExportFields()
        {
            return new List<(string, string)>
            {
                ("Code", CodeTextBox.Text),
                ("Name", NameTextBox.Text)
            };
        }

        private void PrintCurrentRecord()
        {
            MasterEditToolbarHelper.PrintKeyFields("Category", GetExportFields());
        }

        private void ExportCurrentRecord()
        {
            // The file name part falls back to "export" when the code box is blank.
            MasterEditToolbarHelper.ExportKeyFieldsCsv("Category", string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(), GetExportFields());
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
            // Only a record that has an Id can be re-read, so a new unsaved form has nothing to
            // refresh.
            if (_category == null || _category.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("Category");
                return;
            }

            try
            {
                if (_context != null)
                {
                    // Reload overwrites the entity's values with the database row and discards
                    // unsaved edits on it. In edit mode, LoadCategory then copies those values
                    // back into the boxes.
                    _context.Entry(_category).Reload();
                }
                LoadCategory();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Refresh failed:\n" + ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseChildWindow()
        {
            // Walks up the visual tree to the nearest MDIChildWindow and closes it. If no such
            // window encloses this control, nothing happens.
            for (DependencyObject current = this; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is MDIChildWindow childWindow)
                {
                    childWindow.Close();
                    return;
                }
            }
        }
    }
}
