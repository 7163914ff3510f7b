/*
 * Shows a read-only grid of unpaid bills for one party or for all parties, with the grid, a status
 * line docked beneath it and an Escape handler all built in code. Nothing loads until
 * SetDatabaseManager stores the manager and starts LoadAsync without awaiting it. LoadAsync uses
 * the single party id given, or else gathers every party id from the active year's sales invoices
 * and opening balances. It then reads the party names from the master context, asks
 * OutstandingBillService for each party's receivable bills and keeps those whose pending amount is
 * not zero. Any failure ends as text in the status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Pending bills of one party, or of every party when the party id is 0, read through
    /// OutstandingBillService (mode Receivable: the sales side). The content is built in code; the
    /// list loads once a database manager is set.
    /// </summary>
    public sealed class BillOutstandingControl : UserControl
    {
        /// <summary>
        /// The loader always calls the receivable query, whatever mode string is passed.
        /// </summary>
        public const string ModeReceivable = "Receivable";

        private readonly int _partyId;
        /// <summary>
        /// Used only in the status text, where it is lowercased.
        /// </summary>
        private readonly string _mode;
        private readonly DataGrid _grid;
        private readonly TextBlock _status;
        private IDatabaseManager? _databaseManager;

        public BillOutstandingControl(int partyId, string mode)
        {
            _partyId = partyId;
            _mode = mode;

            // Columns are declared by hand and bind to Row property names through nameof, so
            // renaming a Row property keeps its binding in step.
            _grid = new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                SelectionMode = DataGridSelectionMode.Single
            };
            // Only the Party column takes star width and fills the spare space; the other columns
            // size to their content.
            _grid.Columns.Add(new DataGridTextColumn { Header = "Party", Binding = new System.Windows.Data.Binding(nameof(Row.PartyName)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Bill No", Binding = new System.Windows.Data.Binding(nameof(Row.BillNo)) });
            // The dd-MM-yyyy format affects display only; sorting still uses the DateTime value.
            _grid.Columns.Add(new DataGridTextColumn { Header = "Date", Binding = new System.Windows.Data.Binding(nameof(Row.BillDate)) { StringFormat = "dd-MM-yyyy" } });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Bill Amount", Binding = new System.Windows.Data.Binding(nameof(Row.BillAmount)) { StringFormat = "N2" } });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Received", Binding = new System.Windows.Data.Binding(nameof(Row.ReceivedAmount)) { StringFormat = "N2" } });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Pending", Binding = new System.Windows.Data.Binding(nameof(Row.PendingAmount)) { StringFormat = "N2" } });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Days", Binding = new System.Windows.Data.Binding(nameof(Row.Days)) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Age", Binding = new System.Windows.Data.Binding(nameof(Row.Age)) });

            _status = new TextBlock { Margin = new Thickness(6, 3, 6, 3) };
            var root = new DockPanel();
            DockPanel.SetDock(_status, Dock.Bottom);
            root.Children.Add(_status);
            root.Children.Add(_grid);
            Content = root;

            // Escape closes the hosting window and is marked handled. When the control is not
            // inside a window, GetWindow gives null and the key passes on untouched.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && Window.GetWindow(this) is { } owner)
                {
                    e.Handled = true;
                    owner.Close();
                }
            };
        }

        /// <summary>
        /// Each call replaces the manager and starts a new load. Overlapping loads can happen, and
        /// whichever finishes last sets the grid.
        /// </summary>
        public void SetDatabaseManager(IDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager;
            _ = LoadAsync();
        }

        private async Task LoadAsync()
        {
            // With no manager set, nothing loads and the grid stays empty.
            if (_databaseManager == null)
                return;
            // This assignment sits outside the try, so only the work below it is caught.
            _status.Text = "Loading...";
            try
            {
                var service = new OutstandingBillService(_databaseManager);
                List<int> partyIds;
                // A positive id means that party alone. Zero or any negative id means every party
                // found in the active year.
                if (_partyId > 0)
                {
                    partyIds = new List<int> { _partyId };
                }
                else
                {
                    // The year context is disposed when this else block ends, before the master
                    // context is opened.
                    using var year = _databaseManager.GetActiveYearContext();
                    var billParties = await year.SalesInvoices.AsNoTracking().Select(s => s.PartyId).Distinct().ToListAsync();
                    var openingParties = await year.LedgerOpeningBalances.AsNoTracking().Select(o => o.PartyId).Distinct().ToListAsync();
                    // Union drops duplicates, so a party with both invoices and an opening balance
                    // is loaded once; for example, bills {3,5} and openings {5,8} give {3,5,8}.
                    partyIds = billParties.Union(openingParties).ToList();
                }

                Dictionary<int, string> names;
                // All names are read in one query. A party id missing from the master gets an
                // empty name below.
                using (var master = _databaseManager.GetMasterContext())
                {
                    names = await master.Parties.AsNoTracking()
                        .Where(p => partyIds.Contains(p.Id))
                        .ToDictionaryAsync(p => p.Id, p => p.Name);
                }

                var rows = new List<Row>();
                // Parties are queried one after another, so the number of service calls equals the
                // number of party ids.
                foreach (var id in partyIds)
                {
                    var bills = await service.GetReceivableBillsAsync(id);
                    // The filter is != 0, so negative pending amounts are listed too and reduce
                    // the total.
                    rows.AddRange(bills.Where(b => b.PendingAmount != 0m).Select(b => new Row
                    {
                        PartyName = names.TryGetValue(id, out var name) ? name : string.Empty,
                        BillNo = b.BillNo,
                        BillDate = b.BillDate,
                        BillAmount = b.BillAmount,
                        ReceivedAmount = b.ReceivedAmount,
                        PendingAmount = b.PendingAmount,
                        Days = b.Days,
                        Age = b.Age
                    }));
                }

                // Parties with an empty name sort first; within a party, the oldest bill comes
                // first.
                _grid.ItemsSource = rows.OrderBy(r => r.PartyName).ThenBy(r => r.BillDate).ToList();
                // The count and sum cover all kept rows; for example, pending amounts of 1200.50
                // and 300 give "2 receivable bill(s)" and a total of 1500.50, formatted N2 in the
                // current culture.
                _status.Text = $"{rows.Count} {_mode.ToLowerInvariant()} bill(s)  |  Pending: ₹ {rows.Sum(r => r.PendingAmount):N2}";
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whatever items it showed before.
                _status.Text = "Could not load outstanding bills: " + ex.Message;
            }
        }

        /// <summary>
        /// A flat row for the grid, filled once through init-only setters.
        /// </summary>
        private sealed class Row
        {
            public string PartyName { get; init; } = string.Empty;
            public string BillNo { get; init; } = string.Empty;
            public DateTime BillDate { get; init; }
            public decimal BillAmount { get; init; }
            public decimal ReceivedAmount { get; init; }
            public decimal PendingAmount { get; init; }
            public int Days { get; init; }
            public string Age { get; init; } = string.Empty;
        }
    }
}
