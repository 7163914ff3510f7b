/*
 * Hands out document numbers per series and financial year from the DocumentCounters table, and
 * keeps those counters in line with the serials already saved in the transaction tables. Every
 * numbering request (peek, offset peek, reserve, allocate) goes through FormatNextNumber. That
 * method picks the series, creates the year's counter row if needed, lifts the counter to the
 * highest saved serial, and then either previews the next value or bumps it in the database before
 * formatting through DocumentNumberFormatter. The maintenance methods behind Settings report
 * per-series status, re-derive counters from saved numbers, or set them by hand. Each public call
 * opens its own active-year context and reads the current financial year afresh.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public class DocumentNumberService
{
    /// <summary>
    /// Source of both the master context, which is read for the current financial year, and the
    /// active-year context, which holds the series, counters and documents.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    // Made again on each use: FinancialYearService keeps the year it first reads, and this service
    // lives as long as the program, so the number follows the active year after a year switch.
    private FinancialYearService _financialYearService => new(_databaseManager.GetMasterContext());

    public DocumentNumberService(IDatabaseManager databaseManager)
    {
        // A null manager is rejected at construction, so every later call can assume a manager is
        // present.
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>Next number for display only — does not reserve or change the counter.</summary>
    public string PeekNextNumber(DocumentType documentType, int? seriesId = null)
    {
        // No UPDATE runs on this path. FormatNextNumber may still insert the year's counter row,
        // or raise it to the highest saved serial, before the preview is formatted.
        return FormatNextNumber(documentType, seriesId, incrementCounter: false);
    }

    /// <summary>
    /// Next preview for a transaction at zero-based <paramref name="zeroBasedOffset"/> in a
    /// batch of saves that haven't hit the DB yet (common for Stock Transfer / Stock Entry).
    /// Does not mutate the counter.
    /// </summary>
    public string PeekNumberWithOffset(DocumentType documentType, int? seriesId, int zeroBasedOffset)
    {
        // Negative offsets are clamped to zero. With LastNumber 10, offset 0 previews 11 and
        // offset 2 previews 13, which is the third document in an unsaved batch.
        if (zeroBasedOffset < 0) zeroBasedOffset = 0;
        return FormatNextNumber(documentType, seriesId, incrementCounter: false, sequenceOffset: zeroBasedOffset);
    }

    /// <summary>Reserve the next number (increments counter). Call once when opening a new document before save.</summary>
    public string GetNextNumber(DocumentType documentType, int? seriesId = null)
    {
        // Each call consumes a number in the database whether or not the document is later saved.
        // A reservation that is never saved leaves a gap in the series.
        return FormatNextNumber(documentType, seriesId, incrementCounter: true);
    }

    /// <summary>Same as <see cref="GetNextNumber"/> — explicit reserve API for new documents.</summary>
    public string ReserveNextNumber(DocumentType documentType, int? seriesId = null)
    {
        return GetNextNumber(documentType, seriesId);
    }

    /// <summary>
    /// For new documents: reserve next serial. For edits: keep existing number.
    /// </summary>
    public string AllocateNumber(DocumentType documentType, int? seriesId, string? existingNumber, bool isNewDocument)
    {
        // A new document always gets a fresh number, even if the caller passes an existingNumber.
        if (isNewDocument)
            return ReserveNextNumber(documentType, seriesId);

        // On an edit, a real number is kept after trimming. A blank value or the "(Auto)"
        // placeholder counts as no number.
        if (!string.IsNullOrWhiteSpace(existingNumber) && existingNumber != "(Auto)")
            return existingNumber.Trim();

        // An edited document that never received a real number reserves one now, which advances
        // the counter.
        return ReserveNextNumber(documentType, seriesId);
    }

    // ---------- maintenance (Settings → Document Counters) ----------

    /// <summary>
    /// Audit all active series for the current financial year: shows the configured counter value,
    /// the actual number of documents already saved, the highest numeric serial present in any
    /// document for that year, and a preview of what the very next new document would be.
    /// </summary>
    public async Task<List<DocumentCounterStatusDto>> GetCounterStatusesAsync()
    {
        // The context is disposed when the method returns, so the rows read here are only used
        // within this call.
        using var yearContext = _databaseManager.GetActiveYearContext();
        var fy = _financialYearService.CurrentYear;

        // Read without tracking because the status list never writes. Ordering by type and then
        // prefix fixes the row order of the maintenance grid.
        var seriesList = await yearContext.DocumentSeries
            .AsNoTracking()
            .Where(s => s.IsActive)
            .OrderBy(s => s.DocumentType).ThenBy(s => s.Prefix)
            .ToListAsync();

        // All counters for the year are loaded in one query and matched to their series in memory
        // below.
        var counters = await yearContext.DocumentCounters
            .Where(c => c.FinancialYearId == fy.Id)
            .ToListAsync();

        var result = new List<DocumentCounterStatusDto>();
        foreach (var series in seriesList)
        {
            var counter = counters.FirstOrDefault(c => c.DocumentSeriesId == series.Id);
            // A series that has no counter row for this year reports LastNumber 0 and CounterId 0.
            int last = counter?.LastNumber ?? 0;

            // Both of these run their own queries for every series, so the number of database
            // round trips grows with the number of active series.
            int highest = await GetHighestUsedSequenceAsync(yearContext, series, fy);
            int count = await CountDocumentsAsync(yearContext, series.DocumentType, series.Id);

            result.Add(new DocumentCounterStatusDto
            {
                CounterId = counter?.Id ?? 0,
                SeriesId = series.Id,
                DocumentType = series.DocumentType,
                SeriesLabel = BuildSeriesLabel(series),
                LastNumber = last,
                NextPreview = DocumentNumberFormatter.Format(series, last + 1, fy),
                HighestUsedNumber = highest,
                DocumentCount = count,
            });
        }

        return result;
    }

    /// <summary>
    /// Re-derive the counter for a single series from the numbers actually saved in the
    /// transaction tables. Call this after a crash, an aborted save, or when the auto increment
    /// somehow falls behind the visible numbering.
    /// </summary>
    public async Task SyncCounterFromDocumentsAsync(DocumentType documentType, int? seriesId = null)
    {
        using var yearContext = _databaseManager.GetActiveYearContext();
        var fy = _financialYearService.CurrentYear;

        // A null result, meaning no active series of this type or id, makes the sync a no-op.
        var series = await ResolveSeriesAsync(yearContext, documentType, seriesId);
        if (series == null || series.Id == 0)
            return;

        int highest = await GetHighestUsedSequenceAsync(yearContext, series, fy);
        // The counter is set to the highest saved serial, so this can lower it as well as raise
        // it. With no parseable saved numbers it becomes StartNumber - 1, and the next reservation
        // gets StartNumber.
        await SetCounterLastNumberInternalAsync(yearContext, series.Id, fy.Id, highest);
    }

    /// <summary>Sync every active series' counter to its highest saved serial.</summary>
    public async Task SyncAllCountersFromDocumentsAsync()
    {
        using var yearContext = _databaseManager.GetActiveYearContext();
        var fy = _financialYearService.CurrentYear;

        // These rows are tracked and unfiltered by type, so every active series of every type is
        // re-derived.
        var seriesList = await yearContext.DocumentSeries
            .Where(s => s.IsActive)
            .ToListAsync();

        foreach (var series in seriesList)
        {
            int highest = await GetHighestUsedSequenceAsync(yearContext, series, fy);
            // Each series is saved by its own SaveChanges. A failure part-way through leaves the
            // series handled earlier already updated.
            await SetCounterLastNumberInternalAsync(yearContext, series.Id, fy.Id, highest);
        }
    }

    /// <summary>Manually override the counter for a specific series (used by Settings maintenance).</summary>
    public async Task SetCounterLastNumberAsync(int seriesId, int lastNumber)
    {
        // Zero is allowed and means the next reservation returns 1, or StartNumber if a higher
        // saved serial lifts it.
        if (lastNumber < 0)
            throw new ArgumentOutOfRangeException(nameof(lastNumber));

        using var yearContext = _databaseManager.GetActiveYearContext();
        var fy = _financialYearService.CurrentYear;
        await SetCounterLastNumberInternalAsync(yearContext, seriesId, fy.Id, lastNumber);
    }

    private async Task SetCounterLastNumberInternalAsync(
        YearDbContext yearContext, int seriesId, int financialYearId, int lastNumber)
    {
        // The lookup is tracked, so the assignment in the else branch is written by the
        // SaveChangesAsync below.
        var counter = await yearContext.DocumentCounters
            .FirstOrDefaultAsync(c => c.DocumentSeriesId == seriesId && c.FinancialYearId == financialYearId);

        if (counter == null)
        {
            // The first write for a series in a year creates its counter row with the requested
            // value.
            counter = new DocumentCounter
            {
                DocumentSeriesId = seriesId,
                FinancialYearId = financialYearId,
                LastNumber = lastNumber
            };
            yearContext.DocumentCounters.Add(counter);
        }
        else
        {
            counter.LastNumber = lastNumber;
        }

        await yearContext.SaveChangesAsync();
    }

    /// <summary>
    /// Highest numeric serial embedded in any saved document number for this series + year.
    /// Falls back to (StartNumber - 1) when nothing has been saved yet.
    /// </summary>
    private async Task<int> GetHighestUsedSequenceAsync(
        YearDbContext yearContext, DocumentSeries series, FinancialYear financialYear)
    {
        // For the five types that store a series id, only that series' numbers come back. For the
        // other types, every number of the type is returned and the parser below decides which
        // ones count.
        var numbers = await LoadDocumentNumbersAsync(yearContext, series.DocumentType, series.Id);

        // The floor is StartNumber - 1, so with StartNumber 1 and nothing saved the result is 0.
        // Saved serials below the start never pull it lower.
        int highest = series.StartNumber - 1;
        foreach (var num in numbers)
        {
            // Numbers that TryParseSequenceNumber rejects for this series and year are skipped and
            // cannot raise the result.
            if (DocumentNumberFormatter.TryParseSequenceNumber(num, series, financialYear, out int seq))
                highest = Math.Max(highest, seq);
        }
        return highest;
    }

    private static async Task<int> CountDocumentsAsync(YearDbContext yearContext, DocumentType documentType, int seriesId)
    {
        // Only these five types are counted per series in SQL. For the rest, the count covers
        // every saved number of the type, so two series of the same type each report the same
        // total.
        switch (documentType)
        {
            case DocumentType.SalesInvoice:
                return await yearContext.SalesInvoices.CountAsync(x => x.DocumentSeriesId == seriesId);
            case DocumentType.PurchaseInvoice:
                return await yearContext.PurchaseInvoices.CountAsync(x => x.DocumentSeriesId == seriesId);
            case DocumentType.AccountCreditNote:
                return await yearContext.AccountCreditNotes.CountAsync(x => x.DocumentSeriesId == seriesId);
            case DocumentType.AccountDebitNote:
                return await yearContext.AccountDebitNotes.CountAsync(x => x.DocumentSeriesId == seriesId);
            case DocumentType.PurchaseExpense:
                return await yearContext.PurchaseExpenseVouchers.CountAsync(x => x.DocumentSeriesId == seriesId);
            default:
                // Other types don't carry DocumentSeriesId
                var nums = await LoadDocumentNumbersAsync(yearContext, documentType, seriesId);
                return nums.Count;
        }
    }

    private static List<string> ToNonNullStrings(IEnumerable<string?> values)
    {
        // Drops null numbers from nullable columns so the parser only ever sees real strings.
        return values
            .Where(x => x != null)
            .Select(x => x!)
            .ToList();
    }

    /// <summary>
    /// Loads all saved document numbers for a document type; matching against the series happens in-memory.
    ///
    /// SalesInvoice / PurchaseInvoice / AccountCreditNote / AccountDebitNote / PurchaseExpense store
    /// their series id; for those we filter by DocumentSeriesId in SQL so a strong number match for
    /// the wrong series doesn't accidentally bump that series.
    /// </summary>
    private static async Task<List<string>> LoadDocumentNumbersAsync(
        YearDbContext yearContext, DocumentType documentType, int seriesId)
    {
        // Each case reads a single number column into memory. Matching against the series prefix,
        // suffix and year happens later during parsing.
        switch (documentType)
        {
            case DocumentType.SalesInvoice:
                return await yearContext.SalesInvoices
                    .Where(x => x.DocumentSeriesId == seriesId)
                    .Select(x => x.InvoiceNo)
                    .ToListAsync();
            case DocumentType.PurchaseInvoice:
                return await yearContext.PurchaseInvoices
                    .Where(x => x.DocumentSeriesId == seriesId)
                    .Select(x => x.InvoiceNo)
                    .ToListAsync();
            case DocumentType.CreditNote:
                return await yearContext.CreditNotes.Select(x => x.NoteNo).ToListAsync();
            case DocumentType.DebitNote:
                return await yearContext.DebitNotes.Select(x => x.NoteNo).ToListAsync();
            case DocumentType.Receipt:
                return await yearContext.ReceiptVouchers.Select(x => x.VoucherNo).ToListAsync();
            case DocumentType.Payment:
                return await yearContext.PaymentVouchers.Select(x => x.VoucherNo).ToListAsync();
            case DocumentType.Journal:
                return await yearContext.JournalVouchers.Select(x => x.VoucherNo).ToListAsync();
            case DocumentType.StockEntry:
                // Stock entries and stock adjustment entries are pooled, so their serials feed one
                // shared highest value.
                var seList = await yearContext.StockEntries.Select(x => x.EntryNo).ToListAsync();
                var adjList = await yearContext.StockAdjustmentEntries.Select(x => x.EntryNo).ToListAsync();
                return ToNonNullStrings(seList.Concat(adjList));
            case DocumentType.StockTransfer:
                return ToNonNullStrings(await yearContext.StockTransfers.Select(x => x.TransferNo).ToListAsync());
            case DocumentType.SalesChallan:
                return ToNonNullStrings(await yearContext.SalesChallans.Select(x => x.ChallanNo).ToListAsync());
            case DocumentType.PurchaseChallan:
                return ToNonNullStrings(await yearContext.PurchaseChallans.Select(x => x.ChallanNo).ToListAsync());
            case DocumentType.PurchaseReturnChallan:
                return ToNonNullStrings(await yearContext.PurchaseReturnChallans.Select(x => x.ChallanNo).ToListAsync());
            case DocumentType.SalesReturnChallan:
                return ToNonNullStrings(await yearContext.SalesReturnChallans.Select(x => x.ChallanNo).ToListAsync());
            case DocumentType.SalesOrder:
                return await yearContext.SalesOrders.Select(x => x.OrderNo).ToListAsync();
            case DocumentType.SalesQuotation:
                return await yearContext.SalesQuotations.Select(x => x.QuotationNo).ToListAsync();
            case DocumentType.SchemeClaim:
                return await yearContext.SchemeClaims.Select(x => x.ClaimNo).ToListAsync();
            case DocumentType.PurchaseOrder:
                return await yearContext.PurchaseOrders.Select(x => x.OrderNo).ToListAsync();
            case DocumentType.ExpiryReturn:
                // Reads the same StockEntries column as the StockEntry case, without the
                // adjustment entries.
                return ToNonNullStrings(await yearContext.StockEntries.Select(x => x.EntryNo).ToListAsync());
            case DocumentType.SelfExpiryWriteOff:
                return ToNonNullStrings(await yearContext.SelfExpiryEntries.Select(x => x.EntryNo).ToListAsync());
            case DocumentType.AccountCreditNote:
                return await yearContext.AccountCreditNotes
                    .Where(x => x.DocumentSeriesId == seriesId)
                    .Select(x => x.NoteNo)
                    .ToListAsync();
            case DocumentType.AccountDebitNote:
                return await yearContext.AccountDebitNotes
                    .Where(x => x.DocumentSeriesId == seriesId)
                    .Select(x => x.NoteNo)
                    .ToListAsync();
            case DocumentType.PurchaseExpense:
                return await yearContext.PurchaseExpenseVouchers
                    .Where(x => x.DocumentSeriesId == seriesId)
                    .Select(x => x.VoucherNo)
                    .ToListAsync();
            default:
                // Any type not listed yields no numbers, leaving the highest used serial at
                // StartNumber - 1.
                return new List<string>();
        }
    }

    /// <summary>
    /// Load the active series row for a (documentType, seriesId?) without touching the counter.
    /// Returns null if no active series matches.
    /// </summary>
    private static async Task<DocumentSeries?> ResolveSeriesAsync(
        YearDbContext yearContext, DocumentType documentType, int? seriesId)
    {
        // Uses the same selection rule as FormatNextNumber. When several active series match, the
        // one with the lowest Id wins.
        var q = yearContext.DocumentSeries
            .AsNoTracking()
            .Where(s => s.IsActive && s.DocumentType == documentType);
        // A null or non-positive seriesId means any active series of the type.
        if (seriesId.HasValue && seriesId.Value > 0)
            q = q.Where(s => s.Id == seriesId.Value);
        return await q.OrderBy(s => s.Id).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Human-friendly identity of a series (prefix, suffix and pad length), used in the
    /// Document Counters maintenance grid.
    /// </summary>
    private static string BuildSeriesLabel(DocumentSeries series)
    {
        // A blank suffix is dropped, so a series with prefix "SI" and pad 5 shows as "SI (pad 5)".
        string suffix = string.IsNullOrWhiteSpace(series.Suffix) ? "" : series.Suffix;
        return $"{series.Prefix}{suffix} (pad {series.PadLength})";
    }

    /// <summary>
    /// Only ever raises the counter, never lowers it. The change is saved immediately, so even a
    /// peek can persist the new value.
    /// </summary>
    private void EnsureCounterAtLeastHighestUsed(
        YearDbContext yearContext,
        DocumentCounter counter,
        DocumentSeries series,
        FinancialYear fy)
    {
        int highest = GetHighestUsedSequenceSync(yearContext, series, fy);
        if (counter.LastNumber < highest)
        {
            counter.LastNumber = highest;
            yearContext.SaveChanges();
        }
    }

    // Sync helpers used by the synchronous FormatNextNumber path.
    private static int GetHighestUsedSequenceSync(
        YearDbContext yearContext, DocumentSeries series, FinancialYear fy)
    {
        // This synchronous copy serves the synchronous FormatNextNumber path and uses the same
        // StartNumber - 1 floor and parsing rule as the async version.
        var numbers = LoadDocumentNumbersSync(yearContext, series.DocumentType, series.Id);
        int highest = series.StartNumber - 1;
        foreach (var num in numbers)
        {
            if (DocumentNumberFormatter.TryParseSequenceNumber(num, series, fy, out int seq))
                highest = Math.Max(highest, seq);
        }
        return highest;
    }

    private static List<string> LoadDocumentNumbersSync(
        YearDbContext yearContext, DocumentType documentType, int seriesId)
    {
        switch (documentType)
        {
            case DocumentType.SalesInvoice:
                return yearContext.SalesInvoices
                    .Where(x => x.DocumentSeriesId == seriesId)
                    .Select(x => x.InvoiceNo)
                    .ToList();
            case DocumentType.PurchaseInvoice:
                return yearContext.PurchaseInvoices
                    .Where(x => x.DocumentSeriesId == seriesId)
                    .Select(x => x.InvoiceNo)
                    .ToList();
            case DocumentType.CreditNote:
                return yearContext.CreditNotes.Select(x => x.NoteNo).ToList();
            case DocumentType.DebitNote:
                return yearContext.DebitNotes.Select(x => x.NoteNo).ToList();
            case DocumentType.Receipt:
                return yearContext.ReceiptVouchers.Select(x => x.VoucherNo).ToList();
            case DocumentType.Payment:
                return yearContext.PaymentVouchers.Select(x => x.VoucherNo).ToList();
            case DocumentType.Journal:
                return yearContext.JournalVouchers.Select(x => x.VoucherNo).ToList();
            case DocumentType.StockEntry:
                // Both lists are fully loaded before being joined, so the concatenation runs in
                // memory.
                return ToNonNullStrings(
                    yearContext.StockEntries.Select(x => x.EntryNo).ToList()
                    .Concat(yearContext.StockAdjustmentEntries.Select(x => x.EntryNo).ToList()));
            case DocumentType.StockTransfer:
                // The query executes when ToNonNullStrings enumerates it, and the null filter is
                // applied in memory.
                return ToNonNullStrings(yearContext.StockTransfers.Select(x => x.TransferNo));
            case DocumentType.ExpiryReturn:
                return ToNonNullStrings(yearContext.StockEntries.Select(x => x.EntryNo));
            case DocumentType.SelfExpiryWriteOff:
                return ToNonNullStrings(yearContext.SelfExpiryEntries.Select(x => x.EntryNo));
            case DocumentType.SalesOrder:
                return yearContext.SalesOrders.Select(x => x.OrderNo).ToList();
            case DocumentType.SalesQuotation:
                return yearContext.SalesQuotations.Select(x => x.QuotationNo).ToList();
            case DocumentType.SchemeClaim:
                return yearContext.SchemeClaims.Select(x => x.ClaimNo).ToList();
            case DocumentType.PurchaseOrder:
                return yearContext.PurchaseOrders.Select(x => x.OrderNo).ToList();
            case DocumentType.AccountCreditNote:
                return yearContext.AccountCreditNotes
                    .Where(x => x.DocumentSeriesId == seriesId)
                    .Select(x => x.NoteNo)
                    .ToList();
            case DocumentType.AccountDebitNote:
                return yearContext.AccountDebitNotes
                    .Where(x => x.DocumentSeriesId == seriesId)
                    .Select(x => x.NoteNo)
                    .ToList();
            case DocumentType.PurchaseExpense:
                return yearContext.PurchaseExpenseVouchers
                    .Where(x => x.DocumentSeriesId == seriesId)
                    .Select(x => x.VoucherNo)
                    .ToList();
            default:
                return new List<string>();
        }
    }

    private string FormatNextNumber(
        DocumentType documentType,
        int? seriesId,
        bool incrementCounter,
        int sequenceOffset = 0)
    {
        using var yearContext = _databaseManager.GetActiveYearContext();
        var fy = _financialYearService.CurrentYear;

        var query = yearContext.DocumentSeries
            .AsNoTracking()
            .Where(s => s.IsActive && s.DocumentType == documentType);

        if (seriesId.HasValue && seriesId.Value > 0)
            query = query.Where(s => s.Id == seriesId.Value);

        // The series is read without tracking, and it is never modified or saved in this method.
        var series = query.OrderBy(s => s.Id).FirstOrDefault();

        if (series == null)
        {
            // With no active series, an unsaved placeholder with Id 0 and a default prefix is
            // used. The later guards on Id 0 skip all counter work for it.
            series = new DocumentSeries
            {
                Id = 0,
                DocumentType = documentType,
                Prefix = DocumentNumberFormatter.GetDefaultPrefix(documentType),
                Suffix = string.Empty,
                PadLength = 5,
                IsActive = true,
                ResetFrequency = SeriesResetFrequency.FinancialYear
            };
        }

        var counter = yearContext.DocumentCounters
            .FirstOrDefault(c => c.DocumentSeriesId == series.Id && c.FinancialYearId == fy.Id);

        // The first use of a series in a year creates its counter at StartNumber - 1 and saves it,
        // even when only peeking.
        if (counter == null && series.Id != 0)
        {
            counter = new DocumentCounter
            {
                DocumentSeriesId = series.Id,
                FinancialYearId = fy.Id,
                LastNumber = series.StartNumber - 1
            };
            yearContext.DocumentCounters.Add(counter);
            yearContext.SaveChanges();
        }

        if (counter != null && series.Id != 0)
            EnsureCounterAtLeastHighestUsed(yearContext, counter, series, fy);

        int sequence;
        // Only a reservation against a real series touches the stored counter. Peeks and the
        // placeholder series fall through to the arithmetic in the else branch.
        if (incrementCounter && counter != null && series.Id != 0)
        {
            // Atomic increment to avoid concurrent duplicate numbering across terminals.
            yearContext.Database.ExecuteSqlInterpolated($@"
UPDATE transactions.""DocumentCounters""
SET ""LastNumber"" = ""LastNumber"" + 1
WHERE ""DocumentSeriesId"" = {series.Id} AND ""FinancialYearId"" = {fy.Id}");

            // The raw UPDATE bypasses change tracking, so the entity is reloaded to read back the
            // incremented LastNumber.
            yearContext.Entry(counter).Reload();
            // LastNumber already includes the increment, so no extra 1 is added. A stored value of
            // 10 becomes 11, and sequence is 11 plus the offset.
            sequence = counter.LastNumber + sequenceOffset;
        }
        else
        {
            // Without a counter, as with the placeholder series, nothing is stored. Every call
            // therefore yields StartNumber plus the offset, and the same number repeats.
            int lastNumber = counter?.LastNumber ?? series.StartNumber - 1;
            sequence = lastNumber + 1 + sequenceOffset;
        }

        if (series.Id == 0)
            return DocumentNumberFormatter.FormatDefault(documentType, sequence, fy, series.PadLength);

        // A real series is formatted through its own prefix, suffix and padding together with the
        // financial year.
        return DocumentNumberFormatter.Format(series, sequence, fy);
    }
}
