/*
 * Builds printable flow documents for receipt, payment and journal vouchers, and a data row for
 * general trade line grids. Each public entry point reads the firm print details, loads the
 * voucher by id from the active year database without tracking, and looks up party names in the
 * master database. It then stacks cards onto a full-page detailed document: firm header, voucher
 * details, lines or allocations, totals and signature. It returns a failed bundle with a message
 * if the firm is not configured or the voucher is not found. Otherwise CreateBundle pairs the
 * document with BillPrintLine rows built from the same voucher data.
 */
using System.Globalization;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    /// <summary>
    /// Fills eleven cells in a fixed order: serial, description, pack, qty, rate, MRP, two discount
    /// percents, taxable amount, GST rate and line total. columnLimits is read at indexes 0 to 10,
    /// so it needs at least eleven entries, and each entry is that cell's maxChars. The serial is
    /// formatted with the invariant culture, so 12 always prints as "12".
    /// </summary>
    private static TableRow CreateGeneralTradeLineRow(int serial, BillPrintLine line, BillPrintTypography typo, int[] columnLimits)
    {
        var dataFontSize = typo.GridDataFontSize;
        return new TableRow
        {
            Cells =
            {
                GridDataCell(serial.ToString(CultureInfo.InvariantCulture), TextAlignment.Right, false, false,
                    dataFontSize, maxChars: columnLimits[0]),
                GridDataCell(line.Description, TextAlignment.Left, false, true, dataFontSize, maxChars: columnLimits[1]),
                GridDataCell(line.Pack ?? string.Empty, TextAlignment.Left, false, false, dataFontSize, maxChars: columnLimits[2]),
                GridDataCell(FormatQty(line.Qty), TextAlignment.Right, false, true, dataFontSize, maxChars: columnLimits[3]),
                GridDataCell(FormatRate(line.Rate), TextAlignment.Right, false, false, dataFontSize, maxChars: columnLimits[4]),
                GridDataCell(FormatMoney(line.Mrp), TextAlignment.Right, false, false, dataFontSize, maxChars: columnLimits[5]),
                GridDataCell(FormatPercent(line.Discount1Percent), TextAlignment.Right, false, false, dataFontSize, maxChars: columnLimits[6]),
                GridDataCell(FormatPercent(line.Discount2Percent), TextAlignment.Right, false, false, dataFontSize, maxChars: columnLimits[7]),
                GridDataCell(FormatMoney(line.TaxableAmount), TextAlignment.Right, false, false, dataFontSize, maxChars: columnLimits[8]),
                GridDataCell(FormatPercent(line.GstRate), TextAlignment.Right, false, false, dataFontSize, maxChars: columnLimits[9]),
                GridDataCell(FormatMoney(line.LineTotal), TextAlignment.Right, false, true, dataFontSize, maxChars: columnLimits[10]),
            },
        };
    }

    /// <summary>
    /// Receipt and payment share one builder. The flag picks which voucher table is queried and
    /// which discount field is printed.
    /// </summary>
    public BillDocumentBundle GetReceiptVoucherBundle(int voucherId) =>
        BuildReceiptOrPaymentBundle(voucherId, isPayment: false);

    public BillDocumentBundle GetPaymentVoucherBundle(int voucherId) =>
        BuildReceiptOrPaymentBundle(voucherId, isPayment: true);

    public BillDocumentBundle GetJournalVoucherBundle(int voucherId)
    {
        var firm = _firmContext.GetPrintDetails();
        if (!firm.IsConfigured)
            return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");

        // Both contexts are disposed when the method returns. Every query runs through
        // FirstOrDefault or ToDictionary before then, so nothing is read lazily afterwards.
        using var yearDb = _databaseManager.GetActiveYearContext();
        using var masterDb = _databaseManager.GetMasterContext();
        // Items are loaded eagerly so that the bundle lines and the journal table can both be
        // built without further queries.
        var voucher = yearDb.JournalVouchers.AsNoTracking()
            .Include(v => v.Items)
            .FirstOrDefault(v => v.Id == voucherId);
        if (voucher is null)
            return BillDocumentBundle.Fail("Journal voucher not found.");

        // Only positive party ids are kept, and Distinct means each party is fetched once however
        // many items refer to it.
        var partyIds = voucher.Items.Where(i => i.PartyId is > 0).Select(i => i.PartyId!.Value).Distinct().ToList();
        // The master query is skipped when there are no ids. A party with a null name maps to an
        // empty string, not to the fallback text.
        var partyNames = partyIds.Count == 0
            ? new Dictionary<int, string>()
            : masterDb.Parties.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .Select(p => new { p.Id, p.Name })
                .ToDictionary(p => p.Id, p => p.Name ?? string.Empty);

        var format = DocumentPrintFormat.FullPageDetailed;
        var doc = CreateBaseDocument(format);
        doc.Blocks.Add(WrapInCard(BuildFirmHeader(firm, "JOURNAL VOUCHER", format)));
        doc.Blocks.Add(WrapInCard(BuildVoucherMetaBlock("JOURNAL VOUCHER", voucher.VoucherNo, voucher.VoucherDate, null, null, null, voucher.Narration, format)));

        // These lines go into the bundle, not onto the printed table. A positive debit wins;
        // otherwise the credit is used. So an item with debit 0 and credit 500 gives Rate and
        // Amount 500 and Pack "Cr". An unknown party prints as "Ledger #" plus its id, and a null
        // PartyId leaves that id blank. Pack carries Dr/Cr and HsnCode carries the item narration.
        var lines = voucher.Items.OrderBy(i => i.Id).Select(i => new BillPrintLine
        {
            Description = i.PartyId.HasValue && partyNames.TryGetValue(i.PartyId.Value, out var name)
                ? name : $"Ledger #{i.PartyId}",
            Qty = 1m,
            Rate = i.DebitAmount > 0m ? i.DebitAmount : i.CreditAmount,
            Amount = i.DebitAmount > 0m ? i.DebitAmount : i.CreditAmount,
            Pack = i.DebitAmount > 0m ? "Dr" : "Cr",
            HsnCode = i.Narration ?? string.Empty,
        }).ToList();

        // The printed table is built from the voucher and the name map directly, not from the
        // lines list above.
        doc.Blocks.Add(WrapInCard(BuildJournalLinesTable(voucher, partyNames, format)));
        // Journals have no discount, so the totals block shows the voucher total as both amount
        // and net.
        doc.Blocks.Add(WrapInCard(BuildVoucherTotalsBlock(voucher.TotalAmount, 0m, voucher.TotalAmount, format, "Total")));
        doc.Blocks.Add(WrapInCard(BuildVoucherSignatureBlock(firm, format)));

        return CreateBundle(doc, format, "JOURNAL VOUCHER " + voucher.VoucherNo, "JOURNAL VOUCHER",
            voucher.VoucherNo, voucher.VoucherDate, null, lines, voucher.TotalAmount, 0m, 0m, voucher.TotalAmount, false);
    }

    /// <summary>
    /// Both branches share the same shape: load the voucher with its bill allocations, fetch the
    /// party with its city, then hand off to the shared document builder.
    /// </summary>
    private BillDocumentBundle BuildReceiptOrPaymentBundle(int voucherId, bool isPayment)
    {
        var firm = _firmContext.GetPrintDetails();
        if (!firm.IsConfigured)
            return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");

        using var yearDb = _databaseManager.GetActiveYearContext();
        using var masterDb = _databaseManager.GetMasterContext();

        if (isPayment)
        {
            var voucher = yearDb.PaymentVouchers.AsNoTracking()
                .Include(v => v.BillAllocations)
                .FirstOrDefault(v => v.Id == voucherId);
            if (voucher is null)
                return BillDocumentBundle.Fail("Payment voucher not found.");

            // If the party is missing it stays null, and the document still prints without a party
            // name.
            var party = masterDb.Parties.AsNoTracking().Include(p => p.City)
                .FirstOrDefault(p => p.Id == voucher.PartyId);

            // A payment prints DiscountReceived in the discount slot.
            return BuildReceiptPaymentDocument(firm, "PAYMENT VOUCHER", voucher.VoucherNo, voucher.VoucherDate, party,
                voucher.Mode.ToString(), voucher.ChequeNo, voucher.Narration, voucher.Amount, voucher.DiscountReceived,
                voucher.NetAmount, voucher.BillAllocations);
        }
        else
        {
            var voucher = yearDb.ReceiptVouchers.AsNoTracking()
                .Include(v => v.BillAllocations)
                .FirstOrDefault(v => v.Id == voucherId);
            if (voucher is null)
                return BillDocumentBundle.Fail("Receipt voucher not found.");

            var party = masterDb.Parties.AsNoTracking().Include(p => p.City)
                .FirstOrDefault(p => p.Id == voucher.PartyId);

            // A receipt prints DiscountAllowed in the discount slot; the other arguments match the
            // payment branch.
            return BuildReceiptPaymentDocument(firm, "RECEIPT VOUCHER", voucher.VoucherNo, voucher.VoucherDate, party,
                voucher.Mode.ToString(), voucher.ChequeNo, voucher.Narration, voucher.Amount, voucher.DiscountAllowed,
                voucher.NetAmount, voucher.BillAllocations);
        }
    }

    private static BillDocumentBundle BuildReceiptPaymentDocument(
        FirmPrintDetails firm, string title, string voucherNo, DateTime voucherDate,
        Party? party, string? mode, string? chequeNo, string? narration,
        decimal amount, decimal discount, decimal netAmount,
        IEnumerable<BillAllocation>? allocations)
    {
        var format = DocumentPrintFormat.FullPageDetailed;
        var doc = CreateBaseDocument(format);
        doc.Blocks.Add(WrapInCard(BuildFirmHeader(firm, title, format)));
        doc.Blocks.Add(WrapInCard(BuildVoucherMetaBlock(title, voucherNo, voucherDate, party?.Name, mode, chequeNo, narration, format)));

        // Null allocations count as empty, and allocations of zero or less are dropped. Sorting by
        // bill date, then bill number, gives the printed table and the bundle lines the same
        // order.
        var allocBillList = (allocations ?? [])
            .Where(a => a.AllocatedAmount > 0m)
            .OrderBy(a => a.BillDate)
            .ThenBy(a => a.BillNumber)
            .ToList();

        // Pack carries the bill date as dd-MM-yyyy. Qty is 1, so Rate and Amount both equal the
        // allocated amount.
        var lines = allocBillList.Select(a => new BillPrintLine
        {
            Description = "Bill " + a.BillNumber,
            Pack = a.BillDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
            Qty = 1m,
            Rate = a.AllocatedAmount,
            Amount = a.AllocatedAmount
        }).ToList();

        // The allocation card is left out when nothing was allocated. Totals and signature still
        // print.
        if (allocBillList.Count > 0)
        {
            doc.Blocks.Add(WrapInCard(BuildAllocationTable(allocBillList, format)));
        }

        doc.Blocks.Add(WrapInCard(BuildVoucherTotalsBlock(amount, discount, netAmount, format, "Amount")));
        doc.Blocks.Add(WrapInCard(BuildVoucherSignatureBlock(firm, format)));

        return CreateBundle(doc, format, title + " " + voucherNo, title, voucherNo, voucherDate, party,
            lines, amount, discount, 0m, netAmount, false);
    }

    /// <summary>
    /// Two columns in a 1.4 to 1.0 star ratio give the left side about 58% of the width. The left
    /// holds the title, party and narration; the right holds voucher number, date, mode and cheque
    /// number.
    /// </summary>
    private static Table BuildVoucherMetaBlock(string title, string voucherNo, DateTime voucherDate,
        string? partyName, string? mode, string? chequeNo, string? narration, DocumentPrintFormat format)
    {
        var typography = BillPrintTypography.For(format);
        var layout = new Table { CellSpacing = 0 };
        layout.Columns.Add(new TableColumn { Width = new GridLength(1.4, GridUnitType.Star) });
        layout.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });

        var leadingParas = new List<Paragraph>
        {
            Paragraph(title, typography.DocTitleSize, FontWeights.Bold, TextAlignment.Left, DarkTextBrush),
        };
        // Party name and narration are added only when they are not blank, so a voucher without
        // them shows just the title on the left.
        if (!string.IsNullOrWhiteSpace(partyName))
            leadingParas.Add(Paragraph(partyName!, typography.PartyNameSize, FontWeights.Bold, TextAlignment.Left, DarkTextBrush));
        if (!string.IsNullOrWhiteSpace(narration))
            leadingParas.Add(Paragraph("Narration: " + narration, typography.DetailFontSize, FontWeights.SemiBold, TextAlignment.Left, null));

        // Voucher number and date always appear. The date uses the invariant culture, so 5 March
        // prints as 05-03-yyyy whatever the system locale.
        var metaParas = new List<Paragraph>
        {
            LabeledLine("Voucher No", voucherNo, TextAlignment.Right, typography.DetailFontSize),
            LabeledLine("Date", voucherDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), TextAlignment.Right, typography.DetailFontSize),
        };
        // Mode and cheque number are added only when they are not blank. A cash voucher with no
        // cheque number shows three lines on the right, not four.
        if (!string.IsNullOrWhiteSpace(mode))
            metaParas.Add(LabeledLine("Mode", mode!, TextAlignment.Right, typography.DetailFontSize));
        if (!string.IsNullOrWhiteSpace(chequeNo))
            metaParas.Add(LabeledLine("Cheque No", chequeNo!, TextAlignment.Right, typography.DetailFontSize));

        // The whole meta block is a single row with one section cell per column.
        var row = new TableRow();
        row.Cells.Add(SectionCell(leadingParas.ToArray()));
        row.Cells.Add(SectionCell(TextAlignment.Right, metaParas.ToArray()));
        var group = new TableRowGroup();
        group.Rows.Add(row);
        layout.RowGroups.Add(group);
        return layout;
    }

    /// <summary>
    /// The star widths 0.4, 1.2, 0.8 and 0.8 total 3.2, so Bill No gets 37.5% of the width and Sr
    /// gets 12.5%.
    /// </summary>
    private static Table BuildAllocationTable(IReadOnlyList<BillAllocation> allocations, DocumentPrintFormat format)
    {
        var typography = BillPrintTypography.For(format);
        var table = new Table { CellSpacing = 0, FontSize = typography.GridDataFontSize };
        table.Columns.Add(new TableColumn { Width = new GridLength(0.4, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.8, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.8, GridUnitType.Star) });

        var group = new TableRowGroup();
        // The header cells use the same maxChars as the data cells below (4, 24, 12, 14), so each
        // column keeps one truncation limit.
        group.Rows.Add(new TableRow
        {
            Background = HeaderBackgroundBrush,
            Cells =
            {
                GridDataCell("Sr", TextAlignment.Left, true, false, typography.GridHeaderFontSize, maxChars: 4),
                GridDataCell("Bill No", TextAlignment.Left, true, false, typography.GridHeaderFontSize, maxChars: 24),
                GridDataCell("Bill Date", TextAlignment.Left, true, false, typography.GridHeaderFontSize, maxChars: 12),
                GridDataCell("Allocated", TextAlignment.Right, true, false, typography.GridHeaderFontSize, maxChars: 14),
            },
        });

        // Serial numbers start at 1 and follow the list order as passed in. The caller has already
        // sorted that list by date and bill number.
        var serial = 1;
        foreach (var allocation in allocations)
        {
            group.Rows.Add(new TableRow
            {
                Cells =
                {
                    GridDataCell(serial.ToString(CultureInfo.InvariantCulture), TextAlignment.Left, false, false, typography.GridDataFontSize, maxChars: 4),
                    GridDataCell(allocation.BillNumber, TextAlignment.Left, false, false, typography.GridDataFontSize, maxChars: 24),
                    GridDataCell(allocation.BillDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), TextAlignment.Left, false, false, typography.GridDataFontSize, maxChars: 12),
                    GridDataCell(FormatMoney(allocation.AllocatedAmount), TextAlignment.Right, false, false, typography.GridDataFontSize, maxChars: 14),
                },
            });
            serial++;
        }

        table.RowGroups.Add(group);
        return table;
    }
}
