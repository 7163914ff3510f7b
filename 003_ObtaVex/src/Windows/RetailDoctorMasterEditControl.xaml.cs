/*
 * Form control that creates or edits one retail doctor through a shared MasterDbContext. A
 * non-null doctor passed to the constructor puts it in edit mode; otherwise, on load, it suggests
 * the next code of the form D plus five digits. Saving validates the form, then updates the
 * tracked doctor or inserts a new one, giving a blank code a placeholder that is replaced after
 * the insert. Pending doctor changes are rolled back in the context on failure. After a successful
 * save the control stays on the saved row in edit mode and passes its id to
 * MasterSaveReturnHelper, and closing walks up to the enclosing MDIChildWindow.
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

namespace ObtaVex.Windows;

public partial class RetailDoctorMasterEditControl : UserControl
{
    /// <summary>
    /// The context comes from the caller and tracks _doctor, which is edited in place; this is why
    /// a failed save resets its change tracker.
    /// </summary>
    private readonly MasterDbContext _context;
    /// <summary>
    /// Set from the constructor, then replaced by the newly inserted row, so a second save updates
    /// that row instead of inserting again.
    /// </summary>
    private RetailDoctor? _doctor;
    private bool _isEditMode;
    private readonly ThemeService _themeService;
    private readonly Action<int>? _onSaveCallback;
    private readonly Action? _onCloseCallback;

    public RetailDoctorMasterEditControl(
        MasterDbContext context,
        ThemeService themeService,
        RetailDoctor? doctor = null,
        Action<int>? onSaveCallback = null,
        Action? onCloseCallback = null)
    {
        InitializeComponent();
        MasterFormEnterNavigation.Attach(this);
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _doctor = doctor;
        _isEditMode = doctor != null;
        _themeService = themeService ?? new ThemeService();
        _onSaveCallback = onSaveCallback;
        _onCloseCallback = onCloseCallback;
    }

    /// <summary>
    /// LoadDoctor is also called again by Refresh after the entity has been reloaded.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        AttachInputHandlers();
        LoadDoctor();
    }

    private void AttachInputHandlers()
    {
        InputService.AttachUppercaseConverter(CodeTextBox);
        InputService.AttachUppercaseConverter(NameTextBox);
        NavigationService.AttachNavigationHandler(CodeTextBox);
        NavigationService.AttachNavigationHandler(NameTextBox);
        NavigationService.AttachNavigationHandler(MobileTextBox);
        MasterLockService.ConfigureActiveCheckbox(IsActiveCheckBox);
    }

    /// <summary>
    /// A null mobile shows as empty. In new mode, a failure to suggest a code is reported but does
    /// not stop the form, and Active defaults to checked.
    /// </summary>
    private void LoadDoctor()
    {
        if (_isEditMode && _doctor != null)
        {
            CodeTextBox.Text = _doctor.Code;
            NameTextBox.Text = _doctor.Name;
            MobileTextBox.Text = _doctor.Mobile ?? string.Empty;
            IsActiveCheckBox.IsChecked = _doctor.IsActive;
            MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
        }
        else
        {
            try
            {
                var suggestedCode = GenerateNextDoctorCode();
                if (!string.IsNullOrWhiteSpace(suggestedCode))
                {
                    CodeTextBox.Text = suggestedCode;
                    // The caret is placed after the suggested code so the user can keep typing.
                    CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generating doctor code: {ex.Message}", "Code Generation Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            IsActiveCheckBox.IsChecked = true;
            MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
        }
    }

    /// <summary>
    /// Generates the next doctor code as D00001, D00002, ..., D00099, D00100, ..
    /// </summary>
    private string GenerateNextDoctorCode()
    {
        // AsEnumerable moves the parsing into memory, so every doctor's code is read from the
        // database each time a code is suggested.
        var codes = _context.RetailDoctors
            .AsNoTracking()
            .Select(d => d.Code)
            .AsEnumerable();

        // Codes that do not parse count as 0, and DefaultIfEmpty gives 0 for an empty table, so
        // the first code is D00001. Example: D00007, D00012 and AUTO-… give a maximum of 12, so
        // the next code is D00013.
        var maxNumber = codes
            .Select(ParseDoctorCodeNumber)
            .DefaultIfEmpty(0)
            .Max();

        var nextNumber = maxNumber + 1;
        // D5 pads to at least five digits; beyond 99999 the code simply grows longer, for example
        // 100000 gives D100000.
        return $"D{nextNumber:D5}";
    }

    /// <summary>
    /// Returns the positive number after a leading D in either case, and 0 otherwise. Examples: "
    /// d0042 " gives 42, "D-5" gives 0, "D12A" gives 0, and an AUTO- placeholder gives 0 because it
    /// does not start with D.
    /// </summary>
    private static int ParseDoctorCodeNumber(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return 0;

        var trimmed = code.Trim();
        if (trimmed.StartsWith("D", StringComparison.OrdinalIgnoreCase))
        {
            if (trimmed.StartsWith("AUTO", StringComparison.OrdinalIgnoreCase))
                return 0;
            trimmed = trimmed[1..];
        }
        else
        {
            return 0;
        }

        if (!int.TryParse(trimmed, out var value) || value <= 0)
            return 0;

        return value;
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
            // Code and name are stored in uppercase, a blank mobile is stored as null, and an
            // indeterminate checkbox counts as active.
            var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
            var name = InputService.ToUppercase(NameTextBox.Text.Trim());
            var mobile = MobileTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(mobile))
                mobile = null;
            var isActive = IsActiveCheckBox.IsChecked ?? true;

            if (_isEditMode && _doctor != null)
            {
                _doctor.Code = code;
                _doctor.Name = name;
                _doctor.Mobile = mobile;
                _doctor.IsActive = isActive;
                _doctor.ModifiedDate = DateTime.Now;
                _context.RetailDoctors.Update(_doctor);
                _context.SaveChanges();
            }
            else
            {
                // A blank code is given a unique placeholder so the row can be inserted; its final
                // code is assigned after the insert.
                var doctor = new RetailDoctor
                {
                    Code = string.IsNullOrWhiteSpace(code) ? $"AUTO-{Guid.NewGuid():N}" : code,
                    Name = name,
                    Mobile = mobile,
                    IsActive = isActive,
                    CreatedDate = DateTime.Now
                };

                _context.RetailDoctors.Add(doctor);
                _context.SaveChanges();

                // Second save: after the insert, the placeholder becomes the next free D code,
                // one above the highest existing D number.
                if (string.IsNullOrWhiteSpace(code) || doctor.Code.StartsWith("AUTO-", StringComparison.OrdinalIgnoreCase))
                {
                    // The new row is already stored, and its placeholder scores 0, so the code is
                    // one above the highest D number among the other rows. A typed code such as
                    // "auto-1", uppercased to AUTO-1, is replaced in the same way.
                    doctor.Code = GenerateNextDoctorCode();
                    _context.SaveChanges();
                }

                _doctor = doctor;
                _isEditMode = true;
                // The text box now shows the final code rather than an empty box or a placeholder.
                CodeTextBox.Text = _doctor.Code;
            }

            AfterMasterSaveSuccess("Retail doctor saved successfully.");
        }
        catch (Exception ex)
        {
            // Nothing of a failed save stays pending in the shared context: an added doctor is let
            // go, and an edited one, or a new one whose code update failed, gets its stored values
            // back.
            foreach (var entry in _context.ChangeTracker.Entries<RetailDoctor>().ToList())
            {
                // The entries are copied to a list first so that changing their states does not
                // disturb the enumeration; entries in other states are left as they are.
                if (entry.State == EntityState.Added)
                {
                    entry.State = EntityState.Detached;
                }
                else if (entry.State == EntityState.Modified)
                {
                    // Restores the entity to its loaded values, though the text boxes keep what
                    // the user typed.
                    entry.CurrentValues.SetValues(entry.OriginalValues);
                    entry.State = EntityState.Unchanged;
                }
            }
            MessageBox.Show($"Error saving retail doctor: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Name is always required, but a blank code is accepted for a new doctor because the save path
    /// assigns one. Uniqueness is checked case-insensitively against the database and excludes the
    /// doctor's own row when editing. Example: editing id 4 to "d00007" fails if id 9 holds
    /// "D00007".
    /// </summary>
    private bool ValidateForm()
    {
        if (string.IsNullOrWhiteSpace(NameTextBox.Text))
        {
            MessageBox.Show("Name is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            NameTextBox.Focus();
            return false;
        }

        if (string.IsNullOrWhiteSpace(CodeTextBox.Text))
        {
            if (_isEditMode)
            {
                MessageBox.Show("Code is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                return false;
            }

            return true;
        }

        var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
        var codeLower = code.ToLowerInvariant();

        if (_isEditMode && _doctor != null)
        {
            if (_context.RetailDoctors.Any(d => d.Code.ToLower() == codeLower && d.Id != _doctor.Id))
            {
                MessageBox.Show("Another doctor with the same code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                CodeTextBox.SelectAll();
                return false;
            }
        }
        else if (_context.RetailDoctors.Any(d => d.Code.ToLower() == codeLower))
        {
            MessageBox.Show("Doctor code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            CodeTextBox.Focus();
            CodeTextBox.SelectAll();
            return false;
        }

        return true;
    }

    /// <summary>
    /// F10 saves and Escape closes, then invokes the close callback. Marking the key handled here
    /// normally keeps the bubbling KeyDown handler below from acting on it again.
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
        // Delegates Enter or arrow movement between fields to NavigationService, with the focused
        // box as the origin.
        NavigationService.HandleNavigationKey(e, (UIElement)sender);
    }

    private void AfterMasterSaveSuccess(string successMessage)
    {
        // Passes CloseChildWindow and the saved id; the id is 0 only if no doctor is held.
        MasterSaveReturnHelper.AfterSuccessfulSave(
            successMessage,
            CloseChildWindow,
            null,
            _onSaveCallback,
            GetSavedMasterId());
    }

    private int GetSavedMasterId() => _doctor?.Id ?? 0;

    /// <summary>
    /// Export and print use the current text box contents, which may differ from what is saved.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<(string Field, string Value)> GetExportFields() =>
        new[]
        {
            ("Code", CodeTextBox.Text),
            ("Name", NameTextBox.Text),
            ("Mobile", MobileTextBox.Text),
        };

    private void PrintCurrentRecord() =>
        MasterEditToolbarHelper.PrintKeyFields("Retail Doctor", GetExportFields());

    private void ExportCurrentRecord() =>
        MasterEditToolbarHelper.ExportKeyFieldsCsv(
            "RetailDoctor",
            string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
            GetExportFields());

    private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();

    private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // A new doctor that has not been saved has nothing in the database to reload from.
        if (_doctor == null || _doctor.Id <= 0)
        {
            MasterEditToolbarHelper.ShowNothingToRefresh("Retail Doctor");
            return;
        }
        try
        {
            // Reload overwrites the tracked entity with database values, which LoadDoctor then
            // copies into the form.
            _context.Entry(_doctor).Reload();
            LoadDoctor();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Refresh failed:\n" + ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Walks up visual parents to the first MDIChildWindow and closes it; if there is none, nothing
    /// happens. The callbacks are invoked by the callers, not here.
    /// </summary>
    private void CloseChildWindow()
    {
        DependencyObject? current = this;
        while (current != null)
        {
            if (current is MDIChildWindow childWindow)
            {
                childWindow.Close();
                return;
            }
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
    }
}
