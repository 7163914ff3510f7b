/*
 * Defines a document-numbering series for one voucher module and an optional financial year. It
 * holds a code, an optional prefix and suffix, a padding width, a start number, the current number
 * and a reset frequency. The class only stores these values and contains no logic that builds or
 * advances a number.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models
{
    public class VoucherSeries
    {
        public int Id { get; set; }
        public VoucherModule Module { get; set; }

        /// <summary>Financial year the series belongs to.</summary>
        public int? FinancialYearId { get; set; }

        [Required, MaxLength(20)]
        public string Code { get; set; } = string.Empty;

        [MaxLength(50)]
        public string? LegacyCode { get; set; }

        [MaxLength(100)]
        public string? Name { get; set; }

        [MaxLength(20)]
        public string? Prefix { get; set; }

        /// <summary>Numeric padding width, e.g. 5 for INV00001.</summary>
        public int Padding { get; set; } = 5;

        [MaxLength(20)]
        public string? Suffix { get; set; }

        /// <summary>
        /// Defaults to 0 while StartNumber defaults to 1. Nothing here advances it or relates it to
        /// StartNumber.
        /// </summary>
        public int CurrentNumber { get; set; }

        /// <summary>Number the series starts from.</summary>
        public int StartNumber { get; set; } = 1;

        /// <summary>
        /// Defaults to a reset once per financial year.
        /// </summary>
        public SeriesResetFrequency ResetFrequency { get; set; } = SeriesResetFrequency.FinancialYear;

        /// <summary>
        /// Nothing here prevents more than one series in a module from being marked as the default.
        /// </summary>
        public bool IsDefault { get; set; }

        public bool IsActive { get; set; } = true;

        public DateTime CreatedDate { get; set; } = DateTime.Now;

        public DateTime? ModifiedDate { get; set; }

        public virtual FinancialYear? FinancialYear { get; set; }
    }
}
