using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;

namespace ObtaVex.Windows
{
    public partial class LedgerAccountGroupMasterEditControl : UserControl, IComponentConnector
    {
        /// <summary>
        /// Shared with the caller and required non-null; edits, adds, rollbacks and reloads all go
        /// through its change tracking.
        /// </summary>
        private readonly MasterDbContext _context;
        /// <summary>
        /// Null in new-entry mode until a save adds an entity; after Add it holds that new entity
        /// so its generated Id can be reported, while _isEditMode stays as it was.
        /// </summary>
        private LedgerAccountGroup? _group;
        /// <summary>
        /// True only when the constructor received a group; ResetForNewEntry sets it back to false.
        /// </summary>
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        private readonly AutoCodeService _autoCodeService;
        /// <summary>
        /// Each of these callbacks may be null; the save ones are handed to MasterSaveReturnHelper,
        /// and the close one runs after the window is closed.
        /// </summary>
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        private readonly Action<int>? _onSavedWithIdCallback;
        private const string ScreenKey = "LedgerAccountGroupMaster";

        public LedgerAccountGroupMasterEditControl(
            MasterDbContext context,
            ThemeService themeService,
            AutoCodeService autoCodeService,
            LedgerAccountGroup? group = null,
            Action? onSaveCallback = null,
            Action? onCloseCallback = null,
            Action<int>? onSavedWithId = null)
        {
            // Must run before MasterFormEnterNavigation.Attach and the field assignments, since it
            // creates the named controls the rest of the class uses.
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);

            // A null context throws at once, whereas a null theme or code service is replaced by a
            // new instance, with the code service built on this same context.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _group = group;
            _isEditMode = group != null;
            _themeService = themeService ?? new ThemeService();
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The order matters: the combos need their ItemsSource before LoadGroup assigns
            // SelectedValue, or the assigned enum values would have nothing to match.
            AttachInputHandlers();
            BindLookupCombos();
            LoadGroup();
        }

        private void AttachInputHandlers()
        {
            // The three text boxes get uppercase conversion while typing; ExecuteSave uppercases
            // again, so pasted or programmatic text is normalised as well.
            InputService.AttachUppercaseConverter(CodeTextBox);
            InputService.AttachUppercaseConverter(NameTextBox);
            InputService.AttachUppercaseConverter(DescriptionTextBox);
            NavigationService.AttachNavigationHandler(CodeTextBox);
            NavigationService.AttachNavigationHandler(NameTextBox);
            NavigationService.AttachNavigationHandler(NatureCombo);
            NavigationService.AttachNavigationHandler(FinancialStatementCombo);
            NavigationService.AttachNavigationHandler(PrintModeCombo);
            NavigationService.AttachNavigationHandler(DescriptionTextBox);
        }

        private void BindLookupCombos()
        {
            // Each option pairs an enum value with its display label; LoadGroup, ValidateForm and
            // ExecuteSave work with the enum value through SelectedValue, not with the option
            // object.
            NatureCombo.ItemsSource = new[]
            {
                new EnumOption<AccountNature>(AccountNature.Asset, "Asset"),
                new EnumOption<AccountNature>(AccountNature.Liability, "Liability"),
                new EnumOption<AccountNature>(AccountNature.Income, "Income"),
                new EnumOption<AccountNature>(AccountNature.Expense, "Expense"),
            };
            FinancialStatementCombo.ItemsSource = new[]
            {
                new EnumOption<FinancialStatementType>(FinancialStatementType.TradingAccount, "Trading Account"),
                new EnumOption<FinancialStatementType>(FinancialStatementType.ProfitAndLoss, "Profit & Loss"),
                new EnumOption<FinancialStatementType>(FinancialStatementType.BalanceSheet, "Balance Sheet"),
            };
            PrintModeCombo.ItemsSource = new[]
            {
                new EnumOption<AccountGroupPrintMode>(AccountGroupPrintMode.Detail, "Detail — show all ledgers under this head"),
                new EnumOption<AccountGroupPrintMode>(AccountGroupPrintMode.Summary, "Summary — show only head total"),
            };
        }

        /// <summary>
        /// Small immutable holder that pairs one enum value with the text shown in a combo.
        /// </summary>
        private sealed class EnumOption<T>
        {
            public EnumOption(T value, string label)
            {
                Value = value;
                Label = label;
            }

            public T Value { get; }
            public string Label { get; }
        }

        private void LoadGroup()
        {
            // Both conditions are needed: edit mode with a missing group falls through to the
            // new-entry defaults.
            if (_isEditMode && _group != null)
            {
                CodeTextBox.Text = _group.Code;
                NameTextBox.Text = _group.Name;
                // A null description is shown as an empty box; ExecuteSave turns an empty box back
                // into null.
                DescriptionTextBox.Text = _group.Description ?? string.Empty;
                IsActiveCheckBox.IsChecked = _group.IsActive;
                NatureCombo.SelectedValue = _group.Nature;
                // Normalised so that a stored statement type outside the three listed options
                // still selects a visible choice.
                FinancialStatementCombo.SelectedValue = NormalizeStatement(_group.FinancialStatement);
                PrintModeCombo.SelectedValue = _group.PrintMode;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
            else
            {
                try
                {
                    // A generated code that is empty or whitespace is ignored and the box keeps
                    // its current text; a thrown error only warns, and the defaults below are
                    // still applied.
                    var generatedCode = _autoCodeService.GenerateLedgerAccountGroupCode();
                    if (!string.IsNullOrWhiteSpace(generatedCode))
                    {
                        CodeTextBox.Text = generatedCode;
                        // Puts the caret after the generated code so the user can extend or
                        // overwrite it at once.
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Error generating ledger account head code: {ex.Message}",
                        "Code Generation Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                IsActiveCheckBox.IsChecked = true;
                NatureCombo.SelectedValue = AccountNature.Expense;
                FinancialStatementCombo.SelectedValue = FinancialStatementType.ProfitAndLoss;
                PrintModeCombo.SelectedValue = AccountGroupPrintMode.Detail;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
        }

        /// <summary>
        /// Keeps the three statement types offered in the combo and maps any other value to
        /// ProfitAndLoss, the same default used for new entries.
        /// </summary>
        private static FinancialStatementType NormalizeStatement(FinancialStatementType value) =>
            value is FinancialStatementType.TradingAccount or FinancialStatementType.ProfitAndLoss or FinancialStatementType.BalanceSheet
                ? value
                : FinancialStatementType.ProfitAndLoss;

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ExecuteSave();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The hosting window is closed first and the close callback runs afterwards, the same
            // order the Escape key uses.
            CloseChildWindow();
            _onCloseCallback?.Invoke();
        }

        private void ExecuteSave()
        {
            // Nothing is read or tracked unless every field check and the uniqueness check pass.
            if (!ValidateForm())
                return;

            try
            {
                // Code and name are trimmed and then uppercased the same way ValidateForm
                // normalises the code, so the checked value equals the saved one; for example "
                // ab1 " becomes "AB1".
                var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
                var name = InputService.ToUppercase(NameTextBox.Text.Trim());
                // A description that is empty or only spaces is stored as null rather than as an
                // empty string.
                var descriptionRaw = DescriptionTextBox.Text?.Trim();
                var description = string.IsNullOrWhiteSpace(descriptionRaw)
                    ? null
                    : InputService.ToUppercase(descriptionRaw);
                // An indeterminate check box counts as active.
                var isActive = IsActiveCheckBox.IsChecked ?? true;
                // ValidateForm has already rejected non-enum selections, so these fallbacks only
                // repeat the new-entry defaults.
                var nature = NatureCombo.SelectedValue is AccountNature accountNature
                    ? accountNature
                    : AccountNature.Expense;
                var financialStatement = FinancialStatementCombo.SelectedValue is FinancialStatementType statementType
                    ? statementType
                    : FinancialStatementType.ProfitAndLoss;
                var printMode = PrintModeCombo.SelectedValue is AccountGroupPrintMode mode
                    ? mode
                    : AccountGroupPrintMode.Detail;

                if (_isEditMode && _group != null)
                {
                    _group.Code = code;
                    _group.Name = name;
                    _group.Description = description;
                    _group.IsActive = isActive;
                    _group.Nature = nature;
                    _group.FinancialStatement = financialStatement;
                    _group.PrintMode = printMode;
                    // The existing entity is changed in place and stamped with local time; Update
                    // marks it modified for SaveChanges.
                    _group.ModifiedDate = DateTime.Now;

                    _context.LedgerAccountGroups.Update(_group);
                }
                else
                {
                    var newGroup = new LedgerAccountGroup
                    {
                        Code = code,
                        Name = name,
                        Description = description,
                        IsActive = isActive,
                        Nature = nature,
                        FinancialStatement = financialStatement,
                        PrintMode = printMode,
                        CreatedDate = DateTime.Now
                    };

                    // The new entity is tracked as Added and gets its Id only when SaveChanges
                    // succeeds.
                    _context.LedgerAccountGroups.Add(newGroup);
                    // Kept so GetSavedMasterId can return the new Id and so the catch block can
                    // detach the entity on failure.
                    _group = newGroup;
                }

                // For a new group, Id is still 0 until this call succeeds. If it throws, the catch
                // below undoes the unsaved add or edit in the shared context, reports the error,
                // and the success callbacks never run.
                _context.SaveChanges();
                AfterMasterSaveSuccess("Ledger account group saved successfully.");
            }
            catch (Exception ex)
            {
                // On a failed save, an Added entity is detached and forgotten, and a Modified one
                // has its original values copied back and is marked Unchanged. The form fields
                // keep what the user typed, so they can correct the input and save again.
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
                MessageBox.Show($"Error saving ledger account head: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: code, name, then the three combos, then code uniqueness.
        /// The first failure shows a warning, focuses its control and returns false.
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

            if (NatureCombo.SelectedValue is not AccountNature)
            {
                MessageBox.Show("Nature is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                NatureCombo.Focus();
                return false;
            }

            if (FinancialStatementCombo.SelectedValue is not FinancialStatementType)
            {
                MessageBox.Show("Appears in (statement) is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                FinancialStatementCombo.Focus();
                return false;
            }

            if (PrintModeCombo.SelectedValue is not AccountGroupPrintMode)
            {
                MessageBox.Show("Print as is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                PrintModeCombo.Focus();
                return false;
            }

            // The code is normalised as in ExecuteSave before the database lookup, so "ab1" and
            // "AB1" count as the same code.
            var codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());
            if (_isEditMode && _group != null)
            {
                // In edit mode the group's own row is excluded, so saving with its unchanged code
                // passes.
                if (_context.LedgerAccountGroups.Any(g => g.Code == codeValue && g.Id != _group.Id))
                {
                    MessageBox.Show("Another ledger account head with the same code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            else
            {
                // In new mode any existing row with this code blocks the save.
                if (_context.LedgerAccountGroups.Any(g => g.Code == codeValue))
                {
                    MessageBox.Show("Ledger account head code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The tunnelling preview handler sees F10 and Escape before child controls do, and marks
        /// them handled so the bubbling KeyDown handler normally does not run the same action
        /// again.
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
            // Navigation keys on text boxes and combos are passed to NavigationService together
            // with the control that raised them.
            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        private void ComboBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        private void AfterMasterSaveSuccess(string successMessage)
        {
            // Passes the message, the window-closing action, both save callbacks and the saved Id
            // to the shared post-save routine, which decides what runs next.
            MasterSaveReturnHelper.AfterSuccessfulSave(
                successMessage,
                CloseChildWindow,
                _onSaveCallback,
                _onSavedWithIdCallback,
                GetSavedMasterId());
        }

        /// <summary>
        /// Returns 0 when there is no group, for example after a failed add has cleared it.
        /// </summary>
        private int GetSavedMasterId() => _group?.Id ?? 0;

        /// <summary>
        /// Clears the state back to new-entry mode. The text boxes are emptied here because
        /// LoadGroup's new branch does not clear name or description; LoadGroup then generates a
        /// fresh code and sets the focus.
        /// </summary>
        private void ResetForNewEntry()
        {
            _group = null;
            _isEditMode = false;
            CodeTextBox.Text = string.Empty;
            NameTextBox.Text = string.Empty;
            DescriptionTextBox.Text = string.Empty;
            IsActiveCheckBox.IsChecked = true;
            NatureCombo.SelectedValue = AccountNature.Expense;
            FinancialStatementCombo.SelectedValue = FinancialStatementType.ProfitAndLoss;
            PrintModeCombo.SelectedValue = AccountGroupPrintMode.Detail;
            LoadGroup();
        }

        /// <summary>
        /// The values are taken from the controls as they are, untrimmed and possibly unsaved; a
        /// combo with nothing selected gives a null value.
        /// </summary>
        private IReadOnlyList<(string Label, string Value)> GetExportFields() => new List<(string, string)>
        {
            ("Code", CodeTextBox.Text),
            ("Name", NameTextBox.Text),
            ("Nature", NatureCombo.SelectedValue?.ToString()),
            ("Appears In", FinancialStatementCombo.SelectedValue?.ToString()),
            ("Print As", PrintModeCombo.SelectedValue?.ToString()),
        };

        private void PrintCurrentRecord() =>
            MasterEditToolbarHelper.PrintKeyFields("Ledger Account Group", GetExportFields());

        /// <summary>
        /// The trimmed code is used as the export name, or "export" when the code box is blank.
        /// </summary>
        private void ExportCurrentRecord() =>
            MasterEditToolbarHelper.ExportKeyFieldsCsv(
                "Ledger Account Group",
                string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
                GetExportFields());

        private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();

        private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Only a group that has a positive database Id can be reloaded; a new or unsaved entry
            // shows a notice instead.
            if (_group == null || _group.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("Ledger Account Group");
                return;
            }

            try
            {
                // Reload overwrites the tracked entity with the current database row, discarding
                // any unsaved changes to it, and LoadGroup then copies those values into the
                // fields.
                _context?.Entry(_group).Reload();
                LoadGroup();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseChildWindow()
        {
            // Find the MDIChildWindow parent and close it
            DependencyObject parent = this;
            // If no MDIChildWindow ancestor exists, the walk reaches the root and ends without
            // closing anything.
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
}
