/*
 * Carries out bulk upkeep on master records and year documents: field edits across many rows,
 * deletes that are checked first, merging one master record into another, and folding legacy
 * account groups onto the seeded chart. Master rows are read and written through contexts from
 * IDatabaseManager. Document deletes are handed to ITransactionEngine, and party and product
 * delete checks go to AuditTrailService. A merge opens one transaction on the master context, and
 * every helper context it uses (year contexts, foreign key rewrites, snapshot rewrites) joins that
 * connection and transaction, so those helpers only work after BeginTransactionAsync. Each public
 * method returns a BulkOpResult that gathers per-row Ok, Skip and Fail messages.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Reckon-style bulk operations: grid bulk-edit, multi-delete, FK merge, and Reckon→seed account-group remap.
/// </summary>
public sealed class BulkMaintenanceEngine : IBulkMaintenanceEngine
{
    /// <summary>
    /// Source of master, active-year, per-year and unfiltered year contexts. Each method disposes
    /// every context it takes from here.
    /// </summary>
    private readonly IDatabaseManager _db;
    /// <summary>
    /// Used only by MultiDeleteTransactionsAsync, which hands each document delete to it.
    /// </summary>
    private readonly ITransactionEngine _transactions;
    /// <summary>
    /// Built in the constructor on the same database manager. Its CanDeleteParty and
    /// CanDeleteProduct answer the delete check for those two kinds.
    /// </summary>
    private readonly AuditTrailService _audit;

    public BulkMaintenanceEngine(IDatabaseManager db, ITransactionEngine transactions)
    {
        // A null dependency fails at construction rather than on the first bulk call.
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _transactions = transactions ?? throw new ArgumentNullException(nameof(transactions));
        // Created here instead of injected, so its lifetime follows this engine.
        _audit = new AuditTrailService(db);
    }

    /// <summary>
    /// Maps legacy Reckon account groups onto the Phase-1 seeded chart before legacy-code mapping runs.
    /// Matches by seeded code first, then by canonical name (e.g. Indirect Expenses → Indirect Exps.).
    /// </summary>
    public async Task<BulkOpResult> RemapReckonAccountGroupsAsync(CancellationToken cancellationToken = default)
    {
        // Holds one Ok line per remapped group, or a single Skip when nothing matched.
        var result = new BulkOpResult();
        await using var master = _db.GetMasterContext();

        // Loads every group into memory. These tracked instances are edited further down
        // (LegacyCode, IsActive) and written by the SaveChangesAsync inside the transaction.
        var allGroups = await master.LedgerAccountGroups.ToListAsync(cancellationToken);
        // Case-insensitive set of the codes used by the seeded chart, taken from the catalog's
        // name-to-code values.
        var seededCodes = new HashSet<string>(AccountGroupAliasCatalog.SeededCodeByName.Values, StringComparer.OrdinalIgnoreCase);
        // Indexes seeded groups by code. When several groups share a code, the first one loaded
        // becomes the only target for that code.
        var seededByCode = allGroups
            .Where(g => seededCodes.Contains(g.Code))
            .GroupBy(g => g.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Fallback index keyed by trimmed, case-insensitive name, built only from groups whose
        // name is a key of SeededCodeByName.
        var seededByName = allGroups
            .Where(g => AccountGroupAliasCatalog.SeededCodeByName.ContainsKey(g.Name))
            .GroupBy(g => g.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Source group id mapped to target seeded group id. Only groups that must move get an
        // entry.
        var remap = new Dictionary<int, int>();
        foreach (var group in allGroups)
        {
            // Groups whose name resolves to no canonical name are left alone.
            var canonical = AccountGroupAliasCatalog.ResolveCanonicalName(group.Name);
            if (string.IsNullOrWhiteSpace(canonical))
                continue;

            LedgerAccountGroup? target = null;
            // A code match takes precedence. The name index is used when the canonical name has no
            // seeded code, or when no loaded group carries that code.
            if (AccountGroupAliasCatalog.TryGetSeededCode(canonical, out var seedCode)
                && seededByCode.TryGetValue(seedCode, out var bySeed))
            {
                target = bySeed;
            }
            else if (seededByName.TryGetValue(canonical, out var byName))
            {
                target = byName;
            }

            // Without this check a seeded group would map onto itself. Example: group 42 named
            // Indirect Expenses resolves to Indirect Exps.; if seeded group 7 holds that code,
            // remap gets 42 → 7, while group 7 itself maps to 7 and is skipped.
            if (target is null || target.Id == group.Id)
                continue;

            remap[group.Id] = target.Id;
        }

        // When nothing needs to move, no transaction is opened and the result holds a single Skip.
        if (remap.Count == 0)
        {
            result.Skip("No Reckon-style account groups needed remapping onto the seeded chart.");
            return result;
        }

        // One transaction covers both the raw party updates and the tracked group edits, so the
        // parties and the groups change together.
        await using var tx = await master.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // Pairs are handled one at a time, and each pair adds its own Ok line.
            foreach (var (fromId, toId) in remap)
            {
                // EF turns the {0} and {1} placeholders into parameters. Every party in the source
                // group is moved to the target, and the affected row count is returned.
                var moved = await master.Database.ExecuteSqlRawAsync(
                    "UPDATE master.\"Parties\" SET \"LedgerAccountGroupId\" = {0} WHERE \"LedgerAccountGroupId\" = {1}",
                    toId,
                    fromId);

                // Both ids came out of allGroups, so First finds the already tracked instances.
                var fromGroup = allGroups.First(g => g.Id == fromId);
                var toGroup = allGroups.First(g => g.Id == toId);
                // A legacy code is copied only into a target that has none. When several sources
                // fold onto one target, the first source processed supplies it.
                if (!string.IsNullOrWhiteSpace(fromGroup.LegacyCode) && string.IsNullOrWhiteSpace(toGroup.LegacyCode))
                    toGroup.LegacyCode = fromGroup.LegacyCode;

                // The source group is kept and only marked inactive. It is not deleted.
                fromGroup.IsActive = false;
                result.Ok($"Remapped group '{fromGroup.Name}' (Id {fromId}) → '{toGroup.Name}' (Id {toId}); parties moved: {moved}.");
            }

            // The tracked edits must be saved before the commit, or they would fall outside the
            // transaction.
            await master.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // The rollback undoes the party moves and group edits, but Ok lines added before the
            // failure stay in the result next to the Fail.
            await tx.RollbackAsync(cancellationToken);
            result.Fail("Account-group remap failed: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Writes the flagged fields from request onto every selected row of one master kind. Each Set
    /// flag decides whether its value is copied, and the value is copied as given. Party and
    /// product allow several fields to be set; every other kind can only change IsActive.
    /// </summary>
    public async Task<BulkOpResult> MultiEditMastersAsync(BulkMasterEditRequest request, CancellationToken cancellationToken = default)
    {
        var result = new BulkOpResult();
        // An empty selection returns at once, without opening a context.
        if (request.Ids.Count == 0)
        {
            result.Skip("No rows selected.");
            return result;
        }

        await using var master = _db.GetMasterContext();

        switch (request.Kind)
        {
            case BulkMasterKind.Party:
            {
                // Ids with no matching row are not reported; only rows that were found produce
                // messages.
                var rows = await master.Parties.Where(p => request.Ids.Contains(p.Id)).ToListAsync(cancellationToken);
                foreach (var row in rows)
                {
                    // System accounts are never edited, whatever the flags say.
                    if (row.IsSystemAccount)
                    {
                        result.Skip($"Party {row.Code}: system account skipped.");
                        continue;
                    }
                    if (request.SetAreaId) row.AreaId = request.AreaId;
                    if (request.SetCityId) row.CityId = request.CityId;
                    if (request.SetStateId) row.StateId = request.StateId;
                    if (request.SetRootId) row.RootId = request.RootId;
                    if (request.SetCategoryId) row.CategoryId = request.CategoryId;
                    if (request.SetLedgerAccountGroupId) row.LedgerAccountGroupId = request.LedgerAccountGroupId;
                    if (request.SetSalesmanId) row.SalesmanId = request.SalesmanId;
                    if (request.SetDeliveryManId) row.DeliveryManId = request.DeliveryManId;
                    // A null IsActive leaves each row's active state as it is.
                    if (request.IsActive.HasValue) row.IsActive = request.IsActive.Value;
                    // Set on every party that is not a system account, even when no flag was set.
                    row.ModifiedDate = DateTime.Now;
                    result.Ok($"Party {row.Code} updated.");
                }
                break;
            }
            case BulkMasterKind.Product:
            {
                var rows = await master.Products.Where(p => request.Ids.Contains(p.Id)).ToListAsync(cancellationToken);
                foreach (var row in rows)
                {
                    // Unlike the other product fields, a null CompanyDivisionId keeps the current
                    // division instead of writing null. Products have no system-row check.
                    if (request.SetCompanyDivisionId) row.CompanyDivisionId = request.CompanyDivisionId ?? row.CompanyDivisionId;
                    if (request.SetItemGroupId) row.ItemGroupId = request.ItemGroupId;
                    if (request.SetItemCategoryId) row.ItemCategoryId = request.ItemCategoryId;
                    if (request.SetDrugSaltId) row.DrugSaltId = request.DrugSaltId;
                    if (request.SetDrugScheduleId) row.DrugScheduleId = request.DrugScheduleId;
                    if (request.SetTaxId) row.TaxId = request.TaxId;
                    if (request.SetHsnId) row.HSNId = request.HsnId;
                    if (request.IsActive.HasValue) row.IsActive = request.IsActive.Value;
                    row.ModifiedDate = DateTime.Now;
                    result.Ok($"Product {row.Code} updated.");
                }
                break;
            }
            case BulkMasterKind.LedgerAccountGroup:
                // Each remaining kind loads its selected rows and passes them to ApplyActive, with
                // its Code as the message key and a label for messages.
                ApplyActive(await master.LedgerAccountGroups.Where(g => request.Ids.Contains(g.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Account group");
                break;
            case BulkMasterKind.LedgerGroup:
                ApplyActive(await master.LedgerGroups.Where(g => request.Ids.Contains(g.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Ledger group");
                break;
            case BulkMasterKind.Area:
                ApplyActive(await master.Areas.Where(a => request.Ids.Contains(a.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Area");
                break;
            case BulkMasterKind.City:
                ApplyActive(await master.Cities.Where(c => request.Ids.Contains(c.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "City");
                break;
            case BulkMasterKind.State:
                ApplyActive(await master.States.Where(s => request.Ids.Contains(s.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "State");
                break;
            case BulkMasterKind.Root:
                ApplyActive(await master.Roots.Where(r => request.Ids.Contains(r.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Route");
                break;
            case BulkMasterKind.Category:
                ApplyActive(await master.Categories.Where(c => request.Ids.Contains(c.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Category");
                break;
            case BulkMasterKind.Salesman:
                ApplyActive(await master.Salesmen.Where(s => request.Ids.Contains(s.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Salesman");
                break;
            case BulkMasterKind.DeliveryMan:
                ApplyActive(await master.DeliveryMen.Where(d => request.Ids.Contains(d.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Delivery man");
                break;
            case BulkMasterKind.Transport:
                ApplyActive(await master.Transports.Where(t => request.Ids.Contains(t.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Transport");
                break;
            case BulkMasterKind.CompanyDivision:
                ApplyActive(await master.CompanyDivisions.Where(d => request.Ids.Contains(d.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Division");
                break;
            case BulkMasterKind.MainCompany:
                ApplyActive(await master.MainCompanies.Where(c => request.Ids.Contains(c.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Company");
                break;
            case BulkMasterKind.ItemGroup:
                ApplyActive(await master.ItemGroups.Where(g => request.Ids.Contains(g.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Item group");
                break;
            case BulkMasterKind.ItemCategory:
                ApplyActive(await master.ItemCategories.Where(c => request.Ids.Contains(c.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Item category");
                break;
            case BulkMasterKind.DrugSalt:
                ApplyActive(await master.DrugSalts.Where(d => request.Ids.Contains(d.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Drug salt");
                break;
            case BulkMasterKind.DrugSchedule:
                ApplyActive(await master.DrugSchedules.Where(d => request.Ids.Contains(d.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Drug schedule");
                break;
            case BulkMasterKind.HSN:
                ApplyActive(await master.HSNs.Where(h => request.Ids.Contains(h.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "HSN");
                break;
            case BulkMasterKind.Tax:
                ApplyActive(await master.Taxes.Where(t => request.Ids.Contains(t.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Tax");
                break;
            case BulkMasterKind.RetailPatient:
                ApplyActive(await master.RetailPatients.Where(p => request.Ids.Contains(p.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Retail patient");
                break;
            case BulkMasterKind.RetailDoctor:
                ApplyActive(await master.RetailDoctors.Where(d => request.Ids.Contains(d.Id)).ToListAsync(cancellationToken),
                    request, result, r => r.Code, "Retail doctor");
                break;
            // An unknown kind returns before SaveChangesAsync, so nothing is written.
            default:
                result.Fail("Unsupported master kind.");
                return result;
        }

        // A single SaveChangesAsync writes every edited row of the chosen kind.
        await master.SaveChangesAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Generic IsActive setter for master kinds that have no typed edit path. It finds the property
    /// by reflection once per call, and writes it only when the request carries a value and the
    /// property exists and is writable.
    /// </summary>
    private static void ApplyActive<T>(List<T> rows, BulkMasterEditRequest request, BulkOpResult result,
        Func<T, string> codeSelector, string label) where T : class
    {
        var prop = typeof(T).GetProperty("IsActive");
        foreach (var row in rows)
        {
            if (request.IsActive.HasValue && prop is not null && prop.CanWrite)
                prop.SetValue(row, request.IsActive.Value);
            // An Ok line is added for every row, whether or not a value was written.
            result.Ok($"{label} {codeSelector(row)} updated.");
        }
    }

    /// <summary>
    /// Edits header fields of the selected documents in the active year and keeps their ledger
    /// postings in step. Everything runs in one transaction on one context, so the whole selection
    /// commits or rolls back together.
    /// </summary>
    public async Task<BulkOpResult> MultiEditTransactionsAsync(BulkTransactionEditRequest request,
        CancellationToken cancellationToken = default)
    {
        var result = new BulkOpResult();
        if (request.Ids.Count == 0)
        {
            result.Skip("No documents selected.");
            return result;
        }

        // Only the active year is opened, so ids belonging to other years are not found and get no
        // message.
        await using var year = _db.GetActiveYearContext();
        await using var tx = await year.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            switch (request.Kind)
            {
                case BulkTransactionKind.SalesInvoice:
                    await EditSalesInvoicesAsync(year, request, result, cancellationToken);
                    break;
                case BulkTransactionKind.PurchaseInvoice:
                    await EditPurchaseInvoicesAsync(year, request, result, cancellationToken);
                    break;
                case BulkTransactionKind.CreditNote:
                    await EditCreditNotesAsync(year, request, result, cancellationToken);
                    break;
                case BulkTransactionKind.DebitNote:
                    await EditDebitNotesAsync(year, request, result, cancellationToken);
                    break;
                case BulkTransactionKind.ReceiptVoucher:
                    await EditReceiptsAsync(year, request, result, cancellationToken);
                    break;
                case BulkTransactionKind.PaymentVoucher:
                    await EditPaymentsAsync(year, request, result, cancellationToken);
                    break;
                // An unsupported kind adds a Fail, but the save and commit still run with nothing
                // changed.
                default:
                    result.Fail("Unsupported transaction kind.");
                    break;
            }

            // Saves the headers, postings and allocations edited by the helper before the commit.
            await year.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // The rollback undoes every row, but Ok lines already added stay alongside the Fail.
            await tx.RollbackAsync(cancellationToken);
            result.Fail("Transaction multi-edit failed: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Runs the same delete check as MultiDeleteMastersAsync without changing anything. Duplicate
    /// ids are reported once, and each blocked id carries the reason from CanDeleteMasterAsync.
    /// </summary>
    public async Task<BulkOpResult> PreviewDeleteMastersAsync(BulkMasterKind kind, IReadOnlyList<int> ids,
        CancellationToken cancellationToken = default)
    {
        var result = new BulkOpResult();
        foreach (var id in ids.Distinct())
        {
            var (canDelete, reason) = await CanDeleteMasterAsync(kind, id, cancellationToken);
            if (canDelete)
                result.Ok($"Id {id}: can delete.");
            else
                result.Skip($"Id {id}: {reason}");
        }
        return result;
    }

    public async Task<BulkOpResult> MultiDeleteMastersAsync(BulkMasterKind kind, IReadOnlyList<int> ids,
        CancellationToken cancellationToken = default)
    {
        // Rows are deleted and saved one id at a time, so each id gets its own Ok, Skip or Fail.
        var result = new BulkOpResult();
        await using var master = _db.GetMasterContext();

        // Distinct stops a repeated id from being checked and deleted twice.
        foreach (var id in ids.Distinct())
        {
            // The check opens its own contexts and does not use the master context of this method.
            var (canDelete, reason) = await CanDeleteMasterAsync(kind, id, cancellationToken);
            if (!canDelete)
            {
                result.Skip($"Id {id}: {reason}");
                continue;
            }

            try
            {
                // Parties get two more checks here: a missing row and a system account are
                // skipped. For other kinds, a missing id falls through to DeleteMasterRowAsync,
                // whose FirstAsync throws, and the id is recorded as a Fail.
                if (kind == BulkMasterKind.Party)
                {
                    var party = await master.Parties.FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
                    if (party is null) { result.Skip($"Party {id} not found."); continue; }
                    if (party.IsSystemAccount) { result.Skip($"Party {party.Code}: system account."); continue; }
                }

                // The label is read before the delete, because the row is gone afterwards. When no
                // label is found, the text falls back to "Id n".
                var label = await DescribeMasterAsync(master, kind, id, cancellationToken) ?? $"Id {id}";
                await DeleteMasterRowAsync(master, kind, id, cancellationToken);
                // Saving per id means one failing row does not hold back the rows already deleted.
                await master.SaveChangesAsync(cancellationToken);
                result.Ok($"Deleted {label}.");
            }
            catch (Exception ex)
            {
                // A failure on one id is recorded and the loop goes on. Rows that were removed
                // successfully stay saved, since there is no shared transaction.
                master.ChangeTracker.Clear();
                result.Fail($"Id {id}: {ex.Message}");
            }
        }

        // Each removal is saved as it is made; this final call saves anything still tracked.
        await master.SaveChangesAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Checks only that each id exists in the active year. It does not test whether the transaction
    /// engine would accept the delete. An unsupported kind counts as not found.
    /// </summary>
    public async Task<BulkOpResult> PreviewDeleteTransactionsAsync(BulkTransactionKind kind, IReadOnlyList<int> ids,
        CancellationToken cancellationToken = default)
    {
        var result = new BulkOpResult();
        await using var year = _db.GetActiveYearContext();
        foreach (var id in ids.Distinct())
        {
            var exists = kind switch
            {
                BulkTransactionKind.SalesInvoice => await year.SalesInvoices.AnyAsync(x => x.Id == id, cancellationToken),
                BulkTransactionKind.PurchaseInvoice => await year.PurchaseInvoices.AnyAsync(x => x.Id == id, cancellationToken),
                BulkTransactionKind.CreditNote => await year.CreditNotes.AnyAsync(x => x.Id == id, cancellationToken),
                BulkTransactionKind.DebitNote => await year.DebitNotes.AnyAsync(x => x.Id == id, cancellationToken),
                BulkTransactionKind.ReceiptVoucher => await year.ReceiptVouchers.AnyAsync(x => x.Id == id, cancellationToken),
                BulkTransactionKind.PaymentVoucher => await year.PaymentVouchers.AnyAsync(x => x.Id == id, cancellationToken),
                _ => false
            };
            if (exists)
                result.Ok($"Id {id}: will delete via transaction engine.");
            else
                result.Skip($"Id {id}: not found in active year.");
        }
        return result;
    }

    /// <summary>
    /// Each distinct id is deleted separately through the transaction engine, with no shared
    /// context or transaction. A failure is recorded as a Fail for that id and the loop moves on to
    /// the next one.
    /// </summary>
    public async Task<BulkOpResult> MultiDeleteTransactionsAsync(BulkTransactionKind kind, IReadOnlyList<int> ids,
        CancellationToken cancellationToken = default)
    {
        var result = new BulkOpResult();
        // Repeated ids are deleted once.
        foreach (var id in ids.Distinct())
        {
            try
            {
                switch (kind)
                {
                    case BulkTransactionKind.SalesInvoice: await _transactions.DeleteSalesInvoice(id); break;
                    case BulkTransactionKind.PurchaseInvoice: await _transactions.DeletePurchaseInvoice(id); break;
                    // Credit notes map to the engine's sales-return delete, and debit notes to its
                    // purchase-return delete.
                    case BulkTransactionKind.CreditNote: await _transactions.DeleteSalesReturn(id); break;
                    case BulkTransactionKind.DebitNote: await _transactions.DeletePurchaseReturn(id); break;
                    case BulkTransactionKind.ReceiptVoucher: await _transactions.DeleteReceiptVoucher(id); break;
                    case BulkTransactionKind.PaymentVoucher: await _transactions.DeletePaymentVoucher(id); break;
                }
                result.Ok($"Deleted {kind} Id {id}.");
            }
            catch (Exception ex)
            {
                result.Fail($"{kind} Id {id}: {ex.Message}");
            }
        }
        return result;
    }

    /// <summary>
    /// Read-only dry run of MergeMastersAsync: it checks both ids and lists every catalog column
    /// that references fromId, with its row count. Only positive counts are listed.
    /// </summary>
    public async Task<BulkOpResult> PreviewMergeAsync(BulkMasterKind kind, int fromId, int toId,
        CancellationToken cancellationToken = default)
    {
        var result = new BulkOpResult();
        // Merging a row into itself is refused before any database work.
        if (fromId == toId)
        {
            result.Fail("From and To must be different.");
            return result;
        }

        await using var master = _db.GetMasterContext();
        // DescribeMasterAsync serves as both the existence check and the label source.
        var fromLabel = await DescribeMasterAsync(master, kind, fromId, cancellationToken);
        var toLabel = await DescribeMasterAsync(master, kind, toId, cancellationToken);
        if (fromLabel is null || toLabel is null)
        {
            result.Fail("From or To master was not found.");
            return result;
        }

        result.Ok($"Merge {fromLabel} → {toLabel}.");
        // Each count opens its own context through CountFkAsync.
        foreach (var target in MasterMergeFkCatalog.GetTargets(kind))
        {
            var count = await CountFkAsync(target, fromId, cancellationToken);
            if (count > 0)
                result.Ok($"{target.Schema}.{target.Table}.{target.Column}: {count} row(s).");
        }

        return result;
    }

    /// <summary>
    /// Merges the source master into the target inside one transaction. Stock batches and opening
    /// balances are combined first, while their rows still carry fromId. Then every catalog foreign
    /// key column is rewritten, retail snapshots are refreshed, and the source row is deleted last,
    /// once nothing should still point to it.
    /// </summary>
    public async Task<BulkOpResult> MergeMastersAsync(BulkMasterKind kind, int fromId, int toId,
        CancellationToken cancellationToken = default)
    {
        var result = new BulkOpResult();
        // Same guards as the preview, and they run before any transaction is opened.
        if (fromId == toId)
        {
            result.Fail("From and To must be different.");
            return result;
        }

        await using var master = _db.GetMasterContext();
        var fromLabel = await DescribeMasterAsync(master, kind, fromId, cancellationToken);
        var toLabel = await DescribeMasterAsync(master, kind, toId, cancellationToken);
        if (fromLabel is null || toLabel is null)
        {
            result.Fail("From or To master was not found.");
            return result;
        }

        if (kind == BulkMasterKind.Party)
        {
            // The label lookup has already shown that the party exists, so FirstAsync finds it. A
            // system party can only be a merge target, never the source.
            var from = await master.Parties.FirstAsync(p => p.Id == fromId, cancellationToken);
            if (from.IsSystemAccount)
            {
                result.Fail("Cannot merge a system ledger party away.");
                return result;
            }
        }

        // Every helper below joins this transaction through JoinMergeTransactionAsync, so it must
        // be opened before any of them run.
        await using var tx = await master.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // Product merges combine stock batches with the same batch number and stock type
            // instead of only re-pointing them.
            if (kind == BulkMasterKind.Product)
                await CoalesceProductBatchesAsync(master, fromId, toId, result, cancellationToken);

            // Party merges fold opening balances per firm into one row.
            if (kind == BulkMasterKind.Party)
                await MergePartyOpeningsAsync(master, fromId, toId, result, cancellationToken);

            // Rewrites every column the catalog lists for this kind, from fromId to toId. Only
            // columns where rows changed get a message.
            foreach (var target in MasterMergeFkCatalog.GetTargets(kind))
            {
                var rows = await RemapFkAsync(master, target, fromId, toId, cancellationToken);
                if (rows > 0)
                    result.Ok($"Rewrote {rows} row(s) on {target.Schema}.{target.Table}.{target.Column}.");
            }

            // By this point retail bills point to toId, so the stored DoctorName text is refreshed
            // from the target doctor's current name.
            if (kind == BulkMasterKind.RetailDoctor)
            {
                // AsNoTracking keeps this read out of the change tracker, which is saved at the
                // end.
                var doctor = await master.RetailDoctors.AsNoTracking().FirstAsync(d => d.Id == toId, cancellationToken);
                var snaps = await RewriteRetailDoctorNameSnapshotsAsync(master, doctor.Name, toId, cancellationToken);
                if (snaps > 0)
                    result.Ok($"Updated DoctorName on {snaps} retail bill/return row(s).");
            }

            if (kind == BulkMasterKind.RetailPatient)
            {
                // The same refresh for the patient fields copied onto bills and returns.
                var patient = await master.RetailPatients.AsNoTracking().FirstAsync(p => p.Id == toId, cancellationToken);
                var snaps = await RewriteRetailPatientSnapshotsAsync(master, patient, toId, cancellationToken);
                if (snaps > 0)
                    result.Ok($"Updated patient snapshots on {snaps} retail bill/return row(s).");
            }

            // The source delete is only staged here; the SaveChangesAsync that follows writes it.
            await DeleteMasterRowAsync(master, kind, fromId, cancellationToken);
            // Save comes before commit so that the staged delete is inside the transaction.
            await master.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
            result.Ok($"Merged {fromLabel} into {toLabel} and deleted the source.");
        }
        catch (Exception ex)
        {
            // The rollback also undoes the batch, opening balance, foreign key and snapshot
            // changes, because every helper context joined this transaction.
            await tx.RollbackAsync(cancellationToken);
            result.Fail("Merge failed: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Returns whether an id may be deleted, with a reason when it may not. Party and product use
    /// the audit service. Every other kind counts references in each catalog column and stops at
    /// the first column that is not zero. A count of -1 from a failed query also blocks the delete,
    /// so an unknown count is never taken as no references.
    /// </summary>
    private async Task<(bool CanDelete, string? Reason)> CanDeleteMasterAsync(BulkMasterKind kind, int id, CancellationToken cancellationToken)
    {
        switch (kind)
        {
            case BulkMasterKind.Party:
                return await _audit.CanDeleteParty(id);
            case BulkMasterKind.Product:
                return await _audit.CanDeleteProduct(id);
            default:
                foreach (var target in MasterMergeFkCatalog.GetTargets(kind))
                {
                    var count = await CountFkAsync(target, id, cancellationToken);
                    if (count < 0)
                        return (false, $"Reference check failed on {target.Table}.{target.Column}.");
                    if (count > 0)
                        return (false, $"Referenced by {count} row(s) on {target.Table}.{target.Column}. Use Merge first.");
                }
                return (true, null);
        }
    }

    /// <summary>
    /// Builds a "Code — Name" label for one row. It returns null when the row is missing or the
    /// kind is not listed, which is how the merge methods detect a missing record. HSN uses
    /// Description in place of a name, with empty text when there is none.
    /// </summary>
    private static async Task<string?> DescribeMasterAsync(MasterDbContext master, BulkMasterKind kind, int id, CancellationToken cancellationToken) => kind switch
    {
        BulkMasterKind.Party => await master.Parties.Where(p => p.Id == id).Select(p => p.Code + " — " + p.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.Product => await master.Products.Where(p => p.Id == id).Select(p => p.Code + " — " + p.ItemName).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.LedgerAccountGroup => await master.LedgerAccountGroups.Where(g => g.Id == id).Select(g => g.Code + " — " + g.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.LedgerGroup => await master.LedgerGroups.Where(g => g.Id == id).Select(g => g.Code + " — " + g.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.Area => await master.Areas.Where(a => a.Id == id).Select(a => a.Code + " — " + a.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.City => await master.Cities.Where(c => c.Id == id).Select(c => c.Code + " — " + c.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.State => await master.States.Where(s => s.Id == id).Select(s => s.Code + " — " + s.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.Root => await master.Roots.Where(r => r.Id == id).Select(r => r.Code + " — " + r.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.Category => await master.Categories.Where(c => c.Id == id).Select(c => c.Code + " — " + c.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.Salesman => await master.Salesmen.Where(s => s.Id == id).Select(s => s.Code + " — " + s.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.DeliveryMan => await master.DeliveryMen.Where(d => d.Id == id).Select(d => d.Code + " — " + d.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.Transport => await master.Transports.Where(t => t.Id == id).Select(t => t.Code + " — " + t.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.CompanyDivision => await master.CompanyDivisions.Where(d => d.Id == id).Select(d => d.Code + " — " + d.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.MainCompany => await master.MainCompanies.Where(c => c.Id == id).Select(c => c.Code + " — " + c.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.ItemGroup => await master.ItemGroups.Where(g => g.Id == id).Select(g => g.Code + " — " + g.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.ItemCategory => await master.ItemCategories.Where(c => c.Id == id).Select(c => c.Code + " — " + c.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.DrugSalt => await master.DrugSalts.Where(d => d.Id == id).Select(d => d.Code + " — " + d.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.DrugSchedule => await master.DrugSchedules.Where(d => d.Id == id).Select(d => d.Code + " — " + d.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.HSN => await master.HSNs.Where(h => h.Id == id).Select(h => h.Code + " — " + (h.Description ?? "")).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.Tax => await master.Taxes.Where(t => t.Id == id).Select(t => t.Code + " — " + t.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.RetailPatient => await master.RetailPatients.Where(p => p.Id == id).Select(p => p.Code + " — " + p.Name).FirstOrDefaultAsync(cancellationToken),
        BulkMasterKind.RetailDoctor => await master.RetailDoctors.Where(d => d.Id == id).Select(d => d.Code + " — " + d.Name).FirstOrDefaultAsync(cancellationToken),
        _ => null
    };

    /// <summary>
    /// Counts the rows whose target column equals id. The "master" schema is counted through a
    /// master context, and any other schema through the unfiltered year context.
    /// </summary>
    private async Task<int> CountFkAsync(MergeFkTarget target, int id, CancellationToken cancellationToken)
    {
        DbContext ctx = target.Schema == "master"
            ? _db.GetMasterContext()
            : _db.GetUnfilteredYearContext();
        // The discard variable only exists to dispose whichever context was picked.
        await using var _ = ctx;
        try
        {
            return await CountViaScalarAsync(ctx, target, id, cancellationToken);
        }
        catch
        {
            // A failed count is reported as -1 so it is not mistaken for no references.
            return -1;
        }
    }

    private static async Task<int> CountViaScalarAsync(DbContext ctx, MergeFkTarget target, int id, CancellationToken cancellationToken)
    {
        var conn = ctx.Database.GetDbConnection();
        await using var cmd = conn.CreateCommand();
        if (conn.State != System.Data.ConnectionState.Open)
            await ctx.Database.OpenConnectionAsync(cancellationToken);
        cmd.CommandText = $"SELECT COUNT(*) FROM {target.Schema}.\"{target.Table}\" WHERE \"{target.Column}\" = @id";
        var p = cmd.CreateParameter();
        p.ParameterName = "id";
        p.Value = id;
        cmd.Parameters.Add(p);
        var scalar = await cmd.ExecuteScalarAsync(cancellationToken);
        // Convert.ToInt32 accepts whatever numeric type the provider returns for COUNT.
        return Convert.ToInt32(scalar);
    }

    private async Task<int> RemapFkAsync(MasterDbContext master, MergeFkTarget target, int fromId, int toId, CancellationToken cancellationToken)
    {
        // This opens its own context but joins the merge transaction held by the caller, so the
        // UPDATE commits or rolls back with the merge.
        DbContext ctx = target.Schema == "master"
            ? _db.GetMasterContext()
            : _db.GetUnfilteredYearContext();
        await using var _ = ctx;
        await JoinMergeTransactionAsync(ctx, master, cancellationToken);
        try
        {
            // The doubled braces leave literal {0} and {1} in the text, which ExecuteSqlRawAsync
            // binds to toId and fromId as parameters. Example: UPDATE master."Parties" SET
            // "AreaId" = @p0 WHERE "AreaId" = @p1.
            var sql = $"UPDATE {target.Schema}.\"{target.Table}\" " +
                      $"SET \"{target.Column}\" = {{0}} WHERE \"{target.Column}\" = {{1}}";
            return await ctx.Database.ExecuteSqlRawAsync(sql, toId, fromId);
        }
        catch
        {
            return 0;
        }
    }

    private async Task<int> RewriteRetailDoctorNameSnapshotsAsync(MasterDbContext master, string doctorName, int doctorId, CancellationToken cancellationToken)
    {
        // The unfiltered year context rewrites bills in every year at once, inside the merge
        // transaction.
        await using var year = _db.GetUnfilteredYearContext();
        await JoinMergeTransactionAsync(year, master, cancellationToken);
        var total = 0;
        try
        {
            // Only rows that already carry this RetailDoctorId are touched. total adds the invoice
            // and credit note counts, so the merge can report a single figure.
            total += await year.Database.ExecuteSqlRawAsync(
                "UPDATE transactions.\"SalesInvoices\"\n" +
                "SET \"DoctorName\" = {0}\n" +
                "WHERE \"RetailDoctorId\" = {1}",
                doctorName, doctorId);
            total += await year.Database.ExecuteSqlRawAsync(
                "UPDATE transactions.\"CreditNotes\"\n" +
                "SET \"DoctorName\" = {0}\n" +
                "WHERE \"RetailDoctorId\" = {1}",
                doctorName, doctorId);
        }
        catch
        {
        }
        return total;
    }

    private async Task<int> RewriteRetailPatientSnapshotsAsync(MasterDbContext master, RetailPatient patient, int patientId, CancellationToken cancellationToken)
    {
        await using var year = _db.GetUnfilteredYearContext();
        await JoinMergeTransactionAsync(year, master, cancellationToken);
        var total = 0;
        try
        {
            // Optional patient fields are passed as DBNull when null, so the stored snapshot
            // column is cleared rather than keeping an older value. Code and name are always
            // copied.
            total += await year.Database.ExecuteSqlRawAsync(
                "UPDATE transactions.\"SalesInvoices\"\n" +
                "SET \"PatientCode\" = {0},\n" +
                "    \"PatientName\" = {1},\n" +
                "    \"PatientMobile\" = {2},\n" +
                "    \"PatientPlace\" = {3},\n" +
                "    \"PatientEmail\" = {4}\n" +
                "WHERE \"RetailPatientId\" = {5}",
                patient.Code, patient.Name, patient.Mobile ?? (object)DBNull.Value, patient.PlaceOrAddress ?? (object)DBNull.Value, patient.Email ?? (object)DBNull.Value, patientId);
            // Same update on credit notes, with the same parameter order. Its count is added to
            // the invoice count in total.
            total += await year.Database.ExecuteSqlRawAsync(
                "UPDATE transactions.\"CreditNotes\"\n" +
                "SET \"PatientCode\" = {0},\n" +
                "    \"PatientName\" = {1},\n" +
                "    \"PatientMobile\" = {2},\n" +
                "    \"PatientPlace\" = {3},\n" +
                "    \"PatientEmail\" = {4}\n" +
                "WHERE \"RetailPatientId\" = {5}",
                patient.Code, patient.Name, patient.Mobile ?? (object)DBNull.Value, patient.PlaceOrAddress ?? (object)DBNull.Value, patient.Email ?? (object)DBNull.Value, patientId);
        }
        catch
        {
        }
        return total;
    }

    /// <summary>
    /// Puts the context on the merge context's connection and transaction. Both schemas live in the
    /// one database, so its writes commit or roll back with the merge.
    /// </summary>
    private static async Task JoinMergeTransactionAsync(DbContext ctx, MasterDbContext master, CancellationToken cancellationToken)
    {
        // The connection must be swapped in before UseTransactionAsync, because the transaction
        // belongs to that connection. The null-forgiving operator assumes the caller has already
        // opened the master transaction.
        ctx.Database.SetDbConnection(master.Database.GetDbConnection());
        await ctx.Database.UseTransactionAsync(master.Database.CurrentTransaction!.GetDbTransaction(), cancellationToken);
    }

    /// <summary>
    /// Stages removal of one row of the given kind. It loads the row with FirstAsync, so a missing
    /// id throws. Nothing is written until the caller saves. Kinds not listed throw
    /// InvalidOperationException.
    /// </summary>
    private static async Task DeleteMasterRowAsync(MasterDbContext master, BulkMasterKind kind, int id, CancellationToken cancellationToken)
    {
        switch (kind)
        {
            case BulkMasterKind.Party:
                master.Parties.Remove(await master.Parties.FirstAsync(p => p.Id == id, cancellationToken));
                break;
            case BulkMasterKind.Product:
                master.Products.Remove(await master.Products.FirstAsync(p => p.Id == id, cancellationToken));
                break;
            case BulkMasterKind.LedgerAccountGroup:
                master.LedgerAccountGroups.Remove(await master.LedgerAccountGroups.FirstAsync(g => g.Id == id, cancellationToken));
                break;
            case BulkMasterKind.LedgerGroup:
                master.LedgerGroups.Remove(await master.LedgerGroups.FirstAsync(g => g.Id == id, cancellationToken));
                break;
            case BulkMasterKind.Area:
                master.Areas.Remove(await master.Areas.FirstAsync(a => a.Id == id, cancellationToken));
                break;
            case BulkMasterKind.City:
                master.Cities.Remove(await master.Cities.FirstAsync(c => c.Id == id, cancellationToken));
                break;
            case BulkMasterKind.State:
                master.States.Remove(await master.States.FirstAsync(s => s.Id == id, cancellationToken));
                break;
            case BulkMasterKind.Root:
                master.Roots.Remove(await master.Roots.FirstAsync(r => r.Id == id, cancellationToken));
                break;
            case BulkMasterKind.Category:
                master.Categories.Remove(await master.Categories.FirstAsync(c => c.Id == id, cancellationToken));
                break;
            case BulkMasterKind.Salesman:
                master.Salesmen.Remove(await master.Salesmen.FirstAsync(s => s.Id == id, cancellationToken));
                break;
            case BulkMasterKind.DeliveryMan:
                master.DeliveryMen.Remove(await master.DeliveryMen.FirstAsync(d => d.Id == id, cancellationToken));
                break;
            case BulkMasterKind.Transport:
                master.Transports.Remove(await master.Transports.FirstAsync(t => t.Id == id, cancellationToken));
                break;
            case BulkMasterKind.CompanyDivision:
                master.CompanyDivisions.Remove(await master.CompanyDivisions.FirstAsync(d => d.Id == id, cancellationToken));
                break;
            case BulkMasterKind.MainCompany:
                master.MainCompanies.Remove(await master.MainCompanies.FirstAsync(c => c.Id == id, cancellationToken));
                break;
            case BulkMasterKind.ItemGroup:
                master.ItemGroups.Remove(await master.ItemGroups.FirstAsync(g => g.Id == id, cancellationToken));
                break;
            case BulkMasterKind.ItemCategory:
                master.ItemCategories.Remove(await master.ItemCategories.FirstAsync(c => c.Id == id, cancellationToken));
                break;
            case BulkMasterKind.DrugSalt:
                master.DrugSalts.Remove(await master.DrugSalts.FirstAsync(d => d.Id == id, cancellationToken));
                break;
            case BulkMasterKind.DrugSchedule:
                master.DrugSchedules.Remove(await master.DrugSchedules.FirstAsync(d => d.Id == id, cancellationToken));
                break;
            case BulkMasterKind.HSN:
                master.HSNs.Remove(await master.HSNs.FirstAsync(h => h.Id == id, cancellationToken));
                break;
            case BulkMasterKind.Tax:
                master.Taxes.Remove(await master.Taxes.FirstAsync(t => t.Id == id, cancellationToken));
                break;
            case BulkMasterKind.RetailPatient:
                master.RetailPatients.Remove(await master.RetailPatients.FirstAsync(p => p.Id == id, cancellationToken));
                break;
            case BulkMasterKind.RetailDoctor:
                master.RetailDoctors.Remove(await master.RetailDoctors.FirstAsync(d => d.Id == id, cancellationToken));
                break;
            default:
                throw new InvalidOperationException($"Delete not supported for {kind}.");
        }
    }

    private async Task CoalesceProductBatchesAsync(MasterDbContext master, int fromProductId, int toProductId, BulkOpResult result, CancellationToken cancellationToken)
    {
        // This runs once for every available year, and each year has its own context and its own
        // SaveChanges. Each context joins the master transaction opened by the caller, so a
        // rollback there also undoes the coalesced batches.
        foreach (var year in _db.GetAvailableYears())
        {
            await using var ctx = _db.GetYearContext(year.StartYear, year.EndYear);
            await JoinMergeTransactionAsync(ctx, master, cancellationToken);
            // Batches are matched to the target product on BatchNo and StockType. When the target
            // has no matching batch, the source batch is simply re-pointed to the target product.
            var fromBatches = await ctx.StockBatches.Where(b => b.ProductId == fromProductId).ToListAsync(cancellationToken);
            foreach (var from in fromBatches)
            {
                var target = await ctx.StockBatches.FirstOrDefaultAsync(
                    b => b.ProductId == toProductId && b.BatchNo == from.BatchNo && b.StockType == from.StockType,
                    cancellationToken);
                if (target is null)
                {
                    from.ProductId = toProductId;
                    continue;
                }

                // Every quantity, free quantity and hold figure is added onto the matching batch,
                // and the source batch is then removed. Example: source B1 closing 10 and target
                // B1 closing 5 leave one B1 with closing 15.
                target.OpeningQty += from.OpeningQty;
                target.ReceivedQty += from.ReceivedQty;
                target.DespatchedQty += from.DespatchedQty;
                target.ClosingQty += from.ClosingQty;
                target.OpeningFreeQty += from.OpeningFreeQty;
                target.ReceivedFreeQty += from.ReceivedFreeQty;
                target.DespatchedFreeQty += from.DespatchedFreeQty;
                target.ClosingFreeQty += from.ClosingFreeQty;
                target.HoldQty += from.HoldQty;
                ctx.StockBatches.Remove(from);
                result.Ok($"FY {year.DisplayName}: coalesced batch {from.BatchNo} onto product {toProductId}.");
            }
            // One save per year context. It commits only with the outer master transaction.
            await ctx.SaveChangesAsync(cancellationToken);
        }
    }

    private async Task MergePartyOpeningsAsync(MasterDbContext master, int fromPartyId, int toPartyId, BulkOpResult result, CancellationToken cancellationToken)
    {
        // Runs per year with its own context and save, inside the caller's master transaction.
        // Only one opening row per party and firm survives in each year.
        foreach (var year in _db.GetAvailableYears())
        {
            await using var ctx = _db.GetYearContext(year.StartYear, year.EndYear);
            await JoinMergeTransactionAsync(ctx, master, cancellationToken);
            // Every opening row of the source party in this year, across all firms.
            var fromRows = await ctx.LedgerOpeningBalances.Where(o => o.PartyId == fromPartyId).ToListAsync(cancellationToken);
            foreach (var from in fromRows)
            {
                // Rows are matched per firm. A source row for a firm where the target has no
                // opening is simply re-pointed to the target party.
                var target = await ctx.LedgerOpeningBalances.FirstOrDefaultAsync(
                    o => o.PartyId == toPartyId && o.FirmId == from.FirmId, cancellationToken);
                if (target is null)
                {
                    from.PartyId = toPartyId;
                    continue;
                }

                // Both amounts are turned into signed values, debit positive and credit negative,
                // and then added. Example: target debit 100 and source credit 150 give 100 − 150 =
                // −50, so the row becomes credit 50. A sum of exactly zero is stored as debit 0.
                var t = target.IsDebit ? target.OpeningAmount : -target.OpeningAmount;
                var s = from.IsDebit ? from.OpeningAmount : -from.OpeningAmount;
                var sum = t + s;
                target.IsDebit = sum >= 0;
                target.OpeningAmount = Math.Abs(sum);
                target.ModifiedDate = DateTime.Now;
                ctx.LedgerOpeningBalances.Remove(from);
            }
            await ctx.SaveChangesAsync(cancellationToken);
            // The count covers both re-pointed and folded source rows.
            if (fromRows.Count > 0)
                result.Ok($"FY {year.DisplayName}: merged {fromRows.Count} opening balance row(s).");
        }
    }

    /// <summary>
    /// Each document edit helper follows the same steps: it loads the selected headers, remembers
    /// the old party, applies the flagged party, date and salesman, and then brings that document's
    /// ledger postings into line. A party or date flag without a value changes nothing, while the
    /// salesman is copied as given. Dates are cut to the day.
    /// </summary>
    private static async Task EditSalesInvoicesAsync(YearDbContext year, BulkTransactionEditRequest request, BulkOpResult result, CancellationToken cancellationToken)
    {
        var rows = await year.SalesInvoices.Where(x => request.Ids.Contains(x.Id)).ToListAsync(cancellationToken);
        foreach (var row in rows)
        {
            // The old party is captured before the change, so the matching postings can still be
            // found by it.
            var oldParty = row.PartyId;
            if (request.SetPartyId && request.PartyId.HasValue) row.PartyId = request.PartyId.Value;
            if (request.SetDocumentDate && request.DocumentDate.HasValue) row.InvoiceDate = request.DocumentDate.Value.Date;
            if (request.SetSalesmanId) row.SalesmanId = request.SalesmanId;
            // "Sales" must match the VoucherType stored on this document's ledger postings, or no
            // postings are found.
            await SyncLedgerHeaderAsync(year, "Sales", row.Id, oldParty, row.PartyId, row.InvoiceDate, request, cancellationToken);
            result.Ok($"Sales invoice {row.InvoiceNo} updated.");
        }
    }

    private static async Task EditPurchaseInvoicesAsync(YearDbContext year, BulkTransactionEditRequest request, BulkOpResult result, CancellationToken cancellationToken)
    {
        var rows = await year.PurchaseInvoices.Where(x => request.Ids.Contains(x.Id)).ToListAsync(cancellationToken);
        foreach (var row in rows)
        {
            var oldParty = row.PartyId;
            if (request.SetPartyId && request.PartyId.HasValue) row.PartyId = request.PartyId.Value;
            if (request.SetDocumentDate && request.DocumentDate.HasValue) row.InvoiceDate = request.DocumentDate.Value.Date;
            if (request.SetSalesmanId) row.SalesmanId = request.SalesmanId;
            // Purchase invoices use the "Purchase" voucher type for their postings.
            await SyncLedgerHeaderAsync(year, "Purchase", row.Id, oldParty, row.PartyId, row.InvoiceDate, request, cancellationToken);
            result.Ok($"Purchase invoice {row.InvoiceNo} updated.");
        }
    }

    private static async Task EditCreditNotesAsync(YearDbContext year, BulkTransactionEditRequest request, BulkOpResult result, CancellationToken cancellationToken)
    {
        var rows = await year.CreditNotes.Where(x => request.Ids.Contains(x.Id)).ToListAsync(cancellationToken);
        foreach (var row in rows)
        {
            var oldParty = row.PartyId;
            if (request.SetPartyId && request.PartyId.HasValue) row.PartyId = request.PartyId.Value;
            if (request.SetDocumentDate && request.DocumentDate.HasValue) row.NoteDate = request.DocumentDate.Value.Date;
            if (request.SetSalesmanId) row.SalesmanId = request.SalesmanId;
            // Credit notes keep their date in NoteDate, and their postings use the "CreditNote"
            // voucher type.
            await SyncLedgerHeaderAsync(year, "CreditNote", row.Id, oldParty, row.PartyId, row.NoteDate, request, cancellationToken);
            result.Ok($"Credit note {row.NoteNo} updated.");
        }
    }

    private static async Task EditDebitNotesAsync(YearDbContext year, BulkTransactionEditRequest request, BulkOpResult result, CancellationToken cancellationToken)
    {
        var rows = await year.DebitNotes.Where(x => request.Ids.Contains(x.Id)).ToListAsync(cancellationToken);
        foreach (var row in rows)
        {
            var oldParty = row.PartyId;
            if (request.SetPartyId && request.PartyId.HasValue) row.PartyId = request.PartyId.Value;
            if (request.SetDocumentDate && request.DocumentDate.HasValue) row.NoteDate = request.DocumentDate.Value.Date;
            if (request.SetSalesmanId) row.SalesmanId = request.SalesmanId;
            // Debit notes use NoteDate and the "DebitNote" voucher type.
            await SyncLedgerHeaderAsync(year, "DebitNote", row.Id, oldParty, row.PartyId, row.NoteDate, request, cancellationToken);
            result.Ok($"Debit note {row.NoteNo} updated.");
        }
    }

    private static async Task EditReceiptsAsync(YearDbContext year, BulkTransactionEditRequest request, BulkOpResult result, CancellationToken cancellationToken)
    {
        var rows = await year.ReceiptVouchers.Where(x => request.Ids.Contains(x.Id)).ToListAsync(cancellationToken);
        foreach (var row in rows)
        {
            var oldParty = row.PartyId;
            if (request.SetPartyId && request.PartyId.HasValue) row.PartyId = request.PartyId.Value;
            if (request.SetDocumentDate && request.DocumentDate.HasValue) row.VoucherDate = request.DocumentDate.Value.Date;
            if (request.SetSalesmanId) row.SalesmanId = request.SalesmanId;
            // Receipts use VoucherDate. The "Receipt" voucher type also makes
            // SyncLedgerHeaderAsync re-point bill allocations.
            await SyncLedgerHeaderAsync(year, "Receipt", row.Id, oldParty, row.PartyId, row.VoucherDate, request, cancellationToken);
            result.Ok($"Receipt {row.VoucherNo} updated.");
        }
    }

    private static async Task EditPaymentsAsync(YearDbContext year, BulkTransactionEditRequest request, BulkOpResult result, CancellationToken cancellationToken)
    {
        var rows = await year.PaymentVouchers.Where(x => request.Ids.Contains(x.Id)).ToListAsync(cancellationToken);
        foreach (var row in rows)
        {
            var oldParty = row.PartyId;
            if (request.SetPartyId && request.PartyId.HasValue) row.PartyId = request.PartyId.Value;
            if (request.SetDocumentDate && request.DocumentDate.HasValue) row.VoucherDate = request.DocumentDate.Value.Date;
            if (request.SetSalesmanId) row.SalesmanId = request.SalesmanId;
            // Payments use VoucherDate. The "Payment" voucher type also triggers the allocation
            // update.
            await SyncLedgerHeaderAsync(year, "Payment", row.Id, oldParty, row.PartyId, row.VoucherDate, request, cancellationToken);
            result.Ok($"Payment {row.VoucherNo} updated.");
        }
    }

    /// <summary>
    /// Applies a header edit to the document's ledger postings, found by voucher type and id. Every
    /// posting gets the new date, but only postings that carried the old party get the new one, so
    /// postings for other accounts keep their party. Receipts and payments also move their bill
    /// allocations. Changes are only tracked here; the caller saves them.
    /// </summary>
    private static async Task SyncLedgerHeaderAsync(YearDbContext year, string voucherType, int voucherId, int oldPartyId, int newPartyId,
        DateTime documentDate, BulkTransactionEditRequest request, CancellationToken cancellationToken)
    {
        var postings = await year.LedgerPostings.Where(p => p.VoucherType == voucherType && p.VoucherId == voucherId)
            .ToListAsync(cancellationToken);
        foreach (var posting in postings)
        {
            // If the date flag is set but no date was given, documentDate is the document's
            // unchanged date, so the postings are set back to match the header.
            if (request.SetDocumentDate) posting.PostingDate = documentDate.Date;
            // If the party flag is set but no party was given, newPartyId equals oldPartyId and
            // nothing changes.
            if (request.SetPartyId && posting.PartyId == oldPartyId) posting.PartyId = newPartyId;
        }

        // Only receipts and payments have bill allocations, and only a party change affects them.
        if (request.SetPartyId && (string.Equals(voucherType, "Receipt", StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(voucherType, "Payment", StringComparison.OrdinalIgnoreCase)))
        {
            var isReceipt = string.Equals(voucherType, "Receipt", StringComparison.OrdinalIgnoreCase);
            // isReceipt picks whether allocations are matched on the receipt or the payment id
            // column. Only allocations billed to the old party are moved.
            var allocs = await year.BillAllocations
                .Where(a => (isReceipt ? a.ReceiptVoucherId == voucherId : a.PaymentVoucherId == voucherId) && a.BillPartyId == oldPartyId)
                .ToListAsync(cancellationToken);
            foreach (var alloc in allocs)
                alloc.BillPartyId = newPartyId;
        }
    }
}
