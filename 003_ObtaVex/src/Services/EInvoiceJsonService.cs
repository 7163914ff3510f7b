/*
 * Builds the IRP e-invoice JSON for one sales invoice. BuildSalesInvoiceAsync loads the invoice
 * and its items from the active-year context, then the party and products from the master context.
 * It collects every problem into a hard-error list instead of stopping at the first one.
 * ValidateHeader checks the header, firm and party, the item loop converts each line and sums the
 * tax totals, and the totals are then reconciled against the invoice net. The document is
 * serialized only when no hard error remains, including any added by the EWayBillJsonService
 * helpers, and warnings such as unmapped units are returned alongside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed class EInvoiceJsonService
{
    /// <summary>
    /// Null properties are left out of the output, so optional fields built as null (free quantity,
    /// discounts, e-way details) do not appear in the JSON at all.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        , WriteIndented = true
    };

    private readonly IDatabaseManager _databaseManager;
    private readonly IFirmContextService _firmContext;
    /// <summary>
    /// When true, invoices dated more than 29 days before today are rejected; it is false unless
    /// the caller passes it.
    /// </summary>
    private readonly bool _enforceThirtyDayReportingLimit;

    public EInvoiceJsonService(IDatabaseManager databaseManager, IFirmContextService firmContext
        , bool enforceThirtyDayReportingLimit = false)
    {
        _databaseManager = databaseManager;
        _firmContext = firmContext;
        _enforceThirtyDayReportingLimit = enforceThirtyDayReportingLimit;
    }

    /// <summary>
    /// Returns a result whose success flag is false and JSON null whenever any hard error was
    /// found; on success the error list is empty and the indented JSON is included.
    /// </summary>
    public async Task<EInvoiceJsonBuildResult> BuildSalesInvoiceAsync(int invoiceId, CancellationToken cancellationToken = default)
    {
        using var year = _databaseManager.GetActiveYearContext();
        var invoice = await year.SalesInvoices.AsNoTracking()
            .Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken);
        if (invoice == null)
        {
            // No invoice number is known here, so the result carries an empty number.
            return Invalid(string.Empty, $"Sales invoice {invoiceId} was not found.");
        }

        using var master = _databaseManager.GetMasterContext();
        var party = await master.Parties.AsNoTracking()
            .Include(x => x.City).Include(x => x.State)
            .FirstOrDefaultAsync(x => x.Id == invoice.PartyId, cancellationToken);
        // Products for all lines are loaded in one query and keyed by id for lookup in the item
        // loop; a product used on several lines is fetched once.
        var productIds = invoice.Items.Select(x => x.ProductId).Distinct().ToArray();
        var products = await master.Products.AsNoTracking().Include(x => x.HSN)
            .Where(x => productIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);

        var firm = _firmContext.GetActiveFirm();
        var hardErrors = new List<string>();
        var warnings = new List<string>();
        // Header errors are collected first but do not stop item processing, so one call reports
        // header and line problems together.
        ValidateHeader(invoice, firm, party, hardErrors);
        // Example: an invoice dated day 1 has a cutoff of day 30, so it is accepted through day 30
        // and blocked from day 31.
        if (_enforceThirtyDayReportingLimit && DateTime.Today > invoice.InvoiceDate.Date.AddDays(29))
        {
            hardErrors.Add("IRP reporting is blocked because the invoice is outside the configured 30-day reporting window.");
        }

        var itemList = new List<object>();
        decimal taxable = 0m, cgst = 0m, sgst = 0m, igst = 0m, gross = 0m;
        var lineNo = 1;
        // Lines are emitted in LineNo order, with Id breaking ties, and numbered from 1 by the
        // lineNo counter rather than by the stored LineNo.
        foreach (var item in invoice.Items.OrderBy(x => x.LineNo).ThenBy(x => x.Id))
        {
            if (!products.TryGetValue(item.ProductId, out var product))
            {
                hardErrors.Add($"Line {lineNo}: product {item.ProductId} was not found.");
                // The counter still advances, so later error messages and serial numbers keep
                // matching each line's position.
                lineNo++;
                continue;
            }

            var hsn = FirstNonEmpty(item.HSNCode, product.HSN?.Code);
            if (string.IsNullOrWhiteSpace(hsn))
            {
                hardErrors.Add($"Line {lineNo} ({product.ItemName}): HSN code is required.");
            }

            if (item.Qty <= 0)
            {
                hardErrors.Add($"Line {lineNo} ({product.ItemName}): invoiced quantity must be greater than zero.");
            }

            // Amount is treated as tax-inclusive: the assessable value is Amount less GSTAmount,
            // while TotAmt uses Qty times Rate.
            var lineTaxable = Round2(item.Amount - item.GSTAmount);
            var lineGross = Round2(item.Qty * item.Rate);
            // Intra-state tax is split with CGST rounded first and SGST taking what is left.
            // Example: GSTAmount 10.01 gives CGST Round2(5.005) = 5.01 and SGST 5.00.
            var lineCgst = invoice.IsInterState ? 0m : Round2(item.GSTAmount / 2m);
            var lineSgst = invoice.IsInterState ? 0m : Round2(item.GSTAmount - lineCgst);
            var lineIgst = invoice.IsInterState ? Round2(item.GSTAmount) : 0m;
            var uqc = ResolveUqc(product, item.ConversionFactor, warnings);

            taxable += lineTaxable;
            cgst += lineCgst;
            sgst += lineSgst;
            igst += lineIgst;
            // Gross accumulates the tax-inclusive line amounts, which the footer reconciliation
            // compares with the invoice net.
            gross += Round2(item.Amount);

            itemList.Add(new
            {
                SlNo = lineNo.ToString(CultureInfo.InvariantCulture),
                PrdDesc = Limit(product.ItemName, 300),
                IsServc = "N",
                HsnCd = hsn,
                Qty = Round3(item.Qty),
                FreeQty = item.FreeQty > 0 ? Round3(item.FreeQty) : (decimal?)null,
                Unit = uqc,
                UnitPrice = Round2(item.Rate),
                TotAmt = lineGross,
                Discount = item.Discount > 0 ? Round2(item.Discount) : (decimal?)null,
                AssAmt = lineTaxable,
                GstRt = Round2(item.GSTRate),
                IgstAmt = lineIgst,
                CgstAmt = lineCgst,
                SgstAmt = lineSgst,
                TotItemVal = Round2(item.Amount)
            });
            lineNo++;
        }

        // Totals are rounded again after summation so the exported header values carry two
        // decimals.
        taxable = Round2(taxable);
        gross = Round2(gross);
        cgst = Round2(cgst);
        sgst = Round2(sgst);
        igst = Round2(igst);

        var roundOff = Round2(invoice.RoundingAmount);
        // A negative footer discount is treated as zero.
        var invoiceDiscount = Round2(Math.Max(0m, invoice.FooterDiscount));
        // Whatever the net total holds beyond item amounts, footer discount and rounding is
        // exported as other charges. Example: net 1000.00, item amounts 980.00, discount 10.00 and
        // round-off 0.20 give 1000 - 980 + 10 - 0.20 = 29.80.
        var otherCharges = Round2(invoice.NetTotal - gross + invoiceDiscount - roundOff);
        var itemTax = Round2(cgst + sgst + igst);
        // Other charges carry no tax breakdown, so header GST that differs from the item-level tax
        // by more than 0.99 cannot be exported and blocks the build.
        if (Math.Abs(invoice.GSTAmount - itemTax) > 0.99m)
        {
            hardErrors.Add("GST-bearing freight/levies are not safely representable as invoice-level other charges. Add the taxable charge as an invoice item with its SAC/HSN before IRP submission.");
        }

        // A negative value means discounts and rounding exceed what the net total can explain,
        // which the charge field cannot express.
        if (otherCharges < 0)
        {
            hardErrors.Add($"Invoice value does not reconcile for IRP JSON: calculated other charges are {otherCharges:N2}. Review discounts, levies and rounding.");
        }

        // The net is rebuilt from the rounded exported parts and must land within 0.99 of the
        // stored net total.
        var rebuiltNet = gross - invoiceDiscount + otherCharges + roundOff;
        if (Math.Abs(rebuiltNet - invoice.NetTotal) > 0.99m)
        {
            hardErrors.Add("Invoice taxable value, tax, charges and rounding do not reconcile to the invoice net total.");
        }

        // Returning here also guarantees that firm and party are non-null below, because
        // ValidateHeader adds an error whenever either is missing.
        if (hardErrors.Count > 0)
        {
            return new EInvoiceJsonBuildResult(false, null, hardErrors, warnings, invoice.InvoiceNo);
        }

        // State codes are two-digit strings; the buyer's code is used for both place of supply and
        // state.
        var sellerState = NormalizeStateCode(firm.State?.GSTCode);
        var buyerState = NormalizeStateCode(party!.State?.GSTCode);
        // The anonymous object's property names become the JSON field names, so renaming any of
        // them changes the exported schema.
        var document = new
        {
            Version = "1.1",
            TranDtls = new { TaxSch = "GST", SupTyp = "B2B", RegRev = "N", EcmGstin = "N" },
            DocDtls = new { Typ = "INV", No = invoice.InvoiceNo, Dt = invoice.InvoiceDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) },
            SellerDtls = new
            {
                Gstin = firm.GSTNo.Trim().ToUpperInvariant(),
                LglNm = Limit(firm.Name, 100),
                TrdNm = Limit(firm.Name, 100),
                Addr1 = Limit(FirstNonEmpty(firm.AddressLine1, firm.AddressLine2, firm.AddressLine3), 100),
                Addr2 = Limit(JoinAddress(firm.AddressLine2, firm.AddressLine3), 100),
                Loc = Limit(FirstNonEmpty(firm.City?.Name, firm.State?.Name), 50),
                Pin = ParsePin(firm.Pin),
                Stcd = sellerState,
                Ph = NormalizePhone(firm.Mobile),
                Em = NormalizeEmail(firm.Email)
            },
            BuyerDtls = new
            {
                Gstin = party.GSTIN.Trim().ToUpperInvariant(),
                LglNm = Limit(party.Name, 100),
                TrdNm = Limit(FirstNonEmpty(party.PrintName, party.Name), 100),
                Pos = buyerState,
                Addr1 = Limit(FirstNonEmpty(party.AddressLine1, party.Address), 100),
                Addr2 = Limit(JoinAddress(party.AddressLine2, party.AddressLine3), 100),
                Loc = Limit(FirstNonEmpty(party.City?.Name, party.State?.Name), 50),
                Pin = ParsePin(FirstNonEmpty(party.PinCode, party.City?.Pincode)),
                Stcd = buyerState,
                Ph = NormalizePhone(FirstNonEmpty(party.Mobile, party.Phone, party.Phone1)),
                Em = NormalizeEmail(party.Email)
            },
            ShipDtls = EWayBillJsonService.BuildIrpShipDetails(invoice, hardErrors),
            ItemList = itemList,
            ValDtls = new
            {
                AssVal = taxable,
                CgstVal = cgst,
                SgstVal = sgst,
                IgstVal = igst,
                CesVal = 0m,
                StCesVal = 0m,
                Discount = invoiceDiscount > 0 ? invoiceDiscount : (decimal?)null,
                OthChrg = otherCharges,
                RndOffAmt = roundOff,
                TotInvVal = Round2(invoice.NetTotal)
            },
            EwbDtls = string.Equals(invoice.EwayBillStatus, "Pending", StringComparison.OrdinalIgnoreCase)
                ? EWayBillJsonService.BuildIrpEwayDetails(invoice, hardErrors, warnings)
                : null
        };

        // The ship and e-way helpers receive hardErrors and may add to it, so the list is checked
        // again before serializing.
        if (hardErrors.Count > 0)
        {
            return new EInvoiceJsonBuildResult(false, null, hardErrors, warnings, invoice.InvoiceNo);
        }

        return new EInvoiceJsonBuildResult(true, JsonSerializer.Serialize(document, JsonOptions),
            hardErrors, warnings, invoice.InvoiceNo);
    }

    /// <summary>
    /// Appends every header, firm and party problem to errors. It returns early when firm or party
    /// is null because the remaining checks read their fields; checks placed before each return
    /// still run, so firm problems are reported even when the party is missing.
    /// </summary>
    private static void ValidateHeader(SalesInvoice invoice, MainFirm? firm, Party? party, ICollection<string> errors)
    {
        if (invoice.IsRetailSale)
        {
            errors.Add("Retail/B2C invoices are not eligible for IRP generation.");
        }

        // The length limit is checked on the untrimmed number, and a whitespace-only number fails
        // here, which keeps number[0] below from indexing an empty string.
        if (string.IsNullOrWhiteSpace(invoice.InvoiceNo) || invoice.InvoiceNo.Length > 16)
        {
            errors.Add("IRP document number is required and cannot exceed 16 characters.");
        }
        else
        {
            var number = invoice.InvoiceNo.Trim();
            // Example: "INV/24-1" passes, while "0123", "/A1" and "A 1" are rejected.
            if (number[0] is '-' or '/' or '0' ||
                number.Any(ch => !char.IsLetterOrDigit(ch) && ch is not ('-' or '/')))
            {
                errors.Add("IRP document number may contain only letters, digits, '-' and '/', and cannot start with 0, '-' or '/'.");
            }
        }

        if (invoice.InvoiceDate.Date > DateTime.Today)
        {
            errors.Add("Future-dated invoices cannot be submitted to IRP.");
        }

        if (invoice.Items.Count == 0)
        {
            errors.Add("At least one invoice item is required.");
        }

        if (firm == null)
        {
            errors.Add("Active firm is not configured.");
            return;
        }

        if (!GstIdentityValidator.IsValidGstin(firm.GSTNo))
        {
            errors.Add("Active firm's GSTIN is missing or invalid.");
        }

        if (string.IsNullOrWhiteSpace(FirstNonEmpty(firm.AddressLine1, firm.AddressLine2, firm.AddressLine3)))
        {
            errors.Add("Active firm's address is required.");
        }

        if (ParsePin(firm.Pin) == 0)
        {
            errors.Add("Active firm's six-digit PIN code is required.");
        }

        if (string.IsNullOrWhiteSpace(NormalizeStateCode(firm.State?.GSTCode)))
        {
            errors.Add("Active firm's GST state code is required.");
        }

        if (party == null)
        {
            errors.Add("Invoice party was not found.");
            return;
        }

        // The same-GSTIN comparison runs only for a valid party GSTIN and ignores case and
        // surrounding spaces.
        if (!GstIdentityValidator.IsValidGstin(party.GSTIN))
        {
            errors.Add("Party GSTIN is missing or invalid; B2C invoices must not be submitted to IRP.");
        }
        else if (string.Equals(firm.GSTNo?.Trim(), party.GSTIN?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            errors.Add("Supplier and recipient GSTIN cannot be the same.");
        }

        if (string.IsNullOrWhiteSpace(FirstNonEmpty(party.AddressLine1, party.Address)))
        {
            errors.Add("Party address is required.");
        }

        if (ParsePin(FirstNonEmpty(party.PinCode, party.City?.Pincode)) == 0)
        {
            errors.Add("Party six-digit PIN code is required.");
        }

        if (string.IsNullOrWhiteSpace(NormalizeStateCode(party.State?.GSTCode)))
        {
            errors.Add("Party GST state code is required.");
        }
    }

    /// <summary>
    /// Builds a failed result with no JSON and no warnings.
    /// </summary>
    private static EInvoiceJsonBuildResult Invalid(string number, params string[] errors)
    {
        return new EInvoiceJsonBuildResult(false, null, errors, Array.Empty<string>(), number);
    }

    /// <summary>
    /// Picks the unit that matches the line's conversion factor and maps it to a UQC code. A factor
    /// within 0.000001 of 1 / SecondaryConversion selects the secondary unit (SecondaryConversion
    /// 12 matches factor 0.083333), a factor matching SubSecondaryConversion selects the
    /// sub-secondary unit, and otherwise the primary unit is used.
    /// </summary>
    private static string ResolveUqc(Product product, decimal conversionFactor, ICollection<string> warnings)
    {
        var factor = ProductUnitConversionService.NormalizeFactor(conversionFactor);
        var unit = product.PrimaryUnit;
        if (product.SecondaryConversion > 1 && Math.Abs(factor - 1m / product.SecondaryConversion) < 0.000001m)
        {
            unit = product.SecondaryUnit;
        }
        else if (product.SubSecondaryConversion > 1 && Math.Abs(factor - product.SubSecondaryConversion) < 0.000001m)
        {
            unit = product.SubSecondaryUnit;
        }

        // Spellings are compared trimmed and upper-cased; any unlisted or blank unit falls to OTH
        // and adds a warning rather than an error.
        var normalised = (unit ?? string.Empty).Trim().ToUpperInvariant();
        var uqc = normalised switch
        {
            "BAG" => "BAG", "BOX" => "BOX", "BTL" or "BOTTLE" => "BTL", "CAPSULE" or "CAPSULES" => "NOS",
            "CTN" or "CARTON" => "CTN", "DOZ" or "DOZEN" => "DOZ", "GRAMS" or "GRAM" or "GM" => "GMS",
            "KGS" or "KILOGRAM" or "KG" => "KGS", "LTR" or "LITRE" or "LITER" => "LTR", "ML" or "MILLILITRE" => "MLT",
            "NOS" or "NUMBER" or "NUMBERS" => "NOS", "PAC" or "PACKET" or "PACK" => "PAC", "PRS" or "PAIR" => "PRS",
            "PCS" or "PIECES" or "PIECE" => "PCS", "ROL" or "ROLL" => "ROL", "SET" => "SET",
            "TBS" or "TABLET" or "TABLETS" => "TBS", "TUB" or "TUBE" => "TUB", "UNT" or "UNIT" => "UNT",
            _ => "OTH"
        };
        if (uqc == "OTH")
        {
            warnings.Add($"Unit '{unit ?? "(blank)"}' is exported as UQC OTH.");
        }

        return uqc;
    }

    /// <summary>
    /// Returns 0 unless the trimmed value is exactly six characters that parse as an integer;
    /// callers treat 0 as missing.
    /// </summary>
    private static int ParsePin(string? value)
    {
        var trimmed = value?.Trim();
        return trimmed is { Length: 6 } && int.TryParse(trimmed, out var pin) ? pin : 0;
    }

    /// <summary>
    /// Accepts 1 to 99 and pads to two digits, so "7" becomes "07"; anything else, including blank,
    /// 0 or 100, becomes an empty string, which ValidateHeader reports.
    /// </summary>
    private static string NormalizeStateCode(string? value)
    {
        return int.TryParse(value?.Trim(), out var code) && code is >= 1 and <= 99
            ? code.ToString("00", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Keeps only the digits, so "(022) 1234-56" becomes the 9 digits "022123456"; fewer than 6 or
    /// more than 12 digits yield null.
    /// </summary>
    private static string? NormalizePhone(string? value)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length is >= 6 and <= 12 ? digits : null;
    }

    /// <summary>
    /// Takes the first entry of a list separated by ';' or ','; a blank first entry or one over 100
    /// characters yields null, and later entries are not tried.
    /// </summary>
    private static string? NormalizeEmail(string? value)
    {
        var candidate = value?.Split(new[] { ';', ',' }).FirstOrDefault()?.Trim();
        return string.IsNullOrWhiteSpace(candidate) || candidate.Length > 100 ? null : candidate;
    }

    /// <summary>
    /// Joins the non-blank parts, trimmed, with ", " and returns null when none remain, so the
    /// field is omitted.
    /// </summary>
    private static string? JoinAddress(params string[] values)
    {
        var value = string.Join(", ", values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or null when all are blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim();
    }

    /// <summary>
    /// Trims and truncates, so a 120-character name with limit 100 keeps its first 100 characters;
    /// blank input yields null.
    /// </summary>
    private static string? Limit(string? value, int length)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(length, value.Trim().Length)];
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35; Round3
    /// applies the same rule to quantities.
    /// </summary>
    private static decimal Round2(decimal value)
    {
        return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    private static decimal Round3(decimal value)
    {
        return decimal.Round(value, 3, MidpointRounding.AwayFromZero);
    }
}
