/*
 * Creates or edits one State record inside an MDI child. A null state means a new entry, where a
 * code is generated; otherwise the record's values fill the form. Saving validates the required
 * fields and code uniqueness against the database, then writes through the shared MasterDbContext.
 * On failure it rolls back the tracked entity's pending changes. F10 saves and Escape closes, and
 * closing walks up the visual tree to the hosting MDIChildWindow. The callbacks passed in go to
 * the save helper or run after closing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Data;
using ObtaVex.Services;

namespace ObtaVex.Windows;

/// <summary>
/// Edit control for creating/editing states in MDI window.
/// </summary>
public partial class StateMasterEditControl : UserControl
{
    private const string ScreenKey = "StateMaster";
    /// <summary>
    /// Entities added or modified here stay tracked by this context until SaveChanges succeeds or
    /// the catch in ExecuteSave undoes them.
    /// </summary>
    private readonly MasterDbContext _context;
    /// <summary>
    /// Null for a new entry until ExecuteSave adds one; after a save it holds the entity whose Id
    /// was assigned by the database.
    /// </summary>
    private State? _state;
    /// <summary>
    /// Set from whether a state was passed in, and cleared again by ResetForNewEntry.
    /// </summary>
    private bool _isEditMode;
    private readonly ThemeService _themeService;
    private readonly AutoCodeService _autoCodeService;
    /// <summary>
    /// The save callbacks are handed to MasterSaveReturnHelper after a successful save; the close
    /// callback runs after the window is closed by Cancel or Escape.
    /// </summary>
    private readonly System.Action? _onSaveCallback;
    private readonly System.Action? _onCloseCallback;
    private readonly Action<int>? _onSavedWithIdCallback;

    public StateMasterEditControl(
        MasterDbContext context,
        ThemeService themeService,
        AutoCodeService autoCodeService,
        State? state = null,
        System.Action? onSaveCallback = null,
        System.Action? onCloseCallback = null,
        Action<int>? onSavedWithId = null)
    {
        InitializeComponent();
        MasterFormEnterNavigation.Attach(this);
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _state = state;
        _isEditMode = state != null;
        // Missing services fall back to new instances, and the code generator is built over this
        // control's own context.
        _themeService = themeService ?? new ThemeService();
        _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
        _onSaveCallback = onSaveCallback;
        _onCloseCallback = onCloseCallback;
        _onSavedWithIdCallback = onSavedWithId;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Attach input handlers when control is loaded
        AttachInputHandlers();
        
        LoadState();
    }

    private void AttachInputHandlers()
    {
        // Attach uppercase conversion
        InputService.AttachUppercaseConverter(CodeTextBox);
        InputService.AttachUppercaseConverter(NameTextBox);
        InputService.AttachUppercaseConverter(GSTCodeTextBox);
        
        // Attach navigation handlers (Enter key navigation)
        NavigationService.AttachNavigationHandler(CodeTextBox);
        NavigationService.AttachNavigationHandler(NameTextBox);
        NavigationService.AttachNavigationHandler(GSTCodeTextBox);
    }

    private void LoadState()
    {
        // Edit mode copies the record into the boxes, with a null GST code shown as empty text.
        if (_isEditMode && _state != null)
        {
            CodeTextBox.Text = _state.Code;
            NameTextBox.Text = _state.Name;
            GSTCodeTextBox.Text = _state.GSTCode ?? string.Empty;
            IsActiveCheckBox.IsChecked = _state.IsActive;
            MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
        }
        else
        {
            // Auto-generate Code for new state
            try
            {
                // A generation failure only warns; the code box stays empty for manual entry and
                // the rest of the form still initialises.
                var autoCode = _autoCodeService.GenerateStateCode();
                if (!string.IsNullOrWhiteSpace(autoCode))
                {
                    CodeTextBox.Text = autoCode;
                    // The caret goes to the end so that typing extends the generated code.
                    CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generating state code: {ex.Message}", "Code Generation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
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
        // The hosting window closes before the close callback runs.
        CloseChildWindow();
        _onCloseCallback?.Invoke();
    }

    private void ExecuteSave()
    {
        // A failed check has already shown its message and focused the offending field.
        if (!ValidateForm())
            return;

        try
        {
            // Trimming and converting here mirrors ValidateForm, so the stored code is exactly the
            // value that was checked for duplicates.
            var codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());
            var nameValue = InputService.ToUppercase(NameTextBox.Text.Trim());
            var gstCodeValue = GSTCodeTextBox.Text?.Trim();
            // A blank GST code is stored as null rather than as an empty string.
            gstCodeValue = string.IsNullOrWhiteSpace(gstCodeValue) ? null : InputService.ToUppercase(gstCodeValue);
            // An indeterminate checkbox counts as active.
            var isActive = IsActiveCheckBox.IsChecked ?? true;

            if (_isEditMode && _state != null)
            {
                // Update existing state
                _state.Code = codeValue;
                _state.Name = nameValue;
                _state.GSTCode = gstCodeValue;
                _state.IsActive = isActive;
                _state.ModifiedDate = DateTime.Now;

                // Update marks the entity and all its properties as modified for SaveChanges.
                _context.States.Update(_state);
            }
            else
            {
                // Create new state
                var newState = new State
                {
                    Code = codeValue,
                    Name = nameValue,
                    GSTCode = gstCodeValue,
                    IsActive = isActive,
                    CreatedDate = DateTime.Now
                };

                _context.States.Add(newState);
                // Keeping the new entity lets GetSavedMasterId read the Id that SaveChanges
                // assigns.
                _state = newState;
            }

            // Any failure here, such as a duplicate missed by the earlier check, shows a message;
            // the catch below detaches the added entity or restores the modified one.
            _context.SaveChanges();
            AfterMasterSaveSuccess("State saved successfully.");
        }
        catch (Exception ex)
        {
            if (_state != null)
            {
                var entry = _context.Entry(_state);
                // Failed insert: detaching drops the pending insert, and clearing _state makes the
                // next save build a new entity instead of reusing the detached one.
                if (entry.State == EntityState.Added)
                {
                    entry.State = EntityState.Detached;
                    _state = null;
                }
                else if (entry.State == EntityState.Modified)
                {
                    // Failed update: copying the original values back undoes the in-memory edits,
                    // while the text boxes keep the user's input for another attempt.
                    entry.CurrentValues.SetValues(entry.OriginalValues);
                    entry.State = EntityState.Unchanged;
                }
            }
            MessageBox.Show($"Error saving state: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool ValidateForm()
    {
        // Whitespace-only text counts as missing.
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

        // Check for duplicate Code (except when editing current state)
        var codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());
        if (_isEditMode && _state != null)
        {
            // The record's own Id is excluded, so saving an edit that keeps its current code
            // passes.
            var duplicateCode = _context.States.Any(s => s.Code == codeValue && s.Id != _state.Id);
            if (duplicateCode)
            {
                MessageBox.Show("Another state with the same code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                CodeTextBox.SelectAll();
                return false;
            }
        }
        else
        {
            var duplicateCode = _context.States.Any(s => s.Code == codeValue);
            if (duplicateCode)
            {
                MessageBox.Show("State code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                CodeTextBox.SelectAll();
                return false;
            }
        }

        return true;
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F10 saves and Escape closes; marking the event handled stops it from reaching other
        // handlers.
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

    private void UserControl_KeyDown(object sender, KeyEventArgs e)
    {
        // New standard: F10 saves.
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
        // Enter-key movement between fields is delegated to NavigationService.
        NavigationService.HandleNavigationKey(e, (UIElement)sender);
    }

    private void AfterMasterSaveSuccess(string successMessage)
    {
        // The helper receives the saved Id, which is 0 when no entity is held.
        MasterSaveReturnHelper.AfterSuccessfulSave(successMessage, CloseChildWindow, _onSaveCallback, _onSavedWithIdCallback, GetSavedMasterId());
    }

    private int GetSavedMasterId()
    {
        // 0 stands for "no saved record", for example after a failed insert cleared _state.
        return _state?.Id ?? 0;
    }

    private void ResetForNewEntry()
    {
        // Returns the form to new-entry mode; LoadState then generates a fresh code and sets the
        // active flag.
        _state = null;
        _isEditMode = false;
        CodeTextBox.Text = string.Empty;
        NameTextBox.Text = string.Empty;
        IsActiveCheckBox.IsChecked = true;
        LoadState();
    }

    private System.Collections.Generic.IReadOnlyList<(string Label, string Value)> GetExportFields()
    {
        // Only the code and name, as currently typed, are printed or exported.
        return new System.Collections.Generic.List<(string, string)>
        {
            ("Code", CodeTextBox.Text),
            ("Name", NameTextBox.Text)
        };
    }

    private void PrintCurrentRecord()
    {
        MasterEditToolbarHelper.PrintKeyFields("State", GetExportFields());
    }

    private void ExportCurrentRecord()
    {
        // A blank code makes the export name fall back to "export".
        MasterEditToolbarHelper.ExportKeyFieldsCsv("State", string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(), GetExportFields());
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
        // Only a record with a database Id can be reloaded; an Id of 0 means it was never saved.
        if (_state == null || _state.Id <= 0)
        {
            MasterEditToolbarHelper.ShowNothingToRefresh("State");
            return;
        }

        try
        {
            // Reload overwrites the tracked entity with the current database values and discards
            // unsaved in-memory changes before LoadState runs again.
            _context?.Entry(_state).Reload();
            LoadState();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CloseChildWindow()
    {
        // The control can sit at any depth inside its MDI child, so the loop climbs parents until
        // it reaches the hosting window.
        DependencyObject? parent = this;
        while (parent != null)
        {
            if (parent is MDIChildWindow childWindow)
            {
                childWindow.Close();
                return;
            }
            // If no MDIChildWindow ancestor exists, the loop ends at the root and nothing closes.
            parent = VisualTreeHelper.GetParent(parent);
        }
    }

}
