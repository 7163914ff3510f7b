/*
 * Holds a reminder as a bindable object: every setter stores the value and raises PropertyChanged
 * with the property's name, even when the new value equals the old one. The combined date-time and
 * the two display strings are computed on each read, marked JsonIgnore so they are left out of
 * JSON, and raise no change events of their own.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ObtaVex.Models
{
    public class Reminder : INotifyPropertyChanged
    {
        private int _id;
        /// <summary>
        /// String fields start as "" instead of null, so Title, Description and RecurrencePattern
        /// read non-null unless null is assigned.
        /// </summary>
        private string _title = "";
        private string _description = "";
        private DateTime _reminderDate;
        private TimeSpan _reminderTime;
        private bool _isCompleted;
        private bool _isRecurring;
        private string _recurrencePattern = "";
        private DateTime _createdDate;
        private DateTime? _completedDate;

        public int Id
        {
            get => _id;
            set { _id = value; OnPropertyChanged(); }
        }

        public string Title
        {
            get => _title;
            set { _title = value; OnPropertyChanged(); }
        }

        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(); }
        }

        public DateTime ReminderDate
        {
            get => _reminderDate;
            set { _reminderDate = value; OnPropertyChanged(); }
        }

        public TimeSpan ReminderTime
        {
            get => _reminderTime;
            set { _reminderTime = value; OnPropertyChanged(); }
        }

        public bool IsCompleted
        {
            get => _isCompleted;
            set { _isCompleted = value; OnPropertyChanged(); }
        }

        public bool IsRecurring
        {
            get => _isRecurring;
            set { _isRecurring = value; OnPropertyChanged(); }
        }

        public string RecurrencePattern
        {
            get => _recurrencePattern;
            set { _recurrencePattern = value; OnPropertyChanged(); }
        }

        public DateTime CreatedDate
        {
            get => _createdDate;
            set { _createdDate = value; OnPropertyChanged(); }
        }

        public DateTime? CompletedDate
        {
            get => _completedDate;
            set { _completedDate = value; OnPropertyChanged(); }
        }

        // Helper properties
        [JsonIgnore]
        public DateTime ReminderDateTime => ReminderDate.Date + ReminderTime;

        /// <summary>
        /// "hh" is the TimeSpan hours component, so 1 day 2 h 5 m shows "02:05" and the days are
        /// dropped.
        /// </summary>
        [JsonIgnore]
        public string TimeDisplay => ReminderTime.ToString(@"hh\:mm");

        /// <summary>
        /// A fixed day-month-year pattern, e.g. 5 March 2024 becomes "05-03-2024".
        /// </summary>
        [JsonIgnore]
        public string DateDisplay => ReminderDate.ToString("dd-MM-yyyy");

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling setter's name, so a setter such as Title raises
        /// the event with "Title" without passing it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
