/*
 * Plain mutable data holder for one entry line: the rates Mrp, Ptr, Pts, Epr and Npr, the discount
 * percentages Disc1, Disc2 and Disc4 with their matching amounts and a DiscAmt total, Cgst, Sgst
 * and Igst, margin percentages and amounts, and an IsLineScope flag. It has no logic, so any
 * consistency between percentages, amounts and totals depends on whoever fills it.
 */
namespace ObtaVex.Services
{
    public sealed class EntryLineSummarySnapshot
    {
        public decimal Mrp { get; set; }
        public decimal Ptr { get; set; }

        public decimal Pts { get; set; }

        public decimal Epr { get; set; }

        public decimal Npr { get; set; }

        public decimal Disc1 { get; set; }

        public decimal Disc2 { get; set; }

        public decimal Disc4 { get; set; }

        public decimal Disc1Amt { get; set; }

        public decimal Disc2Amt { get; set; }

        public decimal Disc4Amt { get; set; }

        public decimal DiscAmt { get; set; }

        public decimal Cgst { get; set; }

        public decimal Sgst { get; set; }

        public decimal Igst { get; set; }

        public decimal MarginPercent { get; set; }

        public decimal WholesalerMarginPercent { get; set; }

        public decimal WholesalerMarginAmount { get; set; }

        public decimal RetailerMarginPercent { get; set; }

        public decimal RetailerMarginAmount { get; set; }

        /// <summary>
        /// Company, Scheme and MarginSummaryText start as empty strings rather than null, though a
        /// setter can still assign null.
        /// </summary>
        public string Company { get; set; } = string.Empty;

        public string Scheme { get; set; } = string.Empty;

        public string MarginSummaryText { get; set; } = string.Empty;

        public bool IsLineScope { get; set; }
    }
}
