/*
 * Opens reports as MDI children of the main window or, when a nested editor host or help owner is
 * active, inside a new modal NestedMdiEditorHostWindow. The party helpers load saved options for a
 * report, narrow them to one party and the default financial-year range, then hand them on. The
 * ledger goes straight to a ModernReportView, while other reports go through a
 * ReportCatalogService lookup to a ReportShellView. Both paths give up with a warning when
 * Application.Current.MainWindow is not a MainWindow.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Views.Reports;
using ObtaVex.Windows;

namespace ObtaVex.Services;

public static class ModernReportLauncher
{
    /// <summary>Party ledger (bill adjustments on by default).</summary>
    public static void OpenLedgerForParty(int partyId, string partyName, bool showBillAdjustments = true) =>
        OpenLedgerReportDirect(
            BuildLedgerOptions(partyId, partyName, showBillAdjustments),
            $"Ledger — {partyName}");

    public static ReportRunOptions BuildLedgerOptions(
        int partyId,
        string partyName,
        bool showBillAdjustments = true)
    {
        // Starts from the stored Ledger options, then overrides the party in both the options and
        // their Filter, single and list forms alike, so each of those fields names only this
        // party; the date range likewise replaces any loaded one.
        var options = ReportOptionsCatalog.LoadForReport("Ledger");
        options.PartyScope = ReportPartyScope.Single;
        options.PartyIds = [partyId];
        options.Filter.PartyId = partyId;
        options.Filter.PartyIds = [partyId];
        options.SelectedPartyName = partyName;
        options.ShowBillAdjustments = showBillAdjustments;
        options.IncludeStockSettlementVouchers = true;

        var (from, to) = FinancialYearReportScope.GetDefaultDateRangeOrCalendar();
        options.Filter.FromDate = from;
        options.Filter.ToDate = to;

        return options;
    }

    /// <summary>Customer vs supplier auto-detect for a single party.</summary>
    public static void OpenOutstandingForParty(int partyId, string partyName, bool? payable = null)
    {
        // Without an explicit choice, a party whose ledger account group code is "1000" is treated
        // as a supplier; a party with no group, or no matching party, gives null and falls back to
        // CustomerOutstanding.
        if (payable is null)
        {
            using var db = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>().GetMasterContext();
            var groupCode = db.Parties
                .AsNoTracking()
                .Where(p => p.Id == partyId)
                .Select(p => p.LedgerAccountGroup == null ? null : p.LedgerAccountGroup.Code)
                .FirstOrDefault();
            payable = string.Equals(groupCode, "1000", StringComparison.OrdinalIgnoreCase);
        }

        var key = payable == true ? "SupplierOutstanding" : "CustomerOutstanding";
        var options = ReportOptionsCatalog.LoadForReport(key);
        options.PartyScope = ReportPartyScope.Single;
        options.PartyIds = [partyId];
        options.Filter.PartyId = partyId;
        options.Filter.PartyIds = [partyId];
        options.SelectedPartyName = partyName;
        // Clears the other filter lists so selections loaded with the saved options cannot narrow
        // the single-party result.
        options.CompanyIds.Clear();
        options.AreaIds.Clear();
        options.CityIds.Clear();
        options.RootIds.Clear();
        options.SalesmanIds.Clear();
        options.ProductIds.Clear();
        options.IncludePendingChallan = false;
        options.Filter.IncludePendingChallan = false;
        options.OutstandingBillsOnly = true;

        var (from, to) = FinancialYearReportScope.GetDefaultDateRangeOrCalendar();
        options.Filter.FromDate = from;
        options.Filter.ToDate = to;

        // Opens with the preset options without running the report.
        OpenReport(key, options, runImmediately: false, titleOverride: $"Outstanding — {partyName}");
    }

    public static void OpenLedgerReportDirect(ReportRunOptions options, string title) =>
        OpenReportViewDirect("Ledger", options, title);

    private static void OpenReportViewDirect(string reportKey, ReportRunOptions options, string title)
    {
        if (Application.Current.MainWindow is not MainWindow mainWindow)
        {
            MessageBox.Show("Could not open report window.", "Report", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // child is declared before the view so onClose can capture it; a close before it is
        // assigned does nothing because of the null-conditional call.
        MDIChildWindow? child = null;
        var view = new ModernReportView(reportKey, options, onClose: () => child?.Close());
        var nestedParent = FindReportDialogOwner();
        if (nestedParent != null)
        {
            child = new MDIChildWindow { Title = title, ChildContent = view };
            child.AttachChildContentIfNeeded();
            var host = new NestedMdiEditorHostWindow(nestedParent, child);
            // ShowDialog blocks the caller until the nested host closes.
            host.ShowDialog();
            return;
        }

        child = mainWindow.CreateMDIChild(title, view);
        mainWindow.ActivateMdiChild(child);
    }

    /// <summary>
    /// Opens a catalog report in an MDI child, or in a nested dialog when one is active.
    /// </summary>
    public static void OpenReport(string reportKey, ReportRunOptions? presetOptions = null, bool runImmediately = false, string? titleOverride = null)
    {
        if (Application.Current.MainWindow is not MainWindow mainWindow)
        {
            MessageBox.Show("Could not open report window.", "Report", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var def = ReportCatalogService.GetRequired(reportKey);
        // The catalog title is used only when no titleOverride is given.
        var title = titleOverride ?? def.Title;
        var view = new ReportShellView(reportKey, presetOptions, runImmediately);

        var nestedParent = FindReportDialogOwner();
        if (nestedParent != null)
        {
            var child = new MDIChildWindow { Title = title, ChildContent = view };
            child.AttachChildContentIfNeeded();
            var host = new NestedMdiEditorHostWindow(nestedParent, child);
            host.ShowDialog();
            return;
        }

        var mdiChild = mainWindow.CreateMDIChild(title, view);
        mainWindow.ActivateMdiChild(mdiChild);
    }

    /// <summary>
    /// Prefers an active, visible nested host, then FindActiveHelpOwner; null sends the report to
    /// the main window's MDI area.
    /// </summary>
    private static Window? FindReportDialogOwner()
    {
        var active = Application.Current.Windows
            .OfType<NestedMdiEditorHostWindow>()
            .FirstOrDefault(window => window.IsActive && window.IsVisible);
        return (Window?)active ?? NestedMdiEditorHostWindow.FindActiveHelpOwner();
    }
}
