/*
 * Writes GSTR data into ClosedXML workbooks that already hold the return's template sheets,
 * looking each sheet up by its fixed name. Every list sheet is handled the same way: its old
 * contents from row 5 down are cleared, then one row per record is written from row 5 onward, with
 * fixed literals in some columns. GSTR-3B and the annual headers write to fixed cell addresses
 * instead. Dates go through WriteDate, and WriteInput skips any cell that holds a template
 * formula. For GSTR-2B, the b2b sheet must exist, while cdnr and hsnsum are filled only when
 * present.
 */
using ClosedXML.Excel;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.GSTReturns
{
    /// <summary>
    /// Fills GSTR return data into the official GSTN offline-utility Excel templates.
    /// </summary>
    public sealed class GstrExcelTemplateFillService
    {
        /// <summary>
        /// First data row for every list sheet, GSTR-1 and GSTR-2B alike; rows above it hold the
        /// template headers.
        /// </summary>
        private const int Gstr1DataStartRow = 5;
        private const string Gstr1B2BSheet = "b2b,sez,de";

        /// <summary>Populate all GSTR-1 sheets in the workbook.</summary>
        public void FillGstr1Workbook(XLWorkbook workbook, GSTR1Data data, string firmGstin, string firmName)
        {
            // Each helper clears and rewrites its own sheet, so filling the same workbook twice
            // gives the same content rather than appending rows.
            FillGstr1B2B(workbook, data);
            FillGstr1B2CL(workbook, data);
            FillGstr1B2CS(workbook, data);
            FillGstr1Cdnr(workbook, data);
            FillGstr1Hsn(workbook, data);
            FillGstr1Docs(workbook, data);
        }

        /// <summary>Populate GSTR-3B summary fields.</summary>
        public void FillGstr3BWorkbook(XLWorkbook workbook, GSTR3BData data, string firmGstin, string firmName)
        {
            var home = workbook.Worksheet("GSTR-3B");

            // A blank GSTIN or name leaves whatever the template already shows in C5/C6.
            if (!string.IsNullOrWhiteSpace(firmGstin))
                home.Cell("C5").Value = firmGstin.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(firmName))
                home.Cell("C6").Value = firmName.Trim();

            // Both the financial-year and the return-month cells are derived from the period's end
            // date.
            home.Cell("F5").Value = GstReturnFormatting.FormatFinancialYear(data.ToDate);
            home.Cell("F6").Value = GstReturnFormatting.FormatReturnMonth(data.ToDate);

            // Table 3.1 — row 11 = taxable supplies, row 12 = zero-rated, row 13 = other outward
            Write3BSupplyRow(home, 11, data.OutwardTaxableSupplies);
            Write3BSupplyRow(home, 12, data.OutwardZeroRatedSupplies);
            // Row 13 gets only its taxable value, and through WriteInput, so a formula in that
            // cell is kept.
            WriteInput(home, 13, 3, data.OtherOutwardSupplies.TaxableValue);

            // Row 14 holds inward reverse-charge supplies in the same five-column layout as rows
            // 11 and 12.
            Write3BSupplyRow(home, 14, data.InwardSuppliesReverseCharge);

            // Table 4A IGST/CGST/SGST/Cess — row 35
            WriteInput(home, 35, 3, data.InputTaxCredit.IGSTAmount);
            WriteInput(home, 35, 4, data.InputTaxCredit.CGSTAmount);
            WriteInput(home, 35, 5, data.InputTaxCredit.SGSTAmount);
            WriteInput(home, 35, 6, data.InputTaxCredit.CessAmount);

            // These twelve A1 addresses are each set to zero, except where the template has a
            // formula there.
            foreach (var ineligibleItc in new[] { "D74", "E75", "F76", "G77", "I74", "I77", "J74", "J75", "J76", "J77", "K75", "K76" })
                WriteInput(home, ineligibleItc, 0m);

            // Interest is written to row 65 only when positive, with columns D–F zeroed. Otherwise
            // the row keeps its template values.
            if (data.InterestPayable > 0)
            {
                WriteInput(home, 65, 3, data.InterestPayable);
                WriteInput(home, 65, 4, 0m);
                WriteInput(home, 65, 5, 0m);
                WriteInput(home, 65, 6, 0m);
            }
        }

        /// <summary>Populate GSTR-2B reconciliation context sheets (b2b, cdnr, hsn).</summary>
        public void FillGstr2B2BWorkbook(XLWorkbook workbook, GSTR2Data data, string firmGstin)
        {
            // Unlike cdnr and hsnsum below, this sheet is required. The lookup fails if the
            // template has no sheet named "b2b".
            var b2b = workbook.Worksheet("b2b");
            ClearDataRows(b2b, Gstr1DataStartRow);

            int row = Gstr1DataStartRow;
            // The four paid amounts are each written twice: in columns 10–13, and again in 15–18
            // beside the fixed "Inputs" label.
            foreach (GSTR2B2BInvoice inv in data.B2B)
            {
                b2b.Cell(row, 1).Value = inv.SupplierGstin;
                b2b.Cell(row, 2).Value = inv.InvoiceNo;
                WriteDate(b2b.Cell(row, 3), inv.InvoiceDate);
                b2b.Cell(row, 4).Value = inv.InvoiceValue;
                b2b.Cell(row, 5).Value = inv.PlaceOfSupply;
                b2b.Cell(row, 6).Value = "N";
                b2b.Cell(row, 7).Value = "Regular";
                b2b.Cell(row, 8).Value = inv.GstRate;
                b2b.Cell(row, 9).Value = inv.TaxableValue;
                b2b.Cell(row, 10).Value = inv.IgstPaid;
                b2b.Cell(row, 11).Value = inv.CgstPaid;
                b2b.Cell(row, 12).Value = inv.SgstPaid;
                b2b.Cell(row, 13).Value = inv.CessPaid;
                b2b.Cell(row, 14).Value = "Inputs";
                b2b.Cell(row, 15).Value = inv.IgstPaid;
                b2b.Cell(row, 16).Value = inv.CgstPaid;
                b2b.Cell(row, 17).Value = inv.SgstPaid;
                b2b.Cell(row, 18).Value = inv.CessPaid;
                row++;
            }

            if (workbook.Worksheets.Contains("cdnr"))
            {
                var cdnr = workbook.Worksheet("cdnr");
                ClearDataRows(cdnr, Gstr1DataStartRow);
                row = Gstr1DataStartRow;
                foreach (var note in data.CreditDebitNotes)
                {
                    // Any non-zero IGST, including a negative one, marks the note as inter-state.
                    // With IGST 0 and CGST/SGST set, it is treated as intra-state.
                    bool isInter = note.IgstAmount != 0m;
                    cdnr.Cell(row, 1).Value = note.SupplierGstin;
                    cdnr.Cell(row, 2).Value = note.NoteNo;
                    WriteDate(cdnr.Cell(row, 3), note.NoteDate);
                    cdnr.Cell(row, 4).Value = note.OriginalInvoiceNo;
                    // Without an original invoice date, column 5 stays empty because the clear
                    // above removed its previous content.
                    if (note.OriginalInvoiceDate.HasValue)
                        WriteDate(cdnr.Cell(row, 5), note.OriginalInvoiceDate.Value);
                    cdnr.Cell(row, 6).Value = "N";
                    cdnr.Cell(row, 7).Value = GstReturnFormatting.FormatNoteType(note.NoteType);
                    // Only note types beginning with 'D' get "07-Others"; every other type is
                    // reported as "01-Sales Return".
                    cdnr.Cell(row, 8).Value = note.NoteType.StartsWith('D') ? "07-Others" : "01-Sales Return";
                    cdnr.Cell(row, 9).Value = GstReturnFormatting.FormatSupplyType(isInter);
                    cdnr.Cell(row, 10).Value = note.NoteValue;
                    cdnr.Cell(row, 11).Value = note.GstRate;
                    cdnr.Cell(row, 12).Value = note.TaxableValue;
                    cdnr.Cell(row, 13).Value = note.IgstAmount;
                    cdnr.Cell(row, 14).Value = note.CgstAmount;
                    cdnr.Cell(row, 15).Value = note.SgstAmount;
                    // Cess is not carried on these notes, so both cess columns are fixed at zero.
                    cdnr.Cell(row, 16).Value = 0m;
                    cdnr.Cell(row, 17).Value = "Inputs";
                    cdnr.Cell(row, 18).Value = note.IgstAmount;
                    cdnr.Cell(row, 19).Value = note.CgstAmount;
                    cdnr.Cell(row, 20).Value = note.SgstAmount;
                    cdnr.Cell(row, 21).Value = 0m;
                    row++;
                }
            }

            if (workbook.Worksheets.Contains("hsnsum"))
            {
                var hsn = workbook.Worksheet("hsnsum");
                ClearDataRows(hsn, Gstr1DataStartRow);
                row = Gstr1DataStartRow;
                foreach (HSNSummaryRow h in data.HSNSummary)
                {
                    hsn.Cell(row, 1).Value = h.HSNCode;
                    hsn.Cell(row, 2).Value = h.Description ?? "";
                    hsn.Cell(row, 3).Value = GstReturnFormatting.FormatUqc(h.UQC);
                    hsn.Cell(row, 4).Value = h.TotalQuantity;
                    // Column 5 is the total value, taxable plus tax. For example, 1000 taxable
                    // with 180 tax gives 1180.
                    hsn.Cell(row, 5).Value = h.TaxableValue + h.TotalTaxAmount;
                    hsn.Cell(row, 6).Value = h.TaxableValue;
                    hsn.Cell(row, 7).Value = h.IGSTAmount;
                    hsn.Cell(row, 8).Value = h.CGSTAmount;
                    hsn.Cell(row, 9).Value = h.SGSTAmount;
                    hsn.Cell(row, 10).Value = h.CessAmount;
                    row++;
                }
            }
        }

        /// <summary>
        /// GSTIN goes in B6 only when non-blank, and the financial year of periodEnd goes in D6.
        /// </summary>
        public void FillGstr9Header(XLWorkbook workbook, string firmGstin, DateTime periodEnd)
        {
            var home = workbook.Worksheet("Home");
            if (!string.IsNullOrWhiteSpace(firmGstin))
                home.Cell("B6").Value = firmGstin.Trim().ToUpperInvariant();
            home.Cell("D6").Value = GstReturnFormatting.FormatFinancialYear(periodEnd);
        }

        /// <summary>
        /// Same as the GSTR-9 header, except the year goes in C6 instead of D6.
        /// </summary>
        public void FillGstr4AnnualHeader(XLWorkbook workbook, string firmGstin, DateTime periodEnd)
        {
            var home = workbook.Worksheet("Home");
            if (!string.IsNullOrWhiteSpace(firmGstin))
                home.Cell("B6").Value = firmGstin.Trim().ToUpperInvariant();
            home.Cell("C6").Value = GstReturnFormatting.FormatFinancialYear(periodEnd);
        }

        private static void FillGstr1B2B(XLWorkbook workbook, GSTR1Data data)
        {
            var ws = workbook.Worksheet(Gstr1B2BSheet);
            // Clearing first stops rows from an earlier, longer fill from surviving below the new
            // data.
            ClearDataRows(ws, Gstr1DataStartRow);

            int row = Gstr1DataStartRow;
            foreach (GSTR1B2BInvoice inv in data.B2B)
            {
                ws.Cell(row, 1).Value = inv.GSTIN;
                ws.Cell(row, 2).Value = inv.PartyName;
                ws.Cell(row, 3).Value = inv.InvoiceNo;
                WriteDate(ws.Cell(row, 4), inv.InvoiceDate);
                ws.Cell(row, 5).Value = inv.InvoiceValue;
                ws.Cell(row, 6).Value = inv.PlaceOfSupply;
                ws.Cell(row, 7).Value = "N";
                // Columns 8 and 10 are written as empty strings, so they stay blank for every
                // invoice.
                ws.Cell(row, 8).Value = string.Empty;
                ws.Cell(row, 9).Value = "Regular B2B";
                ws.Cell(row, 10).Value = string.Empty;
                ws.Cell(row, 11).Value = inv.GSTRate;
                ws.Cell(row, 12).Value = inv.TaxableAmount;
                ws.Cell(row, 13).Value = inv.CessAmount;
                row++;
            }
        }

        private static void FillGstr1B2CL(XLWorkbook workbook, GSTR1Data data)
        {
            var ws = workbook.Worksheet("b2cl");
            ClearDataRows(ws, Gstr1DataStartRow);

            int row = Gstr1DataStartRow;
            foreach (GSTR1B2CLargeInvoice inv in data.B2CLarge)
            {
                ws.Cell(row, 1).Value = inv.InvoiceNo;
                WriteDate(ws.Cell(row, 2), inv.InvoiceDate);
                ws.Cell(row, 3).Value = inv.InvoiceValue;
                ws.Cell(row, 4).Value = inv.PlaceOfSupply;
                ws.Cell(row, 5).Value = string.Empty;
                ws.Cell(row, 6).Value = inv.GSTRate;
                ws.Cell(row, 7).Value = inv.TaxableAmount;
                ws.Cell(row, 8).Value = inv.CessAmount;
                row++;
            }
        }

        private static void FillGstr1B2CS(XLWorkbook workbook, GSTR1Data data)
        {
            var ws = workbook.Worksheet("b2cs");
            ClearDataRows(ws, Gstr1DataStartRow);

            int row = Gstr1DataStartRow;
            foreach (GSTR1B2CSmallEntry entry in data.B2CSmall)
            {
                ws.Cell(row, 1).Value = "OE"; // Other than e-commerce
                ws.Cell(row, 2).Value = entry.PlaceOfSupply;
                ws.Cell(row, 3).Value = string.Empty;
                ws.Cell(row, 4).Value = entry.GSTRate;
                ws.Cell(row, 5).Value = entry.TaxableAmount;
                ws.Cell(row, 6).Value = entry.CessAmount;
                row++;
            }
        }

        private static void FillGstr1Cdnr(XLWorkbook workbook, GSTR1Data data)
        {
            // The two filters are exact complements: a note with a non-blank GSTIN goes to cdnr,
            // and a null or blank one goes to cdnur. No note lands on both sheets.
            var registered = data.CreditDebitNotes.Where(n => !string.IsNullOrWhiteSpace(n.GSTIN)).ToList();
            var unregistered = data.CreditDebitNotes.Where(n => string.IsNullOrWhiteSpace(n.GSTIN)).ToList();

            var cdnr = workbook.Worksheet("cdnr");
            ClearDataRows(cdnr, Gstr1DataStartRow);
            int row = Gstr1DataStartRow;
            foreach (GSTR1CreditDebitNote note in registered)
            {
                cdnr.Cell(row, 1).Value = note.GSTIN ?? string.Empty;
                cdnr.Cell(row, 2).Value = note.PartyName;
                cdnr.Cell(row, 3).Value = note.NoteNo;
                WriteDate(cdnr.Cell(row, 4), note.NoteDate);
                cdnr.Cell(row, 5).Value = GstReturnFormatting.FormatNoteType(note.NoteType);
                cdnr.Cell(row, 6).Value = note.PlaceOfSupply ?? string.Empty;
                cdnr.Cell(row, 7).Value = "N";
                cdnr.Cell(row, 8).Value = "Regular B2B";
                cdnr.Cell(row, 9).Value = note.NoteValue;
                cdnr.Cell(row, 10).Value = string.Empty;
                cdnr.Cell(row, 11).Value = note.GstRate;
                cdnr.Cell(row, 12).Value = note.TaxableAmount;
                cdnr.Cell(row, 13).Value = note.CessAmount;
                row++;
            }

            // Both cdnr and cdnur must exist in the template even when one list is empty, because
            // each is looked up and cleared unconditionally.
            var cdnur = workbook.Worksheet("cdnur");
            ClearDataRows(cdnur, Gstr1DataStartRow);
            row = Gstr1DataStartRow;
            foreach (GSTR1CreditDebitNote note in unregistered)
            {
                // Every unregistered note is labelled "B2CL", whatever its value.
                cdnur.Cell(row, 1).Value = "B2CL";
                cdnur.Cell(row, 2).Value = note.NoteNo;
                WriteDate(cdnur.Cell(row, 3), note.NoteDate);
                cdnur.Cell(row, 4).Value = GstReturnFormatting.FormatNoteType(note.NoteType);
                cdnur.Cell(row, 5).Value = note.PlaceOfSupply ?? string.Empty;
                cdnur.Cell(row, 6).Value = note.NoteValue;
                cdnur.Cell(row, 7).Value = string.Empty;
                cdnur.Cell(row, 8).Value = note.GstRate;
                cdnur.Cell(row, 9).Value = note.TaxableAmount;
                cdnur.Cell(row, 10).Value = note.CessAmount;
                row++;
            }
        }

        private static void FillGstr1Hsn(XLWorkbook workbook, GSTR1Data data)
        {
            // These are lazy queries over HSNSummary. Each is enumerated once, inside
            // WriteHsnSheet.
            var registered = data.HSNSummary.Where(h => h.RegisteredSupply);
            var unregistered = data.HSNSummary.Where(h => !h.RegisteredSupply);

            WriteHsnSheet(workbook.Worksheet("hsn(b2b)"), registered);
            WriteHsnSheet(workbook.Worksheet("hsn(b2c)"), unregistered);
        }

        /// <summary>
        /// Shared by the b2b and b2c HSN sheets. Compared with the GSTR-2B hsnsum layout, it adds
        /// the rate in column 6, which shifts the amounts one column to the right.
        /// </summary>
        private static void WriteHsnSheet(IXLWorksheet sheet, IEnumerable<HSNSummaryRow> rows)
        {
            ClearDataRows(sheet, Gstr1DataStartRow);
            int row = Gstr1DataStartRow;
            foreach (HSNSummaryRow h in rows)
            {
                sheet.Cell(row, 1).Value = h.HSNCode;
                sheet.Cell(row, 2).Value = h.Description ?? string.Empty;
                sheet.Cell(row, 3).Value = GstReturnFormatting.FormatUqc(h.UQC);
                sheet.Cell(row, 4).Value = h.TotalQuantity;
                // Total value is taxable plus total tax, as on the GSTR-2B HSN sheet.
                sheet.Cell(row, 5).Value = h.TaxableValue + h.TotalTaxAmount;
                sheet.Cell(row, 6).Value = h.GSTRate;
                sheet.Cell(row, 7).Value = h.TaxableValue;
                sheet.Cell(row, 8).Value = h.IGSTAmount;
                sheet.Cell(row, 9).Value = h.CGSTAmount;
                sheet.Cell(row, 10).Value = h.SGSTAmount;
                sheet.Cell(row, 11).Value = h.CessAmount;
                row++;
            }
        }

        /// <summary>
        /// One row per document series, with issued and cancelled counts copied as given.
        /// </summary>
        private static void FillGstr1Docs(XLWorkbook workbook, GSTR1Data data)
        {
            var ws = workbook.Worksheet("docs");
            ClearDataRows(ws, Gstr1DataStartRow);

            int row = Gstr1DataStartRow;
            foreach (GSTR1DocumentSummary doc in data.DocumentSummary)
            {
                ws.Cell(row, 1).Value = doc.DocumentType;
                ws.Cell(row, 2).Value = doc.FromNumber;
                ws.Cell(row, 3).Value = doc.ToNumber;
                ws.Cell(row, 4).Value = doc.TotalIssued;
                ws.Cell(row, 5).Value = doc.Cancelled;
                row++;
            }
        }

        private static void WriteDate(IXLCell cell, DateTime date)
        {
            // Only the date part is stored, so any time of day is dropped. In Excel format codes,
            // "mm" between "dd" and "yyyy" means month, not minutes.
            cell.Value = date.Date;
            cell.Style.DateFormat.Format = "dd-mm-yyyy";
        }

        /// <summary>
        /// Used for cells the template may already compute. A formula cell is left untouched, so
        /// the workbook still computes it when opened.
        /// </summary>
        private static void WriteInput(IXLWorksheet sheet, int row, int column, XLCellValue value)
        {
            IXLCell cell = sheet.Cell(row, column);

            // Preserve template formulas instead of replacing a calculated
            // cell with a static value on export.
            if (cell.HasFormula)
                return;

            cell.Value = value;
        }

        /// <summary>
        /// Same formula-preserving rule as the row/column overload, for cells given by A1 address
        /// such as "D74".
        /// </summary>
        private static void WriteInput(IXLWorksheet sheet, string address, XLCellValue value)
        {
            IXLCell cell = sheet.Cell(address);
            if (cell.HasFormula)
                return;

            cell.Value = value;
        }

        /// <summary>
        /// Unlike WriteInput, this writes unconditionally, replacing any formula in these five
        /// cells.
        /// </summary>
        private static void Write3BSupplyRow(IXLWorksheet sheet, int row, GSTR3BSupplyDetail detail)
        {
            // Columns: C=Taxable, D=IGST, E=CGST, F=SGST, G=Cess (GSTR-3B Table 3.1)
            sheet.Cell(row, 3).Value = detail.TaxableValue;
            sheet.Cell(row, 4).Value = detail.IntegratedTax;
            sheet.Cell(row, 5).Value = detail.CentralTax;
            sheet.Cell(row, 6).Value = detail.StateTax;
            sheet.Cell(row, 7).Value = detail.Cess;
        }

        private static void ClearDataRows(IXLWorksheet sheet, int startRow)
        {
            // On a sheet with no used rows, this falls back to startRow, so the range below still
            // covers at least that row.
            var lastRow = sheet.LastRowUsed()?.RowNumber() ?? startRow;
            // This handles a template whose content ends above the data area, for example headers
            // ending on row 4.
            if (lastRow < startRow) return;
            // Clears values only, keeping template formatting. The width is the sheet's last used
            // column, or 20 if none. For example, last row 40 and last column 13 clear A5:M40.
            sheet.Range(startRow, 1, lastRow, sheet.LastColumnUsed()?.ColumnNumber() ?? 20).Clear(XLClearOptions.Contents);
        }
    }
}
