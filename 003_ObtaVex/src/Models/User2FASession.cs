/*
 * Holds one two-factor login attempt for a user, with a session token, a one-time password,
 * creation and expiry times, a used flag and an attempt counter. Every settable property stores
 * into its backing field and then raises PropertyChanged with its own name through
 * CallerMemberName, so bound views refresh. The user navigation and both derived display strings
 * are excluded from JSON serialization.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ObtaVex.Models;

public class User2FASession : INotifyPropertyChanged
{
    private int _id;
    private int _userId;
    private string _sessionToken = "";
    private string _oneTimePassword = "";
    private DateTime _createdTime;
    private DateTime _expiresTime;
    private bool _isUsed;
    private int _attemptCount;
    private AppUser? _user;

    public int Id
    {
        get => _id;
        // Setters raise the event even when the new value equals the old one.
        set
        {
            _id = value;
            OnPropertyChanged();
        }
    }

    public int UserId
    {
        get => _userId;
        set
        {
            _userId = value;
            OnPropertyChanged();
        }
    }

    public string SessionToken
    {
        get => _sessionToken;
        set
        {
            _sessionToken = value;
            OnPropertyChanged();
        }
    }

    public string OneTimePassword
    {
        get => _oneTimePassword;
        set
        {
            _oneTimePassword = value;
            OnPropertyChanged();
        }
    }

    public DateTime CreatedTime
    {
        get => _createdTime;
        set
        {
            _createdTime = value;
            OnPropertyChanged();
        }
    }

    public DateTime ExpiresTime
    {
        get => _expiresTime;
        set
        {
            _expiresTime = value;
            OnPropertyChanged();
        }
    }

    public bool IsUsed
    {
        get => _isUsed;
        set
        {
            _isUsed = value;
            OnPropertyChanged();
        }
    }

    public int AttemptCount
    {
        get => _attemptCount;
        set
        {
            _attemptCount = value;
            OnPropertyChanged();
        }
    }

    // Navigation property
    [JsonIgnore]
    public AppUser? User
    {
        get => _user;
        set
        {
            _user = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Setting User raises a change only for User, so a view showing Username must refresh it
    /// separately. With no user loaded it reads Unknown.
    /// </summary>
    [JsonIgnore]
    public string Username => _user?.Username ?? "Unknown";

    [JsonIgnore]
    public string RemainingTimeDisplay
    {
        get
        {
            // Computed on each read and never announced through PropertyChanged, so a countdown
            // display needs its own timer to re-read it.
            if (_expiresTime <= DateTime.Now) return "Expired";
            var remaining = _expiresTime - DateTime.Now;
            // Seconds are truncated toward zero: 89.7 seconds left shows as 89s.
            return $"{(int)remaining.TotalSeconds}s";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
