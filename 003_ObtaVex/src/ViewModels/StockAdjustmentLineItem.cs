/*
 * A single editable row in a stock adjustment grid that compares the counted rack quantity with
 * the system quantity. Stored fields raise change notification only when their value really
 * changes. AdjustmentQty, Amount, PtrAmount and PtsAmount are computed on each read, so every
 * setter whose field feeds one of them must also raise that computed name, or grid cells go stale.
 * Typed expiry text is parsed and normalised through ExpiryDateService.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Views;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ObtaVex.ViewModels
{
    /// <summary>
    /// Line item for stock adjustment entry grid.
    /// </summary>
    public class StockAdjustmentLineItem : INotifyPropertyChanged
    {
        private int _serialNo;
        private int _productId;
        private string _productName = string.Empty;
        private string _pack = string.Empty;
        private string _batchNo = string.Empty;
        private string _expiryText = string.Empty;
        private decimal _systemQty;
        private decimal _rackQty;
        private decimal _rate;
        private decimal _ptr;
        private decimal _pts;

        public int SerialNo { get => _serialNo; set { if (_serialNo == value) return; _serialNo = value; OnPropertyChanged(); } }
        public int ProductId { get => _productId; set { if (_productId == value) return; _productId = value; OnPropertyChanged(); } }
        public string ProductName { get => _productName; set { if (_productName == value) return; _productName = value; OnPropertyChanged(); } }
        public string Pack { get => _pack; set { if (_pack == value) return; _pack = value; OnPropertyChanged(); } }
        public string BatchNo { get => _batchNo; set { if (_batchNo == value) return; _batchNo = value; OnPropertyChanged(); } }
        /// <summary>
        /// Set only as a side effect of a successful ExpiryText parse and raises no notification
        /// itself; a failed parse leaves the previous date in place.
        /// </summary>
        public DateTime? ExpiryDate { get; set; }
        public string ExpiryText
        {
            get => _expiryText;
            set
            {
                // Compares the raw input before normalisation, so entering text that differs only
                // from the raw text, not from the formatted form, still runs the parse.
                if (_expiryText == value) return;
                _expiryText = value;
                if (ExpiryDateService.TryParse(value, out var dt, out var formatted))
                {
                    ExpiryDate = dt;
                    // On a successful parse the stored text is swapped for the service's formatted
                    // form, so the notification below pushes the normalised text back to the cell.
                    if (!string.Equals(_expiryText, formatted, StringComparison.Ordinal))
                    {
                        _expiryText = formatted;
                    }
                }
                OnPropertyChanged();
            }
        }
        public decimal SystemQty { get => _systemQty; set { if (_systemQty == value) return; _systemQty = value; OnPropertyChanged(); NotifyAdjustmentAmounts(); } }
        public decimal RackQty { get => _rackQty; set { if (_rackQty == value) return; _rackQty = value; OnPropertyChanged(); NotifyAdjustmentAmounts(); } }
        /// <summary>
        /// Positive means more counted on the rack than the system records, negative means a
        /// shortage: SystemQty 10 and RackQty 7 give -3.
        /// </summary>
        public decimal AdjustmentQty => RackQty - SystemQty;
        public decimal Rate { get => _rate; set { if (_rate == value) return; _rate = value; OnPropertyChanged(); OnPropertyChanged(nameof(Amount)); } }
        /// <summary>
        /// Carries the sign of AdjustmentQty: -3 units at Rate 5 give Amount -15.
        /// </summary>
        public decimal Amount => AdjustmentQty * Rate;
        public decimal Ptr { get => _ptr; set { if (_ptr == value) return; _ptr = value; OnPropertyChanged(); OnPropertyChanged(nameof(PtrAmount)); } }
        public decimal Pts { get => _pts; set { if (_pts == value) return; _pts = value; OnPropertyChanged(); OnPropertyChanged(nameof(PtsAmount)); } }
        public decimal PtrAmount => AdjustmentQty * Ptr;
        public decimal PtsAmount => AdjustmentQty * Pts;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Both quantities feed all four computed values, so a change to either must raise every
        /// name here.
        /// </summary>
        private void NotifyAdjustmentAmounts()
        {
            OnPropertyChanged(nameof(AdjustmentQty));
            OnPropertyChanged(nameof(Amount));
            OnPropertyChanged(nameof(PtrAmount));
            OnPropertyChanged(nameof(PtsAmount));
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
