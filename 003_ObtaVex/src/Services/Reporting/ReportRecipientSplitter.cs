/*
 * Splits a report's rows into delivery slices and attaches recipient contacts to each slice:
 * emails, Telegram, display phone and WhatsApp. A slice covers one party, one company division, or
 * the whole report. BuildPlan resolves the delivery mode and dispatches to one of three builders.
 * The split builders group ReportDisplayRow rows by party or division id, look up contacts in the
 * master database, and order the slices by recipient name. Each builder opens its own master
 * context and disposes it before returning. Each builder also reads the default WhatsApp country
 * code from settings, and fills a WhatsApp number only for opted-in recipients.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

public sealed partial class ReportRecipientSplitter : IReportRecipientSplitter
{
    private readonly IDatabaseManager _databaseManager;
    private readonly IReportWhatsAppSettingsService _whatsAppSettings;

    public ReportRecipientSplitter(IDatabaseManager databaseManager, IReportWhatsAppSettingsService whatsAppSettings)
    {
        _databaseManager = databaseManager;
        _whatsAppSettings = whatsAppSettings;
    }

    /// <summary>
    /// Rows arrive as a non-generic IList and are copied with Cast into a List&lt;object&gt;.
    /// Ledger-account mode reuses the party builder, so that plan reports Mode SplitByParty. Any
    /// mode other than the three split modes produces one whole-document slice.
    /// </summary>
    public ReportDeliveryPlan BuildPlan(string reportKey, ReportRunOptions runOptions, System.Collections.IList rows)
    {
        var mode = ReportDeliveryCatalog.ResolveMode(reportKey, runOptions);
        var rowList = rows.Cast<object>().ToList();

        return mode switch
        {
            ReportDeliveryMode.SplitByCompanyDivision => BuildDivisionPlan(reportKey, rowList),
            ReportDeliveryMode.SplitByParty => BuildPartyPlan(reportKey, rowList),
            ReportDeliveryMode.SplitByLedgerAccount => BuildPartyPlan(reportKey, rowList),
            _ => BuildWholePlan(reportKey, rowList, runOptions)
        };
    }

    private ReportDeliveryPlan BuildWholePlan(string reportKey, List<object> rows, ReportRunOptions runOptions)
    {
        // Contacts come only from the run options, not from the rows. When no single party or
        // division can be identified, the slice still carries every row but has no recipients.
        var (emails, chatId, username, phone, waNumber, waName, waCity) = ResolveWholeDocumentContacts(runOptions);

        return new ReportDeliveryPlan
        {
            ReportKey = reportKey,
            Mode = ReportDeliveryMode.WholeDocument,
            Slices =
            [
                new ReportDeliverySlice
                {
                    SliceKey = "ALL",
                    DisplayName = "Full report",
                    Emails = emails,
                    TelegramChatId = chatId,
                    TelegramUsername = username,
                    Phone = phone,
                    WhatsAppNumber = waNumber,
                    WhatsAppRecipientName = waName,
                    WhatsAppCity = waCity,
                    Rows = rows
                }
            ]
        };
    }

    private (
        IReadOnlyList<string> Emails,
        string? TelegramChatId,
        string? TelegramUsername,
        string? Phone,
        string? WhatsAppNumber,
        string? WhatsAppName,
        string? WhatsAppCity) ResolveWholeDocumentContacts(ReportRunOptions runOptions)
    {
        using var master = _databaseManager.GetMasterContext();
        var waCountryCode = _whatsAppSettings.GetSettings().DefaultCountryCode;

        // A party is chosen only when PartyIds holds exactly one entry; otherwise Filter.PartyId
        // is used. For example, PartyIds [7] gives 7, while PartyIds [7, 9] falls back to the
        // filter.
        var partyOpt = runOptions.PartyIds.Count == 1 ? runOptions.PartyIds[0] : runOptions.Filter.PartyId;
        // Null, zero or negative ids skip the party lookup. So does a party id that matches no
        // record, and in both cases the division branch below is tried next.
        if (partyOpt is > 0)
        {
            var party = master.Parties.AsNoTracking().Where(p => p.Id == partyOpt.Value)
                .Select(p => new { p.Name, p.Email, p.TelegramChatId, p.TelegramUsername, p.Phone, p.Phone1, p.Mobile, p.WhatsAppOptIn, CityName = p.City != null ? p.City.Name : null }).FirstOrDefault();
            if (party != null)
            {
                // WhatsApp candidates and the display phone use the same priority: Mobile, then
                // Phone1, then Phone.
                var waCandidates = new[] { party.Mobile, party.Phone1, party.Phone };
                var phone = PreferDisplayPhone(party.Mobile, party.Phone1, party.Phone);
                return (MultiEmailService.ParseList(party.Email),
                    NormalizeTelegramChatId(party.TelegramChatId),
                    NormalizeTelegramUsername(party.TelegramUsername),
                    phone,
                    party.WhatsAppOptIn ? WhatsAppPhoneNormalizer.FirstAvailable(waCountryCode, waCandidates) : null,
                    party.Name,
                    party.CityName);
            }
        }

        // The division fallback runs only when exactly one company id was selected and no party
        // contact was returned above.
        if (runOptions.CompanyIds.Count == 1)
        {
            var division = runOptions.CompanyIds[0];
            var row = master.CompanyDivisions.AsNoTracking().Where(d => d.Id == division)
                .Select(d => new { d.Name, d.MultipleEmails, d.Mobile, d.Phone, d.WhatsAppOptIn })
                .FirstOrDefault();
            if (row != null)
            {
                var waCandidates = new[] { row.Mobile, row.Phone };
                var phone = PreferDisplayPhone(row.Mobile, row.Phone);
                // Divisions have no Telegram fields, so both Telegram values are null here.
                return (MultiEmailService.ParseList(row.MultipleEmails),
                    null,
                    null,
                    phone,
                    row.WhatsAppOptIn ? WhatsAppPhoneNormalizer.FirstAvailable(waCountryCode, waCandidates) : null,
                    row.Name,
                    DivisionSupplierCity(master, division));
            }
        }

        // When nothing matched, the result is an empty email array and null for every other
        // contact.
        return (Array.Empty<string>(), null, null, null, null, null, null);
    }

    private ReportDeliveryPlan BuildDivisionPlan(string reportKey, List<object> rows)
    {
        using var master = _databaseManager.GetMasterContext();
        var waCountryCode = _whatsAppSettings.GetSettings().DefaultCountryCode;
        // Only active divisions are loaded. Rows of an inactive or unknown division are still
        // grouped, but that slice gets the fallback name and contacts built from null values.
        var divisions = master.CompanyDivisions.AsNoTracking().Where(d => d.IsActive)
            .Select(d => new { d.Id, d.Name, d.MultipleEmails, d.Mobile, d.Phone, d.WhatsAppOptIn }).ToList();
        var divisionCities = LoadDivisionSupplierCities(master, divisions.Select(d => d.Id));
        var divisionLookup = divisions.ToDictionary(d => d.Id);
        var grouped = new Dictionary<int, List<object>>();

        foreach (var row in rows)
        {
            // Rows that are not ReportDisplayRow, or whose kind is not Data, GroupHeading or
            // SubTotal, are dropped and appear in no slice. The same applies below to rows whose
            // division id is zero or negative.
            if (row is not ReportDisplayRow dr || !BelongsOnDivisionSlice(dr.RowKind))
                continue;
            var id = dr.CompanyDivisionId;
            if (id <= 0)
                continue;
            if (!grouped.TryGetValue(id, out var bucket))
            {
                bucket = new List<object>();
                grouped[id] = bucket;
            }
            bucket.Add(row);
        }

        // The sort key is the division name, or the id as text when the name is unknown. Text
        // sorting puts "10" before "9". Slice keys take the form "CD:5".
        var slices = grouped.OrderBy(g => divisionLookup.TryGetValue(g.Key, out var d) ? d.Name : g.Key.ToString())
            .Select(g =>
            {
                divisionLookup.TryGetValue(g.Key, out var div);
                var waCandidates = new[] { div?.Mobile, div?.Phone };
                return new ReportDeliverySlice
                {
                    SliceKey = $"CD:{g.Key}",
                    DisplayName = div?.Name ?? $"Division #{g.Key}",
                    Emails = MultiEmailService.ParseList(div?.MultipleEmails),
                    Phone = PreferDisplayPhone(div?.Mobile, div?.Phone),
                    WhatsAppNumber = div?.WhatsAppOptIn == true ? WhatsAppPhoneNormalizer.FirstAvailable(waCountryCode, waCandidates) : null,
                    WhatsAppRecipientName = div?.Name,
                    WhatsAppCity = divisionCities.TryGetValue(g.Key, out var divCity) ? divCity : null,
                    Rows = g.Value
                };
            })
            .ToList();

        return new ReportDeliveryPlan { ReportKey = reportKey, Mode = ReportDeliveryMode.SplitByCompanyDivision, Slices = slices };
    }

    private ReportDeliveryPlan BuildPartyPlan(string reportKey, List<object> rows)
    {
        using var master = _databaseManager.GetMasterContext();
        var waCountryCode = _whatsAppSettings.GetSettings().DefaultCountryCode;
        // The whole Parties table is read in one query and indexed by id, because any party id may
        // appear among the rows.
        var partyLookup = master.Parties.AsNoTracking()
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.Email,
                p.TelegramChatId,
                p.TelegramUsername,
                p.Phone,
                p.Phone1,
                p.Mobile,
                p.WhatsAppOptIn,
                CityName = p.City != null ? p.City.Name : null
            })
            .ToList()
            .ToDictionary(p => p.Id);
        var grouped = new Dictionary<int, List<object>>();

        foreach (var row in rows)
        {
            // Party slices accept two more row kinds than division slices: BillAdjustment and
            // StockOnlyMemo. Rows with no positive PartyId are skipped.
            if (row is not ReportDisplayRow dr || !BelongsOnPartySlice(dr.RowKind) || dr.PartyId <= 0)
                continue;
            if (!grouped.TryGetValue(dr.PartyId, out var bucket))
            {
                bucket = new List<object>();
                grouped[dr.PartyId] = bucket;
            }
            bucket.Add(row);
        }

        // Ordering works the same way as for divisions: by party name, otherwise by the id as
        // text. Slice keys take the form "P:12".
        var slices = grouped.OrderBy(g => partyLookup.TryGetValue(g.Key, out var p) ? p.Name : g.Key.ToString())
            .Select(g =>
            {
                partyLookup.TryGetValue(g.Key, out var party);
                var waCandidates = new[] { party?.Mobile, party?.Phone1, party?.Phone };
                return new ReportDeliverySlice
                {
                    SliceKey = $"P:{g.Key}",
                    DisplayName = party?.Name ?? $"Party #{g.Key}",
                    Emails = MultiEmailService.ParseList(party?.Email),
                    TelegramChatId = NormalizeTelegramChatId(party?.TelegramChatId),
                    TelegramUsername = NormalizeTelegramUsername(party?.TelegramUsername),
                    Phone = PreferDisplayPhone(party?.Mobile, party?.Phone1, party?.Phone),
                    WhatsAppNumber = party?.WhatsAppOptIn == true ? WhatsAppPhoneNormalizer.FirstAvailable(waCountryCode, waCandidates) : null,
                    WhatsAppRecipientName = party?.Name,
                    WhatsAppCity = party?.CityName,
                    Rows = g.Value
                };
            })
            .ToList();

        // Mode is always SplitByParty here, even when BuildPlan was called in ledger-account mode.
        return new ReportDeliveryPlan { ReportKey = reportKey, Mode = ReportDeliveryMode.SplitByParty, Slices = slices };
    }

    private static bool BelongsOnPartySlice(ReportRowKind kind) =>
        kind is ReportRowKind.Data or ReportRowKind.GroupHeading or ReportRowKind.SubTotal
            or ReportRowKind.BillAdjustment or ReportRowKind.StockOnlyMemo;

    private static bool BelongsOnDivisionSlice(ReportRowKind kind) =>
        kind is ReportRowKind.Data or ReportRowKind.GroupHeading or ReportRowKind.SubTotal;

    /// <summary>
    /// This wraps the batch loader for one division, so the single-division and split paths pick
    /// cities the same way.
    /// </summary>
    private static string? DivisionSupplierCity(MasterDbContext master, int divisionId)
    {
        return LoadDivisionSupplierCities(master, [divisionId]).TryGetValue(divisionId, out var city) ? city : null;
    }

    /// <summary>
    /// City of each division's supplier: the primary active supplier mapping, else the one with the
    /// lowest display order. Divisions without a supplier city are absent from the result.
    /// </summary>
    private static Dictionary<int, string> LoadDivisionSupplierCities(MasterDbContext master, IEnumerable<int> divisionIds)
    {
        // Duplicate ids are removed before they are used in the Contains filter of the query.
        var ids = divisionIds.Distinct().ToList();
        // Both joins are inner joins, so a mapping whose party has no city, or whose party or city
        // row is missing, contributes nothing.
        var rows = master.CompanyDivisionSuppliers.AsNoTracking()
            .Where(m => m.IsActive && ids.Contains(m.CompanyDivisionId))
            .Join(master.Parties.AsNoTracking(), m => m.PartyId, p => p.Id, (m, p) => new { m.CompanyDivisionId, m.IsPrimary, m.DisplayOrder, p.CityId })
            .Join(master.Cities.AsNoTracking(), x => x.CityId, c => c.Id, (x, c) => new { x.CompanyDivisionId, x.IsPrimary, x.DisplayOrder, City = c.Name })
            .ToList();

        // Blank city names are discarded before the pick. For example, given (primary false, order
        // 1, "A") and (primary true, order 5, "B"), the result is "B", because true sorts first
        // when ordering descending.
        return rows
            .Where(r => !string.IsNullOrWhiteSpace(r.City))
            .GroupBy(r => r.CompanyDivisionId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(r => r.IsPrimary).ThenBy(r => r.DisplayOrder).First().City);
    }

    /// <summary>
    /// Returns the first candidate that is not null or whitespace, trimmed. For example, (null, "
    /// ", " 55 ") gives "55"; when every candidate is blank the result is null.
    /// </summary>
    private static string? PreferDisplayPhone(params string?[] candidates)
    {
        foreach (var c in candidates)
        {
            if (!string.IsNullOrWhiteSpace(c))
                return c.Trim();
        }

        return null;
    }

    /// <summary>
    /// Blank chat ids become null so that callers can tell a missing Telegram target from a present
    /// one.
    /// </summary>
    private static string? NormalizeTelegramChatId(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();

    private static string? NormalizeTelegramUsername(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : raw.Trim().TrimStart('@');
}
