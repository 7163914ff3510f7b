/*
 * Edits one payroll month's attendance as a grid of employees by days, with one tick box per day
 * of the month. LoadScreen lists the months from PayrollService and picks one. ShowMonth turns
 * that month's stored lines into AttendanceGridRow objects, and BuildColumns rebuilds the day
 * columns from the shown year, month and holiday mask, which these methods and the click handlers
 * share as fields. Mouse clicks, keyboard toggles and holiday header clicks change ticks, and each
 * one sets _dirty and refreshes the status line. SaveSheet writes the rows back as present masks,
 * and switching months or closing first offers to save unsaved changes.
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
using System.Windows.Media;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class AttendanceEditControl : UserControl
{
    private readonly PayrollService _payroll;
    private readonly int? _openYear;
    private readonly int? _openMonth;
    /// <summary>
    /// Called with the year and month after each successful save.
    /// </summary>
    private readonly Action<int, int> _onSaved;

    /// <summary>
    /// Booked holidays of the shown month, read and written only through
    /// AttendanceCalculator.HasDay and SetDay; Sundays are never stored here, since they are worked
    /// out from the date.
    /// </summary>
    private int _holidayMask;
    /// <summary>
    /// Zero until a month has been shown, so BuildColumns, SaveSheet and UpdateStatus test it
    /// before using the month.
    /// </summary>
    private int _shownYear;
    private int _shownMonth;
    /// <summary>
    /// While true, MonthCombo_SelectionChanged ignores selection changes made in code, such as
    /// filling the combo or putting back the shown month.
    /// </summary>
    private bool _suppress;
    private bool _dirty;
    private bool _saved;
    private bool _loaded;

    /// <summary>
    /// Frozen brushes are immutable, so one static instance can be shared by every control and
    /// column.
    /// </summary>
    private static readonly SolidColorBrush HolidayBrush = CreateFrozen(253, 232, 200);
    private static readonly SolidColorBrush HolidayCellBrush = CreateFrozen(255, 246, 232);

    private readonly ObservableCollection<AttendanceGridRow> _rows = new();
    private IReadOnlyList<PayrollMonthChoice> _months = Array.Empty<PayrollMonthChoice>();
    private readonly AttendanceSpanConverter _spanConverter = new();

    public AttendanceEditControl(PayrollService payroll, int? year = null, int? month = null, Action<int, int> onSaved = null)
    {
        InitializeComponent();
        _payroll = payroll;
        _openYear = year;
        _openMonth = month;
        _onSaved = onSaved;

        NavigationService.AttachNavigationHandler(MonthCombo);
        SheetGrid.ItemsSource = _rows;
        Loaded += (_, _) => LoadScreen();
    }

    private void LoadScreen()
    {
        // Loaded fires again each time the control re-enters the visual tree; without this guard
        // each time would reload the months and throw away unsaved ticks.
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        try
        {
            _months = _payroll.ListMonths();
            // Set before ItemsSource and SelectedItem so those assignments don't trigger ShowMonth
            // through the selection handler; the month is shown explicitly below.
            _suppress = true;
            MonthCombo.ItemsSource = _months;

            var today = DateTime.Today;
            PayrollMonthChoice? choice;
            if (_openYear is int wantedYear && _openMonth is int wantedMonth)
            {
                // A requested month that is not in the list gives null, so nothing is shown and
                // the grid keeps only its empty fixed columns.
                choice = _months.FirstOrDefault(m => m.Year == wantedYear && m.Month == wantedMonth);
            }
            else
            {
                // the current month when the run exists, otherwise the latest run
                choice = _months.FirstOrDefault(m => m.Year == today.Year && m.Month == today.Month)
                    ?? _months.LastOrDefault();
            }

            MonthCombo.SelectedItem = choice;
            _suppress = false;
            if (choice is not null)
            {
                ShowMonth(choice);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Attendance", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void MonthCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reselecting the month already shown does nothing; this also absorbs the reverts done
        // below.
        if (_suppress || MonthCombo.SelectedItem is not PayrollMonthChoice choice
            || (choice.Year == _shownYear && choice.Month == _shownMonth))
        {
            return;
        }

        // AskSaveOrDiscard returns false on Cancel or on a failed save; the combo then goes back
        // to the shown month so the selection matches the grid.
        if (_dirty && !AskSaveOrDiscard())
        {
            _suppress = true;
            MonthCombo.SelectedItem = _months.FirstOrDefault(m => m.Year == _shownYear && m.Month == _shownMonth);
            _suppress = false;
            return;
        }

        try
        {
            ShowMonth(choice);
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Attendance", MessageBoxButton.OK, MessageBoxImage.Error);
            // ShowMonth reads from storage before touching any field, so after a failed load the
            // grid still holds the old month and only the combo needs putting back.
            _suppress = true;
            MonthCombo.SelectedItem = _months.FirstOrDefault(m => m.Year == _shownYear && m.Month == _shownMonth);
            _suppress = false;
        }
    }

    private void DayBox_Click(object sender, RoutedEventArgs e)
    {
        // Raised for keyboard toggles; the binding has already written the tick into Days.
        if (sender is CheckBox { DataContext: AttendanceGridRow row })
        {
            row.RefreshSummary();
            _dirty = true;
            UpdateStatus();
        }
    }

    private void ShowMonth(PayrollMonthChoice month)
    {
        // Loaded first so that an exception leaves the shown month and its rows untouched.
        var draft = _payroll.LoadAttendance(month.Year, month.Month);
        _shownYear = month.Year;
        _shownMonth = month.Month;
        _holidayMask = draft.HolidayMask;
        _saved = draft.IsSaved;

        _rows.Clear();
        var daysInMonth = DateTime.DaysInMonth(month.Year, month.Month);
        foreach (var line in draft.Lines)
        {
            var row = new AttendanceGridRow
            {
                EmployeeId = line.EmployeeId,
                EmployeeCode = line.EmployeeCode,
                EmployeeName = line.EmployeeName,
                JoinDate = line.JoinDate,
                LeftDate = line.LeftDate,
                Year = month.Year,
                Month = month.Month,
                HolidayMask = draft.HolidayMask
            };
            for (var day = 1; day <= daysInMonth; day++)
            {
                // A stored tick counts only when the employee was employed on that day; ticks
                // outside that span come up unticked.
                row.Days[day - 1] = row.CanMark(day) && AttendanceCalculator.HasDay(line.PresentMask, day);
            }

            _rows.Add(row);
        }

        // A freshly loaded month has no unsaved changes, whatever is stored.
        _dirty = false;
        // Columns depend on the month length and holiday mask, so they are rebuilt for every
        // month.
        BuildColumns();
        UpdateStatus();
    }

    private void BuildColumns()
    {
        SheetGrid.Columns.Clear();

        SheetGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Code",
            Binding = new Binding(nameof(AttendanceGridRow.EmployeeCode)),
            IsReadOnly = true,
            Width = 90
        });
        SheetGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Employee",
            Binding = new Binding(nameof(AttendanceGridRow.EmployeeName)),
            IsReadOnly = true,
            Width = 200
        });
        SheetGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Days",
            Binding = new Binding(nameof(AttendanceGridRow.Summary)),
            IsReadOnly = true,
            Width = 70
        });

        // No month shown yet: only the three fixed columns exist.
        if (_shownYear <= 0)
        {
            return;
        }

        var daysInMonth = DateTime.DaysInMonth(_shownYear, _shownMonth);
        for (var day = 1; day <= daysInMonth; day++)
        {
            var isSunday = AttendanceCalculator.IsSunday(_shownYear, _shownMonth, day);
            // Sundays always count as holidays here, whatever the mask holds for that day.
            var isHoliday = isSunday || AttendanceCalculator.HasDay(_holidayMask, day);
            var date = new DateTime(_shownYear, _shownMonth, day);

            var header = new StackPanel();
            header.Children.Add(new TextBlock
            {
                Text = day.ToString(System.Globalization.CultureInfo.InvariantCulture),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontWeight = isHoliday ? FontWeights.Bold : FontWeights.Normal
            });
            header.Children.Add(new TextBlock
            {
                Text = isHoliday ? (isSunday ? "Sun" : "Hol") : date.ToString("ddd", System.Globalization.CultureInfo.InvariantCulture),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 10
            });

            var headerButton = new Button
            {
                Content = header,
                Tag = day,
                Padding = new Thickness(1),
                BorderThickness = new Thickness(0),
                Background = isHoliday ? HolidayBrush : Brushes.Transparent,
                ToolTip = isSunday
                    ? "Sunday is a holiday. Tick a row if that employee worked. The tick counts as an extra day."
                    : isHoliday
                        ? "Holiday. Click to make this a working day again. Employees in the month are marked present."
                        : "Click to book this date as a holiday. Ticks on this date are cleared."
            };
            // Sunday headers get no handler, so they can't be turned into working days.
            if (!isSunday)
            {
                headerButton.Click += HolidayHeader_Click;
            }

            var factory = new FrameworkElementFactory(typeof(CheckBox));
            factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            factory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            factory.SetValue(FrameworkElement.MinWidthProperty, 24.0);
            factory.SetValue(FrameworkElement.MinHeightProperty, 22.0);
            // Each column binds to its own slot of the row's Days array: day 5 binds to path
            // Days[4].
            factory.SetBinding(CheckBox.IsCheckedProperty, new Binding($"{nameof(AttendanceGridRow.Days)}[{day - 1}]")
            {
                Mode = BindingMode.TwoWay
            });
            factory.AddHandler(CheckBox.ClickEvent, new RoutedEventHandler(DayBox_Click));
            // The whole row is passed to the converter together with the day, so the tick box is
            // enabled only on days the employee can be marked.
            factory.SetBinding(IsEnabledProperty, new Binding(".")
            {
                Converter = _spanConverter,
                ConverterParameter = day
            });

            var template = new DataTemplate { VisualTree = factory };
            var column = new DataGridTemplateColumn
            {
                Header = headerButton,
                CellTemplate = template,
                Width = 42
            };
            // Holiday columns also tint every cell, not only the header.
            if (isHoliday)
            {
                column.CellStyle = new Style(typeof(DataGridCell));
                column.CellStyle.Setters.Add(new Setter(BackgroundProperty, HolidayCellBrush));
            }

            SheetGrid.Columns.Add(column);
        }
    }

    private void HolidayHeader_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int day })
        {
            return;
        }

        if (AttendanceCalculator.IsSunday(_shownYear, _shownMonth, day))
        {
            return; // Sundays are automatic and cannot be untoggled here
        }

        // Clicking a header flips that day: a working day becomes a booked holiday, and a booked
        // holiday becomes a working day again.
        var makeHoliday = !AttendanceCalculator.HasDay(_holidayMask, day);
        _holidayMask = AttendanceCalculator.SetDay(_holidayMask, day, makeHoliday);

        foreach (var row in _rows)
        {
            row.HolidayMask = _holidayMask;
            // Booking a holiday clears the day for everyone; unbooking ticks it for every employee
            // employed on that day and leaves it clear for the rest.
            if (makeHoliday || !row.CanMark(day))
            {
                row.Days[day - 1] = false;
            }
            else
            {
                row.Days[day - 1] = true;
            }
            row.RefreshSummary();
        }

        _dirty = true;
        // Changing Days elements raises no change notification, so the columns are rebuilt to
        // repaint cells with the new ticks and the header's new colour, text and tooltip.
        BuildColumns();
        UpdateStatus();
    }

    private void SheetGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // toggle a cell with one mouse click; no edit needed before the tick changes
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        var cell = FindParent<DataGridCell>(source);
        // Only day columns have a Button header with an int Tag; clicks on the fixed columns or
        // off a cell fall through to normal grid handling.
        if (cell?.Column?.Header is not Button { Tag: int day })
        {
            return;
        }

        // Days outside the employee's span ignore clicks, matching the disabled tick box.
        if (cell.DataContext is not AttendanceGridRow row || !row.CanMark(day))
        {
            return;
        }

        row.Days[day - 1] = !row.Days[day - 1];
        row.RefreshSummary();

        // push the new value into the open checkbox so no stale check paints back
        if (FindChild<CheckBox>(cell) is CheckBox box)
        {
            // Because the array raises no notification, the bound box would keep its old state;
            // this assignment writes the same value back through the TwoWay binding, which is
            // harmless.
            box.IsChecked = row.Days[day - 1];
        }

        _dirty = true;
        UpdateStatus();
        // Marking the click handled stops the CheckBox from toggling a second time.
        e.Handled = true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        SaveSheet();
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (KeyboardService.IsKey(e, Key.F10))
        {
            SaveSheet();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && !SheetGrid.IsKeyboardFocusWithin)
        {
            Close_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns true only when the save went through; callers that switch or close depend on this to
    /// decide whether to go on.
    /// </summary>
    private bool SaveSheet()
    {
        if (_shownYear <= 0)
        {
            return false;
        }

        try
        {
            // Rows are copied into drafts; PresentMask drops any tick outside the employee's span.
            var lines = _rows.Select(row => new AttendanceLineDraft
            {
                EmployeeId = row.EmployeeId,
                EmployeeCode = row.EmployeeCode,
                EmployeeName = row.EmployeeName,
                JoinDate = row.JoinDate,
                LeftDate = row.LeftDate,
                PresentMask = row.PresentMask
            }).ToList();

            _payroll.SaveAttendance(_shownYear, _shownMonth, _holidayMask, lines);
            _dirty = false;
            _saved = true;
            UpdateStatus();
            _onSaved?.Invoke(_shownYear, _shownMonth);
            return true;
        }
        catch (Exception exception)
        {
            // On failure _dirty stays set, so the changes remain on screen and are offered again
            // at the next switch or close.
            MessageBox.Show(exception.Message, "Attendance", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (_dirty && !AskSaveOrDiscard())
        {
            return;
        }

        CloseChild();
    }

    private bool AskSaveOrDiscard()
    {
        // Returns true when the caller may go on: No discards, Yes goes on only if the save
        // succeeded, and Cancel stops.
        var answer = MessageBox.Show("Save the attendance changes?", "Attendance", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel)
        {
            return false;
        }

        if (answer == MessageBoxResult.No)
        {
            return true;
        }

        return SaveSheet();
    }

    private void UpdateStatus()
    {
        if (_shownYear <= 0)
        {
            StatusText.Text = string.Empty;
            return;
        }

        var daysInMonth = DateTime.DaysInMonth(_shownYear, _shownMonth);
        var sundays = 0;
        var bookedHolidays = 0;
        var workingDays = 0;
        for (var day = 1; day <= daysInMonth; day++)
        {
            // Each day is counted once, with Sunday taking priority; for example, a 30-day month
            // with 4 Sundays and 2 booked holidays gives 24 working days.
            if (AttendanceCalculator.IsSunday(_shownYear, _shownMonth, day))
            {
                sundays++;
            }
            else if (AttendanceCalculator.HasDay(_holidayMask, day))
            {
                bookedHolidays++;
            }
            else
            {
                workingDays++;
            }
        }

        // Unsaved edits override the stored state, so "Changed" shows even for a month saved
        // before.
        var state = _dirty ? "Changed" : _saved ? "Saved" : "Not saved";
        StatusText.Text = $"{PayrollCalculator.MonthLabel(_shownYear, _shownMonth)}    {state}    "
                        + $"Working days {workingDays}    Sundays {sundays}    Booked holidays {bookedHolidays}    "
                        + $"Employees {_rows.Count}.    The Days column is ticked days / working days.";
    }

    private void CloseChild()
    {
        // Walks up to the nearest MDIChildWindow host and closes it; with no such ancestor nothing
        // happens.
        for (DependencyObject? current = this; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is MDIChildWindow child)
            {
                child.Close();
                return;
            }
        }
    }

    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        // A click can start on a text element that is not a Visual, and VisualTreeHelper.GetParent
        // throws for such elements, so the logical tree is used for those.
        for (DependencyObject? current = child; current is not null;
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }

    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first search that returns the first match; a cell template holds a single
        // CheckBox.
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);
            if (child is T match)
            {
                return match;
            }

            var deeper = FindChild<T>(child);
            if (deeper is not null)
            {
                return deeper;
            }
        }

        return null;
    }

    private static SolidColorBrush CreateFrozen(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// One employee's ticks for one month, bound to one grid row; Year, Month and HolidayMask must be
/// set for CanMark, PresentMask and Summary to give results.
/// </summary>
public sealed class AttendanceGridRow : INotifyPropertyChanged
{
    public int EmployeeId { get; init; }
    public string EmployeeCode { get; init; } = string.Empty;
    public string EmployeeName { get; init; } = string.Empty;
    public DateTime JoinDate { get; init; }
    public DateTime? LeftDate { get; init; }
    public int Year { get; init; }
    public int Month { get; init; }

    public int HolidayMask { get; set; }

    /// <summary>
    /// Always 31 slots, indexed by day minus one; slots past the month's end are never read.
    /// </summary>
    public bool[] Days { get; } = new bool[31];

    public bool CanMark(int day)
    {
        // Rejects an unset month and days outside it, such as day 31 of a 30-day month, before the
        // span check.
        if (Year <= 0 || day < 1 || day > DateTime.DaysInMonth(Year, Month))
        {
            return false;
        }

        return AttendanceCalculator.InSpan(JoinDate, LeftDate, Year, Month, day);
    }

    public int PresentMask
    {
        get
        {
            var mask = 0;
            // A row with no month has an empty mask.
            if (Year <= 0)
            {
                return mask;
            }

            var daysInMonth = DateTime.DaysInMonth(Year, Month);
            for (var day = 1; day <= daysInMonth; day++)
            {
                if (Days[day - 1] && CanMark(day))
                {
                    mask = AttendanceCalculator.SetDay(mask, day, true);
                }
            }

            return mask;
        }
    }

    public string Summary
    {
        get
        {
            var counted = AttendanceCalculator.Tally(JoinDate, LeftDate, Year, Month, HolidayMask, PresentMask);
            // Shown as paid days over the divisor, both worked out from the current ticks and
            // holidays.
            return $"{counted.PaidDays}/{AttendanceCalculator.PayDivisor(counted)}";
        }
    }

    /// <summary>
    /// Days changes raise no notification, so callers must call this after changing ticks to update
    /// the Days column.
    /// </summary>
    public void RefreshSummary()
    {
        OnChanged(nameof(Summary));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public sealed class AttendanceSpanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not AttendanceGridRow row)
        {
            return false;
        }

        // The day may arrive as an int or as text from markup; anything else becomes day 0, which
        // CanMark rejects, leaving the box disabled.
        var day = parameter switch
        {
            int number => number,
            string text when int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0
        };

        return row.CanMark(day);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Used only for a one-way IsEnabled binding, so nothing is converted back.
        throw new NotSupportedException();
    }
}
