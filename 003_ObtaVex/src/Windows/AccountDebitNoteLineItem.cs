/*
 * Holds one editable line of an account debit note as a bindable object: each property stores its
 * value in a backing field and raises PropertyChanged under its own name. The class does no
 * arithmetic. Quantity, rate, discount, tax and net figures are stored exactly as assigned, and
 * nothing links one field to another.
 */
using System.ComponentModel;

namespace ObtaVex.Windows
{
    public class AccountDebitNoteLineItem : INotifyPropertyChanged
    {
        private string _hsnCode = string.Empty;
        private string _description = string.Empty;
        /// <summary>
        /// Qty starts at 1, while every other decimal field starts at decimal's default of 0.
        /// </summary>
        private decimal _qty = 1;
        private decimal _rate;
        private decimal _discountPercent;
        private decimal _discountAmount;
        /// <summary>
        /// TaxableAmount, the GST rates and amounts, and NetAmount are not derived from Qty, Rate
        /// or the discounts here. Whoever sets them must keep them consistent.
        /// </summary>
        private decimal _taxableAmount;
        private decimal _gstRate;
        private decimal _igstRate;
        private decimal _cgstAmount;
        private decimal _sgstAmount;
        private decimal _igstAmount;
        private decimal _gstAmount;
        private decimal _netAmount;

        /// <summary>
        /// Every setter raises PropertyChanged even when the new value equals the old one. The
        /// string setters do not reject null.
        /// </summary>
        public string HSNCode { get => _hsnCode; set { _hsnCode = value; OnPropertyChanged(nameof(HSNCode)); } }
        public string Description { get => _description; set { _description = value; OnPropertyChanged(nameof(Description)); } }
        public decimal Qty { get => _qty; set { _qty = value; OnPropertyChanged(nameof(Qty)); } }
        public decimal Rate { get => _rate; set { _rate = value; OnPropertyChanged(nameof(Rate)); } }
        public decimal DiscountPercent { get => _discountPercent; set { _discountPercent = value; OnPropertyChanged(nameof(DiscountPercent)); } }
        public decimal DiscountAmount { get => _discountAmount; set { _discountAmount = value; OnPropertyChanged(nameof(DiscountAmount)); } }
        public decimal TaxableAmount { get => _taxableAmount; set { _taxableAmount = value; OnPropertyChanged(nameof(TaxableAmount)); } }
        public decimal GSTRate { get => _gstRate; set { _gstRate = value; OnPropertyChanged(nameof(GSTRate)); } }
        public decimal IGSTRate { get => _igstRate; set { _igstRate = value; OnPropertyChanged(nameof(IGSTRate)); } }
        public decimal CGSTAmount { get => _cgstAmount; set { _cgstAmount = value; OnPropertyChanged(nameof(CGSTAmount)); } }
        public decimal SGSTAmount { get => _sgstAmount; set { _sgstAmount = value; OnPropertyChanged(nameof(SGSTAmount)); } }
        public decimal IGSTAmount { get => _igstAmount; set { _igstAmount = value; OnPropertyChanged(nameof(IGSTAmount)); } }
        public decimal GSTAmount { get => _gstAmount; set { _gstAmount = value; OnPropertyChanged(nameof(GSTAmount)); } }
        public decimal NetAmount { get => _netAmount; set { _netAmount = value; OnPropertyChanged(nameof(NetAmount)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The null-conditional invoke makes a change with no subscribers a no-op.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
