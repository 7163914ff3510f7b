/*
 * Opens the source document behind a bill settlement trail row. TryOpen shows an information box
 * and returns false when the bill is unsaved or the row has no positive document id. Otherwise it
 * dispatches on DocumentKind to the matching navigation call. Credit notes first try the
 * sales-return screen. When that fails, the note is looked up in the active-year database, and a
 * supplier note's summary is shown in a message box. The return value says whether anything was
 * opened or shown.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Services.Interfaces;
using WpfMessageBox = System.Windows.MessageBox;

namespace ObtaVex.Services;

/// <summary>
/// Opens the source voucher or note from a bill settlement trail row.
/// </summary>
public static class BillSettlementNavigationHelper
{
    public static bool TryOpen(BillSettlementHistoryLine line)
    {
        if (line.IsUnsaved)
        {
            WpfMessageBox.Show("Save the bill first to open linked settlement documents.",
                "Settlements", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return false;
        }

        // Both a null id and an id of zero or below are rejected, with a message naming the row.
        if (line.SourceDocumentId == null || line.SourceDocumentId <= 0)
        {
            WpfMessageBox.Show($"Cannot open {line.SettlementType} {line.DocumentNo}.",
                "Settlements", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return false;
        }

        var id = line.SourceDocumentId.Value;
        // Kinds not listed return false without any message. A credit note reaches
        // TryOpenSupplierCreditNote only when OpenSalesReturn returns false.
        return line.DocumentKind switch
        {
            BillSettlementDocumentKind.Receipt =>
                PartyStatusDocumentNavigation.TryOpen(PartyStatusDocumentKind.ReceiptVoucher, id, line.DocumentNo),
            BillSettlementDocumentKind.Payment =>
                PartyStatusDocumentNavigation.TryOpen(PartyStatusDocumentKind.PaymentVoucher, id, line.DocumentNo),
            BillSettlementDocumentKind.CreditNote =>
                ReportNavigationService.OpenSalesReturn(id, line.DocumentNo) || TryOpenSupplierCreditNote(id, line.DocumentNo),
            BillSettlementDocumentKind.DebitNote =>
                PartyStatusDocumentNavigation.TryOpen(PartyStatusDocumentKind.PurchaseReturn, id, line.DocumentNo),
            _ => false
        };
    }

    private static bool TryOpenSupplierCreditNote(int creditNoteId, string noteNo)
    {
        try
        {
            // The database manager is resolved from the application service provider at call time.
            // The context is disposed when the method returns.
            var dbManager = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
            using var ctx = dbManager.GetActiveYearContext();
            var cn = ctx.CreditNotes.AsNoTracking().FirstOrDefault(c => c.Id == creditNoteId);
            // Missing notes and sales returns return false here. Sales returns belong to the
            // sales-return screen tried earlier.
            if (cn == null || cn.IsSalesReturn)
            {
                return false;
            }

            // Supplier credit note: show summary.
            WpfMessageBox.Show(
                $"Supplier credit note {cn.NoteNo} — ₹ {cn.NetAmount:N2} on {cn.NoteDate:dd/MM/yyyy}.\n" +
                "Open from party ledger or credit note list for full detail.",
                "Credit Note", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return true;
        }
        catch
        {
            // Any exception during lookup or display is reported as "not opened".
            return false;
        }
    }
}
