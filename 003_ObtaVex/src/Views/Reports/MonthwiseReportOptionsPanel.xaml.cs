/*
 * Lets the user pick a row grouping, a measure, whether challan documents are included and a set
 * of main companies for a month-wise report, and maps these controls to and from a
 * MonthwiseReportOptions object. Setup loads the active main companies from the master database
 * once, on Loaded or on the first ApplyOptions call, whichever comes first. ApplyOptions writes
 * saved options into the controls, and BuildOptions reads them back.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Reports;

public partial class MonthwiseReportOptionsPanel : UserControl
{
    /// <summary>
    /// Set after the first setup, so the database query and picker configuration happen at most
    /// once even though both Loaded and ApplyOptions call EnsureInitialized.
    /// </summary>
    private bool _initialized;
    private List<MainCompany> _allMainCompanies = [];

    public MonthwiseReportOptionsPanel()
    {
        InitializeComponent();
        RowDimensionCombo.ItemsSource = new List<EnumItem<MonthwiseRowDimension>>
        {
            new() { Value = MonthwiseRowDimension.Party, Label = "Party" },
            new() { Value = MonthwiseRowDimension.Product, Label = "Product / Item" },
            new() { Value = MonthwiseRowDimension.Division, Label = "Company Division" },
            new() { Value = MonthwiseRowDimension.MainCompany, Label = "Main Company" },
            new() { Value = MonthwiseRowDimension.Area, Label = "Area" },
            new() { Value = MonthwiseRowDimension.City, Label = "City" },
            new() { Value = MonthwiseRowDimension.Route, Label = "Route" }
        };
        MeasureModeCombo.ItemsSource = new List<EnumItem<MonthwiseMeasureMode>>
        {
            new() { Value = MonthwiseMeasureMode.QtyOnly, Label = "Qty" },
            new() { Value = MonthwiseMeasureMode.AmountOnly, Label = "Amount" },
            new() { Value = MonthwiseMeasureMode.Both, Label = "Qty & Amount" }
        };
        Loaded += (_, _) => EnsureInitialized();
    }

    public void ApplyOptions(MonthwiseReportOptions options)
    {
        EnsureInitialized();
        RowDimensionCombo.SelectedValue = options.RowDimension;
        MeasureModeCombo.SelectedValue = options.MeasureMode;
        IncludeChallanCheck.IsChecked = options.IncludeChallanDocuments;
        // Ids missing from the cached active list are still selected but show as '#' plus the id;
        // for example, id 7 shows as #7.
        MainCompanyPick.SetSelection(options.MainCompanyIds,
            options.MainCompanyIds.Select(id => (id, _allMainCompanies.FirstOrDefault(c => c.Id == id)?.Name ?? $"#{id}")));
    }

    /// <summary>
    /// If a combo's SelectedValue is null or not the enum type, the result falls back to Party and
    /// Both, the same defaults setup assigns; an unchecked or indeterminate checkbox gives false.
    /// </summary>
    public MonthwiseReportOptions BuildOptions() => new()
    {
        RowDimension = RowDimensionCombo.SelectedValue is MonthwiseRowDimension rd ? rd : MonthwiseRowDimension.Party,
        MeasureMode = MeasureModeCombo.SelectedValue is MonthwiseMeasureMode mm ? mm : MonthwiseMeasureMode.Both,
        IncludeChallanDocuments = IncludeChallanCheck.IsChecked == true,
        MainCompanyIds = MainCompanyPick.SelectedIds.ToList()
    };

    private void EnsureInitialized()
    {
        if (_initialized) return;
        var dbManager = App.Services.GetRequiredService<IDatabaseManager>();
        // The context is disposed when the method returns, and AsNoTracking plus ToList give
        // detached objects that stay usable afterwards.
        using var master = dbManager.GetMasterContext();
        _allMainCompanies = master.MainCompanies.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Name).ToList();
        var theme = new ThemeService();
        MainCompanyPick.Configure("Main Company", "Select Main Company",
            MasterSelectionService.GetMainCompanyColumns(), theme,
            () => _allMainCompanies.Cast<object>().ToList(), "MonthwiseMainCompany");
        RowDimensionCombo.SelectedValue = MonthwiseRowDimension.Party;
        MeasureModeCombo.SelectedValue = MonthwiseMeasureMode.Both;
        _initialized = true;
    }

    private sealed class EnumItem<T> where T : struct, Enum
    {
        public T Value { get; init; }
        public string Label { get; init; } = string.Empty;
    }
}
