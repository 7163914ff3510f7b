/*
 * Lets the user map each system ledger role to a ledger account, in a grid with one row per role
 * and a drop-down of active accounts. On load, the control reads the accounts and the saved
 * mappings. Save writes each row through the ledger service, repairs broken mappings, runs the
 * save callback and closes the hosting MDI child window. F10 and Escape reach the same save and
 * close paths as the buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models.Enums;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class SystemLedgerMappingControl : UserControl
    {
        private readonly Data.MasterDbContext _context;
        private readonly ISystemLedgerAccountService _systemLedgerService;
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        private List<LedgerAccountChoice> _accountChoices = new();

        public SystemLedgerMappingControl(Data.MasterDbContext context, ISystemLedgerAccountService systemLedgerService, Action? onSaveCallback = null, Action? onCloseCallback = null)
        {
            InitializeComponent();
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _systemLedgerService = systemLedgerService ?? throw new ArgumentNullException(nameof(systemLedgerService));
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadMappings();
        }

        private void LoadMappings()
        {
            // Only active parties are offered, ordered by code, and their ledger group is included
            // so its name can be shown.
            var accounts = _context.Parties
                .AsNoTracking()
                .Include(p => p.LedgerAccountGroup)
                .Where(p => p.IsActive)
                .OrderBy(p => p.Code);

            // Each choice reads like "C01 — Cash (Current Assets)" for code C01, name Cash and
            // group Current Assets.
            _accountChoices = accounts
                .Select(p => new LedgerAccountChoice
                {
                    Id = p.Id,
                    DisplayName = string.Format("{0} — {1} ({2})", p.Code, p.Name, p.LedgerAccountGroup.Name)
                })
                .ToList();

            // The account drop-down is found by position, so it must stay the second column of the
            // grid.
            if (MappingDataGrid.Columns[1] is DataGridComboBoxColumn accountColumn)
            {
                accountColumn.ItemsSource = _accountChoices;
            }

            // ToDictionary throws if the service returns two mappings for the same role.
            var current = _systemLedgerService.GetAllMappings().ToDictionary(m => m.Role, m => m.PartyId);

            var rows = new List<MappingRow>();
            foreach (var role in SystemLedgerRoleNames.AllRoles)
            {
                // Roles with no saved mapping start at account id 0, which ExecuteSave treats as
                // not chosen.
                rows.Add(new MappingRow
                {
                    Role = role,
                    RoleName = SystemLedgerRoleNames.GetDisplayName(role),
                    SelectedAccountId = current.TryGetValue(role, out var partyId) ? partyId : 0
                });
            }

            MappingDataGrid.ItemsSource = rows;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ExecuteSave();
        }

        private void ExecuteSave()
        {
            try
            {
                if (MappingDataGrid.ItemsSource is not IEnumerable<MappingRow> rows)
                    return;

                foreach (var row in rows)
                {
                    // Validation and saving share one loop, so rows before the first one without
                    // an account have already been passed to SetParty when the warning stops the
                    // save.
                    if (row.SelectedAccountId <= 0)
                    {
                        MessageBox.Show($"Please select a ledger account for '{row.RoleName}'.", "Validation",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    _systemLedgerService.SetParty(row.Role, row.SelectedAccountId);
                }

                // The repair runs only after every row has been set, and the callback, message and
                // close follow only if nothing threw.
                _systemLedgerService.RepairBrokenMappings();
                _onSaveCallback?.Invoke();
                MessageBox.Show("System ledger mappings saved successfully.", "Saved",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                CloseChildWindow();
            }
            catch (Exception ex)
            {
                // On an error the control stays open with the user's choices still in the grid.
                MessageBox.Show($"Error saving mappings: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _onCloseCallback?.Invoke();
            CloseChildWindow();
        }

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
                _onCloseCallback?.Invoke();
                CloseChildWindow();
                e.Handled = true;
            }
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyDown forwards to the preview handler, so F10 and Escape behave the same whichever
            // event delivers them.
            UserControl_PreviewKeyDown(sender, e);
        }

        private void CloseChildWindow()
        {
            // Walks up the visual tree to the nearest MDIChildWindow and closes it; if none is
            // found, nothing happens.
            for (DependencyObject? node = this; node != null; node = VisualTreeHelper.GetParent(node))
            {
                if (node is MDIChildWindow child)
                {
                    child.Close();
                    return;
                }
            }
        }

        private sealed class MappingRow
        {
            public SystemLedgerRole Role { get; set; }
            public string RoleName { get; set; } = string.Empty;
            public int SelectedAccountId { get; set; }
        }

        private sealed class LedgerAccountChoice
        {
            public int Id { get; set; }
            public string DisplayName { get; set; } = string.Empty;
        }
    }
}
