/*
 * Fills the purchase invoice entry control from a purchase invoice DTO, either as a conversion
 * from another document or as an import. Both paths throw away the current item rows and build new
 * row view models in DTO order. Each row is wired so that any property change recomputes the
 * totals, and the grid is then bound. The import path also sets the supplier bill fields and
 * merges the DTO's levy lines into the existing levy collection. When the DTO has no levy lines,
 * it puts the adjustment on the ADJ line instead, then refreshes the displays and marks the entry
 * as changed. Small helpers check header field visibility and reload bill settlements before
 * updating the credit or debit adjustment display.
 */
using Microsoft.Win32;
using Npgsql;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.DTOs.EntryDrafts;
using ObtaVex.Models.Enums;
using ObtaVex.Printing;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using ClosedXML.Excel;
using QRCoder;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Dapper;

namespace ObtaVex.Windows
{
    public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        public void ApplyFromConversionDto(ObtaVex.Models.DTOs.PurchaseInvoiceDto dto)
        {
            // The DTO is kept only on this conversion path; the import path resets this field to
            // null.
            _prefilledConversionDto = dto;
            ApplyPartyComboSelection(dto.PartyId);
            InvoiceDateText.Text = DateEntryService.ToDisplayString(dto.InvoiceDate);
            // A series is applied only when the DTO carries one; otherwise the current series
            // selection stays as it is.
            if (dto.DocumentSeriesId.HasValue) TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, dto.DocumentSeriesId, false);
            TransportCombo.Text = dto.Transport ?? string.Empty;
            RemarksText.Text    = dto.Remarks   ?? string.Empty;
            BillTypeCombo.SelectedItem = dto.BillType;

            // The collection is created once and then cleared in place, so a grid already bound to
            // this instance sees the rebuilt rows.
            _itemViewModels ??= new ObservableCollection<PurchaseInvoiceItemViewModel>();
            _itemViewModels.Clear();
            // Serial numbers restart at 1 in DTO item order, so three items get 1, 2 and 3.
            int sn = 1;
            foreach (var item in dto.Items)
            {
                var vm = new PurchaseInvoiceItemViewModel(_databaseManager)
                {
                    SerialNo = sn++, ProductId = item.ProductId, BatchNo = item.BatchNo,
                    ExpiryDate = item.ExpiryDate, Qty = item.Qty, FreeQty = item.FreeQty,
                    Rate = item.Rate, Discount1 = item.Discount1, Discount2 = item.Discount2,
                    Discount3 = item.Discount3, Discount4 = item.Discount4, GSTRate = item.GSTRate, Mrp = item.Mrp
                };
                // Every row recomputes the totals whenever any of its properties changes.
                vm.PropertyChanged += (_, _) => RecalculateTotals();
                _itemViewModels.Add(vm);
            }
            // The grid is bound only if it has no source yet.
            if (ItemsGrid.ItemsSource == null) ItemsGrid.ItemsSource = _itemViewModels;
            RecalculateTotals();
        }

        public void ApplyFromPurchaseImport(ObtaVex.Models.DTOs.PurchaseInvoiceDto dto)
        {
            _prefilledConversionDto = null;
            ApplyPartyComboSelection(dto.PartyId);
            InvoiceDateText.Text = DateEntryService.ToDisplayString(dto.InvoiceDate);
            PartyBillNoText.Text = dto.PartyBillNo ?? string.Empty;
            PartyBillDateText.Text = DateEntryService.ToDisplayString(dto.PartyBillDate);
            DueDateText.Text = DateEntryService.ToDisplayString(dto.DueDate);
            TransportCombo.Text = dto.Transport ?? string.Empty;
            RemarksText.Text = dto.Remarks ?? string.Empty;
            BillTypeCombo.SelectedItem = dto.BillType;

            _itemViewModels ??= new ObservableCollection<PurchaseInvoiceItemViewModel>();
            _itemViewModels.Clear();
            int sn = 1;
            foreach (var item in dto.Items)
            {
                var vm = new PurchaseInvoiceItemViewModel(_databaseManager)
                {
                    SerialNo = sn++,
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo,
                    ExpiryDate = item.ExpiryDate,
                    Qty = item.Qty,
                    FreeQty = item.FreeQty,
                    Rate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    Discount4 = item.Discount4,
                    GSTRate = item.GSTRate,
                    Mrp = item.Mrp,
                    SaleRate1 = item.SaleRate1,
                    SaleRate2 = item.SaleRate2,
                    SaleRate3 = item.SaleRate3,
                    SaleRate4 = item.SaleRate4
                };
                // This runs before the change handler is attached, so it does not trigger a
                // recalculation for each row; totals are recomputed once further down.
                vm.EnsureRatesForMarginPreview();
                vm.PropertyChanged += (_, _) => RecalculateTotals();
                _itemViewModels.Add(vm);
            }
            // An import with no items still leaves one blank row to type into.
            if (_itemViewModels.Count == 0)
                _itemViewModels.Add(new PurchaseInvoiceItemViewModel(_databaseManager));
            ItemsGrid.ItemsSource = _itemViewModels;

            // Imported levy lines take priority; the signed Adjustment is used only when there are
            // none, and it is dropped if no ADJ line exists.
            if (dto.LevyLines.Count > 0)
            {
                foreach (var importedLevy in dto.LevyLines)
                    ApplyImportedLevy(importedLevy);
            }
            else
            {
                var adjustmentLine = _levyLines.FirstOrDefault(line =>
                    string.Equals(line.LevyCode, "ADJ", StringComparison.OrdinalIgnoreCase));
                if (adjustmentLine is not null)
                {
                    // The amount is stored as a magnitude and the direction goes into Sign, so an
                    // Adjustment of -25 becomes Amount 25 with Subtract.
                    adjustmentLine.Amount = Math.Abs(dto.Adjustment);
                    adjustmentLine.Sign = dto.Adjustment < 0 ? LevySign.Subtract : LevySign.Add;
                }
            }

            UpdateSupplierInfoDisplay();
            RecalculateTotals();
            RefreshLoadedLinePreviews();
            // The imported values are not saved yet, so the entry is flagged as changed.
            _entryDirty = true;
        }

        private void ApplyImportedLevy(DocumentLevyLineDto imported)
        {
            // A positive id selects the levy type by id; otherwise it is matched by code, ignoring
            // case. An unknown type is skipped without error.
            var type = imported.LevyTypeId > 0
                ? _levyTypes.FirstOrDefault(item => item.Id == imported.LevyTypeId)
                : _levyTypes.FirstOrDefault(item =>
                    string.Equals(item.Code, imported.LevyCode, StringComparison.OrdinalIgnoreCase));
            if (type is null) return;

            // Lines are matched by type code, so a second imported levy of the same type
            // overwrites the first one's values instead of adding a row.
            var line = _levyLines.FirstOrDefault(item =>
                string.Equals(item.LevyCode, type.Code, StringComparison.OrdinalIgnoreCase));
            if (line is null)
            {
                // A new line starts from the master type's values, but the imported sign, default
                // rate and GST rate win when they are present.
                line = new LevyLineViewModel
                {
                    LevyTypeId = type.Id,
                    LevyCode = type.Code,
                    LevyName = type.Name,
                    Effect = type.Effect,
                    MasterSign = type.Sign,
                    Sign = imported.Sign ?? type.Sign,
                    CalculationMode = type.CalculationMode,
                    GstApplicable = type.GstApplicable,
                    DefaultGstRate = type.DefaultGstRate,
                    DefaultRate = imported.DefaultRate ?? type.DefaultRate,
                    DisplayOrder = type.DisplayOrder,
                    GstRate = imported.GstRate ?? type.DefaultGstRate
                };
                // The handler is attached before the amount and sign are set below, so those
                // assignments also recompute the totals.
                line.PropertyChanged += (_, _) => RecalculateTotals();
                _levyLines.Add(line);
            }

            line.Amount = Math.Abs(imported.Amount);
            // A missing imported sign falls back to the master sign, even on an existing line.
            line.Sign = imported.Sign ?? type.Sign;
            if (imported.GstRate.HasValue) line.GstRate = imported.GstRate.Value;
            if (imported.DefaultRate.HasValue) line.DefaultRate = imported.DefaultRate.Value;
        }

        private static bool IsHeaderFieldVisible(string key, IEnumerable<EntryFieldSetting> headerFields)
        {
            // A key with no setting counts as visible.
            return headerFields.FirstOrDefault(f => f.Key == key)?.IsVisible ?? true;
        }

        private async Task RefreshCreditAdjustmentsAsync()
        {
            // Settlements are reloaded first so that the adjustment display shows current data.
            await RefreshBillSettlementsAsync();
            UpdateCreditAdjustmentDisplay();
        }

        private async Task RefreshDebitAdjustmentsAsync()
        {
            await RefreshBillSettlementsAsync();
            UpdateDebitAdjustmentDisplay();
        }
    }
}
