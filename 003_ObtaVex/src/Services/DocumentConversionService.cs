/*
 * Turns pending source documents (sales and purchase challans, sales and purchase return challans,
 * sales and purchase orders, and sales quotations) into unsaved invoice, return or order DTOs, and
 * keeps the source lines' converted or fulfilled quantities and header status in step. Each
 * Convert method loads the chosen sources with their items and rejects input that is empty, wholly
 * unmatched, mixed-party, already finished, or (for orders and quotations) cancelled. It then
 * takes header fields from the first loaded source and adds one line per item whose clamped
 * conversion quantity is positive, saving nothing. Update methods add quantities to source lines,
 * Reverse methods subtract them, and the sync method rebuilds them from linked invoice lines. Each
 * of these then recomputes header status through the Determine helpers and saves. Every public
 * method opens its own active-year context from the injected manager and disposes it on return, so
 * no state is shared between calls.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Service for converting documents (Challans/Orders) to Invoices and Returns.
/// </summary>
public class DocumentConversionService : IDocumentConversionService
{
    /// <summary>
    /// The only state the service holds; each public method asks it for a fresh active-year context
    /// and disposes that context before returning, so nothing is cached across calls.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    public DocumentConversionService(IDatabaseManager databaseManager)
    {
        // A null manager fails here at construction rather than later on the first database call.
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    #region Challan to Invoice Conversion

    /// <summary>
    /// Converts one or more Sales Challans to a Sales Invoice.
    /// </summary>
    public async Task<SalesInvoiceDto> ConvertChallansToSalesInvoice(List<int> challanIds, Dictionary<int, decimal>? itemQuantities = null)
    {
        // Builds an unsaved SalesInvoiceDto from pending sales challan lines. No row changes here,
        // so challan quantities move only when UpdateChallanConversionStatus runs. A null or empty
        // id list is rejected before any context is opened.
        if (challanIds == null || challanIds.Count == 0)
            throw new ArgumentException("At least one challan ID is required.", nameof(challanIds));

        // The DTO built below holds values copied out of the loaded entities, so it stays usable
        // after this context is disposed at method end.
        using var context = _databaseManager.GetActiveYearContext();

        // Get all challans with their items
        var challans = await context.SalesChallans
            .Include(c => c.Items)
            .Where(c => challanIds.Contains(c.Id))
            .ToListAsync();

        // Ids that match no challan are dropped by the Contains filter without error; the call
        // fails only when none of them match at all.
        if (challans.Count == 0)
            throw new InvalidOperationException("No sales challans found for the specified IDs.");

        // Validate all challans belong to the same party
        var distinctParties = challans.Select(c => c.PartyId).Distinct().ToList();
        // Two or more distinct PartyId values abort the whole batch before any line is built. For
        // example, challans of parties 7 and 9 give a Distinct count of 2.
        if (distinctParties.Count > 1)
            throw new InvalidOperationException("All challans must belong to the same party for conversion.");

        // Check if any challan is already fully converted
        var fullyConvertedChallan = challans.Where(c => c.Status == ChallanStatus.Converted).ToList();
        // Only challans with status Converted are refused. PartiallyConverted ones pass and
        // contribute just their remaining PendingQty. The message joins every offending ChallanNo
        // with commas.
        if (fullyConvertedChallan.Any())
            throw new InvalidOperationException($"Challan(s) {string.Join(", ", fullyConvertedChallan.Select(c => c.ChallanNo))} are already fully converted.");

        // Create invoice DTO
        var invoiceDto = new SalesInvoiceDto
        {
            PartyId = challans.First().PartyId,
            SalesmanId = challans.First().SalesmanId,
            InvoiceDate = DateTime.Now,
            Transport = challans.First().Transport,
            SourceDocumentType = DocumentType.SalesChallan,
            SourceDocumentIds = challanIds,
            Items = new List<SalesInvoiceItemDto>()
        };
        // Salesman, transport and ship-to come from whichever challan the query returned first.
        // The query sets no ordering, so when challans differ in these fields the order of
        // challanIds does not decide which one wins. SourceDocumentIds keeps the caller's list as
        // given.
        CopyShipTo(challans.First(), invoiceDto);

        // Collect items from all challans
        foreach (var challan in challans)
        {
            foreach (var item in challan.Items)
            {
                // With no quantity map, every line is taken at its full PendingQty. With a map,
                // only listed item ids are taken, each capped at PendingQty. For example, pending
                // 10 with 12 requested gives 10, and an unlisted item gives 0.
                var conversionQty = GetConversionQty(item.Id, item.PendingQty, itemQuantities);
                // Zero or negative results produce no line. This covers lines already at
                // PendingQty 0, unlisted items and negative requests.
                if (conversionQty <= 0) continue;

                // Only Qty is replaced by the conversion quantity. FreeQty and every rate are
                // copied whole from the challan line even when only part of it is converted.
                // SourceItemId is the challan item id, the same key the sync method matches
                // invoice lines on.
                invoiceDto.Items.Add(new SalesInvoiceItemDto
                {
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo,
                    ExpiryDate = item.ExpiryDate,
                    Qty = conversionQty,
                    FreeQty = item.FreeQty,
                    // Product-oriented UoM: carry the packing factor through.
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                    Rate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    GSTRate = item.GSTRate,
                    Mrp = item.Mrp,
                    PurchaseRate = item.PurchaseRate,
                    EffectivePurchaseRate = item.EffectivePurchaseRate,
                    NetPurchaseRate = item.NetPurchaseRate,
                    SaleRate1 = item.SaleRate1,
                    SaleRate2 = item.SaleRate2,
                    SaleRate3 = item.SaleRate3,
                    SaleRate4 = item.SaleRate4,
                    Ptr = item.Ptr,
                    SourceItemId = item.Id,
                    SourceDocumentId = challan.Id,
                    SourceChallanNo = challan.ChallanNo,
                    SourceChallanDate = challan.ChallanDate
                });
            }
        }

        // Reached when every selected line is already used up or the map selected nothing
        // positive; an invoice with no lines is never returned.
        if (invoiceDto.Items.Count == 0)
            throw new InvalidOperationException("No pending items found for conversion.");

        // The challans are still Open or PartiallyConverted at this point; nothing here marks them
        // converted.
        return invoiceDto;
    }

    /// <summary>
    /// Converts one or more Purchase Challans to a Purchase Invoice.
    /// </summary>
    public async Task<PurchaseInvoiceDto> ConvertChallansToPurchaseInvoice(List<int> challanIds, Dictionary<int, decimal>? itemQuantities = null)
    {
        // Same flow as the sales-challan conversion, over purchase challans, producing a
        // PurchaseInvoiceDto. Only party, date, source ids and lines are set: no salesman,
        // transport or ship-to.
        if (challanIds == null || challanIds.Count == 0)
            throw new ArgumentException("At least one challan ID is required.", nameof(challanIds));

        // Disposed at method end; the returned DTO carries copied values only.
        using var context = _databaseManager.GetActiveYearContext();

        var challans = await context.PurchaseChallans
            .Include(c => c.Items)
            .Where(c => challanIds.Contains(c.Id))
            .ToListAsync();

        // Unmatched ids are skipped silently; only a list with no match at all throws.
        if (challans.Count == 0)
            throw new InvalidOperationException("No purchase challans found for the specified IDs.");

        var distinctParties = challans.Select(c => c.PartyId).Distinct().ToList();
        // Challans from two or more suppliers abort the conversion before any line is built.
        if (distinctParties.Count > 1)
            throw new InvalidOperationException("All challans must belong to the same party for conversion.");

        var fullyConvertedChallan = challans.Where(c => c.Status == ChallanStatus.Converted).ToList();
        // PartiallyConverted challans remain eligible and give only their PendingQty; Converted
        // ones are listed by ChallanNo in the error.
        if (fullyConvertedChallan.Any())
            throw new InvalidOperationException($"Challan(s) {string.Join(", ", fullyConvertedChallan.Select(c => c.ChallanNo))} are already fully converted.");

        // PartyId is taken from the first loaded challan, which the party check makes equal across
        // all of them. InvoiceDate is the local clock at conversion, not any challan date.
        var invoiceDto = new PurchaseInvoiceDto
        {
            PartyId = challans.First().PartyId,
            InvoiceDate = DateTime.Now,
            SourceDocumentType = DocumentType.PurchaseChallan,
            SourceDocumentIds = challanIds,
            Items = new List<PurchaseInvoiceItemDto>()
        };

        foreach (var challan in challans)
        {
            foreach (var item in challan.Items)
            {
                // Same clamp as the sales path: a null map takes all pending quantity, and a map
                // takes only listed ids, capped at PendingQty.
                var conversionQty = GetConversionQty(item.Id, item.PendingQty, itemQuantities);
                if (conversionQty <= 0) continue;

                // Carries the same rate set as the sales line without Ptr. Each line also keeps
                // its source challan's number and date.
                invoiceDto.Items.Add(new PurchaseInvoiceItemDto
                {
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo,
                    ExpiryDate = item.ExpiryDate,
                    Qty = conversionQty,
                    FreeQty = item.FreeQty,
                    // Product-oriented UoM: carry the packing factor through.
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                    Rate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    GSTRate = item.GSTRate,
                    Mrp = item.Mrp,
                    PurchaseRate = item.PurchaseRate,
                    EffectivePurchaseRate = item.EffectivePurchaseRate,
                    NetPurchaseRate = item.NetPurchaseRate,
                    SaleRate1 = item.SaleRate1,
                    SaleRate2 = item.SaleRate2,
                    SaleRate3 = item.SaleRate3,
                    SaleRate4 = item.SaleRate4,
                    SourceItemId = item.Id,
                    SourceDocumentId = challan.Id,
                    SourceChallanNo = challan.ChallanNo,
                    SourceChallanDate = challan.ChallanDate
                });
            }
        }

        // No positive quantity on any line means no purchase invoice is returned.
        if (invoiceDto.Items.Count == 0)
            throw new InvalidOperationException("No pending items found for conversion.");

        return invoiceDto;
    }

    /// <summary>
    /// Converts one or more Sales Return Challans to a Sales Return.
    /// </summary>
    public async Task<SalesReturnDto> ConvertReturnChallansToSalesReturn(List<int> challanIds, Dictionary<int, decimal>? itemQuantities = null)
    {
        // Converts sales return challans into an unsaved SalesReturnDto, using the same validation
        // sequence as the challan-to-invoice paths with messages worded for return challans.
        if (challanIds == null || challanIds.Count == 0)
            throw new ArgumentException("At least one return challan ID is required.", nameof(challanIds));

        // Disposed at method end; the DTO below holds only copied values.
        using var context = _databaseManager.GetActiveYearContext();

        var challans = await context.SalesReturnChallans
            .Include(c => c.Items)
            .Where(c => challanIds.Contains(c.Id))
            .ToListAsync();

        // Partially matching id lists go ahead with the challans that were found.
        if (challans.Count == 0)
            throw new InvalidOperationException("No sales return challans found for the specified IDs.");

        var distinctParties = challans.Select(c => c.PartyId).Distinct().ToList();
        // A return note covers one party only, so mixed parties abort here.
        if (distinctParties.Count > 1)
            throw new InvalidOperationException("All return challans must belong to the same party for conversion.");

        var fullyConvertedChallan = challans.Where(c => c.Status == ChallanStatus.Converted).ToList();
        // PartiallyConverted return challans stay eligible; only Converted ones are refused.
        if (fullyConvertedChallan.Any())
            throw new InvalidOperationException($"Return challan(s) {string.Join(", ", fullyConvertedChallan.Select(c => c.ChallanNo))} are already fully converted.");

        // Reason is the first loaded challan's Reason, or a fixed text when that Reason is null.
        // An empty string is not null and is kept as it is.
        var returnDto = new SalesReturnDto
        {
            PartyId = challans.First().PartyId,
            NoteDate = DateTime.Now,
            Reason = challans.First().Reason ?? "Converted from return challan",
            SourceDocumentType = DocumentType.SalesReturnChallan,
            SourceDocumentIds = challanIds,
            Items = new List<SalesReturnItemDto>()
        };

        foreach (var challan in challans)
        {
            foreach (var item in challan.Items)
            {
                // A null map takes each line's full PendingQty; a map takes listed ids only,
                // capped at PendingQty.
                var conversionQty = GetConversionQty(item.Id, item.PendingQty, itemQuantities);
                if (conversionQty <= 0) continue;

                // Discount1 and Discount2 map to Disc1 and Disc2; no third discount is carried.
                // ReturnDisposition travels with each line.
                returnDto.Items.Add(new SalesReturnItemDto
                {
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo,
                    ExpiryDate = item.ExpiryDate,
                    Qty = conversionQty,
                    FreeQty = item.FreeQty,
                    // Product-oriented UoM: carry the packing factor through.
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                    Rate = item.Rate,
                    Disc1 = item.Discount1,
                    Disc2 = item.Discount2,
                    GSTRate = item.GSTRate,
                    Mrp = item.Mrp,
                    ReturnDisposition = item.ReturnDisposition,
                    SourceItemId = item.Id,
                    SourceDocumentId = challan.Id,
                    SourceChallanNo = challan.ChallanNo,
                    SourceChallanDate = challan.ChallanDate
                });
            }
        }

        // Thrown when nothing positive is left to return on any selected line.
        if (returnDto.Items.Count == 0)
            throw new InvalidOperationException("No pending items found for conversion.");

        return returnDto;
    }

    /// <summary>
    /// Converts one or more Sales Return Challans to Invoice lines with is_return_line=true.
    /// Used for the new unified invoice flow where returns are merged into invoices.
    /// </summary>
    public async Task<List<SalesInvoiceItemDto>> ConvertReturnChallansToInvoiceReturnLines(List<int> challanIds, Dictionary<int, decimal>? itemQuantities = null)
    {
        // Runs the full return-challan conversion, with all its validation and clamping, so the
        // same exceptions surface here. The intermediate header (party, reason, source ids) is
        // dropped, and callers get only the lines.
        var returnDto = await ConvertReturnChallansToSalesReturn(challanIds, itemQuantities);
        // Each return line becomes an invoice line with IsReturnLine set. Disc1 and Disc2 map back
        // to Discount1 and Discount2. The source item id, document id, challan number and date are
        // kept for tracing.
        return returnDto.Items.Select(i => new SalesInvoiceItemDto
        {
            ProductId = i.ProductId,
            BatchNo = i.BatchNo,
            ExpiryDate = i.ExpiryDate,
            Qty = i.Qty,
            FreeQty = i.FreeQty,
            // Product-oriented UoM: carry the packing factor through.
            ConversionFactor = ProductUnitConversionService.NormalizeFactor(i.ConversionFactor),
            Rate = i.Rate,
            Discount1 = i.Disc1,
            Discount2 = i.Disc2,
            GSTRate = i.GSTRate,
            Mrp = i.Mrp,
            SourceItemId = i.SourceItemId,
            SourceDocumentId = i.SourceDocumentId,
            SourceChallanNo = i.SourceChallanNo,
            SourceChallanDate = i.SourceChallanDate,
            IsReturnLine = true
        }).ToList();
    }

    /// <summary>
    /// Updates conversion status after return challan items are converted to returns.
    /// </summary>
    public async Task UpdateReturnChallanConversionStatus(List<int> challanIds, Dictionary<int, decimal> convertedQuantities)
    {
        // Unlike the Convert methods, a null or empty id list is not an error; the call simply
        // does nothing and saves nothing.
        if (challanIds == null || challanIds.Count == 0)
            return;

        // An empty quantity map also returns before a context is opened.
        if (convertedQuantities == null || convertedQuantities.Count == 0)
            return;

        using var context = _databaseManager.GetActiveYearContext();

        // Only challans named in challanIds are loaded, so an entry keyed by an item of some other
        // challan is ignored.
        var challans = await context.SalesReturnChallans
            .Include(c => c.Items)
            .Where(c => challanIds.Contains(c.Id))
            .ToListAsync();

        foreach (var challan in challans)
        {
            foreach (var item in challan.Items)
            {
                // Keys are return challan item ids. Lines without an entry keep their quantities
                // but still count in the status check below.
                if (convertedQuantities.TryGetValue(item.Id, out var convertedQty))
                {
                    // Quantities accumulate, so applying the same map twice counts it twice. For
                    // example, Qty 10, ConvertedQty 4 and a new 8 give ConvertedQty 12 and
                    // PendingQty -2, which is clamped to 0; ConvertedQty itself is not capped.
                    item.ConvertedQty += convertedQty;
                    item.PendingQty = item.Qty - item.ConvertedQty;
                    if (item.PendingQty < 0) item.PendingQty = 0;
                }
            }

            // Status is recomputed from every line after the updates, so one fully converted line
            // among untouched ones yields PartiallyConverted.
            challan.Status = DetermineReturnChallanStatus(challan.Items);
            challan.ModifiedDate = DateTime.Now;
        }

        // All loaded challans are saved in one SaveChangesAsync call.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Gets pending sales return challans for a specific party (or all parties if partyId is null).
    /// </summary>
    public async Task<List<SalesReturnChallan>> GetPendingSalesReturnChallans(int? partyId = null)
    {
        // Disposed at method end; the returned entities are plain loaded objects.
        using var context = _databaseManager.GetActiveYearContext();

        var query = context.SalesReturnChallans
            .Include(c => c.Items)
            .Where(c => c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted);

        // A null partyId skips this filter and returns pending return challans of every party.
        if (partyId.HasValue)
            query = query.Where(c => c.PartyId == partyId.Value);

        // Oldest challan date first, with ChallanNo breaking ties within a date. Items come loaded
        // with each challan, so callers can read every line's PendingQty from the result.
        return await query.OrderBy(c => c.ChallanDate).ThenBy(c => c.ChallanNo).ToListAsync();
    }

    /// <summary>
    /// Converts one or more Purchase Return Challans to a Purchase Return.
    /// </summary>
    public async Task<PurchaseReturnDto> ConvertPurchaseReturnChallansToPurchaseReturn(List<int> challanIds, Dictionary<int, decimal>? itemQuantities = null)
    {
        // Same validation sequence as the other challan conversions, over purchase return
        // challans, building a PurchaseReturnDto.
        if (challanIds == null || challanIds.Count == 0)
            throw new ArgumentException("At least one purchase return challan ID is required.", nameof(challanIds));

        // Disposed at method end; the DTO holds copied values only.
        using var context = _databaseManager.GetActiveYearContext();

        var challans = await context.PurchaseReturnChallans
            .Include(c => c.Items)
            .Where(c => challanIds.Contains(c.Id))
            .ToListAsync();

        // Unmatched ids are skipped; only a wholly unmatched list throws.
        if (challans.Count == 0)
            throw new InvalidOperationException("No purchase return challans found for the specified IDs.");

        var distinctParties = challans.Select(c => c.PartyId).Distinct().ToList();
        // One party per purchase return, so mixed parties abort here.
        if (distinctParties.Count > 1)
            throw new InvalidOperationException("All purchase return challans must belong to the same party for conversion.");

        var fullyConvertedChallan = challans.Where(c => c.Status == ChallanStatus.Converted).ToList();
        // PartiallyConverted challans remain eligible; Converted ones are listed in the error.
        if (fullyConvertedChallan.Any())
            throw new InvalidOperationException($"Purchase return challan(s) {string.Join(", ", fullyConvertedChallan.Select(c => c.ChallanNo))} are already fully converted.");

        // Reason falls back to a fixed text only when the first loaded challan's Reason is null.
        var returnDto = new PurchaseReturnDto
        {
            PartyId = challans.First().PartyId,
            NoteDate = DateTime.Now,
            Reason = challans.First().Reason ?? "Converted from purchase return challan",
            SourceDocumentType = DocumentType.PurchaseReturnChallan,
            SourceDocumentIds = challanIds,
            Items = new List<PurchaseReturnItemDto>()
        };

        foreach (var challan in challans)
        {
            foreach (var item in challan.Items)
            {
                // A null map takes the full PendingQty; a map takes listed ids only, capped at
                // PendingQty.
                var conversionQty = GetConversionQty(item.Id, item.PendingQty, itemQuantities);
                if (conversionQty <= 0) continue;

                // Expiry becomes text: two-digit month, separator, four-digit year. In .NET custom
                // formats the slash is the current culture's date separator, and a null ExpiryDate
                // stays null. No FreeQty or discounts are carried on these lines.
                returnDto.Items.Add(new PurchaseReturnItemDto
                {
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo,
                    Expiry = item.ExpiryDate?.ToString("MM/yyyy"),
                    Qty = conversionQty,
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                    Rate = item.Rate,
                    GSTRate = item.GSTRate,
                    // Bucket tagging carries through so accept-time restore-to-pool and
                    // FromSelfExpiryPool↔SupplierReturn auto-swap can both fire.
                    SourceDisposition = item.SourceDisposition,
                    SourceSupplierPoolEntryId = item.SourceSupplierPoolEntryId,
                    SourceSelfExpiryPoolEntryId = item.SourceSelfExpiryPoolEntryId,
                    SourceItemId = item.Id,
                    SourceDocumentId = challan.Id,
                    SourceChallanNo = challan.ChallanNo,
                    SourceChallanDate = challan.ChallanDate
                });
            }
        }

        // Nothing positive to return on any line means no DTO.
        if (returnDto.Items.Count == 0)
            throw new InvalidOperationException("No pending items found for conversion.");

        return returnDto;
    }

    /// <summary>
    /// Updates conversion status after purchase return challan items are converted to purchase returns.
    /// </summary>
    public async Task UpdatePurchaseReturnChallanConversionStatus(List<int> challanIds, Dictionary<int, decimal> convertedQuantities)
    {
        // Mirrors the sales return update for purchase return challans. Empty input is a silent
        // no-op, ConvertedQty is added to, and PendingQty is clamped at zero.
        if (challanIds == null || challanIds.Count == 0)
            return;
        if (convertedQuantities == null || convertedQuantities.Count == 0)
            return;

        // Disposed after SaveChangesAsync at method end.
        using var context = _databaseManager.GetActiveYearContext();

        // Only challans in challanIds are loaded; entries for items of other challans are ignored.
        var challans = await context.PurchaseReturnChallans
            .Include(c => c.Items)
            .Where(c => challanIds.Contains(c.Id))
            .ToListAsync();

        foreach (var challan in challans)
        {
            foreach (var item in challan.Items)
            {
                // Keys are purchase return challan item ids; lines without an entry are left as
                // they are.
                if (convertedQuantities.TryGetValue(item.Id, out var convertedQty))
                {
                    // For example, Qty 5, ConvertedQty 0 and an entry of 3 give ConvertedQty 3 and
                    // PendingQty 2, so the challan becomes PartiallyConverted.
                    item.ConvertedQty += convertedQty;
                    item.PendingQty = item.Qty - item.ConvertedQty;
                    if (item.PendingQty < 0) item.PendingQty = 0;
                }
            }

            // Recomputed from all lines of the challan after its updates.
            challan.Status = DeterminePurchaseReturnChallanStatus(challan.Items);
            challan.ModifiedDate = DateTime.Now;
        }

        // One save covers every loaded challan.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Reverses Purchase Return Challan conversion status (for edit/delete flows).
    /// </summary>
    public async Task ReversePurchaseReturnChallanConversionStatus(Dictionary<int, decimal> revertedQuantities)
    {
        // An empty or null map returns before a context is opened.
        if (revertedQuantities == null || revertedQuantities.Count == 0)
            return;

        using var context = _databaseManager.GetActiveYearContext();

        // Keys are purchase return challan item ids; no challan id is passed in.
        var itemIds = revertedQuantities.Keys.ToList();
        // Item ids alone do not say which challans to rebuild, so the items are loaded first just
        // to collect their parent ids.
        var items = await context.PurchaseReturnChallanItems
            .Where(i => itemIds.Contains(i.Id))
            .ToListAsync();

        var affectedChallanIds = items.Select(i => i.PurchaseReturnChallanId).Distinct().ToList();
        // Parents are reloaded with all their lines, because status depends on every line and not
        // only the reverted ones.
        var challans = await context.PurchaseReturnChallans
            .Include(c => c.Items)
            .Where(c => affectedChallanIds.Contains(c.Id))
            .ToListAsync();

        foreach (var challan in challans)
        {
            foreach (var item in challan.Items)
            {
                // Missing, zero or negative amounts are skipped, so an entry can never raise
                // ConvertedQty.
                if (!revertedQuantities.TryGetValue(item.Id, out var revertedQty) || revertedQty <= 0)
                    continue;

                // For example, Qty 10, ConvertedQty 6 and a reversal of 8 give ConvertedQty -2,
                // which is clamped to 0. PendingQty then becomes 10, so the line is fully pending
                // again.
                item.ConvertedQty -= revertedQty;
                if (item.ConvertedQty < 0) item.ConvertedQty = 0;
                item.PendingQty = item.Qty - item.ConvertedQty;
                if (item.PendingQty < 0) item.PendingQty = 0;
            }
        }

        // Status is set after every line is adjusted. A challan whose lines all fall back to zero
        // ConvertedQty, with quantity pending, returns to Open.
        foreach (var challan in challans)
        {
            challan.Status = DeterminePurchaseReturnChallanStatus(challan.Items);
            challan.ModifiedDate = DateTime.Now;
        }

        // One save covers all affected challans.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Gets pending purchase return challans for a specific party (or all parties if partyId is null).
    /// </summary>
    public async Task<List<PurchaseReturnChallan>> GetPendingPurchaseReturnChallans(int? partyId = null)
    {
        // Disposed at method end.
        using var context = _databaseManager.GetActiveYearContext();

        var query = context.PurchaseReturnChallans
            .Include(c => c.Items)
            .Where(c => c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted);

        // A null partyId returns pending purchase return challans of all parties.
        if (partyId.HasValue)
            query = query.Where(c => c.PartyId == partyId.Value);

        // Sorted by challan date, then ChallanNo; items are included with each challan.
        return await query.OrderBy(c => c.ChallanDate).ThenBy(c => c.ChallanNo).ToListAsync();
    }
    #endregion

    #region Order to Invoice Conversion

    /// <summary>
    /// Converts one or more Sales Orders to a Sales Invoice.
    /// </summary>
    public async Task<SalesInvoiceDto> ConvertOrdersToSalesInvoice(List<int> orderIds, Dictionary<int, decimal>? itemQuantities = null)
    {
        // Builds an unsaved SalesInvoiceDto from pending sales order lines. Order quantities
        // change only through UpdateOrderFulfillmentStatus.
        if (orderIds == null || orderIds.Count == 0)
            throw new ArgumentException("At least one order ID is required.", nameof(orderIds));

        // Disposed at method end; the DTO holds copied values.
        using var context = _databaseManager.GetActiveYearContext();

        var orders = await context.SalesOrders
            .Include(o => o.Items)
            .Where(o => orderIds.Contains(o.Id))
            .ToListAsync();

        // Ids matching no order are skipped; only a wholly unmatched list throws.
        if (orders.Count == 0)
            throw new InvalidOperationException("No sales orders found for the specified IDs.");

        // Block unvetted scheme co-mingling at convert-time. The conversion
        // service owns the DB read, so the same seam guards both the UI path and any direct caller.
        SalesOrderReviewPolicy.EnsureReviewed(orders);

        // These checks run after the review policy call above. Any cancelled order in the
        // selection refuses the whole batch, and it is reported ahead of a mixed-party error.
        var cancelled = orders.Where(o => o.Status == OrderStatus.Cancelled).ToList();
        if (cancelled.Any())
            throw new InvalidOperationException($"Order(s) {string.Join(", ", cancelled.Select(o => o.OrderNo))} are cancelled and cannot be converted.");

        var distinctParties = orders.Select(o => o.PartyId).Distinct().ToList();
        // Orders from two or more parties cannot share one invoice and abort here.
        if (distinctParties.Count > 1)
            throw new InvalidOperationException("All orders must belong to the same party for conversion.");

        var fullyFulfilled = orders.Where(o => o.Status == OrderStatus.FullyFulfilled).ToList();
        // PartiallyFulfilled orders stay eligible and supply only their PendingQty.
        if (fullyFulfilled.Any())
            throw new InvalidOperationException($"Order(s) {string.Join(", ", fullyFulfilled.Select(o => o.OrderNo))} are already fully fulfilled.");

        // The first loaded order supplies salesman, transport, order date and ship-to; the query
        // sets no ordering.
        var first = orders.First();
        // OrderNo lists the distinct order numbers, for example orders numbered SO-5, SO-5 and
        // SO-8 give "SO-5, SO-8". OrderDate is only the first order's date.
        var invoiceDto = new SalesInvoiceDto
        {
            PartyId = first.PartyId,
            SalesmanId = first.SalesmanId,
            InvoiceDate = DateTime.Now,
            Transport = first.Transport,
            OrderNo = string.Join(", ", orders.Select(o => o.OrderNo).Distinct()),
            OrderDate = first.OrderDate,
            SourceDocumentType = DocumentType.SalesOrder,
            SourceDocumentIds = orderIds,
            Items = new List<SalesInvoiceItemDto>()
        };
        // Ship-to is copied from the first order onto the invoice header.
        CopyShipTo(first, invoiceDto);

        foreach (var order in orders)
        {
            foreach (var item in order.Items)
            {
                // A null map takes each line's full PendingQty; a map takes listed ids, capped at
                // PendingQty.
                var conversionQty = GetConversionQty(item.Id, item.PendingQty, itemQuantities);
                if (conversionQty <= 0) continue;

                // SourceItemId is the sales order item id, the same key
                // UpdateOrderFulfillmentStatus looks up in its quantity map. No challan number or
                // date is set, since the source is an order.
                invoiceDto.Items.Add(new SalesInvoiceItemDto
                {
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo,
                    ExpiryDate = item.ExpiryDate,
                    Qty = conversionQty,
                    FreeQty = item.FreeQty,
                    Rate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    GSTRate = item.GSTRate,
                    Mrp = item.Mrp,
                    PurchaseRate = item.PurchaseRate,
                    EffectivePurchaseRate = item.EffectivePurchaseRate,
                    NetPurchaseRate = item.NetPurchaseRate,
                    SaleRate1 = item.SaleRate1,
                    SaleRate2 = item.SaleRate2,
                    SaleRate3 = item.SaleRate3,
                    SaleRate4 = item.SaleRate4,
                    Ptr = item.Ptr,
                    SourceItemId = item.Id,
                    SourceDocumentId = order.Id
                });
            }
        }

        // Nothing positive on any selected order line means no invoice.
        if (invoiceDto.Items.Count == 0)
            throw new InvalidOperationException("No pending items found for conversion.");

        return invoiceDto;
    }

    /// <summary>
    /// Converts one or more Purchase Orders to a Purchase Invoice.
    /// </summary>
    public async Task<PurchaseInvoiceDto> ConvertOrdersToPurchaseInvoice(List<int> orderIds, Dictionary<int, decimal>? itemQuantities = null)
    {
        // Same checks as the sales order path, without the review policy call, producing a
        // PurchaseInvoiceDto.
        if (orderIds == null || orderIds.Count == 0)
            throw new ArgumentException("At least one order ID is required.", nameof(orderIds));

        // Disposed at method end.
        using var context = _databaseManager.GetActiveYearContext();

        var orders = await context.PurchaseOrders
            .Include(o => o.Items)
            .Where(o => orderIds.Contains(o.Id))
            .ToListAsync();

        // Partially matching id lists proceed with the orders found.
        if (orders.Count == 0)
            throw new InvalidOperationException("No purchase orders found for the specified IDs.");

        var cancelled = orders.Where(o => o.Status == OrderStatus.Cancelled).ToList();
        // A single cancelled order refuses the whole batch.
        if (cancelled.Any())
            throw new InvalidOperationException($"Order(s) {string.Join(", ", cancelled.Select(o => o.OrderNo))} are cancelled and cannot be converted.");

        var distinctParties = orders.Select(o => o.PartyId).Distinct().ToList();
        // Mixed suppliers abort before any line is built.
        if (distinctParties.Count > 1)
            throw new InvalidOperationException("All orders must belong to the same party for conversion.");

        var fullyFulfilled = orders.Where(o => o.Status == OrderStatus.FullyFulfilled).ToList();
        // Only FullyFulfilled orders are refused; PartiallyFulfilled ones supply their PendingQty.
        if (fullyFulfilled.Any())
            throw new InvalidOperationException($"Order(s) {string.Join(", ", fullyFulfilled.Select(o => o.OrderNo))} are already fully fulfilled.");

        // Unlike the sales path, OrderNo is just the first loaded order's number, not a joined
        // list. No salesman, transport or ship-to is set.
        var invoiceDto = new PurchaseInvoiceDto
        {
            PartyId = orders.First().PartyId,
            InvoiceDate = DateTime.Now,
            OrderNo = orders.First().OrderNo,
            OrderDate = orders.First().OrderDate,
            SourceDocumentType = DocumentType.PurchaseOrder,
            SourceDocumentIds = orderIds,
            Items = new List<PurchaseInvoiceItemDto>()
        };

        foreach (var order in orders)
        {
            foreach (var item in order.Items)
            {
                // Same clamp against PendingQty as every other conversion.
                var conversionQty = GetConversionQty(item.Id, item.PendingQty, itemQuantities);
                if (conversionQty <= 0) continue;

                // Purchase order lines also carry Discount4. SourceItemId is the purchase order
                // item id used as the key for fulfilment updates.
                invoiceDto.Items.Add(new PurchaseInvoiceItemDto
                {
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo,
                    ExpiryDate = item.ExpiryDate,
                    Qty = conversionQty,
                    FreeQty = item.FreeQty,
                    Rate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    Discount4 = item.Discount4,
                    GSTRate = item.GSTRate,
                    Mrp = item.Mrp,
                    PurchaseRate = item.PurchaseRate,
                    EffectivePurchaseRate = item.EffectivePurchaseRate,
                    NetPurchaseRate = item.NetPurchaseRate,
                    SaleRate1 = item.SaleRate1,
                    SaleRate2 = item.SaleRate2,
                    SaleRate3 = item.SaleRate3,
                    SaleRate4 = item.SaleRate4,
                    SourceItemId = item.Id,
                    SourceDocumentId = order.Id
                });
            }
        }

        // Nothing pending with a positive quantity means no invoice.
        if (invoiceDto.Items.Count == 0)
            throw new InvalidOperationException("No pending items found for conversion.");

        return invoiceDto;
    }

    /// <summary>
    /// Converts one or more Sales Quotations to a Sales Invoice.
    /// </summary>
    public async Task<SalesInvoiceDto> ConvertQuotationsToSalesInvoice(List<int> quotationIds, Dictionary<int, decimal>? itemQuantities = null)
    {
        // Same checks as the sales order path, without the review policy call, over quotations.
        // Quotation status uses the OrderStatus values.
        if (quotationIds == null || quotationIds.Count == 0)
            throw new ArgumentException("At least one quotation ID is required.", nameof(quotationIds));

        // Disposed at method end.
        using var context = _databaseManager.GetActiveYearContext();

        var quotations = await context.SalesQuotations
            .Include(o => o.Items)
            .Where(o => quotationIds.Contains(o.Id))
            .ToListAsync();

        // Unmatched ids are skipped; only a wholly unmatched list throws.
        if (quotations.Count == 0)
            throw new InvalidOperationException("No sales quotations found for the specified IDs.");

        var cancelled = quotations.Where(o => o.Status == OrderStatus.Cancelled).ToList();
        // Any cancelled quotation refuses the batch and is named by QuotationNo.
        if (cancelled.Any())
            throw new InvalidOperationException($"Quotation(s) {string.Join(", ", cancelled.Select(o => o.QuotationNo))} are cancelled and cannot be converted.");

        var distinctParties = quotations.Select(o => o.PartyId).Distinct().ToList();
        // Quotations of different parties cannot go on one invoice.
        if (distinctParties.Count > 1)
            throw new InvalidOperationException("All quotations must belong to the same party for conversion.");

        var fullyFulfilled = quotations.Where(o => o.Status == OrderStatus.FullyFulfilled).ToList();
        // PartiallyFulfilled quotations stay eligible with their PendingQty.
        if (fullyFulfilled.Any())
            throw new InvalidOperationException($"Quotation(s) {string.Join(", ", fullyFulfilled.Select(o => o.QuotationNo))} are already fully fulfilled.");

        // The first loaded quotation supplies salesman, transport, date and ship-to.
        var first = quotations.First();
        // The invoice's OrderNo holds the distinct quotation numbers joined by commas, and
        // OrderDate holds the first quotation's date.
        var invoiceDto = new SalesInvoiceDto
        {
            PartyId = first.PartyId,
            SalesmanId = first.SalesmanId,
            InvoiceDate = DateTime.Now,
            Transport = first.Transport,
            OrderNo = string.Join(", ", quotations.Select(o => o.QuotationNo).Distinct()),
            OrderDate = first.QuotationDate,
            SourceDocumentType = DocumentType.SalesQuotation,
            SourceDocumentIds = quotationIds,
            Items = new List<SalesInvoiceItemDto>()
        };
        // Ship-to comes from the first loaded quotation.
        CopyShipTo(first, invoiceDto);

        foreach (var q in quotations)
        {
            foreach (var item in q.Items)
            {
                // A null map takes each line's full PendingQty; a map takes listed ids, capped at
                // PendingQty.
                var conversionQty = GetConversionQty(item.Id, item.PendingQty, itemQuantities);
                if (conversionQty <= 0) continue;

                // SourceItemId is the quotation item id, which UpdateQuotationFulfillmentStatus
                // uses as its lookup key.
                invoiceDto.Items.Add(new SalesInvoiceItemDto
                {
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo,
                    ExpiryDate = item.ExpiryDate,
                    Qty = conversionQty,
                    FreeQty = item.FreeQty,
                    Rate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    Discount4 = item.Discount4,
                    GSTRate = item.GSTRate,
                    Mrp = item.Mrp,
                    PurchaseRate = item.PurchaseRate,
                    EffectivePurchaseRate = item.EffectivePurchaseRate,
                    NetPurchaseRate = item.NetPurchaseRate,
                    SaleRate1 = item.SaleRate1,
                    SaleRate2 = item.SaleRate2,
                    SaleRate3 = item.SaleRate3,
                    SaleRate4 = item.SaleRate4,
                    Ptr = item.Ptr,
                    // Carry the packing factor through.
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                    SourceItemId = item.Id,
                    SourceDocumentId = q.Id
                });
            }
        }

        // No positive quantity on any quotation line means no invoice.
        if (invoiceDto.Items.Count == 0)
            throw new InvalidOperationException("No pending items found for conversion.");

        return invoiceDto;
    }

    /// <summary>
    /// Converts one or more Sales Quotations to a Sales Order (Quotation → SO chain).
    /// Mirrors ConvertQuotationsToSalesInvoice but targets SalesOrderDto.
    /// </summary>
    public async Task<SalesOrderDto> ConvertQuotationsToSalesOrder(List<int> quotationIds, Dictionary<int, decimal>? itemQuantities = null)
    {
        // Same checks as quotation-to-invoice, but builds a SalesOrderDto. No source document ids
        // are set on the header or on the lines; the quotation numbers are kept only in Remarks.
        if (quotationIds == null || quotationIds.Count == 0)
            throw new ArgumentException("At least one quotation ID is required.", nameof(quotationIds));

        // Disposed at method end.
        using var context = _databaseManager.GetActiveYearContext();

        var quotations = await context.SalesQuotations
            .Include(q => q.Items)
            .Where(q => quotationIds.Contains(q.Id))
            .ToListAsync();

        // Unmatched ids are skipped; only a wholly unmatched list throws.
        if (quotations.Count == 0)
            throw new InvalidOperationException("No sales quotations found for the specified IDs.");

        var cancelled = quotations.Where(q => q.Status == OrderStatus.Cancelled).ToList();
        // A cancelled quotation refuses the whole batch.
        if (cancelled.Any())
            throw new InvalidOperationException($"Quotation(s) {string.Join(", ", cancelled.Select(q => q.QuotationNo))} are cancelled and cannot be converted.");

        var distinctParties = quotations.Select(q => q.PartyId).Distinct().ToList();
        // Mixed parties abort here.
        if (distinctParties.Count > 1)
            throw new InvalidOperationException("All quotations must belong to the same party for conversion.");

        var fullyFulfilled = quotations.Where(q => q.Status == OrderStatus.FullyFulfilled).ToList();
        // FullyFulfilled quotations are refused; partial ones give their PendingQty.
        if (fullyFulfilled.Any())
            throw new InvalidOperationException($"Quotation(s) {string.Join(", ", fullyFulfilled.Select(q => q.QuotationNo))} are already fully fulfilled.");

        // Salesman, transport, remarks and ship-to come from the first loaded quotation, while
        // OrderDate is the local clock at conversion.
        var first = quotations.First();
        // If the first quotation's remarks are "Urgent" and the quotations are QT-3 and QT-4,
        // Remarks becomes "Urgent | From Quotation: QT-3, QT-4". Null or whitespace remarks give
        // "From Quotation: QT-3, QT-4" alone.
        var orderDto = new SalesOrderDto
        {
            PartyId = first.PartyId,
            SalesmanId = first.SalesmanId,
            OrderDate = DateTime.Now,
            Transport = first.Transport,
            Remarks = string.IsNullOrWhiteSpace(first.Remarks)
                ? $"From Quotation: {string.Join(", ", quotations.Select(q => q.QuotationNo).Distinct())}"
                : $"{first.Remarks} | From Quotation: {string.Join(", ", quotations.Select(q => q.QuotationNo).Distinct())}",
            Items = new List<SalesOrderItemDto>()
        };
        // Uses the SalesOrderDto overload of the ship-to copy.
        CopyShipTo(first, orderDto);

        foreach (var q in quotations)
        {
            foreach (var item in q.Items)
            {
                // A null map takes each line's full PendingQty; a map takes listed ids, capped at
                // PendingQty.
                var conversionQty = GetConversionQty(item.Id, item.PendingQty, itemQuantities);
                if (conversionQty <= 0) continue;

                // The scheme fields are copied as they stand, so the order line keeps the
                // quotation line's scheme mode, quantities, claim flag and discount amount.
                orderDto.Items.Add(new SalesOrderItemDto
                {
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo,
                    ExpiryDate = item.ExpiryDate,
                    Qty = conversionQty,
                    FreeQty = item.FreeQty,
                    // Carry the packing factor through unchanged.
                    ConversionFactor = item.ConversionFactor,
                    Rate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    Discount4 = item.Discount4,
                    GSTRate = item.GSTRate,
                    Mrp = item.Mrp,
                    PurchaseRate = item.PurchaseRate,
                    EffectivePurchaseRate = item.EffectivePurchaseRate,
                    NetPurchaseRate = item.NetPurchaseRate,
                    SaleRate1 = item.SaleRate1,
                    SaleRate2 = item.SaleRate2,
                    SaleRate3 = item.SaleRate3,
                    SaleRate4 = item.SaleRate4,
                    Ptr = item.Ptr,
                    // Carry the scheme provenance through the Quotation→SO path too.
                    SchemeApplicationMode = item.SchemeApplicationMode,
                    SchemeQty = item.SchemeQty,
                    SchemeFreeQty = item.SchemeFreeQty,
                    IsSchemeClaim = item.IsSchemeClaim,
                    SchemeDiscountAmount = item.SchemeDiscountAmount,
                    ClaimFreeQty = item.ClaimFreeQty,
                    SchemeDespatchFreeQty = item.SchemeDespatchFreeQty
                });
            }
        }

        // Nothing positive on any quotation line means no order.
        if (orderDto.Items.Count == 0)
            throw new InvalidOperationException("No pending items found for conversion.");

        return orderDto;
    }

    #endregion

    #region Status Queries

    /// <summary>
    /// Gets pending (Open or PartiallyConverted) sales challans for a specific party.
    /// </summary>
    public async Task<List<SalesChallan>> GetPendingSalesChallans(int? partyId = null)
    {
        // Disposed at method end; the returned challans are loaded objects with their items.
        using var context = _databaseManager.GetActiveYearContext();

        // Pending means Open or PartiallyConverted; Converted challans are left out.
        var query = context.SalesChallans
            .Include(c => c.Items)
            .Where(c => c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted);

        // A null partyId returns pending sales challans of all parties.
        if (partyId.HasValue)
            query = query.Where(c => c.PartyId == partyId.Value);

        // Oldest challan date first, then ChallanNo.
        return await query.OrderBy(c => c.ChallanDate).ThenBy(c => c.ChallanNo).ToListAsync();
    }

    /// <summary>
    /// Gets pending purchase challans for a specific party.
    /// </summary>
    public async Task<List<PurchaseChallan>> GetPendingPurchaseChallans(int? partyId = null)
    {
        // Disposed at method end.
        using var context = _databaseManager.GetActiveYearContext();

        // Same pending filter as the sales challan query.
        var query = context.PurchaseChallans
            .Include(c => c.Items)
            .Where(c => c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted);

        // Party filter applies only when a value is given.
        if (partyId.HasValue)
            query = query.Where(c => c.PartyId == partyId.Value);

        // Sorted by challan date, then number.
        return await query.OrderBy(c => c.ChallanDate).ThenBy(c => c.ChallanNo).ToListAsync();
    }

    /// <summary>
    /// Gets pending sales orders for a specific party.
    /// </summary>
    public async Task<List<SalesOrder>> GetPendingSalesOrders(int? partyId = null)
    {
        // Disposed at method end.
        using var context = _databaseManager.GetActiveYearContext();

        // Orders use PartiallyFulfilled rather than PartiallyConverted; Cancelled and
        // FullyFulfilled orders are excluded.
        var query = context.SalesOrders
            .Include(o => o.Items)
            .Where(o => o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyFulfilled);

        // A null partyId returns all parties' pending orders.
        if (partyId.HasValue)
            query = query.Where(o => o.PartyId == partyId.Value);

        // Sorted by order date, then OrderNo.
        return await query.OrderBy(o => o.OrderDate).ThenBy(o => o.OrderNo).ToListAsync();
    }

    /// <summary>
    /// Gets pending sales quotations for a specific party.
    /// </summary>
    public async Task<List<SalesQuotation>> GetPendingSalesQuotations(int? partyId = null)
    {
        // Disposed at method end.
        using var context = _databaseManager.GetActiveYearContext();

        // Quotations share the order status values, so pending means Open or PartiallyFulfilled.
        var query = context.SalesQuotations
            .Include(o => o.Items)
            .Where(o => o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyFulfilled);

        // Party filter applies only when partyId has a value.
        if (partyId.HasValue)
            query = query.Where(o => o.PartyId == partyId.Value);

        // Sorted by quotation date, then QuotationNo.
        return await query.OrderBy(o => o.QuotationDate).ThenBy(o => o.QuotationNo).ToListAsync();
    }

    /// <summary>
    /// Gets pending purchase orders for a specific party.
    /// </summary>
    public async Task<List<PurchaseOrder>> GetPendingPurchaseOrders(int? partyId = null)
    {
        // Disposed at method end.
        using var context = _databaseManager.GetActiveYearContext();

        // Cancelled and FullyFulfilled purchase orders are excluded.
        var query = context.PurchaseOrders
            .Include(o => o.Items)
            .Where(o => o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyFulfilled);

        // A null partyId returns all parties' pending purchase orders.
        if (partyId.HasValue)
            query = query.Where(o => o.PartyId == partyId.Value);

        // Sorted by order date, then OrderNo.
        return await query.OrderBy(o => o.OrderDate).ThenBy(o => o.OrderNo).ToListAsync();
    }
    #endregion

    #region Private Helper Methods

    /// <summary>
    /// Copies the ship-to snapshot from a source document to an invoice DTO being converted from it.
    /// </summary>
    private static void CopyShipTo(ObtaVex.Models.Shared.TransactionDocumentHeaderFields source, SalesInvoiceDto target)
    {
        // The target's five ship-to fields are overwritten unconditionally, so null source values
        // replace anything already set on the DTO.
        target.ShipToPartyId   = source.ShipToPartyId;
        target.ShipToName      = source.ShipToName;
        target.ShipToAddress   = source.ShipToAddress;
        target.ShipToGstin     = source.ShipToGstin;
        target.ShipToPlace     = source.ShipToPlace;
    }

    /// <summary>
    /// Copies the ship-to snapshot from a source document to a sales order DTO being converted from it.
    /// </summary>
    private static void CopyShipTo(ObtaVex.Models.Shared.TransactionDocumentHeaderFields source, SalesOrderDto target)
    {
        // Same five-field copy for a SalesOrderDto target, used by the quotation-to-order
        // conversion.
        target.ShipToPartyId   = source.ShipToPartyId;
        target.ShipToName      = source.ShipToName;
        target.ShipToAddress   = source.ShipToAddress;
        target.ShipToGstin     = source.ShipToGstin;
        target.ShipToPlace     = source.ShipToPlace;
    }

    /// <summary>Returns requested conversion qty clamped to pending qty; 0 if the item was not requested.</summary>
    private static decimal GetConversionQty(int itemId, decimal pendingQty, Dictionary<int, decimal>? itemQuantities)
    {
        // No map at all means convert everything still pending on the line.
        if (itemQuantities == null) return pendingQty;
        // With a map, an unlisted item gives 0 and a listed one gives the smaller of requested and
        // pending. For example, 3 requested of 5 pending gives 3, and 9 requested gives 5. A
        // negative request stays negative and the callers skip it.
        return itemQuantities.TryGetValue(itemId, out var requested) ? Math.Min(requested, pendingQty) : 0;
    }

    /// <summary>
    /// Subtracts reverted quantities, keyed by sales challan item id, from the given lines, then
    /// rebuilds PendingQty. Used by ReverseChallanConversionStatus on every line of the affected
    /// challans.
    /// </summary>
    private static void ApplyChallanQtyReversal(IEnumerable<SalesChallanItem> items, Dictionary<int, decimal> revertedQuantities)
    {
        foreach (var item in items)
        {
            // Lines without an entry, or with a zero or negative one, are left untouched.
            if (!revertedQuantities.TryGetValue(item.Id, out var revertedQty) || revertedQty <= 0)
                continue;

            // For example, Qty 8, ConvertedQty 5 and a reversal of 2 give ConvertedQty 3 and
            // PendingQty 5. A reversal of 7 would clamp ConvertedQty to 0 and give PendingQty 8.
            item.ConvertedQty -= revertedQty;
            if (item.ConvertedQty < 0) item.ConvertedQty = 0;
            item.PendingQty = item.Qty - item.ConvertedQty;
            if (item.PendingQty < 0) item.PendingQty = 0;
        }
    }

    /// <summary>
    /// Purchase challan counterpart of the sales overload above, with the same skipping and
    /// clamping.
    /// </summary>
    private static void ApplyChallanQtyReversal(IEnumerable<PurchaseChallanItem> items, Dictionary<int, decimal> revertedQuantities)
    {
        foreach (var item in items)
        {
            // Missing or non-positive reversals leave the line unchanged.
            if (!revertedQuantities.TryGetValue(item.Id, out var revertedQty) || revertedQty <= 0)
                continue;

            // ConvertedQty is clamped at zero before PendingQty is rebuilt from it.
            item.ConvertedQty -= revertedQty;
            if (item.ConvertedQty < 0) item.ConvertedQty = 0;
            item.PendingQty = item.Qty - item.ConvertedQty;
            if (item.PendingQty < 0) item.PendingQty = 0;
        }
    }

    /// <summary>
    /// Status rule for sales challans: no lines gives Open; every line with PendingQty at or below
    /// zero gives Converted; any line with ConvertedQty above zero gives PartiallyConverted;
    /// otherwise Open. For example, lines at (Pending 0, Converted 10) and (Pending 5, Converted 0)
    /// give PartiallyConverted.
    /// </summary>
    private static ChallanStatus DetermineChallanStatus(IEnumerable<SalesChallanItem> items)
    {
        var itemList = items.ToList();
        // An empty challan must be caught first, because All over an empty list is true and would
        // report it as Converted.
        if (itemList.Count == 0) return ChallanStatus.Open;
        // Checked before the partial test, so a fully converted challan is never reported as
        // PartiallyConverted.
        if (itemList.All(i => i.PendingQty <= 0)) return ChallanStatus.Converted;
        if (itemList.Any(i => i.ConvertedQty > 0)) return ChallanStatus.PartiallyConverted;
        return ChallanStatus.Open;
    }

    /// <summary>
    /// Same rule for purchase challan lines.
    /// </summary>
    private static ChallanStatus DetermineChallanStatus(IEnumerable<PurchaseChallanItem> items)
    {
        var itemList = items.ToList();
        // Empty list is Open, for the same All-on-empty reason.
        if (itemList.Count == 0) return ChallanStatus.Open;
        if (itemList.All(i => i.PendingQty <= 0)) return ChallanStatus.Converted;
        if (itemList.Any(i => i.ConvertedQty > 0)) return ChallanStatus.PartiallyConverted;
        return ChallanStatus.Open;
    }

    /// <summary>
    /// Same rule for sales return challan lines.
    /// </summary>
    private static ChallanStatus DetermineReturnChallanStatus(IEnumerable<SalesReturnChallanItem> items)
    {
        var itemList = items.ToList();
        // Empty list is Open, for the same All-on-empty reason.
        if (itemList.Count == 0) return ChallanStatus.Open;
        if (itemList.All(i => i.PendingQty <= 0)) return ChallanStatus.Converted;
        if (itemList.Any(i => i.ConvertedQty > 0)) return ChallanStatus.PartiallyConverted;
        return ChallanStatus.Open;
    }

    /// <summary>
    /// Same rule for purchase return challan lines.
    /// </summary>
    private static ChallanStatus DeterminePurchaseReturnChallanStatus(IEnumerable<PurchaseReturnChallanItem> items)
    {
        var itemList = items.ToList();
        // Empty list is Open, for the same All-on-empty reason.
        if (itemList.Count == 0) return ChallanStatus.Open;
        if (itemList.All(i => i.PendingQty <= 0)) return ChallanStatus.Converted;
        if (itemList.Any(i => i.ConvertedQty > 0)) return ChallanStatus.PartiallyConverted;
        return ChallanStatus.Open;
    }

    /// <summary>
    /// Order version of the rule, reading FulfilledQty. It never returns Cancelled, so callers skip
    /// cancelled orders before calling it to keep that status.
    /// </summary>
    private static OrderStatus DetermineOrderStatus(IEnumerable<SalesOrderItem> items)
    {
        var itemList = items.ToList();
        // An empty order is Open, because All over no lines would otherwise mark it
        // FullyFulfilled.
        if (itemList.Count == 0) return OrderStatus.Open;
        if (itemList.All(i => i.PendingQty <= 0)) return OrderStatus.FullyFulfilled;
        if (itemList.Any(i => i.FulfilledQty > 0)) return OrderStatus.PartiallyFulfilled;
        return OrderStatus.Open;
    }

    /// <summary>
    /// Quotation version of the order rule, returning OrderStatus values.
    /// </summary>
    private static OrderStatus DetermineQuotationStatus(IEnumerable<SalesQuotationItem> items)
    {
        var itemList = items.ToList();
        // Empty list is Open, for the same All-on-empty reason.
        if (itemList.Count == 0) return OrderStatus.Open;
        if (itemList.All(i => i.PendingQty <= 0)) return OrderStatus.FullyFulfilled;
        if (itemList.Any(i => i.FulfilledQty > 0)) return OrderStatus.PartiallyFulfilled;
        return OrderStatus.Open;
    }

    /// <summary>
    /// Purchase order version of the rule.
    /// </summary>
    private static OrderStatus DetermineOrderStatus(IEnumerable<PurchaseOrderItem> items)
    {
        var itemList = items.ToList();
        // Empty list is Open, for the same All-on-empty reason.
        if (itemList.Count == 0) return OrderStatus.Open;
        if (itemList.All(i => i.PendingQty <= 0)) return OrderStatus.FullyFulfilled;
        if (itemList.Any(i => i.FulfilledQty > 0)) return OrderStatus.PartiallyFulfilled;
        return OrderStatus.Open;
    }
    #endregion

    #region Challan Status Update Methods

    /// <summary>
    /// Updates the conversion status of source challans after invoice items are converted.
    /// </summary>
    public async Task UpdateChallanConversionStatus(List<int> challanIds, Dictionary<int, decimal> convertedQuantities, bool isSales)
    {
        // Adds converted quantities, keyed by challan item id, to sales or purchase challans;
        // isSales picks the tables. A null or empty id list makes the call a silent no-op.
        if (challanIds == null || challanIds.Count == 0)
            return;

        // An empty quantity map also returns before a context is opened.
        if (convertedQuantities == null || convertedQuantities.Count == 0)
            return;

        // One context serves both branches and the final save.
        using var context = _databaseManager.GetActiveYearContext();

        // The sales and purchase branches run the same steps on different entity sets and item
        // types.
        if (isSales)
        {
            // Only challans in challanIds are loaded; map entries for other challans' items are
            // ignored.
            var challans = await context.SalesChallans
                .Include(c => c.Items)
                .Where(c => challanIds.Contains(c.Id))
                .ToListAsync();

            foreach (var challan in challans)
            {
                foreach (var item in challan.Items)
                {
                    // Lines without an entry keep their quantities but still count in the status.
                    if (convertedQuantities.TryGetValue(item.Id, out var convertedQty))
                    {
                        // Additive: Qty 6, ConvertedQty 2 and an entry of 4 give ConvertedQty 6
                        // and PendingQty 0, so the line counts as done.
                        item.ConvertedQty += convertedQty;
                        item.PendingQty = item.Qty - item.ConvertedQty;
                        if (item.PendingQty < 0) item.PendingQty = 0;
                    }
                }

                // Status is recomputed from every line after the updates.
                challan.Status = DetermineChallanStatus(challan.Items);
                challan.ModifiedDate = DateTime.Now;
            }
        }
        else
        {
            // Purchase branch: the same additive update on purchase challans.
            var challans = await context.PurchaseChallans
                .Include(c => c.Items)
                .Where(c => challanIds.Contains(c.Id))
                .ToListAsync();

            foreach (var challan in challans)
            {
                foreach (var item in challan.Items)
                {
                    // Keys are purchase challan item ids.
                    if (convertedQuantities.TryGetValue(item.Id, out var convertedQty))
                    {
                        // ConvertedQty is added to without a cap; only PendingQty is clamped at
                        // zero.
                        item.ConvertedQty += convertedQty;
                        item.PendingQty = item.Qty - item.ConvertedQty;
                        if (item.PendingQty < 0) item.PendingQty = 0;
                    }
                }

                // Recomputed from all lines of the purchase challan.
                challan.Status = DetermineChallanStatus(challan.Items);
                challan.ModifiedDate = DateTime.Now;
            }
        }

        // A single save covers whichever branch ran.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Recomputes sales-challan conversion bookkeeping from linked sales-invoice lines.
    /// Use after delete/reverse workflows to recover stale ConvertedQty/PendingQty/Status.
    /// </summary>
    public async Task SyncSalesChallanStatusFromInvoiceLinks(List<int> challanIds)
    {
        // Rebuilds ConvertedQty from the sales invoice lines that reference each challan item,
        // instead of adjusting by deltas.
        if (challanIds == null || challanIds.Count == 0)
            return;

        // Disposed after the save at method end.
        using var context = _databaseManager.GetActiveYearContext();

        var challans = await context.SalesChallans
            .Include(c => c.Items)
            .Where(c => challanIds.Contains(c.Id))
            .ToListAsync();

        // No matching challans means nothing to sync and nothing saved.
        if (challans.Count == 0)
            return;

        // Ids of every line on the loaded challans, used to find the invoice lines that point at
        // them.
        var itemIds = challans
            .SelectMany(c => c.Items)
            .Select(i => i.Id)
            .ToList();

        // Challans with no lines have nothing to recompute.
        if (itemIds.Count == 0)
            return;

        // A read-only aggregate, so it is not tracked. Return lines and lines with Qty at or below
        // zero are excluded, and the rest are summed per SourceItemId; for example, invoice lines
        // of 4 and 3 against one challan item give 7.
        var convertedByItem = await context.SalesInvoiceItems
            .AsNoTracking()
            .Where(i => i.SourceItemId.HasValue
                     && itemIds.Contains(i.SourceItemId.Value)
                     && !i.IsReturnLine
                     && i.Qty > 0)
            .GroupBy(i => i.SourceItemId!.Value)
            .Select(g => new { SourceItemId = g.Key, Qty = g.Sum(x => x.Qty) })
            .ToDictionaryAsync(x => x.SourceItemId, x => x.Qty);

        foreach (var challan in challans)
        {
            foreach (var item in challan.Items)
            {
                // An item with no linking invoice line is missing from the dictionary, so
                // TryGetValue leaves convertedQty at 0 and the line becomes fully pending.
                convertedByItem.TryGetValue(item.Id, out var convertedQty);
                // Assigned rather than added, so running the sync again gives the same result.
                item.ConvertedQty = convertedQty;
                item.PendingQty = item.Qty - item.ConvertedQty;
                if (item.PendingQty < 0) item.PendingQty = 0;
            }

            // Status follows the recomputed lines, so a challan whose links are all gone returns
            // to Open.
            challan.Status = DetermineChallanStatus(challan.Items);
            challan.ModifiedDate = DateTime.Now;
        }

        // One save covers all loaded challans.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Reverses challan item conversion state when an invoice/return is updated or deleted.
    /// </summary>
    public async Task ReverseChallanConversionStatus(Dictionary<int, decimal> revertedQuantities, bool isSales)
    {
        // Subtracts reverted quantities, keyed by challan item id, from sales or purchase challan
        // lines; isSales picks the tables. An empty map returns at once.
        if (revertedQuantities == null || revertedQuantities.Count == 0)
            return;

        // One context serves both branches and the save.
        using var context = _databaseManager.GetActiveYearContext();

        if (isSales)
        {
            // Only item ids are given, so the items are read first to find their parent challans.
            var itemIds = revertedQuantities.Keys.ToList();
            var items = await context.SalesChallanItems
                .Include(i => i.SalesChallan)
                .Where(i => itemIds.Contains(i.Id))
                .ToListAsync();

            var affectedChallanIds = items.Select(i => i.SalesChallanId).Distinct().ToList();
            // Parents are reloaded with every line, because status depends on the whole challan
            // and not only the reverted lines.
            var challans = await context.SalesChallans
                .Include(c => c.Items)
                .Where(c => affectedChallanIds.Contains(c.Id))
                .ToListAsync();

            // All lines of the affected challans are passed; the helper itself skips lines without
            // a positive entry.
            ApplyChallanQtyReversal(challans.SelectMany(c => c.Items), revertedQuantities);

            foreach (var challan in challans)
            {
                // Status is recomputed after all reversals, so a challan with nothing left
                // converted goes back to Open.
                challan.Status = DetermineChallanStatus(challan.Items);
                challan.ModifiedDate = DateTime.Now;
            }
        }
        else
        {
            var itemIds = revertedQuantities.Keys.ToList();
            // Purchase branch: items are read first to learn their parent purchase challans.
            var items = await context.PurchaseChallanItems
                .Where(i => itemIds.Contains(i.Id))
                .ToListAsync();

            var affectedChallanIds = items.Select(i => i.PurchaseChallanId).Distinct().ToList();
            // Parents are reloaded with all lines for a whole-challan status.
            var challans = await context.PurchaseChallans
                .Include(c => c.Items)
                .Where(c => affectedChallanIds.Contains(c.Id))
                .ToListAsync();

            // The purchase overload of the reversal helper applies the same clamping.
            ApplyChallanQtyReversal(challans.SelectMany(c => c.Items), revertedQuantities);

            foreach (var challan in challans)
            {
                // Status follows the adjusted lines of each purchase challan.
                challan.Status = DetermineChallanStatus(challan.Items);
                challan.ModifiedDate = DateTime.Now;
            }
        }

        // A single save covers whichever branch ran.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Reverses SR Challan item conversion state when an SR is updated or deleted.
    /// </summary>
    public async Task ReverseReturnChallanConversionStatus(Dictionary<int, decimal> revertedQuantities)
    {
        // Undoes additive updates on sales return challan lines, keyed by item id. An empty map
        // returns at once.
        if (revertedQuantities == null || revertedQuantities.Count == 0)
            return;

        using var context = _databaseManager.GetActiveYearContext();

        var itemIds = revertedQuantities.Keys.ToList();
        // Items are loaded only to find which return challans they belong to.
        var items = await context.SalesReturnChallanItems
            .Where(i => itemIds.Contains(i.Id))
            .ToListAsync();

        var affectedChallanIds = items.Select(i => i.SalesReturnChallanId).Distinct().ToList();
        // Parents are reloaded with all lines, because status needs every line.
        var challans = await context.SalesReturnChallans
            .Include(c => c.Items)
            .Where(c => affectedChallanIds.Contains(c.Id))
            .ToListAsync();

        foreach (var challan in challans)
        {
            foreach (var item in challan.Items)
            {
                // Missing, zero or negative entries are skipped, so ConvertedQty can only fall
                // here.
                if (!revertedQuantities.TryGetValue(item.Id, out var revertedQty) || revertedQty <= 0)
                    continue;

                // For example, Qty 4, ConvertedQty 4 and a reversal of 1 give ConvertedQty 3 and
                // PendingQty 1, turning a Converted challan into PartiallyConverted.
                item.ConvertedQty -= revertedQty;
                if (item.ConvertedQty < 0) item.ConvertedQty = 0;
                item.PendingQty = item.Qty - item.ConvertedQty;
                if (item.PendingQty < 0) item.PendingQty = 0;
            }
        }

        foreach (var challan in challans)
        {
            // Status is set after every line of every affected challan is adjusted.
            challan.Status = DetermineReturnChallanStatus(challan.Items);
            challan.ModifiedDate = DateTime.Now;
        }

        // One save covers all affected return challans.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Updates the fulfillment status of source orders after invoice items are converted.
    /// </summary>
    public async Task UpdateOrderFulfillmentStatus(List<int> orderIds, Dictionary<int, decimal> fulfilledQuantities, bool isSales)
    {
        // Adds fulfilled quantities, keyed by order item id, to sales or purchase orders; isSales
        // picks the tables. Empty input is a silent no-op.
        if (orderIds == null || orderIds.Count == 0)
            return;

        // An empty map also returns before a context is opened.
        if (fulfilledQuantities == null || fulfilledQuantities.Count == 0)
            return;

        using var context = _databaseManager.GetActiveYearContext();

        if (isSales)
        {
            // Only orders named in orderIds are loaded; map entries for other orders' items are
            // ignored.
            var orders = await context.SalesOrders
                .Include(o => o.Items)
                .Where(o => orderIds.Contains(o.Id))
                .ToListAsync();

            foreach (var order in orders)
            {
                // Cancelled orders are skipped entirely: their lines keep their quantities and
                // their status stays Cancelled.
                if (order.Status == OrderStatus.Cancelled)
                    continue;

                foreach (var item in order.Items)
                {
                    // Lines without an entry keep their quantities but still count in the status.
                    if (fulfilledQuantities.TryGetValue(item.Id, out var fulfilledQty))
                    {
                        // For example, Qty 20, FulfilledQty 5 and an entry of 10 give FulfilledQty
                        // 15 and PendingQty 5, so the order is PartiallyFulfilled.
                        item.FulfilledQty += fulfilledQty;
                        item.PendingQty = item.Qty - item.FulfilledQty;
                        if (item.PendingQty < 0) item.PendingQty = 0;
                    }
                }

                // Status is recomputed from all lines after the updates.
                order.Status = DetermineOrderStatus(order.Items);
                order.ModifiedDate = DateTime.Now;
            }
        }
        else
        {
            // Purchase branch: the same additive update on purchase orders.
            var orders = await context.PurchaseOrders
                .Include(o => o.Items)
                .Where(o => orderIds.Contains(o.Id))
                .ToListAsync();

            foreach (var order in orders)
            {
                // Cancelled purchase orders are left as they are.
                if (order.Status == OrderStatus.Cancelled)
                    continue;

                foreach (var item in order.Items)
                {
                    if (fulfilledQuantities.TryGetValue(item.Id, out var fulfilledQty))
                    {
                        // FulfilledQty is added to without a cap; only PendingQty is clamped at
                        // zero.
                        item.FulfilledQty += fulfilledQty;
                        item.PendingQty = item.Qty - item.FulfilledQty;
                        if (item.PendingQty < 0) item.PendingQty = 0;
                    }
                }

                // Recomputed from every line of the purchase order.
                order.Status = DetermineOrderStatus(order.Items);
                order.ModifiedDate = DateTime.Now;
            }
        }

        // A single save covers whichever branch ran.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Reverses fulfillment status when invoice items are deleted or deducted.
    /// </summary>
    public async Task ReverseOrderFulfillmentStatus(Dictionary<(int DocumentId, int ItemId), decimal> revertedQuantities, bool isSales)
    {
        // Subtracts fulfilled quantities from order lines. Each key pairs a document id with an
        // item id, and an empty map returns at once.
        if (revertedQuantities == null || revertedQuantities.Count == 0)
            return;

        using var context = _databaseManager.GetActiveYearContext();

        // Only the item id half of each key is used to load rows; the document id half is checked
        // later, when each item is looked up.
        var itemIds = revertedQuantities.Keys.Select(k => k.ItemId).ToList();

        if (isSales)
        {
            // Items are loaded directly to read their parent order ids.
            var items = await context.SalesOrderItems
                .Where(i => itemIds.Contains(i.Id))
                .ToListAsync();

            // If none of the item ids exist, nothing is changed or saved.
            if (items.Count == 0) return;

            var orderIds = items.Select(i => i.SalesOrderId).Distinct().ToList();
            // Parents are loaded with all their lines so status sees the whole order.
            var orders = await context.SalesOrders
                .Include(o => o.Items)
                .Where(o => orderIds.Contains(o.Id))
                .ToListAsync();

            // The items list and the Items of the orders above come from one tracking context, so
            // EF Core hands back the same instances. Changes made here are what
            // DetermineOrderStatus sees through order.Items.
            foreach (var item in items)
            {
                // The lookup pairs the item's own order id with its id, so an entry whose
                // DocumentId is not that item's order does not match and is skipped, as are
                // non-positive amounts.
                if (revertedQuantities.TryGetValue((item.SalesOrderId, item.Id), out var revertedQty) && revertedQty > 0)
                {
                    // For example, Qty 10, FulfilledQty 6 and a reversal of 4 give FulfilledQty 2
                    // and PendingQty 8. A reversal of 9 would clamp FulfilledQty to 0 and give
                    // PendingQty 10.
                    item.FulfilledQty -= revertedQty;
                    if (item.FulfilledQty < 0) item.FulfilledQty = 0;
                    item.PendingQty = item.Qty - item.FulfilledQty;
                    if (item.PendingQty < 0) item.PendingQty = 0;
                }
            }

            foreach (var order in orders)
            {
                // A cancelled order keeps its Cancelled status, even though its line quantities
                // were adjusted above.
                if (order.Status == OrderStatus.Cancelled) continue;
                order.Status = DetermineOrderStatus(order.Items);
                order.ModifiedDate = DateTime.Now;
            }
        }
        else
        {
            // Purchase branch: items are loaded to find their purchase orders.
            var items = await context.PurchaseOrderItems
                .Where(i => itemIds.Contains(i.Id))
                .ToListAsync();

            // No matching items means nothing to change or save.
            if (items.Count == 0) return;

            var orderIds = items.Select(i => i.PurchaseOrderId).Distinct().ToList();
            // Parents are reloaded with every line for the status check.
            var orders = await context.PurchaseOrders
                .Include(o => o.Items)
                .Where(o => orderIds.Contains(o.Id))
                .ToListAsync();

            foreach (var item in items)
            {
                // The key must pair the item's own purchase order id with its id; other entries
                // are skipped.
                if (revertedQuantities.TryGetValue((item.PurchaseOrderId, item.Id), out var revertedQty) && revertedQty > 0)
                {
                    // FulfilledQty is clamped at zero before PendingQty is rebuilt.
                    item.FulfilledQty -= revertedQty;
                    if (item.FulfilledQty < 0) item.FulfilledQty = 0;
                    item.PendingQty = item.Qty - item.FulfilledQty;
                    if (item.PendingQty < 0) item.PendingQty = 0;
                }
            }

            foreach (var order in orders)
            {
                // Cancelled purchase orders keep their status.
                if (order.Status == OrderStatus.Cancelled) continue;
                order.Status = DetermineOrderStatus(order.Items);
                order.ModifiedDate = DateTime.Now;
            }
        }

        // A single save covers whichever branch ran.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Updates the fulfillment status of source quotations after invoice items are converted.
    /// </summary>
    public async Task UpdateQuotationFulfillmentStatus(List<int> quotationIds, Dictionary<int, decimal> fulfilledQuantities)
    {
        // Adds fulfilled quantities, keyed by quotation item id, to the given quotations. Empty
        // input is a silent no-op.
        if (quotationIds == null || quotationIds.Count == 0)
            return;

        // An empty map also returns before a context is opened.
        if (fulfilledQuantities == null || fulfilledQuantities.Count == 0)
            return;

        using var context = _databaseManager.GetActiveYearContext();

        // Only quotations in quotationIds are loaded; entries for other quotations' items are
        // ignored.
        var quotations = await context.SalesQuotations
            .Include(o => o.Items)
            .Where(o => quotationIds.Contains(o.Id))
            .ToListAsync();

        foreach (var quotation in quotations)
        {
            // Cancelled quotations are skipped, keeping their quantities and status.
            if (quotation.Status == OrderStatus.Cancelled)
                continue;

            foreach (var item in quotation.Items)
            {
                if (fulfilledQuantities.TryGetValue(item.Id, out var fulfilledQty))
                {
                    // Additive, with PendingQty rebuilt from Qty and clamped at zero; FulfilledQty
                    // itself is not capped.
                    item.FulfilledQty += fulfilledQty;
                    item.PendingQty = item.Qty - item.FulfilledQty;
                    if (item.PendingQty < 0) item.PendingQty = 0;
                }
            }

            // Status is recomputed from every line after the updates.
            quotation.Status = DetermineQuotationStatus(quotation.Items);
            quotation.ModifiedDate = DateTime.Now;
        }

        // One save covers all loaded quotations.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Reverses fulfillment status of quotations when invoice items are deleted or deducted.
    /// </summary>
    public async Task ReverseQuotationFulfillmentStatus(Dictionary<(int DocumentId, int ItemId), decimal> revertedQuantities)
    {
        // Subtracts fulfilled quantities from quotation lines. Each key pairs a quotation id with
        // an item id, and an empty map returns at once.
        if (revertedQuantities == null || revertedQuantities.Count == 0)
            return;

        using var context = _databaseManager.GetActiveYearContext();

        // Only the item id half of each key is used to load rows.
        var itemIds = revertedQuantities.Keys.Select(k => k.ItemId).ToList();

        var items = await context.SalesQuotationItems
            .Where(i => itemIds.Contains(i.Id))
            .ToListAsync();

        // If none of the items exist, nothing is changed or saved.
        if (items.Count == 0) return;

        var quotationIds = items.Select(i => i.SalesQuotationId).Distinct().ToList();
        // Parents are loaded with all lines; on this tracking context they share instances with
        // the items list above.
        var quotations = await context.SalesQuotations
            .Include(o => o.Items)
            .Where(o => quotationIds.Contains(o.Id))
            .ToListAsync();

        foreach (var item in items)
        {
            // An entry matches only when its DocumentId is the item's own quotation id and its
            // amount is positive.
            if (revertedQuantities.TryGetValue((item.SalesQuotationId, item.Id), out var revertedQty) && revertedQty > 0)
            {
                // For example, Qty 12, FulfilledQty 12 and a reversal of 5 give FulfilledQty 7 and
                // PendingQty 5, so a FullyFulfilled quotation becomes PartiallyFulfilled.
                item.FulfilledQty -= revertedQty;
                if (item.FulfilledQty < 0) item.FulfilledQty = 0;
                item.PendingQty = item.Qty - item.FulfilledQty;
                if (item.PendingQty < 0) item.PendingQty = 0;
            }
        }

        foreach (var quotation in quotations)
        {
            // Cancelled quotations keep their status even though their lines may have been
            // adjusted.
            if (quotation.Status == OrderStatus.Cancelled) continue;
            quotation.Status = DetermineQuotationStatus(quotation.Items);
            quotation.ModifiedDate = DateTime.Now;
        }

        // One save covers all affected quotations.
        await context.SaveChangesAsync();
    }

    #endregion
}
