/*
 * Shows company divisions in a grid and handles creating, editing and deleting them through the
 * shared master-window base. Each action first calls EnsureMasterServices so that the database
 * context and its selection and auto-code services exist. The list is read untracked, so edit and
 * delete look the row up again by Id in the same context. New and edit open an edit control in an
 * entry window. They pass it a save callback that reloads the list, sets a status line and
 * refocuses search, and a cancel callback that only refocuses search.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class CompanyDivisionMasterWindow : CrudMasterWindowBase
    {
        /// <summary>
        /// Backing collection for the grid. Each successful load replaces it with a new collection
        /// instead of changing it in place.
        /// </summary>
        private ObservableCollection<CompanyDivision> _divisions = null!;

        /// <summary>
        /// These values are read by the base list window: a key for stored list settings, the grid
        /// control's name, the label for this entity and the row type.
        /// </summary>
        protected override string ListStorageKey => "CompanyDivisionMaster";
        protected override string DataGridControlName => "CompanyDivisionsDataGridControl";
        protected override string EntityDisplayName => "Company Division";
        protected override Type ListItemType => typeof(CompanyDivision);

        public CompanyDivisionMasterWindow()
        {
            InitializeComponent();
            FormName = "Company Division Master";
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. Errors appear in a message box and do
        /// not propagate, and because BindGrid is skipped on failure, the grid keeps its earlier
        /// contents.
        /// </summary>
        protected override Task LoadListDataAsync()
        {
            try
            {
                EnsureMasterServices();
                // If the context still does not exist, the load does nothing and shows no message.
                if (Context == null)
                {
                    return Task.CompletedTask;
                }

                // AsNoTracking keeps the grid rows detached from the shared context, which is why
                // edit and delete fetch the entity again by Id. Include loads MainCompany with
                // each row, and rows are ordered by Code.
                var divisions = Context.CompanyDivisions
                    .AsNoTracking()
                    .Include(d => d.MainCompany)
                    .OrderBy(d => d.Code)
                    .ToList();

                _divisions = new ObservableCollection<CompanyDivision>(divisions);

                BindGrid(_divisions);
                UpdateListStatus($"Loaded {_divisions.Count} company division(s)");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error loading company divisions: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }

            return Task.CompletedTask;
        }

        protected override void ExecuteNew()
        {
            EnsureMasterServices();
            if (Context == null || SelectionService == null)
            {
                return;
            }

            // This call matches the one in ExecuteEdit except that it passes null where
            // ExecuteEdit passes the loaded division.
            var editControl = new CompanyDivisionMasterEditControl(
                Context,
                ThemeService,
                AutoCodeService,
                SelectionService,
                null,
                () =>
                {
                    LoadListData();
                    UpdateListStatus("Company division created successfully");
                    FocusListSearch();
                },
                FocusListSearch);

            OpenMasterEdit("New Company Division", editControl);
        }

        protected override void ExecuteEdit()
        {
            // The selected grid row is a detached copy, so only its Id is used below.
            var selected = GetSelectedRow<CompanyDivision>();
            if (selected == null)
            {
                System.Windows.MessageBox.Show("Please select a company division to edit.", "No Selection",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                EnsureMasterServices();
                if (Context == null || SelectionService == null)
                {
                    return;
                }

                // The list query applied AsNoTracking, but this one does not, so the edit control
                // gets the instance loaded by this context rather than the grid's copy.
                var divisionToEdit = Context.CompanyDivisions.FirstOrDefault(d => d.Id == selected.Id);
                // The row has disappeared since the last load, so a warning is shown and the list
                // is reloaded to drop the stale entry.
                if (divisionToEdit == null)
                {
                    System.Windows.MessageBox.Show("Company division not found.", "Error",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    LoadListData();
                    return;
                }

                OpenMasterEdit($"Edit Company Division - {divisionToEdit.Code}", new CompanyDivisionMasterEditControl(
                    Context,
                    ThemeService,
                    AutoCodeService,
                    SelectionService,
                    divisionToEdit,
                    () =>
                    {
                        LoadListData();
                        UpdateListStatus("Company division updated successfully");
                        FocusListSearch();
                    },
                    FocusListSearch));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error editing company division: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        protected override async Task DeleteSelectedAsync()
        {
            var selected = GetSelectedRow<CompanyDivision>();
            if (selected == null)
            {
                System.Windows.MessageBox.Show("Please select a company division to delete.", "No Selection",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Any answer other than Yes cancels the delete.
            if (System.Windows.MessageBox.Show($"Are you sure you want to delete company division '{selected.Name}'?",
                "Confirm Delete", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            EnsureMasterServices();
            if (Context == null)
            {
                return;
            }

            // FindAsync returns the instance the context already tracks when there is one, and
            // otherwise queries the database. A missing row ends the delete with no message.
            var division = await Context.CompanyDivisions.FindAsync(selected.Id);
            if (division == null)
            {
                return;
            }

            // The prior state is kept so that a failed save can be undone. Without restoring it,
            // the entity would stay marked for deletion in the shared context, and the next
            // SaveChanges from an edit would try the delete again.
            var previousState = Context.Entry(division).State;
            Context.CompanyDivisions.Remove(division);
            try
            {
                await Context.SaveChangesAsync();
            }
            catch
            {
                Context.Entry(division).State = previousState;
                // The original error is rethrown after the state is restored, so the list is not
                // reloaded and no success status is shown.
                throw;
            }
            LoadListData();
            UpdateListStatus("Company division deleted successfully");
        }

        protected override string DescribeSelectedRow(object row)
        {
            // Rows of any other type fall back to the base description.
            if (row is not CompanyDivision division)
            {
                return base.DescribeSelectedRow(row);
            }

            // For example, Code "D01" and Name "North" produce "D01 - North".
            return $"{division.Code} - {division.Name}";
        }
    }
}
