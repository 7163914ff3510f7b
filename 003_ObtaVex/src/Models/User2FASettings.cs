/*
 * Holds one user's two-factor settings as an observable object: a master flag, email and TOTP
 * flags, a secret key, recovery codes and dates. Each setter stores the value and then raises
 * PropertyChanged with its own property name, so bound views update. The event fires even when the
 * new value equals the old one. The User navigation is left out of JSON serialization.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ObtaVex.Models
{
    public class User2FASettings : INotifyPropertyChanged
    {
        private int _userId;
        private bool _isEnabled;
        private bool _email2FAEnabled;
        private bool _totp2FAEnabled;
        /// <summary>
        /// The secret key and recovery codes start as empty strings rather than null.
        /// </summary>
        private string _secretKey2FA = "";
        private string _recoveryCodes = "";
        private DateTime _createdDate;
        private DateTime? _modifiedDate;
        private AppUser? _user;

        public int UserId
        {
            get => _userId;
            set
            {
                _userId = value;
                OnPropertyChanged(nameof(UserId));
            }
        }

        /// <summary>
        /// IsEnabled, Email2FAEnabled and TOTP2FAEnabled are independent: setting one never changes
        /// the others.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public bool Email2FAEnabled
        {
            get => _email2FAEnabled;
            set
            {
                _email2FAEnabled = value;
                OnPropertyChanged(nameof(Email2FAEnabled));
            }
        }

        public bool TOTP2FAEnabled
        {
            get => _totp2FAEnabled;
            set
            {
                _totp2FAEnabled = value;
                OnPropertyChanged(nameof(TOTP2FAEnabled));
            }
        }

        public string SecretKey2FA
        {
            get => _secretKey2FA;
            set
            {
                // Raised after every assignment, whether or not the value changed.
                _secretKey2FA = value;
                OnPropertyChanged(nameof(SecretKey2FA));
            }
        }

        public string RecoveryCodes
        {
            get => _recoveryCodes;
            set
            {
                _recoveryCodes = value;
                OnPropertyChanged(nameof(RecoveryCodes));
            }
        }

        public DateTime CreatedDate
        {
            get => _createdDate;
            set
            {
                _createdDate = value;
                OnPropertyChanged(nameof(CreatedDate));
            }
        }

        public DateTime? ModifiedDate
        {
            get => _modifiedDate;
            set
            {
                _modifiedDate = value;
                OnPropertyChanged(nameof(ModifiedDate));
            }
        }

        /// <summary>
        /// Left out of JSON, so serialized settings carry only UserId and not the linked user.
        /// </summary>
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

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Every setter passes nameof explicitly, so the CallerMemberName default is not relied on.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // With no subscribers the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
