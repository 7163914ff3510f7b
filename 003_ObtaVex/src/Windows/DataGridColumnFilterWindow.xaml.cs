/*
 * Shows a dialog where the user picks which distinct values of one column a filter keeps. The
 * constructor builds one tickable option per distinct value, with blanks first. After the dialog
 * closes with a true result, the caller reads ClearFilterRequested and SelectedValues. The search
 * box only narrows what the default collection view shows, and each selection change refreshes the
 * "n of m" summary. An empty SelectedValues means no restriction, either from clearing or from
 * ticking every value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Wraps one distinct value with a tick state that raises change notification, so the list and
    /// summary stay in step.
    /// </summary>
    public sealed class ColumnFilterValueOption : INotifyPropertyChanged
    {
        private bool _isSelected;

        public ColumnFilterValueOption(string value, bool isSelected)
        {
            Value = value;
            _isSelected = isSelected;
        }

        public string Value { get; }
        /// <summary>
        /// Empty values are shown as "(Blanks)", but Value itself stays empty.
        /// </summary>
        public string DisplayText => string.IsNullOrEmpty(Value) ? "(Blanks)" : Value;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skips notification when the value is unchanged, so re-setting it does not
                // recount the summary.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public partial class DataGridColumnFilterWindow : Window
    {
        private readonly ObservableCollection<ColumnFilterValueOption> _options;
        private readonly ICollectionView _optionsView;

        public bool ClearFilterRequested { get; private set; }
        public IReadOnlyList<string> SelectedValues { get; private set; } = Array.Empty<string>();

        public DataGridColumnFilterWindow(string columnHeader, IEnumerable<string> availableValues, IEnumerable<string>? selectedValues)
        {
            InitializeComponent();

            HeadingText.Text = $"Filter: {columnHeader}";
            Title = $"Filter {columnHeader}";

            // Null values become empty and duplicates that differ only in case collapse into one.
            // Blanks sort first, then the rest in culture order ignoring case.
            var orderedValues = availableValues
                .Select(value => value ?? string.Empty)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(value => string.IsNullOrEmpty(value) ? 0 : 1)
                .ThenBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            var selected = selectedValues != null
                ? new HashSet<string>(selectedValues, StringComparer.OrdinalIgnoreCase)
                : null;
            // A null or empty prior selection means every option starts ticked.
            var selectAll = selected == null || selected.Count == 0;

            _options = new ObservableCollection<ColumnFilterValueOption>(
                orderedValues.Select(value =>
                {
                    // selected is non-null whenever selectAll is false, so the null-forgiving
                    // access is only reached then.
                    var option = new ColumnFilterValueOption(value, selectAll || selected!.Contains(value));
                    option.PropertyChanged += Option_PropertyChanged;
                    return option;
                }));

            ValuesList.ItemsSource = _options;
            // This is the view ValuesList displays, so filtering it hides items without removing
            // them from _options.
            _optionsView = CollectionViewSource.GetDefaultView(_options);
            UpdateSelectionSummary();

            Loaded += (_, _) =>
            {
                ValueSearchBox.Focus();
                Keyboard.Focus(ValueSearchBox);
            };
        }

        private void ValueSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var search = ValueSearchBox.Text?.Trim() ?? string.Empty;
            // Rebuilds the filter on every text change. A whitespace-only search shows everything;
            // otherwise it matches anywhere in the displayed text, ignoring case, so typing
            // "blank" finds the empty entry.
            _optionsView.Filter = item =>
                item is ColumnFilterValueOption option &&
                (string.IsNullOrWhiteSpace(search) || option.DisplayText.Contains(search, StringComparison.OrdinalIgnoreCase));
            _optionsView.Refresh();
        }

        private void SelectVisible_Click(object sender, RoutedEventArgs e)
        {
            // Only options that pass the current search get ticked; hidden ones keep their state.
            foreach (ColumnFilterValueOption option in _optionsView.Cast<ColumnFilterValueOption>())
            {
                option.IsSelected = true;
            }
        }

        private void ClearSelection_Click(object sender, RoutedEventArgs e)
        {
            // Unlike select, clearing unticks every option, including those hidden by the search.
            foreach (var option in _options)
            {
                option.IsSelected = false;
            }
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            ClearFilterRequested = true;
            SelectedValues = Array.Empty<string>();
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            var selected = _options
                .Where(option => option.IsSelected)
                .Select(option => option.Value)
                .ToList();

            // An empty selection is refused because an empty SelectedValues already stands for all
            // values.
            if (selected.Count == 0)
            {
                MessageBox.Show("Select at least one value, or use 'Clear this filter'.", "Column Filter",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Ticking everything is reported as an empty list, the same as no filter; e.g. 5 of 5
            // ticked returns empty.
            SelectedValues = selected.Count == _options.Count ? Array.Empty<string>() : selected;
            DialogResult = true;
        }

        private void Option_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ColumnFilterValueOption.IsSelected))
            {
                UpdateSelectionSummary();
            }
        }

        private void UpdateSelectionSummary()
        {
            // Counts across all options, not only those matching the search.
            var selectedCount = _options.Count(option => option.IsSelected);
            SelectionSummaryText.Text = $"{selectedCount} of {_options.Count}";
        }
    }
}
