/*
 * Two bindable row types: one for picking challans and one for choosing how much of each challan
 * line to convert. Only IsSelected and ConvertQty are generated observable properties that raise
 * change notifications. The other values are plain properties, so a later change to them does not
 * refresh a bound view.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

public partial class ChallanSelectionItem : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public int ChallanId { get; set; }
    public string ChallanNo { get; set; } = string.Empty;
    public DateTime ChallanDate { get; set; }
    public decimal NetTotal { get; set; }
    public ChallanStatus Status { get; set; }
}

public partial class ChallanConversionLineItem : ObservableObject
{
    /// <summary>
    /// Nothing here links ConvertQty to PendingQty or OriginalQty, so any limit has to be applied
    /// by the code that reads these rows.
    /// </summary>
    [ObservableProperty] private decimal _convertQty;
    public int ItemId { get; set; }
    public int ProductId { get; set; }
    public string ChallanNo { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string BatchNo { get; set; } = string.Empty;
    public decimal OriginalQty { get; set; }
    public decimal PendingQty { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
}
