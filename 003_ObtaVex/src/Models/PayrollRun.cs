/*
 * Holds one payroll run as a header with one PayrollRunLine per employee in Lines, tied to a
 * financial year plus PayYear and PayMonth. Optional journal and payment voucher links are each
 * kept as a nullable id with a copied number. EarnedAmount, AdvanceRecovery, NetPay and
 * EmployeeCount are plain stored fields, and nothing in this class recomputes them from Lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ObtaVex.Models
{
    // Snapshot of a generated salary sheet for (FinancialYear, PayYear, PayMonth).
    public class PayrollRun
    {
        public int Id { get; set; }
        public int FinancialYearId { get; set; }

        [Required, MaxLength(50)]
        public string PayrollNo { get; set; } = string.Empty;
        public int PayYear { get; set; }
        public int PayMonth { get; set; }
        public DateTime PayDate { get; set; }
        public PayrollRunStatus Status { get; set; }

        public int? PayFromPartyId { get; set; }
        [MaxLength(200)]
        public string? PayFromName { get; set; }  // staff account at run time

        public int? JournalVoucherId { get; set; }
        [MaxLength(50)]
        public string? JournalNo { get; set; }

        public int? PaymentVoucherId { get; set; }
        [MaxLength(50)]
        public string? PaymentNo { get; set; }

        public decimal EarnedAmount { get; set; }
        public decimal AdvanceRecovery { get; set; }
        public decimal NetPay { get; set; }
        public int EmployeeCount { get; set; }

        [MaxLength(500)]
        public string? Remarks { get; set; }
        /// <summary>
        /// Set from the local clock when the object is built, while PostedDate and CancelledDate
        /// stay null until code sets them.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime? ModifiedDate { get; set; }
        public DateTime? PostedDate { get; set; }
        public DateTime? CancelledDate { get; set; }

        public List<PayrollRunLine> Lines { get; set; } = new();
    }
}
