using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Item Category Master Edit Control.
    /// </summary>
    public partial class ItemCategoryMasterEditControl : UserControl
    {
        /// <summary>
        /// Owned by the caller and shared with it, so entities attached here stay tracked after
        /// this control closes; that is why a failed save rolls their state back.
        /// </summary>
        private readonly MasterDbContext _context;
        private readonly ThemeService _themeService;
        private readonly AutoCodeService _autoCodeService;
        /// <summary>
        /// Null while entering a new record; after a successful add it holds the new entity, while
        /// _isEditMode stays false.
        /// </summary>
        private ItemCategory? _category;
        private bool _isEditMode;
        /// <summary>
        /// Passed to MasterSaveReturnHelper after a save; the caller uses it to reload its list.
        /// </summary>
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        /// <summary>
        /// Receives the saved row's Id from GetSavedMasterId, which gives 0 when there is no
        /// entity.
        /// </summary>
        private readonly Action<int>? _onSavedWithIdCallback;

        public ItemCategoryMasterEditControl(
            MasterDbContext context,
            ThemeService themeService,
            AutoCodeService autoCodeService,
            ItemCategory? category = null,
            Action? onSaveCallback = null,
            Action? onCloseCallback = null,
            Action<int>? onSavedWithId = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _category = category;
            _isEditMode = category != null;
            // A null theme service is replaced by a fresh one, and a null code service is built on
            // the same context, so generated codes come from the same database.
            _themeService = themeService ?? new ThemeService();
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AttachInputHandlers();
            // Runs only on Loaded, once the named text boxes exist to take handlers and values.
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

        private const string ScreenKey = "ItemCategoryMaster";

        /// <summary>
        /// Edit mode copies the entity into the form. New mode asks AutoCodeService for the next
        /// code and writes it only when it is not blank. If generation throws, a warning is shown
        /// and the user can still type a code by hand.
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
            }
            else
            {
                try
                {
                    var generatedCode = _autoCodeService.GenerateItemCategoryCode();
                    if (!string.IsNullOrWhiteSpace(generatedCode))
                    {
                        CodeTextBox.Text = generatedCode;
                        // The caret goes to the end so typing continues after the generated code.
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Error generating item category code: {ex.Message}",
                        "Code Generation Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                // New records default to active.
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

        /// <summary>
        /// Validates first, so nothing reaches the context when a required field or a duplicate
        /// code is rejected.
        /// </summary>
        private void ExecuteSave()
        {
            if (!ValidateForm()) return;

            try
            {
                // Trimmed and uppercased the same way as in ValidateForm, so the code stored is
                // exactly the code whose uniqueness was checked.
                var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
                var name = InputService.ToUppercase(NameTextBox.Text.Trim());
                var desc = DescriptionTextBox.Text?.Trim();
                // Blank descriptions are stored as null; for example, "   " becomes null rather
                // than an empty string.
                var description = string.IsNullOrWhiteSpace(desc)
                    ? null
                    : InputService.ToUppercase(desc);
                // An indeterminate (null) checkbox counts as active.
                var isActive = IsActiveCheckBox.IsChecked ?? true;

                if (_isEditMode && _category != null)
                {
                    _category.Code = code;
                    _category.Name = name;
                    _category.Description = description;
                    _category.IsActive = isActive;
                    _context.ItemCategories.Update(_category);
                }
                else
                {
                    var newCategory = new ItemCategory
                    {
                        Code = code,
                        Name = name,
                        Description = description,
                        IsActive = isActive
                    };
                    _context.ItemCategories.Add(newCategory);
                    // The reference is kept so GetSavedMasterId can read the key EF Core writes
                    // back on SaveChanges, and so the catch block can detach the entity.
                    _category = newCategory;
                }

                _context.SaveChanges();
                AfterMasterSaveSuccess("Item category saved successfully.");
            }
            catch (Exception ex)
            {
                // Rolls back the tracked entity on the shared context. An Added entity is detached
                // so a later SaveChanges by the caller does not insert it. A Modified entity gets
                // its original values and becomes Unchanged, so the in-memory object matches the
                // stored row again. The text boxes keep what the user typed.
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
                MessageBox.Show(
                    $"Error saving item category: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Required fields are checked first, then the code is checked against the database. For
        /// example, editing category Id 5 with code ELEC passes when only row 5 has ELEC. A new
        /// entry fails if any row has it.
        /// </summary>
        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(CodeTextBox.Text))
            {
                MessageBox.Show(
                    "Code is required.",
                    "Validation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                CodeTextBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                MessageBox.Show(
                    "Name is required.",
                    "Validation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                NameTextBox.Focus();
                return false;
            }

            var codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());

            if (_isEditMode && _category != null)
            {
                if (_context.ItemCategories.Any(c => c.Code == codeValue && c.Id != _category.Id))
                {
                    MessageBox.Show(
                        "Another item category with the same code already exists.",
                        "Validation Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            else
            {
                if (_context.ItemCategories.Any(c => c.Code == codeValue))
                {
                    MessageBox.Show(
                        "Item category code already exists.",
                        "Validation Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tunnelling handler, so F10 and Escape are caught before child text boxes act on them.
        /// Setting Handled also marks the paired bubbling KeyDown as handled, so the action does
        /// not run twice.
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
        /// Same actions on the bubbling event; these run only when the preview pass has not already
        /// handled the key.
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
            // Every other key in a text box goes to NavigationService for field-to-field movement.
            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        private void AfterMasterSaveSuccess(string successMessage)
        {
            // Passes the message, the close action, both callbacks and the saved Id to the shared
            // helper, which decides the order of closing and notifying.
            MasterSaveReturnHelper.AfterSuccessfulSave(
                successMessage,
                CloseChildWindow,
                _onSaveCallback,
                _onSavedWithIdCallback,
                GetSavedMasterId());
        }

        /// <summary>
        /// 0 when no entity is held, for example before the first save of a new record.
        /// </summary>
        private int GetSavedMasterId() => _category?.Id ?? 0;

        /// <summary>
        /// Clears the entity and the mode, so LoadCategory takes the new-entry branch and generates
        /// a fresh code.
        /// </summary>
        private void ResetForNewEntry()
        {
            _category = null;
            _isEditMode = false;
            CodeTextBox.Text = string.Empty;
            NameTextBox.Text = string.Empty;
            DescriptionTextBox.Text = string.Empty;
            IsActiveCheckBox.IsChecked = true;
            LoadCategory();
        }

        /// <summary>
        /// Only Code and Name are exported, taken from the text boxes as typed (untrimmed).
        /// </summary>
        private IReadOnlyList<(string Field, string Value)> GetExportFields()
        {
            return new List<(string, string)>
            {
                ("Code", CodeTextBox.Text),
                ("Name", NameTextBox.Text),
            };
        }

        private void PrintCurrentRecord()
        {
            MasterEditToolbarHelper.PrintKeyFields("Item Category", GetExportFields());
        }

        private void ExportCurrentRecord()
        {
            // "export" takes the place of a blank code.
            MasterEditToolbarHelper.ExportKeyFieldsCsv(
                "Item Category",
                string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
                GetExportFields());
        }

        private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();

        private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Only a row that already exists in the database (Id > 0) can be reloaded.
            if (_category == null || _category.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("Item Category");
                return;
            }

            try
            {
                // Reload overwrites any unsaved in-memory changes on the entity with the stored
                // values before the form is filled again.
                _context?.Entry(_category).Reload();
                LoadCategory();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Climbs the visual parents until it finds an MDIChildWindow and closes it. If the control
        /// is hosted without one, nothing happens.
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
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
        }
    }
}
