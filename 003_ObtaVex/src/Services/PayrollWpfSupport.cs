/*
 * Computes prorated salary and prints payroll runs as WPF FlowDocuments. PayrollCalculator
 * supplies month bounds, join- and leave-aware default days, earned pay, advance recovery capped
 * at earned pay, and net pay, all rounded to two places. PayrollDocumentBuilder turns a
 * PayrollRunDetail into a salary register table or into one payslip per page. Both documents sort
 * lines by employee name, describe the posting state through VoucherLine, and format amounts with
 * IndianNumberFormat.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

using ObtaVex.Models;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public static class PayrollCalculator
{
    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    public static decimal RoundMoney(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    public static string MonthLabel(int year, int month)
        => new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    public static DateTime MonthStart(int year, int month) => new(year, month, 1);

    /// <summary>
    /// For example, February 2024 gives 1 March minus one day, which is 29 February.
    /// </summary>
    public static DateTime MonthEnd(int year, int month) => MonthStart(year, month).AddMonths(1).AddDays(-1);

    /// <summary>Default days present in a month — join/leave aware, Sundays included.</summary>
    public static int DefaultDaysPresent(DateTime joinDate, DateTime? leftDate, int year, int month)
    {
        var monthStart = MonthStart(year, month);
        var monthEnd = MonthEnd(year, month);
        // The month is clamped to the employment period. For joining on 10 June 2024 with no leave
        // date, from is 10 June and to is 30 June, giving 21 days.
        var from = joinDate.Date > monthStart ? joinDate.Date : monthStart;
        var to = leftDate.HasValue && leftDate.Value.Date < monthEnd ? leftDate.Value.Date : monthEnd;
        // Joining after the month ends, or leaving before it starts, gives 0 instead of a negative
        // count.
        if (to < from) return 0;
        return (to - from).Days + 1;
    }

    /// <summary>
    /// Floors the package at zero when deductions exceed basic plus allowances.
    /// </summary>
    public static decimal MonthlyPackage(decimal basic, decimal allowances, decimal fixedDeductions)
        => Math.Max(0m, basic + allowances - fixedDeductions);

    public static decimal EarnedPay(decimal basic, decimal allowances, decimal fixedDeductions, int daysPresent, int daysInMonth)
    {
        if (daysInMonth <= 0) throw new ArgumentOutOfRangeException(nameof(daysInMonth));
        if (daysPresent < 0) throw new ArgumentOutOfRangeException(nameof(daysPresent));
        // Multiplying before dividing keeps precision until the final rounding. A package of 32000
        // with 20 of 30 days gives 21333.33.
        return RoundMoney(MonthlyPackage(basic, allowances, fixedDeductions) * daysPresent / daysInMonth);
    }

    /// <summary>Advance recovery can never exceed what the employee has earned this month.</summary>
    public static decimal ClampAdvance(decimal earned, decimal advance)
    {
        // The advance is rounded first and then capped. With earned 5000 and advance 7000,
        // recovery is 5000 and net pay is 0. A negative advance recovers nothing.
        var recovery = RoundMoney(advance);
        if (recovery < 0) return 0m;
        return recovery > earned ? earned : recovery;
    }

    public static decimal NetPay(decimal earned, decimal advance) => RoundMoney(earned - ClampAdvance(earned, advance));
}

public static class PayrollDocumentBuilder
{
    /// <summary>
    /// The closing totals are summed from the stored line values.
    /// </summary>
    public static FlowDocument BuildRegister(string firmName, PayrollRunDetail run)
    {
        var doc = NewDocument($"{firmName} — Salary register — {PayrollCalculator.MonthLabel(run.PayYear, run.PayMonth)}");
        doc.Blocks.Add(Title(firmName));
        doc.Blocks.Add(Title("Salary register"));
        doc.Blocks.Add(Body($"{PayrollCalculator.MonthLabel(run.PayYear, run.PayMonth)}    {run.PayrollNo}    {run.Status}"));
        if (!string.IsNullOrWhiteSpace(run.PayFromName))
        {
            doc.Blocks.Add(Body("Paid from " + run.PayFromName));
        }
        doc.Blocks.Add(VoucherLine(run));
        doc.Blocks.Add(RegisterTable(run));
        doc.Blocks.Add(Body($"Earned {Money(run.Lines.Sum(l => l.Earned))}    Advance recovered {Money(run.Lines.Sum(l => l.AdvanceRecovery))}    Net pay {Money(run.Lines.Sum(l => l.NetPay))}"));
        return doc;
    }

    public static FlowDocument BuildPayslips(string firmName, PayrollRunDetail run)
    {
        var doc = NewDocument($"{firmName} — Payslips — {PayrollCalculator.MonthLabel(run.PayYear, run.PayMonth)}");
        var first = true;
        foreach (var line in run.Lines.OrderBy(l => l.EmployeeName))
        {
            // An empty paragraph with a page break comes before every payslip except the first, so
            // each employee starts on a new page.
            if (!first) doc.Blocks.Add(new Paragraph { BreakPageBefore = true });
            first = false;

            doc.Blocks.Add(Title(firmName));
            doc.Blocks.Add(Title("Payslip"));
            doc.Blocks.Add(Body(line.EmployeeName + " (" + line.EmployeeCode + ")"));
            if (!string.IsNullOrWhiteSpace(line.Designation)) doc.Blocks.Add(Body(line.Designation));
            doc.Blocks.Add(Body(PayrollCalculator.MonthLabel(run.PayYear, run.PayMonth) + "    " + run.PayrollNo));
            doc.Blocks.Add(Body($"Days present {line.DaysPresent} of {line.DaysInMonth}"));
            doc.Blocks.Add(Body($"Basic {Money(line.Basic)}    Allowances {Money(line.Allowances)}    Fixed deductions {Money(line.FixedDeductions)}"));
            doc.Blocks.Add(Body("Earned " + Money(line.Earned)));
            doc.Blocks.Add(Body("Advance recovered " + Money(line.AdvanceRecovery)));
            doc.Blocks.Add(Body("Net pay " + Money(line.NetPay)));
            doc.Blocks.Add(VoucherLine(run));
        }
        // If first is still true, the loop never ran, so the document holds only this notice.
        if (first) doc.Blocks.Add(Body("This payroll has no employees."));
        return doc;
    }

    /// <summary>
    /// Page size and padding are in WPF device-independent units of 1/96 inch.
    /// </summary>
    private static FlowDocument NewDocument(string title)
        => new()
        {
            PageWidth = 794,
            PageHeight = 1123,
            PagePadding = new Thickness(48),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12
        };

    private static Paragraph Title(string text) => new(new Run(text))
    {
        FontSize = 18,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 0, 0, 6)
    };

    private static Paragraph Body(string text) => new(new Run(text)) { Margin = new Thickness(0, 0, 0, 4) };

    /// <summary>
    /// Posted runs show both voucher numbers and cancelled runs state that both were reversed; a
    /// missing number prints as a dash. Any other status is reported as a draft.
    /// </summary>
    private static Paragraph VoucherLine(PayrollRunDetail run)
    {
        var text = run.Status == PayrollRunStatus.Posted
            ? $"Journal {run.JournalNo ?? "—"}    Payment {run.PaymentNo ?? "—"}"
            : run.Status == PayrollRunStatus.Cancelled
                ? $"Cancelled. Journal {run.JournalNo ?? "—"} and payment {run.PaymentNo ?? "—"} were reversed."
                : "Draft — not posted to the accounts.";
        return Body(text);
    }

    private static Table RegisterTable(PayrollRunDetail run)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 8) };
        // There are seven widths, one for each of the seven cells passed to Row, in the same
        // order.
        foreach (var width in new[] { 70, 160, 50, 70, 80, 80, 80 })
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(width) });
        }

        var group = new TableRowGroup();
        group.Rows.Add(Row(true, "Code", "Employee", "Days", "Earned", "Advance", "Net pay", "Designation"));
        foreach (var line in run.Lines.OrderBy(l => l.EmployeeName))
        {
            group.Rows.Add(Row(false,
                line.EmployeeCode,
                line.EmployeeName,
                $"{line.DaysPresent}/{line.DaysInMonth}",
                Money(line.Earned),
                Money(line.AdvanceRecovery),
                Money(line.NetPay),
                line.Designation));
        }
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Header cells are bold. Every cell gets only a bottom border, so rows are separated by light
    /// grey lines.
    /// </summary>
    private static TableRow Row(bool header, params string[] cells)
    {
        var row = new TableRow();
        foreach (var text in cells)
        {
            var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(4, 2, 4, 2) };
            row.Cells.Add(new TableCell(paragraph)
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(0, 0, 0, 1),
                FontWeight = header ? FontWeights.Bold : FontWeights.Normal
            });
        }
        return row;
    }

    private static string Money(decimal value) => IndianNumberFormat.Currency(value, 2);
}
