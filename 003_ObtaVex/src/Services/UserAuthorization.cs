/*
 * Answers permission questions for the signed-in user by reading flags from the session, which is
 * looked up through the app service provider on every access; a missing provider or session counts
 * as having no rights. List checks combine those flags by list kind. TryDeny warns with a dialog
 * and reports the refusal, while the Ensure methods throw UnauthorizedAccessException instead.
 * ApplyMenuAccess walks a WPF menu depth-first and normalizes each header. It enables and shows,
 * or disables and collapses, each item whose header maps to a permission, through fixed header
 * lists and tag keywords, and leaves unrecognised items untouched.
 */
using System;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Services
{
    /// <summary>
    /// Central permission helpers based on the current user session.
    /// </summary>
    public static class UserAuthorization
    {
        /// <summary>
        /// Looked up anew on each read, so every flag reflects whatever session is registered at
        /// that moment; null when there is no provider or no registered session.
        /// </summary>
        public static UserSessionContext? Session
            => AppServiceProvider.Current?.GetService<UserSessionContext>();

        /// <summary>
        /// Each flag falls back to false without a session, so a missing session denies everything.
        /// </summary>
        public static bool IsLoggedIn => Session?.IsLoggedIn ?? false;
        public static bool CanManageUsers => Session?.CanManageUsers ?? false;
        public static bool CanManageSettings => Session?.CanManageSettings ?? false;
        public static bool CanCreateTransactions => Session?.CanCreateTransactions ?? false;
        public static bool CanEditTransactions => Session?.CanEditTransactions ?? false;
        public static bool CanViewReports => Session?.CanViewReports ?? false;
        public static bool CanManageLicensing => Session?.CanManageLicensing ?? false;
        public static bool CanEditMasters => Session?.CanEditMasters ?? false;
        public static bool CanDeleteTransactions => Session?.CanDeleteTransactions ?? false;
        public static bool CanManageBackup => Session?.CanManageBackup ?? false;
        public static bool CanRunYearEnd => Session?.CanRunYearEnd ?? false;

        /// <summary>
        /// Opening a list needs any one of several related rights; e.g. a role with only
        /// CanViewReports can open Transaction, Master and Status lists but not Utility. Any other
        /// kind is open to every logged-in user.
        /// </summary>
        public static bool CanOpenList(UserListAccessKind kind) => kind switch
        {
            UserListAccessKind.Transaction => CanCreateTransactions || CanEditTransactions || CanViewReports,
            UserListAccessKind.Master => CanEditMasters || CanCreateTransactions || CanViewReports,
            UserListAccessKind.Status => CanCreateTransactions || CanEditTransactions || CanViewReports,
            UserListAccessKind.Utility => CanManageSettings || CanManageUsers || CanRunYearEnd || CanManageBackup,
            _ => IsLoggedIn
        };

        /// <summary>
        /// Only Transaction and Master lists allow creating; every other kind returns false
        /// whatever the role. On Master lists, create, edit and delete all hinge on CanEditMasters
        /// alone.
        /// </summary>
        public static bool CanCreateOnList(UserListAccessKind kind) => kind switch
        {
            UserListAccessKind.Transaction => CanCreateTransactions,
            UserListAccessKind.Master => CanEditMasters,
            _ => false
        };

        public static bool CanEditOnList(UserListAccessKind kind) => kind switch
        {
            UserListAccessKind.Transaction => CanEditTransactions,
            UserListAccessKind.Master => CanEditMasters,
            _ => false
        };

        /// <summary>
        /// On Transaction lists deleting needs its own right, separate from editing, while on
        /// Master lists the edit-masters right also covers deletion.
        /// </summary>
        public static bool CanDeleteOnList(UserListAccessKind kind) => kind switch
        {
            UserListAccessKind.Transaction => CanDeleteTransactions,
            UserListAccessKind.Master => CanEditMasters,
            _ => false
        };

        /// <summary>
        /// Returns true when the action is refused, so a caller can write "if (TryDeny(...))
        /// return;". A supplied detail replaces the whole default message, role line included.
        /// </summary>
        public static bool TryDeny(string actionLabel, bool allowed, string? detail = null)
        {
            if (allowed) return false;

            // The role shows as a dash when no session or role name is available.
            var msg = detail ?? $"You do not have permission to {actionLabel}.\n\nYour role: {Session?.CurrentRoleName ?? "—"}";
            System.Windows.MessageBox.Show(msg, "Access Denied",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return true;
        }

        /// <summary>
        /// Throwing counterpart of TryDeny; the label only fills the message, e.g. "sales invoices"
        /// gives "Your role (X) cannot create sales invoices."
        /// </summary>
        public static void EnsureCanCreateTransactions(string documentLabel = "transactions")
        {
            if (!CanCreateTransactions)
                throw new UnauthorizedAccessException($"Your role ({Session?.CurrentRoleName ?? "—"}) cannot create {documentLabel}.");
        }

        public static void EnsureCanEditTransactions(string documentLabel = "transactions")
        {
            if (!CanEditTransactions)
                throw new UnauthorizedAccessException($"Your role ({Session?.CurrentRoleName ?? "—"}) cannot edit existing {documentLabel}.");
        }

        public static void EnsureCanDeleteTransactions(string documentLabel = "transactions")
        {
            if (!CanDeleteTransactions)
                throw new UnauthorizedAccessException($"Your role ({Session?.CurrentRoleName ?? "—"}) cannot delete {documentLabel}.");
        }

        // ── Menu enforcement ──────────────────────────────────────────

        public static void ApplyMenuAccess(Menu? menu)
        {
            // A null menu is ignored without error.
            if (menu == null) return;
            foreach (MenuItem top in Enumerate(menu.Items))
                ApplyMenuItem(top);
        }

        private static void ApplyMenuItem(MenuItem item)
        {
            // Children are processed before the parent's own header is checked, so the early
            // returns below for blank or always-on headers never skip a submenu.
            foreach (MenuItem child in Enumerate(item.Items))
                ApplyMenuItem(child);

            var headerRaw = item.Header?.ToString();
            // E.g. "_Backup" becomes "backup" after MenuGoCatalog.StripNumberPrefix, underscore
            // removal, trimming and lowercasing; all header matching below compares against this
            // lowercase form.
            var header = Normalize(headerRaw);
            // An item without a text header is left as it is.
            if (string.IsNullOrEmpty(header)) return;

            // Always keep these enabled
            switch (header)
            {
                // These headers return before any check, so their items keep their current state
                // for every role.
                case "window":
                case "logout":
                case "help":
                case "file":
                case "exit":
                case "log out":
                case "dashboard":
                case "keyboard shortcuts":
                case "about":
                    return;
            }

            // Explicit header mappings win over everything else; null means no direct match and
            // hands over to the category checks below, tried in order.
            bool? allow = header switch
            {
                "user management" => CanManageUsers,
                "settings" => CanManageSettings,
                "backup" or "restore" or "rebuild database indexes" => CanManageBackup,
                "year-end process" or "year end process" => CanRunYearEnd,
                "transaction entry field settings" or "purchase margin preview" => CanManageSettings,
                _ => null
            };

            // Each ??= runs only while no answer exists, so the first matching category decides: a
            // header that also passes the transaction check, such as one whose tag holds "Sales",
            // is judged as a report by CanViewReports.
            allow ??= IsReportMenuItem(item, header) ? CanViewReports : null;
            allow ??= IsTransactionMenuItem(header) ? (CanCreateTransactions || CanEditTransactions || CanViewReports) : null;
            // Master menus are open to any role that can edit masters or work with transactions or
            // reports.
            allow ??= IsMasterMenuItem(header) ? (CanEditMasters || CanCreateTransactions || CanEditTransactions || CanViewReports) : null;
            allow ??= header is "status" or "party status" or "product status"
                ? (CanCreateTransactions || CanEditTransactions || CanViewReports) : null;

            // Only a definite answer changes the item; null (unrecognised header) leaves it as it
            // is. An allowed item is shown and enabled again, so after a role change it follows the
            // new role; the menu visibility settings are applied after this.
            if (allow != null)
            {
                // A refused item is both disabled and collapsed, so it can be neither seen nor
                // triggered by its access key.
                item.IsEnabled = allow.Value;
                item.Visibility = allow.Value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Decides in steps: master headers are excluded, fixed report group headers match, then
        /// keywords are searched in the tag and finally in the header text.
        /// </summary>
        private static bool IsReportMenuItem(MenuItem item, string header)
        {
            // A master item is never a report, even when its tag or header holds a report word
            // such as "Ledger" or "Hsn".
            if (IsMasterMenuItem(header))
                return false;

            switch (header)
            {
                case "reports":
                case "sales reports":
                case "stock reports":
                case "purchase reports":
                case "account reports":
                case "daily summaries":
                case "gst reports":
                case "analysis":
                    return true;
            }

            // Only a non-blank string tag is examined; keywords match case-insensitively anywhere
            // in it, e.g. a tag "StockSummaryReport" matches through "Stock".
            if (item.Tag is string tag && !string.IsNullOrWhiteSpace(tag))
            {
                if (tag.Contains("Register", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Report", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Stock", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Sales", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Purchase", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Gst", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Gstr", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Ledger", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Trial", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Balance", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("DayBook", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Profit", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Outstanding", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Summary", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Top", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Moving", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Expiry", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Valuation", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Statement", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Confirmation", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Hsn", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Performance", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Comparison", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Pending", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Alert", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Negative", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("Batch", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.Contains("CashBank", System.StringComparison.OrdinalIgnoreCase) ||
                    tag.StartsWith("GSTR", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Substring tests on the already lowercased header, so e.g. "purchase register" or
            // "party ledger" counts as a report, while exact master names such as "ledger account"
            // were excluded above.
            return header.Contains("register") || header.Contains("report") ||
                   header.Contains("gstr") || header.Contains("trial balance") ||
                   header.Contains("balance sheet") || header.Contains("profit") ||
                   header.Contains("day book") || header.Contains("ledger") ||
                   header.Contains("outstanding") || header.Contains("stock summary") ||
                   header.Contains("stock & sales") || header.Contains("near expiry") ||
                   header.Contains("hsn");
        }

        /// <summary>
        /// Exact matches on the normalized header only; "sales reports" does not match here even
        /// though "sales" does.
        /// </summary>
        private static bool IsTransactionMenuItem(string header) => header switch
        {
            "transactions" or "sales return" or "sales" or "stock" or "purchase" or "accounting"
                or "debit note" or "attendance" or "banking" or "receipt" or "payment"
                or "payroll" or "journal" or "cheque book management"
                or "pdc / advance cheque received" or "pdc / advance cheque given"
                or "blank security cheque given" or "bank deposit slip"
                or "bank reconciliation" or "account credit note"
                or "cheque printing (blank / filled)" or "sales invoice" or "sales challan"
                or "expiry return" or "sales return challan" or "sales order" or "stock entry"
                or "self expiry" or "credit note" or "purchase invoice" or "purchase challan"
                or "purchase expense" or "purchase return" or "receipt voucher"
                or "payment voucher" or "journal voucher" or "purchase return challan"
                or "purchase order" or "stock transfer" or "account debit note" => true,
            _ => false
        };

        /// <summary>
        /// Also used by IsReportMenuItem to keep items such as "hsn master" or "ledger account" out
        /// of the report category despite their report keywords.
        /// </summary>
        private static bool IsMasterMenuItem(string header) => header switch
        {
            "masters" or "product" or "party" or "shelf" or "main company" or "ledger group"
                or "company division" or "salesman" or "employee master" or "document series"
                or "product opening" or "city" or "area" or "unit" or "rack" or "tax" or "hsn"
                or "ledger account" or "ledger opening" or "transport" or "drug salt" or "levy type"
                or "item group" or "item category" or "drug schedule" or "opening stock"
                or "ledger account master" or "ledger account head master" or "ledger opening balance master"
                or "hsn master" or "product opening stock master" => true,
            _ => false
        };

        private static string Normalize(string? header)
        {
            // Blank or whitespace headers become empty, which ApplyMenuItem treats as nothing to
            // check.
            if (string.IsNullOrWhiteSpace(header)) return string.Empty;
            return MenuGoCatalog.StripNumberPrefix(header)
                .Replace("_", "", System.StringComparison.Ordinal)
                .Replace("&", "", System.StringComparison.Ordinal)
                .Trim()
                .ToLowerInvariant();
        }

        private static System.Collections.Generic.IEnumerable<MenuItem> Enumerate(ItemCollection items)
        {
            // Yields MenuItem entries only, lazily, so separators and other non-menu entries in
            // the collection are skipped.
            foreach (var o in items)
                if (o is MenuItem m) yield return m;
        }
    }
}
