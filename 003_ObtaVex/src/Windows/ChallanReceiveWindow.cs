/*
 * Holds the row types for choosing challans and converting their lines. The pick row raises a
 * change notification only when its selection flag actually changes, so a bound check box reports
 * real toggles. The line row is a plain holder of per-item pending and convert quantities with a
 * rate.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Windows
{
    public sealed class ChallanPickRow : INotifyPropertyChanged
    {
        private bool _isSelected;
        public int ChallanId { get; set; }
        public string ChallanNo { get; set; } = string.Empty;
        public DateTime ChallanDate { get; set; }
        public decimal NetTotal { get; set; }
        public ChallanStatus Status { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Returning on an equal value keeps a binding that writes back the same value from
                // raising a spurious notification.
                if (_isSelected == value)
                {
                    return;
                }
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// When called from the IsSelected setter, CallerMemberName supplies "IsSelected" as the
        /// property name.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Has no change notification, so later edits to these properties are not announced to bound
    /// views.
    /// </summary>
    public sealed class ChallanConvertLineRow
    {
        public int ItemId { get; set; }
        public int ProductId { get; set; }
        public string ChallanNo { get; set; } = string.Empty;
        public string BatchNo { get; set; } = string.Empty;
        public decimal PendingQty { get; set; }
        public decimal ConvertQty { get; set; }
        public decimal Rate { get; set; }
    }
}
