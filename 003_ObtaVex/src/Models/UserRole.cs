/*
 * Models a role as an observable object with a name, a description, ten independent capability
 * flags and a sort order. Each setter stores its value and raises PropertyChanged for that
 * property alone. The flags do not depend on one another, so a role can, for example, edit
 * transactions without being able to create them. Any rule linking the flags has to be enforced by
 * the code that reads the role.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObtaVex.Models
{
    public class UserRole : INotifyPropertyChanged
    {
        /// <summary>
        /// All capability fields start as false, so a newly constructed role grants nothing until
        /// its flags are set.
        /// </summary>
        private int _id;
        private string _roleName = "";
        private string _description = "";
        private bool _canManageUsers;
        private bool _canManageSettings;
        private bool _canCreateTransactions;
        private bool _canEditTransactions;
        private bool _canViewReports;
        private bool _canManageLicensing;
        private bool _canEditMasters;
        private bool _canDeleteTransactions;
        private bool _canManageBackup;
        private bool _canRunYearEnd;
        /// <summary>
        /// Defaults to 0, so roles that never set it tie with one another.
        /// </summary>
        private int _sortOrder;

        public int Id
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        /// <summary>
        /// No uniqueness or emptiness check is made here, and the name starts as an empty string.
        /// </summary>
        public string RoleName
        {
            get => _roleName;
            set
            {
                _roleName = value;
                OnPropertyChanged(nameof(RoleName));
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                _description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        /// <summary>
        /// Setting this flag does not change any other flag.
        /// </summary>
        public bool CanManageUsers
        {
            get => _canManageUsers;
            set
            {
                _canManageUsers = value;
                OnPropertyChanged(nameof(CanManageUsers));
            }
        }

        public bool CanManageSettings
        {
            get => _canManageSettings;
            set
            {
                _canManageSettings = value;
                OnPropertyChanged(nameof(CanManageSettings));
            }
        }

        public bool CanCreateTransactions
        {
            get => _canCreateTransactions;
            set
            {
                _canCreateTransactions = value;
                OnPropertyChanged(nameof(CanCreateTransactions));
            }
        }

        /// <summary>
        /// Independent of CanCreateTransactions; neither one implies the other.
        /// </summary>
        public bool CanEditTransactions
        {
            get => _canEditTransactions;
            set
            {
                _canEditTransactions = value;
                OnPropertyChanged(nameof(CanEditTransactions));
            }
        }

        public bool CanViewReports
        {
            get => _canViewReports;
            set
            {
                _canViewReports = value;
                OnPropertyChanged(nameof(CanViewReports));
            }
        }

        public bool CanManageLicensing
        {
            get => _canManageLicensing;
            set
            {
                _canManageLicensing = value;
                OnPropertyChanged(nameof(CanManageLicensing));
            }
        }

        /// <summary>
        /// Separate from CanManageSettings; each is set on its own.
        /// </summary>
        public bool CanEditMasters
        {
            get => _canEditMasters;
            set
            {
                _canEditMasters = value;
                OnPropertyChanged(nameof(CanEditMasters));
            }
        }

        /// <summary>
        /// Kept apart from CanEditTransactions, so deletion can be granted or withheld separately.
        /// </summary>
        public bool CanDeleteTransactions
        {
            get => _canDeleteTransactions;
            set
            {
                _canDeleteTransactions = value;
                OnPropertyChanged(nameof(CanDeleteTransactions));
            }
        }

        public bool CanManageBackup
        {
            get => _canManageBackup;
            set
            {
                _canManageBackup = value;
                OnPropertyChanged(nameof(CanManageBackup));
            }
        }

        /// <summary>
        /// Like every flag here, a true value takes effect only where other code checks this
        /// property.
        /// </summary>
        public bool CanRunYearEnd
        {
            get => _canRunYearEnd;
            set
            {
                _canRunYearEnd = value;
                OnPropertyChanged(nameof(CanRunYearEnd));
            }
        }

        /// <summary>
        /// The order is only stored here; nothing in this class sorts roles.
        /// </summary>
        public int SortOrder
        {
            get => _sortOrder;
            set
            {
                _sortOrder = value;
                OnPropertyChanged(nameof(SortOrder));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Fires once for each setter call, including when the value is unchanged.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
