/*
 * Opens the credit note adjustment window for the sales invoice and then refreshes the party's
 * pending badges, whatever the window returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Windows;

namespace ObtaVex.Windows
{
    public partial class SalesInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        private async void BtnAdjustCN_Click(object sender, RoutedEventArgs e)
        {
            if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
            {
                ToastNotificationService.ShowWarning(
                    "Select a party first.", this, autoClose: true);
                return;
            }
            // Uses the current document Id when positive, else the loaded invoice's Id, else 0
            // when neither exists.
            int docId = _currentDocumentId > 0 ? _currentDocumentId : (_salesInvoice?.Id ?? 0);
            // CalculateCurrentNetTotal is passed as a method rather than a value, and the live
            // _creditAdjustments list is passed itself.
            var win = new SalesInvoiceAdjustCNWindow(_databaseManager, docId, partyId,
                CalculateCurrentNetTotal,
                _creditAdjustments);
            win.Owner = Window.GetWindow(this);
            win.ShowDialog();
            await RefreshPartyPendingBadgesAsync();
        }
    }
}
