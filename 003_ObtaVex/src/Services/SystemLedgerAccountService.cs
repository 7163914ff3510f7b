/*
 * Seeds and maintains the master database's system ledger roles, meaning the fixed roles such as
 * sales, GST, cash and rounding, each pointing at a party row that acts as a ledger account.
 * EnsureDefaults creates any missing account groups and default parties, then any missing role
 * settings, and finally re-points settings whose party is gone or inactive. Lookups go through a
 * per-instance role-to-(party id, group id) cache that every write clears. When the cache is
 * empty, the next lookup reruns the seeding before reloading it. Each public method opens and
 * disposes its own master context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    /// <summary>
    /// Lists every system ledger role and maps each one to the label shown for it.
    /// </summary>
    internal static class SystemLedgerRoleNames
    {
        /// <summary>
        /// Gives the roles in a fixed order, which differs from the display dictionary's order. For
        /// example, purchase comes before sales here.
        /// </summary>
        internal static IReadOnlyList<SystemLedgerRole> AllRoles { get; } =
        [
            SystemLedgerRole.PurchaseAccount,
            SystemLedgerRole.SalesAccount,
            SystemLedgerRole.CgstAccount,
            SystemLedgerRole.SgstAccount,
            SystemLedgerRole.IgstAccount,
            SystemLedgerRole.RoundingAccount,
            SystemLedgerRole.DiscountReceivedAccount,
            SystemLedgerRole.DiscountGivenAccount,
            SystemLedgerRole.SalesReturnAccount,
            SystemLedgerRole.PurchaseReturnAccount,
            SystemLedgerRole.DebitNoteAccount,
            SystemLedgerRole.CreditNoteAccount,
            SystemLedgerRole.SupplierDebitNoteAccount,
            SystemLedgerRole.SupplierCreditNoteAccount,
            SystemLedgerRole.CashAccount,
            SystemLedgerRole.BankAccount,
            SystemLedgerRole.FreightChargesAccount,
            SystemLedgerRole.TcsPayableAccount,
            SystemLedgerRole.TcsReceivableAccount,
            SystemLedgerRole.AdjustmentAccount
        ];

        private static readonly IReadOnlyDictionary<SystemLedgerRole, string> DisplayNames =
            new Dictionary<SystemLedgerRole, string>
            {
                [SystemLedgerRole.SalesAccount] = "Sales Account",
                [SystemLedgerRole.PurchaseAccount] = "Purchase Account",
                [SystemLedgerRole.CgstAccount] = "CGST Account",
                [SystemLedgerRole.SgstAccount] = "SGST Account",
                [SystemLedgerRole.IgstAccount] = "IGST Account",
                [SystemLedgerRole.RoundingAccount] = "Rounding Off Account",
                [SystemLedgerRole.DiscountReceivedAccount] = "Discount Received Account",
                [SystemLedgerRole.DiscountGivenAccount] = "Discount Allowed Account",
                [SystemLedgerRole.SalesReturnAccount] = "Sales Return Account",
                [SystemLedgerRole.PurchaseReturnAccount] = "Purchase Return Account",
                [SystemLedgerRole.DebitNoteAccount] = "Debit Note Account (Customer)",
                [SystemLedgerRole.CreditNoteAccount] = "Credit Note Account (Customer)",
                [SystemLedgerRole.SupplierDebitNoteAccount] = "Supplier Debit Note Account",
                [SystemLedgerRole.SupplierCreditNoteAccount] = "Supplier Credit Note Account",
                [SystemLedgerRole.CashAccount] = "Cash Account",
                [SystemLedgerRole.BankAccount] = "Bank Account",
                [SystemLedgerRole.FreightChargesAccount] = "Freight / Other Charges Account",
                [SystemLedgerRole.TcsPayableAccount] = "TCS Payable Account",
                [SystemLedgerRole.TcsReceivableAccount] = "TCS Receivable Account",
                [SystemLedgerRole.AdjustmentAccount] = "Adjustment Account",
            };

        /// <summary>
        /// A role with no label falls back to its enum name, so adding a role without a label still
        /// yields text rather than an exception.
        /// </summary>
        internal static string GetDisplayName(SystemLedgerRole role) =>
            DisplayNames.TryGetValue(role, out var name) ? name : role.ToString();
    }

    public class SystemLedgerAccountService : ISystemLedgerAccountService
    {
        private readonly IDatabaseManager _databaseManager;
        /// <summary>
        /// Null means the cache must be rebuilt. GroupId is 0 when the mapped party has no account
        /// group.
        /// </summary>
        private Dictionary<SystemLedgerRole, (int PartyId, int GroupId)>? _cache;

        public SystemLedgerAccountService(IDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        /// <summary>
        /// Only inserts rows and never overwrites existing parties or settings, so it can be called
        /// repeatedly. The one exception is the repair pass, which re-points settings whose party
        /// is missing or inactive.
        /// </summary>
        public void EnsureDefaults()
        {
            using var context = _databaseManager.GetMasterContext();
            MasterDatabaseSchemaUpgrader.EnsureUpToDate(context);
            // One timestamp is shared by all rows created in this run.
            var now = DateTime.Now;

            EnsureAccountGroups(context, now);

            // Case-insensitive, so a seed's group code matches the stored code whatever its case.
            var groupMap = context.LedgerAccountGroups
                .AsNoTracking()
                .ToDictionary(g => g.Code, g => g.Id, StringComparer.OrdinalIgnoreCase);

            foreach (var seed in MasterSeedData.DefaultLedgerAccounts)
            {
                if (context.Parties.Any(a => a.Code == seed.Code)) continue;
                // A seed whose group does not exist is skipped silently, so no party is created
                // for it.
                if (!groupMap.TryGetValue(seed.GroupCode, out var gId)) continue;

                // Parties whose seed group is cash or bank default to cash billing, and all others
                // default to credit.
                context.Parties.Add(new Party
                {
                    Code = MasterTextNormalizer.ToUpperRequired(seed.Code),
                    Name = MasterTextNormalizer.ToUpperRequired(seed.Name),
                    LedgerAccountGroupId = gId,
                    DefaultBillType = PartyAccountHelper.IsCashOrBankGroupCode(seed.GroupCode)
                        ? BillType.Cash
                        : BillType.Credit,
                    IsSystemAccount = seed.IsSystem,
                    IsActive = true,
                    CreatedDate = now
                });
            }

            // Saved here so the new parties have database ids before the code-to-id map below is
            // read.
            context.SaveChanges();

            // Case-insensitive because stored codes are uppercased by the normalizer, while
            // mapping codes are looked up as written.
            var partyMap = context.Parties
                .AsNoTracking()
                .ToDictionary(a => a.Code, a => a.Id, StringComparer.OrdinalIgnoreCase);

            foreach (var (role, code) in MasterSeedData.DefaultSystemLedgerMappings)
            {
                // An existing setting for a role is never replaced here, even if it points
                // elsewhere.
                if (context.SystemLedgerAccountSettings.Any(s => s.Role == role)) continue;
                if (!partyMap.TryGetValue(code, out var partyId)) continue;

                context.SystemLedgerAccountSettings.Add(new SystemLedgerAccountSetting
                {
                    Role = role,
                    PartyId = partyId,
                    CreatedDate = now
                });
            }

            // RepairBrokenMappings opens its own context, so it reads only settings that are
            // already saved. Settings added above are saved afterwards by this context.
            RepairBrokenMappings();
            context.SaveChanges();
            _cache = null;
        }

        public IReadOnlyList<SystemLedgerAccountSetting> GetAllMappings()
        {
            using var context = _databaseManager.GetMasterContext();
            return context.SystemLedgerAccountSettings
                .AsNoTracking()
                .Include(s => s.Party)
                .OrderBy(s => s.Role)
                .ToList();
        }

        /// <summary>
        /// For each setting whose party is missing or inactive, looks up the role's default ledger
        /// code and re-points the setting to the active party with that code. For example, if the
        /// cash role points at a deactivated party and the default cash code exists and is active,
        /// the setting takes that party's id.
        /// </summary>
        public void RepairBrokenMappings()
        {
            using var context = _databaseManager.GetMasterContext();
            // Only active parties are candidates, so a default code whose party is itself inactive
            // leaves the setting unchanged.
            var partyMap = context.Parties
                .Where(a => a.IsActive)
                .AsNoTracking()
                .ToDictionary(a => a.Code, a => a.Id, StringComparer.OrdinalIgnoreCase);

            var settings = context.SystemLedgerAccountSettings.ToList();
            bool changed = false;
            foreach (var setting in settings)
            {
                var partyOk = context.Parties.Any(a => a.Id == setting.PartyId && a.IsActive);
                if (partyOk) continue;

                // A role with no default mapping yields a default tuple whose LedgerCode is null, so the
                // setting is left unchanged.
                var code = MasterSeedData.DefaultSystemLedgerMappings
                    .FirstOrDefault(m => m.Role == setting.Role).LedgerCode;
                if (string.IsNullOrEmpty(code) || !partyMap.TryGetValue(code, out var fixedId)) continue;

                setting.PartyId = fixedId;
                setting.ModifiedDate = DateTime.Now;
                changed = true;
            }

            // Nothing is written when every setting already points at an active party.
            if (changed)
                context.SaveChanges();

            _cache = null;
        }

        public int GetPartyId(SystemLedgerRole role)
        {
            EnsureLoaded();
            // Throws rather than returning 0, so callers never post against a nonexistent party
            // id.
            if (_cache!.TryGetValue(role, out var v)) return v.PartyId;
            throw new InvalidOperationException($"System ledger account not configured for role '{role}'.");
        }

        public int GetLedgerAccountGroupId(SystemLedgerRole role)
        {
            EnsureLoaded();
            if (_cache!.TryGetValue(role, out var v)) return v.GroupId;
            throw new InvalidOperationException($"System ledger account group not configured for role '{role}'.");
        }

        public void SetParty(SystemLedgerRole role, int partyId)
        {
            using var context = _databaseManager.GetMasterContext();
            // Rejects inactive parties, matching the repair rule, so the repair pass would not
            // immediately undo this choice.
            var party = context.Parties.AsNoTracking().FirstOrDefault(a => a.Id == partyId && a.IsActive);
            if (party is null)
                throw new InvalidOperationException($"Party/ledger account {partyId} not found or inactive.");

            // Updates the existing setting for the role, or adds one if none exists.
            var setting = context.SystemLedgerAccountSettings.FirstOrDefault(s => s.Role == role);
            if (setting is null)
            {
                context.SystemLedgerAccountSettings.Add(new SystemLedgerAccountSetting
                {
                    Role = role,
                    PartyId = partyId,
                    CreatedDate = DateTime.Now
                });
            }
            else
            {
                setting.PartyId = partyId;
                setting.ModifiedDate = DateTime.Now;
            }

            context.SaveChanges();
            // Clears the cache so the next lookup reloads it, which also reruns EnsureDefaults.
            _cache = null;
        }

        /// <summary>
        /// Adds each seeded group whose code is missing, compared case-insensitively, then links
        /// parents across all groups.
        /// </summary>
        private static void EnsureAccountGroups(MasterDbContext context, DateTime now)
        {
            var existingCodes = context.LedgerAccountGroups
                .Select(g => g.Code)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var added = false;
            foreach (var seed in MasterSeedData.AccountGroupSeeds)
            {
                if (existingCodes.Contains(seed.Code)) continue;

                context.LedgerAccountGroups.Add(new LedgerAccountGroup
                {
                    Code = seed.Code,
                    Name = seed.Name,
                    Nature = seed.Nature,
                    FinancialStatement = seed.Statement,
                    PrintMode = AccountGroupPrintMode.Detail,
                    PrimaryPurpose = seed.Purpose,
                    IsActive = true,
                    CreatedDate = now
                });
                added = true;
            }

            // Saved before the reload, because a query does not return entities that are added but
            // unsaved. Without this save, the new groups would miss parent linking.
            if (added)
                context.SaveChanges();

            // Loaded with tracking so that parent changes made by the linker are written by the
            // following SaveChanges.
            var groups = context.LedgerAccountGroups.ToList();
            MasterSeedData.LinkAccountGroupParents(groups);
            context.SaveChanges();
        }

        private void EnsureLoaded()
        {
            if (_cache is not null) return;

            // Seeding runs before every rebuild, so the first lookup after any write also repairs
            // broken mappings.
            EnsureDefaults();
            using var context = _databaseManager.GetMasterContext();
            // The inner join drops settings whose party row no longer exists, and the lookup for
            // such a role then throws. ToDictionary throws if two settings share a role.
            _cache = context.SystemLedgerAccountSettings
                .AsNoTracking()
                .Join(context.Parties.AsNoTracking(),
                    setting => setting.PartyId,
                    party => party.Id,
                    (setting, party) => new
                    {
                        setting.Role,
                        party.Id,
                        GroupId = party.LedgerAccountGroupId ?? 0
                    })
                .ToDictionary(x => x.Role, x => (x.Id, x.GroupId));
        }
    }
}
