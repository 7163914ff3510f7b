/*
 * Static helpers that style, lay out and validate WPF transaction-entry screens, with most of the
 * code serving the line-item DataGrids. Column layout is built in layers: canonical columns and
 * admin line settings are applied first, then a saved per-user layout, but the user layout is
 * loaded only when its file is newer than the admin settings. Per-grid state lives in weak tables
 * keyed by the grid. One table holds a save-suppression flag, a debounce timer and width watchers,
 * and the other holds the last applied line settings. Reorders, unloads and debounced width
 * changes save the layout back unless suppression is on. Key-based lookups for Tab order, editable
 * columns and cell focus reuse the remembered settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public static class TransactionEntryUiHelper
{
    /// <summary>
    /// Persistence state for one grid, shared by every handler that AttachEntryGridPersistence and
    /// the layout methods wire to that grid.
    /// </summary>
    private sealed class EntryGridPersistState
    {
        /// <summary>
        /// While true, reorder, unload, width-watcher and timer paths all skip saving, so the
        /// column changes made while a layout is being applied are not written back as user
        /// choices.
        /// </summary>
        public bool SuppressSave;
        /// <summary>
        /// Created lazily on the first debounced save and reused afterwards; it is stopped on
        /// Unload so a pending tick cannot fire after the direct save there.
        /// </summary>
        public DispatcherTimer? WidthSaveTimer;
        /// <summary>
        /// The storage key of the most recent width change; the timer tick saves under this key,
        /// not the key that existed when the timer was created.
        /// </summary>
        public string? PendingStorageKey;
        /// <summary>
        /// Storage keys already wired for this grid, compared case-insensitively, so a repeated
        /// attach with the same key adds no duplicate handlers.
        /// </summary>
        public readonly HashSet<string> AttachedKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Column and handler pairs kept so the exact delegates can be removed again; value-changed
        /// subscriptions through DependencyPropertyDescriptor are only released by passing the same
        /// handler.
        /// </summary>
        public readonly List<(DataGridColumn Column, EventHandler Handler)> WidthWatchers = [];
    }

    /// <summary>
    /// ConditionalWeakTable keeps no grid alive, so state disappears with its grid and needs no
    /// explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, EntryGridPersistState> _gridPersistStates = [];
    /// <summary>
    /// The last settings given to ApplyLineColumnSettings for each grid, reused by key-to-column
    /// lookups after headers may have been renamed.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, IReadOnlyList<EntryFieldSetting>> _lineSettingsByGrid = [];

    public static void ApplyBoldColumnHeaders(DataGrid grid)
    {
        // Replaces any header style the grid already had rather than merging with it.
        var style = new Style(typeof(DataGridColumnHeader));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        grid.ColumnHeaderStyle = style;
    }

    /// <summary>Enterprise purchase/sales item grids: light blue borders, compact semi-bold text.</summary>
    public static void ApplyEntryItemsGridAppearance(DataGrid grid)
    {
        if (grid is null)
        {
            return;
        }

        // Frozen so the brush is read-only and one instance can serve both gridline properties.
        var border = new SolidColorBrush(Color.FromRgb(216, 226, 236));
        border.Freeze();
        grid.HorizontalGridLinesBrush = border;
        grid.VerticalGridLinesBrush = border;
        grid.GridLinesVisibility = DataGridGridLinesVisibility.All;
        grid.FontSize = 12;
        grid.FontWeight = FontWeights.SemiBold;
    }

    /// <summary>
    /// Sets right-aligned cell text for numeric columns (by header name).
    /// Call after <see cref="ApplyLineColumnSettings"/> so headers match settings labels.
    /// </summary>
    public static void ApplyEntryGridColumnAlignment(DataGrid grid, IReadOnlyCollection<string> numericHeaders)
    {
        if (grid is null)
        {
            return;
        }

        // Header matching is case-insensitive and exact on the full text, so it must run after
        // headers carry their final labels.
        var numeric = new HashSet<string>(numericHeaders, StringComparer.OrdinalIgnoreCase);
        foreach (var column in grid.Columns)
        {
            // Only text columns get alignment and format; template and other column types are left
            // as they are.
            if (column is not DataGridTextColumn textColumn)
            {
                continue;
            }

            var header = column.Header?.ToString() ?? string.Empty;
            var isNumeric = numeric.Contains(header);
            // Numeric headers are treated as decimal with the N2 format, and every other text
            // column is treated as a string with no format, so a column dropped from the list
            // loses its numeric format the next time this runs.
            GridColumnAlignmentHelper.ApplyToTextColumn(
                textColumn,
                isNumeric ? typeof(decimal) : typeof(string),
                header,
                stringFormat: isNumeric ? "N2" : null);
        }
    }

    /// <summary>
    /// Aligns label/field rows in transaction entry headers.
    /// </summary>
    public static void ApplyHeaderLayout(DependencyObject root)
    {
        // Recursive depth-first walk; a grid that gets adjusted is still descended into, so nested
        // label/field grids are adjusted too.
        void Walk(DependencyObject node)
        {
            if (node is Grid grid && grid.Children.Count > 0 && HasLabelFieldPair(grid))
            {
                AdjustLabelFieldGrid(grid);
            }

            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
            {
                Walk(VisualTreeHelper.GetChild(node, index));
            }
        }

        // Only elements already present in the visual tree are visited, so content that has not
        // yet been generated is not adjusted.
        if (root is not FrameworkElement)
        {
            return;
        }

        Walk(root);
    }

    private static bool HasLabelFieldPair(Grid grid)
    {
        // A grid qualifies only when it has both a right-aligned TextBlock, taken as a label, and
        // at least one TextBox or ComboBox, so purely decorative grids are skipped.
        return grid.Children.OfType<TextBlock>().Any(tb => tb.HorizontalAlignment == HorizontalAlignment.Right)
               && grid.Children.OfType<Control>().Any(c => c is TextBox or ComboBox);
    }

    private static void AdjustLabelFieldGrid(Grid grid)
    {
        // Column widths are touched only when there are at least two columns; labels and fields
        // are still adjusted in a single-column grid.
        if (grid.ColumnDefinitions.Count >= 2)
        {
            grid.ColumnDefinitions[0].Width = GridLength.Auto;
            grid.ColumnDefinitions[0].MinWidth = 70;
            if (grid.ColumnDefinitions[1].Width.IsAbsolute)
            {
                // Only a fixed pixel width is changed to Auto; star or Auto widths set in markup
                // are kept, and the value 1 has no effect for an Auto length.
                grid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Auto);
            }

            // The minimum width works out to 34 + 34 + 4 + 25 = 97 pixels for the field column.
            grid.ColumnDefinitions[1].MinWidth = 34 + 34 + 4 + 25;
        }

        foreach (var label in grid.Children.OfType<TextBlock>())
        {
            if (label.HorizontalAlignment != HorizontalAlignment.Right)
            {
                continue;
            }

            // Only right-aligned TextBlocks are changed; other text in the grid keeps its wrapping
            // and margin.
            label.TextWrapping = TextWrapping.NoWrap;
            label.Margin = new Thickness(0, 1, 6, 1);
        }

        foreach (var field in grid.Children.OfType<FrameworkElement>())
        {
            if (field is not TextBox and not ComboBox)
            {
                continue;
            }

            // Raises the minimum to at least 2 × 54 = 108 pixels but never lowers a larger
            // existing minimum.
            field.MinWidth = Math.Max(field.MinWidth, 2 * 54);
            field.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
    }

    /// <summary>Restores saved column displayed by the user (width, order, visibility).</summary>
    public static void LoadEntryGridState(DataGrid grid, string storageKey)
    {
        // Any failure while reading or applying the layout is swallowed, so the grid keeps
        // whatever columns it had; a partial apply before the failure is not rolled back.
        try
        {
            var settings = HelpWindowSettingsService.LoadColumnSettings(storageKey);
            // A missing or empty saved layout leaves the grid unchanged.
            if (settings is null || settings.Count == 0)
            {
                return;
            }

            // First pass sets width and visibility; a saved width of zero or less keeps the
            // column's current width, while visibility is always applied.
            foreach (var config in settings)
            {
                // The stored property name is tried before the header, so a column still matches
                // after the user renames its heading.
                var column = FindColumnByStateKeyOrHeader(config.PropertyName)
                    ?? FindColumnByStateKeyOrHeader(config.Header);
                if (column is null)
                {
                    continue;
                }

                if (config.Width > 0)
                {
                    column.Width = new DataGridLength(config.Width, config.WidthUnit);
                }

                column.Visibility = config.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            }

            // Second pass renumbers matched columns 0, 1, 2, … in saved order, so gaps or stale
            // entries in DisplayOrder collapse; for example, saved orders 0, 3 and 7 become 0, 1
            // and 2.
            var displayOrder = 0;
            foreach (var config in settings.OrderBy(static s => s.DisplayOrder))
            {
                var column = FindColumnByStateKeyOrHeader(config.PropertyName)
                    ?? FindColumnByStateKeyOrHeader(config.Header);
                if (column is not null)
                {
                    column.DisplayIndex = displayOrder++;
                }
            }
        }
        catch
        {
            // Keep default columns when saved layout cannot be read.
        }

        return;

        DataGridColumn? FindColumnByStateKeyOrHeader(string? keyOrHeader)
        {
            if (string.IsNullOrWhiteSpace(keyOrHeader))
            {
                return null;
            }

            // Matches either the stamped column key or the header text, ignoring case, and returns
            // the first hit in Columns order.
            return grid.Columns.FirstOrDefault(c =>
                string.Equals(TransactionEntryLineGridColumns.GetColumnKey(c), keyOrHeader, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Header?.ToString(), keyOrHeader, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Saves current column displayed for user-selected entry grids (heading, size, order, visibility).</summary>
    public static void SaveEntryGridState(DataGrid grid, string storageKey)
    {
        try
        {
            // Entries are written in current display order; columns without a stamped key fall
            // back to their header as the stored property name.
            var columns = grid.Columns
                .OrderBy(static c => c.DisplayIndex)
                .Select((column, index) => new DataGridColumnConfig
                {
                    Header = column.Header?.ToString() ?? string.Empty,
                    PropertyName = !string.IsNullOrWhiteSpace(TransactionEntryLineGridColumns.GetColumnKey(column))
                        ? TransactionEntryLineGridColumns.GetColumnKey(column)
                        : column.Header?.ToString() ?? string.Empty,
                    Width = column.Width.IsStar || column.Width.UnitType == DataGridLengthUnitType.Pixel
                        ? column.Width.Value
                        : (column.ActualWidth > 0 ? column.ActualWidth : column.Width.Value),
                    WidthUnit = column.Width.IsStar ? DataGridLengthUnitType.Star : DataGridLengthUnitType.Pixel,
                    DisplayOrder = column.DisplayIndex >= 0 ? column.DisplayIndex : index,
                    IsVisible = column.Visibility == Visibility.Visible,
                })
                .ToList();

            HelpWindowSettingsService.SaveColumnSettings(storageKey, columns);
        }
        catch
        {
            // Best-effort; never block entry grid UI when layout file is locked.
        }
    }

    /// <summary>Restores saved layout, qty formats, and auto-saves changes.</summary>
    public static void ConfigureSimpleEntryGridPersistence(DataGrid grid, string storageKey)
    {
        // Order matters: the layout is restored before the handlers are attached, so loading it
        // cannot trigger saves through them.
        LoadEntryGridState(grid, storageKey);
        QtyDecimalEntryGuard.ApplyQtyFormats(grid);
        AttachEntryGridPersistence(grid, storageKey);
    }

    /// <summary>Persists column width/order after screen initialization.</summary>
    public static void AttachEntryGridPersistence(DataGrid grid, string storageKey)
    {
        // GetOrCreateValue gives the same state object that ConfigureEntryGridLayout and
        // ApplyEntryLineColumns set SuppressSave on, so their suppression also reaches these
        // handlers.
        var state = _gridPersistStates.GetOrCreateValue(grid);
        // HashSet.Add returns false for a key already wired, which makes repeated calls with the
        // same key harmless.
        if (!state.AttachedKeys.Add(storageKey))
        {
            return;
        }

        grid.ColumnReordered += (_, _) =>
        {
            if (!state.SuppressSave)
            {
                SaveEntryGridState(grid, storageKey);
            }
        };
        // On Unload a pending debounce is cancelled and the layout is saved at once, then the
        // width watchers are released so no handlers stay attached to the columns.
        grid.Unloaded += (_, _) =>
        {
            state.WidthSaveTimer?.Stop();
            if (!state.SuppressSave)
            {
                SaveEntryGridState(grid, storageKey);
            }

            DetachColumnWidthWatchers(state);
        };
        // Loaded rebuilds the watchers that Unloaded removed, so a grid reused after being
        // reloaded keeps saving width changes.
        grid.Loaded += (_, _) => AttachColumnWidthWatchers(grid, storageKey, state);

        AttachColumnWidthWatchers(grid, storageKey, state);
        // Adding or removing columns rebinds watchers to the new column set.
        grid.Columns.CollectionChanged += (_, _) => AttachColumnWidthWatchers(grid, storageKey, state);
    }

    private static void AttachColumnWidthWatchers(DataGrid grid, string storageKey, EntryGridPersistState state)
    {
        // Old subscriptions are removed before new ones are added, so each column carries one
        // handler no matter how often this runs.
        foreach (var (column, handler) in state.WidthWatchers)
        {
            DependencyPropertyDescriptor
                .FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn))
                ?.RemoveValueChanged(column, handler);
        }

        state.WidthWatchers.Clear();
        var descriptor = DependencyPropertyDescriptor.FromProperty(
            DataGridColumn.WidthProperty,
            typeof(DataGridColumn));
        if (descriptor is null)
        {
            return;
        }

        foreach (var column in grid.Columns)
        {
            // Width changes go through the debounce rather than saving directly, because dragging
            // a column edge fires many changes in a row.
            EventHandler handler = (_, _) =>
            {
                if (!state.SuppressSave)
                {
                    DebouncedGridSave(grid, storageKey);
                }
            };
            descriptor.AddValueChanged(column, handler);
            state.WidthWatchers.Add((column, handler));
        }
    }

    private static void DetachColumnWidthWatchers(EntryGridPersistState state)
    {
        var descriptor = DependencyPropertyDescriptor.FromProperty(
            DataGridColumn.WidthProperty,
            typeof(DataGridColumn));
        foreach (var (column, handler) in state.WidthWatchers)
        {
            descriptor?.RemoveValueChanged(column, handler);
        }

        state.WidthWatchers.Clear();
    }

    /// <summary>Shared entry-line columns and user layout.</summary>
    /// <param name="storageKey">Per-user layout file name.</param>
    public static void ConfigureEntryItemsGrid(DataGrid grid, string screenKey, string storageKey)
    {
        ApplyEntryLineColumns(grid, screenKey, storageKey);
        AttachEntryGridPersistence(grid, storageKey);
    }

    /// <summary>
    /// Applies canonical line layout, admin settings, and saved user column order without
    /// overwriting the layout with base defaults.
    /// </summary>
    public static void ConfigureEntryGridLayout(
        DataGrid grid,
        string screenKey,
        string storageKey,
        Action applyColumns)
    {
        // Suppression covers both the caller's column setup and the optional user-layout load, and
        // the finally block clears it even when either one throws.
        var state = _gridPersistStates.GetOrCreateValue(grid);
        state.SuppressSave = true;
        try
        {
            applyColumns();
            // The user layout wins only when its file was written after the screen's admin
            // settings; newer admin settings therefore override older user choices.
            if (HelpWindowSettingsService.GetColumnSettingsLastWriteTimeUtc(storageKey) >
                TransactionEntrySettingsService.GetSettingsLastWriteTimeUtc(screenKey))
            {
                LoadEntryGridState(grid, storageKey);
            }
        }
        finally
        {
            state.SuppressSave = false;
        }

        // Handlers are attached after suppression ends, and a repeat call with the same key adds
        // nothing.
        AttachEntryGridPersistence(grid, storageKey);
    }

    private static void DebouncedGridSave(DataGrid grid, string storageKey)
    {
        var state = _gridPersistStates.GetOrCreateValue(grid);
        if (state.SuppressSave)
        {
            return;
        }

        // Each call records the latest key and restarts the timer, so a burst of width changes
        // leads to one save 800 ms after the last change.
        state.PendingStorageKey = storageKey;
        if (state.WidthSaveTimer is null)
        {
            var timer = new DispatcherTimer(DispatcherPriority.Background, grid.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(800),
            };
            timer.Tick += (_, _) =>
            {
                // The timer stops on its first tick, so it works as a one-shot until the next
                // change restarts it.
                timer.Stop();
                // Suppression is checked again at tick time, because a layout apply may have begun
                // during the 800 ms wait.
                if (!state.SuppressSave && state.PendingStorageKey is { } key)
                {
                    SaveEntryGridState(grid, key);
                }
            };
            state.WidthSaveTimer = timer;
        }

        state.WidthSaveTimer.Stop();
        state.WidthSaveTimer.Start();
    }

    /// <summary>Auto-selects a document series from bill edit state.</summary>
    public static void ApplySeriesSelection(ComboBox seriesCombo, int? documentSeriesId, bool isEditMode)
    {
        // Outside edit mode, or when the id is null or zero or less, the combo keeps whatever it
        // already had selected.
        if (isEditMode && documentSeriesId.HasValue && documentSeriesId.Value > 0)
        {
            seriesCombo.SelectedValue = documentSeriesId;
        }
    }

    public static void ApplySeriesEffectHint(TextBlock? status, ComboBox seriesCombo, string defaultText)
    {
        if (status is null)
        {
            return;
        }

        // A null combo or a selection that is not a DocumentSeries leaves only the default text.
        var series = seriesCombo?.SelectedItem as DocumentSeries;
        var hint = series is null ? null : StockOnlySeriesHelper.GetSeriesEffectHint(series);
        // When the series has a hint, it is shown before the default text, with " | " between
        // them.
        status.Text = string.IsNullOrWhiteSpace(hint) ? defaultText : $"{hint} | {defaultText}";
    }

    public static StockOnlyBillScope ResolveStockOnlyBillScope(IDatabaseManager databaseManager, int? seriesId)
    {
        // The active-year context is disposed as soon as the scope has been resolved, so the
        // returned value must not depend on that context staying open.
        using var yearCtx = databaseManager.GetActiveYearContext();
        return StockOnlySeriesHelper.ResolveBillScope(yearCtx, seriesId);
    }

    public static bool TryValidateInvoiceDate(
        TextBox invoiceDateText,
        Func<DateTime, string, bool> ensureInActiveYear,
        out DateTime invoiceDate,
        string fieldName = "Invoice Date")
    {
        // On a parse failure the user is warned, focus returns to the box and false is returned
        // without calling the year check; on success the result is whatever ensureInActiveYear
        // returns.
        if (!DateEntryService.TryParse(invoiceDateText.Text, out invoiceDate, out var invoiceError))
        {
            MessageBox.Show(
                $"Enter a valid {fieldName.ToLowerInvariant()}. Examples: 1006, 100626, 10/06/2026.",
                "Validation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            invoiceDateText.Focus();
            return false;
        }

        invoiceDateText.Text = invoiceError!;
        return ensureInActiveYear(invoiceDate, fieldName);
    }

    public static bool EnsureDateInActiveYear(DateTime date, string fieldName, FinancialYearInfo? activeYear)
    {
        // Without an active financial year, every date is accepted.
        if (activeYear is null)
        {
            return true;
        }

        // The year runs from 1 April of StartYear through 31 March of EndYear, and both ends are
        // included.
        var startDate = new DateTime(activeYear.StartYear, 4, 1);
        var endDate = new DateTime(activeYear.EndYear, 3, 31);
        if (date >= startDate && date <= endDate)
        {
            return true;
        }

        MessageBox.Show(
            $"{fieldName} must fall within financial year {activeYear.DisplayName} ({startDate:dd/MM/yyyy} - {endDate:dd/MM/yyyy}).",
            "Validation",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    public static void UpdateDueDateFromParty(
        TextBox invoiceDateText,
        TextBox dueDateText,
        int partyId,
        Func<MasterDbContext> getMasterContext)
    {
        // A party id of zero or less means no party is chosen, and the due date is left untouched.
        if (partyId <= 0)
        {
            return;
        }

        using var masterCtx = getMasterContext();
        // The master schema is brought up to date before Parties is queried on this context.
        MasterDatabaseSchemaUpgrader.EnsureUpToDate(masterCtx);
        var party = masterCtx.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
        // Zero or negative credit days leave the due date as it is; it is not cleared.
        if (party is null || party.CreditDays <= 0)
        {
            return;
        }

        // An invoice date that cannot be parsed also leaves the due date unchanged.
        if (!DateEntryService.TryParse(invoiceDateText.Text, out var invoiceDate, out _))
        {
            return;
        }

        // For example, 30 credit days put the due date 30 calendar days after the parsed invoice
        // date.
        dueDateText.Text = DateEntryService.ToDisplayString(invoiceDate.AddDays(party.CreditDays));
    }

    /// <summary>Applies Admin Settings line columns to a transaction entry DataGrid.</summary>
    public static void ApplyLineColumnSettings(DataGrid grid, IReadOnlyList<EntryFieldSetting>? columnSettings)
    {
        // Null or empty settings leave the grid as it is and do not replace the remembered
        // settings.
        if (columnSettings is null || columnSettings.Count == 0)
        {
            return;
        }

        // Keys are stamped first so FindColumn can locate columns by key before any header is
        // renamed below.
        TransactionEntryLineGridColumns.StampColumnKeys(grid, columnSettings);

        var matchedColumns = new HashSet<DataGridColumn>();

        foreach (var setting in columnSettings)
        {
            // Key lookup comes first, then a header match on the setting's label; columns that
            // match neither keep their current look and go to the end of the order.
            var column = FindBoundColumnForSetting(setting.Key, setting.Label);
            if (column is null)
            {
                continue;
            }

            TransactionEntryLineGridColumns.SetColumnKey(column, setting.Key);
            matchedColumns.Add(column);
            if (!string.IsNullOrWhiteSpace(setting.Label))
            {
                // A blank label keeps the existing header.
                column.Header = setting.Label;
            }

            column.Visibility = setting.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            if (setting.Width > 0)
            {
                // A setting width is applied as a pixel width; zero or less keeps the current
                // width.
                column.Width = new DataGridLength(setting.Width);
            }

            if (string.Equals(setting.Key, "Given Scheme", StringComparison.OrdinalIgnoreCase)
                || string.Equals(setting.Key, "Claim", StringComparison.OrdinalIgnoreCase))
            {
                // Only these two keys become editable or read-only from TabStop; all other columns
                // keep their own IsReadOnly.
                column.IsReadOnly = !setting.TabStop;
            }
        }

        // Display order is visible columns by TabOrder, then hidden ones by TabOrder, then
        // unmatched columns in their previous order; for example, visible B (tab 1) and A (tab 2),
        // hidden C and an extra X give B=0, A=1, C=2, X=3.
        var visibleColumns = columnSettings
            .Where(static s => s.IsVisible)
            .OrderBy(static s => s.TabOrder)
            .Select(s => FindBoundColumnForSetting(s.Key, s.Label))
            .Where(static c => c is not null)
            .Cast<DataGridColumn>()
            .ToList();
        var hiddenColumns = columnSettings
            .Where(static s => !s.IsVisible)
            .OrderBy(static s => s.TabOrder)
            .Select(s => FindBoundColumnForSetting(s.Key, s.Label))
            .Where(static c => c is not null)
            .Cast<DataGridColumn>()
            .ToList();
        var extraColumns = grid.Columns
            .Where(c => !matchedColumns.Contains(c))
            .OrderBy(static c => c.DisplayIndex)
            .ToList();

        var displayIndex = 0;
        foreach (var column in visibleColumns)
        {
            column.DisplayIndex = displayIndex++;
        }

        foreach (var column in hiddenColumns)
        {
            column.DisplayIndex = displayIndex++;
        }

        foreach (var column in extraColumns)
        {
            column.DisplayIndex = displayIndex++;
        }

        // Stamped again after the headers and order have changed, then the settings are remembered
        // for later key lookups and qty formats are applied to the final columns.
        TransactionEntryLineGridColumns.StampColumnKeys(grid, columnSettings);
        RememberLineSettings(grid, columnSettings);
        QtyDecimalEntryGuard.ApplyQtyFormats(grid);

        DataGridColumn? FindBoundColumnForSetting(string key, string? label)
        {
            // The grid-specific key lookup comes first and falls back to a case-insensitive match
            // of the header against the label.
            return TransactionEntryLineGridColumns.FindColumn(grid, key, columnSettings)
                ?? grid.Columns.FirstOrDefault(c =>
                    string.Equals(c.Header?.ToString(), label, StringComparison.OrdinalIgnoreCase));
        }
    }

    private static void RememberLineSettings(DataGrid grid, IReadOnlyList<EntryFieldSetting> columnSettings)
    {
        // ConditionalWeakTable.Add throws when the key already exists, so the old entry is removed
        // first to allow re-applying settings.
        _lineSettingsByGrid.Remove(grid);
        _lineSettingsByGrid.Add(grid, columnSettings);
    }

    public static IReadOnlyList<EntryFieldSetting>? GetRememberedLineSettings(DataGrid grid)
    {
        // Returns null for a grid that has never had line settings applied.
        return _lineSettingsByGrid.TryGetValue(grid, out var settings) ? settings : null;
    }

    /// <summary>
    /// Restores visible/hidden and column layout for a user-selected grid layout use case.
    /// </summary>
    public static void ApplyEntryLineColumns(
        DataGrid grid,
        string screenKey,
        string? userLayoutStorageKey = null)
    {
        var state = _gridPersistStates.GetOrCreateValue(grid);
        // Suppression keeps column changes from ensuring, applying and loading the layout from
        // being saved back by watchers already attached to this grid.
        state.SuppressSave = true;

        try
        {
            TransactionEntryLineGridColumns.EnsureColumns(grid, screenKey);
            var settings = TransactionEntrySettingsService.GetSettings(screenKey);
            var applicable = TransactionEntryFieldCatalog.GetApplicableLineColumnKeys(screenKey);
            // Only admin line columns that the catalog lists as applicable to this screen are
            // applied; the rest are ignored for this grid.
            var screenLineColumns = settings.LineColumns.Where(c => applicable.Contains(c.Key)).ToList();
            ApplyLineColumnSettings(grid, screenLineColumns);

            // The user layout is loaded only when a storage key is given and its file is newer
            // than the admin settings file.
            if (!string.IsNullOrWhiteSpace(userLayoutStorageKey) &&
                HelpWindowSettingsService.GetColumnSettingsLastWriteTimeUtc(userLayoutStorageKey) >
                TransactionEntrySettingsService.GetSettingsLastWriteTimeUtc(screenKey))
            {
                LoadEntryGridState(grid, userLayoutStorageKey);
                // Keys are stamped again against the screen's columns after the saved layout has
                // moved columns.
                TransactionEntryLineGridColumns.StampColumnKeys(grid, screenLineColumns);
            }
        }
        finally
        {
            state.SuppressSave = false;
        }
    }

    /// <summary>
    /// Rebuilds entry-line columns from the current layout and returns Tab-enabled keys in display order.
    /// </summary>
    public static string[] RebuildEditableLineColumnKeys(
        DataGrid grid,
        string screenKey,
        string? userLayoutStorageKey = null)
    {
        // Without a user storage key, the screen key doubles as the layout storage key.
        var storageKey = string.IsNullOrWhiteSpace(userLayoutStorageKey) ? screenKey : userLayoutStorageKey;
        ApplyEntryLineColumns(grid, screenKey, storageKey);
        AttachEntryGridPersistence(grid, storageKey);
        TransactionEntryItemGridHelpHelper.AttachClickRowTracking(grid);
        var settings = TransactionEntrySettingsService.GetSettings(screenKey);
        // Uses the unfiltered admin line columns, while the grid check below drops keys whose
        // column is hidden or read-only on this grid.
        return GetEditableLineColumnKeys(settings.LineColumns, grid);
    }

    public static string[] GetEditableLineColumnKeys(
        IReadOnlyList<EntryFieldSetting> columnSettings,
        DataGrid? grid = null)
    {
        // Keys must be visible, be Tab stops and belong to the catalog's editable set; they come
        // out in TabOrder and are then filtered against the grid when one is given.
        return columnSettings
            .Where(static s => s.IsVisible && s.TabStop && TransactionEntryFieldCatalog.EditableLineColumnKeys.Contains(s.Key))
            .OrderBy(static s => s.TabOrder)
            .Select(static s => s.Key)
            .Where(key => IsEditableOnGrid(grid, key))
            .ToArray();
    }

    private static bool IsEditableOnGrid(DataGrid? grid, string key)
    {
        // With no grid, or when the key has no column on the grid, the key is kept, so the result
        // then rests on settings alone.
        if (grid is null)
        {
            return true;
        }

        var rememberedSettings = GetRememberedLineSettings(grid);
        var column = TransactionEntryLineGridColumns.FindColumn(grid, key, rememberedSettings);
        if (column is null)
        {
            return true;
        }

        // The live grid state wins over settings, so a column hidden by the user layout or made
        // read-only drops out of Tab navigation.
        return column.Visibility == Visibility.Visible && !column.IsReadOnly;
    }

    /// <summary>Display index within Enter-bound editable columns, falling back to grid order if missing.</summary>
    public static int IndexOfEditableColumn(
        DataGrid grid,
        string[] editableKeys,
        DataGridColumn? column)
    {
        // Returns -1 when there is no column or no editable keys, and also when none of the
        // fallbacks below finds the column.
        if (column is null || editableKeys.Length == 0)
        {
            return -1;
        }

        var settings = GetRememberedLineSettings(grid);
        // First try: resolve the column's own key and find it in the list, ignoring case.
        var currentKey = TransactionEntryLineGridColumns.ResolveColumnKey(column, settings);
        var index = Array.FindIndex(
            editableKeys,
            key => key.Equals(currentKey, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            return index;
        }

        // Second try: resolve each editable key to a column and compare by reference, which covers
        // columns whose stamped key differs from the list entry.
        for (var i = 0; i < editableKeys.Length; i++)
        {
            var boundColumn = TransactionEntryLineGridColumns.FindColumn(grid, editableKeys[i], settings);
            if (ReferenceEquals(boundColumn, column))
            {
                return i;
            }
        }

        // Last resort: the column's position among the resolvable editable columns sorted by
        // DisplayIndex, which can differ from its place in editableKeys.
        return editableKeys
            .Select(key => TransactionEntryLineGridColumns.FindColumn(grid, key, settings))
            .Where(static c => c is not null)
            .Cast<DataGridColumn>()
            .OrderBy(static c => c.DisplayIndex)
            .ToList()
            .FindIndex(c => ReferenceEquals(c, column));
    }

    /// <summary>Editable line columns in display order (Tab navigation).</summary>
    [Obsolete("Use GetEditableLineColumnKeys; headings can be renamed by the user.")]
    public static string[] GetEditableLineColumnHeaders(IReadOnlyList<EntryFieldSetting> columnSettings) =>
        GetEditableLineColumnKeys(columnSettings);

    public static void ApplyLineContextBar(
        TextBlock itemText,
        TextBlock packText,
        TextBlock companyText,
        TextBlock schemeText,
        TextBlock scopeText,
        TextBlock itemClosingText,
        TextBlock batchClosingText,
        EntryLineSummarySnapshot snapshot,
        string? productName = null,
        string? pack = null,
        string? schemeDisplay = null,
        string? division = null,
        string? itemClosingDisplay = null,
        string? batchClosingDisplay = null)
    {
        // In bill scope all six detail texts are cleared and only the scope label is set.
        scopeText.Text = snapshot.IsLineScope ? "Line Item" : "Bill Total";
        if (snapshot.IsLineScope)
        {
            itemText.Text = productName ?? string.Empty;
            packText.Text = pack ?? string.Empty;
            // A given division takes the place of the snapshot's company, and a blank scheme
            // display falls back to the snapshot's scheme.
            companyText.Text = division ?? snapshot.Company;
            schemeText.Text = !string.IsNullOrWhiteSpace(schemeDisplay) ? schemeDisplay! : snapshot.Scheme;
            // Missing closing values show "0" for the item and "—" for the batch.
            itemClosingText.Text = itemClosingDisplay ?? "0";
            batchClosingText.Text = batchClosingDisplay ?? "—";
        }
        else
        {
            itemText.Text = string.Empty;
            packText.Text = string.Empty;
            companyText.Text = string.Empty;
            schemeText.Text = string.Empty;
            itemClosingText.Text = string.Empty;
            batchClosingText.Text = string.Empty;
        }
    }

    public static void ApplySalesLineContextBar(
        TextBlock productText,
        TextBlock lastFreeText,
        TextBlock freeStockText,
        TextBlock schemeText,
        TextBlock scopeText,
        TextBlock itemClosingText,
        TextBlock batchClosingText,
        EntryLineSummarySnapshot snapshot,
        string? productLine = null,
        string? lastFreeDisplay = null,
        string? freeStockDisplay = null,
        string? schemeDisplay = null,
        string? itemClosingDisplay = null,
        string? batchClosingDisplay = null)
    {
        // Same scope handling as ApplyLineContextBar; missing values show "—" for last free and
        // batch closing and "0" for free stock and item closing.
        scopeText.Text = snapshot.IsLineScope ? "Line Item" : "Bill Total";
        if (snapshot.IsLineScope)
        {
            productText.Text = productLine ?? string.Empty;
            lastFreeText.Text = lastFreeDisplay ?? "—";
            freeStockText.Text = freeStockDisplay ?? "0";
            schemeText.Text = !string.IsNullOrWhiteSpace(schemeDisplay) ? schemeDisplay! : snapshot.Scheme;
            itemClosingText.Text = itemClosingDisplay ?? "0";
            batchClosingText.Text = batchClosingDisplay ?? "—";
        }
        else
        {
            productText.Text = string.Empty;
            lastFreeText.Text = string.Empty;
            freeStockText.Text = string.Empty;
            schemeText.Text = string.Empty;
            itemClosingText.Text = string.Empty;
            batchClosingText.Text = string.Empty;
        }
    }

    public static void ApplyFooterSummaryPanel(
        TextBox companyText,
        TextBox mrpText,
        TextBox ptrText,
        TextBox ptsText,
        TextBox eprText,
        TextBox nprText,
        TextBox schemeText,
        TextBox disc1Text,
        TextBox disc2Text,
        TextBox discAmtText,
        TextBox marginText,
        TextBox cgstText,
        TextBox sgstText,
        TextBox igstText,
        EntryLineSummarySnapshot snapshot)
    {
        // Company, MRP and the four rates are shown only in line scope, while discounts, margin
        // and taxes are always filled and the scheme box is always cleared.
        companyText.Text = snapshot.IsLineScope ? snapshot.Company : string.Empty;
        mrpText.Text = snapshot.IsLineScope ? snapshot.Mrp.ToString("N2") : string.Empty;
        // Rates use RateDecimalPolicy formatting, while MRP and the amounts use the fixed N2
        // format.
        ptrText.Text = snapshot.IsLineScope ? RateDecimalPolicy.Format(snapshot.Ptr) : string.Empty;
        ptsText.Text = snapshot.IsLineScope ? RateDecimalPolicy.Format(snapshot.Pts) : string.Empty;
        eprText.Text = snapshot.IsLineScope ? RateDecimalPolicy.Format(snapshot.Epr) : string.Empty;
        nprText.Text = snapshot.IsLineScope ? RateDecimalPolicy.Format(snapshot.Npr) : string.Empty;
        schemeText.Text = string.Empty;
        disc1Text.Text = snapshot.Disc1Amt.ToString("N2");
        disc2Text.Text = snapshot.Disc2Amt.ToString("N2");
        discAmtText.Text = snapshot.DiscAmt.ToString("N2");
        marginText.Text = snapshot.MarginSummaryText;
        cgstText.Text = snapshot.Cgst.ToString("N2");
        sgstText.Text = snapshot.Sgst.ToString("N2");
        igstText.Text = snapshot.Igst.ToString("N2");
    }

    /// <summary>Applies admin-configured Tab order and Tab stops to entry fields.</summary>
    public static void ApplyTabIndex(
        IReadOnlyDictionary<string, FrameworkElement> fields,
        IReadOnlyList<EntryFieldSetting> settings)
    {
        // Ordering by TabOrder does not change the result, since each TabIndex comes only from the
        // setting's own TabOrder.
        foreach (var setting in settings.OrderBy(static s => s.TabOrder))
        {
            if (!fields.TryGetValue(setting.Key, out var element))
            {
                continue;
            }

            // Tab indexes are spaced by 10, so TabOrder 3 becomes 30, which leaves gaps for
            // elements placed in between; the index is set even on non-Control elements and hidden
            // fields.
            KeyboardNavigation.SetTabIndex(element, setting.TabOrder * 10);
            if (element is Control control)
            {
                var allowTab = setting.IsVisible && setting.TabStop;
                // Read-only text boxes and non-focusable elements are never Tab stops, whatever
                // the settings say.
                if (element is TextBox { IsReadOnly: true } || !element.Focusable)
                {
                    allowTab = false;
                }

                control.IsTabStop = allowTab;
            }
        }
    }

    /// <summary>Levy grid visibility and explicit footer Tab stop.</summary>
    public static void ApplyLevyGridSettings(DataGrid levyGrid, IReadOnlyList<EntryFieldSetting> footerFields)
    {
        // The key match here is exact and case-sensitive.
        var levySetting = footerFields.FirstOrDefault(f => f.Key == "LevyGrid");
        // Without a LevyGrid setting, the grid is visible and a Tab stop at TabOrder 50, which
        // gives TabIndex 500.
        var visible = levySetting?.IsVisible ?? true;
        levyGrid.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        var tabStop = levySetting?.TabStop ?? true;
        levyGrid.IsTabStop = tabStop && visible;
        // A hidden levy grid is also made non-focusable, so it cannot take focus while collapsed.
        levyGrid.Focusable = visible;
        if (tabStop && visible)
        {
            KeyboardNavigation.SetTabIndex(levyGrid, (levySetting?.TabOrder ?? 50) * 10);
        }
    }

    /// <summary>Cancels any edit and clears grid cell and row selection.</summary>
    public static void ClearEntryGridSelection(DataGrid grid)
    {
        // Each step has its own guard, so a failure in one still lets the others run.
        try
        {
            grid.CancelEdit();
        }
        catch
        {
            // Ignore if no active edit.
        }

        try
        {
            grid.SelectedCells.Clear();
        }
        catch
        {
            // Ignore if selection cannot be cleared.
        }

        try
        {
            grid.UnselectAll();
        }
        catch
        {
            // Ignore if selection cannot be cleared.
        }
    }

    public static bool IsKeyboardFocusInGrid(DataGrid grid)
    {
        if (grid.IsKeyboardFocusWithin)
        {
            return true;
        }

        // Fallback for focus that IsKeyboardFocusWithin did not report: walks the visual parents
        // of the focused element up to the grid; a focused element that is not a DependencyObject
        // yields false.
        DependencyObject? current = Keyboard.FocusedElement as DependencyObject;
        while (current is not null)
        {
            if (ReferenceEquals(current, grid))
            {
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>Selects a grid row and focuses a named editable or read-only cell.</summary>
    public static void FocusDataGridCell(DataGrid grid, int rowIndex, string columnKeyOrHeader, Action<int>? rememberRow = null)
    {
        // An out-of-range row is ignored before rememberRow is called, so the callback receives
        // only valid indexes.
        if (rowIndex < 0 || rowIndex >= grid.Items.Count)
        {
            return;
        }

        rememberRow?.Invoke(rowIndex);

        var settings = GetRememberedLineSettings(grid);
        // The key is tried first and then the header text, ignoring case; if neither matches a
        // column, nothing is selected.
        var column = TransactionEntryLineGridColumns.FindColumn(grid, columnKeyOrHeader, settings)
                     ?? grid.Columns.FirstOrDefault(c =>
                         c.Header?.ToString()?.Equals(columnKeyOrHeader, StringComparison.OrdinalIgnoreCase) == true);
        if (column is null)
        {
            return;
        }

        // The synchronous select and scroll bring the row into view so its container can be
        // realized before the deferred step looks for the cell.
        var item = grid.Items[rowIndex];
        grid.SelectedItem = item;
        grid.CurrentCell = new DataGridCellInfo(item, column);
        grid.ScrollIntoView(item, column);
        grid.UpdateLayout();

        // Deferred at Input priority so pending layout and container generation can finish; the
        // row index is checked again because items may have changed in the meantime.
        grid.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                if (rowIndex < 0 || rowIndex >= grid.Items.Count)
                {
                    return;
                }

                item = grid.Items[rowIndex];
                grid.SelectedItem = item;
                grid.CurrentCell = new DataGridCellInfo(item, column);
                grid.ScrollIntoView(item, column);
                grid.UpdateLayout();

                // A virtualized row may not exist until another layout pass, so one retry is made
                // before falling back to focusing the grid itself.
                var row = grid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;
                if (row is null)
                {
                    grid.UpdateLayout();
                    row = grid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;
                }

                if (row is null)
                {
                    grid.Focus();
                    return;
                }

                row.ApplyTemplate();
                var cell = GetDataGridCell(grid, row, column);
                if (cell is null)
                {
                    grid.UpdateLayout();
                    cell = GetDataGridCell(grid, row, column);
                }

                if (cell is null)
                {
                    grid.Focus();
                    Keyboard.Focus(grid);
                    return;
                }

                cell.Focus();
                Keyboard.Focus(cell);

                // Read-only cells receive focus only; edit mode is started only when both the grid
                // and the column allow editing.
                if (grid.IsReadOnly || column.IsReadOnly)
                {
                    return;
                }

                if (!grid.BeginEdit())
                {
                    return;
                }

                // The first TextBox, DatePicker or ComboBox found inside the cell, in that order
                // of preference, gets keyboard focus, and a TextBox also has its text selected for
                // overwrite.
                if (FindVisualChild<TextBox>(cell) is { } textBox)
                {
                    textBox.Focus();
                    Keyboard.Focus(textBox);
                    textBox.SelectAll();
                    return;
                }

                if (FindVisualChild<DatePicker>(cell) is { } datePicker)
                {
                    datePicker.Focus();
                    Keyboard.Focus(datePicker);
                    return;
                }

                if (FindVisualChild<ComboBox>(cell) is { } combo)
                {
                    combo.Focus();
                    Keyboard.Focus(combo);
                }
            }
            catch
            {
                // Focus restore must not fail the edit flow.
            }
        }), DispatcherPriority.Input);
    }

    public static void RestoreGridSelectedRowFocus(DataGrid grid)
    {
        // With no selection, focus goes to the first row.
        var requestedIndex = grid.SelectedIndex >= 0 ? grid.SelectedIndex : 0;
        RestoreGridRowFocus(grid, requestedIndex);
    }

    public static void RestoreGridRowFocus(DataGrid grid, int rowIndex)
    {
        grid.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // An empty grid only gets focus for itself.
                if (grid.Items.Count == 0)
                {
                    grid.Focus();
                    return;
                }

                // Out-of-range indexes are clamped; with 5 items, index 9 becomes 4 and -1 becomes
                // 0.
                var clampedIndex = Math.Clamp(rowIndex, 0, grid.Items.Count - 1);
                var item = grid.Items[clampedIndex];
                grid.SelectedItem = item;
                grid.ScrollIntoView(item);
                grid.Focus();

                // The row gets focus only when its container is already generated; otherwise focus
                // stays on the grid.
                if (grid.ItemContainerGenerator.ContainerFromIndex(clampedIndex) is DataGridRow row)
                {
                    row.Focus();
                }
            }
            catch
            {
                // Focus restore must not affect save or correction flow when the grid is gone.
            }
        }), DispatcherPriority.Input);
    }

    private static DataGridCell? GetDataGridCell(DataGrid grid, DataGridRow row, DataGridColumn column)
    {
        try
        {
            // GetCellContent works when the cell is realized; its visual parent is the
            // DataGridCell.
            if (column.GetCellContent(row)?.Parent is DataGridCell cell)
            {
                return cell;
            }
        }
        catch
        {
            // Virtualized cell content is not ready yet.
        }

        var presenter = FindVisualChild<DataGridCellsPresenter>(row);
        if (presenter is null)
        {
            return null;
        }

        // The cells presenter is indexed by the column's position in Columns, not by its
        // DisplayIndex.
        var index = grid.Columns.IndexOf(column);
        return index >= 0 ? presenter.ItemContainerGenerator.ContainerFromIndex(index) as DataGridCell : null;
    }

    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first search: each child is tested and then its whole subtree before the next
        // sibling, so the first match in tree order is returned.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }

            var nested = FindVisualChild<T>(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }
}
