/*
 * Turns a click on a report grid row into the screen that explains it. TryDrill picks a route from
 * the report key and the row's runtime type. A route either opens a party or item ledger through
 * HelpLedgerLauncher, reopens a report through ModernReportLauncher with options copied from the
 * current run, or loads a saved document and hosts its edit control in a child window. The
 * document openers resolve services from AppServiceProvider.Current and report a missing record or
 * an exception in a message box instead of throwing. Their bool results chain together: false lets
 * TryDrill try the next route, ending with the generic party and voucher fallbacks.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.ViewModels;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Every member is static and no fields are shared, so calls can come in any order; the openers
/// that create a database context dispose it before returning.
/// </summary>
public static class ReportNavigationService
{
    /// <summary>
    /// Routes a Reports-module grid drill-down to the appropriate voucher
    /// edit, ledger or report screen, chosen by the report key and the row type.
    /// Returns true when the drill was handled.
    /// </summary>
    public static bool TryDrill(ReportDrillRequest request)
    {
        // With no row there is nothing to inspect, and returning here keeps every pattern match
        // below from seeing null.
        if (request.Row == null)
            return false;

        // Report keys match exactly and case-sensitively. An unlisted key skips the switch and
        // goes straight to the generic fallbacks after it, as does any case that breaks without
        // handling the row.
        switch (request.ReportKey)
        {
            // These four Final A/c reports share one routing path, so their rows are told apart by
            // pattern matching on the row type rather than by key.
            case "TrialBalance":
            case "BalanceSheet":
            case "TradingAccount":
            case "ProfitLoss":
                // A T-form row packs a left and a right entry into one grid line; the clicked side
                // is unpacked and routed as its own request.
                if (request.Row is FinalAccountTFormRow tForm)
                {
                    // PreferRightSide selects the right-hand column's entry;
                    // TryDrillFinalAccountSource returns false when that side is null.
                    var source = request.PreferRightSide ? tForm.RightSource : tForm.LeftSource;
                    if (TryDrillFinalAccountSource(request, source))
                        return true;
                    // A T-form row whose side did not resolve skips the checks below, which test
                    // the row itself rather than its sides, and goes to the generic fallbacks.
                    break;
                }

                // Diagnostic trial-balance lines that point at a voucher open that voucher first.
                // If OpenVoucher returns false (record not found or an error), the same row
                // continues to the account drill below.
                if (request.Row is TrialBalanceEntry tbEntry
                    && tbEntry.IsDiagnostic
                    && tbEntry.VoucherId > 0
                    && OpenVoucher(tbEntry.VoucherType, tbEntry.VoucherId, tbEntry.VoucherNo))
                    return true;

                // Drill Final A/c cells back to the party / ledger the report was built from.
                if (request.Row is TrialBalanceEntry tb && tb.AccountId > 0)
                {
                    HelpLedgerLauncher.OpenPartyLedger(tb.AccountId, tb.AccountName);
                    return true;
                }

                if (request.Row is BalanceSheetEntry bs && bs.AccountId > 0)
                {
                    HelpLedgerLauncher.OpenPartyLedger(bs.AccountId, bs.AccountName);
                    return true;
                }

                if (request.Row is ProfitLossEntry pl && pl.AccountId > 0)
                {
                    HelpLedgerLauncher.OpenPartyLedger(pl.AccountId, pl.AccountName);
                    return true;
                }

                // Only rows whose AccountId is zero or less get here, because any trial-balance,
                // balance-sheet or P&L row with an account has already returned above. Synthetic
                // stock lines are tried next, then computed totals, then group totals.
                if (TryOpenGeneratedClosingStock(request))
                    return true;

                if (TryOpenComputedFinalAccount(request))
                    return true;

                // Final A/c group totals → the member-ledger detail of that group.
                // Without this, a group summary has no resolvable voucher and
                // looks like a dead cell.
                if (TryOpenFinancialGroupDetail(request))
                    return true;
                // Nothing matched, so the row falls through to the generic party and voucher
                // fallbacks after the switch.
                break;
            case "CashBankBook":
            case "Ledger":
            case "DayBook":
            case "PartyConfirmation":
                // Rows of these reports carry a voucher reference; a row without one (VoucherId
                // zero or less) falls through.
                if (TryOpenVoucherFromRow(request.Row))
                    return true;
                break;
            case "InvoiceDetailRegister":
                // Only sale and sale-return display rows that have a document open here; other
                // entry types fall through to the generic checks.
                if (TryOpenProfitOrSalesDisplayRow(request.Row))
                    return true;
                break;
            case "SalesRegister":
                // An InvoiceId of zero or less, or any other row type, falls through to the
                // generic checks.
                if (request.Row is SalesRegisterEntry salesRegRow && salesRegRow.InvoiceId > 0)
                {
                    OpenSalesInvoice(salesRegRow.InvoiceId, salesRegRow.InvoiceNo);
                    return true;
                }
                break;
            case "SalesReturnRegister":
                if (request.Row is SalesReturnEntry salesRetRow && salesRetRow.NoteId > 0)
                {
                    OpenSalesReturn(salesRetRow.NoteId, salesRetRow.NoteNo);
                    return true;
                }
                break;
            case "PurchaseRegister":
                if (request.Row is PurchaseRegisterEntry purRegRow && purRegRow.InvoiceId > 0)
                {
                    OpenPurchaseInvoice(purRegRow.InvoiceId, purRegRow.InvoiceNo);
                    return true;
                }
                break;
            case "PurchaseReturnRegister":
                if (request.Row is PurchaseReturnEntry prEntry && prEntry.NoteId > 0)
                {
                    // Unlike the other register cases, TryOpen's result is returned directly, so a
                    // purchase return that fails to open never reaches the generic fallbacks.
                    return PartyStatusDocumentNavigation.TryOpen(
                        PartyStatusDocumentKind.PurchaseReturn, prEntry.NoteId, prEntry.NoteNo);
                }
                break;
            case "BillPendingReceivable":
            case "Outstanding":
                // Either row type can surface for both reports.
                if (request.Row is OutstandingEntry outRow && outRow.InvoiceId > 0)
                {
                    OpenSalesInvoice(outRow.InvoiceId, outRow.BillNo);
                    return true;
                }
                // Pending-bill rows are routed by PartyId to the party ledger rather than to a
                // document.
                if (request.Row is BillPendingEntry pendRow && pendRow.PartyId > 0)
                {
                    HelpLedgerLauncher.OpenPartyLedger(pendRow.PartyId, pendRow.PartyName);
                    return true;
                }
                break;
            case "PartyWiseSales":
            case "PartyWisePurchase":
                // Party rows resolve to the party ledger, not an item ledger.
                if (TryOpenPartyLedgerFromPartyRow(request.Row))
                    return true;
                break;
            case "AreaWiseSales":
            case "CompanyWiseSales":
                // Prefer the sales bill; fall back to the item ledger.
                if (TryOpenProfitOrSalesDisplayRow(request.Row))
                    return true;
                // Reached only when the row is not a sale display row with a document. For
                // example, a ReportDisplayRow with DocumentId 0 and ProductId 7 opens item 7's
                // ledger.
                if (TryOpenItemLedgerFromProductRow(request.Row))
                    return true;
                break;
            // Product summary grids — drill to item movement, any row type
            // that carries our common (ProductId, ProductName) shape works.
            case "StockSummary":
            // All these keys share one product mapping; a row type it does not know returns false
            // and goes on to the generic fallbacks.
            case "ExpiredStock":
            case "PartyItemSales":
            case "ItemPartySales":
            case "NonMovingStock":
            case "StockValuation":
            case "NearExpiry":
            case "PartyItemPurchase":
            case "ItemPartyPurchase":
            case "CompanyItemPartySales":
            case "CompanyPartyItemSales":
            case "NegativeStock":
            case "MinStockAlert":
            case "ProductWisePurchase":
            case "StockSalesStatement":
            case "ProductWiseSales":
            case "BatchStockDetail":
            case "TopProducts":
            case "DailyItemSaleStockSummary":
                if (TryOpenItemLedgerFromProductRow(request.Row))
                    return true;
                break;
            case "BillWiseProfit":
            case "ProductProfit":
                // Prefer the bill screen; fall back to the item ledger.
                if (TryOpenProfitOrSalesDisplayRow(request.Row))
                    return true;
                // Same order as the area and company sales reports: the bill screen when the row
                // is a sale document, otherwise the item ledger.
                if (TryOpenItemLedgerFromProductRow(request.Row))
                    return true;
                break;
            case "ItemLedger":
            case "StockMovement":
                // Movement rows open their source document by type name. OpenStockDocument returns
                // nothing, so the drill counts as handled even when the document is missing or its
                // type has no screen.
                if (request.Row is StockMovementRow sm && sm.DocumentId > 0)
                {
                    OpenStockDocument(sm.DocumentType, sm.DocumentId, sm.DocumentNo);
                    return true;
                }
                break;
        }

        // Generic party-name drill for any displayed party row, in case a
        // report surfaces a party row we have not yet wired explicitly.
        if (request.Row is ReportDisplayRow displayRowParty
            && displayRowParty.PartyId > 0
            && displayRowParty.DocumentId <= 0
            && string.IsNullOrWhiteSpace(displayRowParty.EntryType))
        {
            // The row must have no DocumentId and a blank EntryType, so document rows are left to
            // the voucher fallback. A null PartyName is passed as an empty string.
            HelpLedgerLauncher.OpenPartyLedger(displayRowParty.PartyId, displayRowParty.PartyName ?? string.Empty);
            return true;
        }

        // Order-fulfilment summary rows are matched by type rather than by report key, so they
        // open the party ledger from any report.
        if (request.Row is OrderFulfillmentSummaryItem fulfilPartyRow && fulfilPartyRow.PartyId > 0)
        {
            HelpLedgerLauncher.OpenPartyLedger(fulfilPartyRow.PartyId, fulfilPartyRow.PartyName);
            return true;
        }

        // Last resort for every report: a ledger-style row with a voucher opens it, and anything
        // else returns false.
        return TryOpenVoucherFromRow(request.Row);
    }

    /// <summary>
    /// Routes one side of a T-form row. The side is wrapped in a copy of the request because the
    /// stock, computed and group helpers read only request.Row, and the report key, filter and run
    /// options must carry over with it.
    /// </summary>
    private static bool TryDrillFinalAccountSource(ReportDrillRequest request, object? source)
    {
        if (source == null)
            return false;

        var sourceRequest = new ReportDrillRequest
        {
            ReportKey = request.ReportKey,
            Row = source,
            Filter = request.Filter,
            RunOptions = request.RunOptions
        };

        // Ledger rows with an account open the party ledger first, in the same order as TryDrill;
        // there is no TrialBalanceEntry branch here.
        if (source is BalanceSheetEntry bs && bs.AccountId > 0)
        {
            HelpLedgerLauncher.OpenPartyLedger(bs.AccountId, bs.AccountName);
            return true;
        }

        if (source is ProfitLossEntry pl && pl.AccountId > 0)
        {
            HelpLedgerLauncher.OpenPartyLedger(pl.AccountId, pl.AccountName);
            return true;
        }

        if (TryOpenGeneratedClosingStock(sourceRequest))
            return true;

        if (TryOpenComputedFinalAccount(sourceRequest))
            return true;

        if (TryOpenFinancialGroupDetail(sourceRequest))
            return true;

        return false;
    }

    /// <summary>
    /// Group total on a Final A/c → the same report in detail mode, filtered to
    /// that group. Only group-summary rows (<c>IsGroupSummary</c>) qualify; real
    /// ledger rows keep their ledger drill.
    /// </summary>
    private static bool TryOpenFinancialGroupDetail(ReportDrillRequest request)
    {
        // Pulls the group fields from whichever of the three Final A/c row types was clicked; any
        // other type yields group 0 and is rejected below.
        var (groupId, isGroupSummary, groupName) = request.Row switch
        {
            TrialBalanceEntry tb => (tb.AccountGroupId, tb.IsGroupSummary, tb.GroupName),
            ProfitLossEntry pl => (pl.AccountGroupId, pl.IsGroupSummary, pl.GroupName),
            BalanceSheetEntry bs => (bs.AccountGroupId, bs.IsGroupSummary, bs.GroupName),
            _ => (0, false, string.Empty)
        };

        if (!isGroupSummary || groupId <= 0)
            return false;

        // Starts from the target report's defaults, then copies the current run's settings so the
        // detail view matches the figures that were clicked. When RunOptions is present its filter
        // dates are used; otherwise they come from request.Filter.
        var defs = ReportOptionsCatalog.CreateDefaults(request.ReportKey);
        defs.Filter.FromDate = request.RunOptions?.Filter.FromDate ?? request.Filter.FromDate;
        defs.Filter.ToDate = request.RunOptions?.Filter.ToDate ?? request.Filter.ToDate;
        defs.DetailMode = ReportDetailMode.Detail;
        // Restricting the run to the single clicked group is what turns the same report into that
        // group's member-ledger listing.
        defs.AccountGroupIds = new() { groupId };
        // With no run options the defaults are active-only off, closing stock included, NPR
        // valuation basis and GST excluded.
        defs.ActiveOnly = request.RunOptions?.ActiveOnly ?? false;
        defs.IncludeClosingStock = request.RunOptions?.IncludeClosingStock ?? true;
        defs.StockValueBasis = request.RunOptions?.StockValueBasis ?? ReportValuationBasis.Npr;
        defs.StockValueIncludeGst = request.RunOptions?.StockValueIncludeGst ?? false;

        // runImmediately shows the result without a further click. The title is the catalog title,
        // an em dash, then the group name.
        ModernReportLauncher.OpenReport(
            request.ReportKey,
            defs,
            runImmediately: true,
            titleOverride: $"{ReportCatalogService.GetRequired(request.ReportKey).Title} — {groupName}");
        return true;
    }

    /// <summary>
    /// Opens a stock valuation for the synthetic opening or closing stock lines of the Final A/c
    /// reports, since those lines have no voucher or ledger behind them.
    /// </summary>
    private static bool TryOpenGeneratedClosingStock(ReportDrillRequest request)
    {
        var (isSynthetic, accountName) = request.Row switch
        {
            TrialBalanceEntry tb => (tb.IsSynthetic, tb.AccountName),
            ProfitLossEntry pl => (pl.IsSynthetic, pl.AccountName),
            BalanceSheetEntry bs => (bs.IsSynthetic, bs.AccountName),
            _ => (false, string.Empty)
        };

        // Opening stock matches on the prefix alone. Closing stock must also contain "Generated",
        // so a synthetic line named only "Closing Stock" is not routed here. Both checks ignore
        // case.
        var openingStock = accountName.StartsWith("Opening Stock", StringComparison.OrdinalIgnoreCase);
        var closingStock = accountName.StartsWith("Closing Stock", StringComparison.OrdinalIgnoreCase)
            && accountName.Contains("Generated", StringComparison.OrdinalIgnoreCase);
        if (!isSynthetic || (!openingStock && !closingStock))
            return false;

        var defs = ReportOptionsCatalog.CreateDefaults("StockValuation");
        // The filter is taken whole from RunOptions when present, else from the request.
        var filter = request.RunOptions?.Filter ?? request.Filter;
        // Opening stock is valued as of the day before the period starts and closing stock as of
        // its end: a period starting on day D gives a valuation through D minus one day.
        defs.Filter.ToDate = openingStock ? filter.FromDate.AddDays(-1) : filter.ToDate;
        defs.StockValueBasis = request.RunOptions?.StockValueBasis ?? ReportValuationBasis.Npr;
        defs.StockValueIncludeGst = request.RunOptions?.StockValueIncludeGst ?? false;

        // The title shows the valuation date in day-month-year form.
        ModernReportLauncher.OpenReport("StockValuation", defs, runImmediately: true, titleOverride: $"Stock Valuation — {defs.Filter.ToDate:dd-MM-yyyy}");
        return true;
    }

    /// <summary>
    /// Sends computed totals to the report that produces them: a synthetic balance-sheet "Current
    /// Period" line goes to ProfitLoss, and a synthetic P&amp;L "Gross Profit" or "Gross Loss" line
    /// goes to TradingAccount. Any other row returns false.
    /// </summary>
    private static bool TryOpenComputedFinalAccount(ReportDrillRequest request)
    {
        // Computed Final A/c rows ("Current Period" on the balance sheet, Gross
        // Profit / Gross Loss on the P&L) have no voucher; open the report that
        // computes them instead.
        string? targetReport = request.Row switch
        {
            BalanceSheetEntry { IsSynthetic: true } bs when bs.AccountName.StartsWith(
                "Current Period", StringComparison.OrdinalIgnoreCase) => "ProfitLoss",
            ProfitLossEntry pl when pl.IsSynthetic && (
                pl.AccountName.StartsWith("Gross Profit", StringComparison.OrdinalIgnoreCase) ||
                pl.AccountName.StartsWith("Gross Loss", StringComparison.OrdinalIgnoreCase)) => "TradingAccount",
            _ => null
        };
        if (targetReport == null)
            return false;

        var currentOptions = request.RunOptions;
        // Carries the current settings into the computing report. Unlike the group drill,
        // DetailMode comes from the current run (Detail by default) and no group filter is set.
        var defs = ReportOptionsCatalog.CreateDefaults(targetReport);
        defs.Filter.FromDate = currentOptions?.Filter.FromDate ?? request.Filter.FromDate;
        defs.Filter.ToDate = currentOptions?.Filter.ToDate ?? request.Filter.ToDate;
        defs.DetailMode = currentOptions?.DetailMode ?? ReportDetailMode.Detail;
        defs.ActiveOnly = currentOptions?.ActiveOnly ?? false;
        defs.IncludeClosingStock = currentOptions?.IncludeClosingStock ?? true;
        defs.StockValueBasis = currentOptions?.StockValueBasis ?? ReportValuationBasis.Npr;
        defs.StockValueIncludeGst = currentOptions?.StockValueIncludeGst ?? false;

        ModernReportLauncher.OpenReport(targetReport, defs, runImmediately: true, titleOverride: ReportCatalogService.GetRequired(targetReport).Title);
        return true;
    }

    /// <summary>
    /// Routes any ledger-bearing row (ledger, day book, cash/bank book)
    /// to the matching voucher edit screen by inspecting its voucher type.
    /// Returns false if the row has no resolved voucher (opening-balance
    /// row, synthesized row, etc.) so the caller can decide what to do.
    /// </summary>
    private static bool TryOpenVoucherFromRow(object row)
    {
        // Each row type matches only with a VoucherId above zero, so opening-balance and similar
        // rows without a voucher return false. A matched row returns OpenVoucher's own result.
        return row switch
        {
            LedgerEntry le when le.VoucherId > 0 =>
                OpenVoucher(le.VoucherType, le.VoucherId, le.VoucherNo),
            DayBookGridRow dbg when dbg.VoucherId > 0 =>
                OpenVoucher(dbg.VoucherType, dbg.VoucherId, dbg.VoucherNo),
            DayBookEntry de when de.VoucherId > 0 =>
                OpenVoucher(de.VoucherType, de.VoucherId, de.VoucherNo),
            CashBankEntry cbe when cbe.VoucherId > 0 =>
                OpenVoucher(cbe.VoucherType, cbe.VoucherId, cbe.VoucherNo),
            _ => false,
        };
    }

    /// <summary>
    /// Display rows carrying DocumentId+No; open Sales or Sales Return
    /// based on the row's entry type.
    /// </summary>
    private static bool TryOpenProfitOrSalesDisplayRow(object row)
    {
        // Rows without a saved document (DocumentId zero or less) return false, so callers can try
        // the item ledger or other routes.
        if (row is not ReportDisplayRow dr || dr.DocumentId <= 0)
            return false;

        // The entry type is trimmed and compared case-insensitively, so " sales " matches Sales; a
        // null entry type is treated as blank.
        var et = (dr.EntryType ?? string.Empty).Trim();
        // Return-type entries hand back OpenSalesReturn's result directly, whether true or false.
        if (et.Equals("Sale Return", StringComparison.OrdinalIgnoreCase)
            || et.Equals("Sales Return", StringComparison.OrdinalIgnoreCase)
            || et.Equals("Credit Note", StringComparison.OrdinalIgnoreCase))
            return OpenSalesReturn(dr.DocumentId, dr.DocumentNo);

        // A blank entry type is treated as a sale. A sale that fails to open ends at false, as
        // does any other entry type.
        if ((et.Equals("Sale", StringComparison.OrdinalIgnoreCase) || et.Equals("Sales", StringComparison.OrdinalIgnoreCase)
             || string.IsNullOrWhiteSpace(et))
            && OpenSalesInvoice(dr.DocumentId, dr.DocumentNo))
            return true;

        return false;
    }

    /// <summary>
    /// Reports exporting plain ProductId / ProductName (summaries, health,
    /// movement) — opens the item ledger.
    /// </summary>
    private static bool TryOpenItemLedgerFromProductRow(object row)
    {
        // Maps each supported row type to the item to open. Batch-level rows pass their BatchNo
        // and summary rows pass null; TopNRow supplies Id and Name. Display, pending-challan and
        // pending-order rows match only with ProductId above zero, and any other row ends as
        // product 0, which is rejected below.
        var (productId, productName, batchNo) = row switch
        {
            ProductSummaryEntry pse => (pse.ProductId, pse.ProductName, null),
            DailyItemSaleStockRow dr => (dr.ProductId, dr.ProductName, null),
            StockSummaryRow sr => (sr.ProductId, sr.ProductName, null),
            BatchStockDetailRow br => (br.ProductId, br.ProductName, br.BatchNo),
            ExpiryStockRow er => (er.ProductId, er.ProductName, er.BatchNo),
            NegativeStockRow ng => (ng.ProductId, ng.ProductName, ng.BatchNo),
            MinStockAlertRow ma => (ma.ProductId, ma.ProductName, null),
            NonMovingStockRow nr => (nr.ProductId, nr.ProductName, null),
            StockValuationRow vr => (vr.ProductId, vr.ProductName, null),
            ProductProfitRow pr => (pr.ProductId, pr.ProductName, null),
            TopNRow tn when tn.Id > 0 => (tn.Id, tn.Name, null),
            MovingItemRow mr => (mr.ProductId, mr.ProductName, null),
            ReportDisplayRow dpr when dpr.ProductId > 0 =>
                (dpr.ProductId, dpr.ProductName ?? string.Empty, dpr.BatchNo),
            PendingChallanReportItem pc when pc.ProductId > 0 =>
                (pc.ProductId, pc.ProductName, pc.BatchNo),
            PendingOrderReportItem po when po.ProductId > 0 =>
                (po.ProductId, po.ProductName, po.BatchNo),
            _ => (0, string.Empty, null)
        };

        if (productId <= 0)
            return false;

        HelpLedgerLauncher.OpenItemLedger(productId, productName, batchNo);
        return true;
    }

    /// <summary>
    /// Party reports — summary by party name, or payment rows with PartyId.
    /// </summary>
    private static bool TryOpenPartyLedgerFromPartyRow(object row)
    {
        // A ReportDisplayRow counts only with PartyId above zero. A PartySummaryEntry is taken as
        // it is and rejected below if its PartyId is zero or less.
        var (partyId, partyName) = row switch
        {
            PartySummaryEntry pse => (pse.PartyId, pse.PartyName),
            ReportDisplayRow dr when dr.PartyId > 0 =>
                (dr.PartyId, dr.PartyName ?? string.Empty),
            _ => (0, string.Empty)
        };

        if (partyId <= 0)
            return false;

        HelpLedgerLauncher.OpenPartyLedger(partyId, partyName);
        return true;
    }

    /// <summary>
    /// Open a voucher screen for ledger drill-down, chosen by voucher type.
    /// The preferred path for any report cell that already carries a typed
    /// row is the <see cref="TryDrill"/> dispatcher.
    /// </summary>
    public static bool OpenVoucher(string voucherType, int voucherId, string voucherNo)
    {
        // The type is upper-cased with the invariant culture, so "Sales Return" and "sales return"
        // both hit the SALES RETURN arm; spaced and joined spellings are listed side by side. A
        // null type stays null and, like any unlisted type, takes the default arm, which shows an
        // information message and returns true.
        return voucherType?.ToUpperInvariant() switch
        {
            "SALES"                                          => OpenSalesInvoice(voucherId, voucherNo),
            "STOCK SALE" or "STOCKSALE"                      => OpenSalesInvoice(voucherId, voucherNo),
            "PURCHASE"                                       => OpenPurchaseInvoice(voucherId, voucherNo),
            "STOCK PURCHASE" or "STOCKPURCHASE"              => OpenPurchaseInvoice(voucherId, voucherNo),
            "CREDITNOTE" or "SALESRETURN" or "SALE RETURN"
                or "CREDIT NOTE" or "SALES RETURN"           => OpenSalesReturn(voucherId, voucherNo),
            "DEBIT NOTE" or "DEBITNOTE" or "PURCHASERETURN"
                or "PURCHASE RETURN"                         => PartyStatusDocumentNavigation.TryOpen(
                                                                     PartyStatusDocumentKind.PurchaseReturn, voucherId, voucherNo),
            "STOCK RECEIPT" or "RECEIPT" or "STOCKRECEIPT"   => OpenReceiptVoucher(voucherId),
            "STOCK PAYMENT" or "PAYMENT" or "STOCKPAYMENT"   => OpenPaymentVoucher(voucherId),
            "JOURNAL"                                        => OpenJournalVoucher(voucherId),
            "ACCOUNTCREDITNOTE"                              => OpenAccountCreditNote(voucherId),
            "ACCOUNTDEBITNOTE"                               => OpenAccountDebitNote(voucherId),
            "PURCHASEEXPENSE"                                => OpenPurchaseExpenseVoucher(voucherId),
            _ => ShowComingSoon($"{voucherType} entry {voucherNo}"),
        };
    }

    /// <summary>
    /// Opens a Journal voucher in a child window when the user drills down
    /// from a report cell.
    /// </summary>
    private static bool OpenJournalVoucher(int voucherId)
    {
        try
        {
            // Services are resolved at call time from the global provider; a missing registration
            // throws and is reported by the catch below.
            var dbManager = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
            var txEngine = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.ITransactionEngine>();
            // The context is disposed when the method returns, which happens after the edit
            // control has been built from the loaded voucher.
            using var context = dbManager.GetActiveYearContext();
            // Items are included in the same query, so the voucher has its lines before the
            // context goes away.
            var voucher = context.JournalVouchers
                .Include(v => v.Items)
                .FirstOrDefault(v => v.Id == voucherId);

            if (voucher == null)
            {
                MessageBox.Show("Journal voucher not found.", "Drill Down",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The saved voucher opens in edit mode, and both callbacks do nothing.
            var editControl = new JournalVoucherEditControl(
                voucher,
                dbManager,
                txEngine,
                isEditMode: true,
                onSaveCallback: () => { },
                onCloseCallback: () => { });

            MainWindow.CreateChildEditWindow($"Journal - {voucher.VoucherNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure while resolving services, loading or building the control becomes an
            // error message and false, so the exception goes no further than this method.
            MessageBox.Show($"Could not open journal voucher: {ex.Message}", "Drill Down",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Opens an Account Credit Note in a child window. Reached from a
    /// report ledger-row drill via OpenVoucher's ACCOUNTCREDITNOTE branch.
    /// </summary>
    internal static bool OpenAccountCreditNote(int noteId)
    {
        // Same flow as the journal opener, but it uses the shared popup helpers, and the control
        // takes the database manager before the note with no transaction engine.
        try
        {
            var dbManager = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
            using var context = dbManager.GetActiveYearContext();
            var note = context.AccountCreditNotes
                .Include(n => n.Items)
                .FirstOrDefault(n => n.Id == noteId);
            if (note == null) return ShowMissingVoucher("Account credit note");

            var editControl = new AccountCreditNoteEditControl(dbManager, note, onSaveCallback: () => { }, onCloseCallback: () => { });
            MainWindow.CreateChildEditWindow($"Account Credit Note - {note.NoteNo}", editControl);
            return true;
        }
        catch (Exception ex) { return ShowVoucherOpenError("account credit note", ex); }
    }

    /// <summary>
    /// Opens an Account Debit Note in a child window. Mirror of
    /// <see cref="OpenAccountCreditNote"/>.
    /// </summary>
    internal static bool OpenAccountDebitNote(int noteId)
    {
        // Matches the credit-note opener except for the entity set, the control type and the
        // captions.
        try
        {
            var dbManager = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
            using var context = dbManager.GetActiveYearContext();
            var note = context.AccountDebitNotes
                .Include(n => n.Items)
                .FirstOrDefault(n => n.Id == noteId);
            if (note == null) return ShowMissingVoucher("Account debit note");

            var editControl = new AccountDebitNoteEditControl(dbManager, note, onSaveCallback: () => { }, onCloseCallback: () => { });
            MainWindow.CreateChildEditWindow($"Account Debit Note - {note.NoteNo}", editControl);
            return true;
        }
        catch (Exception ex) { return ShowVoucherOpenError("account debit note", ex); }
    }

    /// <summary>
    /// Opens a Purchase Expense voucher in a child window. Reached from a
    /// report ledger-row drill via OpenVoucher's PURCHASEEXPENSE branch.
    /// </summary>
    internal static bool OpenPurchaseExpenseVoucher(int voucherId)
    {
        // Follows the account-note pattern and loads the expense voucher together with its items.
        try
        {
            var dbManager = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
            using var context = dbManager.GetActiveYearContext();
            var voucher = context.PurchaseExpenseVouchers
                .Include(v => v.Items)
                .FirstOrDefault(v => v.Id == voucherId);
            if (voucher == null) return ShowMissingVoucher("Purchase expense voucher");

            var editControl = new PurchaseExpenseVoucherEditControl(dbManager, voucher, onSaveCallback: () => { }, onCloseCallback: () => { });
            MainWindow.CreateChildEditWindow($"Purchase Expense - {voucher.VoucherNo}", editControl);
            return true;
        }
        catch (Exception ex) { return ShowVoucherOpenError("purchase expense voucher", ex); }
    }

    /// <summary>"Not found" popup for a drilled-down special voucher.</summary>
    private static bool ShowMissingVoucher(string caption)
    {
        MessageBox.Show($"{caption} not found.", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Returning false lets callers treat the drill as unhandled; TryDrill's diagnostic branch,
        // for instance, then moves on to the account drill.
        return false;
    }

    /// <summary>Standard error popup for a failed special-voucher open.</summary>
    private static bool ShowVoucherOpenError(string caption, Exception ex)
    {
        // The lowercase caption sits mid-sentence, giving e.g. "Could not open account credit
        // note: " followed by the exception message.
        MessageBox.Show($"Could not open {caption}: {ex.Message}", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Error);
        return false;
    }


    /// <summary>
    /// Opens the saved source document of a stock movement row, chosen by
    /// its document type.
    /// </summary>
    private static void OpenStockDocument(string? documentType, int documentId, string? documentNo)
    {
        // Document types are matched whole and case-insensitively, so "sales return" opens a sales
        // return but "Sales Return Challan" does not. A null type matches none of them and ends at
        // the message at the bottom.
        if (string.Equals(documentType, "Sales Challan", StringComparison.OrdinalIgnoreCase))
        {
            // Challan and purchase-return documents go through PartyStatusDocumentNavigation. Its
            // result is ignored because this method returns nothing.
            PartyStatusDocumentNavigation.TryOpen(PartyStatusDocumentKind.SalesChallan, documentId, documentNo);
            return;
        }
        if (string.Equals(documentType, "Purchase Challan", StringComparison.OrdinalIgnoreCase))
        {
            PartyStatusDocumentNavigation.TryOpen(PartyStatusDocumentKind.PurchaseChallan, documentId, documentNo);
            return;
        }
        if (string.Equals(documentType, "Sales", StringComparison.OrdinalIgnoreCase))
        {
            OpenSalesInvoice(documentId, documentNo);
            return;
        }
        if (string.Equals(documentType, "Purchase", StringComparison.OrdinalIgnoreCase))
        {
            OpenPurchaseInvoice(documentId, documentNo);
            return;
        }
        if (string.Equals(documentType, "Sales Ret Challan", StringComparison.OrdinalIgnoreCase))
        {
            PartyStatusDocumentNavigation.TryOpen(PartyStatusDocumentKind.SalesReturnChallan, documentId, documentNo);
            return;
        }
        if (string.Equals(documentType, "Sales Return", StringComparison.OrdinalIgnoreCase))
        {
            OpenSalesReturn(documentId, documentNo);
            return;
        }
        if (string.Equals(documentType, "Purchase Ret Challan", StringComparison.OrdinalIgnoreCase))
        {
            PartyStatusDocumentNavigation.TryOpen(PartyStatusDocumentKind.PurchaseReturnChallan, documentId, documentNo);
            return;
        }
        if (string.Equals(documentType, "Purchase Return", StringComparison.OrdinalIgnoreCase))
        {
            PartyStatusDocumentNavigation.TryOpen(PartyStatusDocumentKind.PurchaseReturn, documentId, documentNo);
            return;
        }

        if (string.Equals(documentType, "Adjustment", StringComparison.OrdinalIgnoreCase))
        {
            OpenStockAdjustment(documentId, documentNo);
            return;
        }

        // Unmatched types put the document type and number at the start of the information
        // message.
        ShowComingSoon($"{documentType} {documentNo}");
    }
    /// <summary>
    /// Loads the entry without change tracking, then builds the edit control. The child window is
    /// created only when the application's main window is a MainWindow.
    /// </summary>
    private static void OpenStockAdjustment(int entryId, string? entryNo)
    {
        try
        {
            var dbManager = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
            var txEngine = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.ITransactionEngine>();
            using var context = dbManager.GetActiveYearContext();
            var entry = context.StockAdjustmentEntries
                .Include(e => e.Items)
                .AsNoTracking()
                .FirstOrDefault(e => e.Id == entryId);
            if (entry == null)
            {
                MessageBox.Show("Stock adjustment not found.", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The window title uses entryNo when given, else the number stored on the entry.
            var editControl = new StockAdjustmentEditControl(entry, dbManager, txEngine, isEditMode: true,
                onSaveCallback: () => { }, onCloseCallback: () => { });
            if (Application.Current.MainWindow is MainWindow)
                MainWindow.CreateChildEditWindow($"Stock Adjustment - {entryNo ?? entry.EntryNo}", editControl);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open stock adjustment: {ex.Message}", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads the invoice through the sales data bridge rather than through a context of its own,
    /// then fills Party and each item's Product from the master database before building the
    /// control.
    /// </summary>
    public static bool OpenSalesInvoice(int invoiceId, string invoiceNo)
    {
        try
        {
            var dbManager = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
            var txEngine = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.ITransactionEngine>();
            var salesData = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.ISalesEntryDataBridge>();
            var invoice = salesData.LoadSalesInvoiceWithItems(invoiceId);

            if (invoice == null)
            {
                MessageBox.Show("Sales invoice not found.", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Parties and products are read from the master context, not the year data the invoice
            // came from, and attached untracked.
            using (var master = dbManager.GetMasterContext())
            {
                invoice.Party = master.Parties.AsNoTracking().FirstOrDefault(p => p.Id == invoice.PartyId);
                // Distinct IDs let one query fetch every product; items for products 5, 5 and 9
                // query {5, 9}. An item whose product is not found keeps whatever Product it
                // already had.
                var productIds = invoice.Items.Select(i => i.ProductId).Distinct().ToList();
                var productsById = master.Products.AsNoTracking()
                    .Where(p => productIds.Contains(p.Id))
                    .ToDictionary(p => p.Id);
                foreach (var item in invoice.Items)
                {
                    if (productsById.TryGetValue(item.ProductId, out var product))
                        item.Product = product;
                }
            }

            // The control is built only after the party and products are attached, so it receives
            // the invoice with that master data in place.
            var editControl = new SalesInvoiceEditControl(invoice, dbManager, txEngine, true,
                () => { },
                () => { },
                false);

            MainWindow.CreateChildEditWindow($"Sales Invoice - {invoice.InvoiceNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open sales invoice: {ex.Message}", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }



    public static bool OpenPurchaseInvoice(int invoiceId, string invoiceNo)
    {
        try
        {
            var dbManager = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
            using var context = dbManager.GetActiveYearContext();
            // Items and levy lines load in one query. Unlike the sales opener, no master-data
            // lookup follows.
            var invoice = context.PurchaseInvoices
                .Include(pi => pi.Items)
                .Include(pi => pi.LevyLines)
                .FirstOrDefault(pi => pi.Id == invoiceId);

            if (invoice == null)
            {
                MessageBox.Show("Purchase invoice not found.", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            var editControl = new PurchaseInvoiceEditControl(invoice, dbManager, isEditMode: true,
                onSaveCallback: () => { },
                onCloseCallback: () => { });

            MainWindow.CreateChildEditWindow($"Purchase Invoice - {invoice.InvoiceNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open purchase invoice: {ex.Message}", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    public static bool OpenSalesReturn(int noteId, string noteNo)
    {
        try
        {
            var dbManager = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
            var txEngine = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.ITransactionEngine>();

            CreditNote? note;
            // The year context lives only for this block and is closed before the master context
            // opens.
            using (var context = dbManager.GetActiveYearContext())
            {
                // Requiring IsSalesReturn means an ID belonging to a credit note that is not a
                // sales return reports "not found".
                note = context.CreditNotes
                    .Include(cn => cn.Items)
                    .FirstOrDefault(cn => cn.Id == noteId && cn.IsSalesReturn);
            }

            if (note == null)
            {
                MessageBox.Show("Sales return not found.", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            using (var master = dbManager.GetMasterContext())
            {
                note.Party = master.Parties.AsNoTracking().FirstOrDefault(p => p.Id == note.PartyId);
            }

            var editControl = new SalesReturnEditControl(note, dbManager, txEngine, true,
                () => { },
                () => { },
                false);

            MainWindow.CreateChildEditWindow($"Sales Return - {note.NoteNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open sales return: {ex.Message}", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }



    private static bool OpenReceiptVoucher(int voucherId)
    {
        try
        {
            var dbManager = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
            var txEngine = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.ITransactionEngine>();
            using var context = dbManager.GetActiveYearContext();
            var receipt = context.ReceiptVouchers
                .Include(v => v.BillAllocations)
                .FirstOrDefault(v => v.Id == voucherId);

            if (receipt == null)
            {
                MessageBox.Show("Receipt voucher not found.", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Declared before construction so the close callback can capture the control it
            // belongs to; closing the edit closes the MDI window hosting it.
            MultiVoucherEditControl? editControl = null;
            editControl = new MultiVoucherEditControl(
                DocumentType.Receipt,
                dbManager,
                txEngine,
                onSaveCallback: () => { },
                onCloseCallback: () => { if (editControl != null) MdiNavigationHelper.CloseHostingMdi(editControl); },
                isCombinedMode: false,
                editReceipt: receipt,
                editPayment: null,
                seriesId: receipt.DocumentSeriesId,
                salesmanId: receipt.SalesmanId);
            // The series and salesman come from the saved receipt, and LoadReceiptForEdit fills
            // the control before it is hosted.
            editControl.LoadReceiptForEdit(receipt);

            MainWindow.CreateChildEditWindow($"Receipt - {receipt.VoucherNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open receipt voucher: {ex.Message}", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// The payment counterpart of the receipt opener: the same control in Payment mode, with the
    /// payment passed as editPayment and loaded through LoadPaymentForEdit.
    /// </summary>
    private static bool OpenPaymentVoucher(int voucherId)
    {
        try
        {
            var dbManager = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
            var txEngine = AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.ITransactionEngine>();
            using var context = dbManager.GetActiveYearContext();
            var payment = context.PaymentVouchers
                .Include(v => v.BillAllocations)
                .FirstOrDefault(v => v.Id == voucherId);

            if (payment == null)
            {
                MessageBox.Show("Payment voucher not found.", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            MultiVoucherEditControl? editControl = null;
            editControl = new MultiVoucherEditControl(
                DocumentType.Payment,
                dbManager,
                txEngine,
                onSaveCallback: () => { },
                onCloseCallback: () => { if (editControl != null) MdiNavigationHelper.CloseHostingMdi(editControl); },
                isCombinedMode: false,
                editReceipt: null,
                editPayment: payment,
                seriesId: payment.DocumentSeriesId,
                salesmanId: payment.SalesmanId);
            editControl.LoadPaymentForEdit(payment);

            MainWindow.CreateChildEditWindow($"Payment - {payment.VoucherNo}", editControl);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open payment voucher: {ex.Message}", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Returns true, so an unmatched voucher type counts as a handled drill and TryDrill stops
    /// after showing the message.
    /// </summary>
    private static bool ShowComingSoon(string message)
    {
        MessageBox.Show($"{message} screen will open here in the next update.", "Drill Down", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }
}
