/*
 * Edits one main-firm record through a caller-supplied EF Core context. The constructor switches
 * to the firm instance the context tracks, or loads it, then fills the lookup combos and copies
 * entity fields into the controls. Saving runs from the button or F10. It validates the input and
 * checks that the code is unique, writes the trimmed control values back, makes sure the entity is
 * tracked and calls SaveChanges. On success it makes the firm active in the firm context service.
 * On failure it rolls back the entity's tracking state. Cancel and Escape close the enclosing MDI
 * child window and call the close callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class MainFirmEditControl : UserControl
    {
        /// <summary>
        /// Lookups, the uniqueness check, saving and refresh all go through this one context, so
        /// the firm must be tracked by this instance and not by another.
        /// </summary>
        private readonly MasterDbContext _context;
        private readonly MainFirm _firm;
        private readonly Action? _onSave;
        private readonly Action? _onClose;
        /// <summary>
        /// Called after a successful save with the firm's Id, which a new firm only gets from
        /// SaveChanges.
        /// </summary>
        private readonly Action<int>? _onSavedWithId;

        public MainFirmEditControl(MasterDbContext context, MainFirm firm, Action? onSave = null, Action? onClose = null, Action<int>? onSavedWithId = null)
        {
            // Named controls exist only after InitializeComponent, so it must come before anything
            // that touches them.
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);

            _context = context ?? throw new ArgumentNullException(nameof(context));
            // Swaps the caller's object for the instance this context tracks, so later edits and
            // SaveChanges act on that instance.
            _firm = ResolveTrackedFirm(firm ?? throw new ArgumentNullException(nameof(firm)));
            _onSave = onSave;
            _onClose = onClose;
            _onSavedWithId = onSavedWithId;

            // Lookups are loaded before Bind so that setting SelectedValue to a City or State Id
            // can find a matching item.
            LoadLookups();
            Bind();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            MasterEntryFocusHelper.FocusInitial(this, CodeText);
        }

        /// <summary>
        /// A firm with Id &lt;= 0 is new and is returned as given. For an existing firm, an
        /// instance already in the context's Local cache wins, because EF Core cannot track two
        /// instances with the same key. Otherwise the firm is queried with City and State. If the
        /// database has no row, the untracked original is returned, and EnsureEntityTracked later
        /// attaches it with Update.
        /// </summary>
        private MainFirm ResolveTrackedFirm(MainFirm firm)
        {
            if (firm.Id <= 0)
            {
                return firm;
            }

            var localMatch = _context.MainFirms.Local.FirstOrDefault(f => f.Id == firm.Id);
            if (localMatch != null)
            {
                return localMatch;
            }

            return _context.MainFirms
                       .Include(f => f.City)
                       .Include(f => f.State)
                       .FirstOrDefault(f => f.Id == firm.Id)
                   ?? firm;
        }

        private void LoadLookups()
        {
            // Loaded with AsNoTracking, so the combo items are plain objects outside the context;
            // only their Id values reach the firm on save.
            var states = _context.States.AsNoTracking().OrderBy(s => s.Name).ToList();
            StateCombo.ItemsSource = states;
            StateCombo.DisplayMemberPath = "Name";
            StateCombo.SelectedValuePath = "Id";

            var cities = _context.Cities.AsNoTracking().OrderBy(c => c.Name).ToList();
            CityCombo.ItemsSource = cities;
            CityCombo.DisplayMemberPath = "Name";
            CityCombo.SelectedValuePath = "Id";

            // Items expose Label for display and Value for the selection, and Value is read back
            // as a GstStatus in ExecuteSave.
            GstStatusCombo.ItemsSource = GstStatusOptions.All;
            GstStatusCombo.DisplayMemberPath = "Label";
            GstStatusCombo.SelectedValuePath = "Value";
        }

        private void Bind()
        {
            CodeText.Text = _firm.Code;
            NameText.Text = _firm.Name;
            Address1Text.Text = _firm.AddressLine1;
            Address2Text.Text = _firm.AddressLine2;
            Address3Text.Text = _firm.AddressLine3;
            CityCombo.SelectedValue = _firm.CityId;
            // When there is no CityId but a City navigation is present, no item can be selected by
            // Id, so the city name is shown as combo text instead; the same applies to State
            // below.
            if (!_firm.CityId.HasValue && _firm.City != null)
            {
                CityCombo.Text = _firm.City.Name;
            }
            PinText.Text = _firm.Pin;
            StateCombo.SelectedValue = _firm.StateId;
            if (!_firm.StateId.HasValue && _firm.State != null)
            {
                StateCombo.Text = _firm.State.Name;
            }
            Phone1Text.Text = _firm.Mobile;
            Phone2Text.Text = _firm.Phone2;
            EmailText.Text = _firm.Email;
            PanText.Text = _firm.PAN;
            GSTText.Text = _firm.GSTNo;
            DL1Text.Text = _firm.DLNo1;
            DL2Text.Text = _firm.DLNo2;
            FSSAIText.Text = _firm.FSSAINo;
            MSMEText.Text = _firm.MSMENo;
            RegNoText.Text = _firm.RegistrationNo;
            LegacyCodeText.Text = _firm.LegacyCode;
            BankNameText.Text = _firm.BankName;
            BankAccountNoText.Text = _firm.BankAccountNo;
            BankIfscText.Text = _firm.BankIFSC;
            BankBranchText.Text = _firm.BankBranch;
            LogoPathText.Text = _firm.LogoPath;
            GstStatusCombo.SelectedValue = _firm.GstStatus;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ExecuteSave();
        }

        /// <summary>
        /// Validation stops at the first failure, shows a warning and focuses the offending field
        /// without touching the entity. The order is code, name, GSTIN, PAN, then the database
        /// uniqueness check.
        /// </summary>
        private void ExecuteSave()
        {
            try
            {
                var code = CodeText.Text.Trim();
                var name = NameText.Text.Trim();
                if (string.IsNullOrWhiteSpace(code))
                {
                    MessageBox.Show("Firm Code is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeText.Focus();
                    return;
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show("Firm Name is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    NameText.Focus();
                    return;
                }

                // If nothing is selected, or the selected value is not a GstStatus, the enum's
                // default value is saved.
                var selectedGst = GstStatusCombo.SelectedValue is GstStatus g ? g : default(GstStatus);

                var gstin = GSTText.Text?.Trim();
                // GSTIN is optional; only a non-blank value is checked, and only for format and
                // check digit, as the message says.
                if (!string.IsNullOrWhiteSpace(gstin) && !GstIdentityValidator.IsValidGstin(gstin))
                {
                    MessageBox.Show(
                        "GSTIN format/check digit is invalid. Correct it before saving.\n" +
                        "Registration status must be verified from GST Portal/provider.",
                        "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    GSTText.Focus();
                    return;
                }

                var pan = PanText.Text?.Trim();
                // PAN is only length-checked: "ABCDE1234" (9 characters) is rejected, any 10
                // characters pass.
                if (!string.IsNullOrWhiteSpace(pan) && pan.Length != 10)
                {
                    MessageBox.Show("PAN must be exactly 10 characters.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    PanText.Focus();
                    return;
                }

                // Runs a database query that excludes the firm's own Id, so re-saving an unchanged
                // code is allowed; a new firm is compared against every row.
                if (_context.MainFirms.Any(f => f.Code == code && f.Id != _firm.Id))
                {
                    MessageBox.Show($"Code '{code}' already exists.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CodeText.Focus();
                    CodeText.SelectAll();
                    return;
                }

                _firm.Code = code;
                _firm.Name = name;
                // Text?.Trim() turns a blank box into an empty string, not null, so cleared fields
                // are stored as "".
                _firm.AddressLine1 = Address1Text.Text?.Trim();
                _firm.AddressLine2 = Address2Text.Text?.Trim();
                _firm.AddressLine3 = Address3Text.Text?.Trim();
                // A typed city name that matches no item leaves no selection, so CityId becomes
                // null.
                _firm.CityId = ResolveLookupId(CityCombo);
                _firm.Pin = PinText.Text?.Trim();
                _firm.StateId = ResolveLookupId(StateCombo);
                _firm.Mobile = Phone1Text.Text?.Trim();
                _firm.Phone2 = Phone2Text.Text?.Trim();
                _firm.Email = EmailText.Text?.Trim();
                _firm.PAN = pan;
                _firm.GSTNo = gstin;
                _firm.DLNo1 = DL1Text.Text?.Trim();
                _firm.DLNo2 = DL2Text.Text?.Trim();
                _firm.FSSAINo = FSSAIText.Text?.Trim();
                _firm.MSMENo = MSMEText.Text?.Trim();
                _firm.RegistrationNo = RegNoText.Text?.Trim();
                _firm.BankName = BankNameText.Text?.Trim();
                _firm.BankAccountNo = BankAccountNoText.Text?.Trim();
                _firm.BankIFSC = BankIfscText.Text?.Trim();
                _firm.BankBranch = BankBranchText.Text?.Trim();
                _firm.LogoPath = LogoPathText.Text?.Trim();
                _firm.GstStatus = selectedGst;

                // Must run before SaveChanges: a new or detached firm would otherwise not be
                // written at all.
                EnsureEntityTracked();
                _context.SaveChanges();

                // A new firm only has a positive Id after SaveChanges; the active firm is set
                // first, and then the service's cache is invalidated.
                if (_firm.Id > 0)
                {
                    App.Services.GetRequiredService<IFirmContextService>().SetActiveFirm(_firm.Id);
                    App.Services.GetRequiredService<IFirmContextService>().InvalidateCache();
                }

                var successMessage = _firm.Id > 0 && !string.IsNullOrWhiteSpace(_firm.Code)
                    ? $"Firm '{_firm.Code} - {_firm.Name}' saved successfully."
                    : "Firm saved successfully.";
                AfterMasterSaveSuccess(successMessage);
            }
            catch (Exception ex)
            {
                // Undoes the tracking changes from this attempt. An Added firm is detached; the
                // existing comment in EnsureEntityTracked covers the retry. A Modified firm gets
                // its original values back and becomes Unchanged. The controls still hold the
                // user's input, so the next save writes it again. A failure after SaveChanges
                // succeeded finds the entry Unchanged and leaves it alone.
                var entry = _context.Entry(_firm);
                if (entry.State == EntityState.Added)
                {
                    entry.State = EntityState.Detached;
                }
                else if (entry.State == EntityState.Modified)
                {
                    entry.CurrentValues.SetValues(entry.OriginalValues);
                    entry.State = EntityState.Unchanged;
                }
                MessageBox.Show(BuildSaveErrorMessage(ex), "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AfterMasterSaveSuccess(string successMessage)
        {
            // CloseChildWindow is passed as a delegate, so the helper decides whether the hosting
            // window closes and which callbacks run with the new Id.
            MasterSaveReturnHelper.AfterSuccessfulSave(
                successMessage,
                CloseChildWindow,
                _onSave,
                _onSavedWithId,
                _firm.Id);
        }

        /// <summary>
        /// Walks the InnerException chain and keeps each distinct message once, joined by blank
        /// lines. For example, an update exception wrapping a database error yields two paragraphs,
        /// and an inner exception repeating its outer message adds nothing.
        /// </summary>
        private static string BuildSaveErrorMessage(Exception ex)
        {
            var messages = new List<string>();
            var current = ex;
            while (current != null)
            {
                if (!messages.Contains(current.Message))
                    messages.Add(current.Message);
                current = current.InnerException;
            }

            return string.Join(Environment.NewLine + Environment.NewLine, messages);
        }

        /// <summary>
        /// Existing tracked firms are left alone, since change tracking already sees the edited
        /// properties. A detached existing firm is attached with Update, which marks every property
        /// modified.
        /// </summary>
        private void EnsureEntityTracked()
        {
            var entry = _context.Entry(_firm);
            if (_firm.Id == 0)
            {
                // A failed save detaches the new firm again, so a retry adds it anew.
                if (entry.State == EntityState.Detached)
                    _context.MainFirms.Add(_firm);
                return;
            }

            if (entry.State == EntityState.Detached)
                _context.MainFirms.Update(_firm);
        }

        /// <summary>
        /// Because SelectedValuePath is "Id", SelectedValue is normally the int itself; the
        /// City/State item checks are fallbacks. With no selection the result is null.
        /// </summary>
        private static int? ResolveLookupId(ComboBox combo)
        {
            if (combo.SelectedValue is int selectedId)
                return selectedId;

            if (combo.SelectedItem is City city)
                return city.Id;

            if (combo.SelectedItem is State state)
                return state.Id;

            return null;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The window is closed before the close callback runs, the same order as the Escape
            // path.
            CloseChildWindow();
            _onClose?.Invoke();
        }

        /// <summary>
        /// PreviewKeyDown tunnels down before the focused control sees the key, so F10 saves from
        /// any field; marking it handled stops ordinary handlers further along the route.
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
                // The guard decides whether Escape closes the form; when it does, it runs the same
                // close steps as Cancel.
                MasterEditEscGuard.TryHandleEscape(this, e, () =>
                {
                    CloseChildWindow();
                    _onClose?.Invoke();
                });
            }
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10))
            {
                ExecuteSave();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                MasterEditEscGuard.TryHandleEscape(this, e, () =>
                {
                    CloseChildWindow();
                    _onClose?.Invoke();
                });
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter and arrow navigation between fields is left to the shared service, with the
            // sender as the current field.
            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        private void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            NavigationService.HandleNavigationKey(e, (UIElement)sender);
        }

        /// <summary>
        /// Only the chosen file's path is stored; the image itself is not copied or read here.
        /// </summary>
        private void BrowseLogo_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Firm Logo",
                Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|All Files|*.*"
            };

            // Opens the dialog in the folder of the current logo path when that folder exists;
            // unusable path text simply leaves the default folder.
            if (!string.IsNullOrWhiteSpace(LogoPathText.Text))
            {
                try
                {
                    var dir = System.IO.Path.GetDirectoryName(LogoPathText.Text.Trim());
                    if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                        dialog.InitialDirectory = dir;
                }
                catch { /* ignore invalid path text */ }
            }

            if (dialog.ShowDialog() == true)
            {
                LogoPathText.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Reads the controls, not the entity, so print and export show unsaved edits. City and
        /// State use the combo's display text, and GST status is not included.
        /// </summary>
        private IReadOnlyList<(string Key, string Value)> GetExportFields()
        {
            return new List<(string, string)>
            {
                ("Code", CodeText.Text),
                ("Name", NameText.Text),
                ("Address1", Address1Text.Text),
                ("Address2", Address2Text.Text),
                ("Address3", Address3Text.Text),
                ("City", CityCombo.Text),
                ("Pin", PinText.Text),
                ("State", StateCombo.Text),
                ("Mobile", Phone1Text.Text),
                ("Phone2", Phone2Text.Text),
                ("Email", EmailText.Text),
                ("GSTNo", GSTText.Text),
                ("PAN", PanText.Text),
                ("DLNo1", DL1Text.Text),
                ("DLNo2", DL2Text.Text),
                ("FSSAI", FSSAIText.Text),
                ("MSME", MSMEText.Text),
                ("RegistrationNo", RegNoText.Text),
                ("BankName", BankNameText.Text),
                ("BankAccountNo", BankAccountNoText.Text),
                ("BankIFSC", BankIfscText.Text),
                ("BankBranch", BankBranchText.Text),
                ("LogoPath", LogoPathText.Text),
            };
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            MasterEditToolbarHelper.PrintKeyFields("Main Firm", GetExportFields());
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // The export is named from the trimmed code, or "firm" when the code is blank.
            MasterEditToolbarHelper.ExportKeyFieldsCsv("Main Firm",
                string.IsNullOrWhiteSpace(CodeText.Text) ? "firm" : CodeText.Text.Trim(),
                GetExportFields());
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // A firm with no positive Id has never been saved, so there is no row to reload.
            if (_firm.Id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("Main Firm");
                return;
            }

            try
            {
                // Reload overwrites the entity with database values, discarding any unsaved entity
                // changes. City and State are reloaded only when their foreign keys are set. Bind
                // then overwrites any unsaved edits in the form.
                _context.Entry(_firm).Reload();
                if (_firm.CityId.HasValue)
                    _context.Entry(_firm).Reference(f => f.City).Load();
                if (_firm.StateId.HasValue)
                    _context.Entry(_firm).Reference(f => f.State).Load();
                Bind();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Refresh failed:\n" + ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks up the visual tree to the first MDIChildWindow and closes it. If the control has
        /// no such ancestor, GetParent eventually returns null and nothing is closed.
        /// </summary>
        private void CloseChildWindow()
        {
            var parent = this as DependencyObject;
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
