/*
 * Code-behind for a reminder screen. On load it resolves ReminderService from App.Services and
 * lists reminders in RemindersGrid, newest first, optionally filtered to the calendar's selected
 * date. One form handles both adding and editing: double-clicking a row copies that reminder into
 * the form and records its id in _editingReminderId, so the next save updates it instead of adding
 * a new one. After each add, update, complete or delete, the list is reloaded for the calendar's
 * current date. ReminderDisplayModel wraps each Reminder and derives the status text and button
 * visibility that the grid binds to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Views.Utilities;

public partial class CalendarReminderView : UserControl
{
    /// <summary>
    /// The grid is bound to this one instance, which is cleared and refilled on each load.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ReminderDisplayModel> _reminders = new();
    /// <summary>
    /// Null until UserControl_Loaded resolves it. Before that, loads return early and the ?. calls
    /// in the handlers do nothing.
    /// </summary>
    private ReminderService? _reminderService;
    /// <summary>
    /// Null means the form adds a new reminder, and a value means the next save updates that
    /// reminder. ClearForm_Click and a successful update reset it to null.
    /// </summary>
    private int? _editingReminderId;

    public CalendarReminderView()
    {
        InitializeComponent();
        PopulateTimeComboBox();
    }

    /// <summary>
    /// Each hour adds two entries, so the index of a slot is hour * 2, plus 1 for the half hour.
    /// This gives 48 slots from "00:00" to "23:30", and index 32 is 32 / 2 = hour 16.
    /// </summary>
    private void PopulateTimeComboBox()
    {
        var times = new List<string>();
        for (int h = 0; h < 24; h++)
        {
            times.Add($"{h:D2}:00");
            times.Add($"{h:D2}:30");
        }
        TimeComboBox.ItemsSource = times;
        TimeComboBox.SelectedIndex = 32; // 16:00
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Resolved here rather than in the constructor, so the service is null until the control
        // loads.
        _reminderService = App.Services.GetRequiredService<ReminderService>();
        ReminderDatePicker.SelectedDate = DateTime.Today;
        // The first load passes no filter date. The task is fire-and-forget because
        // LoadRemindersAsync catches and reports its own exceptions.
        _ = LoadRemindersAsync();
    }

    private async Task LoadRemindersAsync(DateTime? filterDate = null)
    {
        if (_reminderService == null) return;

        try
        {
            var reminders = await _reminderService.GetRemindersAsync(filterDate);
            
            // The list is cleared only after the await succeeds, so a failed service call leaves
            // the previous rows on screen.
            _reminders.Clear();
            foreach (var reminder in reminders.OrderByDescending(r => r.ReminderDateTime))
            {
                _reminders.Add(new ReminderDisplayModel(reminder));
            }

            RemindersGrid.ItemsSource = _reminders;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading reminders: {ex.Message}", "Calendar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the calendar selection leaves both the form and the list as they are.
        if (ReminderCalendar.SelectedDate.HasValue)
        {
            ReminderDatePicker.SelectedDate = ReminderCalendar.SelectedDate;
            _ = LoadRemindersAsync(ReminderCalendar.SelectedDate);
        }
    }

    private void AddReminder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TitleTextBox.Text))
        {
            MessageBox.Show("Please enter a reminder title.", "Calendar", MessageBoxButton.OK, MessageBoxImage.Warning);
            TitleTextBox.Focus();
            return;
        }

        if (!ReminderDatePicker.SelectedDate.HasValue)
        {
            MessageBox.Show("Please select a date.", "Calendar", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var date = ReminderDatePicker.SelectedDate.Value;
        // If no time is selected, it falls back to "09:00". For example, "16:30" splits into 16
        // and 30 and becomes a TimeSpan of 16:30:00.
        var timeParts = (TimeComboBox.SelectedItem as string ?? "09:00").Split(':');
        var time = new TimeSpan(int.Parse(timeParts[0]), int.Parse(timeParts[1]), 0);

        try
        {
            if (_editingReminderId.HasValue)
            {
                // Clearing the id after the update makes the next save add a new reminder.
                _reminderService?.UpdateReminder(_editingReminderId.Value, TitleTextBox.Text, DescriptionTextBox.Text, date, time);
                _editingReminderId = null;
            }
            else
            {
                _reminderService?.AddReminder(TitleTextBox.Text, DescriptionTextBox.Text, date, time);
            }

            // Reuses the clear handler to empty the title and description and leave edit mode. The
            // date and time selections are kept.
            ClearForm_Click(sender, e);
            // Reloads using the calendar's selected date, not the date picker's.
            _ = LoadRemindersAsync(ReminderCalendar.SelectedDate);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error saving reminder: {ex.Message}", "Calendar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ClearForm_Click(object sender, RoutedEventArgs e)
    {
        TitleTextBox.Text = "";
        DescriptionTextBox.Text = "";
        _editingReminderId = null;
    }

    private void CompleteReminder_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their ReminderDisplayModel as DataContext, and clicks from any other
        // sender are ignored.
        if (sender is Button btn && btn.DataContext is ReminderDisplayModel model)
        {
            try
            {
                _reminderService?.MarkComplete(model.Id);
                _ = LoadRemindersAsync(ReminderCalendar.SelectedDate);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}", "Calendar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void DeleteReminder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is ReminderDisplayModel model)
        {
            // The reminder is deleted only when the user answers Yes.
            if (MessageBox.Show($"Delete reminder '{model.Title}'?", "Confirm Delete", 
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    _reminderService?.DeleteReminder(model.Id);
                    _ = LoadRemindersAsync(ReminderCalendar.SelectedDate);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error deleting reminder: {ex.Message}", "Calendar", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }

    private void RemindersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RemindersGrid.SelectedItem is ReminderDisplayModel model)
        {
            TitleTextBox.Text = model.Title;
            DescriptionTextBox.Text = model.Description;
            ReminderDatePicker.SelectedDate = model.ReminderDate;
            // This selects a slot only when TimeDisplay exactly equals one of the "HH:mm"
            // half-hour strings in the combo box.
            TimeComboBox.SelectedItem = model.TimeDisplay;
            _editingReminderId = model.Id;
        }
    }
}

/// <summary>
/// Read-only projection of a Reminder for the grid. New values appear only when a reload builds
/// fresh wrappers.
/// </summary>
public class ReminderDisplayModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly Reminder _reminder;

    public ReminderDisplayModel(Reminder reminder)
    {
        _reminder = reminder;
    }

    public int Id => _reminder.Id;
    public string Title => _reminder.Title;
    public string Description => _reminder.Description;
    public DateTime ReminderDate => _reminder.ReminderDate;
    public TimeSpan ReminderTime => _reminder.ReminderTime;
    public string DateDisplay => _reminder.DateDisplay;
    public string TimeDisplay => _reminder.TimeDisplay;
    public bool IsCompleted => _reminder.IsCompleted;
    /// <summary>
    /// Evaluated against DateTime.Now each time it is read. A completed reminder always shows
    /// "Completed". An incomplete one dated yesterday shows "Overdue", and one dated tomorrow shows
    /// "Pending".
    /// </summary>
    public string StatusDisplay => _reminder.IsCompleted ? "Completed" : 
        (_reminder.ReminderDateTime < DateTime.Now ? "Overdue" : "Pending");
    /// <summary>
    /// Returns the names of Visibility values as strings, so the complete button is hidden once a
    /// reminder is completed.
    /// </summary>
    public string CompleteButtonVisibility => _reminder.IsCompleted ? "Collapsed" : "Visible";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
