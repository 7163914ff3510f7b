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
    /// City Master Edit Control - used for adding/editing cities in MDI childs
    /// </summary>
    public partial class CityMasterEditControl : UserControl
    {
        /// <summary>
        /// The context is shared with the lookup and code services, so entities added or modified
        /// here stay tracked by it until they are saved or rolled back in ExecuteSave.
        /// </summary>
        private readonly MasterDbContext _context;
        private City? _city;
        /// <summary>
        /// Kept apart from _city because a failed insert leaves _city pointing at a detached,
        /// unsaved entity while the form must still behave as an add.
        /// </summary>
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        private readonly AutoCodeService _autoCodeService;
        private readonly MasterSelectionService _selectionService;
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        private readonly Action<int>? _onSavedWithIdCallback;
        private const string ScreenKey = "CityMaster";

        /// <summary>
        /// Only a null context throws; each null service is replaced by a fresh instance built on
        /// the same context, so the service fields are never null after construction.
        /// </summary>
        public CityMasterEditControl(MasterDbContext context, ThemeService themeService, AutoCodeService autoCodeService, MasterSelectionService selectionService, City? city = null, Action? onSaveCallback = null, Action? onCloseCallback = null, Action<int>? onSavedWithId = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _city = city;
            _isEditMode = city != null;
            _themeService = themeService ?? new ThemeService();
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _selectionService = selectionService ?? new MasterSelectionService(_context, _themeService);
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadComboBoxes must run before LoadCity, because setting StateCombo.SelectedValue
            // only selects something once ItemsSource holds the matching State.
            AttachInputHandlers();
            LoadComboBoxes();
            AttachAutoHelp();
            LoadCity();
        }

        private void AttachAutoHelp()
        {
            if (_selectionService == null)
            {
                return;
            }

            // The first delegate opens the active-state picker, seeded with the combo's typed text
            // and current id; the second reports the selected id back to the helper.
            AutoHelpService.AttachAutoHelp(StateCombo, () =>
            {
                string? currentText = StateCombo.Text?.Trim();
                int? selectedId = StateCombo.SelectedValue as int?;
                State? selected = _selectionService.ShowSelectionWindow<State>(
                    "Select State",
                    MasterSelectionService.GetStateColumns(),
                    query => query.Where(s => s.IsActive),
                    currentText,
                    selectedId);

                if (selected != null)
                {
                    // Replacing ItemsSource drops the current selection, so the picked id is
                    // reapplied afterwards. Reloading also brings in any state added from the
                    // picker.
                    LoadComboBoxes();
                    StateCombo.SelectedValue = selected.Id;
                    MasterComboSelectionHelper.SyncEditableText(StateCombo);
                }
            },
            () => StateCombo.SelectedValue as int?);
        }

        private void AttachInputHandlers()
        {
            InputService.AttachUppercaseConverter(CodeTextBox);
            InputService.AttachUppercaseConverter(NameTextBox);
            InputService.AttachUppercaseConverter(DescriptionTextBox);

            NavigationService.AttachNavigationHandler(CodeTextBox);
            NavigationService.AttachNavigationHandler(NameTextBox);
            NavigationService.AttachNavigationHandler(StateCombo);
            NavigationService.AttachNavigationHandler(PincodeTextBox);
            NavigationService.AttachNavigationHandler(DescriptionTextBox);
        }

        /// <summary>
        /// Only active states are listed, plus the state the current city already points at, so an
        /// inactive linked state still shows as selected and is kept on save.
        /// </summary>
        private void LoadComboBoxes()
        {
            try
            {
                if (_context == null) return;

                // Load states
                int? currentStateId = _city?.StateId;
                StateCombo.ItemsSource = _context.States
                    .Where(s => s.IsActive || (currentStateId != null && s.Id == currentStateId))
                    .OrderBy(s => s.Name)
                    .ToList();
            }
            catch (Exception ex)
            {
                // A failure leaves the combo with its previous items, or empty on first load, and
                // the form stays usable.
                MessageBox.Show($"Error loading combo boxes: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadCity()
        {
            if (_isEditMode && _city != null)
            {
                CodeTextBox.Text = _city.Code;
                NameTextBox.Text = _city.Name;
                StateCombo.SelectedValue = _city.StateId;
                // Null pincode and description show as empty text. ExecuteSave turns empty text
                // back into null, so an unchanged field round-trips as null.
                PincodeTextBox.Text = _city.Pincode ?? string.Empty;
                DescriptionTextBox.Text = _city.Description ?? string.Empty;
                IsActiveCheckBox.IsChecked = _city.IsActive;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
            else
            {
                try
                {
                    // If generation fails or returns blank, the code box stays empty and the user
                    // must type one; ValidateForm then rejects a blank code.
                    var generatedCode = _autoCodeService.GenerateCityCode();
                    if (!string.IsNullOrWhiteSpace(generatedCode))
                    {
                        CodeTextBox.Text = generatedCode;
                        // Places the caret after the generated code so typing appends to it rather
                        // than inserting before it.
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error generating city code: {ex.Message}", "Code Generation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                IsActiveCheckBox.IsChecked = true;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ExecuteSave throws on failed validation or a failed save, after already showing
                // its own message, so the empty catch only prevents the success step from running.
                ExecuteSave();
                AfterMasterSaveSuccess("City saved successfully.");
            }
            catch
            {
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (FormShortcutService.ShowCloseConfirmation("City Entry"))
            {
                CloseChildWindow();
                _onCloseCallback?.Invoke();
            }
        }

        private void ExecuteSave()
        {
            // A failed validation throws so that Save_Click skips AfterMasterSaveSuccess.
            if (!ValidateForm())
            {
                // OperationCanceledException is only a signal here; the validation message has
                // already been shown.
                throw new OperationCanceledException();
            }

            try
            {
                var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
                var name = InputService.ToUppercase(NameTextBox.Text.Trim());
                int? stateId = StateCombo.SelectedValue as int?;
                var pincodeText = PincodeTextBox.Text?.Trim();
                // Blank pincode and description are stored as null rather than as empty strings.
                var pincode = string.IsNullOrWhiteSpace(pincodeText) ? null : InputService.ToUppercase(pincodeText);
                var descText = DescriptionTextBox.Text?.Trim();
                var description = string.IsNullOrWhiteSpace(descText) ? null : InputService.ToUppercase(descText);
                // An indeterminate check box counts as active.
                bool isActive = IsActiveCheckBox.IsChecked ?? true;

                if (_isEditMode && _city != null)
                {
                    _city.Code = code;
                    _city.Name = name;
                    _city.StateId = stateId;
                    _city.Pincode = pincode;
                    _city.Description = description;
                    _city.IsActive = isActive;
                    // Only ModifiedDate is set on edit, and only CreatedDate on insert; the other
                    // timestamp is left as it is.
                    _city.ModifiedDate = DateTime.Now;
                    _context.Cities.Update(_city);
                }
                else
                {
                    _city = new City
                    {
                        Code = code,
                        Name = name,
                        StateId = stateId,
                        Pincode = pincode,
                        Description = description,
                        IsActive = isActive,
                        CreatedDate = DateTime.Now
                    };
                    _context.Cities.Add(_city);
                }

                // For an added City, SaveChanges fills in its generated Id, and GetSavedMasterId
                // later reads that Id.
                _context.SaveChanges();
            }
            catch (Exception ex)
            {
                if (!_isEditMode && _city != null)
                {
                    // Detaching the failed insert stops the shared context from trying it again on
                    // its next SaveChanges. _city stays set, but _isEditMode remains false, so the
                    // next save builds a new City.
                    _context.Entry(_city).State = EntityState.Detached;
                }
                else if (_city != null && _context.Entry(_city).State == EntityState.Modified)
                {
                    // Restores the edited entity to its loaded values and clears its pending
                    // changes. The text boxes still show the user's input, so saving again
                    // reapplies it.
                    _context.Entry(_city).CurrentValues.SetValues(_context.Entry(_city).OriginalValues);
                    _context.Entry(_city).State = EntityState.Unchanged;
                }
                MessageBox.Show($"Error saving city: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Rethrowing keeps Save_Click from treating the save as a success.
                throw;
            }
        }

        private bool ValidateForm()
        {
            // Only Code and Name are required. State, pincode and description may be empty, and a
            // missing state is saved as a null StateId.
            if (string.IsNullOrWhiteSpace(CodeTextBox.Text))
            {
                MessageBox.Show("Code is required.", "Validation Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                MessageBox.Show("Name is required.", "Validation Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return false;
            }

            // Check for duplicate code
            var codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());
            if (_isEditMode && _city != null)
            {
                // In edit mode the city's own row is excluded, so saving it with its unchanged
                // code passes.
                if (_context.Cities.Any(c => c.Code == codeValue && c.Id != _city.Id))
                {
                    MessageBox.Show("Another city with the same code already exists.", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            else
            {
                if (_context.Cities.Any(c => c.Code == codeValue))
                {
                    MessageBox.Show("City code already exists.", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }

            return true;
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10))
            {
                // The preview handler runs before the focused child sees the key, so F10 saves and
                // Escape asks to close from any field. Marking the key handled keeps
                // UserControl_KeyDown from acting on it a second time.
                try { Save_Click(this, new RoutedEventArgs()); } catch { }
                e.Handled = true; return;
            }
            if (e.Key == Key.Escape)
            {
                if (FormShortcutService.ShowCloseConfirmation("City Entry"))
                {
                    CloseChildWindow();
                    _onCloseCallback?.Invoke();
                }
                e.Handled = true;
            }
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Acts only on F10 or Escape events that no earlier handler has marked handled, which
            // avoids a second save or a second close prompt.
            if (KeyboardService.IsKey(e, Key.F10) && !e.Handled)
            {
                try { Save_Click(this, new RoutedEventArgs()); } catch { }
                e.Handled = true; return;
            }
            if (e.Key == Key.Escape && !e.Handled)
            {
                if (FormShortcutService.ShowCloseConfirmation("City Entry"))
                {
                    CloseChildWindow();
                    _onCloseCallback?.Invoke();
                }
                e.Handled = true;
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        private void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            // While the drop-down is open, Enter is left to the combo to commit the highlighted
            // item instead of moving focus.
            if (sender is ComboBox combo && combo.IsDropDownOpen && e.Key == Key.Enter)
            {
                return;
            }

            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        private void StateCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectionService == null || _context == null) return;

                // Builds its own column set instead of GetStateColumns: fixed 100-pixel Code and
                // GST Code columns, an 80-pixel Active column, and Name taking the remaining
                // width. Unlike the auto help, it passes no typed text or current id to the
                // picker.
                var columns = new List<ColumnDefinition>
                {
                    new() { Header = "Code", PropertyName = "Code", PropertyType = typeof(string), Width = new DataGridLength(100) },
                    new() { Header = "Name", PropertyName = "Name", PropertyType = typeof(string), Width = new DataGridLength(2, DataGridLengthUnitType.Star) },
                    new() { Header = "GST Code", PropertyName = "GSTCode", PropertyType = typeof(string), Width = new DataGridLength(100) },
                    new() { Header = "Active", PropertyName = "IsActive", PropertyType = typeof(bool), Width = new DataGridLength(80) }
                };

                var selectedState = _selectionService.ShowSelectionWindow<State>(
                    "Select State",
                    columns,
                    query => query.Where(s => s.IsActive));

                if (selectedState != null)
                {
                    LoadComboBoxes();
                    StateCombo.SelectedValue = selectedState.Id;
                    MasterComboSelectionHelper.SyncEditableText(StateCombo);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error browsing states: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AfterMasterSaveSuccess(string successMessage)
        {
            // Hands the success message, the close action, both save callbacks and the saved Id to
            // the shared helper, which decides what happens after a successful save.
            MasterSaveReturnHelper.AfterSuccessfulSave(
                successMessage,
                CloseChildWindow,
                _onSaveCallback,
                _onSavedWithIdCallback,
                GetSavedMasterId());
        }

        /// <summary>
        /// Returns 0 when no city exists yet.
        /// </summary>
        private int GetSavedMasterId() => _city?.Id ?? 0;

        private void ResetForNewEntry()
        {
            // Dropping the entity and the edit flag makes the next save insert a new row; LoadCity
            // then takes its add branch and generates a fresh code.
            _city = null;
            _isEditMode = false;
            CodeTextBox.Text = string.Empty;
            NameTextBox.Text = string.Empty;
            DescriptionTextBox.Text = string.Empty;
            IsActiveCheckBox.IsChecked = true;
            LoadCity();
        }

        private IReadOnlyList<(string Label, string Value)> GetExportFields()
        {
            // Print and export both use the current field text, including unsaved edits, and cover
            // only Code and Name.
            return new List<(string Label, string Value)>
            {
                ("Code", CodeTextBox.Text),
                ("Name", NameTextBox.Text)
            };
        }

        private void PrintCurrentRecord()
        {
            MasterEditToolbarHelper.PrintKeyFields("City", GetExportFields());
        }

        private void ExportCurrentRecord()
        {
            MasterEditToolbarHelper.ExportKeyFieldsCsv(
                "City",
                string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
                GetExportFields());
        }

        private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();

        private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // An Id of 0 or less means the city has never been saved, so there is no database row
            // to reload from.
            if (_city == null || _city.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("City");
                return;
            }

            try
            {
                // Reload overwrites the tracked entity with the database values and discards its
                // unsaved changes; LoadCity then copies those values back into the fields.
                _context?.Entry(_city).Reload();
                LoadCity();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseChildWindow()
        {
            // Walks up the visual tree and closes the nearest MDIChildWindow ancestor. If the
            // control is not inside one, the loop reaches the root and nothing closes.
            var parent = this as DependencyObject;
            while (parent != null)
            {
                if (parent is MDIChildWindow child)
                {
                    child.Close();
                    break;
                }
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
        }

    }
}
