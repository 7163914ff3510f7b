using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Controls;

/// <summary>
/// Shows what has been settled against one bill: receipts or payments allocated to it and notes
/// applied to it (OutstandingBillService), plus any unsaved lines of the open entry, with the bill
/// amount, the settled total and the balance. Double-click opens the settling document.
/// </summary>
public partial class BillSettlementPanel : UserControl
{
    public BillSettlementPanel()
    {
        InitializeComponent();
    }

    public async Task RefreshAsync(
        string billNo,
        bool isPurchaseBill,
        decimal billAmount,
        IEnumerable<BillSettlementHistoryLine>? draftLines = null,
        int? partyId = null,
        int? documentId = null)
    {
        MessageText.Text = string.Empty;
        var service = new OutstandingBillService(App.Services.GetRequiredService<IDatabaseManager>());
        var lines = (await service.GetBillSettlementHistoryAsync(billNo, isPurchaseBill, partyId, documentId)).ToList();
        if (draftLines != null)
            lines.AddRange(draftLines);

        SettlementsGrid.ItemsSource = lines;
        var settled = lines.Sum(l => l.Amount);
        BillAmountText.Text = $"Bill {billAmount:N2}";
        SettledAmountText.Text = $"Settled {settled:N2}";
        BalanceText.Text = $"Balance {billAmount - settled:N2}";
        if (lines.Count == 0)
            MessageText.Text = "No receipts, payments or notes are adjusted against this bill yet.";
    }

    public void Clear()
    {
        SettlementsGrid.ItemsSource = null;
        BillAmountText.Text = string.Empty;
        SettledAmountText.Text = string.Empty;
        BalanceText.Text = string.Empty;
        MessageText.Text = string.Empty;
    }

    public void ShowLoadError(string message)
    {
        Clear();
        MessageText.Text = message;
    }

    private void SettlementsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SettlementsGrid.SelectedItem is BillSettlementHistoryLine line)
            BillSettlementNavigationHelper.TryOpen(line);
    }
}
