/*
 * Plain data holder for one line's rate values, scheme text, item and batch closing quantities,
 * and a HasBatch flag; it has no logic.
 */
namespace ObtaVex.Services
{
    public sealed class LineRateDetails
    {
        public decimal Mrp { get; set; }

        public decimal Ptr { get; set; }

        public decimal Pts { get; set; }

        public decimal Epr { get; set; }

        public decimal Npr { get; set; }

        public string Scheme { get; set; } = string.Empty;

        public decimal ItemClosingQty { get; set; }

        public decimal BatchClosingQty { get; set; }

        public bool HasBatch { get; set; }
    }
}
