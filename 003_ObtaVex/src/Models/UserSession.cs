/*
 * Tracks one login session as an observable object with user, token, machine, IP address, login,
 * logout and last-activity times, an active flag and a session type. Each setter raises
 * PropertyChanged for its own property. The user's name, full name and session duration are
 * read-only properties computed on each read and left out of JSON. They raise no change events, so
 * a bound view refreshes them only when it reads them again.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ObtaVex.Models
{
    public class UserSession : INotifyPropertyChanged
    {
        private int _id;
        private int _userId;
        /// <summary>
        /// Starts empty, and no token is generated in this class.
        /// </summary>
        private string _sessionToken = "";
        private string _machineName = "";
        private string _machineId = "";
        private string _ipAddress = "";
        private DateTime _loginTime;
        private DateTime? _logoutTime;
        private DateTime _lastActivity;
        /// <summary>
        /// Not kept in step with LogoutTime: setting one leaves the other unchanged.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// New sessions default to the type "Interactive".
        /// </summary>
        private string _sessionType = "Interactive";
        private AppUser? _user;

        public int Id
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        public int UserId
        {
            get => _userId;
            set
            {
                _userId = value;
                OnPropertyChanged(nameof(UserId));
            }
        }

        public string SessionToken
        {
            get => _sessionToken;
            set
            {
                _sessionToken = value;
                OnPropertyChanged(nameof(SessionToken));
            }
        }

        public string MachineName
        {
            get => _machineName;
            set
            {
                _machineName = value;
                OnPropertyChanged(nameof(MachineName));
            }
        }

        public string MachineId
        {
            get => _machineId;
            set
            {
                _machineId = value;
                OnPropertyChanged(nameof(MachineId));
            }
        }

        public string IPAddress
        {
            get => _ipAddress;
            set
            {
                _ipAddress = value;
                OnPropertyChanged(nameof(IPAddress));
            }
        }

        public DateTime LoginTime
        {
            get => _loginTime;
            set
            {
                _loginTime = value;
                OnPropertyChanged(nameof(LoginTime));
            }
        }

        public DateTime? LogoutTime
        {
            get => _logoutTime;
            set
            {
                _logoutTime = value;
                OnPropertyChanged(nameof(LogoutTime));
            }
        }

        /// <summary>
        /// Not used by DurationDisplay, which measures only from LoginTime to LogoutTime or now.
        /// </summary>
        public DateTime LastActivity
        {
            get => _lastActivity;
            set
            {
                _lastActivity = value;
                OnPropertyChanged(nameof(LastActivity));
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }

        public string SessionType
        {
            get => _sessionType;
            set
            {
                _sessionType = value;
                OnPropertyChanged(nameof(SessionType));
            }
        }

        [JsonIgnore]
        public AppUser? User
        {
            get => _user;
            set
            {
                _user = value;
                OnPropertyChanged(nameof(User));
            }
        }

        /// <summary>
        /// Falls back to "Unknown" when no user is loaded or the user's Username is null. FullName
        /// below follows the same pattern.
        /// </summary>
        [JsonIgnore]
        public string Username => _user?.Username ?? "Unknown";

        [JsonIgnore]
        public string FullName => _user?.FullName ?? "Unknown";

        /// <summary>
        /// Recomputed on each read, so an open session shows a longer duration on each read.
        /// </summary>
        [JsonIgnore]
        public string DurationDisplay
        {
            get
            {
                // Measured against LogoutTime, or local now while none is set, so LoginTime must be
                // local time. An ended session's duration stops at LogoutTime. An unset LoginTime gives
                // a huge value.
                var duration = (_logoutTime ?? DateTime.Now) - _loginTime;
                // Under an hour the value shows as whole minutes, otherwise as hours to one
                // decimal. For example, 45 minutes gives "45 min", 90 minutes gives "1.5 hrs", and
                // 59.7 minutes rounds to "60 min" because the test uses the unrounded value.
                return duration.TotalMinutes < 60
                    ? $"{duration.TotalMinutes:N0} min"
                    : $"{duration.TotalHours:N1} hrs";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
