/*
 * Computes, stores and posts monthly salary for the active financial year, reading employees,
 * salary revisions and ledgers from the master database and keeping attendance sheets and payroll
 * runs in the year database. Attendance saved by SaveAttendance feeds BuildLines, which returns
 * unsaved per-employee lines. SaveDraft normalizes those lines and stores them as a Draft run.
 * PostAsync turns a Draft into a journal voucher and, when net pay is above zero, a payment
 * voucher, then marks the run Posted. CancelAsync deletes those vouchers and marks the run
 * Cancelled. Only a Draft can be edited, posted or deleted, and a new run is refused while its
 * month already has one that is not cancelled.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Posts a month's salary as one journal voucher plus, when any of the pay is
/// paid out, one payment voucher.
///
/// The journal is the whole of the double entry:
///
///     Dr  Salary and wages     gross earned
///         Cr  Staff advance       advance recovered this month
///         Cr  Salary payable      the rest
///
/// The payment leaves the cash or bank ledger for the amount paid:
///
///     Dr  Salary payable
///         Cr  Cash / Bank
/// </summary>
public sealed class PayrollService
{
    /// <summary>
    /// LookupLedgerIds resolves each of these three codes to a party id at posting time and throws
    /// if any is missing. This ledger takes the journal's single debit, the month's total earned
    /// pay.
    /// </summary>
    public const string SalaryExpenseCode = "EXP-005";

    /// <summary>
    /// Credited with the month's total advance recovery, and only when that total is above zero.
    /// </summary>
    public const string StaffAdvanceCode = "ADV-002";

    /// <summary>
    /// Credited with the total net pay in the journal, then named as the party of the payment
    /// voucher for the same amount.
    /// </summary>
    public const string SalaryPayableCode = "LIA-SAL";

    /// <summary>
    /// Found is false when the month has no saved sheet; BuildLines then counts calendar days
    /// instead of attendance. Present maps each employee id to the present mask stored for that
    /// employee.
    /// </summary>
    private readonly record struct AttendanceSnapshot(
        bool Found,
        int HolidayMask,
        Dictionary<int, int> Present);

    /// <summary>
    /// Supplies the master, active-year and unfiltered-year contexts. Each method opens its own
    /// short-lived context and disposes it before returning.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    /// <summary>
    /// Saves and deletes the journal and payment vouchers. Posting and cancelling touch vouchers
    /// only through this engine.
    /// </summary>
    private readonly ITransactionEngine _transactionEngine;

    /// <summary>
    /// PostAsync calls EnsureDefaults before looking up the three ledger codes.
    /// </summary>
    private readonly ISystemLedgerAccountService _ledgers;

    public PayrollService(IDatabaseManager databaseManager, ITransactionEngine transactionEngine, ISystemLedgerAccountService ledgers)
    {
        _databaseManager = databaseManager;
        _transactionEngine = transactionEngine;
        _ledgers = ledgers;
    }

    /// <summary>
    /// The whole months of the open financial year, oldest first. This offers every
    /// month the year covers rather than only the ones with payroll in them.
    /// </summary>
    public IReadOnlyList<PayrollMonthChoice> ListMonths()
    {
        // The open year's start and end dates bound both the loop and the whole-month test.
        FinancialYearReportScope scope = FinancialYearReportScope.Resolve(_databaseManager);
        List<PayrollMonthChoice> months = new List<PayrollMonthChoice>();
        // The loop starts on the 1st of the start month, so a year that begins mid-month still
        // tests that month and then drops it below.
        for (DateTime day = new DateTime(scope.FyStartDate.Year, scope.FyStartDate.Month, 1); day <= scope.FyEndDate; day = day.AddMonths(1))
        {
            DateTime monthEnd = day.AddMonths(1).AddDays(-1);
            // A month is offered only if it lies wholly inside the year. A year starting on the
            // 15th loses its first month because that month's 1st falls before the start.
            // RequireMonth applies the same rule, so every month listed here passes it.
            if (day.Date >= scope.FyStartDate.Date && monthEnd.Date <= scope.FyEndDate.Date)
            {
                months.Add(new PayrollMonthChoice(day.Year, day.Month));
            }
        }

        return months;
    }

    /// <summary>Active ledgers in the cash and bank groups, the only ones that can pay an employee.</summary>
    public IReadOnlyList<PayrollPayAccount> ListPayAccounts()
    {
        EnsureSchema();
        using MasterDbContext master = _databaseManager.GetMasterContext();
        // These ids restrict the party query below to ledgers under group codes 1600 and 1700.
        List<int> groupIds = master.LedgerAccountGroups
            .AsNoTracking()
            .Where(g => g.Code == "1600" || g.Code == "1700")
            .Select(g => new { g.Id, g.Code })
            .Select(g => g.Id)
            .ToList();
        // Maps each of those group ids to its code, so every returned account carries its group
        // code.
        Dictionary<int, string> codeById = master.LedgerAccountGroups
            .AsNoTracking()
            .Where(g => g.Code == "1600" || g.Code == "1700")
            .Select(g => new { g.Id, g.Code })
            .ToDictionary(g => g.Id, g => g.Code);
        // AsEnumerable moves the final projection into memory so the dictionary lookup can run.
        // The lookup cannot miss, because the filter admits only group ids taken from the same two
        // groups.
        return master.Parties
            .AsNoTracking()
            .Where(p => p.IsActive && p.LedgerAccountGroupId != null && groupIds.Contains(p.LedgerAccountGroupId.Value))
            .OrderBy(p => p.Name)
            .Select(p => new { p.Id, p.Name, p.LedgerAccountGroupId })
            .AsEnumerable()
            .Select(p => new PayrollPayAccount(p.Id, p.Name, codeById[p.LedgerAccountGroupId!.Value]))
            .ToList();
    }

    /// <summary>Every payroll for the open financial year, newest month first.</summary>
    public List<PayrollListRow> ListRows()
    {
        EnsureSchema();
        using YearDbContext year = _databaseManager.GetActiveYearContext();
        // Ordering by year, then month, then id puts the newest month first. Within one month, a
        // replacement run appears above the cancelled run it replaced.
        return year.PayrollRuns
            .AsNoTracking()
            .OrderByDescending(r => r.PayYear)
            .ThenByDescending(r => r.PayMonth)
            .ThenByDescending(r => r.Id)
            .AsEnumerable()
            .Select(r => new PayrollListRow
            {
                Id = r.Id,
                PayrollNo = r.PayrollNo,
                Month = PayrollCalculator.MonthLabel(r.PayYear, r.PayMonth),
                Status = r.Status.ToString(),
                Employees = r.EmployeeCount,
                Earned = r.EarnedAmount,
                AdvanceRecovered = r.AdvanceRecovery,
                NetPay = r.NetPay,
                PayFrom = r.PayFromName ?? string.Empty,
                JournalNo = r.JournalNo ?? string.Empty,
                PaymentNo = r.PaymentNo ?? string.Empty
            })
            .ToList();
    }

    /// <summary>The id of this month's payroll that is not cancelled, for the open year.</summary>
    public int? FindActiveRunId(int payYear, int payMonth)
    {
        EnsureSchema();
        // Throws for a month outside the open year before any query runs.
        RequireMonth(payYear, payMonth);
        using YearDbContext year = _databaseManager.GetActiveYearContext();
        // Cancelled runs are skipped. A month whose only run was cancelled returns null, and
        // SaveDraft will accept a new run for it.
        return year.PayrollRuns
            .AsNoTracking()
            .Where(r => r.PayYear == payYear && r.PayMonth == payMonth && r.Status != PayrollRunStatus.Cancelled)
            .Select(r => (int?)r.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Builds one line per employee employed at any point in the month, from the
    /// attendance sheet and the salary revision in force. Nothing is saved.
    /// </summary>
    public List<PayrollLineDraft> BuildLines(int payYear, int payMonth)
    {
        EnsureSchema();
        RequireMonth(payYear, payMonth);
        // MonthEnd is the last day of the month. The queries below compare against the day after
        // it so that any time on that last day still counts.
        DateTime monthStart = PayrollCalculator.MonthStart(payYear, payMonth);
        DateTime monthEnd = PayrollCalculator.MonthEnd(payYear, payMonth);
        // Used as the pay divisor only when the month has no saved attendance sheet.
        int calendarDays = DateTime.DaysInMonth(payYear, payMonth);
        // The sheet is read once for the whole month, not once per employee.
        AttendanceSnapshot attendance = ReadAttendance(payYear, payMonth);

        using MasterDbContext master = _databaseManager.GetMasterContext();
        // Covers joiners and leavers whose employment overlaps any part of the month.
        List<Employee> employees = EligibleEmployees(master.Employees.AsNoTracking(), monthStart, monthEnd)
            .OrderBy(e => e.Name)
            .ToList();
        // Returns before the revision query, so that query never runs with an empty id list.
        if (employees.Count == 0)
        {
            return new List<PayrollLineDraft>();
        }

        List<int> ids = employees.Select(e => e.Id).ToList();
        // Keeps, for each employee, the latest revision effective on or before the month's last
        // day, with ties broken by the highest id. Example: with revisions effective on the 1st
        // and on the 20th, the 20th one prices the whole month. A revision effective next month is
        // ignored.
        Dictionary<int, EmployeeSalaryRevision> revisionFor = master.EmployeeSalaryRevisions
            .AsNoTracking()
            .Where(r => ids.Contains(r.EmployeeId) && r.EffectiveFrom < monthEnd.AddDays(1))
            .AsEnumerable()
            .GroupBy(r => r.EmployeeId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(r => r.EffectiveFrom).ThenByDescending(r => r.Id).First());

        List<PayrollLineDraft> lines = new List<PayrollLineDraft>();
        foreach (Employee employee in employees)
        {
            // An employee with no revision in force gets no line at all, so that employee drops
            // off the payroll without any error.
            if (!revisionFor.TryGetValue(employee.Id, out EmployeeSalaryRevision? salary))
            {
                continue;
            }

            int algorithmDays;
            int fullDays;
            if (attendance.Found)
            {
                // An employee missing from a saved sheet, such as one added after it was saved,
                // gets the default mask built from join date, leave date and the sheet's holiday
                // mask.
                int present = attendance.Present.TryGetValue(employee.Id, out int mask)
                    ? mask : AttendanceCalculator.DefaultPresentMask(employee.JoinDate, employee.LeftDate, payYear, payMonth, attendance.HolidayMask);
                AttendanceCalculator.Count count =
                    AttendanceCalculator.Tally(employee.JoinDate, employee.LeftDate, payYear, payMonth, attendance.HolidayMask, present);
                // With a sheet, both paid days and the divisor come from the attendance tally, so
                // DaysInMonth can differ from the calendar length.
                algorithmDays = count.PaidDays;
                fullDays = AttendanceCalculator.PayDivisor(count);
            }
            else
            {
                // Without a sheet, days present come from the join and leave dates alone, and the
                // divisor is the calendar length of the month.
                algorithmDays = PayrollCalculator.DefaultDaysPresent(employee.JoinDate, employee.LeftDate, payYear, payMonth);
                fullDays = calendarDays;
            }

            // The revision's amounts and the days pair go to PayrollCalculator, which holds the
            // earning formula.
            decimal earned = PayrollCalculator.EarnedPay(salary.Basic, salary.Allowances, salary.FixedDeductions, algorithmDays, fullDays);

            // Recovery starts at zero and net pay equals earned pay. NormalizeLines recomputes net
            // pay once a recovery has been entered.
            lines.Add(new PayrollLineDraft
            {
                EmployeeId = employee.Id,
                EmployeeCode = employee.Code,
                EmployeeName = employee.Name,
                Designation = employee.Designation ?? string.Empty,
                Basic = salary.Basic,
                Allowances = salary.Allowances,
                FixedDeductions = salary.FixedDeductions,
                DaysInMonth = fullDays,
                DaysPresent = algorithmDays,
                Earned = earned,
                AdvanceRecovery = 0,
                NetPay = earned
            });
        }

        return lines;
    }

    /// <summary>The saved attendance for a month, for every employee employed in it.</summary>
    public AttendanceMonthDraft LoadAttendance(int year, int month)
    {
        EnsureSchema();
        RequireMonth(year, month);
        DateTime monthStart = PayrollCalculator.MonthStart(year, month);
        DateTime monthEnd = PayrollCalculator.MonthEnd(year, month);

        using MasterDbContext master = _databaseManager.GetMasterContext();
        // Name then code gives a stable order when two employees share a name.
        List<Employee> employees = EligibleEmployees(master.Employees.AsNoTracking(), monthStart, monthEnd)
            .OrderBy(e => e.Name)
            .ThenBy(e => e.Code)
            .ToList();

        using YearDbContext year2 = _databaseManager.GetActiveYearContext();
        // AsNoTracking is enough here, since nothing is written back.
        AttendanceSheet? sheet = year2.AttendanceSheets
            .AsNoTracking()
            .Include(s => s.Lines)
            .FirstOrDefault(s => s.Year == year && s.Month == month);

        // A missing sheet yields a holiday mask of zero. The value returned here is used for the
        // default masks and is also handed back to the caller.
        int holidayMask = AttendanceCalculator.WithoutSundays(sheet?.HolidayMask ?? 0, year, month);
        // ToDictionary would throw on a repeated employee id. SaveAttendance refuses duplicates,
        // so a saved sheet holds one line per employee.
        Dictionary<int, AttendanceSheetLine> savedLines = sheet?.Lines.ToDictionary(l => l.EmployeeId) ?? new Dictionary<int, AttendanceSheetLine>();

        List<AttendanceLineDraft> lines = new List<AttendanceLineDraft>();
        foreach (Employee employee in employees)
        {
            // Only currently eligible employees are listed. A saved line for someone no longer
            // eligible is not returned.
            int mask = savedLines.TryGetValue(employee.Id, out AttendanceSheetLine? saved)
                ? saved.PresentMask
                : AttendanceCalculator.DefaultPresentMask(employee.JoinDate, employee.LeftDate, year, month, holidayMask);
            lines.Add(new AttendanceLineDraft
            {
                EmployeeId = employee.Id,
                EmployeeCode = employee.Code,
                EmployeeName = employee.Name,
                JoinDate = employee.JoinDate,
                LeftDate = employee.LeftDate,
                PresentMask = mask
            });
        }

        return new AttendanceMonthDraft
        {
            Year = year,
            Month = month,
            HolidayMask = holidayMask,
            IsSaved = sheet != null,
            Lines = lines
        };
    }

    /// <summary>Stores a month's attendance, replacing any attendance already saved for it.</summary>
    public void SaveAttendance(int year, int month, int holidayMask, IReadOnlyList<AttendanceLineDraft> lines)
    {
        EnsureSchema();
        RequireOpenYear();
        RequireMonth(year, month);
        // The holiday mask is clipped to the month's days, then passed through the same
        // WithoutSundays step that LoadAttendance applies. Saved and reloaded holiday masks
        // therefore match.
        holidayMask = AttendanceCalculator.WithoutSundays(AttendanceCalculator.ClipToMonth(holidayMask, year, month), year, month);
        FinancialYearReportScope activeYear = FinancialYearReportScope.Resolve(_databaseManager);
        using YearDbContext year2 = _databaseManager.GetActiveYearContext();
        using IDbContextTransaction dbTransaction = year2.Database.BeginTransaction();
        AttendanceSheet? sheet = year2.AttendanceSheets
            .Include(s => s.Lines)
            .FirstOrDefault(s => s.Year == year && s.Month == month);
        // A new sheet needs create permission and an existing one needs edit permission. The check
        // runs inside the transaction, before anything is changed.
        if (sheet == null)
        {
            UserAuthorization.EnsureCanCreateTransactions("attendance");
            sheet = new AttendanceSheet
            {
                FinancialYearId = activeYear.FinancialYearId,
                Year = year,
                Month = month,
                CreatedDate = DateTime.Now
            };
            year2.AttendanceSheets.Add(sheet);
        }
        else
        {
            UserAuthorization.EnsureCanEditTransactions("attendance");
            // Removing the lines from the context deletes their rows. Clearing the collection
            // makes the new lines replace the old ones rather than join them.
            year2.AttendanceSheetLines.RemoveRange(sheet.Lines);
            sheet.Lines.Clear();
            sheet.ModifiedDate = DateTime.Now;
        }

        sheet.HolidayMask = holidayMask;
        HashSet<int> seen = new HashSet<int>();
        foreach (AttendanceLineDraft line in lines)
        {
            // A missing or zero employee id aborts the whole save, since SaveChanges has not run
            // yet.
            if (line.EmployeeId <= 0)
            {
                throw new InvalidOperationException("An attendance row is missing its employee.");
            }

            // Duplicate employee ids are refused. This keeps the ToDictionary calls in
            // LoadAttendance and ReadAttendance from throwing.
            if (!seen.Add(line.EmployeeId))
            {
                throw new InvalidOperationException($"{line.EmployeeName} is on this attendance sheet more than once.");
            }

            // Lines are not checked against eligibility. Each present mask is clipped to the
            // month's days, like the holiday mask.
            sheet.Lines.Add(new AttendanceSheetLine
            {
                FinancialYearId = activeYear.FinancialYearId,
                EmployeeId = line.EmployeeId,
                EmployeeCode = line.EmployeeCode ?? string.Empty,
                EmployeeName = line.EmployeeName ?? string.Empty,
                PresentMask = AttendanceCalculator.ClipToMonth(line.PresentMask, year, month)
            });
        }

        year2.SaveChanges();
        dbTransaction.Commit();
    }

    /// <summary>
    /// Returns null for an unknown id. Otherwise returns a detached copy of the run, with its lines
    /// ordered by employee name and converted by ToDraft.
    /// </summary>
    public PayrollRunDetail? Load(int payrollRunId)
    {
        EnsureSchema();
        using YearDbContext year = _databaseManager.GetActiveYearContext();
        PayrollRun? run = year.PayrollRuns
            .AsNoTracking()
            .Include(r => r.Lines)
            .FirstOrDefault(r => r.Id == payrollRunId);
        if (run == null)
        {
            return null;
        }

        return new PayrollRunDetail
        {
            Id = run.Id,
            PayrollNo = run.PayrollNo,
            PayYear = run.PayYear,
            PayMonth = run.PayMonth,
            PayDate = run.PayDate,
            Status = run.Status,
            PayFromPartyId = run.PayFromPartyId,
            PayFromName = run.PayFromName,
            JournalNo = run.JournalNo,
            PaymentNo = run.PaymentNo,
            Remarks = run.Remarks,
            Lines = run.Lines
                .OrderBy(l => l.EmployeeName)
                .Select(ToDraft)
                .ToList()
        };
    }

    /// <summary>Stores a draft payroll, replacing its lines each time.</summary>
    public int SaveDraft(int? payrollRunId, int payYear, int payMonth, DateTime payDate, int? payFromPartyId, string? remarks, IReadOnlyList<PayrollLineDraft> lines)
    {
        // A null or non-positive id means a new run and needs create permission. A positive id
        // needs edit permission.
        if (payrollRunId is > 0)
        {
            UserAuthorization.EnsureCanEditTransactions("payroll");
        }
        else
        {
            UserAuthorization.EnsureCanCreateTransactions("payroll");
        }
        EnsureSchema();
        RequireOpenYear();
        RequireMonth(payYear, payMonth);
        RequirePayDate(payDate);
        // Validation runs before the transaction opens, so bad lines throw before anything is read
        // for writing.
        List<PayrollLineDraft> normalized = NormalizeLines(lines);
        // An unknown party id gives a null name, but the id itself is still stored.
        string? payFromName = LookupPayFromName(payFromPartyId);

        FinancialYearReportScope activeYear = FinancialYearReportScope.Resolve(_databaseManager);
        using YearDbContext year = _databaseManager.GetActiveYearContext();
        using IDbContextTransaction dbTransaction = year.Database.BeginTransaction();
        PayrollRun run;
        if (payrollRunId is > 0)
        {
            // An existing run must still be a Draft and keep its original month. The
            // month-uniqueness check below is only needed for new runs.
            run = year.PayrollRuns.Include(r => r.Lines).FirstOrDefault(r => r.Id == payrollRunId)
                  ?? throw new InvalidOperationException("This payroll could not be found.");
            if (run.Status != PayrollRunStatus.Draft)
            {
                throw new InvalidOperationException("A posted payroll cannot be changed. Cancel it first.");
            }

            if (run.PayYear != payYear || run.PayMonth != payMonth)
            {
                throw new InvalidOperationException("The payroll month cannot be changed after the sheet is saved.");
            }

            // As with attendance, the old line rows are deleted and the collection is cleared
            // before the new lines are added.
            year.PayrollRunLines.RemoveRange(run.Lines);
            run.Lines.Clear();
        }
        else
        {
            // Only a cancelled run frees its month. A Draft or a Posted run for the same month
            // blocks a new one.
            if (year.PayrollRuns.Any(r => r.PayYear == payYear && r.PayMonth == payMonth && r.Status != PayrollRunStatus.Cancelled))
            {
                throw new InvalidOperationException($"A payroll for {PayrollCalculator.MonthLabel(payYear, payMonth)} already exists.");
            }

            run = new PayrollRun
            {
                PayrollNo = NextPayrollNo(year, payYear, payMonth),
                FinancialYearId = activeYear.FinancialYearId,
                PayYear = payYear,
                PayMonth = payMonth,
                CreatedDate = DateTime.Now
            };
            year.PayrollRuns.Add(run);
        }

        run.PayDate = payDate.Date;
        run.PayFromPartyId = payFromPartyId;
        run.PayFromName = payFromName;
        // Blank or whitespace-only remarks are stored as null, and other remarks are trimmed.
        run.Remarks = string.IsNullOrWhiteSpace(remarks) ? null : remarks.Trim();
        run.ModifiedDate = DateTime.Now;
        // Header totals are recomputed from the normalized lines on every save, so the header
        // always agrees with the lines it stores.
        run.EmployeeCount = normalized.Count;
        run.EarnedAmount = normalized.Sum(l => l.Earned);
        run.AdvanceRecovery = normalized.Sum(l => l.AdvanceRecovery);
        run.NetPay = normalized.Sum(l => l.NetPay);

        foreach (PayrollLineDraft draft in normalized)
        {
            run.Lines.Add(new PayrollRunLine
            {
                FinancialYearId = activeYear.FinancialYearId,
                EmployeeId = draft.EmployeeId,
                EmployeeCode = draft.EmployeeCode,
                EmployeeName = draft.EmployeeName,
                Designation = draft.Designation,
                Basic = draft.Basic,
                Allowances = draft.Allowances,
                FixedDeductions = draft.FixedDeductions,
                DaysInMonth = draft.DaysInMonth,
                DaysPresent = draft.DaysPresent,
                Earned = draft.Earned,
                AdvanceRecovery = draft.AdvanceRecovery,
                NetPay = draft.NetPay
            });
        }

        year.SaveChanges();
        dbTransaction.Commit();
        // For a new run, SaveChanges assigns the id that is returned here.
        return run.Id;
    }

    /// <summary>
    /// Posts a draft payroll: one journal voucher, and a payment voucher for the pay
    /// that is actually paid out. Both vouchers are dated the pay date and saved
    /// through the normal transaction engine.
    /// </summary>
    public async Task<PayrollRunDetail> PostAsync(int payrollRunId)
    {
        UserAuthorization.EnsureCanCreateTransactions("payroll");
        EnsureSchema();
        RequireOpenYear();
        // EnsureDefaults runs first, so the default ledgers exist before LookupLedgerIds needs
        // them.
        _ledgers.EnsureDefaults();

        PayrollRunDetail detail;
        using (YearDbContext year = _databaseManager.GetActiveYearContext())
        {
            // This read only checks the status. The data used for posting comes from Load, which
            // returns the same run as a detail object.
            PayrollRun run = year.PayrollRuns.Include(r => r.Lines).AsNoTracking().FirstOrDefault(r => r.Id == payrollRunId)
                             ?? throw new InvalidOperationException("This payroll could not be found.");
            if (run.Status != PayrollRunStatus.Draft)
            {
                throw new InvalidOperationException("Only a draft payroll can be posted.");
            }

            detail = Load(payrollRunId) ?? throw new InvalidOperationException("This payroll could not be found.");
        }

        // A run with no lines, or with zero earned pay on every line, has nothing to debit, so it
        // is refused.
        if (detail.Lines.Count == 0 || detail.Lines.All(l => l.Earned == 0))
        {
            throw new InvalidOperationException("There is no earned pay to post.");
        }

        // Each saved line has NetPay equal to Earned minus AdvanceRecovery, so a run stored
        // through SaveDraft balances. Example: earned 30000 with recovery 5000 gives a debit of
        // 30000 against credits of 5000 and 25000.
        decimal debit = detail.Lines.Sum(l => l.Earned);
        decimal advanceCredit = detail.Lines.Sum(l => l.AdvanceRecovery);
        decimal payableCredit = detail.Lines.Sum(l => l.NetPay);
        // The check compares the three totals exactly. A mismatch stops posting before any voucher
        // exists.
        if (debit != advanceCredit + payableCredit)
        {
            throw new InvalidOperationException("This payroll does not balance. Save it again, then post.");
        }

        (int expenseId, int advanceId, int payableId) = LookupLedgerIds();
        string narration = $"Salary for {PayrollCalculator.MonthLabel(detail.PayYear, detail.PayMonth)} ({detail.PayrollNo})";

        JournalDto journal = new JournalDto
        {
            VoucherDate = detail.PayDate,
            Narration = narration,
            Items = new List<JournalItemDto>
            {
                new JournalItemDto { PartyId = expenseId, DebitAmount = debit, Narration = narration }
            }
        };
        // Zero-amount credit items are left out. When all pay is recovered as advance, net pay is
        // zero, the journal has only the expense debit and the advance credit, and no payment
        // voucher follows.
        if (payableCredit > 0)
        {
            journal.Items.Add(new JournalItemDto { PartyId = payableId, CreditAmount = payableCredit, Narration = narration });
        }
        if (advanceCredit > 0)
        {
            journal.Items.Add(new JournalItemDto { PartyId = advanceId, CreditAmount = advanceCredit, Narration = narration });
        }

        // A pay-from ledger is needed only when something is paid out. It is checked before either
        // voucher is saved.
        if (payableCredit > 0 && detail.PayFromPartyId is not > 0)
        {
            throw new InvalidOperationException("Choose the cash or bank ledger to pay from.");
        }

        // These record which vouchers exist, so the catch block can remove exactly those.
        JournalVoucher? postedJournal = null;
        PaymentVoucher? postedPayment = null;
        try
        {
            // The steps run in a fixed order: journal, then payment, then the status change. A
            // failure at any step undoes the vouchers already saved.
            postedJournal = await _transactionEngine.SaveJournal(journal);
            if (payableCredit > 0)
            {
                postedPayment = await _transactionEngine.SavePayment(new PaymentDto
                {
                    VoucherDate = detail.PayDate,
                    PartyId = payableId,
                    Amount = payableCredit,
                    CashBankAmount = payableCredit,
                    BankPartyId = detail.PayFromPartyId,
                    Mode = PayMode(detail.PayFromPartyId!.Value),
                    Narration = narration,
                    PartyNarration = narration,
                    CashBankNarration = narration
                });
            }

            // MarkPosted checks the Draft status again. If another post marked the run first, this
            // call throws and its own vouchers are deleted below.
            MarkPosted(payrollRunId, postedJournal, postedPayment);
        }
        catch
        {
            // The payment is deleted before the journal, the same order CancelAsync uses. A delete
            // that throws InvalidOperationException is skipped, so the original failure is still
            // the one rethrown.
            if (postedPayment != null)
            {
                try { await _transactionEngine.DeletePaymentVoucher(postedPayment.Id); }
                catch (InvalidOperationException) { }
            }
            if (postedJournal != null)
            {
                try { await _transactionEngine.DeleteJournalVoucher(postedJournal.Id); }
                catch (InvalidOperationException) { }
            }

            throw;
        }

        // Reloading picks up the voucher numbers saved by MarkPosted. The detail read before
        // posting is the fallback if the reload finds nothing.
        return Load(payrollRunId) ?? detail;
    }

    /// <summary>
    /// Cancels a posted payroll by deleting its vouchers through the normal engine
    /// delete, then marking the payroll cancelled.
    /// </summary>
    public async Task CancelAsync(int payrollRunId)
    {
        UserAuthorization.EnsureCanDeleteTransactions("payroll");
        EnsureSchema();
        RequireOpenYear();

        int? paymentId;
        int? journalId;
        using (YearDbContext year = _databaseManager.GetActiveYearContext())
        {
            PayrollRun run = year.PayrollRuns.AsNoTracking().FirstOrDefault(r => r.Id == payrollRunId)
                             ?? throw new InvalidOperationException("This payroll could not be found.");
            // Drafts and cancelled runs are refused. A Draft is removed with DeleteDraft instead.
            if (run.Status != PayrollRunStatus.Posted)
            {
                throw new InvalidOperationException("Only a posted payroll can be cancelled.");
            }

            // The voucher ids are copied out so the context can close before the awaited deletes.
            paymentId = run.PaymentVoucherId;
            journalId = run.JournalVoucherId;
        }

        // The payment goes first, then the journal. Either one may already be gone, and
        // DeleteIfPresent allows for that.
        if (paymentId is > 0)
        {
            await DeleteIfPresent(() => _transactionEngine.DeletePaymentVoucher(paymentId.Value));
        }
        if (journalId is > 0)
        {
            await DeleteIfPresent(() => _transactionEngine.DeleteJournalVoucher(journalId.Value));
        }

        using YearDbContext marking = _databaseManager.GetActiveYearContext();
        PayrollRun run2 = marking.PayrollRuns.FirstOrDefault(r => r.Id == payrollRunId)
                          ?? throw new InvalidOperationException("This payroll could not be found.");
        run2.Status = PayrollRunStatus.Cancelled;
        run2.CancelledDate = DateTime.Now;
        run2.ModifiedDate = DateTime.Now;
        run2.JournalVoucherId = null;
        run2.PaymentVoucherId = null;
        marking.SaveChanges();
    }

    /// <summary>A voucher that is already gone needs no removing.</summary>
    private static async Task DeleteIfPresent(Func<Task> delete)
    {
        try
        {
            await delete();
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            // Nothing to remove.
        }
    }

    /// <summary>
    /// Only a Draft can be deleted. Its line rows are removed explicitly before the run itself, all
    /// in one SaveChanges.
    /// </summary>
    public void DeleteDraft(int payrollRunId)
    {
        UserAuthorization.EnsureCanDeleteTransactions("payroll");
        EnsureSchema();
        using YearDbContext year = _databaseManager.GetActiveYearContext();
        PayrollRun run = year.PayrollRuns.Include(r => r.Lines).FirstOrDefault(r => r.Id == payrollRunId)
                         ?? throw new InvalidOperationException("This payroll could not be found.");
        if (run.Status != PayrollRunStatus.Draft)
        {
            throw new InvalidOperationException("Only a draft payroll can be deleted. Cancel a posted payroll instead.");
        }

        year.PayrollRunLines.RemoveRange(run.Lines);
        year.PayrollRuns.Remove(run);
        year.SaveChanges();
    }

    /// <summary>True once an employee appears on any payroll or attendance sheet.</summary>
    public bool EmployeeIsOnAPayroll(int employeeId)
    {
        EnsureSchema();
        using YearDbContext year = _databaseManager.GetUnfilteredYearContext();
        // Uses the unfiltered year context instead of the active-year context used elsewhere. No
        // status is filtered, so lines on cancelled runs count too.
        return year.PayrollRunLines.AsNoTracking().Any(l => l.EmployeeId == employeeId)
               || year.AttendanceSheetLines.AsNoTracking().Any(l => l.EmployeeId == employeeId);
    }

    public string FirmName()
    {
        using MasterDbContext master = _databaseManager.GetMasterContext();
        // Returns the first firm's name, or an empty string when there is none.
        return master.MainFirms.AsNoTracking().Select(f => f.Name).FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Uses a fresh tracked context and a second Draft check. When nothing was paid out, the
    /// payment is null, and the payment id and number are stored as null.
    /// </summary>
    private void MarkPosted(int payrollRunId, JournalVoucher journal, PaymentVoucher? payment)
    {
        using YearDbContext year = _databaseManager.GetActiveYearContext();
        PayrollRun run = year.PayrollRuns.FirstOrDefault(r => r.Id == payrollRunId)
                         ?? throw new InvalidOperationException("This payroll could not be found.");
        if (run.Status != PayrollRunStatus.Draft)
        {
            throw new InvalidOperationException("This payroll was already posted.");
        }

        run.Status = PayrollRunStatus.Posted;
        run.PostedDate = DateTime.Now;
        run.ModifiedDate = DateTime.Now;
        run.JournalVoucherId = journal.Id;
        run.JournalNo = journal.VoucherNo;
        run.PaymentVoucherId = payment?.Id;
        run.PaymentNo = payment?.VoucherNo;
        year.SaveChanges();
    }

    /// <summary>
    /// Lines are checked in order, and the first bad line throws with the employee's name. An empty
    /// or null list is refused outright.
    /// </summary>
    private static List<PayrollLineDraft> NormalizeLines(IReadOnlyList<PayrollLineDraft> lines)
    {
        if (lines == null || lines.Count == 0)
        {
            throw new InvalidOperationException("Load employees before saving the payroll.");
        }

        List<PayrollLineDraft> normalized = new List<PayrollLineDraft>();
        HashSet<int> seen = new HashSet<int>();
        foreach (PayrollLineDraft line in lines)
        {
            if (!seen.Add(line.EmployeeId))
            {
                throw new InvalidOperationException($"Employee {line.EmployeeName} is on this payroll more than once.");
            }

            if (line.DaysInMonth <= 0)
            {
                throw new InvalidOperationException($"Working days for {line.EmployeeName} must be at least 1.");
            }

            // Days present must lie from 0 to 62. Days in month only needs to be at least 1.
            if (line.DaysPresent < 0 || line.DaysPresent > 62)
            {
                throw new InvalidOperationException($"Days present for {line.EmployeeName} must be from 0 to 62.");
            }

            // Earned pay is rounded before the sign check, and the rounded figure is what gets
            // stored.
            decimal earned = PayrollCalculator.RoundMoney(line.Earned);
            if (earned < 0)
            {
                throw new InvalidOperationException($"Earned pay for {line.EmployeeName} cannot be negative.");
            }

            // Recovery passes through ClampAdvance with the earned pay, and net pay is earned
            // minus that result. Example: earned 12000 with a clamped recovery of 2000 stores net
            // 10000, keeping the balance PostAsync requires.
            decimal advance = PayrollCalculator.ClampAdvance(earned, line.AdvanceRecovery);
            normalized.Add(new PayrollLineDraft
            {
                EmployeeId = line.EmployeeId,
                EmployeeCode = line.EmployeeCode,
                EmployeeName = line.EmployeeName,
                Designation = line.Designation ?? string.Empty,
                Basic = line.Basic,
                Allowances = line.Allowances,
                FixedDeductions = line.FixedDeductions,
                DaysInMonth = line.DaysInMonth,
                DaysPresent = line.DaysPresent,
                Earned = earned,
                AdvanceRecovery = advance,
                NetPay = earned - advance
            });
        }

        return normalized;
    }

    private string? LookupPayFromName(int? partyId)
    {
        // No pay-from ledger gives a null name. An id that matches no party also gives null.
        if (partyId is not > 0)
        {
            return null;
        }

        using MasterDbContext master = _databaseManager.GetMasterContext();
        return master.Parties.AsNoTracking().Where(p => p.Id == partyId.Value).Select(p => p.Name).FirstOrDefault();
    }

    private (int expenseId, int advanceId, int payableId) LookupLedgerIds()
    {
        using MasterDbContext master = _databaseManager.GetMasterContext();
        int IdOf(string code, string label)
        {
            // FirstOrDefault returns 0 when no party has the code, and the check below turns that
            // into an error naming the code.
            int id = master.Parties.AsNoTracking().Where(p => p.Code == code).Select(p => p.Id).FirstOrDefault();
            if (id <= 0)
            {
                throw new InvalidOperationException($"Ledger {code} ({label}) is missing. Open the application once so default ledgers can be created.");
            }

            return id;
        }

        // The tuple order matches the deconstruction in PostAsync: expense, then advance, then
        // payable.
        return (IdOf(SalaryExpenseCode, "Salary & Wages"), IdOf(StaffAdvanceCode, "Staff Advance"), IdOf(SalaryPayableCode, "Salary Payable"));
    }

    /// <summary>
    /// Cash or bank is read from the ledger's own group. Anything that is not cash
    /// is filed as a bank payment.
    /// </summary>
    private PaymentMode PayMode(int partyId)
    {
        using MasterDbContext master = _databaseManager.GetMasterContext();
        int? groupId = master.Parties.AsNoTracking().Where(p => p.Id == partyId).Select(p => p.LedgerAccountGroupId).FirstOrDefault();
        // A party with no group, or a non-positive group id, is treated as cash.
        if (groupId is null or <= 0)
        {
            return PaymentMode.Cash;
        }

        string? code = master.LedgerAccountGroups.AsNoTracking().Where(g => g.Id == groupId.Value).Select(g => g.Code).FirstOrDefault();
        // Only group code 1700, compared without regard to case, gives Cash. Any other code,
        // including 1600 or a group that is not found, gives NEFT.
        return string.Equals(code, "1700", StringComparison.OrdinalIgnoreCase) ? PaymentMode.Cash : PaymentMode.NEFT;
    }

    private static string NextPayrollNo(YearDbContext year, int payYear, int payMonth)
    {
        // Example: if PAY-YYYY-MM and PAY-YYYY-MM-2 are both taken, the next number is
        // PAY-YYYY-MM-3.
        string stem = $"PAY-{payYear:0000}-{payMonth:00}";
        // Every run counts, including cancelled ones, so a replacement for a cancelled month gets
        // a suffix. The comparison ignores case.
        HashSet<string> taken = year.PayrollRuns.Select(r => r.PayrollNo).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(stem))
        {
            return stem;
        }

        // The loop ends because the set of taken numbers is finite.
        for (int suffix = 2; ; suffix++)
        {
            string candidate = $"{stem}-{suffix}";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    private void RequireMonth(int payYear, int payMonth)
    {
        // The month range is checked before any month dates are built.
        if (payMonth is < 1 or > 12)
        {
            throw new InvalidOperationException("Choose a payroll month.");
        }

        FinancialYearReportScope scope = FinancialYearReportScope.Resolve(_databaseManager);
        DateTime monthStart = PayrollCalculator.MonthStart(payYear, payMonth);
        DateTime monthEnd = PayrollCalculator.MonthEnd(payYear, payMonth);
        // The month must lie wholly inside the open year, the same rule ListMonths uses to build
        // its choices.
        if (monthStart < scope.FyStartDate.Date || monthEnd > scope.FyEndDate.Date)
        {
            throw new InvalidOperationException($"{PayrollCalculator.MonthLabel(payYear, payMonth)} is outside the open financial year.");
        }
    }

    private void RequirePayDate(DateTime payDate)
    {
        FinancialYearReportScope scope = FinancialYearReportScope.Resolve(_databaseManager);
        if (!scope.ContainsDate(payDate))
        {
            throw new InvalidOperationException("The pay date must be inside the open financial year.");
        }
    }

    /// <summary>
    /// Blocks writes only when the active year appears in the available years and is marked
    /// read-only. A year that is not found does not block anything.
    /// </summary>
    private void RequireOpenYear()
    {
        FinancialYearInfo? year = _databaseManager.GetAvailableYears().FirstOrDefault(y => y.FinancialYearId == _databaseManager.ActiveFinancialYearId);
        if (year?.IsReadOnly == true)
        {
            throw new InvalidOperationException("This financial year is closed, so payroll and attendance cannot be saved.");
        }
    }

    private AttendanceSnapshot ReadAttendance(int year, int month)
    {
        using YearDbContext context = _databaseManager.GetActiveYearContext();
        AttendanceSheet? sheet = context.AttendanceSheets
            .AsNoTracking()
            .Include(s => s.Lines)
            .FirstOrDefault(s => s.Year == year && s.Month == month);
        // A missing sheet gives Found false, so BuildLines uses calendar-day counting.
        if (sheet == null)
        {
            return new AttendanceSnapshot(false, 0, new Dictionary<int, int>());
        }

        return new AttendanceSnapshot(true, sheet.HolidayMask, sheet.Lines.ToDictionary(l => l.EmployeeId, l => l.PresentMask));
    }

    private static IQueryable<Employee> EligibleEmployees(IQueryable<Employee> employees, DateTime monthStart, DateTime monthEnd)
    {
        // An employee is on the payroll for any month that overlaps employment,
        // including a leaver.
        return employees
            .Where(e => e.JoinDate < monthEnd.AddDays(1))
            .Where(e => e.LeftDate == null || e.LeftDate >= monthStart)
            .Where(e => e.IsActive || e.LeftDate != null);
    }

    /// <summary>The payroll tables come from migrations, which do not all run on an older database file.</summary>
    private void EnsureSchema()
    {
        // Both the master and year upgraders run on every call, master first.
        using (MasterDbContext master = _databaseManager.GetMasterContext())
        {
            MasterDatabaseSchemaUpgrader.EnsureUpToDate(master);
        }

        using YearDbContext year = _databaseManager.GetActiveYearContext();
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
    }

    /// <summary>
    /// Copies a stored line back into the draft shape that BuildLines and SaveDraft use, field for
    /// field.
    /// </summary>
    private static PayrollLineDraft ToDraft(PayrollRunLine line)
    {
        return new PayrollLineDraft
        {
            EmployeeId = line.EmployeeId,
            EmployeeCode = line.EmployeeCode,
            EmployeeName = line.EmployeeName,
            Designation = line.Designation,
            Basic = line.Basic,
            Allowances = line.Allowances,
            FixedDeductions = line.FixedDeductions,
            DaysInMonth = line.DaysInMonth,
            DaysPresent = line.DaysPresent,
            Earned = line.Earned,
            AdvanceRecovery = line.AdvanceRecovery,
            NetPay = line.NetPay
        };
    }
}
