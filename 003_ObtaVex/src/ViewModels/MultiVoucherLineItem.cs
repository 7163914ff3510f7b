/*
 * One row of a multi-entry voucher grid. Toolkit-generated observable fields hold the side, party,
 * amounts, mode account, cheque and per-line date, and a collection holds the bill allocations.
 * The bill-adjustment flags are plain properties that raise no change events. Derived properties
 * report bill-to-bill balance, whether the row has a party and amount, cash or bank mode, and the
 * resolved payment mode.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;

namespace ObtaVex.ViewModels;

public partial class MultiVoucherLineItem : ObservableObject
{
    [ObservableProperty] private int _srNo;
    [ObservableProperty] private string _side = "Cr";
    [ObservableProperty] private string? _billNo;
    [ObservableProperty] private int? _partyId;
    [ObservableProperty] private string _partyName = string.Empty;
    [ObservableProperty] private string _cityName = string.Empty;
    [ObservableProperty] private string? _manualVoucherNo;      // per-line manual no
    [ObservableProperty] private string _ourVoucherNo = string.Empty;
    [ObservableProperty] private DateTime   _entryDate          = DateTime.Today;   // per-line date
    public string EntryDateText
    {
        get => DateEntryService.ToDisplayString(EntryDate);
        // A failed parse leaves EntryDate unchanged, but the event is still raised, so the bound
        // text is read again and shows the current date's display string instead of the invalid
        // entry.
        set { if (DateEntryService.TryParse(value, out var d, out _)) EntryDate = d; OnPropertyChanged(); }
    }
    /// <summary>
    /// This keeps the text in step when EntryDate is set directly.
    /// </summary>
    partial void OnEntryDateChanged(DateTime value) => OnPropertyChanged(nameof(EntryDateText));
    [ObservableProperty] private decimal _creditAmount;
    [ObservableProperty] private decimal _debitAmount;
    [ObservableProperty] private decimal _shortExcessAmount;
    [ObservableProperty] private int? _shortExcessPartyId;
    [ObservableProperty] private string _shortExcessLedgerName = string.Empty;
    [ObservableProperty] private string _modeAccountName = "Cash";
    [ObservableProperty] private int? _modeAccountId;
    [ObservableProperty] private string? _chequeNo;
    [ObservableProperty] private BalanceType _partyBalanceType = BalanceType.OnAccount;
    [ObservableProperty] private string? _partyBankName;
    [ObservableProperty] private string? _remark;
    [ObservableProperty] private bool _requiresChequeDetails;

    public ObservableCollection<BillAllocationDto> BillAllocations { get; } = new();

    public bool IsBillToBill => PartyBalanceType == BalanceType.BillToBill;
    /// <summary>
    /// Needs a positive party id and at least one positive amount; for example, party 5 with both
    /// amounts at 0 gives false.
    /// </summary>
    public bool HasPartyAndAmount => PartyId.HasValue && PartyId.Value > 0 && (CreditAmount > 0 || DebitAmount > 0);

    public int? EditingVoucherId { get; set; }

    public bool BillAdjustmentOffered { get; set; }
    public bool BillAdjustmentSkipped { get; set; }
    public decimal AdvanceAmount { get; set; }
    public bool BillAdjustmentResolved { get; set; }

    /// <summary>
    /// Both modes need ModeAccountId above 0, so a null or 0 id makes both false;
    /// RequiresChequeDetails then picks bank over cash.
    /// </summary>
    public bool IsCashMode => ModeAccountId is > 0 && !RequiresChequeDetails;
    public bool IsBankMode => ModeAccountId is > 0 && RequiresChequeDetails;
    public PaymentMode ParsedMode => PaymentModeResolver.Resolve(IsCashMode, ChequeNo);
}
