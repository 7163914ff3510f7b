/*
 * Stores one employee's row in a payroll run: copied code, name and designation, pay parts, days
 * in month and days present, and the earned, recovered and net amounts. This class does not derive
 * Earned or NetPay from the other fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ObtaVex.Models
{
    public class PayrollRunLine
    {
        public int Id { get; set; }
        public int PayrollRunId { get; set; }
        public int FinancialYearId { get; set; }
        public int EmployeeId { get; set; }  // Party (PartyGroup.Staff) id

        [Required, MaxLength(50)]
        public string EmployeeCode { get; set; } = string.Empty;
        [Required, MaxLength(200)]
        public string EmployeeName { get; set; } = string.Empty;
        [MaxLength(100)]
        public string Designation { get; set; } = string.Empty;

        public decimal Basic { get; set; }
        public decimal Allowances { get; set; }
        public decimal FixedDeductions { get; set; }
        public int DaysInMonth { get; set; }
        public int DaysPresent { get; set; }
        public decimal Earned { get; set; }
        public decimal AdvanceRecovery { get; set; }
        public decimal NetPay { get; set; }

        /// <summary>
        /// Names PayrollRunId as the key, and null! only silences the nullable warning, so the
        /// reference is null until loaded or assigned.
        /// </summary>
        [ForeignKey("PayrollRunId")]
        public PayrollRun PayrollRun { get; set; } = null!;
    }
}
