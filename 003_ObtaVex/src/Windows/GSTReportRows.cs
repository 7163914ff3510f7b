namespace ObtaVex.Windows
{
    /// <summary>One tax slab of the GST summary grid; amounts are pre-formatted text.</summary>
    public class GstSummaryRow
    {
        public string GSTRate { get; set; } = string.Empty;
        public string TaxableSales { get; set; } = string.Empty;
        public string CGST { get; set; } = string.Empty;
        public string SGST { get; set; } = string.Empty;
        public string TotalGST { get; set; } = string.Empty;
    }

    /// <summary>One HSN/SAC code of the HSN summary grid; amounts are pre-formatted text.</summary>
    public class HsnSummaryRow
    {
        public string HSNCode { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string UQC { get; set; } = string.Empty;
        public string Qty { get; set; } = string.Empty;
        public string Taxable { get; set; } = string.Empty;
        public string GSTRate { get; set; } = string.Empty;
    }

    /// <summary>One party of the party GST grid; amounts are pre-formatted text.</summary>
    public class PartyGstRow
    {
        public string GSTIN { get; set; } = string.Empty;
        public string PartyName { get; set; } = string.Empty;
        public string InvoiceCount { get; set; } = string.Empty;
        public string Taxable { get; set; } = string.Empty;
        public string GSTAmount { get; set; } = string.Empty;
    }
}
