/*
 * Holds one bill's figures for an allocation row. The toolkit's source generator turns each
 * underscored field into a public property that raises change notification when set.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObtaVex.ViewModels
{
    public partial class BillAllocationLineItem : ObservableObject
    {
        /// <summary>
        /// Starts empty rather than null, so bindings read a string before a number is assigned.
        /// </summary>
        [ObservableProperty] private string _billNumber = string.Empty;
        [ObservableProperty] private DateTime _billDate;
        [ObservableProperty] private decimal _billAmount;
        [ObservableProperty] private decimal _receivedAmount;
        [ObservableProperty] private decimal _pendingAmount;
        [ObservableProperty] private int _days;
        [ObservableProperty] private string _age = string.Empty;
        [ObservableProperty] private decimal _cumulativeAmount;
        [ObservableProperty] private decimal _allocatedAmount;
    }
}
