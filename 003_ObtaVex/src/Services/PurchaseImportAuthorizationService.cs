/*
 * Decides which purchase-import actions the current session user may take. Each public property
 * calls Resolve with a permission code and a fallback. A stored per-user row in the master
 * database decides the answer. Otherwise the fallback applies, built from the session's general
 * transaction rights and its super-admin, admin or manager roles. Nothing is cached, so every read
 * queries again when a user id is present.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using System.Linq;

namespace ObtaVex.Services
{
    public sealed class PurchaseImportAuthorizationService
    {
        private readonly IDatabaseManager _databaseManager;
        public PurchaseImportAuthorizationService(IDatabaseManager databaseManager) => _databaseManager = databaseManager;

        /// <summary>
        /// View is granted by its own code or role fallback, or by an allowing row for any listed
        /// import code; those others fall back to false.
        /// </summary>
        public bool CanView => Resolve("PURCHASE_IMPORT_VIEW", UserAuthorization.CanCreateTransactions || UserAuthorization.CanEditTransactions
            || UserAuthorization.CanViewReports) || Resolve("PURCHASE_IMPORT_CREATE", false)
            || Resolve("PURCHASE_IMPORT_EDIT", false) || Resolve("PURCHASE_IMPORT_REVIEW", false)
            || Resolve("PURCHASE_IMPORT_TRANSFER", false) || Resolve("PURCHASE_IMPORT_MAPPING_MANAGE", false);
        public bool CanCreate => Resolve("PURCHASE_IMPORT_CREATE", UserAuthorization.CanCreateTransactions);
        public bool CanEdit => Resolve("PURCHASE_IMPORT_EDIT", UserAuthorization.CanCreateTransactions || UserAuthorization.CanEditTransactions);
        public bool CanReview => Resolve("PURCHASE_IMPORT_REVIEW", UserAuthorization.CanEditTransactions || IsAuthoriser);
        public bool CanTransfer => Resolve("PURCHASE_IMPORT_TRANSFER", IsAuthoriser && UserAuthorization.CanCreateTransactions);
        public bool CanReject => Resolve("PURCHASE_IMPORT_REJECT", IsAuthoriser);
        public bool CanDelete => Resolve("PURCHASE_IMPORT_DELETE", IsAuthoriser && UserAuthorization.CanDeleteTransactions);
        public bool CanManageMappings => Resolve("PURCHASE_IMPORT_MAPPING_MANAGE", IsAuthoriser);
        private static bool IsAuthoriser => UserAuthorization.Session?.IsSuperAdmin == true || UserAuthorization.Session?.IsAdmin == true || UserAuthorization.Session?.IsManager == true;

        private bool Resolve(string permissionCode, bool fallback)
        {
            var userId = UserAuthorization.Session?.CurrentUser?.Id;
            // A missing session or user, or an id of zero or less, skips the database and returns
            // the fallback.
            if (userId is not > 0) return fallback;
            try
            {
                // A stored row wins even when it denies: Allowed false gives false despite a true
                // fallback. No row gives null, so the fallback applies, as it does on any
                // exception.
                using var master = _databaseManager.GetMasterContext();
                return master.UserPermissions.AsNoTracking()
                    .Where(p => p.UserId == userId.Value && p.PermissionCode == permissionCode)
                    .Select(p => (bool?)p.Allowed)
                    .FirstOrDefault() ?? fallback;
            }
            catch { return fallback; }
        }
    }
}
