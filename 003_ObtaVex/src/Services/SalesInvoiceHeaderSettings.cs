/*
 * Holds default layout values for the sales invoice header: for each control, whether it is
 * visible, its width, its tab position and whether Tab stops on it. The object is plain data.
 * SalesInvoiceHeaderSettingsService fills it from JSON and writes it back, so property names act
 * as the file's keys.
 */
namespace ObtaVex.Services
{
    /// <summary>
    /// Stores visibility, width, and tab order settings for Sales Invoice Header controls
    /// </summary>
    public class SalesInvoiceHeaderSettings
    {
        /// <summary>
        /// Tab orders run from 1 for Series to 11 for Remarks in the defaults. Two controls given
        /// the same number leave their relative order to the UI.
        /// </summary>
        public bool SeriesVisible { get; set; } = true;
        public int SeriesWidth { get; set; } = 100;
        public int SeriesTabOrder { get; set; } = 1;
        public bool SeriesTabStop { get; set; } = true;

        /// <summary>
        /// InvoiceNo has visibility, width and tab order but no TabStop property, so the file
        /// cannot control whether Tab lands on it.
        /// </summary>
        public bool InvoiceNoVisible { get; set; } = true;
        public int InvoiceNoWidth { get; set; } = 120;
        public int InvoiceNoTabOrder { get; set; } = 2;

        public bool DateVisible { get; set; } = true;
        public int DateWidth { get; set; } = 110;
        public int DateTabOrder { get; set; } = 3;
        public bool DateTabStop { get; set; } = true;

        public bool PartyVisible { get; set; } = true;
        public int PartyWidth { get; set; } = 180;
        public int PartyTabOrder { get; set; } = 4;
        public bool PartyTabStop { get; set; } = true;

        public bool TransportVisible { get; set; } = true;
        public int TransportWidth { get; set; } = 130;
        public int TransportTabOrder { get; set; } = 5;
        public bool TransportTabStop { get; set; } = true;

        public bool SalesmanVisible { get; set; } = true;
        public int SalesmanWidth { get; set; } = 100;
        public int SalesmanTabOrder { get; set; } = 6;
        public bool SalesmanTabStop { get; set; } = true;

        public bool ChallanNoVisible { get; set; } = true;
        public int ChallanNoWidth { get; set; } = 85;
        public int ChallanNoTabOrder { get; set; } = 7;
        public bool ChallanNoTabStop { get; set; } = true;

        public bool ChallanDateVisible { get; set; } = true;
        public int ChallanDateWidth { get; set; } = 95;
        public int ChallanDateTabOrder { get; set; } = 8;
        public bool ChallanDateTabStop { get; set; } = true;

        public bool OrderNoVisible { get; set; } = true;
        public int OrderNoWidth { get; set; } = 85;
        public int OrderNoTabOrder { get; set; } = 9;
        public bool OrderNoTabStop { get; set; } = true;

        public bool OrderDateVisible { get; set; } = true;
        public int OrderDateWidth { get; set; } = 95;
        public int OrderDateTabOrder { get; set; } = 10;
        public bool OrderDateTabStop { get; set; } = true;

        /// <summary>
        /// Remarks has no width setting, unlike the other header controls.
        /// </summary>
        public bool RemarksVisible { get; set; } = true;
        public int RemarksTabOrder { get; set; } = 11;
        public bool RemarksTabStop { get; set; } = true;

        /// <summary>
        /// These five sections have only a tab-stop flag, with no visibility, width or order
        /// values.
        /// </summary>
        public bool DiscountTabStop { get; set; } = true;
        public bool OtherChargesTabStop { get; set; } = true;
        public bool OtherChargesGstTabStop { get; set; } = true;
        public bool TcsTdsTabStop { get; set; } = true;
        public bool AdjustmentTabStop { get; set; } = true;
    }
}
