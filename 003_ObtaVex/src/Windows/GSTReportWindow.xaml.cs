/*
 * Builds a GST report over a chosen date range from sales and purchase invoice items plus debit
 * and credit note lines taken from account vouchers, and shows it in one of three grid layouts
 * picked from a combo box. The constructor resolves the database manager, presets the date pickers
 * to the current financial year, then calls LoadReport, which the Show button also reruns.
 * LoadReport reads invoice items from the active-year context and looks up products, HSN codes and
 * parties in the master context, then rebuilds the grid's columns and rows. The CSV export reads
 * back whatever columns and rows the grid holds at that moment, so it depends on a prior load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using ObtaVex.Data; using ObtaVex.Models; using ObtaVex.Services; using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class GSTReportWindow : Window
    {
        /// <summary>
        /// Resolved once in the constructor; each load or export opens its own contexts through it
        /// and disposes them before returning.
        /// </summary>
        private readonly IDatabaseManager _databaseManager;

        public GSTReportWindow()
        {
            InitializeComponent();
            // Must be set before the master context below and before LoadReport, which both use
            // it.
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();

            // This context only serves to read the current year's dates and is disposed when the
            // constructor ends.
            using var master = _databaseManager.GetMasterContext();
            var currentYear = new FinancialYearService(master).CurrentYear;
            // With no current year the pickers stay empty, and LoadReport then uses its own wide
            // default range.
            if (currentYear != null)
            {
                FromDatePicker.SelectedDate = currentYear.StartDate;
                ToDatePicker.SelectedDate = currentYear.EndDate;
            }

            LoadReport();
        }

        private void LoadReport()
        {
            try
            {
                // An empty picker widens the range: from 1 Jan 2000 up to tomorrow at midnight, so
                // invoices dated today are included.
                var from = FromDatePicker.SelectedDate ?? new DateTime(2000, 1, 1);
                var to = ToDatePicker.SelectedDate ?? DateTime.Today.AddDays(1);
                // The report type is the selected ComboBoxItem's text, and with no selection it
                // defaults to "GST Summary". Any text other than the two named below falls through
                // to the Party GST branch.
                var reportType = (ReportTypeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "GST Summary";

                // Both contexts stay open until LoadReport returns, because the master context is
                // also queried inside the grouping lambdas further down.
                using var yearContext = _databaseManager.GetActiveYearContext();
                using var master = _databaseManager.GetMasterContext();

                // Get sales items
                var salesItems = yearContext.SalesInvoiceItems
                    .Include(si => si.SalesInvoice)
                    .Where(si => si.SalesInvoice.InvoiceDate >= from && si.SalesInvoice.InvoiceDate <= to)
                    .ToList();

                // Get purchase items
                var purchaseItems = yearContext.PurchaseInvoiceItems
                    .Include(pi => pi.PurchaseInvoice)
                    .Where(pi => pi.PurchaseInvoice.InvoiceDate >= from && pi.PurchaseInvoice.InvoiceDate <= to)
                    .ToList();

                // Lines from account vouchers (Debit/Credit Note)
                var voucherLines = AccountVoucherGstReportHelper.LoadLines(yearContext, from, to);

                // Voucher lines are split by side. Output lines add to the sales-side totals and
                // Input lines add to the purchase-side totals.
                var voucherOutTaxable = voucherLines.Where(l => l.Side == GstReportSide.Output).Sum(l => l.TaxableAmount);
                var voucherOutGst = voucherLines.Where(l => l.Side == GstReportSide.Output).Sum(l => l.GstAmount);
                var voucherInTaxable = voucherLines.Where(l => l.Side == GstReportSide.Input).Sum(l => l.TaxableAmount);
                var voucherInGst = voucherLines.Where(l => l.Side == GstReportSide.Input).Sum(l => l.GstAmount);

                // Summary
                var taxableSales = salesItems.Sum(s => (decimal?)(s.Amount - s.GSTAmount)) ?? 0;
                // A sales item's Amount includes its GST, so its taxable value is Amount minus
                // GSTAmount (1180 − 180 = 1000). The voucher output taxable total is then added on
                // top.
                taxableSales += voucherOutTaxable;
                var outputGst = salesItems.Sum(s => (decimal?)s.GSTAmount) ?? 0;
                outputGst += voucherOutGst;
                // Purchase taxable value is computed as Qty × Rate − Discount rather than from the
                // item's amount. For example, 10 × 50 − 20 gives 480.
                var taxablePurchase = purchaseItems.Sum(p => (decimal?)((p.Qty * p.Rate) - p.Discount)) ?? 0;
                taxablePurchase += voucherInTaxable;
                var inputGst = purchaseItems.Sum(p => (decimal?)p.GSTAmount) ?? 0;
                inputGst += voucherInGst;

                TaxableSalesText.Text = taxableSales.ToString("N2");
                OutputGstText.Text = outputGst.ToString("N2");
                TaxablePurchaseText.Text = taxablePurchase.ToString("N2");
                InputGstText.Text = inputGst.ToString("N2");
                // Net GST is output minus input and shows as negative when input is larger; for
                // example, 900 − 1200 displays as -300.00.
                NetGstText.Text = (outputGst - inputGst).ToString("N2");

                // Each report type adds its own column set, so the columns are cleared on every
                // load. Without this, repeated loads would stack one set of columns on another.
                ReportGrid.Columns.Clear();

                if (reportType == "GST Summary")
                {
                    // Each column binds by property name to GstSummaryRow. The star widths split
                    // the grid in the ratio 1 : 1.5 : 1.5 : 1.5 : 1.5.
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "GST Rate", Binding = new System.Windows.Data.Binding("GSTRate"), Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Taxable Sales", Binding = new System.Windows.Data.Binding("TaxableSales"), Width = new System.Windows.Controls.DataGridLength(1.5, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "CGST", Binding = new System.Windows.Data.Binding("CGST"), Width = new System.Windows.Controls.DataGridLength(1.5, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "SGST", Binding = new System.Windows.Data.Binding("SGST"), Width = new System.Windows.Controls.DataGridLength(1.5, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Total GST", Binding = new System.Windows.Data.Binding("TotalGST"), Width = new System.Windows.Controls.DataGridLength(1.5, System.Windows.Controls.DataGridLengthUnitType.Star) });

                    // Groups by exact GST rate. TotalGst is summed from GSTAmount itself,
                    // independently of the CGST and SGST sums.
                    var gstReport = salesItems
                        .GroupBy(s => s.GSTRate)
                        .Select(g => new
                        {
                            Rate = g.Key,
                            Taxable = g.Sum(x => x.Amount - x.GSTAmount),
                            TotalGst = g.Sum(x => x.GSTAmount),
                            Cgst = g.Sum(x => x.CgstAmount),
                            Sgst = g.Sum(x => x.SgstAmount)
                        })
                        .ToList();

                    // Anonymous-type members are read-only. A slab that already holds the
                    // voucher's rate is therefore replaced at its index with a new object carrying
                    // the summed values, for example an 18% taxable of 1000 plus 200 from a
                    // voucher gives 1200. A rate with no sales slab becomes a new slab.
                    foreach (var voucherLine in voucherLines.Where(l => l.Side == GstReportSide.Output))
                    {
                        // Rates are compared by exact equality, so a voucher merges only into a
                        // slab whose rate is identical.
                        var match = gstReport.FirstOrDefault(g => g.Rate == voucherLine.GstRate);
                        if (match != null)
                        {
                            var idx = gstReport.IndexOf(match);
                            gstReport[idx] = new
                            {
                                Rate = match.Rate,
                                Taxable = match.Taxable + voucherLine.TaxableAmount,
                                TotalGst = match.TotalGst + voucherLine.GstAmount,
                                Cgst = match.Cgst + voucherLine.CgstAmount,
                                Sgst = match.Sgst + voucherLine.SgstAmount
                            };
                        }
                        else
                        {
                            // This object declares the same members in the same order and types as
                            // the grouped ones, which makes it the same anonymous type as the
                            // list's elements.
                            gstReport.Add(new
                            {
                                Rate = voucherLine.GstRate,
                                Taxable = voucherLine.TaxableAmount,
                                TotalGst = voucherLine.GstAmount,
                                Cgst = voucherLine.CgstAmount,
                                Sgst = voucherLine.SgstAmount
                            });
                        }
                    }

                    // Sorting happens after the merge, so slabs that came only from vouchers fall
                    // into rate order. Each value becomes a display string, for example a rate of
                    // 18 becomes "18.00%".
                    var gstSummary = gstReport.OrderBy(g => g.Rate).Select(g => new GstSummaryRow
                    {
                        GSTRate = $"{g.Rate:N2}%",
                        TaxableSales = g.Taxable.ToString("N2"),
                        CGST = g.Cgst.ToString("N2"),
                        SGST = g.Sgst.ToString("N2"),
                        TotalGST = g.TotalGst.ToString("N2")
                    }).ToList();

                    ReportGrid.ItemsSource = gstSummary;
                    // The count is the number of distinct rate slabs after the voucher merge.
                    StatusText.Text = $"GST Summary: {gstSummary.Count} tax slabs (incl. account CN/DN)";
                }
                else if (reportType == "HSN Wise Summary")
                {
                    // These columns bind to HsnSummaryRow properties. The description column gets
                    // the widest share.
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "HSN Code", Binding = new System.Windows.Data.Binding("HSNCode"), Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Description", Binding = new System.Windows.Data.Binding("Description"), Width = new System.Windows.Controls.DataGridLength(2, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "UQC", Binding = new System.Windows.Data.Binding("UQC"), Width = new System.Windows.Controls.DataGridLength(0.8, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Qty", Binding = new System.Windows.Data.Binding("Qty"), Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Taxable", Binding = new System.Windows.Data.Binding("Taxable"), Width = new System.Windows.Controls.DataGridLength(1.5, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "GST Rate", Binding = new System.Windows.Data.Binding("GSTRate"), Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star) });

                    // Group by product and rate, then by HSN code and rate
                    var hsnReport = salesItems
                        .GroupBy(s => new { s.ProductId, s.GSTRate })
                        .Select(g =>
                        {
                            // The master context is queried once for each product-and-rate group,
                            // with a second lookup for the product's HSN. A missing product or HSN
                            // shows as "N/A".
                            var product = master.Products.FirstOrDefault(p => p.Id == g.Key.ProductId);
                            var hsn = product?.HSNId != null ? master.HSNs.FirstOrDefault(h => h.Id == product.HSNId) : null;
                            return new
                            {
                                Code = hsn?.Code ?? "N/A",
                                Name = product?.ItemName ?? "N/A",
                                Rate = g.Key.GSTRate,
                                Qty = g.Sum(x => x.Qty),
                                Taxable = g.Sum(x => x.Amount - x.GSTAmount)
                            };
                        })
                        .GroupBy(r => new { r.Code, r.Rate })
                        .Select(g => new HsnSummaryRow
                        {
                            HSNCode = g.Key.Code,
                            Description = string.Join(", ", g.Select(x => x.Name).Distinct()),
                            UQC = "PCS",
                            Qty = g.Sum(x => x.Qty).ToString("N0"),
                            Taxable = g.Sum(x => x.Taxable).ToString("N2"),
                            GSTRate = $"{g.Key.Rate:N2}%"
                        })
                        .ToList();
                    // Append account-voucher lines into the matching HSN row
                    foreach (var vl in voucherLines.Where(l => l.Side == GstReportSide.Output && !string.IsNullOrWhiteSpace(l.HsnCode)))
                    {
                        // The voucher code is trimmed before the exact comparison, and the rate
                        // must match too. Product rows with no HSN carry "N/A", so voucher lines
                        // merge only into rows that have a real code.
                        var key = vl.HsnCode.Trim();
                        // The rate is compared as its formatted string, so a voucher rate of 18
                        // matches a row showing "18.00%".
                        var existing = hsnReport.FirstOrDefault(h => h.HSNCode == key && h.GSTRate == $"{vl.GstRate:N2}%");
                        if (existing == null)
                        {
                            // A voucher HSN/rate pair with no product row becomes its own row, and
                            // a blank voucher description shows as "Account Voucher".
                            hsnReport.Add(new HsnSummaryRow
                            {
                                HSNCode = key,
                                Description = string.IsNullOrWhiteSpace(vl.Description) ? "Account Voucher" : vl.Description,
                                UQC = "PCS",
                                Qty = vl.Qty.ToString("N0"),
                                Taxable = vl.TaxableAmount.ToString("N2"),
                                GSTRate = $"{vl.GstRate:N2}%"
                            });
                        }
                        else
                        {
                            // Row values are kept as formatted strings, so they are parsed back
                            // before adding. HsnSummaryRow instances are changed in place, so the
                            // list entry updates without replacement. The existing row already
                            // has the voucher's rate.
                            existing.Qty = (decimal.Parse(existing.Qty) + vl.Qty).ToString("N0");
                            existing.Taxable = (decimal.Parse(existing.Taxable) + vl.TaxableAmount).ToString("N2");
                        }
                    }

                    // Sorting by the code string happens after the voucher rows are appended, so
                    // those rows take their place among the product rows. "N/A" rows sort among
                    // the codes by plain string order.
                    hsnReport = hsnReport.OrderBy(h => h.HSNCode).ToList();
                    ReportGrid.ItemsSource = hsnReport;
                    StatusText.Text = $"HSN Summary: {hsnReport.Count} HSN/SAC (incl. account CN/DN)";
                }
                else // Party GST
                {
                    // These columns bind to PartyGstRow properties.
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "GSTIN", Binding = new System.Windows.Data.Binding("GSTIN"), Width = new System.Windows.Controls.DataGridLength(1.5, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Party Name", Binding = new System.Windows.Data.Binding("PartyName"), Width = new System.Windows.Controls.DataGridLength(2, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Invoice Count", Binding = new System.Windows.Data.Binding("InvoiceCount"), Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Taxable", Binding = new System.Windows.Data.Binding("Taxable"), Width = new System.Windows.Controls.DataGridLength(1.5, System.Windows.Controls.DataGridLengthUnitType.Star) });
                    ReportGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "GST Amount", Binding = new System.Windows.Data.Binding("GSTAmount"), Width = new System.Windows.Controls.DataGridLength(1.5, System.Windows.Controls.DataGridLengthUnitType.Star) });

                    // Sales items are grouped by their invoice's PartyId. The invoice count takes
                    // distinct invoice ids, so several items from one invoice count once; for
                    // example, 3 items across 2 invoices give "2".
                    var partyReport = salesItems
                        .GroupBy(s => s.SalesInvoice.PartyId)
                        .Select(g =>
                        {
                            // One master lookup is made for each party group, and a party not
                            // found shows "N/A" in both its GSTIN and its name.
                            var party = master.Parties.FirstOrDefault(p => p.Id == g.Key);
                            return new PartyGstRow
                            {
                                GSTIN = party?.GSTIN ?? "N/A",
                                PartyName = party?.Name ?? "N/A",
                                InvoiceCount = g.Select(x => x.SalesInvoiceId).Distinct().Count().ToString(),
                                Taxable = g.Sum(x => x.Amount - x.GSTAmount).ToString("N2"),
                                GSTAmount = g.Sum(x => x.GSTAmount).ToString("N2")
                            };
                        })
                        .ToList();
                    // Append account-voucher GST per party (CN/DN)
                    foreach (var voucherGroup in voucherLines.Where(l => l.Side == GstReportSide.Output).GroupBy(l => l.PartyId))
                    {
                        // Voucher output lines are grouped by PartyId, so each party's voucher
                        // totals are summed before they are merged into the report.
                        var party = master.Parties.FirstOrDefault(p => p.Id == voucherGroup.Key);
                        decimal vTaxable = voucherGroup.Sum(x => x.TaxableAmount);
                        decimal vGst = voucherGroup.Sum(x => x.GstAmount);
                        // The match is made on the displayed party name rather than on the id.
                        // Every party that is not found shows "N/A", so all of them land in a
                        // single "N/A" row.
                        var existing = partyReport.FirstOrDefault(p => p.PartyName == (party?.Name ?? "N/A"));
                        if (existing == null)
                        {
                            // A party that appears only in vouchers gets an invoice count of "0".
                            // When a matching row exists, its invoice count is left as it is.
                            partyReport.Add(new PartyGstRow
                            {
                                GSTIN = party?.GSTIN ?? "N/A",
                                PartyName = party?.Name ?? "N/A",
                                InvoiceCount = "0",
                                Taxable = vTaxable.ToString("N2"),
                                GSTAmount = vGst.ToString("N2")
                            });
                        }
                        else
                        {
                            // The row's values are kept as formatted strings, so they are parsed
                            // back before the voucher totals are added. The PartyGstRow is changed
                            // in place, so the list entry updates without being replaced.
                            existing.Taxable = (decimal.Parse(existing.Taxable) + vTaxable).ToString("N2");
                            existing.GSTAmount = (decimal.Parse(existing.GSTAmount) + vGst).ToString("N2");
                        }
                    }

                    // Parties are sorted by GST amount, largest first. NumberStyles.Any accepts
                    // the thousands separators in the formatted strings, so "1,234.50" parses as
                    // 1234.50.
                    partyReport = partyReport.OrderByDescending(p => decimal.Parse(p.GSTAmount, NumberStyles.Any)).ToList();
                    ReportGrid.ItemsSource = partyReport;
                    StatusText.Text = $"Party GST: {partyReport.Count} parties (incl. account CN/DN)";
                }
            }
            catch (Exception ex)
            {
                // Any failure during the queries or the grid build is only shown in a message. The
                // summary texts and grid keep whatever was set before the exception.
                MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the whole report from the current picker and combo box values.
        /// </summary>
        private void ShowReport_Click(object sender, RoutedEventArgs e) => LoadReport();

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using var yearContext = _databaseManager.GetActiveYearContext();
                // The file name carries only the date, and File.WriteAllLines overwrites an
                // existing file. A second export on the same day therefore replaces the first one
                // on the desktop.
                var fileName = $"GSTReport_{DateTime.Now:yyyyMMdd}.csv";
                var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), fileName);

                var csvLines = new List<string>();
                // The header row comes from the current column headers, so it always matches the
                // report type that was last loaded.
                var headers = ReportGrid.Columns.Select(c => c.Header?.ToString() ?? "");
                csvLines.Add(string.Join(",", headers));

                // Rows are the display objects bound to the grid, so values are exported exactly
                // as formatted on screen.
                foreach (var item in ReportGrid.ItemsSource)
                {
                    var row = new List<string>();
                    foreach (var column in ReportGrid.Columns)
                    {
                        // Only text columns with a Binding add a cell. The cell value is read by
                        // reflection from the property named in the binding path.
                        var binding = (column as System.Windows.Controls.DataGridTextColumn)?.Binding as System.Windows.Data.Binding;
                        if (binding != null)
                        {
                            var prop = item!.GetType().GetProperty(binding.Path?.Path ?? "");
                            // Commas inside values are swapped for semicolons so they do not split
                            // the field. For example, "Pen, Pencil" becomes "Pen; Pencil" and
                            // "1,234.50" becomes "1;234.50".
                            row.Add(prop?.GetValue(item)?.ToString()?.Replace(",", ";") ?? "");
                        }
                    }
                    csvLines.Add(string.Join(",", row));
                }

                File.WriteAllLines(filePath, csvLines);
                MessageBox.Show($"Exported to:\n{filePath}", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// PreviewKeyDown tunnels before any child control sees the key, so Enter anywhere in the
        /// window closes it and is marked as handled.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Close();
                e.Handled = true;
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Acts only on an Enter key that no earlier handler has marked as handled.
            if (e.Key == System.Windows.Input.Key.Enter && !e.Handled)
            {
                Close();
                e.Handled = true;
            }
        }
    }


}
