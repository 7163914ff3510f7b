/*
 * A user control for creating or editing one retail patient record through a caller-supplied
 * database context. When it loads, it sets up input handlers and fills the form, either from the
 * given patient or with a newly generated code. Save (button or F10) validates the form, copies
 * the fields into a tracked or new entity and calls SaveChanges. On success it hands the saved Id
 * to the caller's save callback; on failure it rolls the entity back. Cancel or Escape closes the
 * enclosing MDI child window and then runs the close callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class RetailPatientMasterEditControl : UserControl
    {
        /// <summary>
        /// Every read, duplicate check and save goes through this caller-supplied context, so the
        /// edited entity must be tracked by it.
        /// </summary>
        private readonly MasterDbContext _context;
        /// <summary>
        /// Null in create mode until the first save attempt; it then holds the new entity, or
        /// returns to null if that save fails.
        /// </summary>
        private RetailPatient? _patient;
        /// <summary>
        /// Set once in the constructor from whether a patient was passed. It picks the load,
        /// validation and save branches, and it stays false even after a new record is saved.
        /// </summary>
        private bool _isEditMode;
        private readonly ThemeService _themeService;
        /// <summary>
        /// Receives the saved record's Id, read from _patient after SaveChanges.
        /// </summary>
        private readonly Action<int>? _onSaveCallback;
        private readonly Action? _onCloseCallback;

        public RetailPatientMasterEditControl(
            MasterDbContext context,
            ThemeService themeService,
            RetailPatient? patient = null,
            Action<int>? onSaveCallback = null,
            Action? onCloseCallback = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);
            // A null context fails at once, but a null theme service is replaced with a fresh
            // instance.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _patient = patient;
            _isEditMode = patient != null;
            _themeService = themeService ?? new ThemeService();
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AttachInputHandlers();
            // Handlers are attached before the fields are filled.
            LoadPatient();
        }

        private void AttachInputHandlers()
        {
            // Only code, name and place are forced to uppercase. Mobile and email keep their case.
            InputService.AttachUppercaseConverter(CodeTextBox);
            InputService.AttachUppercaseConverter(NameTextBox);
            InputService.AttachUppercaseConverter(PlaceTextBox);

            NavigationService.AttachNavigationHandler(CodeTextBox);
            NavigationService.AttachNavigationHandler(NameTextBox);
            NavigationService.AttachNavigationHandler(MobileTextBox);
            NavigationService.AttachNavigationHandler(EmailTextBox);
            NavigationService.AttachNavigationHandler(PlaceTextBox);

            MasterLockService.ConfigureActiveCheckbox(IsActiveCheckBox);
            MasterLockService.ConfigureEmailTextBox(EmailTextBox);
        }

        private void LoadPatient()
        {
            // Edit mode copies the stored values into the form, and nullable fields become empty
            // text.
            if (_isEditMode && _patient != null)
            {
                CodeTextBox.Text = _patient.Code;
                NameTextBox.Text = _patient.Name;
                MobileTextBox.Text = _patient.Mobile ?? string.Empty;
                EmailTextBox.Text = _patient.Email ?? string.Empty;
                PlaceTextBox.Text = _patient.PlaceOrAddress ?? string.Empty;
                IsActiveCheckBox.IsChecked = _patient.IsActive;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
            else
            {
                // A failure to generate a code only shows a warning. The code box stays empty, and
                // the user can still type a code and save.
                try
                {
                    string nextCode = GenerateNextPatientCode();
                    if (!string.IsNullOrWhiteSpace(nextCode))
                    {
                        CodeTextBox.Text = nextCode;
                        // Moving the caret to the end means anything the user types is appended to
                        // the suggested code.
                        CodeTextBox.CaretIndex = CodeTextBox.Text.Length;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error generating patient code: " + ex.Message, "Code Generation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // New records start active.
                IsActiveCheckBox.IsChecked = true;
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
        }

        private string GenerateNextPatientCode()
        {
            // The shared retail service is preferred when the application's service provider
            // supplies it. If it is absent or throws, the local scan below is used.
            try
            {
                RetailPharmacyMasterService? retailService = App.Services?.GetService<RetailPharmacyMasterService>();
                if (retailService != null)
                    return retailService.GetNextPatientCode();
            }
            catch
            {
                // fall back to local generation
            }

            // Every stored code is read into memory and parsed, and the highest number is taken.
            // For example, codes P000041, p17 and ABC parse to 41, 17 and 0, so the maximum is 41.
            // An empty table gives 0 through DefaultIfEmpty.
            var maxNum = _context.RetailPatients.AsNoTracking()
                .Select(p => p.Code)
                .AsEnumerable()
                .Select(ParsePatientCodeNumber)
                .DefaultIfEmpty(0)
                .Max();

            // D6 pads to at least six digits: 41 + 1 gives "P000042", and an empty table gives
            // "P000001".
            return $"P{maxNum + 1:D6}";
        }

        /// <summary>
        /// Turns a code into its positive number, or 0 when it cannot. One leading P (any case) is
        /// dropped, and the rest must parse as an integer greater than zero. "P-5" and "ABC" both
        /// give 0.
        /// </summary>
        private static int ParsePatientCodeNumber(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return 0;
            var digits = code.Trim();
            if (digits.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                digits = digits[1..];
            return int.TryParse(digits, out var n) && n > 0 ? n : 0;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ExecuteSave();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The window is closed before the close callback runs.
            CloseChildWindow();
            _onCloseCallback?.Invoke();
        }

        private void ExecuteSave()
        {
            if (!ValidateForm())
                return;

            try
            {
                // The code and name are trimmed and uppercased in the same way as in ValidateForm,
                // so the saved code is the same value that was checked for duplicates.
                var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
                var name = InputService.ToUppercase(NameTextBox.Text.Trim());
                var mobile = MobileTextBox.Text?.Trim();
                // A blank mobile or place is stored as null rather than as empty text.
                mobile = string.IsNullOrWhiteSpace(mobile) ? null : mobile;
                var email = MultiEmailService.NormalizeForStorage(EmailTextBox.Text);
                var place = PlaceTextBox.Text?.Trim();
                place = string.IsNullOrWhiteSpace(place) ? null : InputService.ToUppercase(place);
                // An indeterminate checkbox is saved as active.
                var isActive = IsActiveCheckBox.IsChecked ?? true;

                // Edit mode changes the tracked instance in place and marks it modified. Create
                // mode builds a new entity, saves it and returns early, so only the edit path
                // reaches the SaveChanges below.
                if (_isEditMode && _patient != null)
                {
                    _patient.Code = code;
                    _patient.Name = name;
                    _patient.Mobile = mobile;
                    _patient.Email = email;
                    _patient.PlaceOrAddress = place;
                    _patient.IsActive = isActive;
                    _patient.ModifiedDate = DateTime.Now;
                    _context.RetailPatients.Update(_patient);
                }
                else
                {
                    _patient = new RetailPatient
                    {
                        Code = code,
                        Name = name,
                        Mobile = mobile,
                        Email = email,
                        PlaceOrAddress = place,
                        IsActive = isActive,
                        CreatedDate = DateTime.Now
                    };
                    _context.RetailPatients.Add(_patient);
                    _context.SaveChanges();
                    AfterMasterSaveSuccess("Retail patient saved successfully.");
                    return;
                }

                _context.SaveChanges();
                AfterMasterSaveSuccess("Retail patient saved successfully.");
            }
            catch (Exception ex)
            {
                // Rolls the tracker back so the shared context is not left holding the failed
                // change. A failed insert is detached and _patient is cleared, which lets the next
                // attempt create a fresh entity. A failed update gets its original values back and
                // is marked unchanged.
                if (_patient != null)
                {
                    var entry = _context.Entry(_patient);
                    if (entry.State == EntityState.Added)
                    {
                        entry.State = EntityState.Detached;
                        _patient = null;
                    }
                    else if (entry.State == EntityState.Modified)
                    {
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                    }
                }
                MessageBox.Show("Error saving retail patient: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The checks run in this order: code present, name present, code not a duplicate, email
        /// valid. The first failure shows a warning, moves focus to the field and returns false.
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

            var codeUpper = InputService.ToUppercase(CodeTextBox.Text.Trim());
            // The duplicate check is case-insensitive because both sides are lowercased. For
            // example, a typed "p000042" becomes "P000042" and then "p000042", which matches a
            // stored "P000042".
            var codeLower = codeUpper.ToLowerInvariant();

            if (_isEditMode && _patient != null)
            {
                // In edit mode the record's own row is excluded, so keeping its current code
                // passes.
                if (_context.RetailPatients.Any(p => p.Code.ToLower() == codeLower && p.Id != _patient.Id))
                {
                    MessageBox.Show("Another patient with the same code already exists.", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }
            else
            {
                if (_context.RetailPatients.Any(p => p.Code.ToLower() == codeLower))
                {
                    MessageBox.Show("Patient code already exists.", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeTextBox.Focus();
                    CodeTextBox.SelectAll();
                    return false;
                }
            }

            if (!MultiEmailService.TryValidate(EmailTextBox.Text, out string? emailError))
            {
                MessageBox.Show(emailError!, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                EmailTextBox.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marking the key handled stops it from bubbling on, so a handler that ignores handled
        /// events does not act on it a second time.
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
            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        private void AfterMasterSaveSuccess(string successMessage)
        {
            // The save callback is passed together with the Id of the record just saved.
            MasterSaveReturnHelper.AfterSuccessfulSave(
                successMessage,
                CloseChildWindow,
                returnToParent: null,
                returnToParentWithId: _onSaveCallback,
                savedId: GetSavedMasterId());
        }

        /// <summary>
        /// Gives 0 when there is no entity.
        /// </summary>
        private int GetSavedMasterId() => _patient?.Id ?? 0;

        /// <summary>
        /// These are the values currently in the text boxes, which may differ from what is saved.
        /// </summary>
        private IReadOnlyList<(string Field, string Value)> GetExportFields() => new[]
        {
            ("Code", CodeTextBox.Text),
            ("Name", NameTextBox.Text),
            ("Mobile", MobileTextBox.Text),
            ("Email", EmailTextBox.Text),
            ("Place", PlaceTextBox.Text),
        };

        private void PrintCurrentRecord()
        {
            MasterEditToolbarHelper.PrintKeyFields("Retail Patient", GetExportFields());
        }

        private void ExportCurrentRecord()
        {
            MasterEditToolbarHelper.ExportKeyFieldsCsv(
                "RetailPatient",
                string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "export" : CodeTextBox.Text.Trim(),
                GetExportFields());
        }

        private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentRecord();

        private void Export_Click(object sender, RoutedEventArgs e) => ExportCurrentRecord();

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to reload for an unsaved record, which has no positive Id.
            if (_patient == null || _patient.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("Retail Patient");
                return;
            }

            try
            {
                // The tracked entity is re-read from the database, and LoadPatient then refills
                // the form from it when in edit mode.
                _context.Entry(_patient).Reload();
                LoadPatient();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Refresh failed:\n" + ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks up the visual tree and closes the first MDIChildWindow it finds. If there is none,
        /// nothing is closed.
        /// </summary>
        private void CloseChildWindow()
        {
            DependencyObject parent = this;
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
