/*
 * Edits one item group inside an MDI child window. It creates a new group when none is passed in,
 * and otherwise updates the group it was given. On load it fills the fields from that group, or
 * asks the auto-code service for the next code. Saving (button or F10) checks the required fields
 * and code uniqueness against the caller's MasterDbContext, then writes trimmed uppercase values
 * and calls SaveChanges. If the save fails, it rolls the tracked entry back so the shared context
 * is not left holding pending changes. Cancel and Escape close the hosting child window and then
 * run the close callback.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows;

/// <summary>
/// Inline edit panel for Item Group Master with standard top-right toolbar.
/// </summary>
public partial class ItemGroupMasterEditControl : UserControl
{
    private const string ScreenKey = "ItemGroupMaster";
    
    private readonly MasterDbContext _context;
    /// <summary>
    /// The entity being edited. It is null for a new record until a save adds one, then holds that
    /// new entity so its Id can be reported. It is cleared again if the add fails.
    /// </summary>
    private ItemGroup? _group;
    /// <summary>
    /// Fixed by whether a group was passed to the constructor; afterwards only ResetForNewEntry
    /// changes it.
    /// </summary>
    private bool _isEditMode;
    private readonly ThemeService _themeService;
    private readonly AutoCodeService _autoCodeService;
    private readonly Action? _onSaveCallback;
    private readonly Action? _onCloseCallback;
    /// <summary>
    /// Receives the saved group's Id (0 if none) after a successful save.
    /// </summary>
    private readonly Action<int>? _onSavedWithIdCallback;

    /// <summary>
    /// A null context throws, while null theme or auto-code services are replaced with fresh
    /// instances. The auto-code fallback is built on the same context.
    /// </summary>
    public ItemGroupMasterEditControl(MasterDbContext context, ThemeService themeService, AutoCodeService autoCodeService, ItemGroup? group = null, Action? onSaveCallback = null, Action? onCloseCallback = null, Action<int>? onSavedWithId = null)
    {
        InitializeComponent();
        MasterFormEnterNavigation.Attach(this);
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _group = group;
        _isEditMode = group != null;
        _themeService = themeService ?? new ThemeService();
        _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
        _onSaveCallback = onSaveCallback;
        _onCloseCallback = onCloseCallback;
        _onSavedWithIdCallback = onSavedWithId;
    }

    /// <summary>
    /// Handlers are attached before the fields are filled, so the later programmatic text goes in
    /// with the converters already in place.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        AttachInputHandlers();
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
    /// Fills the form from _group in edit mode; otherwise it prepares a blank new record.
    /// </summary>
    private void LoadGroup()
    {
        if (_isEditMode && _group != null)
        {
            CodeTextBox.Text = _group.Code;
            NameTextBox.Text = _group.Name;
            DescriptionTextBox.Text = _group.Description ?? string.Empty;
            IsActiveCheckBox.IsChecked = _group.IsActive;
            MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
        }
        else
        {
            // Auto-generate code for new record only
            try
            {
                // A blank or whitespace result leaves the code box empty. A thrown error is only
                // shown as a warning, so the form stays usable for typing a code by hand.
                var nextCode = _autoCodeService.GenerateItemGroupCode();
                if (!string.IsNullOrWhiteSpace(nextCode))
                {
                    CodeTextBox.Text = nextCode;
                    CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generating item group code: {ex.Message}", "Code Generation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            
            // New records start as active.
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
        // The host window is closed before the callback runs; the list window's callback moves
        // focus back to its grid.
        CloseChildWindow();
        _onCloseCallback?.Invoke();
    }

    private void ExecuteSave()
    {
        if (!ValidateForm())
            return;

        try
        {
            // Trimmed and uppercased exactly as ValidateForm did, so the stored code is the same
            // value whose uniqueness was checked.
            string codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());
            string nameValue = InputService.ToUppercase(NameTextBox.Text.Trim());
            string? descriptionValue = DescriptionTextBox.Text?.Trim();
            // A blank description is stored as null. For example, "  " becomes null and " abc " is
            // trimmed and uppercased.
            descriptionValue = string.IsNullOrWhiteSpace(descriptionValue)
                ? null
                : InputService.ToUppercase(descriptionValue);
            // An indeterminate (null) check box counts as active.
            bool isActive = IsActiveCheckBox.IsChecked ?? true;

            if (_isEditMode && _group != null)
            {
                _group.Code = codeValue;
                _group.Name = nameValue;
                _group.Description = descriptionValue;
                _group.IsActive = isActive;
                // Update marks the entity's properties as modified, so all four values are
                // written.
                _context.ItemGroups.Update(_group);
            }
            else
            {
                var newGroup = new ItemGroup
                {
                    Code = codeValue,
                    Name = nameValue,
                    Description = descriptionValue,
                    IsActive = isActive
                };
                _context.ItemGroups.Add(newGroup);
                // Kept in _group so GetSavedMasterId can read the Id the entity holds after
                // SaveChanges.
                _group = newGroup;
            }

            _context.SaveChanges();
            AfterMasterSaveSuccess("Item group saved successfully.");
        }
        catch (Exception ex)
        {
            // The context is shared with the list window, so a failed SaveChanges would otherwise
            // leave the pending add or changed values to be written by a later save. An added
            // entry is detached and _group cleared, so a retry adds a fresh entity. A modified
            // entry gets its original values copied back and is marked Unchanged.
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
                    entry.CurrentValues.SetValues(entry.OriginalValues);
                    entry.State = EntityState.Unchanged;
                }
            }
            MessageBox.Show($"Error saving item group: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Checks run in order: code required, name required, then a database query for a duplicate
    /// code. Each failure focuses the offending box.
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
        if (_isEditMode && _group != null)
        {
            // In edit mode the group's own row is excluded. For example, keeping code "A1" on Id 5
            // passes unless some other Id also holds "A1".
            if (_context.ItemGroups.Any(g => g.Code == codeValue && g.Id != _group.Id))
            {
                MessageBox.Show("Another item group with the same code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                CodeTextBox.SelectAll();
                return false;
            }
        }
        else
        {
            if (_context.ItemGroups.Any(g => g.Code == codeValue))
            {
                MessageBox.Show("Item group code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                CodeTextBox.SelectAll();
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// F10 saves. Escape closes without saving; text-box edits never reach the entity until
    /// ExecuteSave runs.
    /// </summary>
    private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (KeyboardService.IsKey(e, System.Windows.Input.Key.F10))
        {
            ExecuteSave();
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Escape)
        {
            CloseChildWindow();
            _onCloseCallback?.Invoke();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Same key mapping as the preview handler. A key already marked handled there does not reach
    /// ordinary KeyDown handlers.
    /// </summary>
    private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (KeyboardService.IsKey(e, System.Windows.Input.Key.F10))
        {
            ExecuteSave();
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Escape)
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
    /// Hands the message, the close action, both save callbacks and the saved Id to the shared
    /// helper.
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
    /// 0 when no entity is held.
    /// </summary>
    private int GetSavedMasterId() => _group?.Id ?? 0;

    /// <summary>
    /// Clears state and the fields, then reuses LoadGroup's new-record path to fetch the next code
    /// and set focus.
    /// </summary>
    private void ResetForNewEntry()
    {
        _group = null;
        _isEditMode = false;
        CodeTextBox.Text = string.Empty;
        NameTextBox.Text = string.Empty;
        DescriptionTextBox.Text = string.Empty;
        IsActiveCheckBox.IsChecked = true;
        LoadGroup();
    }

    /// <summary>
    /// Only code and name are exported, taken as the raw text-box text.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<(string Label, string Value)> GetExportFields()
    {
        return new System.Collections.Generic.List<(string, string)>
        {
            ("Code", CodeTextBox.Text),
            ("Name", NameTextBox.Text)
        };
    }

    private void PrintCurrentRecord()
    {
        MasterEditToolbarHelper.PrintKeyFields("Item Group", GetExportFields());
    }

    private void ExportCurrentRecord()
    {
        // The second argument is the trimmed code, or "export" when the code box is blank.
        MasterEditToolbarHelper.ExportKeyFieldsCsv(
            "Item Group",
            string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
            GetExportFields());
    }

    private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();

    private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // A group with no Id above zero has no database row to read back.
        if (_group == null || _group.Id <= 0)
        {
            MasterEditToolbarHelper.ShowNothingToRefresh("Item Group");
            return;
        }

        try
        {
            // Reload overwrites the entity with database values; LoadGroup then refills the boxes,
            // discarding unsaved edits.
            _context?.Entry(_group).Reload();
            LoadGroup();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Walks up the visual tree to the first MDIChildWindow ancestor and closes it. If the control
    /// has no such ancestor, nothing happens.
    /// </summary>
    private void CloseChildWindow()
    {
        DependencyObject parent = this;
        while (parent != null)
        {
            if (parent is MDIChildWindow childWindow)
            {
                childWindow.Close();
                break;
            }
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }
    }
}
