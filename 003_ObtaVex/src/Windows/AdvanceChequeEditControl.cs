/*
 * Edits one post-dated cheque, received or given, or a new batch of blank security cheques given
 * to a supplier. The constructor picks the mode from the direction and the blank flag, copies the
 * instrument into the boxes, and turns the party, bank and division ids into labels by reading the
 * master context. F1 or Enter pickers set those ids, and typing in the same boxes clears them; a
 * flag keeps label writes made by code from clearing them. Save checks the input and numbers the
 * leaves, checks them against the registered cheque books, and passes the model to the banking
 * engine. It then calls the caller's callback, queues new blank leaves for printing and closes the
 * host.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Windows;

public partial class AdvanceChequeEditControl : UserControl
{
    /// <summary>
    /// Fixed at construction; Save writes it back onto the model, overriding whatever direction an
    /// existing instrument carried.
    /// </summary>
    private readonly ChequeDirection _direction;
    private readonly IDatabaseManager _db;
    private readonly IChequeBankingEngine _engine;
    private readonly Action? _onSaved;
    private readonly Action? _onClose;
    private ChequeInstrument _model;
    /// <summary>
    /// Any instrument whose Id is zero or less counts as new. It is cleared after a successful
    /// save, so any later save through this control passes false to the engine.
    /// </summary>
    private bool _isNew;
    /// <summary>
    /// Guards against a second save while one is still awaiting, because F10 reaches Save_Click
    /// even while the button is disabled.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Set while the Refresh methods write label text, so the TextChanged handlers can tell a write
    /// made by code from user typing and keep the selected id.
    /// </summary>
    private bool _settingSelectionText;
    /// <summary>
    /// Set while FillLeaves_Click writes the number and count boxes, so their TextChanged handlers
    /// don't discard the list it has just planned.
    /// </summary>
    private bool _fillingLeaves;
    /// <summary>
    /// Leaf numbers planned from a registered cheque book. It becomes null as soon as the user
    /// edits the first number or the count, and Save then continues from the typed number instead.
    /// </summary>
    private List<string>? _plannedLeaves;
    /// <summary>
    /// True when the caller asks for blank mode or when the existing instrument is already
    /// BlankSecurity; being readonly, the mode never changes after construction.
    /// </summary>
    private readonly bool _blankGiven;

    public AdvanceChequeEditControl(ChequeDirection direction, ChequeInstrument? existing = null,
        Action? onSaved = null, Action? onClose = null, bool blankGiven = false)
    {
        InitializeComponent();
        _direction = direction;
        // For a new cheque the purpose check sees null, so only the blankGiven argument can turn
        // blank mode on.
        _blankGiven = blankGiven || existing?.Purpose == ChequePurpose.BlankSecurity;
        _db = App.Services.GetRequiredService<IDatabaseManager>();
        _engine = App.Services.GetRequiredService<IChequeBankingEngine>();
        _onSaved = onSaved;
        _onClose = onClose;
        _isNew = existing is null || existing.Id <= 0;
        _model = existing ?? new ChequeInstrument
        {
            Direction = direction,
            Purpose = blankGiven ? ChequePurpose.BlankSecurity : ChequePurpose.Advance,
            Status = ChequeStatus.Open,
            ChequeDate = DateTime.Today
        };
        _model.Direction = direction;
        NextLeafButton.Visibility = direction == ChequeDirection.Issued ? Visibility.Visible : Visibility.Collapsed;
        TitleText.Text = _blankGiven
            ? "Security cheques to a supplier"
            : direction == ChequeDirection.Received ? "Cheque received (PDC)" : "Cheque given (PDC)";
        // Only the non-blank branch replaces the notice text; blank mode keeps the text set in the
        // markup.
        SecurityNotice.Visibility = Visibility.Visible;
        if (_blankGiven)
        {
            // An existing blank leaf offers the Complete-cheque box so an amount can be entered
            // later. A new batch offers the leaf count row instead and prints after saving.
            CompleteChequeBox.Visibility = _isNew ? Visibility.Collapsed : Visibility.Visible;
            AmountBox.IsEnabled = false;
            SecurityBatchPanel.Visibility = Visibility.Visible;
            LeafCountRow.Visibility = _isNew ? Visibility.Visible : Visibility.Collapsed;
            FavouringLabel.Text = "Name on cheque";
            if (_isNew)
                SaveButton.Content = "Save and print (F10)";
        }
        else
        {
            SecurityNotice.Text = "For a post-dated cheque, enter the actual future cheque date. This register does not post accounts until deposit or presentation.";
        }
        LoadUi();
    }

    private void CompleteCheque_Changed(object sender, RoutedEventArgs e)
    {
        // Save reads the same box to decide whether the cheque is still blank, so unchecking it
        // also drops any amount typed.
        AmountBox.IsEnabled = CompleteChequeBox.IsChecked == true;
        if (AmountBox.IsEnabled)
            AmountBox.Focus();
    }

    private void LoadUi()
    {
        ChequeNoBox.Text = _model.ChequeNo;
        ChequeDatePicker.SelectedDate = _model.ChequeDate;
        MaturityDatePicker.SelectedDate = _model.MaturityDate;
        // A zero or negative amount shows as empty; "0.##" keeps at most two decimals, e.g.
        // 1500.50 shows as 1500.5.
        AmountBox.Text = _model.Amount > 0 ? _model.Amount.ToString("0.##") : "";
        PartyBankBox.Text = _model.PartyBankName ?? "";
        FavouringBox.Text = _model.FavouringName ?? "";
        RemarkBox.Text = _model.Remark ?? "";
        RefreshPartyLabel();
        RefreshBankLabel();
        RefreshDivisionLabel();
    }

    private void RefreshPartyLabel()
    {
        // The flag covers the early return as well, so clearing the box here leaves PartyId
        // untouched.
        _settingSelectionText = true;
        try
        {
            if (_model.PartyId <= 0)
            {
                PartyBox.Text = "";
                return;
            }
            using var context = _db.GetMasterContext();
            var party = context.Parties.FirstOrDefault(x => x.Id == _model.PartyId);
            // An id with no matching record shows as "#" plus the id, e.g. "#42". A found party
            // also caches its print name, or its Name when that is blank, which Save uses as the
            // default favouring name.
            PartyBox.Text = party == null ? $"#{_model.PartyId}" : $"{party.Code} - {party.Name}";
            if (party != null) _model.PartyName = string.IsNullOrWhiteSpace(party.PrintName) ? party.Name : party.PrintName;
        }
        finally { _settingSelectionText = false; }
    }

    private void RefreshBankLabel()
    {
        _settingSelectionText = true;
        try
        {
            // Matches both a null id and a zero or negative id.
            if (_model.OurBankLedgerId is not { } id || id <= 0)
            {
                BankBox.Text = "";
                return;
            }
            using var context = _db.GetMasterContext();
            // The bank ledger is looked up in the same Parties set as the party.
            var bank = context.Parties.FirstOrDefault(x => x.Id == id);
            BankBox.Text = bank == null ? $"#{id}" : $"{bank.Code} - {bank.Name}";
        }
        finally { _settingSelectionText = false; }
    }

    private void RefreshDivisionLabel()
    {
        if (DivisionBox is null) return;
        _settingSelectionText = true;
        try
        {
            if (_model.CompanyDivisionId is not { } id || id <= 0)
            {
                DivisionBox.Text = "";
                return;
            }
            using var context = _db.GetMasterContext();
            var division = context.CompanyDivisions.FirstOrDefault(x => x.Id == id);
            // The cached name is later copied onto the saved cheques; it becomes null when the
            // division is not found.
            _model.CompanyDivisionName = division?.Name;
            DivisionBox.Text = division == null ? $"#{id}" : division.Name;
        }
        finally { _settingSelectionText = false; }
    }

    private void DivisionBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_settingSelectionText || _model is null) return;
        // Typing means the text no longer matches a picked division, so both the id and the name
        // are dropped.
        _model.CompanyDivisionId = null;
        _model.CompanyDivisionName = null;
    }

    private void DivisionBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only active divisions are offered, sorted by name. The key is marked handled even when
        // the picker is cancelled.
        if (e.Key != Key.F1 && e.Key != Key.Enter) return;
        using var context = _db.GetMasterContext();
        var divisions = context.CompanyDivisions.Include(d => d.MainCompany)
            .Where(d => d.IsActive).OrderBy(d => d.Name).ToList();
        var picker = new MasterSelectionWindow("Select Company Division", divisions,
            MasterSelectionService.GetCompanyDivisionColumns(), new ThemeService());
        if (picker.ShowDialog() == true && picker.SelectedItem is CompanyDivision division)
        {
            _model.CompanyDivisionId = division.Id;
            _model.CompanyDivisionName = division.Name;
            RefreshDivisionLabel();
        }
        e.Handled = true;
    }

    private void ChequeNoBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Any manual edit of the first number invalidates the planned leaf list.
        if (!_fillingLeaves) _plannedLeaves = null;
    }

    private void CountBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_fillingLeaves) _plannedLeaves = null;
    }

    private void PartyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Typing makes the earlier pick stale, so the id resets to 0 and the label must be picked
        // again.
        if (!_settingSelectionText && _model != null) _model.PartyId = 0;
    }

    private void BankBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_settingSelectionText && _model != null) _model.OurBankLedgerId = null;
    }

    private async void NextLeaf_Click(object sender, RoutedEventArgs e)
    {
        // A next leaf can only be looked up once a bank ledger is chosen.
        if (_model.OurBankLedgerId is not { } bankId || bankId <= 0)
        {
            MessageBox.Show("Select our bank first (F1).", "Cheque Book", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            NextLeafButton.IsEnabled = false;
            var availability = await _engine.ListChequeBookAvailabilityAsync();
            // Among this bank's books that still have a next leaf, takes the one with the lowest
            // FirstNumber.
            var next = availability
                .Where(b => b.Book.OurBankLedgerId == bankId && b.NextLeaf != null)
                .OrderBy(b => b.Book.FirstNumber).Select(b => b.NextLeaf).FirstOrDefault();
            if (next == null) throw new InvalidOperationException("No available leaf in an open registered cheque book for this bank.");
            // A non-empty number is replaced only after a Yes; any other answer returns and the
            // finally block re-enables the button.
            if (!string.IsNullOrWhiteSpace(ChequeNoBox.Text) &&
                MessageBox.Show($"Replace cheque no. {ChequeNoBox.Text} with {next}?", "Cheque Book",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            ChequeNoBox.Text = next;
            ChequeNoBox.Focus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cheque Book", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            NextLeafButton.IsEnabled = true;
        }
    }

    private async void FillLeaves_Click(object sender, RoutedEventArgs e)
    {
        if (_model.OurBankLedgerId is not { } bankId || bankId <= 0)
        {
            MessageBox.Show("Select our bank first (F1).", "Security cheques", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            FillLeavesButton.IsEnabled = false;
            // The count is read first, so a count outside 1 to 30 fails before any engine or
            // database call.
            int count = ReadLeafCount();
            var availability = await _engine.ListChequeBookAvailabilityAsync();
            var book = availability
                .Where(b => b.Book.OurBankLedgerId == bankId && !b.Book.IsClosed && b.NextLeaf != null)
                .OrderBy(b => b.Book.FirstNumber).Select(b => b.Book).FirstOrDefault();
            if (book == null) throw new InvalidOperationException("No available leaf in an open cheque book for this bank.");
            using var yearContext = _db.GetActiveYearContext();
            // Every number already issued on this bank in the active year is handed to TakeNext
            // along with the book.
            var issued = yearContext.ChequeInstruments
                .Where(c => c.Direction == ChequeDirection.Issued && c.OurBankLedgerId == bankId)
                .Select(c => c.ChequeNo).ToList();

            var numbers = ChequeBookNumbering.TakeNext(book, issued, count).ToList();
            if (numbers.Count == 0) throw new InvalidOperationException("That cheque book has no unused leaves.");
            // A shortfall only warns. With 10 asked and 4 returned, the count box below becomes 4,
            // so the plan still matches the count at save time.
            if (numbers.Count < count)
                MessageBox.Show($"Only {numbers.Count} unused leaf(s) remain in this book.", "Security cheques",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            _fillingLeaves = true;
            _plannedLeaves = numbers;
            ChequeNoBox.Text = numbers[0];
            // Keeping the count equal to the list length is what lets Save reuse this plan.
            CountBox.Text = numbers.Count.ToString();
            LeafListText.Text = string.Join(", ", numbers);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Security cheques", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Cleared in finally so later manual edits reset the plan again.
            _fillingLeaves = false;
            FillLeavesButton.IsEnabled = true;
        }
    }

    private int ReadLeafCount()
    {
        // Only a new blank batch has more than one leaf; every other case counts as one.
        if (!_blankGiven || !_isNew) return 1;
        if (!int.TryParse(CountBox.Text, out int count) || count < 1 || count > 30)
            throw new InvalidOperationException("How many must be from 1 to 30.");
        return count;
    }

    private void PartyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F1 && e.Key != Key.Enter) return;
        using var context = _db.GetMasterContext();
        // The current id is passed as the preselection only when it is positive.
        var party = PartyMasterHelp.Pick(context, PartyBox.Text, _model.PartyId > 0 ? _model.PartyId : null);
        if (party is null) return;
        _model.PartyId = party.Id;
        RefreshPartyLabel();
        // In blank mode an empty name on cheque is filled from the picked party; text the user
        // already typed is kept.
        if (_blankGiven && string.IsNullOrWhiteSpace(FavouringBox.Text))
            FavouringBox.Text = _model.PartyName ?? party.Name;
        // A cancelled pick returns above, so that key stays unhandled.
        e.Handled = true;
    }

    private void BankBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F1 && e.Key != Key.Enter) return;
        using var context = _db.GetMasterContext();
        var bank = PartyMasterHelp.PickCashBank(context, BankBox.Text, _model.OurBankLedgerId);
        if (bank is null) return;
        _model.OurBankLedgerId = bank.Id;
        RefreshBankLabel();
        e.Handled = true;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_saving) return;
        try
        {
            _saving = true;
            SaveButton.IsEnabled = false;
            // A security cheque with Complete-cheque ticked is no longer blank and must pass the
            // amount check like an advance.
            bool blank = _blankGiven && CompleteChequeBox.IsChecked != true;
            if (!blank && (!decimal.TryParse(AmountBox.Text, out decimal amount) || amount <= 0))
            {
                MessageBox.Show("Enter a valid amount.", "Advance Cheque", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // For a non-blank cheque the text was already accepted by TryParse above; a blank leaf
            // is stored with amount 0.
            decimal finalAmount = blank ? 0m : decimal.Parse(AmountBox.Text);
            // A blank leaf needs the issued direction and a positive bank id; "is not > 0" also
            // matches null.
            if (blank && (_direction != ChequeDirection.Issued || _model.OurBankLedgerId is not > 0))
            {
                MessageBox.Show("Select our bank before recording a blank issued leaf.", "Cheque", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // By default there is one number, the trimmed box text, which may be empty.
            var numbers = new List<string> { ChequeNoBox.Text?.Trim() ?? "" };
            if (blank && _isNew)
            {
                int count = ReadLeafCount();
                // The plan is reused only when its length equals the current count. Otherwise
                // TryContinue extends the typed first number, as the message's 000121 then 000122
                // shows.
                if (_plannedLeaves != null && _plannedLeaves.Count == count)
                    numbers = _plannedLeaves;
                else if (!ChequeBookNumbering.TryContinue(ChequeNoBox.Text ?? "", count, out var continued))
                    throw new InvalidOperationException("Enter the first cheque number. Further leaves continue from its last digits, for example 000121 then 000122.");
                else
                    numbers = continued.ToList();
                LeafListText.Text = string.Join(", ", numbers);
            }
            // The model carries the first number; a batch save also receives the full list.
            _model.ChequeNo = numbers[0];
            _model.ChequeDate = ChequeDatePicker.SelectedDate ?? DateTime.Today;
            _model.MaturityDate = MaturityDatePicker.SelectedDate;
            // Maturity is optional and is checked only when one is set.
            if (_model.MaturityDate is DateTime mat && mat < _model.ChequeDate)
                throw new InvalidOperationException("Maturity cannot be earlier than the cheque date.");
            _model.Amount = finalAmount;
            _model.PartyBankName = PartyBankBox.Text;
            // An empty favouring name falls back to the party name cached by RefreshPartyLabel.
            _model.FavouringName = string.IsNullOrWhiteSpace(FavouringBox.Text) ? _model.PartyName : FavouringBox.Text.Trim();
            _model.Remark = RemarkBox.Text;
            _model.Purpose = blank ? ChequePurpose.BlankSecurity : ChequePurpose.Advance;
            _model.Direction = _direction;
            // With no books registered for this bank the check is skipped. Otherwise each number
            // must match some book through TryMatch, or the user must confirm.
            if (_direction == ChequeDirection.Issued && _model.OurBankLedgerId is { } bankId and > 0)
            {
                var books = (await _engine.ListChequeBooksAsync()).Where(b => b.OurBankLedgerId == bankId).ToList();
                if (books.Count > 0 && numbers.Any(number => !books.Any(b => ChequeBookNumbering.TryMatch(b, number, out _)))
                    && MessageBox.Show("One or more cheque numbers are outside the registered books for this bank. Record them anyway? Those leaves will not be counted against a registered book.",
                        "Unregistered cheque leaf", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }
            // A new blank batch becomes several instruments through SaveSecurityChequesAsync and
            // is printed. Every other case saves the single model, passing _isNew.
            bool printAfterSave = blank && _isNew;
            IReadOnlyList<ChequeInstrument> saved;
            if (printAfterSave)
            {
                saved = await _engine.SaveSecurityChequesAsync(_model, numbers);
            }
            else
            {
                var one = await _engine.SaveAdvanceChequeAsync(_model, _isNew);
                saved = [one];
            }
            // Copies the party and division names held on the model onto each returned cheque, and
            // the favouring name where a cheque has none, before printing.
            foreach (var cheque in saved)
            {
                cheque.PartyName = _model.PartyName;
                cheque.CompanyDivisionName = _model.CompanyDivisionName;
                if (string.IsNullOrWhiteSpace(cheque.FavouringName)) cheque.FavouringName = _model.FavouringName;
            }
            // Order: the caller is notified first, then the print queue opens, then the host
            // closes.
            _isNew = false;
            _onSaved?.Invoke();
            if (printAfterSave) ChequePrintWindow.ShowQueue(saved, blank: true);
            CloseHost();
        }
        catch (Exception ex)
        {
            // The validation exceptions thrown above land here as well; finally resets the guard
            // and the button on every path, including the early returns.
            MessageBox.Show(ex.Message, "Advance Cheque", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _saving = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseHost();
    /// <summary>
    /// The Close button, Escape and a finished save all close through this call.
    /// </summary>
    private void CloseHost() => MdiNavigationHelper.CloseHostedContent(this, _onClose);

    private void UserControl_KeyDown(object sender, KeyEventArgs e)
    {
        // F10 is tested through KeyboardService while Escape is compared directly; both mark the
        // key handled.
        if (KeyboardService.IsKey(e, Key.F10)) { Save_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Escape) { Close_Click(sender, e); e.Handled = true; }
    }
}
