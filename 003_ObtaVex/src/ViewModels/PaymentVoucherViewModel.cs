/*
 * Backs a payment voucher entry form. It holds the header fields, the party's outstanding figures
 * and the bill allocation rows, and turns them into a PaymentDto that the transaction engine
 * saves. ExecuteNew resets everything and asks for the next voucher number, while SetParty starts
 * an async load of the party's outstanding balance and, for bill-to-bill parties, its pending
 * bills. A shared version counter lets only the most recent party load write its results. Changes
 * to Amount and DiscountReceived recompute NetAmount, and the edit-mode and busy flags gate the
 * save command.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ViewModels;

public partial class PaymentVoucherViewModel : ObservableObject
{
    private readonly ITransactionEngine _transactionEngine;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IDocumentSeriesService _documentSeriesService;
    private readonly IDatabaseManager _databaseManager;
    private readonly OutstandingBillService _outstandingBillService;
    /// <summary>
    /// Each party load increments this and later compares its captured value with it. Example:
    /// loading party A takes version 1 and then party B takes 2, so when A's await returns, 1 != 2
    /// and A's figures are dropped.
    /// </summary>
    private int _partyLoadVersion;

    // ─── Header properties ───────────────────────────────

    [ObservableProperty]
    private int? _selectedSeriesId;

    [ObservableProperty]
    private string _voucherNo = string.Empty;

    [ObservableProperty]
    private DateTime _voucherDate = DateTime.Now;

    [ObservableProperty]
    private int? _partyId;

    [ObservableProperty]
    private Party? _selectedParty;

    [ObservableProperty]
    private decimal _amount;

    [ObservableProperty]
    private decimal _discountReceived;

    [ObservableProperty]
    private decimal _netAmount;

    [ObservableProperty]
    private string? _narration;

    [ObservableProperty]
    private PaymentMode _mode;

    // ─── Party info ──────────────────────────────────────

    [ObservableProperty]
    private decimal _partyOutstanding;

    [ObservableProperty]
    private bool _isBillToBillParty;

    // ─── Bill allocation properties ──────────────────────

    public ObservableCollection<BillAllocationLineItem> BillAllocations { get; } = new();

    [ObservableProperty]
    private decimal _totalAllocated;

    // ─── Mode properties ─────────────────────────────────

    [ObservableProperty]
    private bool _isEditMode;

    [ObservableProperty]
    private bool _isBusy;

    // ─── Status / error ──────────────────────────────────

    [ObservableProperty]
    private string _statusMessage = "Ready";

    [ObservableProperty]
    private string? _errorMessage;

    // ─── Commands ────────────────────────────────────────

    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand NewCommand { get; }
    public IRelayCommand CancelCommand { get; }

    // ─── Constructor ─────────────────────────────────────

    public PaymentVoucherViewModel(
        ITransactionEngine transactionEngine,
        IAccountingEngine accountingEngine,
        IDocumentSeriesService documentSeriesService,
        IDatabaseManager databaseManager)
    {
        _transactionEngine = transactionEngine ?? throw new ArgumentNullException(nameof(transactionEngine));
        _accountingEngine = accountingEngine ?? throw new ArgumentNullException(nameof(accountingEngine));
        _documentSeriesService = documentSeriesService ?? throw new ArgumentNullException(nameof(documentSeriesService));
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        // Built from the same database manager that was passed in; it is used only to fetch
        // payable bills.
        _outstandingBillService = new OutstandingBillService(databaseManager);

        // CanExecuteSave is re-checked only when NotifyCanExecuteChanged is raised, which the
        // IsEditMode and IsBusy hooks below do.
        SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync, CanExecuteSave);
        NewCommand = new RelayCommand(ExecuteNew);
        CancelCommand = new RelayCommand(ExecuteCancel);

        // Running ExecuteNew here puts the form in edit mode with a fresh number, so saving is
        // enabled as soon as the view model exists.
        ExecuteNew();
    }

    // ─── Property change hooks ───────────────────────────

    partial void OnAmountChanged(decimal value)
    {
        // Keeps NetAmount equal to Amount minus DiscountReceived: Amount 1000 with discount 50
        // gives 950.
        RecalculateNetAmount();
    }

    partial void OnDiscountReceivedChanged(decimal value)
    {
        RecalculateNetAmount();
    }

    partial void OnIsEditModeChanged(bool value)
    {
        SaveCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsBusyChanged(bool value)
    {
        SaveCommand.NotifyCanExecuteChanged();
    }

    // ─── Command handlers ────────────────────────────────

    private void ExecuteNew()
    {
        SelectedSeriesId = null;
        VoucherNo = string.Empty;
        VoucherDate = DateTime.Now;
        PartyId = null;
        SelectedParty = null;
        Amount = 0;
        DiscountReceived = 0;
        NetAmount = 0;
        Narration = null;
        Mode = PaymentMode.Cash;
        PartyOutstanding = 0;
        IsBillToBillParty = false;
        TotalAllocated = 0;
        ErrorMessage = null;
        BillAllocations.Clear();
        IsEditMode = true;
        StatusMessage = "New Payment Voucher — enter details and press F8 to save";
        // The number fetch is not awaited, so VoucherNo fills in whenever the series service
        // answers, or stays empty if the call fails.
        _ = GenerateVoucherNumberAsync();
    }

    private void ExecuteCancel()
    {
        // Leaving edit mode disables Save until New is run again, and the header fields keep their
        // values.
        IsEditMode = false;
        ErrorMessage = null;
        StatusMessage = "Cancelled";
        BillAllocations.Clear();
    }

    private bool CanExecuteSave()
    {
        return IsEditMode && !IsBusy;
    }

    private async Task ExecuteSaveAsync()
    {
        try
        {
            // Setting IsBusy first disables Save while the call runs; the finally block clears it
            // after a validation failure, an exception or success alike.
            IsBusy = true;
            ErrorMessage = null;

            var validationError = Validate();
            if (!string.IsNullOrEmpty(validationError))
            {
                ErrorMessage = validationError;
                return;
            }

            // PartyId has a value here because Validate returns an error when it is null. Only
            // rows with a positive AllocatedAmount are sent, and VoucherNo is not part of the DTO.
            var dto = new PaymentDto
            {
                VoucherDate = VoucherDate,
                PartyId = PartyId!.Value,
                Amount = Amount,
                DiscountReceived = DiscountReceived,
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

            var voucher = await _transactionEngine.SavePayment(dto);

            // The number shown in the status comes from the saved voucher, not from the VoucherNo
            // field.
            IsEditMode = false;
            StatusMessage = $"Payment Voucher saved — Voucher No: {voucher.VoucherNo}";
        }
        catch (Exception ex)
        {
            // Edit mode stays on after a failure, so the user can correct the input and save
            // again.
            ErrorMessage = $"Error saving payment voucher: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Called by UI to set selected party and load outstanding info.
    /// </summary>
    public void SetParty(Party party)
    {
        // A null party is ignored and the previous selection stays in place.
        if (party == null)
            return;

        SelectedParty = party;
        PartyId = party.Id;
        // This is set synchronously before the load starts, so LoadPartyOutstandingAsync sees the
        // type of the party just chosen.
        IsBillToBillParty = party.BalanceType == BalanceType.BillToBill;

        // The load is fire-and-forget. If the user switches party quickly, an earlier call
        // finishing later discards its results so the newer party's figures stand.
        _ = LoadPartyOutstandingAsync(party.Id);
    }

    private async Task LoadPartyOutstandingAsync(int partyId)
    {
        // Pre-increment claims a new version, which makes every earlier load in flight stale.
        var version = ++_partyLoadVersion;
        try
        {
            var outstanding = await _accountingEngine.GetPartyOutstanding(partyId);
            if (version != _partyLoadVersion)
                return;
            PartyOutstanding = outstanding;
            // Rows are cleared only once this load is confirmed to be the latest one.
            BillAllocations.Clear();

            if (IsBillToBillParty)
            {
                await LoadOutstandingBillsAsync(partyId);
            }
        }
        catch (Exception)
        {
            // On failure the outstanding amount is zeroed only if no newer load has started.
            if (version == _partyLoadVersion)
                PartyOutstanding = 0;
        }
    }

    private async Task LoadOutstandingBillsAsync(int partyId)
    {
        // Reads the version without incrementing it, because it runs inside the load that owns
        // this version; a SetParty during the bill fetch makes these results stale.
        var version = _partyLoadVersion;
        try
        {
            BillAllocations.Clear();
            // The three middle filter arguments are null, and the last one is derived from
            // SelectedSeriesId through the helper.
            var payableEntries = await _outstandingBillService.GetPayableBillsAsync(
                partyId,
                null,
                null,
                null,
                TransactionEntryUiHelper.ResolveStockOnlyBillScope(_databaseManager, SelectedSeriesId));
            if (version != _partyLoadVersion)
                return;
            // Keeps only bills with something still pending, oldest first, and uses the bill
            // number to order bills with the same date.
            var orderedEntries = payableEntries
                .Where(b => b.PendingAmount > 0)
                .OrderBy(b => b.BillDate)
                .ThenBy(b => b.BillNo);

            // Running total of pending amounts: bills pending 300, 200 and 500 get cumulative
            // values of 300, 500 and 1000.
            decimal cumulative = 0;
            foreach (var entry in orderedEntries)
            {
                cumulative += entry.PendingAmount;
                BillAllocations.Add(new BillAllocationLineItem
                {
                    BillNumber = entry.BillNo,
                    BillDate = entry.BillDate,
                    BillAmount = entry.BillAmount,
                    ReceivedAmount = entry.ReceivedAmount,
                    PendingAmount = entry.PendingAmount,
                    Days = entry.Days,
                    Age = entry.Age,
                    CumulativeAmount = cumulative
                });
            }
        }
        catch (Exception)
        {
            // Silently fail — outstanding bills are optional
        }
    }

    private void RecalculateNetAmount()
    {
        // Can be negative while the user is still typing; Validate rejects a discount larger than
        // the amount at save time.
        NetAmount = Amount - DiscountReceived;
    }

    public void RecalculateTotalAllocated()
    {
        // No hook here calls this, so it has to be run after allocation amounts change for
        // TotalAllocated to be current.
        TotalAllocated = BillAllocations.Sum(ba => ba.AllocatedAmount);
    }

    /// <summary>
    /// Checks the rules in order and returns the message of the first one that fails, or null if
    /// all pass.
    /// </summary>
    private string? Validate()
    {
        if (PartyId == null || PartyId <= 0)
            return "Please select a party (Paid To) (F1).";

        if (Amount <= 0)
            return "Amount must be greater than zero.";

        if (DiscountReceived < 0)
            return "Discount Received cannot be negative.";

        if (DiscountReceived > Amount)
            return "Discount Received cannot exceed the Amount.";

        // Bill-to-bill allocation check
        if (IsBillToBillParty)
        {
            // Summed fresh rather than read from TotalAllocated, so a stale total cannot pass.
            // Under-allocation is allowed, but net 950 against allocations 600 + 400 = 1000 is
            // rejected.
            var totalAlloc = BillAllocations.Sum(ba => ba.AllocatedAmount);
            var net = NetAmount;
            if (totalAlloc > net)
                return "Total bill allocation exceeds the net amount.";
        }

        return null;
    }

    public async Task GenerateVoucherNumberAsync()
    {
        try
        {
            // The number is requested by document type only; SelectedSeriesId does not take part
            // here.
            VoucherNo = await _documentSeriesService.GetNextNumber(DocumentType.Payment);
        }
        catch
        {
            // Any failure leaves the number blank rather than keeping the previous one.
            VoucherNo = string.Empty;
        }
    }
}
