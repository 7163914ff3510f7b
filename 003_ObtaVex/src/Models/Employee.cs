/*
 * Employee master record with its salary history. Each EmployeeSalaryRevision row belongs to one
 * employee through EmployeeId and holds basic pay, allowances and fixed deductions from its
 * EffectiveFrom date.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

/// <summary>
/// Payroll employee; salary comes from the latest SalaryRevisions row in force.
/// </summary>
public class Employee
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string Code { get; set; } = string.Empty;
    [Required, MaxLength(200)] public string Name { get; set; } = string.Empty;
    [MaxLength(100)] public string? Designation { get; set; }
    [MaxLength(20)] public string? Phone { get; set; }
    public DateTime JoinDate { get; set; }
    /// <summary>
    /// Null when no leaving date is recorded; IsActive is a separate flag and is not derived from
    /// it.
    /// </summary>
    public DateTime? LeftDate { get; set; }
    [MaxLength(100)] public string? BankName { get; set; }
    [MaxLength(30)] public string? BankAccountNo { get; set; }
    [MaxLength(20)] public string? BankIfsc { get; set; }
    /// <summary>
    /// Nullable, so an employee need not have a salesman id.
    /// </summary>
    public int? SalesmanId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }

    /// <summary>
    /// Starts empty, so a new employee has no salary until a revision is added.
    /// </summary>
    public virtual List<EmployeeSalaryRevision> SalaryRevisions { get; set; } = new();
}

/// <summary>
/// Salary in force from EffectiveFrom; one row per employee and date.
/// </summary>
public class EmployeeSalaryRevision
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public decimal Basic { get; set; }
    public decimal Allowances { get; set; }
    public decimal FixedDeductions { get; set; }

    public virtual Employee? Employee { get; set; }
}
