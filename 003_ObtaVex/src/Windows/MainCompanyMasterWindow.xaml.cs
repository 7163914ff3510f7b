/*
 * Lists main companies on top of CrudMasterWindowBase and opens MainCompanyMasterEditControl for
 * new and edit actions. The list is loaded untracked and ordered by code, and the base's shared
 * Context and services are passed to each edit control. Its callbacks reload the list and focus
 * the search box. Edit re-reads the selected row as a tracked entity so the edit control's Update
 * and rollback act on that context. Delete asks for confirmation, removes a tracked entity, and
 * restores its earlier state before rethrowing if saving fails.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class MainCompanyMasterWindow : CrudMasterWindowBase
    {
        /// <summary>
        /// Replaced with a new collection on each load rather than updated in place.
        /// </summary>
        private ObservableCollection<MainCompany> _companies = null!;

        protected override string ListStorageKey => "MainCompanyMaster";
        protected override string DataGridControlName => "MainCompaniesDataGridControl";
        protected override string EntityDisplayName => "Main Company";
        protected override Type ListItemType => typeof(MainCompany);

        public MainCompanyMasterWindow()
        {
            InitializeComponent();
            FormName = "Main Company Master";
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; load errors are shown in a message box,
        /// not passed to the caller.
        /// </summary>
        protected override Task LoadListDataAsync()
        {
            try
            {
                EnsureMasterServices();
                // With no context, nothing is loaded and the grid keeps its previous contents.
                if (Context == null) return Task.CompletedTask;

                // AsNoTracking keeps grid rows out of the context the edit control saves through,
                // so the grid items are separate objects from the entities being edited.
                var list = Context.MainCompanies.AsNoTracking().OrderBy(c => c.Code).ToList();
                _companies = new ObservableCollection<MainCompany>(list);
                BindGrid(_companies);
                UpdateListStatus($"Loaded {_companies.Count} main company(ies)");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading main companies: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// No entity is passed, so the control opens in new-record mode; no onSavedWithId callback
        /// is given.
        /// </summary>
        protected override void ExecuteNew()
        {
            EnsureMasterServices();
            if (Context == null) return;

            var control = new MainCompanyMasterEditControl(
                Context,
                ThemeService,
                AutoCodeService,
                onSaveCallback: () =>
                {
                    LoadListData();
                    UpdateListStatus("Main company created successfully");
                    FocusListSearch();
                },
                onCloseCallback: FocusListSearch);

            OpenMasterEdit("New Main Company", control);
        }

        protected override void ExecuteEdit()
        {
            var selected = GetSelectedRow<MainCompany>();
            if (selected == null)
            {
                MessageBox.Show("Please select a main company to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                EnsureMasterServices();
                if (Context == null) return;

                // Re-reads the row by Id to get a tracked entity; the untracked grid row cannot be
                // used for Update and rollback.
                var mainCompany = Context.MainCompanies.FirstOrDefault(c => c.Id == selected.Id);
                if (mainCompany == null)
                {
                    MessageBox.Show("Main company not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // A missing row means the list is stale, so it is reloaded.
                    LoadListData();
                    return;
                }

                var control = new MainCompanyMasterEditControl(
                    Context,
                    ThemeService,
                    AutoCodeService,
                    mainCompany,
                    onSaveCallback: () =>
                    {
                        LoadListData();
                        UpdateListStatus("Main company updated successfully");
                        FocusListSearch();
                    },
                    onCloseCallback: FocusListSearch);

                OpenMasterEdit($"Edit Main Company - {mainCompany.Code}", control);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing main company: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override async Task DeleteSelectedAsync()
        {
            var selected = GetSelectedRow<MainCompany>();
            if (selected == null)
            {
                MessageBox.Show("Please select a main company to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Are you sure you want to delete main company '{selected.Name}'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            EnsureMasterServices();
            if (Context == null) return;

            // FindAsync returns the instance already tracked with that Id if there is one;
            // otherwise it queries, and a missing row ends the delete silently.
            var entity = await Context.MainCompanies.FindAsync(selected.Id);
            if (entity == null) return;

            // Saved so that a failed save can undo the Deleted mark, for example back to Unchanged
            // after a fresh query.
            var previousState = Context.Entry(entity).State;
            Context.MainCompanies.Remove(entity);
            // Unlike load and edit, failures here go to the caller. The removal is undone first,
            // so a later save does not retry it.
            try
            {
                await Context.SaveChangesAsync();
            }
            catch
            {
                Context.Entry(entity).State = previousState;
                throw;
            }
            // The list is reloaded only after a successful delete.
            LoadListData();
            UpdateListStatus("Main company deleted successfully");
        }

        protected override string DescribeSelectedRow(object row)
        {
            // Rows that are not MainCompany fall back to the base description.
            return row is MainCompany mc ? $"{mc.Code} - {mc.Name}" : base.DescribeSelectedRow(row);
        }

    }
}
