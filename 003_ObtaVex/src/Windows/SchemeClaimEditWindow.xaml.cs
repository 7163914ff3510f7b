/*
 * Provides the form for creating or editing a scheme claim, which charges a company division for
 * the free quantity given on sales in a date range. On load, it fills the series, division and
 * rate-basis pickers from the year and master databases, copies any existing claim into the fields
 * and the line list, and previews the claim number. Generate replaces the lines with query results
 * for the chosen division and period. Changing the rate basis reprices every line and refreshes
 * the header totals. Saving builds a SchemeClaimDto and either updates or saves it through the
 * transaction engine, then runs the callbacks and closes the host window.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class SchemeClaimEditControl : UserControl
    {
        private const string Caption = "Scheme Claim";

        /// <summary>
        /// Null when a new claim is being entered; the null-conditional reads in BindExisting and
        /// RecalcLineAmounts depend on this.
        /// </summary>
        private readonly SchemeClaim _existing;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        /// <summary>
        /// Kept separate from _existing: the DTO gets an Id, and numbering is skipped, only when
        /// this is true.
        /// </summary>
        private readonly bool _isEditMode;
        private readonly Action _onSaveCallback;
        private readonly Action _onCloseCallback;
        /// <summary>
        /// Bound as the grid's ItemsSource in the constructor; Generate and BindExisting fill it,
        /// and all totals are summed from it.
        /// </summary>
        private readonly ObservableCollection<SchemeClaimItemDto> _lines = new ObservableCollection<SchemeClaimItemDto>();
        /// <summary>
        /// Set only from an existing claim whose SettledAmount is above zero; it stays false for a
        /// new claim.
        /// </summary>
        private bool _hasSettlements;

        public SchemeClaimEditControl(
            SchemeClaim existing,
            IDatabaseManager databaseManager,
            ITransactionEngine transactionEngine,
            bool isEditMode,
            Action onSaveCallback,
            Action onCloseCallback)
        {
            InitializeComponent();
            _existing = existing;
            _databaseManager = databaseManager;
            _transactionEngine = transactionEngine;
            _isEditMode = isEditMode;
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            ItemsGrid.ItemsSource = _lines;
        }

        /// <summary>
        /// Order matters: the combo sources must exist before BindExisting selects values in them,
        /// and the number preview needs the series selection in place.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadLookups();
            BindExisting();
            PreviewClaimNumber();
        }

        private void LoadLookups()
        {
            using var yearContext = _databaseManager.GetActiveYearContext();
            // Brings the active year database up to date before DocumentSeries is queried from it.
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearContext);

            var series = yearContext.DocumentSeries
                .AsNoTracking()
                .Where(s => s.IsActive && s.DocumentType == DocumentType.SchemeClaim)
                .OrderBy(s => s.Prefix)
                .ToList();
            SeriesCombo.ItemsSource = series;
            SeriesCombo.DisplayMemberPath = "Prefix";
            SeriesCombo.SelectedValuePath = "Id";

            using var masterContext = _databaseManager.GetMasterContext();
            var divisions = masterContext.CompanyDivisions
                .AsNoTracking()
                .Where(d => d.IsActive)
                .OrderBy(d => d.Name)
                .Select(d => new { d.Id, d.Name })
                .ToList();
            DivisionCombo.ItemsSource = divisions;

            // Each label maps to a RateType: PTS to PurchaseRate, PTR to SaleRate1 and MRP to Mrp.
            // PTS is selected by default; with no lines yet, the selection handler returns early.
            RateBasisCombo.ItemsSource = new[]
            {
                new { Label = "PTS", Value = RateType.PurchaseRate },
                new { Label = "PTR", Value = RateType.SaleRate1 },
                new { Label = "MRP", Value = RateType.Mrp }
            };
            RateBasisCombo.DisplayMemberPath = "Label";
            RateBasisCombo.SelectedValuePath = "Value";
            RateBasisCombo.SelectedValue = RateType.PurchaseRate;

            // A new entry starts on the first active series in prefix order; an edit leaves the
            // choice to BindExisting.
            if (!_isEditMode && SeriesCombo.Items.Count > 0)
            {
                SeriesCombo.SelectedIndex = 0;
            }
        }

        private void BindExisting()
        {
            var today = DateTime.Today;
            ClaimDateText.Text = DateEntryService.ToDisplayString(_existing?.ClaimDate ?? today);
            // A new claim defaults to a one-month period ending today, e.g. a 15 March today gives
            // 15 February to 15 March.
            FromDateText.Text = DateEntryService.ToDisplayString(_existing?.FromDate ?? today.AddMonths(-1));
            ToDateText.Text = DateEntryService.ToDisplayString(_existing?.ToDate ?? today);
            RemarksText.Text = _existing?.Remarks ?? string.Empty;

            if (_existing == null)
            {
                RecalcHeaderTotals(0m, 0m, PurchaseReturnChallanClaimStatus.Open);
                return;
            }

            ClaimNoText.Text = _existing.ClaimNo;
            // The edit flag is passed through, so the helper decides how the stored series is
            // shown for an edit.
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, _existing.DocumentSeriesId, _isEditMode);
            DivisionCombo.SelectedValue = _existing.CompanyDivisionId;
            RateBasisCombo.SelectedValue = _existing.RateBasis;
            _hasSettlements = _existing.SettledAmount > 0m;

            // Lines are shown sorted by invoice date, then invoice number. The stored ClaimAmount
            // is copied as is, not recomputed.
            foreach (var item in _existing.Items.OrderBy(i => i.InvoiceDate).ThenBy(i => i.InvoiceNo))
            {
                _lines.Add(new SchemeClaimItemDto
                {
                    SourceSalesInvoiceItemId = item.SourceSalesInvoiceItemId,
                    SourceSalesInvoiceId = item.SourceSalesInvoiceId,
                    PartyId = item.PartyId,
                    PartyName = item.PartyName,
                    InvoiceNo = item.InvoiceNo,
                    InvoiceDate = item.InvoiceDate,
                    ProductId = item.ProductId,
                    ProductName = item.ProductName,
                    Pack = item.Pack,
                    BatchNo = item.BatchNo,
                    Qty = item.Qty,
                    FreeQty = item.FreeQty,
                    ClaimFreeQty = item.ClaimFreeQty,
                    Mrp = item.Mrp,
                    Pts = item.Pts,
                    Ptr = item.Ptr,
                    ClaimAmount = item.ClaimAmount
                });
            }

            // The stored header amounts and status are shown, not a sum of the loaded lines.
            RecalcHeaderTotals(_existing.ClaimAmount, _existing.SettledAmount, _existing.ClaimStatus);

            // A claim with settlements keeps its lines: the inputs that drive regeneration are
            // locked, and Generate_Click also refuses.
            if (_hasSettlements)
            {
                GenerateButton.IsEnabled = false;
                DivisionCombo.IsEnabled = false;
                RateBasisCombo.IsEnabled = false;
                FromDateText.IsEnabled = false;
                ToDateText.IsEnabled = false;
            }
        }

        /// <summary>
        /// Edits keep the claim's stored number. For a new claim with no integer series selected,
        /// the number box is cleared.
        /// </summary>
        private void PreviewClaimNumber()
        {
            if (_isEditMode)
            {
                return;
            }

            if (SeriesCombo.SelectedValue is not int seriesId)
            {
                ClaimNoText.Text = string.Empty;
                return;
            }

            var numberService = App.Services.GetRequiredService<DocumentNumberService>();
            ClaimNoText.Text = numberService.PeekNextNumber(DocumentType.SchemeClaim, seriesId);
        }

        private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PreviewClaimNumber();
        }

        /// <summary>
        /// With no lines there is nothing to reprice, so the header totals are left alone.
        /// </summary>
        private void RateBasisCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_lines.Count == 0)
            {
                return;
            }

            RecalcLineAmounts();
        }

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            if (_hasSettlements)
            {
                MessageBox.Show("This claim has settlements. Reverse purchase CLAIM allocations before regenerating.", Caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Both a missing selection and a non-positive Id count as no division.
            if (DivisionCombo.SelectedValue is not int divisionId || divisionId <= 0)
            {
                MessageBox.Show("Select a company / division.", Caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!DateEntryService.TryParse(FromDateText.Text, out var fromDate, out _) ||
                !DateEntryService.TryParse(ToDateText.Text, out var toDate, out _))
            {
                MessageBox.Show("Enter valid From and To dates.", Caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var queryService = App.Services.GetRequiredService<ExtraSchemeClaimQueryService>();
                // Asks only for unclaimed lines of the chosen division, passing the current
                // claim's Id, or null for a new claim, as TreatClaimIdAsUnclaimed.
                var rows = await queryService.GetExtraSchemeSalesLinesAsync(fromDate, toDate, new ExtraSchemeClaimQueryFilter
                {
                    CompanyDivisionId = divisionId,
                    UnclaimedOnly = true,
                    TreatClaimIdAsUnclaimed = _existing?.Id
                });

                // The clear comes after the awaited query, so a query that throws leaves the
                // previous lines in place. New lines start with no ClaimAmount until
                // RecalcLineAmounts runs.
                _lines.Clear();
                foreach (var row in rows)
                {
                    _lines.Add(new SchemeClaimItemDto
                    {
                        SourceSalesInvoiceItemId = row.SourceSalesInvoiceItemId,
                        SourceSalesInvoiceId = row.SourceSalesInvoiceId,
                        PartyId = row.PartyId,
                        PartyName = row.PartyName,
                        InvoiceNo = row.InvoiceNo,
                        InvoiceDate = row.InvoiceDate,
                        ProductId = row.ProductId,
                        ProductName = row.ProductName,
                        Pack = row.Pack,
                        BatchNo = row.BatchNo,
                        Qty = row.Qty,
                        FreeQty = row.FreeQty,
                        ClaimFreeQty = row.ClaimFreeQty,
                        Mrp = row.Mrp,
                        Pts = row.Pts,
                        Ptr = row.Ptr
                    });
                }

                RecalcLineAmounts();

                if (_lines.Count == 0)
                {
                    MessageBox.Show("No unclaimed extra-scheme sales lines for this division and period.", Caption, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Generate failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reprices every line from the current rate basis and then recomputes the header, so it is
        /// called after a generate, after a basis change and before each save.
        /// </summary>
        private void RecalcLineAmounts()
        {
            // Falls back to PTS (PurchaseRate) when the combo holds no RateType.
            var rateBasis = RateBasisCombo.SelectedValue is RateType selected ? selected : RateType.PurchaseRate;

            foreach (var line in _lines)
            {
                var rate = SchemeClaimRateHelper.SelectRate(rateBasis, line.Pts, line.Ptr, line.Mrp);
                // The amount is the claim free quantity times the chosen rate, rounded to two
                // places with the default to-even rounding: 3 free units at 12.345 give 37.035,
                // which becomes 37.04.
                line.ClaimAmount = Math.Round(line.ClaimFreeQty * rate, 2);
            }

            // ClaimAmount changes in place without changing the collection, so the grid is redrawn
            // explicitly.
            ItemsGrid.Items.Refresh();

            // Sums amounts that are already rounded per line, then rounds again so the header
            // shows two decimals.
            var claimTotal = Math.Round(_lines.Sum(l => l.ClaimAmount), 2);
            // Settled amount and status always come from the stored claim, since regenerating
            // lines does not change them.
            var settled = _existing?.SettledAmount ?? 0m;
            RecalcHeaderTotals(claimTotal, settled, _existing?.ClaimStatus ?? PurchaseReturnChallanClaimStatus.Open);
        }

        private void RecalcHeaderTotals(decimal claim, decimal settled, PurchaseReturnChallanClaimStatus status)
        {
            ClaimAmountText.Text = claim.ToString("N2");
            SettledAmountText.Text = settled.ToString("N2");
            // Pending never shows a negative value: a claim of 500 with 650 settled shows 0.00.
            PendingAmountText.Text = Math.Max(0m, claim - settled).ToString("N2");
            // Any status other than Partial or Full, including Open, shows as "Open".
            StatusText.Text = status switch
            {
                PurchaseReturnChallanClaimStatus.Partial => "Partial",
                PurchaseReturnChallanClaimStatus.Full => "Full",
                _ => "Open"
            };
            LineCountText.Text = $"Lines: {_lines.Count}";
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            await SaveAsync();
        }

        private async Task SaveAsync()
        {
            // The block applies only to edits; the settlement lock in BindExisting has already
            // disabled regeneration for such a claim.
            if (_hasSettlements && _isEditMode)
            {
                MessageBox.Show("This claim has settlements and cannot be edited.", Caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (DivisionCombo.SelectedValue is not int divisionId || divisionId <= 0)
            {
                MessageBox.Show("Select a company / division.", Caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!DateEntryService.TryParse(ClaimDateText.Text, out var claimDate, out _) ||
                !DateEntryService.TryParse(FromDateText.Text, out var fromDate, out _) ||
                !DateEntryService.TryParse(ToDateText.Text, out var toDate, out _))
            {
                MessageBox.Show("Enter valid claim / from / to dates.", Caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Saving needs at least one line, so a claim can only be saved after Generate has
            // returned rows or existing lines were loaded.
            if (_lines.Count == 0)
            {
                MessageBox.Show("Generate extra-scheme lines before saving.", Caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Reprices once more so the saved line amounts match the rate basis selected at this
            // moment.
            RecalcLineAmounts();

            // Id is sent only in edit mode. A blank claim number, blank remarks and a missing
            // series each go as null, and Items is a snapshot list of the current lines.
            var dto = new SchemeClaimDto
            {
                Id = _isEditMode ? _existing?.Id : null,
                ClaimNo = string.IsNullOrWhiteSpace(ClaimNoText.Text) ? null : ClaimNoText.Text.Trim(),
                ClaimDate = claimDate,
                CompanyDivisionId = divisionId,
                FromDate = fromDate,
                ToDate = toDate,
                RateBasis = RateBasisCombo.SelectedValue is RateType rateBasis ? rateBasis : RateType.PurchaseRate,
                DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                Remarks = string.IsNullOrWhiteSpace(RemarksText.Text) ? null : RemarksText.Text.Trim(),
                Items = _lines.ToList()
            };

            try
            {
                if (_isEditMode)
                {
                    await _transactionEngine.UpdateSchemeClaim(dto);
                }
                else
                {
                    await _transactionEngine.SaveSchemeClaim(dto);
                }

                // The save callback runs before the close callback. When the engine throws,
                // neither runs and the form stays open with its data.
                _onSaveCallback?.Invoke();
                _onCloseCallback?.Invoke();
                CloseHost();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            _onCloseCallback?.Invoke();
            CloseHost();
        }

        /// <summary>
        /// F10 saves and Escape closes; both are marked handled so the keys do not reach child
        /// controls.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10))
            {
                e.Handled = true;
                // The task is discarded because SaveAsync shows engine errors in its own message
                // box.
                _ = SaveAsync();
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close_Click(sender, e);
            }
        }

        /// <summary>
        /// Closes a separate hosting window but never the application's main window; when the
        /// control sits in the main window, closing is left to the close callback.
        /// </summary>
        private void CloseHost()
        {
            var window = Window.GetWindow(this);
            if (window != null && window != Application.Current.MainWindow)
            {
                window.Close();
            }
        }
    }
}
