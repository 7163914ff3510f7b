/*
 * Keeps a process-wide list of windows and their titles so other code can list and raise them.
 * RegisterWindow adds a window once and hooks its Closed event so the entry removes itself. Each
 * add or removal raises WindowsChanged, and OpenWindows hands out a snapshot copy so listeners can
 * iterate while the list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ObtaVex.Services
{
    public class WindowInfo
    {
        public string Title { get; set; } = string.Empty;
        public System.Windows.Window? Window { get; set; }
    }

    public class WindowTrackingService
    {
        private static WindowTrackingService? _instance;
        /// <summary>
        /// Created lazily on first access; every caller shares this one instance and its list.
        /// </summary>
        public static WindowTrackingService Instance => _instance ??= new WindowTrackingService();

        private List<WindowInfo> _openWindows = new();

        public event EventHandler? WindowsChanged;

        /// <summary>
        /// ToList builds a new list on each call, so callers get a snapshot that later
        /// registrations don't alter.
        /// </summary>
        public List<WindowInfo> OpenWindows => _openWindows.ToList();

        public void RegisterWindow(System.Windows.Window window, string title)
        {
            if (window == null) return;

            // Windows are matched by reference; registering the same window again keeps the first
            // title and adds no second Closed handler.
            var existing = _openWindows.FirstOrDefault(w => w.Window == window);
            if (existing == null)
            {
                _openWindows.Add(new WindowInfo { Window = window, Title = title });
                
                // Closing the window removes its entry, so callers need not unregister it
                // themselves.
                window.Closed += (s, e) =>
                {
                    UnregisterWindow(window);
                };
                
                OnWindowsChanged();
            }
        }

        public void UnregisterWindow(System.Windows.Window window)
        {
            if (window == null) return;

            _openWindows.RemoveAll(w => w.Window == window);
            // Raised even when no entry matched.
            OnWindowsChanged();
        }

        public void BringToFront(System.Windows.Window window)
        {
            if (window == null) return;

            window.Activate();
            window.Focus();
        }

        private void OnWindowsChanged()
        {
            WindowsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
