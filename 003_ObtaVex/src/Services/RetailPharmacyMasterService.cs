/*
 * Keeps the master records for retail patients and doctors and reads a patient's retail sales
 * history from the year data. Patients and doctors are saved inside a transaction. A patient save
 * also holds a PostgreSQL advisory lock while it looks up the patient, picks a code and writes.
 * Lookups compare text case-insensitively. Doctor names are first reduced to a key by
 * NormalizeDoctorKey. The history and last-doctor queries link invoices to a patient by id, by
 * code or by mobile plus name. Product details for history lines come from the master context and
 * are joined in memory.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed class RetailPharmacyMasterService
{
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Key for pg_advisory_xact_lock in SavePatient; every save uses the same key, so two saves
    /// cannot choose the next automatic code at the same time.
    /// </summary>
    private const long PatientCodeAdvisoryLock = 873421908;

    public RetailPharmacyMasterService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    /// <summary>
    /// Finds an existing patient before it creates one. It tries the id first, then the exact code
    /// (manual mode only), then the same mobile together with a case-insensitive name. If none
    /// matches, a new patient is added. The found or new row is then overwritten with the given
    /// values.
    /// </summary>
    public RetailPatient SavePatient(int? patientId, string code, string name, string? mobile, string? placeOrAddress,
        int? defaultDoctorId, bool autoCode, string? email = null)
    {
        var normalizedName = Required(name, "Patient name");
        var normalizedCode = Optional(code);
        var normalizedMobile = Optional(mobile);
        var normalizedEmail = Optional(email);
        if (!autoCode && string.IsNullOrWhiteSpace(normalizedCode))
            throw new InvalidOperationException("Patient code is required when Manual code mode is selected.");

        using var masterContext = _databaseManager.GetMasterContext();
        using var tx = masterContext.Database.BeginTransaction();
        // The lock is scoped to the transaction, so it is released when tx commits or is disposed.
        masterContext.Database.ExecuteSqlRaw(
            $"SELECT pg_advisory_xact_lock({PatientCodeAdvisoryLock});");

        RetailPatient? patient = null;
        // A null, zero or negative id skips the id lookup.
        if (patientId is > 0)
        {
            patient = masterContext.RetailPatients.FirstOrDefault(p => p.Id == patientId.Value);
        }

        // In auto-code mode the supplied code is ignored for matching, so a typed code cannot pull
        // in another patient.
        if (patient == null && !autoCode && !string.IsNullOrWhiteSpace(normalizedCode))
        {
            patient = masterContext.RetailPatients.FirstOrDefault(p =>
                p.Code.ToLower() == normalizedCode.ToLower());
        }

        if (patient == null && !string.IsNullOrWhiteSpace(normalizedMobile))
        {
            patient = masterContext.RetailPatients.FirstOrDefault(p =>
                p.Mobile == normalizedMobile && p.Name.ToLower() == normalizedName.ToLower());
        }

        if (patient == null)
        {
            // In manual mode normalizedCode is non-null here, because the check above already
            // threw on a blank code.
            var generatedCode = autoCode ? BuildNextPatientCode(masterContext) : normalizedCode;
            patient = new RetailPatient
            {
                Code = generatedCode,
                Name = normalizedName,
                Mobile = normalizedMobile,
                Email = normalizedEmail,
                PlaceOrAddress = Optional(placeOrAddress),
                DefaultDoctorId = defaultDoctorId,
            };
            masterContext.RetailPatients.Add(patient);
        }

        // In auto mode the existing or generated code is kept, so a patient matched by mobile and
        // name keeps its old code.
        var requestedCode = autoCode ? patient.Code : normalizedCode;
        // Compares case-insensitively and leaves out the row being saved, so "p000012" conflicts
        // with another patient's "P000012".
        var duplicate = masterContext.RetailPatients.Any(p =>
            p.Id != patient.Id && p.Code.ToLower() == requestedCode.ToLower());
        if (duplicate)
            throw new InvalidOperationException(
                $"Patient code '{requestedCode}' is already used by another patient.");

        // Blank optional inputs become null here and clear stored values. A matched inactive
        // patient is made active again.
        patient.Name = normalizedName;
        patient.Mobile = normalizedMobile;
        patient.Email = normalizedEmail;
        patient.PlaceOrAddress = Optional(placeOrAddress);
        patient.DefaultDoctorId = defaultDoctorId;
        patient.IsActive = true;
        patient.ModifiedDate = DateTime.Now;
        // A manual code replaces the stored code even on an existing patient, and only after the
        // duplicate check has passed.
        if (!autoCode && !string.IsNullOrWhiteSpace(normalizedCode))
        {
            patient.Code = normalizedCode;
        }

        masterContext.SaveChanges();
        tx.Commit();
        return patient;
    }

    /// <summary>
    /// Runs outside any transaction and without the advisory lock, so the code it returns is not
    /// reserved. SavePatient computes its own code when it saves.
    /// </summary>
    public string GetNextPatientCode()
    {
        using var masterContext = _databaseManager.GetMasterContext();
        return BuildNextPatientCode(masterContext);
    }

    /// <summary>
    /// Inactive or unknown ids both give null.
    /// </summary>
    public RetailPatient? GetPatient(int patientId)
    {
        using var masterContext = _databaseManager.GetMasterContext();
        return masterContext.RetailPatients.AsNoTracking()
            .Include(p => p.DefaultDoctor)
            .FirstOrDefault(p => p.Id == patientId && p.IsActive);
    }

    /// <summary>
    /// Exact-match lookup on a single field. Code and name ignore case, while mobile must match
    /// exactly after trimming. Any other enum value gives an empty list.
    /// </summary>
    public List<RetailPatient> FindPatients(RetailPatientLookupField field, string value)
    {
        var normalized = Optional(value);
        if (normalized == null) return [];

        using var masterContext = _databaseManager.GetMasterContext();
        var lowered = normalized.ToLower();
        IQueryable<RetailPatient> query = masterContext.RetailPatients.AsNoTracking()
            .Include(p => p.DefaultDoctor)
            .Where(p => p.IsActive);

        query = field switch
        {
            RetailPatientLookupField.Code => query.Where(p => p.Code.ToLower() == lowered),
            RetailPatientLookupField.Mobile => query.Where(p => p.Mobile == normalized),
            RetailPatientLookupField.Name => query.Where(p => p.Name.ToLower() == lowered),
            _ => query.Where(_ => false)
        };

        return query.OrderBy(p => p.Name).ThenBy(p => p.PlaceOrAddress).ThenBy(p => p.Code).ToList();
    }

    /// <summary>
    /// Substring search over mobile, name and place. The database returns at most 40 rows ordered
    /// by name and code. Those rows are then re-ranked in memory by PatientMatchRank and cut to
    /// take, so ranking only ever sees those 40 rows.
    /// </summary>
    public List<RetailPatient> SearchPatients(string? text, int take = 12)
    {
        var normalized = Optional(text);
        // A blank text or a non-positive take returns an empty list without opening a context.
        if (normalized == null || take <= 0) return [];

        var lowered = normalized.ToLowerInvariant();
        using var masterContext = _databaseManager.GetMasterContext();

        return masterContext.RetailPatients.AsNoTracking()
            .Include(p => p.DefaultDoctor)
            .Where(p => p.IsActive && (
                (p.Mobile != null && p.Mobile.ToLower().Contains(lowered)) ||
                p.Name.ToLower().Contains(lowered) ||
                (p.PlaceOrAddress != null && p.PlaceOrAddress.ToLower().Contains(lowered))))
            .OrderBy(p => p.Name)
            .ThenBy(p => p.Code)
            .Take(40)
            .ToList()
            .OrderBy(p => PatientMatchRank(p, lowered))
            .ThenBy(p => p.Name)
            .ThenBy(p => p.Code)
            .Take(take)
            .ToList();
    }

    /// <summary>
    /// Ranks 0 for an exact mobile or name, 1 for a prefix, and 2 otherwise. For "ram", the name
    /// "Ram" ranks 0, "Ramesh" ranks 1, and "Sriram" or a match only in the place ranks 2.
    /// </summary>
    private static int PatientMatchRank(RetailPatient patient, string lowered)
    {
        if (string.Equals(patient.Mobile, lowered, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(patient.Name, lowered, StringComparison.OrdinalIgnoreCase))
            return 0;
        if ((patient.Mobile?.StartsWith(lowered, StringComparison.OrdinalIgnoreCase) ?? false) ||
            patient.Name.StartsWith(lowered, StringComparison.OrdinalIgnoreCase))
            return 1;
        return 2;
    }

    /// <summary>
    /// Loads every active doctor and filters in memory on the normalized key. For "Dr. Rao" the key
    /// is "rao".
    /// </summary>
    public List<RetailDoctor> FindDoctorsByName(string? name)
    {
        var normalized = Optional(name);
        if (normalized == null) return [];

        using var masterContext = _databaseManager.GetMasterContext();
        var key = NormalizeDoctorKey(normalized);
        var doctors = masterContext.RetailDoctors.AsNoTracking()
            .Where(d => d.IsActive)
            .OrderBy(d => d.Name)
            .ThenBy(d => d.Code)
            .ToList();
        // A name that is only a title, such as "Dr." (key "dr"), returns the full active list
        // instead of filtering by it.
        if (string.IsNullOrWhiteSpace(key) || key is "dr" or "doctor")
            return doctors;

        var containsMatches = doctors
            .Where(d => NormalizeDoctorKey(d.Name).Contains(key, StringComparison.Ordinal))
            .ToList();
        // With no match the result is empty. With several matches all of them are returned so the
        // caller can choose.
        if (containsMatches.Count == 0)
            return [];
        if (containsMatches.Count > 1)
            return containsMatches;

        var exactMatches = containsMatches.Where(d => NormalizeDoctorKey(d.Name) == key).ToList();
        return exactMatches.Count > 0 ? exactMatches : containsMatches;
    }

    /// <summary>
    /// A blank name returns null without touching the database.
    /// </summary>
    public RetailDoctor? SaveDoctor(int? doctorId, string name)
    {
        var normalized = Optional(name);
        if (string.IsNullOrWhiteSpace(normalized)) return null;

        using var masterContext = _databaseManager.GetMasterContext();
        using var tx = masterContext.Database.BeginTransaction();
        var key = NormalizeDoctorKey(normalized);

        RetailDoctor? doctor = doctorId is > 0
            ? masterContext.RetailDoctors.FirstOrDefault(d => d.Id == doctorId.Value)
            : null;
        // The given id is used only if that doctor's normalized name still equals the new key.
        // Otherwise the id is dropped and the name is matched or created, so a changed name never
        // renames the doctor behind the id.
        if (doctor is not null && NormalizeDoctorKey(doctor.Name) != key)
            doctor = null;

        if (doctor == null)
        {
            // Matching runs in memory because NormalizeDoctorKey cannot be translated to SQL. The
            // row is then reloaded with tracking so the changes below get saved.
            var matchId = masterContext.RetailDoctors
                .AsNoTracking()
                .Where(d => d.IsActive)
                .AsEnumerable()
                .FirstOrDefault(d => NormalizeDoctorKey(d.Name) == key)?.Id;
            if (matchId is > 0)
                doctor = masterContext.RetailDoctors.FirstOrDefault(d => d.Id == matchId.Value);
        }

        if (doctor == null)
        {
            // The temporary unique code lets the first insert succeed; the second save then sets
            // the next free D code, one above the highest D number, e.g. D00017 after D00016.
            doctor = new RetailDoctor { Code = $"AUTO-{Guid.NewGuid():N}", Name = normalized };
            masterContext.RetailDoctors.Add(doctor);
            masterContext.SaveChanges();
            // Codes not of the form D plus a positive number count as 0, including the temporary
            // AUTO code just inserted. An empty table therefore yields D00001.
            var maxNumber = masterContext.RetailDoctors.AsNoTracking().Select(d => d.Code.Trim()).AsEnumerable()
                .Select(c => c.StartsWith("D", StringComparison.OrdinalIgnoreCase) && int.TryParse(c[1..], out var n) && n > 0 ? n : 0)
                .DefaultIfEmpty(0).Max();
            doctor.Code = $"D{maxNumber + 1:D5}";
        }

        // Reactivates a matched inactive doctor. For a new doctor this second save writes the real
        // D code.
        doctor.Name = normalized;
        doctor.IsActive = true;
        doctor.ModifiedDate = DateTime.Now;
        masterContext.SaveChanges();
        tx.Commit();
        return doctor;
    }

    /// <summary>
    /// Builds a comparison key from a doctor name. "Dr. A.K. Rao" becomes "dr. a.k. rao", then "dr
    /// a k  rao", then "dr a k rao", and finally "a k rao". A "dr" prefix is stripped before a
    /// "doctor" prefix, so "doctor dr x" becomes "dr x".
    /// </summary>
    public static string NormalizeDoctorKey(string name)
    {
        var key = name.Trim().ToLowerInvariant();
        key = Regex.Replace(key, @"[.\-/\\,]+", " ");
        key = Regex.Replace(key, @"\s+", " ").Trim();

        if (key.StartsWith("dr ", StringComparison.Ordinal))
            key = key[3..].Trim();
        if (key.StartsWith("doctor ", StringComparison.Ordinal))
            key = key[7..].Trim();
        return key;
    }

    /// <summary>
    /// Returns the patient's retail invoices, newest first, each with its line items. The query
    /// uses three round trips: invoices, then all their lines, then the referenced products.
    /// </summary>
    public List<RetailPatientHistoryRow> GetPatientHistory(int patientId)
    {
        using var masterContext = _databaseManager.GetMasterContext();
        var patient = masterContext.RetailPatients.AsNoTracking().FirstOrDefault(p => p.Id == patientId);
        // For an unknown patient these stay empty, so only invoices linked by RetailPatientId can
        // match.
        var code = patient?.Code ?? string.Empty;
        var mobile = patient?.Mobile ?? string.Empty;
        var name = patient?.Name ?? string.Empty;

        using var yearContext = _databaseManager.GetUnfilteredYearContext();
        // An unlinked invoice is matched by code when the patient has one. Only when the patient
        // has no code is it matched by mobile plus exact name.
        var invoices = yearContext.SalesInvoices.AsNoTracking()
            .Where(i => i.IsRetailSale && (
                i.RetailPatientId == patientId ||
                (i.RetailPatientId == null && code != "" && i.PatientCode == code) ||
                (i.RetailPatientId == null && code == "" && mobile != "" && i.PatientMobile == mobile && i.PatientName == name)))
            .OrderByDescending(i => i.InvoiceDate)
            .ThenByDescending(i => i.Id)
            .Select(i => new RetailPatientHistoryRow
            {
                InvoiceId = i.Id,
                InvoiceNo = i.InvoiceNo,
                InvoiceDate = i.InvoiceDate,
                DoctorName = i.DoctorName,
                ItemCount = i.ItemCount,
                NetTotal = i.NetTotal,
            })
            .ToList();

        if (invoices.Count == 0)
            return invoices;

        var invoiceIds = invoices.Select(row => row.InvoiceId).ToList();
        var lineRows = yearContext.SalesInvoiceItems.AsNoTracking()
            .Where(item => invoiceIds.Contains(item.SalesInvoiceId))
            .OrderBy(item => item.LineNo)
            .ThenBy(item => item.Id)
            .Select(item => new
            {
                item.SalesInvoiceId,
                item.ProductId,
                item.Qty,
                item.Rate,
                item.Mrp,
                item.ConversionFactor,
                item.LineNo,
                item.Id,
            })
            .ToList();

        // Product ids of zero or below are left out. Their lines fall back to the "Product #id"
        // name.
        var productIds = lineRows
            .Select(item => item.ProductId)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        // Products live in the master context while lines live in the year context, so they are
        // joined in memory through this dictionary.
        var products = masterContext.Products.AsNoTracking()
            .Where(product => productIds.Contains(product.Id))
            .Select(product => new
            {
                product.Id,
                product.ItemName,
                product.Pack,
                product.Mrp,
                product.PrimaryUnit,
                product.SecondaryUnit,
                product.SecondaryConversion,
                product.SubSecondaryUnit,
                product.SubSecondaryConversion,
            })
            .ToDictionary(product => product.Id);

        var itemsByInvoice = lineRows
            .GroupBy(item => item.SalesInvoiceId)
            .ToDictionary(group => group.Key, group => group
                .Select(item =>
                {
                    products.TryGetValue(item.ProductId, out var product);
                    // Builds a Product holding just the unit fields so ResolveOption can name the
                    // unit for the line's conversion factor. It passes null when the product is
                    // missing.
                    var unitOption = ProductUnitConversionService.ResolveOption(
                        product == null
                            ? null
                            : new Product
                            {
                                PrimaryUnit = product.PrimaryUnit,
                                SecondaryUnit = product.SecondaryUnit,
                                SecondaryConversion = product.SecondaryConversion,
                                SubSecondaryUnit = product.SubSecondaryUnit,
                                SubSecondaryConversion = product.SubSecondaryConversion,
                            },
                        item.ConversionFactor);
                    return new RetailPatientHistoryItemRow
                    {
                        ProductName = product?.ItemName ?? $"Product #{item.ProductId}",
                        Pack = product?.Pack,
                        Qty = item.Qty,
                        UnitName = unitOption.Name,
                        Rate = item.Rate,
                        Mrp = item.Mrp > 0 ? item.Mrp : product?.Mrp ?? 0,
                    };
                })
                .ToList());

        foreach (var invoice in invoices)
        {
            // Invoices with no lines are left without an Items assignment.
            if (itemsByInvoice.TryGetValue(invoice.InvoiceId, out var items))
                invoice.Items = items;
        }

        return invoices;
    }

    /// <summary>
    /// Uses the same invoice-matching rule as GetPatientHistory and looks only at the newest
    /// invoice.
    /// </summary>
    public RetailDoctor? GetLastDoctorForPatient(int patientId)
    {
        using var masterContext = _databaseManager.GetMasterContext();
        var patient = masterContext.RetailPatients.AsNoTracking().FirstOrDefault(p => p.Id == patientId);
        if (patient == null)
            return null;

        var code = patient.Code;
        var mobile = patient.Mobile ?? string.Empty;
        var name = patient.Name;

        using var yearContext = _databaseManager.GetUnfilteredYearContext();
        var lastDoctor = yearContext.SalesInvoices.AsNoTracking()
            .Where(i => i.IsRetailSale && (
                i.RetailPatientId == patientId ||
                (i.RetailPatientId == null && code != "" && i.PatientCode == code) ||
                (i.RetailPatientId == null && code == "" && mobile != "" && i.PatientMobile == mobile && i.PatientName == name)))
            .OrderByDescending(i => i.InvoiceDate)
            .ThenByDescending(i => i.Id)
            .Select(i => new { i.RetailDoctorId, i.DoctorName })
            .FirstOrDefault();

        if (lastDoctor == null)
            return null;

        // A stored doctor id is final: if that doctor is inactive the result is null, with no
        // fallback to the printed name.
        if (lastDoctor.RetailDoctorId is > 0)
            return masterContext.RetailDoctors.AsNoTracking()
                .FirstOrDefault(d => d.Id == lastDoctor.RetailDoctorId.Value && d.IsActive);

        var doctorName = Optional(lastDoctor.DoctorName);
        if (doctorName == null)
            return null;

        // The fallback uses an exact case-insensitive name, not NormalizeDoctorKey, so "Dr. Rao"
        // does not match "Rao".
        var lowered = doctorName.ToLower();
        return masterContext.RetailDoctors.AsNoTracking()
            .FirstOrDefault(d => d.IsActive && d.Name.ToLower() == lowered);
    }

    public SalesInvoice? LoadRetailInvoiceWithItems(int invoiceId)
    {
        // An id belonging to a non-retail invoice gives null.
        using var yearContext = _databaseManager.GetUnfilteredYearContext();
        return yearContext.SalesInvoices.AsNoTracking()
            .Include(i => i.Items)
            .FirstOrDefault(i => i.Id == invoiceId && i.IsRetailSale);
    }

    private static string Required(string value, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException($"{label} is required.");
        return value.Trim();
    }

    /// <summary>
    /// Whitespace-only input becomes null, and any other input is trimmed.
    /// </summary>
    private static string? Optional(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Reads every patient code into memory and takes the highest number found. A highest code of
    /// P000041 gives "P000042", and an empty table gives "P000001".
    /// </summary>
    private static string BuildNextPatientCode(DbContext context)
    {
        var maxCode = context.Set<RetailPatient>()
            .AsNoTracking()
            .Select(p => p.Code)
            .AsEnumerable()
            .Select(ParsePatientCodeNumber)
            .DefaultIfEmpty(0)
            .Max();
        return $"P{maxCode + 1:D6}";
    }

    /// <summary>
    /// An optional leading P is dropped before parsing, so "P000041" and "41" both give 41. Blank,
    /// zero, negative or non-numeric codes count as 0.
    /// </summary>
    private static int ParsePatientCodeNumber(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return 0;

        var value = code.Trim();
        if (value.StartsWith("P", StringComparison.OrdinalIgnoreCase))
            value = value[1..];

        return int.TryParse(value, out var number) && number > 0 ? number : 0;
    }
}
