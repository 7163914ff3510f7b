/*
 * Shared WPF helpers for the receipt, payment and journal entry screens. They fill the series,
 * party and payment-mode combos, preview or reserve voucher numbers, attach party lookup help,
 * handle F8 and Esc, and parse dates and payment modes. BindPaymentModes and ParsePaymentMode must
 * stay in step: the binder adds items in a fixed order, and the parser matches their text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Services;

/// <summary>
/// Shared series, date/payment parsing, party help, F8/Esc, combo seeding for Receipt / Payment / Journal.
/// </summary>
public static class AccountingVoucherEntrySupport
{
    /// <summary>
    /// Lists only active series of the given document type, ordered by prefix. The first one is
    /// selected and the callback runs only when the list is non-empty, so a caller's number preview
    /// is not refreshed when no series exists.
    /// </summary>
    public static void LoadDocumentSeries(ComboBox seriesCombo, YearDbContext year, DocumentType documentType, Action? onSeriesSelected = null)
    {
        var seriesList = year.DocumentSeries.AsNoTracking()
            .Where(s => s.IsActive && s.DocumentType == documentType)
            .OrderBy(s => s.Prefix)
            .ToList();
        seriesCombo.ItemsSource = seriesList;
        seriesCombo.DisplayMemberPath = "Prefix";
        seriesCombo.SelectedValuePath = "Id";
        if (seriesList.Count > 0)
        {
            seriesCombo.SelectedItem = seriesList[0];
            onSeriesSelected?.Invoke();
        }
    }

    public static void PreviewVoucherNumber(TextBox voucherNoText, IDatabaseManager databaseManager,
        DocumentType documentType, int? seriesId)
    {
        // Any failure shows the "(Auto)" placeholder instead of a number. This path calls
        // PeekNextNumber, while GenerateVoucherNumberAsync calls GetNextNumber.
        try
        {
            var docNum = new DocumentNumberService(databaseManager);
            voucherNoText.Text = docNum.PeekNextNumber(documentType, seriesId);
        }
        catch { voucherNoText.Text = "(Auto)"; }
    }

    /// <summary>Generates voucher number upfront so it can be displayed before save.</summary>
    public static Task<string> GenerateVoucherNumberAsync(YearDbContext year, DocumentType documentType, int? seriesId)
    {
        // The database manager comes from the application service provider. The number is produced
        // synchronously and returned as an already completed task.
        var dm = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
        var docNum = new DocumentNumberService(dm);
        var num = docNum.GetNextNumber(documentType, seriesId);
        return Task.FromResult(num);
    }

    public static void LoadParties(ComboBox partyCombo, MasterDbContext master)
    {
        // The anonymous projection keeps Id as the selected value path, so SelectedValue reads
        // back as an int.
        var parties = master.Parties.AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .Select(p => new { p.Id, p.Name, p.BalanceType, p.CityId })
            .ToList();
        partyCombo.ItemsSource = parties;
        partyCombo.DisplayMemberPath = "Name";
        partyCombo.SelectedValuePath = "Id";
    }

    /// <summary>
    /// Help wired to the party combo. Delegates to the shared selection window.
    /// </summary>
    public static void AttachPartyHelp(ComboBox partyCombo, MasterDbContext masterContext)
    {
        var svc = new MasterSelectionService(masterContext, new ThemeService());
        AutoHelpService.AttachAutoHelp(partyCombo, () =>
        {
            var query = partyCombo.Text?.Trim();
            // Yields null when nothing is selected, so the selection window then opens without a
            // current party.
            var currentId = partyCombo.SelectedValue as int?;
            var picked = svc.ShowSelectionWindow<Party>("Select Party",
                MasterSelectionService.GetPartyColumns(),
                q => q.Where(p => p.IsActive),
                query, currentId,
                "City", "State");
            // When the window returns no party, the existing selection is left as it was.
            if (picked != null)
                partyCombo.SelectedValue = picked.Id;
        }, () => partyCombo.SelectedValue as int?);
    }

    /// <summary>Shared F8 (save) / Esc (close) handling; returns true if handled.</summary>
    public static bool HandleCommonShortcuts(KeyEventArgs e,
        Action saveAction, Action? closeAction = null)
    {
        // F8 is always consumed. Esc is consumed only when a close action is supplied; otherwise
        // false is returned, so the caller's own key handling still runs.
        if (e.Key == System.Windows.Input.Key.F8) { saveAction(); e.Handled = true; return true; }
        if (e.Key == System.Windows.Input.Key.Escape && closeAction != null) { closeAction(); e.Handled = true; return true; }
        return false;
    }

    public static PaymentMode ParsePaymentMode(ComboBox modeCombo)
    {
        // No selection falls back to "Cash", and any unmatched text also maps to Cash.
        var s = (modeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash";
        return s switch
        {
            "Cheque" => PaymentMode.Cheque,
            "NEFT" => PaymentMode.NEFT,
            "UPI" => PaymentMode.UPI,
            _ => PaymentMode.Cash
        };
    }

    public static void BindPaymentModes(ComboBox modeCombo, PaymentMode selected = PaymentMode.Cash)
    {
        // Clearing first keeps repeated calls from adding the four modes twice.
        modeCombo.Items.Clear();
        modeCombo.Items.Add(new ComboBoxItem { Content = "Cash" });
        modeCombo.Items.Add(new ComboBoxItem { Content = "Cheque" });
        modeCombo.Items.Add(new ComboBoxItem { Content = "NEFT" });
        modeCombo.Items.Add(new ComboBoxItem { Content = "UPI" });
        // The indices follow the Add order above; for example, UPI selects index 3 and any other
        // unlisted mode selects Cash at 0.
        modeCombo.SelectedIndex = selected switch
        {
            PaymentMode.Cheque => 1,
            PaymentMode.NEFT => 2,
            PaymentMode.UPI => 3,
            _ => 0
        };
    }

    /// <summary>
    /// The parser's third output is discarded; only success and the parsed date are returned.
    /// </summary>
    public static bool TryParseDate(TextBox dateText, out DateTime date)
    {
        // Delegates to the shared date parser; no range clamp here.
        return DateEntryService.TryParse(dateText.Text, out date, out _);
    }

    public static async Task<decimal> LoadPartyOutstandingAsync(IAccountingEngine accountingEngine, int partyId)
    {
        // Any exception from the engine yields 0, so a failed lookup looks the same as a zero
        // outstanding balance.
        try { return await accountingEngine.GetPartyOutstanding(partyId); }
        catch { return 0; }
    }
}
