/*
 * Lists the levy types stored in the master database in an editable grid and writes the edits
 * back. LoadData runs the default seeding, fills the ledger-account column with active parties
 * plus a "(System Default)" entry, and binds untracked levy rows ordered by DisplayOrder.
 * Save_Click commits pending grid edits, copies each row's fields onto the tracked record with the
 * same Id in a fresh context, saves, and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class LevyTypeMasterWindow : Window
    {
        private readonly IDatabaseManager _databaseManager;

        /// <summary>
        /// Fixed two-entry choice lists for the levy enum fields, held as statics so every window
        /// instance shares them.
        /// </summary>
        public static IReadOnlyList<LevyEffect> EffectOptions { get; } = [LevyEffect.BeforeGst, LevyEffect.AfterGst];

        public static IReadOnlyList<LevySign> SignOptions { get; } = [LevySign.Add, LevySign.Subtract];

        public static IReadOnlyList<LevyCalculationMode> CalcModeOptions { get; } =
            [LevyCalculationMode.FixedAmount, LevyCalculationMode.PercentOfTaxablePlusGst];

        public LevyTypeMasterWindow()
        {
            InitializeComponent();
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            LoadData();
        }

        private void LoadData()
        {
            using var db = _databaseManager.GetMasterContext();
            // Runs the seeding step on this context before the queries below, so the grid reads
            // whatever records it adds.
            LevyTypeSeedService.EnsureDefaults(db);

            var ledgerOptions = db.Parties
                .AsNoTracking()
                .Where(p => p.IsActive)
                .OrderBy(p => p.Name)
                .Select(p => new LedgerAccountOption { Id = p.Id, Name = p.Name })
                .ToList();
            // The entry with a null Id lets a levy carry no party; Save_Click also stores null for
            // any Id that is not positive.
            ledgerOptions.Insert(0, new LedgerAccountOption { Id = null, Name = "(System Default)" });
            LedgerAccountColumn.ItemsSource = ledgerOptions;

            // Rows are untracked, so grid edits change only these in-memory objects until
            // Save_Click copies them into a tracked context.
            LevyTypesGrid.ItemsSource = db.LevyTypes
                .AsNoTracking()
                .OrderBy(t => t.DisplayOrder)
                .ToList();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadData();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Commits the cell and then the row, so a value still being typed reaches the
                // bound LevyType before the rows are read.
                LevyTypesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                LevyTypesGrid.CommitEdit(DataGridEditingUnit.Row, true);

                using var db = _databaseManager.GetMasterContext();
                var rows = LevyTypesGrid.ItemsSource;
                if (rows == null)
                    return;

                foreach (LevyType item in rows)
                {
                    // Only rows whose Id already exists in the database are updated; a grid row
                    // with no match is skipped and never inserted.
                    var existing = db.LevyTypes.FirstOrDefault(t => t.Id == item.Id);
                    if (existing == null)
                        continue;

                    existing.Name = item.Name;
                    existing.Effect = item.Effect;
                    existing.Sign = item.Sign;
                    existing.CalculationMode = item.CalculationMode;
                    existing.GstApplicable = item.GstApplicable;
                    existing.DefaultGstRate = item.DefaultGstRate;
                    existing.DefaultRate = item.DefaultRate;
                    // A PartyId of null, 0 or below is stored as null, so choosing "(System
                    // Default)" clears the party link.
                    existing.PartyId = item.PartyId is > 0 ? item.PartyId : null;
                    existing.DisplayOrder = item.DisplayOrder;
                    existing.ShowOnEntryByDefault = item.ShowOnEntryByDefault;
                    existing.IsActive = item.IsActive;
                }

                db.SaveChanges();
                MessageBox.Show("Levy types saved.", "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reloads so the grid shows what was actually saved, in DisplayOrder.
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => MdiNavigationHelper.CloseHostedContent(WorkspaceRoot);

        /// <summary>
        /// Row type for the ledger-account column; a null Id stands for the system default.
        /// </summary>
        private sealed class LedgerAccountOption
        {
            public int? Id { get; init; }
            public string Name { get; init; } = string.Empty;
        }
    }
}
