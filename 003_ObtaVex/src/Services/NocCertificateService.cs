/*
 * Lists, saves and deletes certificates in the master database, opening a fresh context from
 * IDatabaseManager in every method. Save checks the draft and reads the division name. Then, in a
 * transaction, it either updates the row with the draft's Id or inserts a new one numbered from
 * the certificates already under that year's "NOC/{year}/" prefix. Division and firm names are
 * copied onto the row at save time, so List reads them without joins. Save and Delete first
 * require one of three user permissions.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed class NocCertificateService
{
    private readonly IDatabaseManager _database;
    private readonly IFirmContextService _firms;

    public NocCertificateService(IDatabaseManager database, IFirmContextService firms)
    {
        _database = database;
        _firms = firms;
    }

    /// <summary>
    /// Newest certificate date comes first; on equal dates, the higher Id comes first.
    /// </summary>
    public IReadOnlyList<NocCertificateRow> List()
    {
        using MasterDbContext context = _database.GetMasterContext();
        return context.NocCertificates
            .AsNoTracking()
            .OrderByDescending(item => item.DocDate)
            .ThenByDescending(item => item.Id)
            .Select(item => new NocCertificateRow
            {
                Id = item.Id,
                DocNo = item.DocNo,
                DocDate = item.DocDate,
                MrName = item.MrName,
                UseFemininePronouns = item.UseFemininePronouns,
                CompanyDivisionId = item.CompanyDivisionId,
                DivisionName = item.DivisionName,
                FirmName = item.FirmName
            })
            .ToList();
    }

    /// <summary>
    /// Only active divisions are listed, ordered by name; a null email field becomes an empty
    /// string.
    /// </summary>
    public IReadOnlyList<NocDivisionChoice> ListDivisions()
    {
        using MasterDbContext context = _database.GetMasterContext();
        return context.CompanyDivisions
            .AsNoTracking()
            .Where(item => item.IsActive)
            .OrderBy(item => item.Name)
            .Select(item => new NocDivisionChoice
            {
                Id = item.Id,
                Name = item.Name,
                Emails = item.MultipleEmails ?? ""
            })
            .ToList();
    }

    public NocCertificateRow Save(NocCertificateSave draft)
    {
        EnsureCanSave();
        string mrName = (draft.MrName ?? "").Trim();
        if (mrName.Length == 0)
        {
            throw new InvalidOperationException("Type the MR name.");
        }
        if (mrName.Length > 200)
        {
            throw new InvalidOperationException("MR name is too long.");
        }
        if (draft.CompanyDivisionId <= 0)
        {
            throw new InvalidOperationException("Select the company division.");
        }
        // The year range also rejects an unset DateTime, whose year is 1.
        if (draft.DocDate.Year is < 2000 or > 2100)
        {
            throw new InvalidOperationException("Enter the certificate date.");
        }

        // There are at most two attempts: if inserting a new certificate fails once, it is retried
        // with a fresh context and a reread list of numbers. A second failure, or any failure
        // while editing, reaches the caller.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            using MasterDbContext context = _database.GetMasterContext();
            IQueryable<CompanyDivision> query = context.CompanyDivisions
                .AsNoTracking()
                .Where(item => item.Id == draft.CompanyDivisionId);
            // The division is read before the transaction starts, so an unknown division Id fails
            // without opening one.
            var division = query
                .Select(item => new
                {
                    item.Name
                })
                .FirstOrDefault()
                ?? throw new InvalidOperationException("Company division was not found.");

            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = context.Database.BeginTransaction();
            try
            {
                NocCertificate row;
                // Editing keeps the stored DocNo and FirmName, so the number stays even if the
                // date moves to another year; DivisionName is refreshed from the current division.
                if (draft.Id > 0)
                {
                    row = context.NocCertificates.FirstOrDefault(item => item.Id == draft.Id)
                        ?? throw new InvalidOperationException("This NOC certificate was not found.");
                    // .Date drops the time part, so only the calendar day is stored.
                    row.DocDate = draft.DocDate.Date;
                    row.MrName = mrName;
                    row.UseFemininePronouns = draft.UseFemininePronouns;
                    row.CompanyDivisionId = draft.CompanyDivisionId;
                    row.DivisionName = division.Name;
                }
                else
                {
                    // A blank firm name from the print details is stored as "Firm", so the saved
                    // name is never empty.
                    string firmName = (_firms.GetPrintDetails().Name ?? "").Trim();
                    if (firmName.Length == 0)
                    {
                        firmName = "Firm";
                    }
                    // Every DocNo for the draft's year is loaded so the next sequence can be
                    // worked out from them; a year Y gives the prefix "NOC/Y/".
                    string prefix = $"NOC/{draft.DocDate.Year}/";
                    List<string> existingNumbers = context.NocCertificates
                        .AsNoTracking()
                        .Where(item => item.DocNo.StartsWith(prefix))
                        .Select(item => item.DocNo)
                        .ToList();

                    row = new NocCertificate
                    {
                        DocNo = NocCertificateText.FormatDocNo(
                            draft.DocDate.Year,
                            NocCertificateText.NextSequence(existingNumbers, draft.DocDate.Year)),
                        DocDate = draft.DocDate.Date,
                        MrName = mrName,
                        UseFemininePronouns = draft.UseFemininePronouns,
                        CompanyDivisionId = draft.CompanyDivisionId,
                        DivisionName = division.Name,
                        FirmName = firmName,
                        CreatedDate = DateTime.Now
                    };
                    context.NocCertificates.Add(row);
                }

                try
                {
                    context.SaveChanges();
                    transaction.Commit();
                    return ToRow(row);
                }
                catch (DbUpdateException) when (attempt == 0 && draft.Id == 0)
                {
                    // Another copy of the app may have used the same number between
                    // our read and write; retry once with a fresh list.
                    continue;
                }
            }
            finally
            {
                // Disposing a transaction that was not committed rolls it back, which covers both
                // the retry path and any exception thrown before Commit.
                transaction.Dispose();
            }
        }

        throw new InvalidOperationException("Could not assign the certificate number. Save again.");
    }

    public void Delete(int id)
    {
        EnsureCanSave();
        using MasterDbContext context = _database.GetMasterContext();
        using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = context.Database.BeginTransaction();
        // A missing Id throws before SaveChanges, and the transaction is then disposed without
        // being committed.
        NocCertificate row = context.NocCertificates.FirstOrDefault(item => item.Id == id)
            ?? throw new InvalidOperationException("This NOC certificate was not found.");
        context.NocCertificates.Remove(row);
        context.SaveChanges();
        transaction.Commit();
    }

    /// <summary>
    /// Returns an empty string when the division does not exist or has no emails.
    /// </summary>
    public string DivisionEmails(int companyDivisionId)
    {
        using MasterDbContext context = _database.GetMasterContext();
        return context.CompanyDivisions
            .AsNoTracking()
            .Where(item => item.Id == companyDivisionId)
            .Select(item => item.MultipleEmails)
            .FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Maps the saved entity back, so the returned row carries the Id the database assigned to a
    /// new certificate.
    /// </summary>
    private static NocCertificateRow ToRow(NocCertificate item) => new()
    {
        Id = item.Id,
        DocNo = item.DocNo,
        DocDate = item.DocDate,
        MrName = item.MrName,
        UseFemininePronouns = item.UseFemininePronouns,
        CompanyDivisionId = item.CompanyDivisionId,
        DivisionName = item.DivisionName,
        FirmName = item.FirmName
    };

    private static void EnsureCanSave()
    {
        // Any one of the three permissions is enough to save or delete.
        if (!UserAuthorization.CanEditMasters
            && !UserAuthorization.CanCreateTransactions
            && !UserAuthorization.CanEditTransactions)
        {
            throw new UnauthorizedAccessException("Your role cannot save an NOC certificate.");
        }
    }
}
