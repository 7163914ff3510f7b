/*
 * Runs a receipt voucher entry form. It holds the bound fields, keeps NetAmount equal to Amount
 * minus DiscountAllowed, and loads the selected party's outstanding balance. For a bill-to-bill
 * party it also loads the pending bills as allocation lines. On save it validates the form and
 * sends a ReceiptDto to the transaction engine. The constructor ends by calling ExecuteNew, so the
 * form starts in edit mode and asks for a voucher number. Party loads run in the background, and a
 * shared version counter keeps results only from the latest party selection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ViewModels;

public partial class ReceiptVoucherViewModel : ObservableObject
{
    private readonly ITransactionEngine _transactionEngine;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IDocumentSeriesService _documentSeriesService;
    private readonly IDatabaseManager _databaseManager;
    private readonly OutstandingBillService _outstandingBillService;
    /// <summary>
    /// Each LoadPartyOutstandingAsync call increments this counter. A load compares its captured
    /// value after each await and drops its results once a newer party selection has begun.
    /// </summary>
    private int _partyLoadVersion;

    [ObservableProperty]
    private int? _selectedSeriesId;
    [ObservableProperty] private string _voucherNo = string.Empty;
    [ObservableProperty] private DateTime _voucherDate = DateTime.Now;
    [ObservableProperty] private int? _partyId;
    [ObservableProperty] private Party? _selectedParty;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private decimal _discountAllowed;
    [ObservableProperty] private decimal _netAmount;
    [ObservableProperty] private string? _narration;
    [ObservableProperty] private PaymentMode _mode = PaymentMode.Cash;
    [ObservableProperty] private decimal _partyOutstanding;
    [ObservableProperty] private bool _isBillToBillParty;
    [ObservableProperty] private decimal _totalAllocated;
    [ObservableProperty] private bool _isEditMode;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = "Ready";
    [ObservableProperty] private string? _errorMessage;

    public ObservableCollection<BillAllocationLineItem> BillAllocations { get; } = new();

    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand NewCommand { get; }
    public IRelayCommand CancelCommand { get; }

    public ReceiptVoucherViewModel(
        ITransactionEngine transactionEngine,
        IAccountingEngine accountingEngine,
        IDocumentSeriesService documentSeriesService,
        IDatabaseManager databaseManager)
    {
        _transactionEngine = transactionEngine ?? throw new ArgumentNullException(nameof(transactionEngine));
        _accountingEngine = accountingEngine ?? throw new ArgumentNullException(nameof(accountingEngine));
        _documentSeriesService = documentSeriesService ?? throw new ArgumentNullException(nameof(documentSeriesService));
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        _outstandingBillService = new OutstandingBillService(databaseManager);

        // CanExecuteSave is re-queried only when IsEditMode or IsBusy changes, through the partial
        // hooks at the end of the class.
        SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync, CanExecuteSave);
        NewCommand = new RelayCommand(ExecuteNew);
        CancelCommand = new RelayCommand(ExecuteCancel);

        ExecuteNew();
    }

    private void ExecuteNew()
    {
        SelectedSeriesId = null;
        VoucherNo = string.Empty;
        VoucherDate = DateTime.Now;
        PartyId = null;
        SelectedParty = null;
        Amount = 0;
        DiscountAllowed = 0;
        NetAmount = 0;
        Narration = null;
        Mode = PaymentMode.Cash;
        PartyOutstanding = 0;
        IsBillToBillParty = false;
        TotalAllocated = 0;
        ErrorMessage = null;
        BillAllocations.Clear();
        IsEditMode = true;
        StatusMessage = "New Receipt Voucher — enter details and press F8 to save";
        // This call is not awaited, so VoucherNo stays empty until the series service answers. It
        // also stays empty if that call throws.
        GenerateVoucherNumberAsync();
    }

    private void ExecuteCancel()
    {
        IsEditMode = false;
        ErrorMessage = null;
        StatusMessage = "Cancelled";
        // Field values are kept. Clearing IsEditMode disables Save until New is run again.
        BillAllocations.Clear();
    }

    private bool CanExecuteSave() => IsEditMode && !IsBusy;

    private async Task ExecuteSaveAsync()
    {
        try
        {
            // Setting IsBusy disables SaveCommand through OnIsBusyChanged for as long as the save
            // is awaiting.
            IsBusy = true;
            ErrorMessage = null;

            var validationError = Validate();
            if (validationError is not null)
            {
                ErrorMessage = validationError;
                // Returning here still runs the finally block, so IsBusy is reset and edit mode
                // stays on so the user can correct the input.
                return;
            }

            var dto = new ReceiptDto
            {
                VoucherDate = VoucherDate,
                PartyId = PartyId!.Value,
                Amount = Amount,
                DiscountAllowed = DiscountAllowed,
                Narration = Narration,
                Mode = Mode,
                BillAllocations = BillAllocations
                    .Where(ba => ba.AllocatedAmount > 0)
                    .Select(ba => new BillAllocationDto
                    {
                        BillNumber = ba.BillNumber,
                        BillDate = ba.BillDate,
                        AllocatedAmount = ba.AllocatedAmount
                    }).ToList()
            };

            var result = await _transactionEngine.SaveReceipt(dto);

            // Leaving edit mode disables Save, so the same voucher cannot be saved twice without
            // pressing New.
            IsEditMode = false;
            StatusMessage = $"Receipt Voucher saved — Voucher No: {result.VoucherNo}";
        }
        catch (Exception ex)
        {
            // IsEditMode is still true after a failure, so the user can retry the save.
            ErrorMessage = $"Error saving receipt voucher: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void SetParty(Party party)
    {
        if (party is null) return;

        SelectedParty = party;
        PartyId = party.Id;
        // This is set before the load starts because the loader reads it to decide whether to
        // fetch bills.
        IsBillToBillParty = party.BalanceType == BalanceType.BillToBill;

        // Fire-and-forget, so SetParty returns before the outstanding balance and bill list
        // arrive. Failures are handled inside the loader; a load for an earlier party that
        // finishes later discards its results.
        _ = LoadPartyOutstandingAsync(party.Id);
    }

    private async Task LoadPartyOutstandingAsync(int partyId)
    {
        // If party A takes version 1 and party B then takes version 2, A's result arriving late
        // fails this check and is discarded.
        var version = ++_partyLoadVersion;
        try
        {
            var outstanding = await _accountingEngine.GetPartyOutstanding(partyId);
            if (version != _partyLoadVersion)
                return;
            PartyOutstanding = outstanding;

            // The list is cleared for every party, so a party that is not bill-to-bill ends up
            // with no allocation lines.
            BillAllocations.Clear();

            if (IsBillToBillParty)
            {
                await LoadOutstandingBillsAsync(partyId);
            }
        }
        catch (Exception)
        {
            // Only the most recent load resets the balance to zero when it fails.
            if (version == _partyLoadVersion)
                PartyOutstanding = 0;
        }
    }

    private async Task LoadOutstandingBillsAsync(int partyId)
    {
        // The version is read, not incremented. In this class the method is called only from
        // LoadPartyOutstandingAsync, which has already taken the version.
        var version = _partyLoadVersion;
        try
        {
            BillAllocations.Clear();

            // Load outstanding bills from database
            var bills = await _outstandingBillService.GetReceivableBillsAsync(partyId, stockOnlyScope: TransactionEntryUiHelper.ResolveStockOnlyBillScope(_databaseManager, SelectedSeriesId));
            if (version != _partyLoadVersion)
                return;

            decimal cumulativeTotal = 0;
            // Bills with no positive pending amount are skipped. The rest are ordered oldest
            // first, with the bill number breaking ties. CumulativeAmount is a running total:
            // pending amounts of 300 and 200 give 300 and then 500.
            foreach (var bill in bills.Where(b => b.PendingAmount > 0).OrderBy(b => b.BillDate).ThenBy(b => b.BillNo))
            {
                cumulativeTotal += bill.PendingAmount;
                BillAllocations.Add(new BillAllocationLineItem
                {
                    BillNumber = bill.BillNo,
                    BillDate = bill.BillDate,
                    BillAmount = bill.BillAmount,
                    ReceivedAmount = bill.ReceivedAmount,
                    PendingAmount = bill.PendingAmount,
                    Days = bill.Days,
                    Age = bill.Age,
                    CumulativeAmount = cumulativeTotal,
                });
            }
        }
        catch (Exception)
        {
            // If we fail to load bills, leave the allocation list empty
            // and fall back to lump-sum receipt (still allowed).
        }
    }

    private void RecalculateNetAmount()
    {
        // For example, Amount 1000 with discount 50 gives 950. The result can go negative until
        // Validate rejects a discount larger than the amount.
        NetAmount = Amount - DiscountAllowed;
    }

    /// <summary>
    /// Nothing in this class calls this method, so TotalAllocated changes only when the view calls
    /// it after allocations are edited.
    /// </summary>
    public void RecalculateTotalAllocated()
    {
        TotalAllocated = BillAllocations.Sum(ba => ba.AllocatedAmount);
    }

    private string? Validate()
    {
        // The pattern "is not > 0" matches null as well as zero or negative ids.
        if (PartyId is not > 0)
            return "Please select a party (F1).";

        if (Amount <= 0)
            return "Amount must be greater than zero.";

        if (DiscountAllowed < 0)
            return "Discount Allowed cannot be negative.";

        if (DiscountAllowed > Amount)
            return "Discount Allowed cannot exceed the Amount.";

        if (IsBillToBillParty)
        {
            var totalAlloc = BillAllocations.Sum(ba => ba.AllocatedAmount);
            // Allocations are checked against NetAmount, not Amount. With Amount 1000 and discount
            // 50, a total of 950 passes and 960 is rejected.
            if (totalAlloc > NetAmount)
                return "Total bill allocation exceeds the net amount.";
        }

        return null;
    }

    public async Task GenerateVoucherNumberAsync()
    {
        try
        {
            VoucherNo = await _documentSeriesService.GetNextNumber(DocumentType.Receipt);
        }
        catch
        {
            // On any failure the number is left blank rather than keeping a stale value.
            VoucherNo = string.Empty;
        }
    }

    /// <summary>
    /// The toolkit-generated property setters call these hooks, so any change to Amount or
    /// DiscountAllowed updates NetAmount immediately.
    /// </summary>
    partial void OnAmountChanged(decimal value) => RecalculateNetAmount();

    partial void OnDiscountAllowedChanged(decimal value) => RecalculateNetAmount();

    partial void OnIsEditModeChanged(bool value) => SaveCommand.NotifyCanExecuteChanged();

    partial void OnIsBusyChanged(bool value) => SaveCommand.NotifyCanExecuteChanged();
}
