/*
 * Converts a snapshot of saved groups, ledgers, opening balances, postings and bill allocations
 * into two TallyPrime import envelopes (masters and vouchers) plus a plain-text note. Build drives
 * everything in order. PrepareGroups and PrepareLedgers assign unique Tally names, all drawn from
 * one case-insensitive name set. BuildVouchers turns postings into balanced, signed voucher lines
 * and records which parties they touch. Build then keeps only the ledgers and groups needed, and
 * the writers emit XML through WriteEnvelope. Warnings gather in a single shared list that feeds
 * both the note and the skipped-voucher count.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using ObtaVex.Models;

namespace ObtaVex.Services.Tally;

/// <summary>
/// Turns ObtaVex's saved books into well-formed TallyPrime XML.
/// </summary>
public static class TallyExportBuilder
{
    /// <summary>
    /// Largest absolute imbalance, in currency units, that BuildVouchers quietly pushes into the
    /// biggest leg; a larger gap drops the voucher instead.
    /// </summary>
    private const decimal BalanceTolerance = 0.05m;

    /// <summary>
    /// Creates the complete masters and vouchers files for one ObtaVex company and
    /// financial year.
    /// </summary>
    /// <param name="snapshot">Saved accounts and vouchers.</param>
    /// <returns>Tally XML and a summary of anything Tally should know before import.</returns>
    public static TallyExportResult Build(TallyExportSnapshot snapshot)
    {
        // Null options fall back to defaults. Null collections are treated as empty throughout, so
        // a sparse snapshot still produces output.
        ArgumentNullException.ThrowIfNull(snapshot);
        TallyExportOptions options = snapshot.Options ?? new TallyExportOptions();
        var notes = new List<string>();
        IReadOnlyList<TallyGroupSource> sourceGroups = snapshot.Groups ?? Array.Empty<TallyGroupSource>();
        // ToDictionary throws ArgumentException if two groups share an Id, so group ids must be
        // unique.
        var groupsById = sourceGroups.ToDictionary(group => group.Id);
        // One case-insensitive set shared by groups, ledgers and synthetic ledgers, so no two
        // exported names differ only by case.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string reserved in new[]
                 {
                     "Sundry Debtors", "Sundry Creditors", "Sales Accounts",
                     "Purchase Accounts", "Duties & Taxes", "Cash-in-Hand",
                     "Bank Accounts", "Indirect Expenses", "Indirect Incomes",
                     "Direct Expenses", "Current Assets", "Current Liabilities",
                     "Suspense A/c"
                 })
        {
            // These names already exist in every Tally company. A customer or account-head
            // name must not replace them.
            usedNames.Add(reserved);
        }

        // Groups are named before ledgers. Group names therefore win any clash, and ledgers get
        // the suffixed variant.
        List<BuiltGroup> builtGroups = PrepareGroups(sourceGroups, groupsById, usedNames);
        var builtGroupsById = builtGroups.ToDictionary(group => group.Source.Id);
        var ledgerNames = new Dictionary<int, string>();
        // Also fills ledgerNames (party id to Tally name), which BuildVouchers reads and extends
        // for parties missing from the master.
        List<BuiltLedger> ledgers = PrepareLedgers(
            snapshot.Ledgers ?? Array.Empty<TallyLedgerSource>(),
            groupsById,
            builtGroupsById,
            usedNames,
            ledgerNames,
            notes);

        // Net opening per party is the sum of debits minus the sum of credits, e.g. rows 1000 Dr
        // and 250 Cr give 750. A positive net means a debit balance in ObtaVex terms.
        var openings = (snapshot.Openings ?? Array.Empty<TallyOpeningSource>())
            .GroupBy(row => row.PartyId)
            .ToDictionary(
                group => group.Key,
                group => TallyChart.RoundMoney(group.Sum(row => row.Debit) - group.Sum(row => row.Credit)));
        var openingBills = (snapshot.OpeningBills ?? Array.Empty<TallyOpeningBillSource>())
            .GroupBy(row => row.PartyId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<TallyOpeningBillSource>)group.ToList());

        // Filled by BuildVouchers with every party on an exported voucher line, and below with
        // parties that have a nonzero opening. It decides which ledgers are exported.
        var usedPartyIds = new HashSet<int>();
        var syntheticLedgers = new List<BuiltLedger>();
        // Must run before the ledger filter, because it fills usedPartyIds and may add synthetic
        // ledgers for unknown party ids.
        List<BuiltVoucher> vouchers = options.IncludeVouchers
            ? BuildVouchers(snapshot, ledgerNames, ledgers, usedPartyIds, syntheticLedgers, usedNames, notes)
            : new List<BuiltVoucher>();

        // Openings count as use only when they will be exported; otherwise a ledger whose only
        // activity is an opening is not marked used here.
        if (options.IncludeOpenings)
        {
            foreach (var opening in openings)
            {
                if (opening.Value != 0)
                {
                    usedPartyIds.Add(opening.Key);
                }
            }
        }

        // With IncludeUnusedLedgers, a ledger is kept if it is active, used on a voucher, or has a
        // nonzero opening. Without it, only used ledgers remain. Synthetic ledgers are always
        // appended.
        List<BuiltLedger> exportedLedgers = ledgers
            .Where(ledger => options.IncludeUnusedLedgers
                             ? ledger.Source.IsActive || usedPartyIds.Contains(ledger.Source.PartyId) ||
                               OpeningOf(openings, ledger.Source.PartyId) != 0
                             : usedPartyIds.Contains(ledger.Source.PartyId))
            .Concat(syntheticLedgers)
            .ToList();

        // IncludeGroup walks each exported ledger's parent chain, so every ancestor group is
        // exported too, not just the direct group.
        var exportedGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (BuiltLedger ledger in exportedLedgers)
        {
            IncludeGroup(ledger.GroupName, builtGroups, exportedGroupNames);
        }

        // Reserved groups already exist in Tally and are never written as masters. Order follows
        // builtGroups, which keeps parents ahead of children.
        List<BuiltGroup> exportedGroups = builtGroups
            .Where(group => !group.IsReserved && exportedGroupNames.Contains(group.Name))
            .ToList();

        // Masters first: vouchers can refer only to ledgers Tally already knows.
        string? mastersXml = options.IncludeMasters
            ? WriteMasters(options, exportedGroups, exportedLedgers, openings, openingBills, notes)
            : null;
        // Vouchers are serialized only when included, but the note below still reports
        // vouchers.Count, which is zero when they are excluded.
        string? vouchersXml = options.IncludeVouchers
            ? WriteVouchers(options, vouchers)
            : null;

        // Counts passed here are the exported numbers after filtering, not the totals in the
        // snapshot.
        string note = WriteNotes(options, exportedLedgers.Count, exportedGroups.Count, vouchers.Count, notes);
        // SkippedVoucherCount depends on the exact "Left out " prefix of the warning text written
        // in BuildVouchers; changing that message changes this count.
        return new TallyExportResult
        {
            MastersXml = mastersXml,
            VouchersXml = vouchersXml,
            Notes = note,
            LedgerCount = exportedLedgers.Count,
            GroupCount = exportedGroups.Count,
            VoucherCount = vouchers.Count,
            SkippedVoucherCount = notes.Count(warning => warning.StartsWith("Left out ", StringComparison.Ordinal)),
            Warnings = notes
        };
    }

    /// <summary>
    /// Returns groups sorted by depth, then name, each with a unique Tally name and a resolved
    /// parent name. Build uses this order when writing masters.
    /// </summary>
    private static List<BuiltGroup> PrepareGroups(
        IReadOnlyList<TallyGroupSource> groups,
        IReadOnlyDictionary<int, TallyGroupSource> groupsById,
        HashSet<string> usedNames)
    {
        // byId holds groups already built. Because shallower groups come first, a parent's final
        // (possibly suffixed) name is usually available when its child is processed.
        var built = new List<BuiltGroup>();
        var byId = new Dictionary<int, BuiltGroup>();

        // Parents must be written before child groups, especially after a user edits a name.
        foreach (TallyGroupSource group in groups.OrderBy(group => Depth(group, groupsById)).ThenBy(group => group.Name))
        {
            // Reserved names are kept as is and not passed to UniqueName. They are already in
            // usedNames, so UniqueName would otherwise rename them.
            string preferred = TallyChart.GroupName(group);
            string name = TallyChart.IsReserved(preferred)
                ? preferred
                : UniqueName(preferred, group.Code, usedNames);
            // A forced parent from TallyChart overrides the stored parent id. The nature-based
            // parent is the last fallback when neither exists.
            string? parent = TallyChart.ForcedParent(group);
            if (parent is null && group.ParentGroupId is int parentId && groupsById.TryGetValue(parentId, out TallyGroupSource? parentSource))
            {
                // If the parent was not built yet (possible when a cycle caps Depth), its
                // preferred name is used instead, which may differ from the name it gets later.
                parent = byId.TryGetValue(parentId, out BuiltGroup? exported)
                    ? exported.Name
                    : TallyChart.GroupName(parentSource);
            }

            parent ??= TallyChart.NatureParent(group.Nature);
            // A group cannot be its own parent in Tally, so a self-reference falls back to the
            // nature parent.
            if (string.Equals(parent, name, StringComparison.OrdinalIgnoreCase))
            {
                parent = TallyChart.NatureParent(group.Nature);
            }

            // IsReserved is checked on the final name, so a group mapped onto a built-in Tally
            // group is flagged and skipped at export.
            var exportedGroup = new BuiltGroup(group, name, parent, TallyChart.IsReserved(name));
            byId[group.Id] = exportedGroup;
            built.Add(exportedGroup);
        }

        return built;
    }

    /// <summary>
    /// Ledgers are named in case-insensitive name order, so when two ledgers clash, the later one
    /// in that order receives the suffix.
    /// </summary>
    private static List<BuiltLedger> PrepareLedgers(
        IReadOnlyList<TallyLedgerSource> ledgers,
        IReadOnlyDictionary<int, TallyGroupSource> groupsById,
        IReadOnlyDictionary<int, BuiltGroup> builtGroups,
        HashSet<string> usedNames,
        Dictionary<int, string> ledgerNames,
        List<string> warnings)
    {
        var built = new List<BuiltLedger>();
        foreach (TallyLedgerSource ledger in ledgers.OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The cleaned name becomes the preferred name. Any difference from it after UniqueName
            // produces a rename warning for the user.
            string preferred = TallyChart.CleanName(ledger.Name, "Account");
            string name = UniqueName(preferred, ledger.Code, usedNames);
            if (!string.Equals(name, preferred, StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add($"Account '{preferred}' was named '{name}' so Tally can keep it separate.");
            }

            // A ledger with no group id, or whose group id is unknown, is placed under Suspense
            // A/c and is never bill-wise.
            string groupName = "Suspense A/c";
            bool isPartyBranch = false;
            if (ledger.GroupId is int groupId && builtGroups.TryGetValue(groupId, out BuiltGroup? group))
            {
                groupName = group.Name;
                // groupsById is indexed directly here. That works because every built group came
                // from the same source list.
                isPartyBranch = IsPartyBranch(groupsById[groupId], groupsById);
            }

            // Tally party accounts need bill references unless they are on account.
            var exported = new BuiltLedger(
                ledger,
                name,
                groupName,
                isPartyBranch && ledger.BalanceType != BalanceType.OnAccount);
            built.Add(exported);
            // A later ledger with the same PartyId overwrites the earlier entry here;
            // BuildVouchers' ToDictionary on PartyId would throw for such duplicates.
            ledgerNames[ledger.PartyId] = name;
        }

        return built;
    }

    /// <summary>
    /// Groups postings by (type, id) into vouchers. For each voucher it nets the lines per party
    /// into Tally's sign, repairs small rounding gaps, drops vouchers that still do not balance,
    /// and attaches bill allocations for bill-wise ledgers.
    /// </summary>
    private static List<BuiltVoucher> BuildVouchers(
        TallyExportSnapshot snapshot,
        Dictionary<int, string> ledgerNames,
        List<BuiltLedger> ledgers,
        HashSet<int> usedPartyIds,
        List<BuiltLedger> syntheticLedgers,
        HashSet<string> usedNames,
        List<string> warnings)
    {
        // Built only from master ledgers, so synthetic ledgers never receive bill allocations.
        var ledgerByPartyId = ledgers.ToDictionary(row => row.Source.PartyId);
        var allocations = (snapshot.BillAllocations ?? Array.Empty<TallyBillAllocationSource>())
            .GroupBy(row => (row.VoucherType, row.VoucherId, row.PartyId))
            .ToDictionary(group => group.Key, group => group.ToList());
        var vouchers = new List<BuiltVoucher>();

        // Vouchers are ordered by earliest posting date, then type (ordinal), then id, which gives
        // a deterministic import order. A null type becomes the empty string.
        foreach (var voucherGroup in (snapshot.Postings ?? Array.Empty<TallyPostingSource>())
                     .GroupBy(row => (VoucherType: row.VoucherType ?? string.Empty, row.VoucherId))
                     .OrderBy(group => group.Min(row => row.PostingDate))
                     .ThenBy(group => group.Key.VoucherType, StringComparer.Ordinal)
                     .ThenBy(group => group.Key.VoucherId))
        {
            var lines = new List<BuiltLine>();
            foreach (TallyPostingSource row in voucherGroup.OrderBy(row => row.PartyId ?? 0))
            {
                // Rounding each side before netting means a row whose sides round equal
                // contributes nothing.
                decimal debit = TallyChart.RoundMoney(row.DebitAmount);
                decimal credit = TallyChart.RoundMoney(row.CreditAmount);
                decimal net = debit - credit;
                if (net == 0)
                {
                    continue;
                }

                int partyId = row.PartyId ?? 0;
                // A party id with no master ledger gets a placeholder ledger under Suspense A/c.
                // Id 0, which stands for a null party, gets its own placeholder. Each placeholder
                // is created and warned about once.
                if (!ledgerNames.TryGetValue(partyId, out string? ledgerName))
                {
                    ledgerName = partyId == 0 ? "Unassigned ledger" : $"Missing account {partyId}";
                    // The party id serves as the suffix code, so "Missing account 12" only gets "
                    // (12)" appended if the plain name is already taken.
                    ledgerName = UniqueName(
                        ledgerName,
                        partyId.ToString(CultureInfo.InvariantCulture),
                        usedNames);
                    if (syntheticLedgers.All(row => !string.Equals(row.Name, ledgerName, StringComparison.OrdinalIgnoreCase)))
                    {
                        syntheticLedgers.Add(new BuiltLedger(
                            new TallyLedgerSource
                            {
                                PartyId = partyId,
                                Name = ledgerName,
                                Code = partyId.ToString(CultureInfo.InvariantCulture),
                                BalanceType = BalanceType.OnAccount,
                                IsActive = true
                            },
                            ledgerName,
                            "Suspense A/c",
                            false));
                        warnings.Add($"{voucherGroup.Key.VoucherType} {FirstNumber(voucherGroup)} uses {ledgerName}, which is not in the account master.");
                    }

                    // Caching the name means later vouchers reuse this ledger instead of calling
                    // UniqueName again, which would produce a second suffixed name.
                    ledgerNames[partyId] = ledgerName;
                }

                // ObtaVex: debit positive. Tally import: debit negative.
                lines.Add(new BuiltLine(partyId, ledgerName, -net, row.Narration));
            }

            // If one ObtaVex voucher used the same ledger on both sides, Tally needs
            // one signed row for that ledger.
            lines = lines
                .GroupBy(line => line.PartyId)
                .Select(partyLines =>
                {
                    decimal net = TallyChart.RoundMoney(partyLines.Sum(line => line.Amount));
                    string? narration = partyLines.Select(line => line.Narration).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
                    var first = partyLines.First();
                    return new BuiltLine(partyLines.Key, first.LedgerName, net, narration);
                })
                .Where(line => line.Amount != 0)
                .ToList();
            // A voucher whose lines all cancel out is dropped without any warning.
            if (lines.Count == 0)
            {
                continue;
            }

            // Example: lines -100.00, 60.00 and 40.03 sum to 0.03, which is within tolerance. The
            // largest leg, -100.00, becomes -100.03, so the total is 0.
            decimal balance = TallyChart.RoundMoney(lines.Sum(line => line.Amount));
            if (balance != 0 && Math.Abs(balance) <= BalanceTolerance)
            {
                // Tiny rounding differences are adjusted into the largest leg.
                int largest = IndexOfLargest(lines);
                BuiltLine value = lines[largest];
                // A with copy shares the same Bills list reference; this is harmless only because
                // bills are attached later, after this adjustment.
                lines[largest] = value with { Amount = TallyChart.RoundMoney(value.Amount - balance) };
                balance = 0;
            }

            string number = FirstNumber(voucherGroup);
            string tallyType = TallyChart.VoucherTypeName(voucherGroup.Key.VoucherType);
            // Warns when a non-blank ObtaVex type other than Journal falls back to Tally's Journal
            // type.
            if (tallyType == "Journal" && !string.Equals(voucherGroup.Key.VoucherType, "Journal", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(voucherGroup.Key.VoucherType))
            {
                warnings.Add($"{voucherGroup.Key.VoucherType} {number} was exported as a Journal.");
            }

            if (balance != 0)
            {
                // This message must keep its "Left out " prefix, because Build counts skipped
                // vouchers by it.
                warnings.Add($"Left out {tallyType} {number} because debit and credit differ by {TallyChart.Money(balance)}.");
                continue;
            }

            // The voucher date is the earliest posting date with its time removed, matching the
            // sort key above.
            DateTime date = voucherGroup.Min(row => row.PostingDate).Date;
            // Distinct narrations are joined case-insensitively, then the result is cut to 400
            // characters and trimmed. An empty result is replaced by a generated description.
            string narration = string.Join(
                " ",
                lines.Select(line => line.Narration).Where(text => !string.IsNullOrWhiteSpace(text)).Distinct(StringComparer.OrdinalIgnoreCase));
            if (narration.Length > 400)
            {
                narration = narration[..400].Trim();
            }

            if (narration.Length == 0)
            {
                narration = "ObtaVex " + tallyType + " " + number;
            }

            string? partyLedger = null;
            // The first bill-wise line, in ascending party-id order, becomes the voucher's party
            // ledger. Every bill-wise line gets its own bill allocations.
            foreach (BuiltLine line in lines)
            {
                if (!ledgerByPartyId.TryGetValue(line.PartyId, out BuiltLedger? ledger) || !IsBillWise(ledger))
                {
                    continue;
                }

                partyLedger ??= ledger.Name;
                var bills = BillLines(
                    tallyType,
                    voucherGroup.Key.VoucherType,
                    voucherGroup.Key.VoucherId,
                    line,
                    allocations,
                    number,
                    warnings);
                line.Bills.AddRange(bills);
                usedPartyIds.Add(line.PartyId);
            }

            // Every remaining line's party counts as used, including non-bill-wise and synthetic
            // ones, so all referenced ledgers are exported.
            foreach (BuiltLine line in lines)
            {
                usedPartyIds.Add(line.PartyId);
            }

            // RemoteId combines the financial year, source type and id, so a voucher keeps the
            // same key across repeated exports of the same year.
            vouchers.Add(new BuiltVoucher(
                tallyType,
                date,
                number,
                $"ObtaVex/{(snapshot.Options ?? new TallyExportOptions()).FinancialYearId}/{voucherGroup.Key.VoucherType}/{voucherGroup.Key.VoucherId}",
                partyLedger,
                narration,
                lines));
        }

        return vouchers;
    }

    /// <summary>
    /// Returns bill allocations whose amounts add up to line.Amount. A new-reference type gets one
    /// New Ref for the full amount. A settlement type applies matching allocations as Agst Ref, and
    /// any remainder goes On Account.
    /// </summary>
    private static List<BuiltBill> BillLines(
        string tallyType,
        string sourceType,
        int voucherId,
        BuiltLine line,
        Dictionary<(string VoucherType, int VoucherId, int PartyId), List<TallyBillAllocationSource>> allocations,
        string voucherNumber,
        List<string> warnings)
    {
        var bills = new List<BuiltBill>();
        if (TallyChart.UsesNewReference(tallyType))
        {
            // A blank voucher number falls back to "OPENING" as the reference name.
            bills.Add(new BuiltBill(string.IsNullOrWhiteSpace(voucherNumber) ? "OPENING" : voucherNumber, "New Ref", line.Amount, null));
            return bills;
        }

        // remaining carries the line's sign. Each allocation takes that sign and is capped so the
        // total never overshoots the line amount.
        decimal remaining = line.Amount;
        if (TallyChart.UsesSettlement(tallyType) &&
            allocations.TryGetValue((sourceType, voucherId, line.PartyId), out List<TallyBillAllocationSource>? applied))
        {
            foreach (TallyBillAllocationSource allocation in applied)
            {
                if (remaining == 0)
                {
                    break;
                }

                // Only the magnitude of a stored allocation matters. Zero allocations are skipped
                // without creating a reference.
                decimal requested = TallyChart.RoundMoney(Math.Abs(allocation.Amount));
                if (requested == 0)
                {
                    continue;
                }

                // Example: a line of 500 with allocations of 300 and 400 gives Agst 300 and then
                // Agst 200 (capped), so nothing is left. With a single allocation of 150, the
                // remaining 350 goes On Account.
                decimal signed = remaining < 0 ? -requested : requested;
                if (Math.Abs(signed) > Math.Abs(remaining))
                {
                    signed = remaining;
                }

                string referenceName = TallyChart.CleanName(allocation.BillNumber, "Bill");
                bills.Add(new BuiltBill(referenceName, "Agst Ref", signed, null));
                remaining = TallyChart.RoundMoney(remaining - signed);
            }
        }

        if (remaining != 0)
        {
            // On Account entries carry an empty name, so WriteBill omits their NAME element.
            bills.Add(new BuiltBill(string.Empty, "On Account", remaining, null));
        }

        // Warns when no allocation at all was produced for a bill-wise line.
        if (bills.Count == 0)
        {
            warnings.Add($"{tallyType} {voucherNumber} has no bill reference for {line.LedgerName}.");
        }

        return bills;
    }

    /// <summary>
    /// Writes group masters in PrepareGroups order, so parents come first, then ledger masters
    /// sorted by name. Optional fields appear only when they hold data.
    /// </summary>
    private static string WriteMasters(
        TallyExportOptions options,
        List<BuiltGroup> groups,
        List<BuiltLedger> ledgers,
        Dictionary<int, decimal> openings,
        Dictionary<int, IReadOnlyList<TallyOpeningBillSource>> openingBills,
        List<string> warnings)
    {
        return WriteEnvelope(options.CompanyName, "All Masters", writer =>
        {
            foreach (BuiltGroup group in groups)
            {
                writer.WriteStartElement("TALLYMESSAGE");
                writer.WriteAttributeString("xmlns", "UDF", null, "TallyUDF");
                writer.WriteStartElement("GROUP");
                writer.WriteAttributeString("NAME", group.Name);
                // Alter lets a re-import update masters that already exist in the target company;
                // Create is used otherwise.
                writer.WriteAttributeString("ACTION", options.AlterExistingMasters ? "Alter" : "Create");
                Text(writer, "NAME", group.Name);
                Text(writer, "PARENT", group.Parent);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            foreach (BuiltLedger ledger in ledgers.OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase))
            {
                // ObtaVex asset is debit. Tally's opening balance stores it negative.
                decimal openingAmount = -(options.IncludeOpenings ? OpeningOf(openings, ledger.Source.PartyId) : 0);

                writer.WriteStartElement("TALLYMESSAGE");
                writer.WriteAttributeString("xmlns", "UDF", null, "TallyUDF");
                writer.WriteStartElement("LEDGER");
                writer.WriteAttributeString("NAME", ledger.Name);
                writer.WriteAttributeString("ACTION", options.AlterExistingMasters ? "Alter" : "Create");
                Text(writer, "NAME", ledger.Name);
                Text(writer, "PARENT", ledger.GroupName);
                bool billWise = IsBillWise(ledger);
                Text(writer, "ISBILLWISEON", billWise ? "Yes" : "No");
                Text(writer, "ISCOSTCENTRESON", "No");
                if (openingAmount != 0)
                {
                    Text(writer, "OPENINGBALANCE", TallyChart.Money(openingAmount));
                }

                // The print name is preferred; the ledger name is the fallback passed to
                // CleanName.
                string mailingName = TallyChart.CleanName(ledger.Source.PrintName, ledger.Name);
                writer.WriteStartElement("MAILINGNAME.LIST");
                writer.WriteAttributeString("TYPE", "String");
                Text(writer, "MAILINGNAME", mailingName);
                writer.WriteEndElement();
                var addressLines = AddressLines(ledger.Source);
                if (addressLines.Count > 0)
                {
                    writer.WriteStartElement("ADDRESS.LIST");
                    writer.WriteAttributeString("TYPE", "String");
                    foreach (string line in addressLines)
                    {
                        Text(writer, "ADDRESS", line);
                    }

                    writer.WriteEndElement();
                }

                string? gstin = TallyChart.GstinOrNull(ledger.Source.Gstin);
                // The state may come from the GSTIN, the state code or the state name. COUNTRYNAME
                // is written only together with a state.
                string? state = TallyChart.StateName(gstin, ledger.Source.StateGstCode, ledger.Source.StateName);
                if (!string.IsNullOrWhiteSpace(state))
                {
                    Text(writer, "LEDSTATENAME", state!);
                    Text(writer, "COUNTRYNAME", "India");
                }

                if (!string.IsNullOrWhiteSpace(ledger.Source.PinCode))
                {
                    // Non-digits are removed and the pin code is cut to its first six digits.
                    Text(writer, "PINCODE", new string(ledger.Source.PinCode!.Where(char.IsDigit).Take(6).ToArray()));
                }

                if (gstin is not null)
                {
                    Text(writer, "PARTYGSTIN", gstin);
                }

                // Always written. It depends on the stored GST status and on whether a GSTIN
                // passed GstinOrNull.
                Text(writer, "GSTREGISTRATIONTYPE", TallyChart.RegistrationType(ledger.Source.GstStatus, gstin is not null));

                string? email = FirstEmail(ledger.Source.Email);
                if (email is not null)
                {
                    Text(writer, "EMAIL", email);
                }

                // Non-digits are removed and at most 15 digits are kept. An empty result omits the
                // element.
                string mobile = Digits(ledger.Source.Mobile, 15);
                if (mobile.Length > 0)
                {
                    Text(writer, "LEDGERMOBILE", mobile);
                }

                if (ledger.Source.CreditDays > 0)
                {
                    Text(writer, "BILLCREDITPERIOD", ledger.Source.CreditDays.ToString(CultureInfo.InvariantCulture) + " Days");
                }

                if (ledger.Source.CreditLimit > 0)
                {
                    Text(writer, "CREDITLIMIT", TallyChart.Money(ledger.Source.CreditLimit));
                }

                // Opening bills are written only for bill-wise ledgers that have an exported
                // nonzero opening, so the bill total can be checked against that opening.
                if (billWise && options.IncludeOpenings && openingAmount != 0)
                {
                    WriteOpeningBills(writer, ledger, openingAmount, openingBills, warnings);
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        });
    }

    /// <summary>
    /// Writes opening bill references for a ledger. It uses the stored opening bills only if their
    /// signed total exactly equals the Tally opening; otherwise it writes a single OPENING New Ref
    /// for the whole amount.
    /// </summary>
    private static void WriteOpeningBills(
        XmlWriter writer,
        BuiltLedger ledger,
        decimal tallyOpening,
        IReadOnlyDictionary<int, IReadOnlyList<TallyOpeningBillSource>> openingBills,
        List<string> warnings)
    {
        var bills = new List<BuiltBill>();
        if (openingBills.TryGetValue(ledger.Source.PartyId, out IReadOnlyList<TallyOpeningBillSource>? source) &&
            source.Count > 0)
        {
            foreach (TallyOpeningBillSource row in source)
            {
                decimal amount = TallyChart.RoundMoney(Math.Abs(row.Amount));
                if (amount == 0)
                {
                    continue;
                }

                // Debit bills become negative, matching the sign used for the ledger's opening
                // balance.
                decimal tallyAmount = row.IsDebit ? -amount : amount;
                bills.Add(new BuiltBill(TallyChart.CleanName(row.BillNumber, "OPENING"), "New Ref", tallyAmount, row.BillDate));
            }
        }

        decimal sourceOpening = TallyChart.RoundMoney(bills.Sum(bill => bill.Amount));
        // Example: an opening of -750 with bills -500 and -200 totals -700. That is a mismatch, so
        // one OPENING reference of -750 replaces both bills.
        if (bills.Count == 0 || sourceOpening != tallyOpening)
        {
            // Keep the imported ledger valid; Tally will still see the correct balance.
            if (bills.Count > 0)
            {
                warnings.Add($"Opening bills for {ledger.Name} do not match the opening balance, so one OPENING reference was used.");
            }

            bills.Clear();
            bills.Add(new BuiltBill("OPENING", "New Ref", tallyOpening, null));
        }

        foreach (BuiltBill bill in bills)
        {
            WriteBill(writer, bill);
        }
    }

    /// <summary>
    /// Writes every voucher in BuildVouchers order as a Create action in accounting voucher view,
    /// with one ledger entry per net line and its bill allocations nested inside.
    /// </summary>
    private static string WriteVouchers(TallyExportOptions options, List<BuiltVoucher> vouchers)
    {
        return WriteEnvelope(options.CompanyName, "Vouchers", writer =>
        {
            foreach (BuiltVoucher voucher in vouchers)
            {
                writer.WriteStartElement("TALLYMESSAGE");
                writer.WriteAttributeString("xmlns", "UDF", null, "TallyUDF");
                writer.WriteStartElement("VOUCHER");
                writer.WriteAttributeString("REMOTEID", voucher.RemoteId);
                writer.WriteAttributeString("VCHTYPE", voucher.VoucherType);
                writer.WriteAttributeString("ACTION", "Create");
                writer.WriteAttributeString("OBJVIEW", "Accounting Voucher View");

                Text(writer, "DATE", voucher.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                Text(writer, "VOUCHERTYPENAME", voucher.VoucherType);
                Text(writer, "VOUCHERNUMBER", voucher.Number);
                Text(writer, "REFERENCE", voucher.Number);
                if (!string.IsNullOrWhiteSpace(voucher.PartyLedger))
                {
                    Text(writer, "PARTYLEDGERNAME", voucher.PartyLedger);
                }
                Text(writer, "PERSISTEDVIEW", "Accounting Voucher View");
                Text(writer, "ISINVOICE", "No");
                Text(writer, "NARRATION", voucher.Narration);

                foreach (BuiltLine line in voucher.Lines)
                {
                    writer.WriteStartElement("ALLLEDGERENTRIES.LIST");
                    Text(writer, "LEDGERNAME", line.LedgerName);
                    // Negative amounts are debits in this import, so they are flagged deemed
                    // positive. Example: -60 gives Yes and +60 gives No.
                    Text(writer, "ISDEEMEDPOSITIVE", line.Amount < 0 ? "Yes" : "No");
                    // A line is marked as a party line exactly when it carries bill allocations.
                    Text(writer, "ISPARTYLEDGER", line.Bills.Count > 0 ? "Yes" : "No");
                    Text(writer, "AMOUNT", TallyChart.Money(line.Amount));
                    foreach (BuiltBill bill in line.Bills)
                    {
                        WriteBill(writer, bill);
                    }

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        });
    }

    /// <summary>
    /// Writes one bill allocation. NAME is skipped when blank and BILLDATE when absent; BILLTYPE
    /// and AMOUNT are always written.
    /// </summary>
    private static void WriteBill(XmlWriter writer, BuiltBill bill)
    {
        writer.WriteStartElement("BILLALLOCATIONS.LIST");
        if (!string.IsNullOrWhiteSpace(bill.Name))
        {
            Text(writer, "NAME", bill.Name);
        }
        Text(writer, "BILLTYPE", bill.BillType);
        if (bill.BillDate is not null)
        {
            Text(writer, "BILLDATE", bill.BillDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        }
        Text(writer, "AMOUNT", TallyChart.Money(bill.Amount));
        writer.WriteEndElement();
    }

    /// <summary>
    /// Wraps the body in Tally's Import Data envelope and returns it as a string. The company
    /// element is written only when the cleaned name is non-empty, and the writer is disposed
    /// before the stream is read.
    /// </summary>
    private static string WriteEnvelope(string companyName, string reportName, Action<XmlWriter> writeBody)
    {
        var settings = new XmlWriterSettings
        {
            OmitXmlDeclaration = false,
            Encoding = new UTF8Encoding(false),
            Indent = true,
            NewLineChars = "\n"
        };

        using MemoryStream stream = new();
        // Disposing the writer at the end of this block flushes its buffered output. Reading the
        // stream inside the block could return truncated XML.
        using (XmlWriter writer = XmlWriter.Create(stream, settings))
        {
            writer.WriteStartDocument();
            writer.WriteStartElement("ENVELOPE");
            writer.WriteStartElement("HEADER");
            Text(writer, "TALLYREQUEST", "Import Data");
            writer.WriteEndElement();
            writer.WriteStartElement("BODY");
            writer.WriteStartElement("IMPORTDATA");
            writer.WriteStartElement("REQUESTDESC");
            Text(writer, "REPORTNAME", reportName);
            string company = TallyChart.CleanName(companyName, string.Empty);
            if (company.Length > 0)
            {
                writer.WriteStartElement("STATICVARIABLES");
                Text(writer, "SVCURRENTCOMPANY", company);
                writer.WriteEndElement();
            }

            // Closes REQUESTDESC. The four end calls below close REQUESTDATA, IMPORTDATA, BODY and
            // ENVELOPE, in that order.
            writer.WriteEndElement();
            writer.WriteStartElement("REQUESTDATA");
            writeBody(writer);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Builds the text note: a header with counts and the date range, fixed import steps, and then
    /// either "No warnings." or every warning, in the order it was raised.
    /// </summary>
    private static string WriteNotes(
        TallyExportOptions options,
        int ledgers,
        int groups,
        int vouchers,
        List<string> warnings)
    {
        StringBuilder notes = new();
        notes.AppendLine("ObtaVex export for TallyPrime");
        notes.AppendLine($"Company: {options.CompanyName}");
        notes.AppendLine($"Dates: {options.FromDate:dd-MM-yyyy} to {options.ToDate:dd-MM-yyyy}");
        notes.AppendLine($"Ledgers: {ledgers}");
        notes.AppendLine($"Account heads created in Tally: {groups}");
        notes.AppendLine($"Vouchers: {vouchers}");
        notes.AppendLine();
        notes.AppendLine("Import into TallyPrime");
        notes.AppendLine("1. Open the company that should receive these books and take a backup first.");
        notes.AppendLine("2. Press Alt+O.");
        notes.AppendLine("3. Import the Masters file. It ends with -Tally-Masters.xml.");
        notes.AppendLine("4. Import the Vouchers file the same way. It ends with -Tally-Vouchers.xml.");
        notes.AppendLine("5. Compare Tally's Trial Balance with ObtaVex for the same dates.");
        notes.AppendLine();
        notes.AppendLine("This file is the accounting books: account heads, ledgers, opening balances, and posted vouchers.");
        notes.AppendLine("Stock batches, free quantity, schemes, unbilled challans, quotations, orders, and the stock-only series SKS, SKP, SKR, and SKY stay in ObtaVex.");
        notes.AppendLine("A debit is stored as a negative amount, which is the form Tally imports.");
        notes.AppendLine("Mark the GST ledgers in Tally if that company should prepare returns from these vouchers.");

        if (warnings.Count == 0)
        {
            notes.AppendLine();
            notes.AppendLine("No warnings.");
            return notes.ToString();
        }

        notes.AppendLine();
        notes.AppendLine("Notes");
        foreach (string warning in warnings)
        {
            notes.AppendLine("- " + warning);
        }

        return notes.ToString();
    }

    /// <summary>
    /// Writes a simple element. A null value produces an empty element instead of being left out.
    /// </summary>
    private static void Text(XmlWriter writer, string name, string value)
    {
        writer.WriteStartElement(name);
        writer.WriteString(value ?? string.Empty);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Returns up to three cleaned address lines, each cut to 60 characters and trimmed. Blank
    /// lines and lines equal to "Account" are skipped.
    /// </summary>
    private static List<string> AddressLines(TallyLedgerSource ledger)
    {
        var lines = new List<string>();
        foreach (string? value in new[] { ledger.AddressLine1, ledger.AddressLine2, ledger.AddressLine3 })
        {
            string text = TallyChart.CleanName(value, string.Empty);
            if (text.Length == 0 || text == "Account")
            {
                continue;
            }

            lines.Add(text.Length <= 60 ? text : text[..60].Trim());
            if (lines.Count == 3)
            {
                break;
            }
        }

        return lines;
    }

    /// <summary>
    /// Returns the first non-empty entry from a list separated by semicolons or commas, or null if
    /// there is none.
    /// </summary>
    private static string? FirstEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        string? first = email.Split(new[] { ';', ',' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();
        return string.IsNullOrWhiteSpace(first) ? null : first.Trim();
    }

    /// <summary>
    /// Keeps only digit characters, then the first max of them; blank input gives an empty string.
    /// </summary>
    private static string Digits(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string digits = new(value.Where(char.IsDigit).ToArray());
        return digits.Length <= max ? digits : digits[..max];
    }

    private static bool IsBillWise(BuiltLedger ledger)
    {
        return ledger.BillWise;
    }

    /// <summary>
    /// Walks from the group up through its parents and returns true at the first one TallyChart
    /// treats as a party group. The seen set ends the walk on a cycle.
    /// </summary>
    private static bool IsPartyBranch(
        TallyGroupSource group,
        IReadOnlyDictionary<int, TallyGroupSource> groupsById)
    {
        TallyGroupSource? current = group;
        var seen = new HashSet<int>();
        while (current is not null && seen.Add(current.Id))
        {
            if (TallyChart.IsPartyGroup(TallyChart.GroupName(current)))
            {
                return true;
            }

            current = current.ParentGroupId is int parentId && groupsById.TryGetValue(parentId, out TallyGroupSource? parent)
                ? parent
                : null;
        }

        return false;
    }

    /// <summary>
    /// Adds the named group and then its ancestors, looked up by name. It stops at unknown or
    /// reserved groups, or at a group already added, which also ends any cycle.
    /// </summary>
    private static void IncludeGroup(
        string name,
        List<BuiltGroup> groups,
        HashSet<string> included)
    {
        BuiltGroup? group = groups.FirstOrDefault(row => string.Equals(row.Name, name, StringComparison.OrdinalIgnoreCase));
        if (group is null || group.IsReserved || !included.Add(group.Name))
        {
            return;
        }

        IncludeGroup(group.Parent, groups, included);
    }

    /// <summary>
    /// A party with no opening rows counts as a zero opening.
    /// </summary>
    private static decimal OpeningOf(Dictionary<int, decimal> openings, int partyId)
    {
        return openings.TryGetValue(partyId, out decimal opening) ? opening : 0;
    }

    /// <summary>
    /// Picks the line with the largest absolute amount. Ties keep the earlier line, and if every
    /// amount is zero it returns 0.
    /// </summary>
    private static int IndexOfLargest(List<BuiltLine> lines)
    {
        int index = 0;
        decimal value = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            decimal abs = Math.Abs(lines[i].Amount);
            if (abs > value)
            {
                value = abs;
                index = i;
            }
        }

        return index;
    }

    /// <summary>
    /// Uses the first non-blank voucher number in the group, trimmed; otherwise it falls back to
    /// the numeric voucher id.
    /// </summary>
    private static string FirstNumber(IGrouping<(string VoucherType, int VoucherId), TallyPostingSource> group)
    {
        string? number = group.Select(row => row.VoucherNo).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        return string.IsNullOrWhiteSpace(number) ? group.Key.VoucherId.ToString(CultureInfo.InvariantCulture) : number!.Trim();
    }

    /// <summary>
    /// Tries the cleaned name, then the name with " (code)", then that with " 2" up to " 999".
    /// Example: if "Sales Ledger" is taken and the code is S1, it tries "Sales Ledger (S1)", then
    /// "Sales Ledger (S1) 2". Each successful attempt reserves the name in used.
    /// </summary>
    private static string UniqueName(string preferred, string? code, HashSet<string> used)
    {
        string name = TallyChart.CleanName(preferred, "Account");
        if (used.Add(name))
        {
            return name;
        }

        string suffix = string.IsNullOrWhiteSpace(code)
            ? string.Empty
            : " (" + TallyChart.CleanName(code, "Code") + ")";
        string candidate = Fit(name, suffix);
        if (used.Add(candidate))
        {
            return candidate;
        }

        for (int number = 2; number < 1000; number++)
        {
            string numbered = Fit(name, suffix + " " + number.ToString(CultureInfo.InvariantCulture));
            if (used.Add(numbered))
            {
                return numbered;
            }
        }

        // Unreachable for realistic data.
        throw new InvalidOperationException("Could not make a unique Tally name for '" + preferred + "'.");
    }

    /// <summary>
    /// Keeps the result within 90 characters by cutting the base name, never the suffix. If the
    /// suffix alone leaves no room, only the trimmed suffix is returned.
    /// </summary>
    private static string Fit(string name, string suffix)
    {
        // Example: a suffix " (S1) 2" of 7 characters leaves 83 characters for the base name.
        int maxBase = 90 - suffix.Length;
        if (maxBase < 1)
        {
            return suffix.Trim();
        }

        string trimmed = name.Length <= maxBase ? name : name[..maxBase].Trim();
        return trimmed + suffix;
    }

    /// <summary>
    /// Counts the parent links above a group, used only to sort parents before children. The walk
    /// stops at a missing parent, a repeated id, or after 21 steps.
    /// </summary>
    private static int Depth(
        TallyGroupSource group,
        IReadOnlyDictionary<int, TallyGroupSource> groupsById)
    {
        int depth = 0;
        TallyGroupSource current = group;
        var seen = new HashSet<int>();
        while (current.ParentGroupId is int parentId && seen.Add(current.Id) && groupsById.TryGetValue(parentId, out TallyGroupSource? parent))
        {
            depth++;
            current = parent;
            if (depth > 20)
            {
                // A data-entry cycle should not prevent export.
                break;
            }
        }

        return depth;
    }

    /// <summary>
    /// Reserved groups are still built and kept, so their names can act as parents and be found by
    /// IncludeGroup, but they are never written.
    /// </summary>
    private sealed record BuiltGroup(
        TallyGroupSource Source,
        string Name,
        string Parent,
        bool IsReserved);

    /// <summary>
    /// BillWise is fixed at preparation time, and IsBillWise simply returns it.
    /// </summary>
    private sealed record BuiltLedger(
        TallyLedgerSource Source,
        string Name,
        string GroupName,
        bool BillWise);

    private sealed record BuiltVoucher(
        string VoucherType,
        DateTime Date,
        string Number,
        string RemoteId,
        string? PartyLedger,
        string Narration,
        List<BuiltLine> Lines);

    /// <summary>
    /// Amount is in Tally's sign convention, with negative meaning debit. Bills starts empty on
    /// every newly created line and is filled only for bill-wise parties.
    /// </summary>
    private sealed record BuiltLine(
        int PartyId,
        string LedgerName,
        decimal Amount,
        string? Narration)
    {
        public List<BuiltBill> Bills { get; } = new();
    }

    private sealed record BuiltBill(
        string Name,
        string BillType,
        decimal Amount,
        DateTime? BillDate);
}
