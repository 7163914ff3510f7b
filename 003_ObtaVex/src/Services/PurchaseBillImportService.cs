/*
 * Stages supplier purchase bills in the active financial year's database and carries each one from
 * an uploaded file to a purchase invoice draft. A file is checked, hashed and extracted, then
 * PrepareExtractedImport resolves the supplier from the printed GSTIN, auto-maps lines to
 * products, recalculates totals and sets an initial status. Later the user edits it through
 * SaveDraft and approves it with MarkReady. A purchase entry session then calls ClaimForPurchase,
 * then BuildPurchaseDraft, and finally MarkTransferred or ReleasePurchaseClaim; Reject and Delete
 * end the flow early. No state is kept between calls: each method opens and disposes its own year
 * and master contexts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>Coordinates extraction, review and controlled handover of supplier purchase bills.</summary>
public sealed class PurchaseBillImportService
{
    /// <summary>
    /// 25 MiB, that is 26,214,400 bytes. It is compared with the file length before anything is
    /// read, so a larger file is refused without being loaded, while a file of exactly this size
    /// passes.
    /// </summary>
    private const long MaximumSourceBytes = 25L * 1024 * 1024;

    /// <summary>
    /// Supplies both the per-year and the master contexts, plus the active financial year id.
    /// Entities returned by one method are detached from the context that loaded them and are not
    /// tracked by the next call.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Used by AutoMap to find a saved supplier mapping first and an exact master product second.
    /// </summary>
    private readonly SupplierProductMappingService _mappingService;
    /// <summary>
    /// Turns source bytes, a MIME type, a file name and the custom formats into a
    /// PurchaseBillExtractionResult; it is called only when a caller passes no prepared result.
    /// </summary>
    private readonly PurchaseBillDocumentExtractor _documentExtractor;
    /// <summary>
    /// Lists the extraction formats; only the non-built-in ones are handed to the extractor. It
    /// also records which format was matched.
    /// </summary>
    private readonly PurchaseBillFormatService _formatService;

    public PurchaseBillImportService(
        IDatabaseManager databaseManager,
        SupplierProductMappingService mappingService,
        PurchaseBillDocumentExtractor documentExtractor,
        PurchaseBillFormatService formatService)
    {
        _databaseManager = databaseManager;
        _mappingService = mappingService;
        _documentExtractor = documentExtractor;
        _formatService = formatService;
    }

    /// <summary>
    /// Validates and reads the file, rejects a repeat of the same bytes, extracts the bill and
    /// saves it as a new import. Passing prepared skips extraction, but the file is still read,
    /// hashed and stored. The returned entity still holds SourceDocument, and its context is
    /// already disposed.
    /// </summary>
    public async Task<PurchaseBillImport> CreateFromFileAsync(
        string filePath,
        PurchaseBillExtractionResult? prepared = null)
    {
        var info = new FileInfo(filePath);
        if (!info.Exists) throw new FileNotFoundException("Purchase bill file was not found.", filePath);
        // Existence is checked before size, so a missing file reports FileNotFoundException and
        // never the size message.
        if (info.Length > MaximumSourceBytes) throw new InvalidOperationException("Purchase bill files must be 25 MB or smaller.");

        var bytes = await File.ReadAllBytesAsync(info.FullName);
        // SHA-256 over the whole file as 64 uppercase hex characters. The same bytes under another
        // file name give the same hash, so a renamed copy is still caught below.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        // Read once so that the duplicate scope and the new row both use the same year id.
        var financialYearId = _databaseManager.ActiveFinancialYearId;
        // Falls back to the operating system account name when no application session exists; the
        // same fallback is used wherever a user name is stamped.
        var username = UserAuthorization.Session?.CurrentUsername ?? Environment.UserName;

        using var year = _databaseManager.GetActiveYearContext();
        // Brings the year database up to the schema these tables need before the first query
        // touches them.
        PurchaseImportSchemaUpgrader.EnsureTransactionsUpToDate(year);
        // The duplicate scope is the same year with a non-rejected status, so a rejected import
        // does not block importing the same file again. The enum is cast to int so the comparison
        // is done on the stored number.
        var duplicate = await year.PurchaseBillImports
            .AsNoTracking()
            .FirstOrDefaultAsync(import => import.FinancialYearId == financialYearId &&
                                           import.SourceFileHash == hash &&
                                           (int)import.Status != (int)PurchaseBillImportStatus.Rejected);
        if (duplicate != null)
            throw new InvalidOperationException($"This document is already in the Purchase Import Inbox as {duplicate.ImportNo}.");

        // Extraction runs on the calling thread here, unlike ReExtractAsync, which wraps it in
        // Task.Run.
        var extracted = prepared ?? _documentExtractor.Extract(
            bytes,
            ResolveMimeType(info.Extension),
            info.Name,
            _formatService.List().Where(format => !format.IsBuiltIn).ToList());
        // A MatchedFormatId of zero or below is treated as no custom format matched, and nothing
        // is recorded.
        if (extracted.MatchedFormatId > 0)
            _formatService.MarkUsed(extracted.MatchedFormatId);
        // The NeedsReview status set here is overwritten by PrepareExtractedImport. ImportNo gets
        // a GUID placeholder because the real number depends on the database Id, which does not
        // exist yet.
        var import = new PurchaseBillImport
        {
            FinancialYearId = financialYearId,
            ImportNo = $"PIB-TMP-{Guid.NewGuid():N}",
            Status = PurchaseBillImportStatus.NeedsReview,
            SourceFileName = info.Name,
            SourceMimeType = ResolveMimeType(info.Extension),
            SourceFileHash = hash,
            SourceDocument = bytes,
            RawExtractedText = extracted.RawText,
            RawExtractionJson = extracted.RawJson,
            ExtractionProvider = extracted.Provider,
            PrintedSupplierName = extracted.SupplierName,
            PrintedSupplierGstin = extracted.SupplierGstin,
            PartyBillNo = extracted.BillNumber,
            PartyBillDate = extracted.BillDate,
            DueDate = extracted.DueDate,
            Transport = extracted.Transport,
            ExtractedTaxableAmount = extracted.TaxableAmount,
            ExtractedGstAmount = extracted.GstAmount,
            ExtractedCreditNoteAmount = extracted.CreditNoteAmount,
            ExtractedDebitNoteAmount = extracted.DebitNoteAmount,
            ExtractedTdsAmount = extracted.TdsAmount,
            ExtractedRoundOff = extracted.RoundOff,
            ExtractedNetAmount = extracted.NetAmount,
            ImportedBy = username,
            ImportedDate = DateTime.Now,
            ModifiedDate = DateTime.Now,
            Items = extracted.Items
        };

        // Runs before Add while Id is still 0, so the item foreign keys are 0. The
        // PurchaseBillImport navigation set on each item is what links the items to this header on
        // save.
        PrepareExtractedImport(import);
        year.PurchaseBillImports.Add(import);
        // The first save inserts the header and items and obtains the identity Id.
        await year.SaveChangesAsync();
        import.ImportNo = $"PIB-{financialYearId:000}-{import.Id:000000}";
        // The second save writes the final number. For year 3 and Id 42 it becomes
        // "PIB-003-000042"; the padding is a minimum, so an Id of 1234567 keeps all seven digits.
        // If this save fails, the row remains with its PIB-TMP number.
        await year.SaveChangesAsync();
        return import;
    }

    /// <summary>Reads the preserved source bytes for a non-destructive preview.</summary>
    public (byte[] Bytes, string FileName) ReadSource(int importId)
    {
        // The projection loads only the name and the bytes, not the whole row. Single throws when
        // the id does not exist.
        using var year = _databaseManager.GetActiveYearContext();
        var result = year.PurchaseBillImports.AsNoTracking()
            .Where(import => import.Id == importId)
            .Select(import => new { import.SourceFileName, import.SourceDocument })
            .Single();
        // A null document and a zero-length document are both reported as unavailable.
        if (result.SourceDocument == null || result.SourceDocument.Length == 0)
            throw new InvalidOperationException("The original source document is not available.");
        return (result.SourceDocument, result.SourceFileName);
    }

    /// <summary>
    /// Re-runs extraction against the originally preserved source document,
    /// replacing all extracted header and item data. Transferred or currently
    /// claimed imports cannot be re-extracted.
    /// </summary>
    public async Task<PurchaseBillImport> ReExtractAsync(
        int importId,
        PurchaseBillExtractionResult? prepared = null)
    {
        // The import is tracked together with its items so that the old item rows can be deleted
        // in the same save.
        using var year = _databaseManager.GetActiveYearContext();
        PurchaseImportSchemaUpgrader.EnsureTransactionsUpToDate(year);
        var import = year.PurchaseBillImports
            .Include(item => item.Items)
            .Single(item => item.Id == importId);
        // Imports that are NeedsReview, Imported, ReadyForPurchase or Rejected may all be
        // re-extracted.
        if (import.Status is PurchaseBillImportStatus.Transferred or
            PurchaseBillImportStatus.InPurchaseEntry)
            throw new InvalidOperationException(
                "Transferred or currently claimed imports cannot be re-extracted.");
        if (import.SourceDocument == null || import.SourceDocument.Length == 0)
            throw new InvalidOperationException("The original source document is not available.");

        // Task.Run keeps the synchronous extractor off the caller's thread. The custom format list
        // is read inside that background work.
        var extracted = prepared ?? await Task.Run(() => _documentExtractor.Extract(
            import.SourceDocument,
            import.SourceMimeType,
            import.SourceFileName,
            _formatService.List().Where(format => !format.IsBuiltIn).ToList()));

        // Every extracted header field below overwrites the stored value, including manual edits.
        // PartyId, BillType and Remarks are not assigned here, although PrepareExtractedImport may
        // still change PartyId.
        if (extracted.MatchedFormatId > 0) _formatService.MarkUsed(extracted.MatchedFormatId);
        import.RawExtractedText = extracted.RawText;
        import.RawExtractionJson = extracted.RawJson;
        import.ExtractionProvider = extracted.Provider;
        import.PrintedSupplierName = extracted.SupplierName;
        import.PrintedSupplierGstin = extracted.SupplierGstin;
        import.PartyBillNo = extracted.BillNumber;
        import.PartyBillDate = extracted.BillDate;
        import.DueDate = extracted.DueDate;
        import.Transport = extracted.Transport;
        import.ExtractedTaxableAmount = extracted.TaxableAmount;
        import.ExtractedGstAmount = extracted.GstAmount;
        import.ExtractedCreditNoteAmount = extracted.CreditNoteAmount;
        import.ExtractedDebitNoteAmount = extracted.DebitNoteAmount;
        import.ExtractedTdsAmount = extracted.TdsAmount;
        import.ExtractedRoundOff = extracted.RoundOff;
        import.ExtractedNetAmount = extracted.NetAmount;
        // Old item rows are marked for deletion and the freshly extracted lines take their place.
        // PrepareExtractedImport then links the new lines to this import and renumbers them.
        year.PurchaseBillImportItems.RemoveRange(import.Items);
        import.Items = extracted.Items;
        // Recomputes the status too, so an import that was ReadyForPurchase or Rejected drops back
        // to NeedsReview or Imported. ReviewedBy and ReviewedDate are left as they were.
        PrepareExtractedImport(import);
        import.ModifiedDate = DateTime.Now;
        await year.SaveChangesAsync();
        // Reloads through Get in a fresh context, which also fills ProductDisplay and may restore
        // blank header fields.
        return Get(importId);
    }

    public IReadOnlyList<PurchaseBillImportListRow> GetList()
    {
        using var year = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();
        // Both schemas are checked because the list joins year data with master parties.
        PurchaseImportSchemaUpgrader.EnsureTransactionsUpToDate(year);
        PurchaseImportSchemaUpgrader.EnsureMasterUpToDate(master);
        // Counts are computed in the query. Mapped and Unmapped use complementary conditions, so
        // together they equal ItemCount; for example 5 items with 3 positive ProductIds give 3 and
        // 2.
        var imports = year.PurchaseBillImports
            .AsNoTracking()
            .OrderByDescending(import => import.ImportedDate)
            .ThenByDescending(import => import.Id)
            .Select(import => new
            {
                import.Id, import.ImportNo, import.ImportedDate, import.SourceFileName,
                import.PrintedSupplierName, import.PartyId, import.PartyBillNo, import.PartyBillDate,
                import.ExtractedNetAmount, import.DifferenceAmount, import.Status, import.ImportedBy,
                import.ReviewedBy, import.PurchaseInvoiceId,
                ItemCount = import.Items.Count,
                Mapped = import.Items.Count(item => item.ProductId != null && item.ProductId > 0),
                Unmapped = import.Items.Count(item => item.ProductId == null || item.ProductId <= 0)
            }).ToList();

        // Loads every party into a dictionary keyed by Id and matches them in memory.
        var parties = master.Parties.AsNoTracking().ToDictionary(party => party.Id);
        var purchaseIds = imports.Where(import => import.PurchaseInvoiceId.HasValue)
            .Select(import => import.PurchaseInvoiceId!.Value).Distinct().ToList();
        // The invoice query is skipped when no import is linked, and an empty dictionary stands in
        // for its result.
        var purchaseNumbers = purchaseIds.Count == 0
            ? new Dictionary<int, string>()
            : year.PurchaseInvoices.AsNoTracking()
                .Where(invoice => purchaseIds.Contains(invoice.Id))
                .ToDictionary(invoice => invoice.Id, invoice => invoice.InvoiceNo);

        // A missing or unknown party shows an empty supplier, and an unknown invoice id shows an
        // empty purchase number, instead of failing the row.
        return imports.Select(import => new PurchaseBillImportListRow
        {
            Id = import.Id,
            ImportNo = import.ImportNo,
            ImportedDate = import.ImportedDate,
            SourceFileName = import.SourceFileName,
            PrintedSupplier = import.PrintedSupplierName ?? string.Empty,
            MatchedSupplier = import.PartyId.HasValue && import.PartyId.Value > 0 &&
                parties.TryGetValue(import.PartyId.Value, out var party)
                    ? $"{party.Code} - {party.Name}"
                    : string.Empty,
            PartyBillNo = import.PartyBillNo ?? string.Empty,
            PartyBillDate = import.PartyBillDate,
            Items = import.ItemCount,
            Mapped = import.Mapped,
            Unmapped = import.Unmapped,
            BillAmount = import.ExtractedNetAmount,
            Difference = import.DifferenceAmount,
            Status = import.Status,
            ImportedBy = import.ImportedBy,
            ReviewedBy = import.ReviewedBy ?? string.Empty,
            PurchaseNo = import.PurchaseInvoiceId.HasValue && import.PurchaseInvoiceId.Value > 0 &&
                         purchaseNumbers.TryGetValue(import.PurchaseInvoiceId.Value, out var purchaseNo)
                ? purchaseNo
                : string.Empty
        }).ToList();
    }

    public PurchaseBillImport Get(int importId)
    {
        using var year = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();
        PurchaseImportSchemaUpgrader.EnsureTransactionsUpToDate(year);
        // Projects into a new, untracked entity and leaves out SourceDocument so that the stored
        // file bytes are not loaded. Items are ordered by LineNumber, and Single throws when the
        // id does not exist.
        var import = year.PurchaseBillImports
            .AsNoTracking()
            .Include(item => item.Items)
            .Where(item => item.Id == importId)
            .Select(item => new PurchaseBillImport
            {
                Id = item.Id,
                FinancialYearId = item.FinancialYearId,
                ImportNo = item.ImportNo,
                Status = item.Status,
                SourceFileName = item.SourceFileName,
                SourceMimeType = item.SourceMimeType,
                SourceFileHash = item.SourceFileHash,
                // SourceDocument is not loaded here; read the original bytes
                // on demand via ReadSource / MaterializeSourceDocument.
                RawExtractedText = item.RawExtractedText,
                RawExtractionJson = item.RawExtractionJson,
                ExtractionProvider = item.ExtractionProvider,
                PrintedSupplierName = item.PrintedSupplierName,
                PrintedSupplierGstin = item.PrintedSupplierGstin,
                PartyId = item.PartyId,
                PartyBillNo = item.PartyBillNo,
                PartyBillDate = item.PartyBillDate,
                DueDate = item.DueDate,
                BillType = item.BillType,
                Transport = item.Transport,
                Remarks = item.Remarks,
                ExtractedTaxableAmount = item.ExtractedTaxableAmount,
                ExtractedGstAmount = item.ExtractedGstAmount,
                ExtractedCreditNoteAmount = item.ExtractedCreditNoteAmount,
                ExtractedDebitNoteAmount = item.ExtractedDebitNoteAmount,
                ExtractedTdsAmount = item.ExtractedTdsAmount,
                ExtractedRoundOff = item.ExtractedRoundOff,
                ExtractedNetAmount = item.ExtractedNetAmount,
                CalculatedTaxableAmount = item.CalculatedTaxableAmount,
                CalculatedGstAmount = item.CalculatedGstAmount,
                CalculatedNetAmount = item.CalculatedNetAmount,
                DifferenceAmount = item.DifferenceAmount,
                ImportedBy = item.ImportedBy,
                ImportedDate = item.ImportedDate,
                ReviewedBy = item.ReviewedBy,
                ReviewedDate = item.ReviewedDate,
                ClaimedBy = item.ClaimedBy,
                ClaimedDate = item.ClaimedDate,
                TransferredBy = item.TransferredBy,
                TransferredDate = item.TransferredDate,
                PurchaseInvoiceId = item.PurchaseInvoiceId,
                RejectedReason = item.RejectedReason,
                ModifiedDate = item.ModifiedDate,
                Items = item.Items.OrderBy(line => line.LineNumber).ToList()
            }).Single();

        // Because the projected entity is untracked, any restored header values are written
        // through a separately loaded tracked row. This makes later calls find them already
        // present, so the restore runs once.
        if (RestoreHeaderFromExtraction(import))
        {
            var save = year.PurchaseBillImports.Single(item => item.Id == importId);
            save.PartyBillNo = import.PartyBillNo;
            save.PartyBillDate = import.PartyBillDate;
            save.DueDate = import.DueDate;
            save.ModifiedDate = DateTime.Now;
            // Only the three restored fields and ModifiedDate are changed on this row.
            year.SaveChanges();
            import.ModifiedDate = save.ModifiedDate;
        }

        // Fills each line's ProductDisplay from the master products; it is not stored in the
        // database.
        EnrichProductDisplays(import.Items, master);
        return import;
    }

    /// <summary>
    /// Persists a user-edited copy: the header is copied field by field and the whole line set is
    /// replaced. Status and totals are recomputed on the stored entity and copied back onto the
    /// draft.
    /// </summary>
    public void SaveDraft(PurchaseBillImport draft)
    {
        using var year = _databaseManager.GetActiveYearContext();
        PurchaseImportSchemaUpgrader.EnsureTransactionsUpToDate(year);
        var existing = year.PurchaseBillImports
            .Include(import => import.Items)
            .Single(import => import.Id == draft.Id);

        // Only Transferred is refused here. An InPurchaseEntry import may be edited, and the
        // branch below releases its claim.
        if (existing.Status == PurchaseBillImportStatus.Transferred)
            throw new InvalidOperationException("A transferred import cannot be edited.");

        CopyEditableHeader(draft, existing);
        // Existing item rows are deleted and rebuilt from the draft. Lines that carry nothing are
        // dropped and the rest are numbered from 1 in order, so draft lines [A, blank, B] become
        // A=1 and B=2.
        year.PurchaseBillImportItems.RemoveRange(existing.Items);
        existing.Items = draft.Items.Where(HasMeaningfulLine)
            .Select((item, index) => CopyLine(item, existing, index + 1)).ToList();
        // Keeps at least one row. This placeholder has no ProductId, so the status below becomes
        // NeedsReview.
        if (existing.Items.Count == 0)
            existing.Items.Add(new PurchaseBillImportItem { FinancialYearId = existing.FinancialYearId, LineNumber = 1 });

        // Totals are computed from the rebuilt lines, not from the draft's own items.
        Recalculate(existing);
        existing.ModifiedDate = DateTime.Now;
        // Both branches pick the status the same way; only this branch also clears ClaimedBy and
        // ClaimedDate. A Rejected import that is saved likewise becomes NeedsReview or Imported.
        if (existing.Status is PurchaseBillImportStatus.ReadyForPurchase or PurchaseBillImportStatus.InPurchaseEntry)
        {
            // Editing a ready or claimed import sends it back for review and
            // releases the claim.
            existing.Status = existing.Items.Any(item => item.ProductId is not > 0)
                ? PurchaseBillImportStatus.NeedsReview
                : PurchaseBillImportStatus.Imported;
            existing.ClaimedBy = null;
            existing.ClaimedDate = null;
        }
        else
        {
            // Any line left unpaired forces NeedsReview.
            existing.Status = existing.Items.Any(item => item.ProductId is not > 0)
                ? PurchaseBillImportStatus.NeedsReview
                : PurchaseBillImportStatus.Imported;
        }
        year.SaveChanges();
        // Only the status and header totals are copied back. The draft's own item amounts are not
        // recalculated.
        draft.Status = existing.Status;
        draft.CalculatedTaxableAmount = existing.CalculatedTaxableAmount;
        draft.CalculatedGstAmount = existing.CalculatedGstAmount;
        draft.CalculatedNetAmount = existing.CalculatedNetAmount;
        draft.DifferenceAmount = existing.DifferenceAmount;
    }

    /// <summary>
    /// Fills ProductId on unmapped lines in memory without saving. It tries a saved supplier
    /// mapping first (confidence 1.00) and then an exact master product (0.95).
    /// </summary>
    public void AutoMap(PurchaseBillImport import, bool countUse = false)
    {
        // Without a positive supplier id nothing is mapped, not even through the exact master
        // search.
        if (import.PartyId is not > 0) return;
        // Lines that already have a positive ProductId, such as manual choices, are left
        // untouched.
        foreach (var line in import.Items.Where(line => line.ProductId is not > 0))
        {
            // countUse is passed through to the mapping lookup. PrepareExtractedImport calls this
            // method with the default, false.
            var mapping = _mappingService.FindMatch(
                import.PartyId.Value,
                line.SupplierProductCode,
                line.PrintedProductName,
                line.PrintedPack,
                countUse);
            if (mapping != null)
            {
                line.ProductId = mapping.ProductId;
                // Only a saved-mapping match records the mapping id; the exact-master branch below
                // leaves SupplierProductMappingId unchanged.
                line.SupplierProductMappingId = mapping.Id;
                line.MatchMethod = "Saved mapping";
                line.MatchConfidence = 1.00M;
                continue;
            }

            var product = _mappingService.FindExactProduct(
                line.SupplierProductCode,
                line.PrintedProductName,
                line.PrintedPack);
            if (product != null)
            {
                line.ProductId = product.Id;
                line.MatchMethod = "Exact master";
                line.MatchConfidence = 0.95M;
            }
        }

        // Refreshes ProductDisplay for all lines, including those mapped just now.
        using var master = _databaseManager.GetMasterContext();
        EnrichProductDisplays(import.Items, master);
    }

    /// <summary>
    /// Shared by CreateFromFileAsync and ReExtractAsync. It links and numbers the lines, resolves
    /// the supplier, auto-maps, recalculates and chooses the status, in that order.
    /// </summary>
    private void PrepareExtractedImport(PurchaseBillImport import)
    {
        // Numbers lines from 1 in extractor order and ties each one to this header and year.
        for (var index = 0; index < import.Items.Count; index++)
        {
            import.Items[index].PurchaseBillImport = import;
            import.Items[index].PurchaseBillImportId = import.Id;
            import.Items[index].FinancialYearId = import.FinancialYearId;
            import.Items[index].LineNumber = index + 1;
        }
        if (import.Items.Count == 0)
            import.Items.Add(new PurchaseBillImportItem { FinancialYearId = import.FinancialYearId, LineNumber = 1 });

        // Party lookup runs only when a GSTIN was printed. When none is printed, PartyId keeps its
        // current value, which matters for ReExtractAsync.
        if (!string.IsNullOrWhiteSpace(import.PrintedSupplierGstin))
        {
            var normalizedGstin = import.PrintedSupplierGstin.Trim().ToUpperInvariant();
            // Loads every party that has a GSTIN and compares trimmed values ignoring case. With
            // no match PartyId becomes null; if several parties share the GSTIN, the first one
            // enumerated is taken.
            using var master = _databaseManager.GetMasterContext();
            import.PartyId = master.Parties
                .AsNoTracking()
                .Where(party => party.GSTIN != null)
                .AsEnumerable()
                .FirstOrDefault(party =>
                    string.Equals(party.GSTIN?.Trim(), normalizedGstin, StringComparison.OrdinalIgnoreCase))?.Id;
        }

        // AutoMap depends on the PartyId resolved just above and does nothing when it is missing.
        AutoMap(import);
        // The status below needs both conditions. With only the empty placeholder line, no line is
        // meaningful, so the import becomes Imported; with one meaningful line lacking a ProductId
        // it becomes NeedsReview.
        Recalculate(import);
        // A new import is NeedsReview only while a meaningful line remains
        // unpaired; otherwise it is ExtractionPending.
        import.Status = import.Items.Any(HasMeaningfulLine) && import.Items.Any(item => item.ProductId is not > 0)
            ? PurchaseBillImportStatus.NeedsReview
            : PurchaseBillImportStatus.Imported;
    }

    /// <summary>
    /// Saves the draft first, then validates the saved record and moves it to ReadyForPurchase.
    /// </summary>
    public void MarkReady(PurchaseBillImport draft)
    {
        // These edits are committed even if validation below fails, so a failed MarkReady still
        // leaves the changes saved.
        SaveDraft(draft);
        // A fresh context reloads what SaveDraft just stored, including the renumbered lines.
        using var year = _databaseManager.GetActiveYearContext();
        var import = year.PurchaseBillImports
            .Include(item => item.Items)
            .Single(item => item.Id == draft.Id);

        // ValidateForTransfer recalculates the tracked entity, so the totals saved below are
        // current.
        var errors = ValidateForTransfer(import);
        // FindDuplicateErrors is lazy; AddRange enumerates it here while the year context is still
        // open. All messages are joined with newlines into one exception.
        errors.AddRange(FindDuplicateErrors(year, import));
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));

        import.Status = PurchaseBillImportStatus.ReadyForPurchase;
        import.ReviewedBy = UserAuthorization.Session?.CurrentUsername ?? Environment.UserName;
        import.ReviewedDate = DateTime.Now;
        import.ModifiedDate = DateTime.Now;
        year.SaveChanges();
        draft.Status = import.Status;
    }

    /// <summary>
    /// Claims a ready import for one purchase entry. The status moves from ReadyForPurchase to
    /// InPurchaseEntry in a single conditional update, so of two sessions claiming at once only
    /// one succeeds; false means the import is not (or no longer) ready.
    /// </summary>
    public bool ClaimForPurchase(int importId)
    {
        // The conditional single-statement update makes the claim atomic, as the summary
        // describes.
        using var year = _databaseManager.GetActiveYearContext();
        var username = UserAuthorization.Session?.CurrentUsername ?? Environment.UserName;
        var now = DateTime.Now;
        // ExecuteUpdate sends the UPDATE straight to the database without change tracking or
        // SaveChanges. Its result is the number of rows changed.
        var claimed = year.PurchaseBillImports
            .Where(item => item.Id == importId && item.Status == PurchaseBillImportStatus.ReadyForPurchase)
            .ExecuteUpdate(setters => setters
                .SetProperty(item => item.Status, PurchaseBillImportStatus.InPurchaseEntry)
                .SetProperty(item => item.ClaimedBy, username)
                .SetProperty(item => item.ClaimedDate, now)
                .SetProperty(item => item.ModifiedDate, now));
        // A result of 0 covers both an unknown id and an import in any other status.
        return claimed == 1;
    }

    /// <summary>
    /// Gives a claim back: an import still in purchase entry returns to ReadyForPurchase. A
    /// transferred or otherwise changed import is left as it is.
    /// </summary>
    public void ReleasePurchaseClaim(int importId)
    {
        using var year = _databaseManager.GetActiveYearContext();
        var now = DateTime.Now;
        // Matches only InPurchaseEntry rows, so calling this after MarkTransferred or for an
        // unknown id changes nothing and raises no error.
        year.PurchaseBillImports
            .Where(item => item.Id == importId && item.Status == PurchaseBillImportStatus.InPurchaseEntry)
            .ExecuteUpdate(setters => setters
                .SetProperty(item => item.Status, PurchaseBillImportStatus.ReadyForPurchase)
                .SetProperty(item => item.ClaimedBy, (string?)null)
                .SetProperty(item => item.ClaimedDate, (DateTime?)null)
                .SetProperty(item => item.ModifiedDate, now));
    }

    /// <summary>
    /// Links the import to a posted purchase invoice and marks it Transferred. Only the existing
    /// invoice link is checked, not the current status.
    /// </summary>
    public void MarkTransferred(int importId, int purchaseInvoiceId)
    {
        using var year = _databaseManager.GetActiveYearContext();
        var username = UserAuthorization.Session?.CurrentUsername ?? Environment.UserName;
        // Single throws when the id does not exist.
        var import = year.PurchaseBillImports.Single(item => item.Id == importId);
        // Linking the same invoice again is allowed; only a different
        // invoice id is rejected.
        if (import.PurchaseInvoiceId.HasValue && import.PurchaseInvoiceId.Value != purchaseInvoiceId)
            throw new InvalidOperationException("This import is already linked to another purchase invoice.");

        import.PurchaseInvoiceId = purchaseInvoiceId;
        import.Status = PurchaseBillImportStatus.Transferred;
        import.TransferredBy = username;
        import.TransferredDate = DateTime.Now;
        import.ClaimedBy = null;
        import.ClaimedDate = null;
        import.ModifiedDate = DateTime.Now;
        year.SaveChanges();
    }

    /// <summary>
    /// Once Rejected, the import no longer counts in the file-hash duplicate check or the
    /// bill-number duplicate check. The stored reason is trimmed.
    /// </summary>
    public void Reject(int importId, string reason)
    {
        using var year = _databaseManager.GetActiveYearContext();
        var import = year.PurchaseBillImports.Single(item => item.Id == importId);
        if (import.Status == PurchaseBillImportStatus.Transferred)
            throw new InvalidOperationException("A transferred import cannot be rejected.");
        import.Status = PurchaseBillImportStatus.Rejected;
        import.RejectedReason = reason.Trim();
        import.ModifiedDate = DateTime.Now;
        year.SaveChanges();
    }

    public void Delete(int importId)
    {
        using var year = _databaseManager.GetActiveYearContext();
        // Items are loaded so that they are tracked and removed along with the header in the same
        // save.
        var import = year.PurchaseBillImports.Include(item => item.Items).Single(item => item.Id == importId);
        if (import.Status is PurchaseBillImportStatus.Transferred or PurchaseBillImportStatus.InPurchaseEntry)
            throw new InvalidOperationException("Transferred or currently claimed imports cannot be deleted.");
        year.PurchaseBillImports.Remove(import);
        year.SaveChanges();
    }

    /// <summary>
    /// Builds the purchase invoice input from a freshly loaded import. It runs the transfer
    /// validation but not the duplicate checks, and it neither changes the status nor saves
    /// anything apart from what Get may restore.
    /// </summary>
    public PurchaseInvoiceDto BuildPurchaseDraft(int importId)
    {
        var import = Get(importId);
        var errors = ValidateForTransfer(import);
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));

        // The invoice date falls back to today when no bill date is known. PartyId can be
        // dereferenced because a missing supplier would already have thrown during validation.
        return new PurchaseInvoiceDto
        {
            InvoiceDate = import.PartyBillDate ?? DateTime.Today,
            PartyId = import.PartyId!.Value,
            PartyBillNo = import.PartyBillNo?.Trim(),
            PartyBillDate = import.PartyBillDate,
            DueDate = import.DueDate,
            BillType = import.BillType,
            Transport = import.Transport,
            Remarks = string.IsNullOrWhiteSpace(import.Remarks)
                ? $"Prepared from Purchase Import {import.ImportNo}"
                : import.Remarks,
            Adjustment = ResolveTransferAdjustment(import),
            LevyLines = BuildImportedLevyLines(import),
            Items = import.Items.Select(item => new PurchaseInvoiceItemDto
            {
                ProductId = item.ProductId!.Value,
                BatchNo = item.BatchNo?.Trim(),
                ExpiryDate = item.ExpiryDate,
                Qty = item.Qty,
                FreeQty = item.FreeQty,
                Rate = item.Rate,
                Discount1 = item.Discount1,
                Discount2 = item.Discount2,
                Discount3 = item.Discount3,
                GSTRate = item.GSTRate,
                Mrp = item.Mrp,
                PurchaseRate = item.Rate,
                SaleRate1 = item.SaleRate1
            }).ToList()
        };
    }

    /// <summary>
    /// Builds levy lines for the printed credit note, debit note and TDS
    /// amounts and for the residual adjustment. Zero amounts are skipped.
    /// </summary>
    internal static List<DocumentLevyLineDto> BuildImportedLevyLines(PurchaseBillImport import)
    {
        // The levy amounts are stored as positive values, and the direction is carried by Sign.
        var lines = new List<DocumentLevyLineDto>();
        // Skips zero amounts and takes the absolute value of the rest, so a negative printed
        // credit note of -50 is still entered as 50 with Subtract.
        static void add(decimal amount, string code, LevySign sign, ICollection<DocumentLevyLineDto> target)
        {
            if (amount == 0) return;
            target.Add(new DocumentLevyLineDto { LevyCode = code, Amount = Math.Abs(amount), Sign = sign });
        }

        add(import.ExtractedCreditNoteAmount, "SUPPLIER_CREDIT_NOTE", LevySign.Subtract, lines);
        add(import.ExtractedDebitNoteAmount, "SUPPLIER_DEBIT_NOTE", LevySign.Add, lines);
        add(import.ExtractedTdsAmount, "TDS", LevySign.Subtract, lines);
        // The residual is Net - items + credit - debit + tds; when the
        // extractor had no net total, the round-off is used instead.
        var adjustment = ResolveTransferAdjustment(import);
        // The sign is chosen from the unmodified residual. For example, -0.40 becomes an ADJ line
        // of 0.40 with Subtract, and 0.25 becomes 0.25 with Add.
        add(Math.Abs(adjustment), "ADJ", adjustment < 0 ? LevySign.Subtract : LevySign.Add, lines);

        return lines;
    }

    /// <summary>
    /// With a printed net total, this equals ExtractedNet minus (items minus credit plus debit
    /// minus TDS), which is DifferenceAmount plus ExtractedRoundOff as Recalculate defines them.
    /// For a net of 1000.00, items of 1000.40 and no notes or TDS, the result is -0.40.
    /// </summary>
    private static decimal ResolveTransferAdjustment(PurchaseBillImport import)
    {
        if (import.ExtractedNetAmount == 0) return import.ExtractedRoundOff;
        var itemsTotal = import.Items.Sum(item => item.Amount);
        // Math.Round with no mode rounds a half to the even digit, so 0.125 becomes 0.12.
        return Math.Round(import.ExtractedNetAmount - itemsTotal
                          + import.ExtractedCreditNoteAmount
                          - import.ExtractedDebitNoteAmount
                          + import.ExtractedTdsAmount, 2);
    }

    /// <summary>
    /// Writes the preserved source document to a per-import file under the
    /// user's temp directory. The file name keeps the original extension so
    /// the correct viewer can be chosen.
    /// </summary>
    public string MaterializeSourceDocument(int importId)
    {
        using var year = _databaseManager.GetActiveYearContext();
        // As in ReadSource, only the name and bytes are loaded, and a missing id makes Single
        // throw.
        var result = year.PurchaseBillImports.AsNoTracking()
            .Where(import => import.Id == importId)
            .Select(import => new { import.SourceFileName, import.SourceDocument })
            .Single();
        if (result.SourceDocument == null || result.SourceDocument.Length == 0)
            throw new InvalidOperationException("The original source document is not available.");

        var directory = Path.Combine(Path.GetTempPath(), "ObtaVex", "PurchaseImports");
        Directory.CreateDirectory(directory);
        // Path.GetFileName drops any directory part of the stored name. The import id prefix keeps
        // two imports with the same file name apart, for example 42_bill.pdf.
        var fileName = $"{importId}_{Path.GetFileName(result.SourceFileName)}";
        var path = Path.Combine(directory, fileName);
        // Overwrites any earlier copy for the same import and name.
        File.WriteAllBytes(path, result.SourceDocument);
        return path;
    }

    public static string GetExtractionMessage(PurchaseBillImport import)
    {
        // Returns the top-level Message or message string from the stored extraction JSON, or an
        // empty string.
        if (string.IsNullOrWhiteSpace(import.RawExtractionJson)) return string.Empty;
        try
        {
            using var document = JsonDocument.Parse(import.RawExtractionJson);
            // The capitalized name is tried first, so it wins when both are present.
            foreach (var propertyName in new[] { "Message", "message" })
            {
                // Invalid JSON, a root that is not an object and a non-string value all throw, and
                // the catch below turns them into an empty string; a JSON null yields an empty
                // string through the null fallback.
                if (document.RootElement.TryGetProperty(propertyName, out var value))
                    return value.GetString() ?? string.Empty;
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Restores the header fields (Party Bill No, Bill Date, Due Date) from the
    /// preserved extractor JSON when the current staging record has them blank.
    /// Returns true only when at least one field was actually restored — never
    /// overwrites an already-present value.
    /// </summary>
    private static bool RestoreHeaderFromExtraction(PurchaseBillImport import)
    {
        // Returns early when the bill number and bill date are both present, even if the due date
        // is blank.
        if (string.IsNullOrWhiteSpace(import.RawExtractionJson) ||
            (!string.IsNullOrWhiteSpace(import.PartyBillNo) && import.PartyBillDate.HasValue))
            return false;
        try
        {
            // Reads the stored JSON back as an extraction result, matching property names
            // case-insensitively.
            var extracted = JsonSerializer.Deserialize<PurchaseBillExtractionResult>(
                import.RawExtractionJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (extracted == null) return false;

            var restored = false;
            if (string.IsNullOrWhiteSpace(import.PartyBillNo))
            {
                import.PartyBillNo = extracted.BillNumber;
                // A blank extracted bill number is copied over but does not count as restored.
                restored = !string.IsNullOrWhiteSpace(import.PartyBillNo);
            }
            if (!import.PartyBillDate.HasValue && extracted.BillDate.HasValue)
            {
                import.PartyBillDate = extracted.BillDate;
                restored = true;
            }
            if (!import.DueDate.HasValue && extracted.DueDate.HasValue)
            {
                import.DueDate = extracted.DueDate;
                restored = true;
            }
            // Any deserialization failure is reported as false, and the import is left as it was.
            return restored;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Recomputes every line and the header totals in place; nothing is saved here. Percentages are
    /// clamped to 0–100 and every rounding uses two decimals.
    /// </summary>
    public static void Recalculate(PurchaseBillImport import)
    {
        foreach (var item in import.Items)
        {
            // Example: Qty 10 at Rate 12.50 gives a gross of 125.00. Discount1 10% and Discount2
            // 5% give 125 × 0.90 × 0.95 = 106.875.
            var gross = Math.Round(item.Qty * item.Rate, 2);
            var afterTrade = gross
                * (1M - ClampPercent(item.Discount1) / 100M)
                * (1M - ClampPercent(item.Discount2) / 100M);
            // Discount3 is an amount, not a percentage, and is subtracted after the two trade
            // discounts. With Discount3 1.875 the taxable amount is 105.00, and it never goes
            // below 0.
            item.TaxableAmount = Math.Max(0M, Math.Round(afterTrade - item.Discount3, 2));
            // At a GST rate of 12%, 105.00 gives 12.60 GST and an Amount of 117.60.
            item.GstAmount = Math.Round(item.TaxableAmount * ClampPercent(item.GSTRate) / 100M, 2);
            item.Amount = item.TaxableAmount + item.GstAmount;
        }

        import.CalculatedTaxableAmount = import.Items.Sum(item => item.TaxableAmount);
        import.CalculatedGstAmount = import.Items.Sum(item => item.GstAmount);
        import.CalculatedNetAmount = import.Items.Sum(item => item.Amount)
            - import.ExtractedCreditNoteAmount
            + import.ExtractedDebitNoteAmount
            - import.ExtractedTdsAmount
            + import.ExtractedRoundOff;
        import.DifferenceAmount = import.ExtractedNetAmount == 0
            ? 0M
            : Math.Round(import.ExtractedNetAmount - import.CalculatedNetAmount, 2);
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first. It recalculates first so that
    /// DifferenceAmount reflects the current lines.
    /// </summary>
    private static List<string> ValidateForTransfer(PurchaseBillImport import)
    {
        Recalculate(import);
        var errors = new List<string>();
        if (import.PartyId is not > 0) errors.Add("Select the supplier.");
        if (string.IsNullOrWhiteSpace(import.PartyBillNo)) errors.Add("Enter the supplier bill number.");

        // Empty lines are ignored, so a lone placeholder line gives "Add at least one item".
        var actual = import.Items.Where(HasMeaningfulLine).ToList();
        if (actual.Count == 0) errors.Add("Add at least one item.");
        foreach (var item in actual)
        {
            // Messages name the printed product, or the line number when the name is blank.
            var label = string.IsNullOrWhiteSpace(item.PrintedProductName) ? $"line {item.LineNumber}" : item.PrintedProductName;
            if (item.ProductId is not > 0) errors.Add($"Map a CursorPharma product for {label}.");
            if (string.IsNullOrWhiteSpace(item.BatchNo)) errors.Add($"Enter batch number for {label}.");
            // Neither quantity may be negative and their sum must be positive, so Qty 0 with
            // FreeQty 5 passes while Qty 0 with FreeQty 0 fails.
            if (item.Qty < 0 || item.FreeQty < 0 || item.Qty + item.FreeQty <= 0)
                errors.Add($"Enter a valid quantity/free quantity for {label}.");
            if (item.Rate < 0) errors.Add($"Enter a valid rate for {label}.");
        }

        // A difference of up to 1 in either direction is tolerated, so 1.00 passes and 1.01 fails.
        // No check applies when no printed net exists.
        if (import.ExtractedNetAmount != 0 && Math.Abs(import.DifferenceAmount) > 1M)
            errors.Add($"Bill total differs by {import.DifferenceAmount:N2}. Reconcile it before transfer.");
        return errors;
    }

    /// <summary>
    /// Yields at most two messages: one for another staged import and one for a posted invoice from
    /// the same supplier with the same normalized bill number.
    /// </summary>
    private static IEnumerable<string> FindDuplicateErrors(YearDbContext year, PurchaseBillImport import)
    {
        if (import.PartyId is not > 0 || string.IsNullOrWhiteSpace(import.PartyBillNo))
            yield break;

        // Bill numbers are compared after Normalize. Candidate rows for the supplier are loaded
        // and compared in memory, because Normalize cannot run in the query.
        var normalized = SupplierProductMappingService.Normalize(import.PartyBillNo);
        // The import itself and rejected imports are excluded. The first other match found is
        // reported.
        var importMatch = year.PurchaseBillImports
            .AsNoTracking()
            .Where(item => item.Id != import.Id && item.PartyId == import.PartyId &&
                           (int)item.Status != (int)PurchaseBillImportStatus.Rejected &&
                           item.PartyBillNo != null)
            .Select(item => new { item.ImportNo, item.PartyBillNo })
            .ToList()
            .FirstOrDefault(item => SupplierProductMappingService.Normalize(item.PartyBillNo) == normalized);
        if (importMatch != null)
            yield return $"Supplier bill {import.PartyBillNo} already exists in staging as {importMatch.ImportNo}.";

        // Posted invoices are matched by supplier and normalized bill number only, with no status
        // filter.
        var invoiceMatch = year.PurchaseInvoices
            .AsNoTracking()
            .Where(invoice => invoice.PartyId == import.PartyId && invoice.PartyBillNo != null)
            .Select(invoice => new { invoice.InvoiceNo, invoice.PartyBillNo })
            .ToList()
            .FirstOrDefault(invoice => SupplierProductMappingService.Normalize(invoice.PartyBillNo) == normalized);
        if (invoiceMatch != null)
            yield return $"Supplier bill {import.PartyBillNo} is already posted as Purchase Invoice {invoiceMatch.InvoiceNo}.";
    }

    /// <summary>
    /// Copies only the header fields a reviewer may edit. Status, numbers, source data, claim and
    /// review stamps stay as stored. Text that is blank or whitespace is stored as null, and other
    /// text is trimmed.
    /// </summary>
    private static void CopyEditableHeader(PurchaseBillImport source, PurchaseBillImport target)
    {
        target.PrintedSupplierName = NullIfWhiteSpace(source.PrintedSupplierName);
        target.PrintedSupplierGstin = NullIfWhiteSpace(source.PrintedSupplierGstin);
        target.PartyId = source.PartyId;
        target.PartyBillNo = NullIfWhiteSpace(source.PartyBillNo);
        target.PartyBillDate = source.PartyBillDate;
        target.DueDate = source.DueDate;
        target.BillType = source.BillType;
        target.Transport = NullIfWhiteSpace(source.Transport);
        target.Remarks = NullIfWhiteSpace(source.Remarks);
        target.ExtractedTaxableAmount = source.ExtractedTaxableAmount;
        target.ExtractedGstAmount = source.ExtractedGstAmount;
        target.ExtractedCreditNoteAmount = source.ExtractedCreditNoteAmount;
        target.ExtractedDebitNoteAmount = source.ExtractedDebitNoteAmount;
        target.ExtractedTdsAmount = source.ExtractedTdsAmount;
        target.ExtractedRoundOff = source.ExtractedRoundOff;
        target.ExtractedNetAmount = source.ExtractedNetAmount;
    }

    /// <summary>
    /// Creates a new item instead of updating the old row, which matches the remove-and-rebuild in
    /// SaveDraft. The printed name becomes an empty string rather than null.
    /// </summary>
    private static PurchaseBillImportItem CopyLine(PurchaseBillImportItem source, PurchaseBillImport parent, int lineNumber)
        => new()
        {
            PurchaseBillImport = parent,
            PurchaseBillImportId = parent.Id,
            FinancialYearId = parent.FinancialYearId,
            LineNumber = lineNumber,
            SupplierProductCode = NullIfWhiteSpace(source.SupplierProductCode),
            PrintedProductName = source.PrintedProductName?.Trim() ?? string.Empty,
            PrintedPack = NullIfWhiteSpace(source.PrintedPack),
            ProductId = source.ProductId,
            SupplierProductMappingId = source.SupplierProductMappingId,
            MatchMethod = NullIfWhiteSpace(source.MatchMethod),
            MatchConfidence = source.MatchConfidence,
            BatchNo = NullIfWhiteSpace(source.BatchNo),
            ExpiryDate = source.ExpiryDate,
            Qty = source.Qty,
            FreeQty = source.FreeQty,
            Rate = source.Rate,
            Discount1 = source.Discount1,
            Discount2 = source.Discount2,
            Discount3 = source.Discount3,
            GSTRate = source.GSTRate,
            Mrp = source.Mrp,
            SaleRate1 = source.SaleRate1,
            ValidationMessage = NullIfWhiteSpace(source.ValidationMessage)
        };

    /// <summary>
    /// Builds "Code - ItemName (Pack)" for mapped lines with a single query for all distinct ids.
    /// Lines without a product, or whose product is no longer found, get an empty string.
    /// </summary>
    private static void EnrichProductDisplays(IEnumerable<PurchaseBillImportItem> items, MasterDbContext master)
    {
        var ids = items.Where(item => item.ProductId is > 0).Select(item => item.ProductId!.Value)
            .Distinct().ToList();
        var products = master.Products.AsNoTracking().Where(product => ids.Contains(product.Id))
            .ToDictionary(product => product.Id);
        foreach (var item in items)
            item.ProductDisplay = item.ProductId is > 0 && products.TryGetValue(item.ProductId.Value, out var product)
                ? $"{product.Code} - {product.ItemName} ({product.Pack})"
                : string.Empty;
    }

    /// <summary>
    /// A line counts when it has a product, a supplier code, a printed name, or any nonzero
    /// quantity, free quantity or rate.
    /// </summary>
    private static bool HasMeaningfulLine(PurchaseBillImportItem item)
        => item.ProductId is > 0 || !string.IsNullOrWhiteSpace(item.SupplierProductCode) ||
           !string.IsNullOrWhiteSpace(item.PrintedProductName) || item.Qty != 0 || item.FreeQty != 0 || item.Rate != 0;

    /// <summary>
    /// Keeps percentages in the range 0–100, so -5 becomes 0 and 120 becomes 100.
    /// </summary>
    private static decimal ClampPercent(decimal value) => Math.Clamp(value, 0M, 100M);

    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The extension includes its leading dot and is compared case-insensitively, so ".PDF" maps
    /// like ".pdf". Any other extension becomes application/octet-stream.
    /// </summary>
    private static string ResolveMimeType(string extension) => extension.ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".csv" => "text/csv",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".tif" or ".tiff" => "image/tiff",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        _ => "application/octet-stream"
    };
}
