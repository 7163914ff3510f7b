/*
 * Keeps reminders in an in-memory list and mirrors it to a JSON file in a Config folder under the
 * application's base directory. The constructor loads the file once, and each change rewrites the
 * whole file while holding the same lock that guards reads. Ids come from a counter seeded one
 * past the highest loaded id. System reminders are matched by a key stored in RecurrencePattern
 * and are created or refreshed in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ObtaVex.Models;

namespace ObtaVex.Services
{
    public class ReminderService
    {
        private readonly string _filePath;
        private List<Reminder> _reminders = new List<Reminder>();
        /// <summary>
        /// Next id to hand out; after loading it is one past the largest stored id, so ids 1, 4 and
        /// 7 give 8, and deletions never lower it.
        /// </summary>
        private int _nextId = 1;
        /// <summary>
        /// Guards both the list and the id counter; Monitor locks are re-entrant, so mutating
        /// methods can call SaveToFile while already holding it.
        /// </summary>
        private readonly object _lock = new object();

        public ReminderService()
        {
            var baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
            Directory.CreateDirectory(baseDir);
            _filePath = Path.Combine(baseDir, "reminders.json");
            // Loading here means every query sees the persisted reminders without a separate
            // initialisation call.
            LoadFromFile();
        }

        private void LoadFromFile()
        {
            lock (_lock)
            {
                if (File.Exists(_filePath))
                {
                    try
                    {
                        string json = File.ReadAllText(_filePath);
                        // A file containing the JSON literal null yields an empty list rather than
                        // null.
                        _reminders = JsonSerializer.Deserialize<List<Reminder>>(json) ?? new List<Reminder>();
                        _nextId = _reminders.Count > 0 ? _reminders.Max(r => r.Id) + 1 : 1;
                    }
                    catch
                    {
                        // An unreadable file is copied aside before an empty list starts, so the
                        // next save does not drop the old contents.
                        try
                        {
                            File.Copy(_filePath, _filePath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak", true);
                        }
                        catch (Exception) { }
                        _reminders = new List<Reminder>();
                    }
                }
            }
        }

        /// <summary>
        /// Serializes the full list and overwrites the file; write errors are caught and dropped,
        /// so the in-memory list keeps the change even when the file does not.
        /// </summary>
        private void SaveToFile()
        {
            lock (_lock)
            {
                try
                {
                    string json = JsonSerializer.Serialize(_reminders, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(_filePath, json);
                }
                catch (Exception) { }
            }
        }

        public Task<List<Reminder>> GetRemindersAsync(DateTime? filterDate = null)
        {
            lock (_lock)
            {
                IQueryable<Reminder> query = _reminders.AsQueryable();
                if (filterDate.HasValue)
                {
                    // Only the calendar day is compared, so a filter with any time of day matches
                    // every reminder dated that day.
                    query = query.Where(r => r.ReminderDate.Date == filterDate.Value.Date);
                }
                // Newest first; the work runs synchronously and is wrapped in an already completed
                // task.
                return Task.FromResult(query.OrderByDescending(r => r.ReminderDateTime).ToList());
            }
        }

        public Task<List<Reminder>> GetUpcomingRemindersAsync(int days = 7)
        {
            lock (_lock)
            {
                var now = DateTime.Now;
                // The window is inclusive at both ends: with now at Monday 10:00 and days 7, a
                // reminder at the next Monday 10:00 is included, while a negative days value gives
                // an empty result.
                var endDate = now.AddDays(days);
                return Task.FromResult(_reminders
                    .Where(r => !r.IsCompleted && r.ReminderDateTime >= now && r.ReminderDateTime <= endDate)
                    .OrderBy(r => r.ReminderDateTime)
                    .ToList());
            }
        }

        public Task<List<Reminder>> GetOverdueRemindersAsync()
        {
            lock (_lock)
            {
                var now = DateTime.Now;
                // Strictly before now, so a reminder due exactly now counts as upcoming rather
                // than overdue.
                return Task.FromResult(_reminders
                    .Where(r => !r.IsCompleted && r.ReminderDateTime < now)
                    .OrderBy(r => r.ReminderDateTime)
                    .ToList());
            }
        }

        public void AddReminder(string title, string description, DateTime date, TimeSpan time)
        {
            lock (_lock)
            {
                // A null description is stored as an empty string, and the new reminder is written
                // to the file at once.
                var reminder = new Reminder
                {
                    Id = _nextId++,
                    Title = title,
                    Description = description ?? "",
                    ReminderDate = date,
                    ReminderTime = time,
                    IsCompleted = false,
                    CreatedDate = DateTime.Now
                };
                _reminders.Add(reminder);
                SaveToFile();
            }
        }

        public bool UpsertSystemReminder(string systemKey, string title, string description, DateTime date, TimeSpan time)
        {
            lock (_lock)
            {
                // System reminders are found by their key in RecurrencePattern, compared ignoring
                // case, and only the first match is used.
                var reminder = _reminders.FirstOrDefault(r => string.Equals(r.RecurrencePattern, systemKey, StringComparison.OrdinalIgnoreCase));
                if (reminder == null)
                {
                    reminder = new Reminder
                    {
                        Id = _nextId++,
                        CreatedDate = DateTime.Now,
                        RecurrencePattern = systemKey
                    };
                    _reminders.Add(reminder);
                }

                // Dates are compared by day only, so the same date at a different time of day is
                // no change unless ReminderTime differs; a completed reminder always counts as
                // changed, so it is reopened and saved.
                bool changed = reminder.Title != title
                    || reminder.Description != description
                    || reminder.ReminderDate.Date != date.Date
                    || reminder.ReminderTime != time
                    || reminder.IsCompleted;

                // Fields are overwritten even when nothing changed; only the save depends on the
                // flag, and the return value tells the caller whether the file was rewritten.
                reminder.Title = title;
                reminder.Description = description;
                reminder.ReminderDate = date.Date;
                reminder.ReminderTime = time;
                reminder.IsRecurring = false;
                reminder.IsCompleted = false;
                reminder.CompletedDate = null;

                if (changed)
                {
                    SaveToFile();
                }

                return changed;
            }
        }

        public void UpdateReminder(int id, string title, string description, DateTime date, TimeSpan time)
        {
            lock (_lock)
            {
                var reminder = _reminders.FirstOrDefault(r => r.Id == id);
                if (reminder != null)
                {
                    reminder.Title = title;
                    reminder.Description = description ?? "";
                    // Unlike the upsert, the date keeps its time part and the completion state is
                    // left as it is.
                    reminder.ReminderDate = date;
                    reminder.ReminderTime = time;
                    SaveToFile();
                }
            }
        }

        public void MarkComplete(int id)
        {
            lock (_lock)
            {
                // An unknown id is ignored without error here and in the other id-based methods.
                var reminder = _reminders.FirstOrDefault(r => r.Id == id);
                if (reminder != null)
                {
                    reminder.IsCompleted = true;
                    reminder.CompletedDate = DateTime.Now;
                    SaveToFile();
                }
            }
        }

        public void DeleteReminder(int id)
        {
            lock (_lock)
            {
                var reminder = _reminders.FirstOrDefault(r => r.Id == id);
                if (reminder != null)
                {
                    _reminders.Remove(reminder);
                    SaveToFile();
                }
            }
        }
    }
}
