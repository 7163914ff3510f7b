/*
 * A WPF form for creating or editing one employee and the salary figures that apply from a chosen
 * month, saved through a shared MasterDbContext. The constructor attaches navigation and date or
 * numeric input behaviour to the fields, and the form is filled once the control is loaded. Either
 * a blank new employee with defaults or an existing employee with its latest salary revision is
 * shown. Saving starts from the button or F10. It validates the fields, stores the employee, then
 * adds or updates the revision for the first day of the effective month, calls the callback and
 * closes the enclosing MDIChildWindow.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class EmployeeMasterEditControl : UserControl
{
    /// <summary>
    /// Shared with the caller, so entities tracked here outlive a failed save and are undone in the
    /// catch block of ExecuteSave.
    /// </summary>
    private readonly MasterDbContext _context;
    /// <summary>
    /// Null means the form is creating a new employee.
    /// </summary>
    private readonly Employee? _employee;
    private readonly Action _onSaved;
    /// <summary>
    /// Holds the employee this control added, from just before its first SaveChanges. A later
    /// attempt then updates that same entity instead of adding a second one.
    /// </summary>
    private Employee? _newEmployee;

    public EmployeeMasterEditControl(MasterDbContext context, Employee? employee, Action onSaved)
    {
        InitializeComponent();
        WireInputs();
        _context = context;
        _employee = employee;
        _onSaved = onSaved;
        Loaded += (_, _) => LoadForm();
    }

    private void LoadForm()
    {
        var salesmen = _context.Salesmen
            .OrderBy(s => s.Name)
            .Select(s => new SalesmanChoice { Id = s.Id, Name = s.Name })
            .ToList();
        // The entry with a null Id at index 0 stands for no salesman, and it is the fallback when
        // an employee's SalesmanId matches no listed salesman.
        salesmen.Insert(0, new SalesmanChoice { Id = null, Name = "— none —" });
        SalesmanCombo.ItemsSource = salesmen;

        if (_employee == null)
        {
            CodeTextBox.Text = NextCode();
            JoinDateText.Text = FormatDate(DateTime.Today);
            // Defaults to the first day of the current month; for example, 17/03/2024 today gives
            // 01/03/2024.
            EffectiveDateText.Text = FormatDate(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
            IsActiveCheckBox.IsChecked = true;
            SalesmanCombo.SelectedIndex = 0;
            CodeTextBox.Focus();
            return;
        }

        CodeTextBox.Text = _employee.Code;
        NameTextBox.Text = _employee.Name;
        DesignationTextBox.Text = _employee.Designation ?? string.Empty;
        PhoneTextBox.Text = _employee.Phone ?? string.Empty;
        JoinDateText.Text = FormatDate(_employee.JoinDate);
        LeftDateText.Text = _employee.LeftDate.HasValue ? FormatDate(_employee.LeftDate.Value) : string.Empty;
        BankNameTextBox.Text = _employee.BankName ?? string.Empty;
        AccountNoTextBox.Text = _employee.BankAccountNo ?? string.Empty;
        IfscTextBox.Text = _employee.BankIfsc ?? string.Empty;
        IsActiveCheckBox.IsChecked = _employee.IsActive;
        SalesmanCombo.SelectedItem =
            salesmen.FirstOrDefault(s => s.Id == _employee.SalesmanId) ?? salesmen[0];

        // The newest revision by EffectiveFrom is shown, with the higher Id winning when two share
        // a date.
        var latest = _employee.SalaryRevisions
            .OrderByDescending(r => r.EffectiveFrom)
            .ThenByDescending(r => r.Id)
            .FirstOrDefault();
        if (latest == null)
        {
            EffectiveDateText.Text = FormatDate(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
        }
        else
        {
            EffectiveDateText.Text = FormatDate(latest.EffectiveFrom);
            // "0.##" shows at most two decimals and drops trailing zeros; for example, 12500.50
            // shows as 12500.5 and 12000 as 12000.
            BasicTextBox.Text = latest.Basic.ToString("0.##");
            AllowancesTextBox.Text = latest.Allowances.ToString("0.##");
            DeductionsTextBox.Text = latest.FixedDeductions.ToString("0.##");
        }

        NameTextBox.Focus();
    }

    private void WireInputs()
    {
        foreach (TextBox box in new[]
        {
            CodeTextBox, NameTextBox, DesignationTextBox, PhoneTextBox, JoinDateText,
            LeftDateText, BankNameTextBox, AccountNoTextBox, IfscTextBox, EffectiveDateText,
            BasicTextBox, AllowancesTextBox, DeductionsTextBox
        })
            NavigationService.AttachNavigationHandler(box);

        NavigationService.AttachNavigationHandler(SalesmanCombo);
        NavigationService.AttachNavigationHandler(IsActiveCheckBox);

        TransactionFieldInputHelper.AttachDateField(JoinDateText);
        TransactionFieldInputHelper.AttachDateField(LeftDateText);
        TransactionFieldInputHelper.AttachDateField(EffectiveDateText);
        TransactionFieldInputHelper.AttachNumericField(BasicTextBox);
        TransactionFieldInputHelper.AttachNumericField(AllowancesTextBox);
        TransactionFieldInputHelper.AttachNumericField(DeductionsTextBox);
    }

    /// <summary>
    /// Invariant culture keeps the slashes literal whatever the user's regional date separator is.
    /// </summary>
    private static string FormatDate(DateTime date) => date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// On success the normalised display text is written back into the box and the time part is
    /// dropped. On failure it warns, focuses the box and returns false so the caller stops the
    /// save.
    /// </summary>
    private static bool TryReadDate(TextBox box, string label, out DateTime date)
    {
        if (DateEntryService.TryParse(box.Text, out date, out var display))
        {
            box.Text = display;
            date = date.Date;
            return true;
        }

        MessageBox.Show($"Enter {label} as dd/mm/yyyy.", "Employee", MessageBoxButton.OK, MessageBoxImage.Warning);
        box.Focus();
        date = default;
        return false;
    }

    private string NextCode()
    {
        // Starts at the employee count plus one and steps up until no stored code matches. With 3
        // employees and EMP0004 already taken, the result is EMP0005. Past 9999 the number simply
        // grows wider.
        var next = _context.Employees.Count() + 1;
        string code;
        do
        {
            code = $"EMP{next:0000}";
            next++;
        } while (_context.Employees.Any(e => e.Code == code));

        return code;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => ExecuteSave();
    private void Close_Click(object sender, RoutedEventArgs e) => CloseChild();

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (KeyboardService.IsKey(e, Key.F10))
        {
            ExecuteSave();
            e.Handled = true;
            return;
        }

        // Escape closes without saving; any unsaved edits in the fields are discarded.
        if (e.Key == Key.Escape)
        {
            CloseChild();
            e.Handled = true;
        }
    }

    private void ExecuteSave()
    {
        // Code and name are stored in upper case, so the duplicate-code check below compares the
        // upper-cased code.
        var code = InputService.ToUppercase(CodeTextBox.Text.Trim());
        var name = InputService.ToUppercase(NameTextBox.Text.Trim());
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Code and name are required.", "Employee", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!TryReadDate(JoinDateText, "the joining date", out var joinDate))
            return;

        DateTime? leftDate = null;
        // The leaving date is optional; a blank box saves it as null.
        if (!string.IsNullOrWhiteSpace(LeftDateText.Text))
        {
            if (!TryReadDate(LeftDateText, "the leaving date", out var left))
                return;
            // Only an earlier date is rejected, so leaving on the joining day is accepted.
            if (left.Date < joinDate.Date)
            {
                MessageBox.Show("The leaving date cannot be before the joining date.", "Employee", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            leftDate = left.Date;
        }

        if (!TryReadDate(EffectiveDateText, "the month this pay starts from", out var effectiveFrom))
            return;

        // Blank amounts count as zero, and the first invalid amount stops the checks.
        if (!TryMoney(BasicTextBox.Text, out var basic) ||
            !TryMoney(AllowancesTextBox.Text, out var allowances) ||
            !TryMoney(DeductionsTextBox.Text, out var deductions))
        {
            MessageBox.Show("Basic, allowances and fixed deductions must be zero or more.", "Employee", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The record being edited or added is excluded so it does not clash with its own code; 0
        // is used while nothing has been stored yet.
        var excludeId = (_employee ?? _newEmployee)?.Id ?? 0;
        if (_context.Employees.Any(e => e.Code == code && e.Id != excludeId))
        {
            MessageBox.Show($"Employee code {code} is already used.", "Employee", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // _newEmployee is reused when an earlier attempt stored the employee but then failed
            // on the revision.
            var employee = _employee ?? _newEmployee ?? new Employee { CreatedDate = DateTime.Now };
            if (_employee == null && _newEmployee == null)
            {
                _newEmployee = employee;
                _context.Employees.Add(employee);
            }

            employee.Code = code;
            employee.Name = name;
            employee.Designation = BlankToNull(DesignationTextBox.Text);
            employee.Phone = BlankToNull(PhoneTextBox.Text);
            employee.JoinDate = joinDate.Date;
            employee.LeftDate = leftDate;
            employee.BankName = BlankToNull(BankNameTextBox.Text);
            employee.BankAccountNo = BlankToNull(AccountNoTextBox.Text);
            employee.BankIfsc = BlankToNull(IfscTextBox.Text);
            employee.IsActive = IsActiveCheckBox.IsChecked == true;
            employee.SalesmanId = (SalesmanCombo.SelectedItem as SalesmanChoice)?.Id;
            employee.ModifiedDate = DateTime.Now;
            // The first SaveChanges gives a new employee its Id, which the salary revision needs
            // as EmployeeId.
            _context.SaveChanges();

            // Revisions are keyed by the first day of the month, so 15/06/2024 becomes 01/06/2024.
            // Saving again for the same month overwrites that revision's amounts instead of adding
            // another.
            var monthStart = new DateTime(effectiveFrom.Year, effectiveFrom.Month, 1);
            // The tracked Local set is checked first, so a revision added in a failed attempt and
            // still tracked is reused; only then is the database queried.
            var revision = _context.EmployeeSalaryRevisions.Local
                .FirstOrDefault(r => r.EmployeeId == employee.Id && r.EffectiveFrom == monthStart)
                ?? _context.EmployeeSalaryRevisions
                .FirstOrDefault(r => r.EmployeeId == employee.Id && r.EffectiveFrom == monthStart);
            if (revision == null)
            {
                revision = new EmployeeSalaryRevision
                {
                    EmployeeId = employee.Id,
                    EffectiveFrom = monthStart
                };
                _context.EmployeeSalaryRevisions.Add(revision);
            }

            revision.Basic = basic;
            revision.Allowances = allowances;
            revision.FixedDeductions = deductions;
            _context.SaveChanges();

            // The callback runs only after both saves have succeeded, and before the window
            // closes.
            _onSaved();
            CloseChild();
        }
        catch (Exception ex)
        {
            // A new employee whose first save failed is not kept in the shared context; once
            // stored, it is kept so a retry updates it instead of adding another.
            if (_newEmployee != null && _context.Entry(_newEmployee).State == Microsoft.EntityFrameworkCore.EntityState.Added)
            {
                _context.Entry(_newEmployee).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                _newEmployee = null;
            }
            else if (_employee != null && _context.Entry(_employee).State == Microsoft.EntityFrameworkCore.EntityState.Modified)
            {
                // Copying the original values back and marking the entity Unchanged keeps the
                // unsaved edits from being written by a later SaveChanges on the shared context.
                _context.Entry(_employee).CurrentValues.SetValues(_context.Entry(_employee).OriginalValues);
                _context.Entry(_employee).State = Microsoft.EntityFrameworkCore.EntityState.Unchanged;
            }
            MessageBox.Show(ex.Message, "Employee", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Blank text is valid and gives 0. Text that does not parse, or a negative number, returns
    /// false with 0. Any other value is rounded through PayrollCalculator.RoundMoney.
    /// </summary>
    private static bool TryMoney(string text, out decimal value)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = 0;
            return true;
        }
        if (!decimal.TryParse(text.Trim(), out value) || value < 0)
        {
            value = 0;
            return false;
        }

        value = PayrollCalculator.RoundMoney(value);
        return true;
    }

    /// <summary>
    /// Text that is null or only whitespace becomes null; other text is stored trimmed.
    /// </summary>
    private static string? BlankToNull(string? text)
    {
        var trimmed = text?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Walks up the visual tree to the nearest MDIChildWindow and closes it; if there is none,
    /// nothing happens.
    /// </summary>
    private void CloseChild()
    {
        var parent = this as DependencyObject;
        while (parent != null)
        {
            if (parent is MDIChildWindow child)
            {
                child.Close();
                break;
            }

            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }
    }

    /// <summary>
    /// A row in the salesman combo box, where a null Id means no salesman is linked.
    /// </summary>
    private sealed class SalesmanChoice
    {
        public int? Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
