/*
 * Opens documents listed on the Party Status screen in child edit windows, choosing the opener by
 * document kind. TryOpen sends each kind either to ReportNavigationService or to a private opener
 * in this class. Each private opener reads the record from the active-year context, attaches party
 * (and for sales challans, product) data from a separate master context, builds the matching edit
 * control and hosts it through MainWindow.CreateChildEditWindow. TryOpenForParty and
 * TryOpenOutstandingBill first call VerifyOwner, which rejects the request if the active financial
 * year has changed since the screen loaded or if the row no longer belongs to the expected party.
 * Exceptions inside VerifyOwner and the private openers are shown in a message box and turned into
 * a false return.
 */
using System;
using System.Linq;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Services;

public static class PartyStatusDocumentNavigation
{
    /// <summary>
    /// Opens the document without any ownership or year check, so callers that hold party and year
    /// context should use TryOpenForParty instead. It returns whatever the chosen opener returns. A
    /// kind with no arm here falls through to false.
    /// </summary>
    public static bool TryOpen(PartyStatusDocumentKind kind, int documentId, string docNo)
    {
        // A zero or negative id is rejected here without a message. Unlike TryOpenOutstandingBill,
        // negative ids get no special meaning at this point.
        if (documentId <= 0 || kind == PartyStatusDocumentKind.None)
            return false;

        // The account credit note, account debit note and purchase expense openers take only the
        // id, so docNo is not passed to them.
        return kind switch
        {
            PartyStatusDocumentKind.SalesInvoice => ReportNavigationService.OpenSalesInvoice(documentId, docNo),
            PartyStatusDocumentKind.PurchaseInvoice => ReportNavigationService.OpenPurchaseInvoice(documentId, docNo),
            PartyStatusDocumentKind.SalesReturn => ReportNavigationService.OpenSalesReturn(documentId, docNo),
            PartyStatusDocumentKind.PurchaseReturn => OpenPurchaseReturn(documentId, docNo),
            PartyStatusDocumentKind.ReceiptVoucher => OpenReceiptVoucher(documentId, docNo),
            PartyStatusDocumentKind.PaymentVoucher => OpenPaymentVoucher(documentId, docNo),
            PartyStatusDocumentKind.SalesChallan => OpenSalesChallan(documentId, docNo),
            PartyStatusDocumentKind.PurchaseChallan => OpenPurchaseChallan(documentId, docNo),
            PartyStatusDocumentKind.SalesReturnChallan => OpenSalesReturnChallan(documentId, docNo),
            PartyStatusDocumentKind.PurchaseReturnChallan => OpenPurchaseReturnChallan(documentId, docNo),
            PartyStatusDocumentKind.AccountCreditNote => ReportNavigationService.OpenAccountCreditNote(documentId),
            PartyStatusDocumentKind.AccountDebitNote => ReportNavigationService.OpenAccountDebitNote(documentId),
            PartyStatusDocumentKind.PurchaseExpense => ReportNavigationService.OpenPurchaseExpenseVoucher(documentId),
            _ => false
        };
    }

    /// <summary>
    /// Ownership is checked before anything is opened, so a stale row from an earlier load never
    /// produces a window. VerifyOwner shows its own message when it fails, so this method only
    /// returns false.
    /// </summary>
    public static bool TryOpenForParty(PartyStatusDocumentKind kind, int documentId, string docNo, int expectedPartyId, int expectedYearId)
    {
        if (!VerifyOwner(kind, documentId, expectedPartyId, expectedYearId))
            return false;
        return TryOpen(kind, documentId, docNo);
    }

    public static bool TryOpenOutstandingBill(int sourceDocumentId, bool isPurchaseBill, string billNo,
        int expectedPartyId, int expectedYearId)
    {
        // A negative source id marks an opening-balance bill that has no invoice record, and the
        // user is told to use the ledger. For example, -1 shows the information box and returns
        // false. An id of 0 passes this test but is then rejected silently by VerifyOwner's id <=
        // 0 check.
        if (sourceDocumentId < 0)
        {
            System.Windows.MessageBox.Show("This is an opening balance bill, not an invoice. Open its ledger for details.",
                "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return false;
        }

        // The bill flag selects the document kind used only for the ownership query. The open
        // itself then goes straight to the matching ReportNavigationService call, the same call
        // TryOpen would make for that kind.
        var kind = isPurchaseBill
            ? PartyStatusDocumentKind.PurchaseInvoice
            : PartyStatusDocumentKind.SalesInvoice;
        if (!VerifyOwner(kind, sourceDocumentId, expectedPartyId, expectedYearId))
            return false;

        return isPurchaseBill
            ? ReportNavigationService.OpenPurchaseInvoice(sourceDocumentId, billNo)
            : ReportNavigationService.OpenSalesInvoice(sourceDocumentId, billNo);
    }

    /// <summary>
    /// Confirms the source row still belongs to the loaded party in the same active FY.
    /// </summary>
    private static bool VerifyOwner(PartyStatusDocumentKind kind, int documentId, int expectedPartyId, int expectedYearId)
    {
        // A non-positive id, party or year returns false with no message box, so the caller
        // receives a silent refusal in those cases.
        if (documentId <= 0 || expectedPartyId <= 0 || expectedYearId <= 0)
            return false;
        try
        {
            var db = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
            // The year is compared before any context is opened, so a screen loaded under one
            // financial year cannot open rows while another year is active.
            if (db.ActiveFinancialYearId != expectedYearId)
            {
                System.Windows.MessageBox.Show(
                    "The financial year changed. Refresh Party Status before opening a document.",
                    "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return false;
            }
            // The using declaration disposes the year context when the try block exits, including
            // when a query throws and control moves to the catch.
            using var year = db.GetActiveYearContext();
            // Each arm only asks whether a row exists with both the given id and the expected
            // party. The SalesReturn and PurchaseReturn arms also require the IsSalesReturn or
            // IsPurchaseReturn flag, so a credit or debit note without that flag does not match
            // even if its id and party do. The None kind and any unlisted kind give false.
            bool ok = kind switch
            {
                PartyStatusDocumentKind.SalesInvoice =>
                    year.SalesInvoices.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId),
                PartyStatusDocumentKind.PurchaseInvoice =>
                    year.PurchaseInvoices.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId),
                PartyStatusDocumentKind.SalesReturn =>
                    year.CreditNotes.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId && v.IsSalesReturn),
                PartyStatusDocumentKind.PurchaseReturn =>
                    year.DebitNotes.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId && v.IsPurchaseReturn),
                PartyStatusDocumentKind.ReceiptVoucher =>
                    year.ReceiptVouchers.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId),
                PartyStatusDocumentKind.PaymentVoucher =>
                    year.PaymentVouchers.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId),
                PartyStatusDocumentKind.SalesChallan =>
                    year.SalesChallans.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId),
                PartyStatusDocumentKind.PurchaseChallan =>
                    year.PurchaseChallans.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId),
                PartyStatusDocumentKind.SalesReturnChallan =>
                    year.SalesReturnChallans.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId),
                PartyStatusDocumentKind.PurchaseReturnChallan =>
                    year.PurchaseReturnChallans.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId),
                PartyStatusDocumentKind.AccountCreditNote =>
                    year.AccountCreditNotes.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId),
                PartyStatusDocumentKind.AccountDebitNote =>
                    year.AccountDebitNotes.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId),
                PartyStatusDocumentKind.PurchaseExpense =>
                    year.PurchaseExpenseVouchers.AsNoTracking().Any(v => v.Id == documentId && v.PartyId == expectedPartyId),
                _ => false
            };
            // The same warning covers a row that no longer exists and a row that now belongs to a
            // different party, because Any cannot tell the two cases apart.
            if (!ok)
            {
                System.Windows.MessageBox.Show(
                    "This document is not linked to the selected party in the active financial year. Refresh Party Status.",
                    "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            return ok;
        }
        catch (Exception ex)
        {
            // Any failure, including service resolution or a database error, is reported with the
            // exception text and treated as not verified.
            System.Windows.MessageBox.Show("Could not verify the document's party: " + ex.Message,
                "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Loads the debit note with its items, but only when IsPurchaseReturn is set. An id that
    /// belongs to some other kind of debit note is therefore reported as not found. The noteNo
    /// argument is not used for the window title, which comes from the stored NoteNo.
    /// </summary>
    private static bool OpenPurchaseReturn(int noteId, string noteNo)
    {
        try
        {
            var db = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
            var engine = AppServiceProvider.Current.GetRequiredService<ITransactionEngine>();

            using var year = db.GetActiveYearContext();
            var note = year.DebitNotes
                .Include(dn => dn.Items)
                .FirstOrDefault(dn => dn.Id == noteId && dn.IsPurchaseReturn);

            if (note == null)
            {
                System.Windows.MessageBox.Show("Purchase return not found.", "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }

            using (var master = db.GetMasterContext())
            {
                // Parties are read from the master context, not the year context, so the
                // navigation property is filled in by hand. It stays null if no party has that id.
                note.Party = master.Parties.AsNoTracking().FirstOrDefault(p => p.Id == note.PartyId);
            }

            // The variable is declared before it is assigned so that the onClose lambda can
            // capture it. When the callback runs after construction, it closes the MDI window
            // hosting this control. The null check covers a call made while the constructor is
            // still running.
            PurchaseReturnEditControl? editControl = null;
            // loadReadOnly is true, so the return is opened for viewing. The onSaved callback is
            // empty because nothing needs refreshing here.
            editControl = new PurchaseReturnEditControl(note, db, engine,
                loadReadOnly: true,
                onSaved: () => { },
                onClose: () =>
                {
                    if (editControl != null)
                        MdiNavigationHelper.CloseHostingMdi(editControl);
                });
            MainWindow.CreateChildEditWindow($"Purchase Return - {note.NoteNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Could not open purchase return: " + ex.Message,
                "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }
    }

    private static bool OpenReceiptVoucher(int voucherId, string voucherNo)
    {
        try
        {
            var db = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
            var engine = AppServiceProvider.Current.GetRequiredService<ITransactionEngine>();

            using var year = db.GetActiveYearContext();
            // Bill allocations are loaded eagerly because the year context is disposed when this
            // method returns, and the voucher is then used outside it. No party data is attached
            // for vouchers.
            var voucher = year.ReceiptVouchers
                .Include(v => v.BillAllocations)
                .FirstOrDefault(v => v.Id == voucherId);

            if (voucher == null)
            {
                System.Windows.MessageBox.Show("Receipt voucher not found.", "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }

            MultiVoucherEditControl? editControl = null;
            // The voucher is passed in as editReceipt, and its own series and salesman ids seed
            // the control. isCombinedMode is false, so only the receipt side is used.
            editControl = new MultiVoucherEditControl(
                DocumentType.Receipt,
                db,
                engine,
                onSaveCallback: () => { },
                onCloseCallback: () =>
                {
                    if (editControl != null)
                        MdiNavigationHelper.CloseHostingMdi(editControl);
                },
                isCombinedMode: false,
                editReceipt: voucher,
                editPayment: null,
                seriesId: voucher.DocumentSeriesId,
                salesmanId: voucher.SalesmanId);
            // The voucher is loaded into the control after construction and before the window is
            // created, so the control already holds the data when it is hosted.
            editControl.LoadReceiptForEdit(voucher);

            MainWindow.CreateChildEditWindow($"Receipt - {voucher.VoucherNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Could not open receipt: " + ex.Message,
                "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }
    }

    private static bool OpenPaymentVoucher(int voucherId, string voucherNo)
    {
        try
        {
            var db = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
            var engine = AppServiceProvider.Current.GetRequiredService<ITransactionEngine>();

            using var year = db.GetActiveYearContext();
            // Mirrors the receipt opener: allocations are loaded eagerly for use after the context
            // is disposed.
            var voucher = year.PaymentVouchers
                .Include(v => v.BillAllocations)
                .FirstOrDefault(v => v.Id == voucherId);

            if (voucher == null)
            {
                System.Windows.MessageBox.Show("Payment voucher not found.", "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }

            MultiVoucherEditControl? editControl = null;
            // Uses DocumentType.Payment, passes the voucher as editPayment and leaves editReceipt
            // null, the reverse of the receipt opener.
            editControl = new MultiVoucherEditControl(
                DocumentType.Payment,
                db,
                engine,
                onSaveCallback: () => { },
                onCloseCallback: () =>
                {
                    if (editControl != null)
                        MdiNavigationHelper.CloseHostingMdi(editControl);
                },
                isCombinedMode: false,
                editReceipt: null,
                editPayment: voucher,
                seriesId: voucher.DocumentSeriesId,
                salesmanId: voucher.SalesmanId);
            editControl.LoadPaymentForEdit(voucher);

            MainWindow.CreateChildEditWindow($"Payment - {voucher.VoucherNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Could not open payment: " + ex.Message,
                "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }
    }

    private static bool OpenSalesChallan(int challanId, string challanNo)
    {
        try
        {
            var db = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
            var engine = AppServiceProvider.Current.GetRequiredService<ITransactionEngine>();

            using var year = db.GetActiveYearContext();
            // Only the challan and its items come from the year context. Party and product details
            // are filled in from master data below.
            var challan = year.SalesChallans
                .Include(c => c.Items)
                .FirstOrDefault(c => c.Id == challanId);

            if (challan == null)
            {
                System.Windows.MessageBox.Show("Sales challan not found.", "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }

            using (var master = db.GetMasterContext())
            {
                challan.Party = master.Parties.AsNoTracking().FirstOrDefault(p => p.Id == challan.PartyId);
                // Products are fetched in a single master query for the distinct ids, not one
                // query per item. For example, items with product ids 5, 5 and 9 give the list [5,
                // 9], and one Where/Contains query runs. If product 9 is missing, that item's
                // Product is left as loaded.
                var productIds = challan.Items.Select(i => i.ProductId).Distinct().ToList();
                var productMap = master.Products.AsNoTracking()
                    .Where(p => productIds.Contains(p.Id))
                    .ToDictionary(p => p.Id);
                foreach (var item in challan.Items)
                {
                    if (productMap.TryGetValue(item.ProductId, out var product))
                        item.Product = product;
                }
            }

            // Opened read-only. Both callbacks are empty lambdas here, and this control also
            // receives the transaction engine.
            var editControl = new SalesChallanEditControl(challan, db, engine, loadReadOnly: true,
                onSaved: () => { },
                onClose: () => { });

            MainWindow.CreateChildEditWindow($"Sales Challan - {challan.ChallanNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Could not open sales challan: " + ex.Message,
                "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Unlike the other challan openers, no transaction engine is resolved, and the edit control is
    /// built with only the database manager. Item products are not attached here, only the party.
    /// </summary>
    private static bool OpenPurchaseChallan(int challanId, string challanNo)
    {
        try
        {
            var db = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();

            using var year = db.GetActiveYearContext();
            var challan = year.PurchaseChallans
                .Include(c => c.Items)
                .FirstOrDefault(c => c.Id == challanId);

            if (challan == null)
            {
                System.Windows.MessageBox.Show("Purchase challan not found.", "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }

            using (var master = db.GetMasterContext())
            {
                challan.Party = master.Parties.AsNoTracking().FirstOrDefault(p => p.Id == challan.PartyId);
            }

            var editControl = new PurchaseChallanEditControl(challan, db, loadReadOnly: true,
                onSaved: () => { },
                onClose: () => { });

            MainWindow.CreateChildEditWindow($"Purchase Challan - {challan.ChallanNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Could not open purchase challan: " + ex.Message,
                "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }
    }

    private static bool OpenSalesReturnChallan(int challanId, string challanNo)
    {
        try
        {
            var db = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
            var engine = AppServiceProvider.Current.GetRequiredService<ITransactionEngine>();

            using var year = db.GetActiveYearContext();
            // Follows the same load, not-found and attach-party steps as the purchase challan
            // opener, but passes the transaction engine to its control.
            var challan = year.SalesReturnChallans
                .Include(c => c.Items)
                .FirstOrDefault(c => c.Id == challanId);

            if (challan == null)
            {
                System.Windows.MessageBox.Show("Sales return challan not found.", "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }

            using (var master = db.GetMasterContext())
            {
                challan.Party = master.Parties.AsNoTracking().FirstOrDefault(p => p.Id == challan.PartyId);
            }

            var editControl = new SalesReturnChallanEditControl(challan, db, engine, loadReadOnly: true,
                onSaved: () => { },
                onClose: () => { });

            MainWindow.CreateChildEditWindow($"Sales Return Challan - {challan.ChallanNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Could not open sales return challan: " + ex.Message,
                "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }
    }

    private static bool OpenPurchaseReturnChallan(int challanId, string challanNo)
    {
        try
        {
            var db = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
            var engine = AppServiceProvider.Current.GetRequiredService<ITransactionEngine>();

            using var year = db.GetActiveYearContext();
            // Loads the purchase return challan with its items. A missing id gets a warning and
            // false, before any master data is read.
            var challan = year.PurchaseReturnChallans
                .Include(c => c.Items)
                .FirstOrDefault(c => c.Id == challanId);

            if (challan == null)
            {
                System.Windows.MessageBox.Show("Purchase return challan not found.", "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }

            using (var master = db.GetMasterContext())
            {
                challan.Party = master.Parties.AsNoTracking().FirstOrDefault(p => p.Id == challan.PartyId);
            }

            // Declared before assignment for the same reason as in OpenPurchaseReturn: the onClose
            // lambda captures the variable and closes the hosting MDI window.
            PurchaseReturnChallanEditControl? editControl = null;
            editControl = new PurchaseReturnChallanEditControl(challan, db, engine, loadReadOnly: true,
                onSaved: () => { },
                onClose: () =>
                {
                    if (editControl != null)
                        MdiNavigationHelper.CloseHostingMdi(editControl);
                });

            // The title uses the challan number stored on the record, not the challanNo argument
            // passed in.
            MainWindow.CreateChildEditWindow($"Purchase Return Challan - {challan.ChallanNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Could not open purchase return challan: " + ex.Message,
                "Party Status", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }
    }
}
