/*
 * Stores one permission setting for a user: a permission code and an Allowed flag, with a created
 * date and an optional linked user. Each setter raises PropertyChanged after assigning. The linked
 * user is left out of JSON.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ObtaVex.Models
{
    public class UserPermission : INotifyPropertyChanged
    {
        private int _id;
        private int _userId;
        /// <summary>
        /// A free-form string that starts empty. Nothing here checks it against a list or stops the
        /// same code being repeated for one user.
        /// </summary>
        private string _permissionCode = "";
        /// <summary>
        /// Defaults to false, so a new row denies until Allowed is set.
        /// </summary>
        private bool _allowed;
        private DateTime _createdDate;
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

        public string PermissionCode
        {
            get => _permissionCode;
            set
            {
                _permissionCode = value;
                OnPropertyChanged(nameof(PermissionCode));
            }
        }

        public bool Allowed
        {
            get => _allowed;
            set
            {
                _allowed = value;
                OnPropertyChanged(nameof(Allowed));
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

        /// <summary>
        /// Excluded from JSON, so only UserId identifies the user when serialized.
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
        /// Raises the event with the name each setter passes, and does nothing when no one has
        /// subscribed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
