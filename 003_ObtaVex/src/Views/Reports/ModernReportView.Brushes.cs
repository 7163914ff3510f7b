/*
 * Supplies the report view with shared row-styling brushes, a check of whether a ledger row is
 * hidden, and a mapping from a display row to an entry object used for drill-down. The mapping
 * picks one of four entry types from the row's EntryType string and copies the document and party
 * fields across, returning the result as a plain object.
 */
using ObtaVex.Models.DTOs;
using System;
using System.Windows.Media;

namespace ObtaVex.Views.Reports;

public partial class ModernReportView
{
    /// <summary>
    /// Static readonly brushes are created once for the type and shared by every view instance;
    /// each comes from CreateFrozenBrush with three colour components.
    /// </summary>
    private static readonly SolidColorBrush GroupHeadingBrush = CreateFrozenBrush(232, 240, 250);
    private static readonly SolidColorBrush DivisionHeadingBrush = CreateFrozenBrush(232, 245, 233);
    private static readonly SolidColorBrush CompanyBannerBrush = CreateFrozenBrush(4, 120, 87);
    private static readonly SolidColorBrush ItemSubheadBrush = CreateFrozenBrush(236, 253, 245);
    private static readonly SolidColorBrush SubTotalBrush = CreateFrozenBrush(240, 244, 248);
    private static readonly SolidColorBrush GrandTotalBrush = CreateFrozenBrush(214, 228, 245);
    private static readonly SolidColorBrush BlankSpacerBrush = CreateFrozenBrush(255, 255, 255);
    private static readonly SolidColorBrush AdjustmentRowBrush = CreateFrozenBrush(102, 119, 136);
    private static readonly SolidColorBrush AdverseBalanceBackgroundBrush = CreateFrozenBrush(255, 235, 238);
    private static readonly SolidColorBrush AdverseBalanceForegroundBrush = CreateFrozenBrush(180, 35, 24);
    private static readonly SolidColorBrush FinalAccountTextBrush = CreateFrozenBrush(23, 43, 58);
    private static readonly SolidColorBrush FinalAccountActiveBrush = CreateFrozenBrush(13, 71, 161);
    private static readonly SolidColorBrush FinalAccountInactiveBrush = CreateFrozenBrush(255, 243, 196);
    private static readonly SolidColorBrush FinalAccountFocusBorder = CreateFrozenBrush(230, 126, 34);

    /// <summary>
    /// A row counts as visible unless it is in _ledgerHiddenRows, so any row never added there,
    /// including a newly built one, is visible.
    /// </summary>
    private bool IsLedgerRowVisible(ReportDisplayRow row)
    {
        return !_ledgerHiddenRows.Contains(row);
    }

    /// <summary>
    /// EntryType is matched by exact, case-sensitive string equality; any other value, including
    /// null or a differently cased name, falls through to a SalesRegisterEntry.
    /// </summary>
    private static object? MapDisplayRowToDrillTarget(ReportDisplayRow row)
    {
        if (row.EntryType == "Sales Return")
        {
            // A missing document date becomes today's date, and a missing number or party name
            // becomes empty, so these fields never carry null.
            return new SalesReturnEntry
            {
                NoteId = row.DocumentId,
                NoteDate = row.DocumentDate ?? DateTime.Today,
                NoteNo = row.DocumentNo ?? string.Empty,
                PartyId = row.PartyId,
                PartyName = row.PartyName ?? string.Empty,
                NetAmount = row.NetTotal
            };
        }

        if (row.EntryType == "Purchase Return")
        {
            return new PurchaseReturnEntry
            {
                NoteId = row.DocumentId,
                NoteDate = row.DocumentDate ?? DateTime.Today,
                NoteNo = row.DocumentNo ?? string.Empty,
                PartyId = row.PartyId,
                PartyName = row.PartyName ?? string.Empty,
                NetAmount = row.NetTotal
            };
        }

        // Purchase invoices use the register shape, whose fields are named Invoice* and NetTotal
        // rather than the Note* and NetAmount of the two return types.
        if (row.EntryType == "Purchase")
        {
            return new PurchaseRegisterEntry
            {
                InvoiceId = row.DocumentId,
                InvoiceDate = row.DocumentDate ?? DateTime.Today,
                InvoiceNo = row.DocumentNo ?? string.Empty,
                PartyId = row.PartyId,
                PartyName = row.PartyName ?? string.Empty,
                NetTotal = row.NetTotal
            };
        }

        // Default branch: an EntryType such as "Sales" or "Journal" lands here as a sales invoice
        // entry with the same null substitutions.
        return new SalesRegisterEntry
        {
            InvoiceId = row.DocumentId,
            InvoiceDate = row.DocumentDate ?? DateTime.Today,
            InvoiceNo = row.DocumentNo ?? string.Empty,
            PartyId = row.PartyId,
            PartyName = row.PartyName ?? string.Empty,
            NetTotal = row.NetTotal
        };
    }
}
