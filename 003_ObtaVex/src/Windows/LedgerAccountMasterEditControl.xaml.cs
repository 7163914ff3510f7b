/*
 * Adds a new ledger account or edits an existing Party row, working directly on a shared
 * MasterDbContext. On load it wires uppercase and navigation handlers, fills the account-group
 * combo, and then either copies the party into the fields or asks the auto-code service for a new
 * code. Saving (button or F10) validates the form, then takes one of three paths: deactivation
 * through the ledger service, an in-place update of the tracked party, or the add of a new one.
 * After SaveChanges it hands the saved Id to the save-return helper, and on failure it rolls the
 * tracked entry back. Closing walks up the visual tree to the hosting MDIChildWindow and closes
 * it.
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
    /// <summary>
    /// User control for adding/editing Ledger Accounts
    /// </summary>
    public partial class LedgerAccountMasterEditControl : UserControl
    {
        private readonly MasterDbContext _context;
        /// <summary>
        /// Holds the party being edited; null in add mode until ExecuteSave adds a new entity, and
        /// set back to null if that add fails.
        /// </summary>
        private Party? _party;
        /// <summary>
        /// Set from whether a party was passed in; only ResetForNewEntry clears it afterwards.
        /// </summary>
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        private readonly AutoCodeService _autoCodeService;
        private readonly LedgerAccountService _ledgerAccountService;
        private readonly ISystemLedgerAccountService _systemLedgerService;
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        /// <summary>
        /// Receives the saved party's Id after a successful save, through MasterSaveReturnHelper.
        /// </summary>
        private readonly Action<int>? _onSavedWithIdCallback;

        private const string ScreenKey = "LedgerAccountMaster";

        /// <summary>
        /// The context and both ledger services are required. Theme and auto-code services fall
        /// back to new instances, and the fallback auto-code service is built over the same
        /// context.
        /// </summary>
        public LedgerAccountMasterEditControl(
            MasterDbContext context,
            ThemeService themeService,
            AutoCodeService autoCodeService,
            LedgerAccountService ledgerAccountService,
            ISystemLedgerAccountService systemLedgerService,
            Party? account = null,
            Action? onSaveCallback = null,
            Action? onCloseCallback = null,
            Action<int>? onSavedWithId = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);

            _context = context ?? throw new ArgumentNullException(nameof(context));
            _party = account;
            _isEditMode = account != null;
            _themeService = themeService ?? new ThemeService();
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _ledgerAccountService = ledgerAccountService ?? throw new ArgumentNullException(nameof(ledgerAccountService));
            _systemLedgerService = systemLedgerService ?? throw new ArgumentNullException(nameof(systemLedgerService));
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
        }
        /// <summary>
        /// Groups are loaded before LoadAccount so that setting SelectedValue to the party's group
        /// Id has items to match against.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AttachInputHandlers();
            LoadAccountGroups();
            LoadAccount();
        }
        private void AttachInputHandlers()
        {
            InputService.AttachUppercaseConverter(CodeTextBox);
            InputService.AttachUppercaseConverter(NameTextBox);
            InputService.AttachUppercaseConverter(DescriptionTextBox);
            NavigationService.AttachNavigationHandler(CodeTextBox);
            NavigationService.AttachNavigationHandler(NameTextBox);
            NavigationService.AttachNavigationHandler(DescriptionTextBox);
            NavigationService.AttachNavigationHandler(AccountGroupCombo);
        }
        /// <summary>
        /// Codes "1000" and "2000" are left out even when active. Each item pairs the group Id with
        /// text such as "3100 — NAME", and ExecuteSave casts SelectedValue to int, so the combo
        /// must select by that Id member.
        /// </summary>
        private void LoadAccountGroups()
        {
            // Load active account groups ordered by code
            var accountGroups = _context.LedgerAccountGroups
                .AsNoTracking()
                .Where(g => g.IsActive && g.Code != "1000" && g.Code != "2000")
                .OrderBy(g => g.Code)
                .Select(g => new { g.Id, DisplayText = string.Format("{0} — {1}", g.Code, g.Name) })
                .ToList();

            AccountGroupCombo.ItemsSource = accountGroups;
        }
        /// <summary>
        /// In edit mode it fills the fields from the party, locks the code of system accounts and
        /// lists any system roles mapped to the account; in add mode it pre-fills a generated code
        /// and defaults the account to active.
        /// </summary>
        private void LoadAccount()
        {
            if (_isEditMode && _party != null)
            {
                CodeTextBox.Text = _party.Code;
                NameTextBox.Text = _party.Name;
                DescriptionTextBox.Text = _party.Description ?? string.Empty;
                AccountGroupCombo.SelectedValue = _party.LedgerAccountGroupId;
                IsActiveCheckBox.IsChecked = _party.IsActive;

                if (_party.IsSystemAccount)
                {
                    CodeTextBox.IsReadOnly = true;
                    SystemAccountHintText.Text =
                        "This is a system account used for automatic voucher postings. Code cannot be changed. To use a different account, open System Mapping (F6).";
                    SystemAccountHintText.Visibility = Visibility.Visible;
                }

                // Any account with at least one mapped role cannot be deactivated from this form,
                // because the active checkbox is disabled, whether or not it is a system account.
                var mappedRoles = _ledgerAccountService.GetMappedRoles(_party.Id);
                if (mappedRoles.Count > 0)
                {
                    var roleNames = string.Join(", ", mappedRoles.Select(SystemLedgerRoleNames.GetDisplayName));
                    // Trim drops the leading space when the hint was empty, giving "Mapped for: X"
                    // rather than " Mapped for: X".
                    SystemAccountHintText.Text = (SystemAccountHintText.Text + " Mapped for: " + roleNames).Trim();
                    SystemAccountHintText.Visibility = Visibility.Visible;
                    if (mappedRoles.Count > 0)
                    {
                        IsActiveCheckBox.IsEnabled = false;
                    }
                }
                NameTextBox.Focus();
                NameTextBox.SelectAll();
            }
            else
            {
                try
                {
                    // A failed generation only warns; the form still opens with an empty code for
                    // the user to type.
                    var generated = _autoCodeService.GenerateLedgerAccountCode();
                    if (!string.IsNullOrWhiteSpace(generated))
                    {
                        CodeTextBox.Text = generated;
                        // Puts the caret after the generated code so typing continues at the end.
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error generating ledger account code: {ex.Message}", "Code Generation", MessageBoxButton.OK, MessageBoxImage.Warning);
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
            // Close the window first, then call callback
            CloseChildWindow();
            _onCloseCallback?.Invoke();
        }
        /// <summary>
        /// Turns the form into a saved Party. Code and name are trimmed and uppercased ("  ab1 "
        /// becomes "AB1"), a blank description is stored as null, and an indeterminate checkbox
        /// counts as active.
        /// </summary>
        private void ExecuteSave()
        {
            if (!ValidateForm())
                return;

            try
            {
                var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
                var name = InputService.ToUppercase(NameTextBox.Text.Trim());
                var description = DescriptionTextBox.Text?.Trim();
                description = string.IsNullOrWhiteSpace(description) ? null : InputService.ToUppercase(description);
                var accountGroupId = (int)AccountGroupCombo.SelectedValue;
                var isActive = IsActiveCheckBox.IsChecked ?? true;
                if (_isEditMode && _party != null)
                {
                    // Unticking an active account takes a separate path: TryDeactivate works by Id
                    // and SaveChanges is not called here, so other edits made in the form are not
                    // written. The save callback still runs and the window closes without the
                    // success message.
                    if (!isActive && _party.IsActive)
                    {
                        if (!_ledgerAccountService.TryDeactivate(_party.Id, out var deactivateReason))
                        {
                            MessageBox.Show(deactivateReason, "Cannot Deactivate", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        _onSaveCallback?.Invoke();
                        CloseChildWindow();
                        return;
                    }

                    // When the service forbids code changes, the stored code is kept whatever the
                    // text box holds; ValidateForm skips the duplicate-code check in the same
                    // case.
                    if (!_ledgerAccountService.CanEditCode(_party))
                    {
                        code = _party.Code;
                    }

                    _party.Code = code;
                    _party.Name = name;
                    _party.Description = description;
                    _party.LedgerAccountGroupId = accountGroupId;
                    _party.IsActive = isActive;
                    _party.ModifiedDate = DateTime.Now;
                    _context.Parties.Update(_party);
                }
                else
                {
                    var newAccount = new Party
                    {
                        Code = code,
                        Name = name,
                        Description = description,
                        LedgerAccountGroupId = accountGroupId,
                        IsSystemAccount = false,
                        IsActive = isActive,
                        CreatedDate = DateTime.Now
                    };
                    _context.Parties.Add(newAccount);
                    // Keeps the new entity so GetSavedMasterId can read the key SaveChanges
                    // assigns.
                    _party = newAccount;
                }

                _context.SaveChanges();
                AfterMasterSaveSuccess("Ledger account saved successfully.");
            }
            catch (Exception ex)
            {
                // Rolls the tracked entity back so that a later SaveChanges on the shared context
                // does not resend the failed change. A failed add is detached and forgotten, so
                // the next attempt adds again. A failed update gets its original values back,
                // while the form keeps the user's input.
                if (_party != null)
                {
                    var entry = _context.Entry(_party);
                    if (entry.State == EntityState.Added)
                    {
                        entry.State = EntityState.Detached;
                        _party = null;
                    }
                    else if (entry.State == EntityState.Modified)
                    {
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                    }
                }
                MessageBox.Show($"Error saving ledger account: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Checks run in order and stop at the first failure, focusing the offending field:
        /// required code, name and group, then a unique code, then a unique name.
        /// </summary>
        private bool ValidateForm()
        {
            // Required validations
            if (string.IsNullOrWhiteSpace(CodeTextBox.Text))
            {
                MessageBox.Show("Code is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                MessageBox.Show("Name is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return false;
            }

            if (AccountGroupCombo.SelectedValue == null)
            {
                MessageBox.Show("Account group is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                AccountGroupCombo.Focus();
                return false;
            }

            // Code duplicate check (UI stores uppercase)
            var codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());
            if (_isEditMode && _party != null)
            {
                // In edit mode, only check if the code can be edited
                if (_ledgerAccountService.CanEditCode(_party))
                {
                    var existingAccountWithCode = _context.Parties
                        .Any(a => a.Code == codeValue && a.Id != _party.Id);

                    if (existingAccountWithCode)
                    {
                        MessageBox.Show("Another ledger account with the same code already exists.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                        CodeTextBox.Focus();
                        CodeTextBox.SelectAll();
                        return false;
                    }
                }
            }
            else
            {
                // In add mode, always check for duplicate code
                var existingAccountWithCode = _context.Parties
                    .Any(a => a.Code == codeValue);

                if (existingAccountWithCode)
                {
                    MessageBox.Show("Ledger account code already exists.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            var nameValue = NameTextBox.Text.Trim();
            // Name matching ignores case and surrounding spaces and excludes the party itself. For
            // example, "Cash " against an existing "CASH" compares "cash" with "cash" and is
            // rejected.
            var existingAccountWithName = _isEditMode && _party != null
                ? _context.Parties.Any(a => a.Id != _party.Id && a.Name.ToLower() == nameValue.ToLower())
                : _context.Parties.Any(a => a.Name.ToLower() == nameValue.ToLower());

            if (existingAccountWithName)
            {
                MessageBox.Show($"An account/party named '{nameValue}' already exists. Duplicate names are not allowed.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                NameTextBox.SelectAll();
                return false;
            }

            return true;
        }
        /// <summary>
        /// F10 saves and Escape closes, the same as Cancel. Marking the event handled also stops
        /// the paired bubbling KeyDown, so the action does not run twice.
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
        /// Routes the bubbling key event through the same F10 and Escape handling.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            UserControl_PreviewKeyDown(sender, e);
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        private void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }
        /// <summary>
        /// Reads the Id after SaveChanges, so a newly added party passes its database-assigned key.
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

        private int GetSavedMasterId()
        {
            // Returns 0 when there is no party.
            return _party?.Id ?? 0;
        }

        /// <summary>
        /// Returns the form to add mode with blank fields and a refreshed group list. Unlike
        /// LoadAccount, it leaves the code box empty rather than generating a code.
        /// </summary>
        private void ResetForNewEntry()
        {
            _party = null;
            _isEditMode = false;

            CodeTextBox.Text = string.Empty;
            NameTextBox.Text = string.Empty;
            DescriptionTextBox.Text = string.Empty;
            IsActiveCheckBox.IsChecked = true;

            LoadAccountGroups();
        }

        /// <summary>
        /// Takes the raw text box values, untrimmed and in whatever case is shown, rather than the
        /// stored record.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<(string Label, string? Value)> GetExportFields()
        {
            return new[]
            {
                ("Code", CodeTextBox.Text),
                ("Name", NameTextBox.Text)
            };
        }

        private void PrintCurrentRecord()
        {
            MasterEditToolbarHelper.PrintKeyFields("Ledger Account", GetExportFields());
        }

        private void ExportCurrentRecord()
        {
            // The code is used as the export name, falling back to "export" when the box is blank.
            MasterEditToolbarHelper.ExportKeyFieldsCsv(
                "Ledger Account",
                string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
                GetExportFields());
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            PrintCurrentRecord();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            ExportCurrentRecord();
        }

        /// <summary>
        /// An unsaved party has no Id above zero and nothing in the database to reload.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_party == null || _party.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("Ledger Account");
                return;
            }

            try
            {
                // Reload rereads the row and overwrites any unsaved tracked changes. Groups are
                // then reloaded before SelectedValue is set again, for the same reason as on load.
                _context?.Entry(_party).Reload();
                LoadAccountGroups();
                CodeTextBox.Text = _party.Code;
                NameTextBox.Text = _party.Name;
                DescriptionTextBox.Text = _party.Description ?? string.Empty;
                AccountGroupCombo.SelectedValue = _party.LedgerAccountGroupId;
                IsActiveCheckBox.IsChecked = _party.IsActive;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes the nearest MDIChildWindow ancestor and stops there; if the control is not hosted
        /// in one, the walk reaches the root and nothing closes.
        /// </summary>
        private void CloseChildWindow()
        {
            DependencyObject? current = this;
            while (current != null)
            {
                if (current is MDIChildWindow window)
                {
                    window.Close();
                    break;
                }
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
        }
    }
}
