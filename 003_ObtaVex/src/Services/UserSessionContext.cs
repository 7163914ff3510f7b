/*
 * Holds the logged-in user and session token and derives display text, permission flags and role
 * checks from them. SetSession fills both values and Clear empties them. Every derived property
 * reads CurrentUser on each access, so it follows the latest call with no further updates.
 */
using ObtaVex.Models;

namespace ObtaVex.Services
{
    public class UserSessionContext
    {
        /// <summary>
        /// Private setters mean only SetSession and Clear change the session state.
        /// </summary>
        public AppUser? CurrentUser { get; private set; }
        public string? SessionToken { get; private set; }        
        public bool IsLoggedIn => CurrentUser != null;

        /// <summary>
        /// With no user, these display properties show a dash instead of null, so bound text is
        /// never empty.
        /// </summary>
        public string CurrentUsername => CurrentUser?.Username ?? "—";
        public string CurrentFullName => CurrentUser?.FullName ?? "—";
        public string CurrentRoleName => CurrentUser?.RoleName ?? "—";

        /// <summary>
        /// Each permission comes from the user's Role. A missing user or a missing Role yields
        /// false, so nothing is granted by default.
        /// </summary>
        public bool CanManageUsers => CurrentUser?.Role?.CanManageUsers ?? false;
        public bool CanManageSettings => CurrentUser?.Role?.CanManageSettings ?? false;
        public bool CanCreateTransactions => CurrentUser?.Role?.CanCreateTransactions ?? false;
        public bool CanEditTransactions => CurrentUser?.Role?.CanEditTransactions ?? false;
        public bool CanViewReports => CurrentUser?.Role?.CanViewReports ?? false;
        public bool CanManageLicensing => CurrentUser?.Role?.CanManageLicensing ?? false;
        public bool CanEditMasters => CurrentUser?.Role?.CanEditMasters ?? false;
        public bool CanDeleteTransactions => CurrentUser?.Role?.CanDeleteTransactions ?? false;
        public bool CanManageBackup => CurrentUser?.Role?.CanManageBackup ?? false;
        public bool CanRunYearEnd => CurrentUser?.Role?.CanRunYearEnd ?? false;

        /// <summary>
        /// Role checks compare RoleId directly and ignore the Role flags. With no user, the
        /// nullable comparison is false.
        /// </summary>
        public bool IsAdmin => CurrentUser?.RoleId == 1;
        public bool IsManager => CurrentUser?.RoleId == 2;
        public bool IsUser => CurrentUser?.RoleId == 3;
        public bool IsViewer => CurrentUser?.RoleId == 4;
        public bool IsOperator => CurrentUser?.RoleId == 5;
        public bool IsSuperAdmin => CurrentUser?.RoleId == 0;

        public void SetSession(AppUser user, string sessionToken)
        {
            CurrentUser = user;
            SessionToken = sessionToken;
        }

        public void Clear()
        {
            CurrentUser = null;
            // After Clear, IsLoggedIn is false and every permission and role check returns false.
            SessionToken = null;
        }
    }
}
