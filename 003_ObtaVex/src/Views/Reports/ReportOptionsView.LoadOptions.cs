/*
 * Fills the report options form from a saved ReportRunOptions and keeps the form's editable column
 * list in step. LoadOptions first fits the filter dates to the financial-year scope. It then sets
 * the shared checkboxes and radios, fills the one specialised panel chosen by the profile's
 * Supports flags, sets the runtime fields and rebuilds _columns from copies of the saved columns.
 * Along the way it writes merged values back into the passed options. NormalizeColumnDisplayOrder
 * renumbers the copies, and CommitColumnsGridEdits pushes pending grid edits into them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.ViewModels;

namespace ObtaVex.Views.Reports;

public partial class ReportOptionsView : UserControl
{
    /// <summary>
    /// When preserveDates is true, the saved statement options are reused and
    /// ApplyStatementCycleDates is skipped. The captured from/to dates are also written to the date
    /// boxes again at the end.
    /// </summary>
    private void LoadOptions(ReportRunOptions options, bool preserveDates = false)
    {
        try
        {
            // Any exception from resolving the scope or normalizing is swallowed, so the saved
            // dates are used unchanged.
            var scope = ObtaVex.Services.Reporting.FinancialYearReportScope.Resolve(App.Services.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>());
            (options.Filter.FromDate, options.Filter.ToDate) = scope.NormalizeDateRange(options.Filter.FromDate, options.Filter.ToDate);
        }
        catch
        {
            /* keep legacy dates */
        }

        // Captured after normalization so the later preserveDates rewrite uses these values rather
        // than whatever the profile branch leaves in the boxes.
        var from = options.Filter.FromDate;
        var to = options.Filter.ToDate;
        FromDateText.Text = DateEntryService.ToDisplayString(from);
        ToDateText.Text = DateEntryService.ToDisplayString(to);
        AsOfDateText.Text = DateEntryService.ToDisplayString(to);

        IncludeSalesCheck.IsChecked = options.IncludeSales;
        IncludeSalesReturnCheck.IsChecked = options.IncludeSalesReturn;
        IncludePurchaseCheck.IsChecked = options.IncludePurchase;
        IncludePurchaseReturnCheck.IsChecked = options.IncludePurchaseReturn;
        IncludeGstB2BCheck.IsChecked = options.IncludeGstB2B;
        IncludeGstB2CCheck.IsChecked = options.IncludeGstB2C;
        IncludeGstCdnCheck.IsChecked = options.IncludeGstCdn;
        // Exactly one of the three radios is checked when BillTypeFilter is Both, Cash or Credit.
        // For any other value, none is checked.
        BillTypeBothRadio.IsChecked = options.BillTypeFilter == ReportBillTypeFilter.Both;
        BillTypeCashRadio.IsChecked = options.BillTypeFilter == ReportBillTypeFilter.Cash;
        BillTypeCreditRadio.IsChecked = options.BillTypeFilter == ReportBillTypeFilter.Credit;
        ApplySavedFilterSelections(options);
        // Without profile support, ActiveOnlyCheck keeps its current state.
        if (_profile.SupportsActiveOnlyFilter)
        {
            ActiveOnlyCheck.IsChecked = options.ActiveOnly;
        }
        DetailModeRadio.IsChecked = options.DetailMode == ReportDetailMode.Detail;
        SummaryModeRadio.IsChecked = options.DetailMode == ReportDetailMode.Summary;
        if (_profile.SupportsMainSubGrouping)
        {
            ApplyMainSubGroupSelections(options);
        }
        else
        {
            foreach (var (level, check) in _groupChecks)
            {
                // A level's checkbox is ticked when that level appears anywhere in GroupHierarchy.
                check.IsChecked = options.GroupHierarchy.Contains(level);
            }

            HeadingDisplayRadio.IsChecked = options.GroupDisplay == ReportGroupDisplay.Heading;
            InlineDisplayRadio.IsChecked = options.GroupDisplay == ReportGroupDisplay.Inline;
        }
        DateTotalsCheck.IsChecked = options.ShowDateTotals;
        MonthTotalsCheck.IsChecked = options.ShowMonthTotals;
        ShowBillAdjustmentsCheck.IsChecked = options.ShowBillAdjustments;
        AdverseCashBankOnlyCheck.IsChecked = options.Filter.AdverseCashBankBalancesOnly;
        // Only PartyNameAZ maps to index 1, and every other order maps to 0. The print layout
        // below follows the same rule with A4TwoColumn.
        OutstandingPartyOrderCombo.SelectedIndex =
            options.OutstandingPartyOrder == OutstandingPartyOrder.PartyNameAZ ? 1 : 0;
        OutstandingPrintLayoutCombo.SelectedIndex =
            options.OutstandingPrintLayout == OutstandingPrintLayout.A4TwoColumn ? 1 : 0;
        OutstandingBillsOnlyCheck.IsChecked = options.OutstandingBillsOnly;
        GrandTotalCheck.IsChecked = options.ShowGrandTotal;
        IncludeClosingStockCheck.IsChecked = options.IncludeClosingStock;
        ShowZeroHeadsOption.IsChecked = options.ShowZeroFinalAccountHeads;
        if (_profile.SupportsStockSalesStatementOptions)
        {
            StockSalesStatementOptions statementOptions;
            // The saved statement options are reused only when dates are preserved and one exists.
            // Otherwise the settings service builds defaults, given the saved options.
            if (preserveDates && options.StockSalesStatement != null)
            {
                statementOptions = options.StockSalesStatement;
                statementOptions.NormalizeLegacyFields();
            }
            else
            {
                statementOptions = StockSalesStatementSettingsService.LoadDefault(
                    options.StockSalesStatement);
            }

            // Top-level fields are used only as fallbacks. The cycle day is copied only when the
            // statement has none. Pending challan can only be switched on: a statement value of
            // false with options true gives true, but true is never turned off.
            statementOptions.StatementCycleDay ??= options.StatementCycleDay;
            if (!statementOptions.IncludePendingChallan)
            {
                statementOptions.IncludePendingChallan = options.IncludePendingChallan;
            }

            // Stored back so options refers to the merged object that the panel shows.
            options.StockSalesStatement = statementOptions;
            StockSalesPanel.ApplyOptions(statementOptions);
            if (!preserveDates)
            {
                ApplyStatementCycleDates();
            }
        }
        else if (_profile.SupportsDynamicTradeOptions)
        {
            DynamicTradePanel.ApplyOptions(
                options.DynamicTrade ?? new DynamicTradeReportOptions());
        }
        else if (_profile.SupportsMonthwiseOptions)
        {
            // A missing Monthwise is created and kept in options. Challan inclusion is merged the
            // same one-way as pending challan above.
            options.Monthwise ??= new MonthwiseReportOptions();
            if (!options.Monthwise.IncludeChallanDocuments)
            {
                options.Monthwise.IncludeChallanDocuments = options.IncludePendingChallan;
            }

            MonthwisePanel.ApplyOptions(options.Monthwise);
        }
        else if (_profile.SupportsComparisonOptions)
        {
            // A default Comparison is shown when none is saved but is not stored into options.
            ComparisonPanel.ApplyOptions(options.Comparison ?? new());
            UpdateComparisonDateVisibility();
        }
        else
        {
            if (_profile.SupportsStatementCycle)
            {
                SetStatementCycleSelection(options.StatementCycleDay);
            }

            if (_profile.SupportsIncludePendingChallan)
            {
                IncludePendingChallanCheck.IsChecked = options.IncludePendingChallan;
            }

            if (!preserveDates)
            {
                ApplyStatementCycleDates();
            }
        }

        if (preserveDates)
        {
            // Restores the captured dates over anything the branch above put in the boxes.
            FromDateText.Text = DateEntryService.ToDisplayString(from);
            ToDateText.Text = DateEntryService.ToDisplayString(to);
            AsOfDateText.Text = DateEntryService.ToDisplayString(to);
        }
        if (SeriesFilterPanel.Visibility == Visibility.Visible)
        {
            // Series selection is applied only while its panel is visible.
            SelectSeriesFilter(options);
        }
        SaleValueBasisCombo.SelectedItem = options.SaleValueBasis;
        if (_profile.SupportsSaleAmountMode)
        {
            SaleAmountModeCombo.SelectedValue = options.SaleAmountMode;
        }
        StockValueBasisCombo.SelectedItem = options.StockValueBasis;
        StockValueIncludeGstCheck.IsChecked = options.StockValueIncludeGst;
        TopNText.Text = options.Runtime.TopN.ToString();
        MonthsAheadText.Text = options.Runtime.MonthsAhead.ToString();
        // The saved idle days are used only when chosen and positive. For example, Chosen true
        // with DaysIdle 0 gives 60.
        var idleDays = options.Runtime.DaysIdleChosen && options.Runtime.DaysIdle > 0
            ? options.Runtime.DaysIdle
            : 60;
        DaysIdleText.Text = idleDays.ToString();
        ExpiryUptoText.Text = DateEntryService.ToDisplayString(
            options.Runtime.ExpiryUpto?.Date ?? StockReportRules.EndOfMonth(DateTime.Today));
        CurrentYearText.Text = options.Runtime.CurrentYear.ToString();
        PreviousYearText.Text = options.Runtime.PreviousYear.ToString();

        if (ObtaVex.Services.Reporting.ReportStructuredLayoutCatalog.IsTradeLayoutReport(_reportKey))
        {
            // For trade-layout reports, options.Columns is replaced by the grid columns resolved
            // for this report merged with the saved layout.
            options.Columns = ObtaVex.Services.Reporting.ReportStructuredLayoutCatalog.MergeSavedLayout(
                ObtaVex.Services.Reporting.ReportStructuredLayoutCatalog.ResolveGridColumns(_reportKey, options),
                options.Columns);
        }

        _columns.Clear();
        // Copies are added in DisplayOrder order, so grid edits change _columns and not
        // options.Columns. A width of zero or less becomes 110.
        foreach (var column in options.Columns.OrderBy(c => c.DisplayOrder))
        {
            var copy = CloneColumn(column);
            if (copy.Width <= 0)
            {
                copy.Width = 110;
            }

            _columns.Add(copy);
        }

        ColumnsGrid.ItemsSource = _columns;
        NormalizeColumnDisplayOrder();
    }

    /// <summary>
    /// Renumbers DisplayOrder to 0..n-1 in the current sort order without moving items in _columns.
    /// For example, 3, 7, 7, 10 becomes 0, 1, 2, 3, and the two 7s keep their list order because
    /// OrderBy is stable.
    /// </summary>
    private void NormalizeColumnDisplayOrder()
    {
        var ordered = _columns.OrderBy(c => c.DisplayOrder).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].DisplayOrder = i;
        }
    }

    private void CommitColumnsGridEdits()
    {
        // Returns when the grid is null, so nothing is committed.
        if (ColumnsGrid == null)
        {
            return;
        }

        // The cell is committed before the row, so the row commit includes the value just edited.
        ColumnsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        ColumnsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
    }
}
