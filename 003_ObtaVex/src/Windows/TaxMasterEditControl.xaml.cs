using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class TaxMasterEditControl : UserControl
    {
        /// <summary>
        /// Owned by the caller and never disposed here. Any add, update or rollback made by this
        /// control is seen by other code that shares the same instance.
        /// </summary>
        private readonly MasterDbContext _context;
        /// <summary>
        /// Null means a new record until a save succeeds. After an insert it points at the added
        /// entity, so GetSavedMasterId can return the generated Id.
        /// </summary>
        private Tax? _tax;
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        private readonly AutoCodeService _autoCodeService;
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        private readonly Action<int>? _onSavedWithIdCallback;
        private const string ScreenKey = "TaxMaster";

        /// <summary>
        /// A non-null tax selects edit mode. A missing theme or code service is replaced with a new
        /// instance, and the code service is built over the same context.
        /// </summary>
        public TaxMasterEditControl(MasterDbContext context, ThemeService? themeService, AutoCodeService? autoCodeService, Tax? tax = null, Action? onSaveCallback = null, Action? onCloseCallback = null, Action<int>? onSavedWithId = null)
        {
            InitializeComponent();
            ObtaVex.Services.MasterFormEnterNavigation.Attach(this);
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _tax = tax;
            _isEditMode = tax != null;
            _themeService = themeService ?? new ThemeService();
            _autoCodeService = autoCodeService ?? new AutoCodeService(_context, _themeService);
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _onSavedWithIdCallback = onSavedWithId;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AttachInputHandlers();
            LoadTax();
        }

        private void AttachInputHandlers()
        {
            InputService.AttachUppercaseConverter(CodeTextBox);
            InputService.AttachUppercaseConverter(NameTextBox);
            NavigationService.AttachNavigationHandler(CodeTextBox);
            NavigationService.AttachNavigationHandler(NameTextBox);
            NavigationService.AttachNavigationHandler(RateTextBox);
        }

        /// <summary>
        /// In edit mode the rate is shown with two decimals and invariant group separators. For
        /// example, 18 becomes "18.00" and 1234.5 becomes "1,234.50". ValidateForm's
        /// NumberStyles.Number parse accepts both forms back.
        /// </summary>
        private void LoadTax()
        {
            if (_isEditMode && _tax != null)
            {
                CodeTextBox.Text = _tax.Code;
                NameTextBox.Text = _tax.Name;
                RateTextBox.Text = _tax.Rate.ToString("N2", CultureInfo.InvariantCulture);
                IsActiveCheckBox.IsChecked = _tax.IsActive;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
            else
            {
                // A failed code generation only warns. The form still opens with an empty code,
                // which ValidateForm then rejects until one is typed.
                try
                {
                    var autoCode = _autoCodeService.GenerateTaxCode();
                    if (!string.IsNullOrWhiteSpace(autoCode))
                    {
                        CodeTextBox.Text = autoCode;
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception codeEx)
                {
                    MessageBox.Show($"Error generating tax code: {codeEx.Message}", "Code Generation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // Defaults for a new record: zero rate and active.
                RateTextBox.Text = "0.00";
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
        /// Validation runs first, so nothing touches the context unless every field check and the
        /// duplicate-code query pass.
        /// </summary>
        private void ExecuteSave()
        {
            if (!ValidateForm())
            {
                return;
            }

            try
            {
                // Trimmed and uppercased the same way ValidateForm builds codeValue, so the stored
                // code is exactly the one checked for duplicates.
                var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
                var name = InputService.ToUppercase(NameTextBox.Text.Trim());
                // The text was already accepted by ValidateForm with the same culture and the same
                // NumberStyles.Number that decimal.Parse uses by default.
                var rate = decimal.Parse(RateTextBox.Text, CultureInfo.InvariantCulture);
                // A checkbox in the indeterminate state is saved as active.
                var isActive = IsActiveCheckBox.IsChecked ?? true;

                if (_isEditMode && _tax != null)
                {
                    _tax.Code = code;
                    _tax.Name = name;
                    _tax.Rate = rate;
                    _tax.IsActive = isActive;
                    _context.Taxes.Update(_tax);
                }
                else
                {
                    var newTax = new Tax
                    {
                        Code = code,
                        Name = name,
                        Rate = rate,
                        IsActive = isActive
                    };
                    _context.Taxes.Add(newTax);
                    // Stored before SaveChanges so that the catch block can find the Added entry
                    // and detach it.
                    _tax = newTax;
                }

                // If this throws, the catch below detaches the added entity or restores the
                // modified one, so the next SaveChanges from either window does not retry it.
                _context.SaveChanges();
                AfterMasterSaveSuccess("Tax saved successfully.");
            }
            catch (Exception ex)
            {
                // An Added entry is detached and _tax is cleared, so a retry builds a fresh
                // entity. A Modified entry gets its original values back and is marked Unchanged.
                // In both cases the text boxes keep what the user typed, so pressing Save again
                // reapplies the input.
                if (_tax != null)
                {
                    var entry = _context.Entry(_tax);
                    if (entry.State == EntityState.Added)
                    {
                        entry.State = EntityState.Detached;
                        _tax = null;
                    }
                    else if (entry.State == EntityState.Modified)
                    {
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                    }
                }
                MessageBox.Show($"Error saving tax: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The checks run in order: code, name, rate, then the duplicate-code query. The first
        /// failure shows a warning, focuses the failing box and returns false.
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

            // A rate of zero is allowed. Negative or unparsable text is rejected and selected so
            // the user can retype it.
            if (!decimal.TryParse(RateTextBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) || rate < 0)
            {
                MessageBox.Show("Rate must be a valid non-negative number.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                RateTextBox.Focus();
                RateTextBox.SelectAll();
                return false;
            }

            var codeValue = InputService.ToUppercase(CodeTextBox.Text.Trim());
            // When editing, the record's own row is excluded. For example, editing Id 5 with code
            // "GST" passes if only row 5 holds "GST".
            if (_isEditMode && _tax != null)
            {
                if (_context.Taxes.Any(t => t.Code == codeValue && t.Id != _tax.Id))
                {
                    MessageBox.Show("Another tax with the same code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            else if (_context.Taxes.Any(t => t.Code == codeValue))
            {
                MessageBox.Show("Tax code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                CodeTextBox.SelectAll();
                return false;
            }

            return true;
        }

        /// <summary>
        /// F10 is marked handled here during the tunnelling phase, so ordinary KeyDown handlers
        /// further along the route do not run a second save.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ObtaVex.Services.KeyboardService.IsKey(e, Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ObtaVex.Services.MasterEditEscGuard.TryHandleEscape(this, e, () => { CloseChildWindow(); _onCloseCallback?.Invoke(); });
            }
        }

        /// <summary>
        /// Covers the same keys when the key event reaches the control only in the bubbling phase.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (ObtaVex.Services.KeyboardService.IsKey(e, Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ObtaVex.Services.MasterEditEscGuard.TryHandleEscape(this, e, () => { CloseChildWindow(); _onCloseCallback?.Invoke(); });
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, sender as UIElement);
        }

        /// <summary>
        /// Passes the close routine, both save callbacks and the saved Id to the shared helper.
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
        /// Returns 0 when there is no entity.
        /// </summary>
        private int GetSavedMasterId()
        {
            return _tax?.Id ?? 0;
        }

        /// <summary>
        /// Clears the entity and the form, then reuses LoadTax's new-record branch to generate a
        /// fresh code and default the rate.
        /// </summary>
        private void ResetForNewEntry()
        {
            _tax = null;
            _isEditMode = false;
            CodeTextBox.Text = string.Empty;
            NameTextBox.Text = string.Empty;
            IsActiveCheckBox.IsChecked = true;
            LoadTax();
        }

        /// <summary>
        /// Only code and name go to print and CSV export. The rate and active flag are not
        /// included.
        /// </summary>
        private IReadOnlyList<(string Label, string Value)> GetExportFields() => new List<(string Label, string Value)>
        {
            ("Code", CodeTextBox.Text),
            ("Name", NameTextBox.Text)
        };

        private void PrintCurrentRecord() => MasterEditToolbarHelper.PrintKeyFields("Tax", GetExportFields());

        /// <summary>
        /// The trimmed code is passed as the second argument, or "export" when the code box is
        /// blank.
        /// </summary>
        private void ExportCurrentRecord() => MasterEditToolbarHelper.ExportKeyFieldsCsv(
            "Tax",
            string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
            GetExportFields());

        private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();

        private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

        /// <summary>
        /// Only a record with a database Id can be reloaded. Reload overwrites the entity's tracked
        /// values with the stored row, discarding unsaved changes to it, and LoadTax then repaints
        /// the fields.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_tax == null || _tax.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("Tax");
                return;
            }

            try
            {
                _context?.Entry(_tax).Reload();
                LoadTax();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Refresh failed:\n" + ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks up the visual tree to the nearest MDIChildWindow and closes it. If there is no
        /// such ancestor, nothing happens.
        /// </summary>
        private void CloseChildWindow()
        {
            var parent = this as DependencyObject;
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
