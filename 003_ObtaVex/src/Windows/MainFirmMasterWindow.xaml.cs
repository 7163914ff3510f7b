/*
 * Lists main firms in a grid and drives creation, editing and deletion through the CRUD base
 * window. Each operation calls EnsureMasterServices and stops when Context is still null. The list
 * is read detached with AsNoTracking. Edit and delete instead load a tracked firm from the same
 * shared Context, so their changes go through its change tracker. Editors open through
 * OpenMasterEdit, and their save callbacks reload the list, set a status message and return focus
 * to the search box.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using System.Collections.ObjectModel;
using System.Windows;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Multi-firm master using the same CRUD flow as other masters.
    /// </summary>
    public partial class MainFirmMasterWindow : CrudMasterWindowBase
    {
        /// <summary>
        /// Grid source, replaced with a new collection on every load rather than updated in place.
        /// </summary>
        private ObservableCollection<MainFirm>? _firms;

        public MainFirmMasterWindow()
        {
            InitializeComponent();
            FormName = "Main Firm Master";
        }

        protected override string ListStorageKey => "MainFirmMaster";
        protected override string DataGridControlName => "FirmsDataGridControl";
        protected override string EntityDisplayName => "Main Firm";
        protected override Type? ListItemType => typeof(MainFirm);

        protected override Task LoadListDataAsync()
        {
            EnsureMasterServices();
            if (Context == null)
                return Task.CompletedTask;

            // The query runs synchronously through ToList, so the returned task is already
            // complete. City and State are included so those navigation properties are filled on
            // the detached rows.
            var firms = Context.MainFirms
                .AsNoTracking()
                .Include(f => f.City)
                .Include(f => f.State)
                .OrderBy(f => f.Code)
                .ToList();

            _firms = new ObservableCollection<MainFirm>(firms);
            BindGrid(_firms);
            UpdateListStatus($"Loaded {_firms.Count} firm(s)");
            return Task.CompletedTask;
        }

        protected override void ExecuteNew()
        {
            EnsureMasterServices();
            if (Context == null)
                return;

            // The new code is one more than the highest numeric suffix among MF codes. A suffix
            // that does not parse counts as 0, and with no MF codes the maximum is 0. Example:
            // MF0007 and MFX give 7, so the new code is MF0008.
            var maxNumber = Context.MainFirms
                .AsNoTracking()
                .Where(f => f.Code.StartsWith("MF"))
                .Select(f => f.Code)
                .ToList()
                .Select(code =>
                {
                    // code[2..] drops the MF prefix. Codes shorter than three characters, such as
                    // MF alone, count as 0.
                    if (code.Length >= 3 && int.TryParse(code[2..], out var number))
                        return number;
                    return 0;
                })
                .DefaultIfEmpty(0)
                .Max();

            // The 0000 format pads to four digits but does not cut longer numbers, so 10000 yields
            // MF10000. The firm is only constructed here and handed to the editor.
            var newFirm = new MainFirm
            {
                Code = $"MF{maxNumber + 1:0000}",
                Name = "New Firm"
            };

            var editor = new MainFirmEditControl(
                Context,
                newFirm,
                onSave: () =>
                {
                    LoadListData();
                    UpdateListStatus("Firm created successfully");
                    FocusListSearch();
                },
                onClose: () => FocusListSearch());

            OpenMasterEdit("New Main Firm", editor);
        }

        protected override void ExecuteEdit()
        {
            var selected = GetSelectedRow<MainFirm>();
            // Selection is checked before EnsureMasterServices, so a missing selection warns even
            // when no context is available.
            if (selected == null)
            {
                MessageBox.Show("Please select a firm to edit.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            EnsureMasterServices();
            if (Context == null)
                return;

            // Re-reads the firm by Id because the grid row was loaded without tracking. The
            // tracked instance lets the editor's changes be saved through Context.
            var firm = Context.MainFirms.FirstOrDefault(f => f.Id == selected.Id);
            // The firm was deleted after the list loaded, so the code warns and refreshes the
            // grid.
            if (firm == null)
            {
                MessageBox.Show("The selected firm no longer exists.", "Main Firm",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                LoadListData();
                return;
            }

            var editor = new MainFirmEditControl(
                Context,
                firm,
                onSave: () =>
                {
                    LoadListData();
                    UpdateListStatus("Firm updated successfully");
                    FocusListSearch();
                },
                onClose: () => FocusListSearch());

            OpenMasterEdit($"Edit Main Firm - {firm.Code}", editor);
        }

        protected override async Task DeleteSelectedAsync()
        {
            var selected = GetSelectedRow<MainFirm>();
            if (selected == null)
            {
                MessageBox.Show("Please select a firm to delete.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Delete main firm '{selected.Name}'?\n\nThis is blocked automatically when related records exist.",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            EnsureMasterServices();
            if (Context == null)
                return;

            try
            {
                // FindAsync returns an instance the context already tracks or else queries the
                // database. A firm that is already gone ends the delete with no message.
                var firm = await Context.MainFirms.FindAsync(selected.Id);
                if (firm == null)
                    return;

                Context.MainFirms.Remove(firm);
                // Related records make SaveChanges throw; the catch undoes the removal in the
                // shared context and reports the innermost message.
                await Context.SaveChangesAsync();
                LoadListData();
                UpdateListStatus("Firm deleted successfully");
            }
            catch (Exception ex)
            {
                // Only MainFirm entries marked Deleted are reset, leaving any other pending
                // changes in the shared context as they are.
                foreach (var entry in Context.ChangeTracker.Entries<MainFirm>().Where(en => en.State == EntityState.Deleted).ToList())
                    entry.State = EntityState.Unchanged;
                MessageBox.Show(
                    $"The firm could not be deleted. It may be in use by financial years or transactions.\n\n{ex.GetBaseException().Message}",
                    "Delete Main Firm",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        protected override string DescribeSelectedRow(object? row)
        {
            if (row is not MainFirm firm)
                return base.DescribeSelectedRow(row);

            // Example: Code MF0003 and Name North give "MF0003 - North". Rows of other types fall
            // back to the base description.
            return $"{firm.Code} - {firm.Name}";
        }
    }
}
