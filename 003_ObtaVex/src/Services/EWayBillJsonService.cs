/*
 * Turns one saved sales invoice into e-Way Bill JSON in three shapes. The shapes are a portal
 * bulk-upload file, a direct-generate body converted from that file, and a generate-by-IRN
 * request. BuildPortalBulkUploadAsync loads the invoice from the active-year database and the
 * party, products and HSN from the master database. It collects every validation error and warning
 * into lists before deciding whether to emit JSON, so the user sees all problems at once. The
 * shared static helpers BuildIrpEwayDetails and BuildIrpShipDetails validate transport and ship-to
 * data by appending to the caller's error list. Each result carries the invoice number, errors and
 * warnings, whether or not it succeeds.
 */
using System.Globalization;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Builds a schema-valid JSON payload for a portal-generated e-Way Bill /
/// bulk-upload row from a saved invoice (item 163).
///
/// Important boundary: this exports JSON for the FY e-waybill portal
/// (https://ewaybillgst.gov.in/...). It does NOT call the live IRP/NIC
/// APIs (no auth tokens, no NIC cert pinning) and does NOT submit anything.
/// A user can paste each generated record into the portal to issue an EBN.
/// </summary>
public sealed class EWayBillJsonService
{
    /// <summary>
    /// Shared by every serialization here. Null members are dropped, so optional fields such as
    /// shipToGSTIN on a non-ship-to row, or a missing TransId in the IRN request, are left out of
    /// the JSON entirely rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    /// <summary>
    /// The database manager supplies separate year and master contexts. The firm context supplies
    /// the supplier (the active firm), whose GSTIN, address and state fill the from-side of the
    /// portal row.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    private readonly IFirmContextService _firmContext;

    public EWayBillJsonService(IDatabaseManager databaseManager, IFirmContextService firmContext)
    {
        _databaseManager = databaseManager;
        _firmContext = firmContext;
    }

    /// <summary>
    /// Generates the portal bulk-upload JSON for a saved sales invoice
    /// (lower-camel keys, numeric sub-supply/transaction types, dd/MM/yyyy
    /// dates, and URP as the GSTIN of unregistered parties).</summary>
    public async Task<EWayBillJsonBuildResult> BuildPortalBulkUploadAsync(int invoiceId, CancellationToken cancellationToken = default)
    {
        // Invoices live in the year context, while parties and products are read from the master
        // context opened below. Both are read with AsNoTracking because nothing is saved back.
        using var year = _databaseManager.GetActiveYearContext();
        var invoice = await year.SalesInvoices.AsNoTracking().Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken);
        if (invoice == null) return Invalid(string.Empty, $"Sales invoice {invoiceId} was not found.");
        using var master = _databaseManager.GetMasterContext();
        var party = await master.Parties.AsNoTracking().Include(x => x.City).Include(x => x.State).FirstOrDefaultAsync(x => x.Id == invoice.PartyId, cancellationToken);
        // Products are fetched in one query keyed by id. A line whose product is missing from this
        // dictionary becomes a line error instead of throwing.
        var productIds = invoice.Items.Select(x => x.ProductId).Distinct().ToArray();
        var products = await master.Products.AsNoTracking().Include(x => x.HSN).Where(x => productIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);
        var firm = _firmContext.GetActiveFirm();

        var errors = new List<string>();
        var warnings = new List<string>();
        // Added unconditionally, so every portal result, valid or not, carries at least this
        // warning.
        warnings.Add("Standalone e-Way portal generation is only for supplier GSTINs not enabled for e-Invoicing. If the supplier is e-Invoice enabled, use generate-by-IRN (or include EwbDtls while generating IRN). Portal error 856 blocks standalone B2B generation for such suppliers.");
        ValidatePortalHeader(invoice, firm, party, errors);
        // Transport is validated into the same error list. It returns null when that list already
        // holds any error, including header errors added just above.
        var transport = BuildIrpEwayDetails(invoice, errors, warnings);
        // Types 3 and 4 are always rejected here. Only 1 (Regular) and 2 (Bill-To/Ship-To) can
        // produce a row.
        if (invoice.EwayTransactionType is 3 or 4) errors.Add("Bill-From/Dispatch-From e-Way transactions require a separate Dispatch-From address, which this screen does not capture yet. Use Regular or Bill-To/Ship-To; do not upload an incorrect address.");

        var items = new List<object>();
        var totalTaxable = 0m;
        var totalCgst = 0m;
        var totalSgst = 0m;
        var totalIgst = 0m;
        var mainHsn = string.Empty;
        // Starts at decimal.MinValue so the first priced line always becomes the main HSN, even
        // when its taxable value is zero or negative.
        var bestHsnValue = decimal.MinValue;
        // The exported item numbers are renumbered from 1 in LineNo/Id order, and skipped lines
        // still consume a number. So item numbers in errors and JSON match the invoice's sorted
        // positions, not the stored LineNo.
        var lineNo = 1;
        foreach (var line in invoice.Items.OrderBy(x => x.LineNo).ThenBy(x => x.Id))
        {
            if (!products.TryGetValue(line.ProductId, out var product))
            {
                errors.Add($"Line {lineNo}: product {line.ProductId} was not found.");
                lineNo++;
                continue;
            }
            // The line's own HSN wins over the product master's HSN. It is trimmed so that stray
            // spaces do not fail the 4/6/8-digit check.
            var hsn = (FirstNonEmpty(line.HSNCode, product.HSN?.Code) ?? string.Empty).Trim();
            if (!IsPortalHsn(hsn)) errors.Add($"Line {lineNo} ({product.ItemName}): HSN must contain 4, 6 or 8 digits.");
            if (line.Qty <= 0) errors.Add($"Line {lineNo} ({product.ItemName}): invoiced quantity must be greater than zero.");
            if (line.GSTRate < 0 || line.GSTRate > 100) errors.Add($"Line {lineNo} ({product.ItemName}): GST rate is outside the portal range.");
            // Line Amount is treated as tax-inclusive. For example, Amount 118 with GSTAmount 18
            // gives a taxable value of 100.
            var taxable = Round2(line.Amount - line.GSTAmount);
            if (taxable < 0) errors.Add($"Line {lineNo} ({product.ItemName}): taxable amount cannot be negative.");
            // The rate is split evenly for intra-state supplies. For example, 18% becomes CGST 9
            // and SGST 9, while 5% becomes 2.5 and 2.5 after three-decimal rounding.
            var cgst = invoice.IsInterState ? 0m : Round3(line.GSTRate / 2);
            var sgst = invoice.IsInterState ? 0m : Round3(line.GSTRate / 2);
            var igst = invoice.IsInterState ? Round3(line.GSTRate) : 0m;
            // SGST is taken as the remainder so that the two halves always add back to the line
            // GST. For example, GSTAmount 10.05 gives CGST Round2(5.025) = 5.03 (away from zero)
            // and SGST 5.02.
            var cgstAmount = invoice.IsInterState ? 0m : Round2(line.GSTAmount / 2);
            var sgstAmount = invoice.IsInterState ? 0m : Round2(line.GSTAmount - cgstAmount);
            var igstAmount = invoice.IsInterState ? Round2(line.GSTAmount) : 0m;
            totalTaxable += taxable;
            totalCgst += cgstAmount;
            totalSgst += sgstAmount;
            totalIgst += igstAmount;
            // A strict greater-than means that, on a tie, the earlier line's HSN is kept as
            // mainHsnCode.
            if (taxable > bestHsnValue)
            {
                bestHsnValue = taxable;
                mainHsn = hsn;
            }
            items.Add(new
            {
                itemNo = lineNo,
                productName = PortalText(product.ItemName, 100),
                productDesc = PortalText(product.ItemName, 100),
                hsnCode = hsn,
                quantity = Round3(line.Qty + Math.Max(0, line.FreeQty)),
                qtyUnit = ResolvePortalUqc(product, line.ConversionFactor, warnings),
                taxableAmount = taxable,
                sgstRate = sgst,
                cgstRate = cgst,
                igstRate = igst,
                cessRate = 0m,
                cessNonAdvol = 0m
            });
            lineNo++;
        }
        // Totals are rounded after summation, so per-line two-decimal values accumulate without
        // intermediate rounding drift.
        totalTaxable = Round2(totalTaxable); totalCgst = Round2(totalCgst); totalSgst = Round2(totalSgst); totalIgst = Round2(totalIgst);
        var totalTax = Round2(totalCgst + totalSgst + totalIgst);
        // Allows up to 0.99 of difference between header GST and the sum of line GST. A larger gap
        // means tax sits outside the items.
        if (Math.Abs(invoice.GSTAmount - totalTax) > 0.99m) errors.Add("Invoice GST does not match item GST. GST-bearing freight/levies must be represented by a proper invoice item with HSN/SAC before portal upload.");

        // Whatever the invoice total holds beyond taxable value and tax (round-off, non-GST
        // charges) goes into OthValue. For example, NetTotal 1180.50, taxable 1000 and tax 180
        // give 0.50. The figure may also be negative.
        var otherValue = Round2(invoice.NetTotal - totalTaxable - totalTax);
        var portalTotal = Round2(totalTaxable + totalTax + otherValue);
        if (Math.Abs(portalTotal - invoice.NetTotal) > 2) errors.Add("Taxable value, tax and other charges do not reconcile to total invoice value within the portal's Rs. 2 tolerance.");
        // No JSON is produced while any error exists. The null checks also let the code below
        // dereference firm, party and transport.
        if (errors.Count > 0 || firm == null || party == null || transport == null) return new EWayBillJsonBuildResult(false, null, errors, warnings, invoice.InvoiceNo);

        var supplierState = ParseStateCode(firm.State?.GSTCode);
        var partyState = ParseStateCode(party.State?.GSTCode);
        // Only type 2 can reach this point, because types 3 and 4 were already rejected. For type
        // 2 the destination comes from the invoice's ship-to fields, otherwise from the party
        // master.
        var shipTo = invoice.EwayTransactionType == 2;
        var toAddress = shipTo ? invoice.EwayShipToAddress1 : FirstNonEmpty(party.AddressLine1, party.Address);
        var toLocation = shipTo ? invoice.EwayShipToAddress2 : JoinAddress(party.AddressLine2, party.AddressLine3);
        var toPlace = shipTo ? invoice.EwayShipToPlace : FirstNonEmpty(party.City?.Name, party.State?.Name);
        // The non-null assertions rely on ValidatePortalHeader having required a six-digit ship-to
        // PIN and a 1–99 state code for type 2.
        var toPin = shipTo ? invoice.EwayShipToPincode!.Value : ParsePin(FirstNonEmpty(party.PinCode, party.City?.Pincode));
        var toState = shipTo ? invoice.EwayShipToStateCode!.Value : partyState;
        // A blank party GSTIN is exported as the literal URP. A non-blank GSTIN has already been
        // validated and is normalized to upper case.
        var toGstin = string.IsNullOrWhiteSpace(party.GSTIN) ? "URP" : party.GSTIN.Trim().ToUpperInvariant();

        // Lower-camel keys match the portal bulk schema. The mixed-case TotNonAdvolVal, OthValue
        // and TotInvValue keys are written as named, and ConvertPortalBulkJsonToWhiteBooksDirect
        // looks them up by exactly these spellings.
        var row = new
        {
            userGstin = firm.GSTNo.Trim().ToUpperInvariant(),
            supplyType = "O",
            subSupplyType = ParseSubSupplyType(invoice.EwaySubSupplyType),
            subSupplyDesc = ParseSubSupplyType(invoice.EwaySubSupplyType) == 8 ? PortalText(invoice.EwaySubSupplyDescription, 100) : string.Empty,
            docType = "INV",
            docNo = invoice.InvoiceNo.Trim(),
            docDate = invoice.InvoiceDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            transType = invoice.EwayTransactionType,
            fromGstin = firm.GSTNo.Trim().ToUpperInvariant(),
            fromTrdName = PortalText(firm.Name, 100),
            fromAddr1 = PortalText(FirstNonEmpty(firm.AddressLine1, firm.AddressLine2, firm.AddressLine3), 120),
            fromAddr2 = PortalText(JoinAddress(firm.AddressLine2, firm.AddressLine3), 120),
            fromPlace = PortalText(FirstNonEmpty(firm.City?.Name, firm.State?.Name), 50),
            fromPincode = ParsePin(firm.Pin),
            actualFromStateCode = supplierState,
            fromStateCode = supplierState,
            toGstin = toGstin,
            toTrdName = PortalText(FirstNonEmpty(party.PrintName, party.Name), 100),
            toAddr1 = PortalText(toAddress, 120),
            toAddr2 = PortalText(toLocation, 120),
            toPlace = PortalText(toPlace, 50),
            toPincode = toPin,
            toStateCode = partyState,
            actualToStateCode = toState,
            shipToGSTIN = shipTo ? invoice.EwayShipToGstin!.Trim().ToUpperInvariant() : null!,
            shipToTradeName = shipTo ? PortalText(invoice.EwayShipToTradeName, 100) : null!,
            totalValue = totalTaxable,
            cgstValue = totalCgst,
            sgstValue = totalSgst,
            igstValue = totalIgst,
            cessValue = 0m,
            TotNonAdvolVal = 0m,
            OthValue = otherValue,
            TotInvValue = Round2(invoice.NetTotal),
            transMode = int.Parse(transport.TransMode, CultureInfo.InvariantCulture),
            transDistance = transport.Distance,
            transporterName = PortalText(invoice.EwayTransporterName, 25),
            transporterId = transport.TransId ?? string.Empty,
            transDocNo = transport.TransDocNo ?? string.Empty,
            transDocDt = transport.TransDocDt ?? string.Empty,
            vehicleNo = transport.VehNo ?? string.Empty,
            vehicleType = transport.VehType ?? (transport.TransMode == "1" ? "R" : string.Empty),
            mainHsnCode = mainHsn,
            itemList = items
        };
        // The single row is wrapped in a billLists array. The converter reads index 0 of this
        // array.
        var payload = new
        {
            version = "1.0.0621",
            billLists = new[] { row }
        };
        return new EWayBillJsonBuildResult(true, JsonSerializer.Serialize(payload, JsonOptions), errors, warnings, invoice.InvoiceNo);
    }

    /// <summary>
    /// Runs the full portal build and validation first, then reshapes its JSON. Errors and warnings
    /// from the portal build are carried over unchanged on success.
    /// </summary>
    public async Task<EWayBillJsonBuildResult> BuildWhiteBooksDirectGenerateAsync(int invoiceId, CancellationToken cancellationToken = default)
    {
        var portal = await BuildPortalBulkUploadAsync(invoiceId, cancellationToken).ConfigureAwait(false);
        if (!portal.IsValid || string.IsNullOrWhiteSpace(portal.Json)) return portal;
        string direct;
        try
        {
            direct = ConvertPortalBulkJsonToWhiteBooksDirect(portal.Json);
        }
        catch (Exception ex)
        {
            // A conversion failure replaces the result with one error and no warnings, discarding
            // the portal warnings.
            return Invalid(portal.DocumentNumber, ex.Message);
        }
        return new EWayBillJsonBuildResult(true, direct, portal.Errors, portal.Warnings, portal.DocumentNumber);
    }

    /// <summary>
    /// Static and pure: it works only on the JSON text. Keys are renamed (transType to
    /// transactionType, actual* to act*, TotNonAdvolVal and OthValue to their long names), and
    /// userGstin and mainHsnCode are dropped. Empty strings are supplied for fields the portal row
    /// may omit.
    /// </summary>
    public static string ConvertPortalBulkJsonToWhiteBooksDirect(string portalJson)
    {
        // A missing billLists or a non-object root gives null and the exception below. Malformed
        // JSON throws from Parse. Both reach the caller's catch.
        var bill = (System.Text.Json.Nodes.JsonNode.Parse(portalJson) as JsonObject)?["billLists"]?[0] as JsonObject;
        if (bill == null)
            throw new InvalidDataException("The locally generated e-Way Bill JSON has no bill entry.");

        var direct = new JsonObject();
        // The portal has no EWB-v2 dispatch-from fields. Send empty values rather than silently
        // reusing the supplier, which could create an incorrect three-party Bill-From/Ship-To EWB.
        foreach (var pair in bill) if (pair.Key is not "userGstin" and not "transType" and not "mainHsnCode" and not "actualFromStateCode" and not "actualToStateCode" and not "TotNonAdvolVal" and not "OthValue" and not "itemList") direct[pair.Key] = pair.Value?.DeepClone();
        // DeepClone is required because a JsonNode can have only one parent. The original node
        // stays attached to the parsed portal object.
        direct["transactionType"] = bill["transType"]?.DeepClone();
        direct["actFromStateCode"] = bill["actualFromStateCode"]?.DeepClone();
        direct["actToStateCode"] = bill["actualToStateCode"]?.DeepClone();
        // The cast uses JsonNode's implicit conversion from decimal, so a missing source value is
        // written as 0.
        direct["cessNonAdvolValue"] = bill["TotNonAdvolVal"]?.DeepClone() ?? (System.Text.Json.Nodes.JsonNode)0m;
        direct["otherValue"] = bill["OthValue"]?.DeepClone() ?? (System.Text.Json.Nodes.JsonNode)0m;
        direct["dispatchFromGSTIN"] = string.Empty;
        direct["dispatchFromTradeName"] = string.Empty;
        // The portal row omits these keys for non-ship-to invoices because nulls are not
        // serialized. Filling them here makes them always present, as empty strings.
        direct["shipToGSTIN"] ??= string.Empty;
        direct["shipToTradeName"] ??= string.Empty;

        var items = new JsonArray();
        if (bill["itemList"] is JsonArray portalItems) foreach (var source2 in portalItems.OfType<JsonObject>())
        {
            var item = new JsonObject();
            // Drops itemNo and the per-item cessNonAdvol. All other item fields, including rates
            // and qtyUnit, are copied as they are.
            foreach (var pair in source2) if (pair.Key is not "itemNo" and not "cessNonAdvol") item[pair.Key] = pair.Value?.DeepClone();
            // WhiteBooks expects HSN as an integer; a numeric HSN text is converted, any other value is kept as it is.
            if (item["hsnCode"] is JsonValue hsnCode && hsnCode.TryGetValue<string>(out var hsnText) && long.TryParse(hsnText, out var hsn)) item["hsnCode"] = hsn;
            items.Add(item);
        }
        direct["itemList"] = items;
        return direct.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Appends every header problem to errors and adds nothing when the header passes. It returns
    /// early when the firm or party is missing, so every later check can dereference them.
    /// </summary>
    private static void ValidatePortalHeader(SalesInvoice invoice, MainFirm? firm, Party? party, ICollection<string> errors)
    {
        if (invoice.IsRetailSale) errors.Add("Retail invoices must use the retail/B2C e-Way workflow, not this wholesale export.");
        // The portal's bulk JSON schema caps the outward invoice field at 16 characters.  Fail
        // locally with the exact same limit instead of producing a row that NIC immediately rejects.
        if (string.IsNullOrWhiteSpace(invoice.InvoiceNo) || invoice.InvoiceNo.Trim().Length > 16 || invoice.InvoiceNo.Trim().Any(ch => !char.IsLetterOrDigit(ch) && ch is not '-' and not '/' and not '.')) errors.Add("Portal document number is required, limited to 16 characters, and may contain only letters, digits, '-', '/' and '.'.");
        // The allowed window runs from the document date to 180 days after it. Day 180 passes, day
        // 181 fails, and any date after today fails.
        if (invoice.InvoiceDate.Date > DateTime.Today) errors.Add("Future-dated documents cannot be used for e-Way Bill generation.");
        if (DateTime.Today > invoice.InvoiceDate.Date.AddDays(180)) errors.Add("The e-Way portal blocks generation more than 180 days after the document date.");
        if (invoice.Items.Count == 0) errors.Add("At least one invoice item is required.");
        // The portal builder separately rejects 3 and 4, so this range check only catches values
        // outside 1–4.
        if (invoice.EwayTransactionType is < 1 or > 4) errors.Add("e-Way transaction type must be 1, 2, 3 or 4.");
        if (ParseSubSupplyType(invoice.EwaySubSupplyType) == 8 && string.IsNullOrWhiteSpace(invoice.EwaySubSupplyDescription)) errors.Add("Sub-supply description is required when sub-supply type is Others (8).");
        // Both of these block a second issuance: an e-Way Bill already recorded, or an IRN that
        // routes the invoice to BuildGenerateByIrnAsync instead.
        if (!string.IsNullOrWhiteSpace(invoice.EwayBillNo)) errors.Add($"e-Way Bill {invoice.EwayBillNo} is already recorded for this invoice.");
        if (!string.IsNullOrWhiteSpace(invoice.Irn)) errors.Add("This invoice already has an IRN. Use 'Generate e-Way Bill' (generate by IRN), because suppliers enabled for e-Invoicing are blocked from standalone B2B e-Way generation.");
        if (firm == null)
        {
            errors.Add("Active firm is not configured.");
            return;
        }

        if (!GstIdentityValidator.IsValidGstin(firm.GSTNo)) errors.Add("Active firm's GSTIN is missing or invalid.");
        if (string.IsNullOrWhiteSpace(FirstNonEmpty(firm.AddressLine1, firm.AddressLine2, firm.AddressLine3))) errors.Add("Active firm's address is required.");
        if (ParsePin(firm.Pin) == 0) errors.Add("Active firm's six-digit PIN code is required.");
        var supplierState = ParseStateCode(firm.State?.GSTCode);
        if (supplierState == 0) errors.Add("Active firm's GST state code is required.");
        else if (GstIdentityValidator.IsValidGstin(firm.GSTNo) && int.Parse(firm.GSTNo![..2], CultureInfo.InvariantCulture) != supplierState) errors.Add("Active firm's GSTIN state prefix does not match the selected firm state.");

        if (party == null)
        {
            errors.Add("Invoice party was not found.");
            return;
        }

        // A blank GSTIN is allowed and means an unregistered party, which is exported as URP. A
        // non-blank GSTIN must be valid.
        if (!string.IsNullOrWhiteSpace(party.GSTIN) && !GstIdentityValidator.IsValidGstin(party.GSTIN)) errors.Add("Party GSTIN is invalid; leave it blank only for an unregistered party (URP).");
        var partyState = ParseStateCode(party.State?.GSTCode);
        if (partyState == 0) errors.Add("Party GST state code is required.");
        else if (GstIdentityValidator.IsValidGstin(party.GSTIN) && int.Parse(party.GSTIN![..2], CultureInfo.InvariantCulture) != partyState) errors.Add("Party GSTIN state prefix does not match the selected party state.");
        if (string.IsNullOrWhiteSpace(FirstNonEmpty(party.AddressLine1, party.Address))) errors.Add("Party address is required.");
        if (ParsePin(FirstNonEmpty(party.PinCode, party.City?.Pincode)) == 0) errors.Add("Party six-digit PIN code is required.");

        // These checks run for types 2 and 4, although the portal builder only exports type 2.
        if (invoice.EwayTransactionType is 2 or 4)
        {
            if (!GstIdentityValidator.IsValidGstin(invoice.EwayShipToGstin)) errors.Add("A valid Ship-To GSTIN is mandatory for Bill-To/Ship-To transactions under the current e-Way schema.");
            if (string.IsNullOrWhiteSpace(invoice.EwayShipToTradeName)) errors.Add("Ship-To trade name is mandatory for Bill-To/Ship-To transactions.");
            // Compared case-insensitively, so lower-case input that equals the supplier or Bill-To
            // GSTIN is still caught.
            if (GstIdentityValidator.IsValidGstin(invoice.EwayShipToGstin) &&
                (string.Equals(invoice.EwayShipToGstin, party.GSTIN, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(invoice.EwayShipToGstin, firm.GSTNo, StringComparison.OrdinalIgnoreCase)))
                errors.Add("Bill-To/Ship-To now requires three different parties; Ship-To GSTIN cannot equal the supplier or Bill-To GSTIN.");
            if (string.IsNullOrWhiteSpace(invoice.EwayShipToAddress1)) errors.Add("Ship-To address is required.");
            // A null PIN matches "not >= 100000" and is reported, as is anything outside six
            // digits.
            if (invoice.EwayShipToPincode is not >= 100000 or > 999999) errors.Add("Ship-To six-digit PIN code is required.");
            if (invoice.EwayShipToStateCode is not >= 1 or > 99) errors.Add("Ship-To state code is required.");
            if (GstIdentityValidator.IsValidGstin(invoice.EwayShipToGstin) && invoice.EwayShipToStateCode.HasValue && int.Parse(invoice.EwayShipToGstin![..2], CultureInfo.InvariantCulture) != invoice.EwayShipToStateCode.Value)
                errors.Add("Ship-To GSTIN state prefix does not match the Ship-To state code.");
        }

        // Only checked when both states are known. For example, supplier 27 and party 27 with
        // IsInterState true is rejected, because the CGST/SGST versus IGST split would be wrong.
        if (supplierState > 0 && partyState > 0 && invoice.IsInterState != (supplierState != partyState)) errors.Add("Invoice inter-state flag does not match the supplier and Bill-To GST states; GST components would be rejected by the portal.");
    }

    /// <summary>
    /// Builds the generate-by-IRN request body for an invoice that already
    /// has an IRN. transDocDt is written as dd/MM/yyyy.</summary>
    public async Task<EWayBillJsonBuildResult> BuildGenerateByIrnAsync(int invoiceId, CancellationToken cancellationToken = default)
    {
        using var year = _databaseManager.GetActiveYearContext();
        var invoice = await year.SalesInvoices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken);
        if (invoice == null) return Invalid(string.Empty, $"Sales invoice {invoiceId} was not found.");

        var errors = new List<string>();
        var warnings = new List<string>();
        if (string.IsNullOrWhiteSpace(invoice.Irn)) errors.Add("IRN is required. Generate/import the e-Invoice response before generating e-Way Bill later.");
        if (!string.IsNullOrWhiteSpace(invoice.EwayBillNo)) errors.Add($"E-Way Bill {invoice.EwayBillNo} is already recorded for this invoice.");
        if (invoice.InvoiceDate.Date > DateTime.Today) errors.Add("Future-dated documents cannot be used for e-Way Bill generation.");
        if (DateTime.Today > invoice.InvoiceDate.Date.AddDays(180)) errors.Add("E-Way Bill generation is blocked because the document is older than 180 days.");
        // Returns null whenever the error list is non-empty, including the IRN and date errors
        // added above.
        var transport = BuildIrpEwayDetails(invoice, errors, warnings);
        if (errors.Count > 0 || transport == null) return new EWayBillJsonBuildResult(false, null, errors, warnings, invoice.InvoiceNo);
        var request = new
        {
            Irn = invoice.Irn!.Trim(),
            transport.TransId,
            transport.TransName,
            transport.Distance,
            transport.TransDocNo,
            transport.TransDocDt,
            transport.VehNo,
            transport.VehType,
            transport.TransMode
        };
        if (errors.Count > 0) return new EWayBillJsonBuildResult(false, null, errors, warnings, invoice.InvoiceNo);
        return new EWayBillJsonBuildResult(true, JsonSerializer.Serialize(request, JsonOptions), errors, warnings, invoice.InvoiceNo);
    }


    /// <summary>
    /// Shared by the portal and IRN builders. It appends to the caller's error list and returns
    /// null if that list holds any error, even ones added before this call. Identifiers and vehicle
    /// numbers are upper-cased, and the vehicle number is stripped to letters and digits.
    /// </summary>
    public static IrpEwayDetails? BuildIrpEwayDetails(SalesInvoice invoice, ICollection<string> errors, ICollection<string>? warnings = null)
    {
        // An absent or unrecognized mode becomes "1" (road), so the mode-specific rules below
        // always see one of "1" to "4".
        var mode = NormalizeMode(invoice.EwayTransportMode); var transporter = NormalizeText(invoice.EwayTransporterId); var vehicle = NormalizeVehicle(invoice.EwayVehicleNo); var documentNo = NormalizeText(invoice.EwayTransportDocumentNo);
        // Mode 4 forces vehicle type O. Otherwise O is kept only when explicitly entered, and any
        // other value becomes R.
        var vehicleType = mode == "4" ? "O" : string.Equals(invoice.EwayVehicleType, "O", StringComparison.OrdinalIgnoreCase) ? "O" : "R";
        // A null distance matches neither bound and passes.
        if (invoice.EwayDistanceKm is < 0 or > 4000) errors.Add("E-Way transport distance must be between 0 and 4000 km.");
        if (transporter != null && !GstIdentityValidator.IsValidGstin(transporter) && !LooksLikeTransin(transporter)) errors.Add("Transporter GSTIN/TRANSIN must be a valid 15-character identifier.");
        // NIC Part-A supports an empty vehicle number for road movement only when the transporter ID is
        // present. Require at least one carrier identifier rather than submitting an empty road schema.
        if (mode == "1" && vehicle == null && transporter == null) errors.Add("Road transport requires a vehicle number or a transporter GSTIN/TRANSIN for a Part-A slip.");
        // The rule applies to rail, air and ship: none of them can rely on a vehicle number alone.
        if (mode is "2" or "3" or "4" && documentNo == null) errors.Add("Rail, air and ship transport require the transport document number.");

        // The first character is safe to read because NormalizeText returns null for blank input.
        // For example, "F12345" passes and "X12345" fails.
        if (mode == "2" && documentNo != null && documentNo[0] is not ('P' or 'F' or 'L'))
            errors.Add("Railway RR number must start with P (PMS), F (FOIS) or L (leased wagon) under the current NIC validation.");
        if (mode == "4")
        {
            if (vehicle == null) errors.Add("Ship/Road-cum-Ship mode requires the vehicle number under the current NIC validation.");
        }
        // The date check compares calendar dates only, so a transport document dated the same day
        // as the invoice passes.
        if (documentNo != null && invoice.EwayTransportDocumentDate == null) errors.Add("Transport document date is required when a transport document number is entered.");
        if (invoice.EwayTransportDocumentDate is { } docDate && docDate.Date < invoice.InvoiceDate.Date) errors.Add("Transport document date cannot be before the invoice date.");

        if (vehicle != null && !LooksLikeVehicleNumber(vehicle)) errors.Add("Vehicle number must be 7-15 letters/digits after removing spaces and hyphens.");
        // Only a warning: the Part-A data is still accepted.
        if (transporter != null && vehicle == null && (documentNo != null || mode != "1")) warnings?.Add("Part-A slip normally carries only transporter ID; vehicle/transport document details can be added later through Part-B.");
        if (errors.Count > 0) return null;

        var transId = transporter;
        var transName = NormalizeText(invoice.EwayTransporterName);
        var distance = invoice.EwayDistanceKm;
        var transDocNo = documentNo;
        var transDocDt = invoice.EwayTransportDocumentDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        var vehNo = vehicle;
        // The vehicle type is sent only alongside a vehicle number.
        var vehType = vehicle == null ? null : vehicleType;
        return new IrpEwayDetails(transId, transName, distance, transDocNo, transDocDt, vehNo, vehType, mode);
    }

    /// <summary>
    /// Returns null both for transaction types without a separate ship-to and when validation
    /// fails, so callers must inspect errors to tell the two apart. Like BuildIrpEwayDetails, it
    /// treats any error already in the list as failure.
    /// </summary>
    public static object? BuildIrpShipDetails(SalesInvoice invoice, ICollection<string> errors)
    {
        if (invoice.EwayTransactionType is not 2 and not 4) return null;
        // The transport API still uses the literal URP value for an unregistered ship-to party.
        if (!GstIdentityValidator.IsValidGstinOrUrp(invoice.EwayShipToGstin)) errors.Add("Ship-To GSTIN is mandatory for Bill-To/Ship-To transactions; enter a valid GSTIN or URP for an unregistered ship-to party.");
        if (string.IsNullOrWhiteSpace(invoice.EwayShipToAddress1)) errors.Add("Ship-To address is required for Bill-To/Ship-To transactions.");
        if (invoice.EwayShipToPincode is not >= 100000 or > 999999) errors.Add("Ship-To six-digit PIN code is required.");
        if (invoice.EwayShipToStateCode is not >= 1 or > 99) errors.Add("Ship-To GST state code is required.");
        if (errors.Count > 0) return null;
        return new
        {
            Gstin = invoice.EwayShipToGstin!.Trim().ToUpperInvariant(),
            LglNm = Limit(invoice.EwayShipToTradeName, 100),
            TrdNm = Limit(invoice.EwayShipToTradeName, 100),
            Addr1 = Limit(invoice.EwayShipToAddress1, 100),
            Addr2 = Limit(invoice.EwayShipToAddress2, 100),
            Loc = Limit(invoice.EwayShipToPlace, 50),
            Pin = invoice.EwayShipToPincode,
            Stcd = invoice.EwayShipToStateCode.Value.ToString("00", CultureInfo.InvariantCulture)
        };
    }
    /// <summary>
    /// Trims and accepts only "1" to "4". Null, blank or anything else defaults to "1".
    /// </summary>
    private static string NormalizeMode(string? value) => value?.Trim() is "1" or "2" or "3" or "4" ? value.Trim() : "1";
    /// <summary>
    /// Values outside 1–12, or non-numeric values, fall back to 1.
    /// </summary>
    private static int ParseSubSupplyType(string? value) => int.TryParse(value?.Trim(), out var type) && type is >= 1 and <= 12 ? type : 1;
    /// <summary>
    /// Returns 0 for missing or out-of-range codes. Callers treat 0 as "not configured".
    /// </summary>
    private static int ParseStateCode(string? value) => int.TryParse(value?.Trim(), out var code) && code is >= 1 and <= 99 ? code : 0;
    /// <summary>
    /// The PIN must be exactly six characters after trimming and parse as an integer. For example,
    /// "560001" gives 560001, while "5600" or "56 001" gives 0, meaning missing.
    /// </summary>
    private static int ParsePin(string? value) => value?.Trim() is { Length: 6 } pin && int.TryParse(pin, out var numeric) ? numeric : 0;
    /// <summary>
    /// The HSN must be four, six or eight characters long and made only of digits. Length alone is
    /// not enough: "12A4" fails.
    /// </summary>
    private static bool IsPortalHsn(string value) => value.Length is 4 or 6 or 8 && value.All(char.IsDigit);

    /// <summary>
    /// Picks the unit label that matches the batch's conversion factor, then maps it to a fixed
    /// portal unit code. Any unmapped label becomes OTH, with a warning.
    /// </summary>
    private static string ResolvePortalUqc(Product product, decimal conversionFactor, ICollection<string> warnings)
    {
        // Each batch stores the quantity conversion applied when it was purchased/stocked.  A
        // carton-purchased item uses e.g. 1 strip = 1/24 CTN, while a tablet batch uses 1 TAB =
        // 1/108 CTN.  Export the UQC whose configured conversion actually matches that batch,
        // not simply the product's current primary unit label.
        var factor = ProductUnitConversionService.NormalizeFactor(conversionFactor);
        var selectedUnit = product.PrimaryUnit;
        // The tolerance absorbs the decimal error of a stored reciprocal. For example,
        // SecondaryConversion 24 matches a factor of about 0.041667 (1/24). The sub-secondary unit
        // is matched against the conversion value itself, not its reciprocal.
        if (product.SecondaryConversion > 1 && Math.Abs(factor - (1m / product.SecondaryConversion)) < .000001m)
            selectedUnit = product.SecondaryUnit;
        else if (product.SubSecondaryConversion > 1 && Math.Abs(factor - product.SubSecondaryConversion) < .000001m)
            selectedUnit = product.SubSecondaryUnit;
        // Normalized to upper case so that "Box", "box" and "BOX" map the same way. A null unit
        // becomes empty and falls through to OTH.
        var unit = (selectedUnit ?? string.Empty).Trim().ToUpperInvariant();
        // NIC's portal accepts fixed UQC lookup values, not free text.  CTN and similar cartons
        // must be submitted as CTN; TABLETS/TAB as TBS.  Treating unknown values as OTH remains
        // only for genuinely unmapped local units and is reported to the user.
        var uqc = unit switch
        {
            "BAG" or "BAGS" => "BAG",
            "BALE" => "BAL",
            "BUNDLE" or "BUNDLES" => "BDL",
            "BOX" => "BOX",
            "BTL" or "BOTTLE" => "BTL",
            "CAN" or "CANS" => "CAN",
            "CTN" or "CARTON" => "CTN",
            "DOZ" or "DOZEN" => "DOZ",
            "DRUM" or "DRUMS" => "DRM",
            "GRAM" or "GRAMS" or "GM" => "GMS",
            "KGS" or "KG" or "KILOGRAM" => "KGS",
            "KLR" or "KILOLITRE" => "KLR",
            "LTR" or "LITRE" or "LITER" => "LTR",
            "ML" or "MILLILITRE" => "MLT",
            "METERS" or "METER" => "MTR",
            "NOS" or "NUMBER" or "NUMBERS" => "NOS",
            "PAC" or "PACK" or "PACKET" => "PAC",
            "PRS" or "PAIR" => "PRS",
            "PCS" or "PIECES" or "PIECE" => "PCS",
            "QTL" or "QUINTAL" => "QTL",
            "ROL" or "ROLL" => "ROL",
            "SET" => "SET",
            "TBS" or "TABLET" or "TABLETS" => "TBS",
            "TON" or "TONNES" or "TONNE" => "TON",
            "TUB" or "TUBE" => "TUB",
            "UNT" or "UNIT" => "UNT",
            _ => "OTH"
        };
        // The message shows the original label, or "(blank)" when the selected unit is null.
        if (uqc == "OTH") warnings.Add($"Unit '{selectedUnit ?? "(blank)"}' is exported as portal UQC OTH.");
        return uqc;
    }
    /// <summary>
    /// Returns null for blank input, so the field can be omitted by JsonOptions. Each character
    /// outside letters, digits and a small punctuation set becomes a space, runs of spaces
    /// collapse, and the result is truncated. For example, "A&amp;B (Pvt) Ltd." becomes "A&amp;B
    /// Pvt Ltd.".
    /// </summary>
    private static string? PortalText(string? value, int length)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = new string(value.Trim().Select(ch => char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '.' or ',' or '/' or '#' or '@' or '&' ? ch : ' ').ToArray());
        text = string.Join(' ', text.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        return text.Length <= length ? text : text[..length];
    }
    /// <summary>
    /// Skips blank parts, trims the rest and joins them with ", ". For example, ("Floor 2", null, "
    /// Main Rd ") gives "Floor 2, Main Rd". It returns null when every part is blank.
    /// </summary>
    private static string? JoinAddress(params string?[] values)
    {
        var joined = string.Join(", ", values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
        return string.IsNullOrWhiteSpace(joined) ? null : joined;
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or null when all are blank. This gives address
    /// and name fallbacks their order of preference.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        var match = values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        return match?.Trim();
    }

    /// <summary>
    /// Keeps only letters and digits in upper case. For example, "ka-01 ab 1234" becomes
    /// "KA01AB1234", which is then length-checked by LooksLikeVehicleNumber.
    /// </summary>
    private static string? NormalizeVehicle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return new string(value.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    }
    private static string? NormalizeText(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
    private static bool LooksLikeVehicleNumber(string value) => value.Length is >= 7 and <= 15 && value.All(char.IsLetterOrDigit);
    /// <summary>
    /// Only a shape check, 15 letters or digits, used when the transporter ID is not a valid GSTIN.
    /// </summary>
    private static bool LooksLikeTransin(string value) => value.Length == 15 && value.All(char.IsLetterOrDigit);
    /// <summary>
    /// Truncates without replacing characters, unlike PortalText. It is used for the ship-to block
    /// of the transport API.
    /// </summary>
    private static string? Limit(string? value, int length) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().Length <= length ? value.Trim() : value.Trim()[..length];
    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    private static decimal Round3(decimal value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Used for failures detected before validation lists exist or during conversion, so the result
    /// carries no warnings.
    /// </summary>
    private static EWayBillJsonBuildResult Invalid(string number, params string[] errors) => new(false, null, errors, Array.Empty<string>(), number);
}
