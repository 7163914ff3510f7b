/*
 * Lets the user pick a date range for a transaction list, either as a named preset or as custom
 * From/To dates, and keeps the choice under a per-list storage key through
 * TransactionListDateFilterService. InitializeFilter reloads the stored settings and fills the
 * combo and text boxes while _suppressEvents is set, so the handlers do not treat that filling as
 * a user change. Each accepted user change saves the settings, refreshes the range hint and raises
 * FilterChanged. The range itself is resolved by the service, with a database manager that is
 * looked up lazily.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Controls;

public partial class TransactionListDateFilterBar : UserControl
{
    /// <summary>
    /// Settings are loaded and saved under this key, so each list keeps its own filter.
    /// </summary>
    private readonly string _listStorageKey;
    /// <summary>
    /// Set while code writes to the combo or the date boxes, so SelectionChanged and LostFocus
    /// neither save nor notify.
    /// </summary>
    private bool _suppressEvents;
    /// <summary>
    /// Filled on first use in GetDateRange and left null if the lookup fails. The preset handler
    /// passes whatever value is cached at that point.
    /// </summary>
    private IDatabaseManager? _databaseManager;
    private TransactionListDateFilterSettings _settings = new();

    public event EventHandler? FilterChanged;

    public TransactionListDateFilterBar(string listStorageKey)
    {
        _listStorageKey = listStorageKey;
        InitializeComponent();
        // The date input helpers are attached before InitializeFilter writes the initial text.
        TransactionFieldInputHelper.AttachDateField(FromDateText);
        TransactionFieldInputHelper.AttachDateField(ToDateText);
        InitializeFilter();
    }

    public string SelectedPresetLabel =>
        TransactionListDateFilterService.GetPresetLabel(_settings.Preset);

    /// <summary>
    /// Runs initialization again only while the preset list is still unpopulated.
    /// </summary>
    public void EnsureInitialized()
    {
        if (PresetCombo.ItemsSource == null)
            InitializeFilter();
    }

    public void RefreshDateRange() => UpdateRangeHint();

    /// <summary>
    /// Widens the filter so it covers a saved document's dates. If the current range spans days 10
    /// to 20 and the saved range spans days 8 to 15, the filter becomes Custom with days 8 to 20.
    /// It is then saved, redisplayed and announced.
    /// </summary>
    public void IncludeSavedDateRange(DateTime from, DateTime to)
    {
        var (presetFrom, presetTo) = GetDateRange();
        if (from.Date >= presetFrom && to.Date <= presetTo)
            return;

        _settings.Preset = TransactionListDateFilterPreset.Custom;
        _settings.CustomFrom = from.Date < presetFrom ? from.Date : presetFrom;
        _settings.CustomTo = to.Date > presetTo ? to.Date : presetTo;
        TransactionListDateFilterService.SaveSettings(_listStorageKey, _settings);
        InitializeFilter();
        FilterChanged?.Invoke(this, EventArgs.Empty);
    }

    public (DateTime From, DateTime To) GetDateRange()
    {
        try
        {
            // A failed lookup is swallowed, so ResolveDateRange receives null.
            _databaseManager ??= App.Services
                .GetRequiredService<IDatabaseManager>();
        }
        catch { _databaseManager = null; }

        return TransactionListDateFilterService.ResolveDateRange(_settings, _databaseManager);
    }

    private void InitializeFilter()
    {
        _suppressEvents = true;
        try
        {
            // Stored settings replace any in-memory state.
            _settings = TransactionListDateFilterService.LoadSettings(_listStorageKey);

            PresetCombo.ItemsSource = TransactionListDateFilterService.PresetOrder
                .Select(p => new PresetItem(p, TransactionListDateFilterService.GetPresetLabel(p)))
                .ToList();
            PresetCombo.DisplayMemberPath = nameof(PresetItem.Label);
            PresetCombo.SelectedValuePath = nameof(PresetItem.Preset);

            var match = PresetCombo.ItemsSource.Cast<PresetItem>()
                .FirstOrDefault(i => i.Preset == _settings.Preset);
            // This fallback changes only the combo selection; _settings.Preset keeps its loaded
            // value until the user picks a preset.
            if (match == null)
            {
                // Bắt đầu từ Last 10 Days cho mọi list — không cần nhập ngày mỗi lần mở.
                match = PresetCombo.ItemsSource.Cast<PresetItem>()
                    .First(i => i.Preset == TransactionListDateFilterPreset.Last10Days);
            }
            PresetCombo.SelectedItem = match;

            var (from, to) = GetDateRange();
            // Stored custom bounds take priority over the resolved range when filling the boxes.
            FromDateText.Text = DateEntryService.ToDisplayString(_settings.CustomFrom?.Date ?? from);
            ToDateText.Text = DateEntryService.ToDisplayString(_settings.CustomTo?.Date ?? to);
            UpdateCustomVisibility();
            UpdateRangeHint();
        }
        finally
        {
            // The finally block clears suppression even if one of the steps throws.
            _suppressEvents = false;
        }
    }

    private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents || PresetCombo.SelectedItem is not PresetItem item) return;
        _settings.Preset = item.Preset;

        if (_settings.Preset == TransactionListDateFilterPreset.Custom)
        {
            var (presetFrom, presetTo) = TransactionListDateFilterService.ResolveDateRange(
                _settings, _databaseManager);
            // Only missing custom bounds are seeded; bounds the user entered earlier are kept.
            _settings.CustomFrom ??= presetFrom;
            _settings.CustomTo ??= presetTo;
            _suppressEvents = true;
            FromDateText.Text = DateEntryService.ToDisplayString(_settings.CustomFrom);
            ToDateText.Text = DateEntryService.ToDisplayString(_settings.CustomTo);
            _suppressEvents = false;
        }

        UpdateCustomVisibility();
        SaveAndNotify();
    }

    /// <summary>
    /// Acts only in Custom mode. Each box is parsed on its own, and the normalized text is written
    /// back. A bound is updated only when its parsed date differs from the stored one, and saving
    /// happens only if one of them changed.
    /// </summary>
    private void CustomDate_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents || _settings.Preset != TransactionListDateFilterPreset.Custom)
            return;

        var changed = false;
        if (DateEntryService.TryParseOptional(FromDateText.Text, out var from, out var fromNorm))
        {
            if (!string.IsNullOrEmpty(fromNorm))
                FromDateText.Text = fromNorm;
            if (from.HasValue && from.Value.Date != _settings.CustomFrom)
            {
                _settings.CustomFrom = from.Value.Date;
                changed = true;
            }
        }
        if (DateEntryService.TryParseOptional(ToDateText.Text, out var to, out var toNorm))
        {
            if (!string.IsNullOrEmpty(toNorm))
                ToDateText.Text = toNorm;
            if (to.HasValue && to.Value.Date != _settings.CustomTo)
            {
                _settings.CustomTo = to.Value.Date;
                changed = true;
            }
        }

        if (changed)
            SaveAndNotify();
    }

    private void UpdateCustomVisibility()
    {
        CustomPanel.Visibility = _settings.Preset == TransactionListDateFilterPreset.Custom
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void UpdateRangeHint()
    {
        var (from, to) = GetDateRange();
        // The "/" in this format string is replaced by the current culture's date separator.
        RangeHintText.Text = $"({from:dd/MM/yyyy} – {to:dd/MM/yyyy})";
    }

    private void SaveAndNotify()
    {
        // The settings are saved before the hint is refreshed and listeners are told.
        TransactionListDateFilterService.SaveSettings(_listStorageKey, _settings);
        UpdateRangeHint();
        FilterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Combo entry that pairs a preset with its label, bound through DisplayMemberPath and
    /// SelectedValuePath.
    /// </summary>
    private sealed class PresetItem
    {
        public PresetItem(TransactionListDateFilterPreset preset, string label)
        {
            Preset = preset;
            Label = label;
        }

        public TransactionListDateFilterPreset Preset { get; }
        public string Label { get; }
    }
}
