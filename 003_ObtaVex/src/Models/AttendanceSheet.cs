using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models
{
    /// <summary>
    /// Monthly attendance. Days are bits of a mask (bit 0 = day 1): HolidayMask marks holidays,
    /// each line's PresentMask the days the employee was present.
    /// </summary>
    public class AttendanceSheet : IFinancialYearScoped
    {
        public int Id { get; set; }
        public int FinancialYearId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int HolidayMask { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime? ModifiedDate { get; set; }

        public virtual List<AttendanceSheetLine> Lines { get; set; } = new();
    }

    public class AttendanceSheetLine : IFinancialYearScoped
    {
        public int Id { get; set; }
        public int AttendanceSheetId { get; set; }
        public int FinancialYearId { get; set; }
        public int EmployeeId { get; set; }
        [MaxLength(50)] public string EmployeeCode { get; set; } = string.Empty;
        [MaxLength(200)] public string EmployeeName { get; set; } = string.Empty;
        public int PresentMask { get; set; }

        public virtual AttendanceSheet? AttendanceSheet { get; set; }
    }
}
