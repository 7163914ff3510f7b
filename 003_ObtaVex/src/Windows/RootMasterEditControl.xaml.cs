/*
 * Edits one Root record or creates a new one, using a code, name, description and active flag, on
 * a database context that the caller passes in. On load it either copies the given record into the
 * fields or asks the code service for a fresh code. Saving validates the form, trims and
 * uppercases the text, updates or adds the entity, and calls SaveChanges. A failed save puts the
 * context's tracking back to how it was, because the same context can also serve the list window.
 * Save, cancel and Escape close the nearest enclosing MDI child window and then run the caller's
 * callbacks.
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
    public partial class RootMasterEditControl : UserControl
    {
        /// <summary>
        /// The caller passes this in and it is not created here; the list window passes the same
        /// context that loaded its grid rows, so any change left tracked here is also visible
        /// there.
        /// </summary>
        private readonly MasterDbContext _context;
        /// <summary>
        /// The record being edited. It is null for a new entry until the first save adds an entity,
        /// and it is set back to null if that add fails.
        /// </summary>
        private Root _root;
        /// <summary>
        /// Set from whether a record was passed in. LoadRoot uses it to choose between filling the
        /// fields and generating a code, and ValidateForm uses it to decide whether to exclude the
        /// record's own Id from the duplicate check; a successful add leaves it unchanged.
        /// </summary>
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        private readonly AutoCodeService _autoCodeService;
        /// <summary>
        /// These callbacks are optional and any of them may be null. Each is invoked with ?. or
        /// handed on to the save helper, so a caller can pass only the ones it needs.
        /// </summary>
        private readonly Action _onSaveCallback;
        private readonly Action _onCloseCallback;
        private readonly Action<int> _onSavedWithIdCallback;

        private const string ScreenKey = "RootMaster";

        public RootMasterEditControl(
            MasterDbContext context,
            ThemeService themeService,
            AutoCodeService autoCodeService,
            Root? root = null,
            Action? onSaveCallback = null,
            Action? onCloseCallback = null,
            Action<int>? onSavedWithId = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);
            // A null context throws at once, while the theme and code services fall back to new
            // instances. The code service fallback comes after _themeService is set because it
            // takes that field.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _root = root;
            _isEditMode = root != null;
            _themeService = themeService ?? new ThemeService();
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
        }

        /// <summary>
        /// Runs when the control loads; the input handlers are attached first and the fields are
        /// filled afterwards.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AttachInputHandlers();
            LoadRoot();
        }

        private void AttachInputHandlers()
        {
            // All three text boxes get both the uppercase converter and the navigation handler;
            // the checkbox gets neither.
            InputService.AttachUppercaseConverter(CodeTextBox);
            InputService.AttachUppercaseConverter(NameTextBox);
            InputService.AttachUppercaseConverter(DescriptionTextBox);

            NavigationService.AttachNavigationHandler(CodeTextBox);
            NavigationService.AttachNavigationHandler(NameTextBox);
            NavigationService.AttachNavigationHandler(DescriptionTextBox);
        }

        private void LoadRoot()
        {
            // Edit mode fills every field from the record. A null Description shows as an empty
            // box, and ExecuteSave turns a blank box back into null.
            if (_isEditMode && _root != null)
            {
                CodeTextBox.Text = _root.Code;
                NameTextBox.Text = _root.Name;
                DescriptionTextBox.Text = _root.Description ?? string.Empty;
                IsActiveCheckBox.IsChecked = _root.IsActive;
                
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
            else
            {
                // New entry - auto-generate code
                try
                {
                    // A blank or whitespace code from the service leaves the box empty. Otherwise
                    // the caret goes after the last character so typing continues the generated
                    // code.
                    var generatedCode = _autoCodeService.GenerateRootCode();
                    if (!string.IsNullOrWhiteSpace(generatedCode))
                    {
                        CodeTextBox.Text = generatedCode;
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is only a warning; the form stays usable and the user types a
                    // code by hand.
                    MessageBox.Show($"Error generating route code: {ex.Message}", "Code Generation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Leave code empty for manual entry
                }
                
                // New entries default to active.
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
            // Validation runs before any entity is touched, so a rejected form leaves the context
            // unchanged.
            if (!ValidateForm())
                return;

            try
            {
                // Code and name are trimmed and passed through InputService.ToUppercase. The
                // description becomes null when blank, so a box holding only spaces saves as null.
                // An indeterminate checkbox counts as active.
                var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
                var name = InputService.ToUppercase(NameTextBox.Text.Trim());
                var descriptionRaw = DescriptionTextBox.Text?.Trim();
                string? description = string.IsNullOrWhiteSpace(descriptionRaw)
                    ? null
                    : InputService.ToUppercase(descriptionRaw);
                var isActive = IsActiveCheckBox.IsChecked ?? true;

                // Editing writes onto the tracked record and stamps ModifiedDate. A new entry gets
                // CreatedDate and becomes _root, so GetSavedMasterId can report its Id after
                // SaveChanges.
                if (_isEditMode && _root != null)
                {
                    _root.Code = code;
                    _root.Name = name;
                    _root.Description = description;
                    _root.IsActive = isActive;
                    _root.ModifiedDate = DateTime.Now;
                    _context.Roots.Update(_root);
                }
                else
                {
                    var newRoot = new Root
                    {
                        Code = code,
                        Name = name,
                        Description = description,
                        IsActive = isActive,
                        CreatedDate = DateTime.Now
                    };
                    _context.Roots.Add(newRoot);
                    _root = newRoot;
                }

                // This single SaveChanges commits whichever change was queued above, and any
                // exception it throws lands in the catch below.
                _context.SaveChanges();

                AfterMasterSaveSuccess("Root saved successfully.");
            }
            catch (Exception ex)
            {
                // Rolls back the tracking state. An added entity is detached and forgotten so the
                // next save builds a fresh one instead of adding the same one again. A modified
                // one gets its original values back and is marked Unchanged, so the shared context
                // holds no pending edit that a later SaveChanges elsewhere would commit.
                if (_root != null)
                {
                    var entry = _context.Entry(_root);
                    if (entry.State == EntityState.Added)
                    {
                        entry.State = EntityState.Detached;
                        _root = null;
                    }
                    else if (entry.State == EntityState.Modified)
                    {
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                    }
                }
                MessageBox.Show($"Error saving route: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks run in this order: code, then name, then uniqueness. The first failure shows a
        /// warning, focuses the box at fault and returns false.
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

            // Check if code already exists (uppercase for comparison)
            var codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());
            // The code is compared in its trimmed, uppercased form, the same form ExecuteSave
            // stores. When editing, the record's own row is excluded, so keeping code R001 on Id 5
            // passes, while entering the code that Id 7 already holds is rejected.
            if (_isEditMode && _root != null)
            {
                if (_context.Roots.Any(r => r.Code == codeValue && r.Id != _root.Id))
                {
                    MessageBox.Show("Another route with the same code already exists.", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            else
            {
                if (_context.Roots.Any(r => r.Code == codeValue))
                {
                    MessageBox.Show("Route code already exists.", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Handles F10 (save) and Escape (close) as the key tunnels down. Setting Handled keeps the
        /// ordinary bubbling KeyDown handlers from acting on the same key again.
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
        /// Uses the same keys as the preview handler and acts only when the tunnelling pass left
        /// the key unhandled.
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

        /// <summary>
        /// Sends keys from the text boxes to the navigation service with the box as the current
        /// element; a sender that is not a UIElement is passed as null.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, sender as UIElement);
        }

        /// <summary>
        /// Passes the message, the window-closing action, both save callbacks and the saved Id to
        /// the shared helper, which runs the steps that follow a save.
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
        /// Returns 0 when no record is held, for example after a failed add cleared _root.
        /// </summary>
        private int GetSavedMasterId() => _root?.Id ?? 0;

        /// <summary>
        /// Clears the record and the mode, blanks the fields, and lets LoadRoot generate a new
        /// code, which turns the form back into an empty new-entry form.
        /// </summary>
        private void ResetForNewEntry()
        {
            _root = null;
            _isEditMode = false;
            CodeTextBox.Text = string.Empty;
            NameTextBox.Text = string.Empty;
            DescriptionTextBox.Text = string.Empty;
            IsActiveCheckBox.IsChecked = true;
            LoadRoot();
        }

        /// <summary>
        /// Only Code and Name, taken as typed in the boxes rather than as last saved.
        /// </summary>
        private IReadOnlyList<(string Label, string Value)> GetExportFields()
        {
            return new List<(string Label, string Value)>
            {
                ("Code", CodeTextBox.Text),
                ("Name", NameTextBox.Text)
            };
        }

        private void PrintCurrentRecord()
        {
            MasterEditToolbarHelper.PrintKeyFields("Root", GetExportFields());
        }

        private void ExportCurrentRecord()
        {
            // The second argument is the trimmed code, or "export" when the code box is blank.
            MasterEditToolbarHelper.ExportKeyFieldsCsv(
                "Root",
                string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
                GetExportFields());
        }

        private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();
        private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // A record without a positive Id has never been saved, so there is no database row to
            // reload.
            if (_root == null || _root.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("Root");
                return;
            }

            try
            {
                // Reload overwrites the tracked entity with the database row and discards unsaved
                // changes to it. LoadRoot then refills the form according to _isEditMode.
                _context?.Entry(_root).Reload();
                LoadRoot();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks up the visual tree and closes the first MDIChildWindow ancestor. If there is none,
        /// the loop ends at the root without closing anything, though callers still run their close
        /// callback.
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
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
        }
    }
}
