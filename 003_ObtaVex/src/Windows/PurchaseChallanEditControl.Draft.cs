/*
 * Gives the purchase challan screen autosaved drafts. InitDraftSupport is called from
 * UserControl_Loaded and creates a TransactionEntryDraftHost, which is told to schedule a save on
 * each tracked change, to clear the draft after a save and to drop it on discard. CaptureDraft
 * copies the header text, the product lines and the levy lines into a payload and wraps it in an
 * envelope with a short preview summary. RestoreDraft reverses this: it refills the fields and
 * rebuilds the line view models while dirty tracking is suppressed, then recomputes totals and
 * previews. This partial shares _itemViewModels, _levyLines, _entryDirty and
 * _suppressDirtyTracking with the main control file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.DTOs.EntryDrafts;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class PurchaseChallanEditControl : ITransactionEntryDraftProvider
    {
        /// <summary>
        /// Null until InitDraftSupport runs, and null again after DisposeDraftHost; every
        /// forwarding member below uses ?., so calls made before load or after unload do nothing.
        /// </summary>
        private TransactionEntryDraftHost? _draftHost;

        public void InitDraftSupport()
        {
            // The host reads dirtiness through a lambda, so each time it asks it sees the current
            // value of _entryDirty, not the value at creation.
            _draftHost = new TransactionEntryDraftHost(this, _databaseManager, () => _entryDirty);
            // Disposing on Unloaded stops autosave for this load; the next Loaded calls
            // InitDraftSupport again and builds a fresh host.
            Unloaded += (_, _) => DisposeDraftHost();
        }

        /// <summary>
        /// The same literal is passed as the screen type to CreateEnvelope in CaptureDraft, so the
        /// two must stay identical for drafts to match this screen.
        /// </summary>
        string ITransactionEntryDraftProvider.ScreenKey => "PurchaseChallan";

        string ITransactionEntryDraftProvider.ScreenTitle =>
            TransactionEntryDraftScreenKeys.GetDisplayTitle("PurchaseChallan");

        /// <summary>
        /// MarkEntryDirty calls this on every tracked change, even while dirty tracking is
        /// suppressed, so the host decides when a save actually runs.
        /// </summary>
        public void NotifyDraftChanged() => _draftHost?.ScheduleSave();

        /// <summary>
        /// Save_Click calls this after ExecuteSaveAsync succeeds, so a saved document leaves no
        /// draft behind.
        /// </summary>
        public void OnDraftSavedSuccessfully() => _draftHost?.ClearDraftAfterSave();

        /// <summary>
        /// Passed to the close and refresh prompts as the discard action, so choosing to discard
        /// also removes the stored draft.
        /// </summary>
        public void OnDraftDiscarded() => _draftHost?.DiscardDraft();

        private void DisposeDraftHost()
        {
            _draftHost?.Dispose();
            _draftHost = null;
        }

        /// <summary>
        /// Public wrapper so outside code can restore without casting; the work is done by the
        /// explicit interface implementation below.
        /// </summary>
        public void RestoreDraft(TransactionEntryDraftEnvelope draft) =>
            ((ITransactionEntryDraftProvider)this).RestoreDraft(draft);

        /// <summary>
        /// Returns true at the first sign of real input: a party with a positive id, any line with
        /// a product and a non-zero Qty or Free, or non-blank order number, transport or remarks.
        /// Dates, series, challan number and levy amounts are not checked, so a form where only
        /// those changed counts as empty.
        /// </summary>
        bool ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
        {
            if (PartyCombo.SelectedValue is int partyId && partyId > 0)
            {
                return true;
            }

            if (_itemViewModels != null && _itemViewModels.Any(i => i.ProductId > 0 && (i.Qty != 0 || i.FreeQty != 0)))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(OrderNoText.Text)
                   || !string.IsNullOrWhiteSpace(TransportCombo.Text)
                   || !string.IsNullOrWhiteSpace(RemarksText.Text);
        }

        TransactionEntryDraftEnvelope? ITransactionEntryDraftProvider.CaptureDraft()
        {
            // Several arguments are passed as literals instead of line values: 1m, then 0m, 0m and
            // null near the end.
            var items = (_itemViewModels ?? new System.Collections.ObjectModel.ObservableCollection<PurchaseChallanItemViewModel>())
                .Where(i => i.ProductId > 0)
                .Select(i => TransactionEntryDraftItemMapper.ToDraftLine(
                    i.SerialNo,
                    i.ProductId,
                    i.Pack,
                    i.BatchNo,
                    i.ExpiryDate,
                    i.Qty,
                    i.FreeQty,
                    1m,
                    i.Rate,
                    i.Discount1,
                    i.Discount2,
                    i.Discount3,
                    i.GSTRate,
                    i.Mrp,
                    i.SaleRate1,
                    i.SaleRate2,
                    i.SaleRate3,
                    i.SaleRate4,
                    i.SchemeQty,
                    i.SchemeFreeQty,
                    i.GivenSchemeSaleQty,
                    i.GivenSchemeFreeQty,
                    i.SchemeApplicationMode,
                    i.IsSchemeClaim,
                    i.SchemeDiscountAmount,
                    0m,
                    0m,
                    null,
                    discount4: i.Discount4))
                .ToList();

            // Header values are stored as raw control text, dates included, so a draft keeps
            // partial input exactly as typed; PartyId and SeriesId become null when the combo's
            // SelectedValue is not an int.
            var payload = new PurchaseChallanEntryDraftPayload
            {
                DocumentId = _currentDocumentId,
                IsEditMode = _isEditMode,
                ChallanNoText = ChallanNoText.Text,
                ChallanDateText = ChallanDateText.Text,
                PartyId = PartyCombo.SelectedValue as int?,
                PartyDisplayName = PartyCombo.Text,
                SeriesId = SeriesCombo.SelectedValue as int?,
                OrderNo = OrderNoText.Text,
                OrderDateText = OrderDateText.Text,
                Transport = TransportCombo.Text,
                Remarks = RemarksText.Text,
                Items = items,
                LevyLines = TransactionLevyFooterHelper.ToDto(_levyLines)
            };

            // If the footer text does not parse, netTotal stays 0 and the preview shows a zero
            // total; the draft itself is unaffected.
            decimal.TryParse(NetTotalText.Text, out var netTotal);
            var previewSummary = new TransactionEntryDraftSummary
            {
                PartyName = PartyCombo.Text,
                ItemCount = TransactionEntryDraftItemMapper.CountMeaningfulLines(items),
                NetTotal = netTotal,
                FinancialYearLabel = GetActiveYearInfo()?.DisplayName
            };

            // Username and financial year are looked up at capture time and stored on the envelope
            // together with the edit mode, document id and preview.
            return TransactionEntryDraftService.CreateEnvelope(
                TransactionEntryDraftService.ResolveUsername(),
                TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager),
                "PurchaseChallan",
                TransactionEntryDraftScreenKeys.GetDisplayTitle("PurchaseChallan"),
                _isEditMode,
                _currentDocumentId,
                previewSummary,
                payload);
        }

        void ITransactionEntryDraftProvider.RestoreDraft(TransactionEntryDraftEnvelope draft)
        {
            // A payload that cannot be read as a purchase challan draft leaves the screen exactly
            // as it was.
            var payload = draft.DeserializePayload<PurchaseChallanEntryDraftPayload>();
            if (payload == null)
            {
                return;
            }

            // Every assignment below would otherwise fire the wired change handlers and mark the
            // entry dirty; the finally clears the flag even if restoring throws.
            _suppressDirtyTracking = true;
            try
            {
                _currentDocumentId = payload.DocumentId;
                _isEditMode = payload.IsEditMode;
                ChallanNoText.Text = payload.ChallanNoText ?? string.Empty;
                // A draft without a date text falls back to today's date.
                ChallanDateText.Text = payload.ChallanDateText ?? DateEntryService.ToDisplayString(DateTime.Today);
                // A positive saved party id reselects the party through the master lookup; without
                // one, only the typed display text is put back and SelectedValue stays unset.
                if (payload.PartyId is > 0)
                {
                    using var master = Master();
                    TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, payload.PartyId.Value);
                }
                else if (!string.IsNullOrWhiteSpace(payload.PartyDisplayName))
                {
                    PartyCombo.Text = payload.PartyDisplayName;
                }

                // _isEditMode here is the restored value set a few lines above, so series handling
                // follows the draft's mode.
                TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, payload.SeriesId, _isEditMode);
                OrderNoText.Text = payload.OrderNo ?? string.Empty;
                OrderDateText.Text = payload.OrderDateText ?? string.Empty;
                TransportCombo.Text = payload.Transport ?? string.Empty;
                RemarksText.Text = payload.Remarks ?? string.Empty;

                // The restored lines replace the whole collection, so ItemsGrid is rebound and
                // per-line handlers are wired again further down.
                _itemViewModels = new System.Collections.ObjectModel.ObservableCollection<PurchaseChallanItemViewModel>(
                    payload.Items.Select(line =>
                    {
                        var vm = new PurchaseChallanItemViewModel(_databaseManager)
                        {
                            SerialNo = line.SerialNo,
                            ProductId = line.ProductId
                        };
                        vm.Pack = line.Pack ?? string.Empty;
                        vm.BatchNo = line.BatchNo;
                        vm.ExpiryDate = line.ExpiryDate;
                        vm.Qty = line.Qty;
                        vm.FreeQty = line.FreeQty;
                        vm.Rate = line.Rate;
                        vm.Discount1 = line.Discount1;
                        vm.Discount2 = line.Discount2;
                        vm.Discount3 = line.Discount3;
                        vm.Discount4 = line.Discount4;
                        vm.GSTRate = line.GSTRate;
                        vm.Mrp = line.Mrp;
                        vm.SaleRate1 = line.SaleRate1;
                        vm.SaleRate2 = line.SaleRate2;
                        vm.SaleRate3 = line.SaleRate3;
                        vm.SaleRate4 = line.SaleRate4;
                        vm.SchemeQty = line.SchemeQty;
                        vm.SchemeFreeQty = line.SchemeFreeQty;
                        vm.GivenSchemeSaleQty = line.GivenSchemeSaleQty;
                        vm.GivenSchemeFreeQty = line.GivenSchemeFreeQty;
                        // The draft stores the scheme mode as a number and it is cast back to the
                        // enum here.
                        vm.SchemeApplicationMode = (ObtaVex.Models.Enums.SchemeApplicationMode)line.SchemeApplicationMode;
                        vm.IsSchemeClaim = line.IsSchemeClaim;
                        vm.SchemeDiscountAmount = line.SchemeDiscountAmount;
                        // Runs after every value is set, so the margin preview is prepared from
                        // the complete restored line.
                        vm.EnsureRatesForMarginPreview();
                        return vm;
                    }));

                // A draft with no lines still leaves one empty row to type into.
                if (_itemViewModels.Count == 0)
                {
                    _itemViewModels.Add(new PurchaseChallanItemViewModel(_databaseManager));
                }

                ItemsGrid.ItemsSource = _itemViewModels;
                WireItemViewModelHandlers();
                // Saved levy amounts are applied before RecalculateTotals so they are part of the
                // restored totals.
                ApplyLevyDraftLines(payload.LevyLines);
                UpdateSupplierInfoDisplay();
                RecalculateTotals();
                RefreshLoadedLinePreviews();
                // Marked dirty on purpose: the restored draft is unsaved work, so closing the
                // screen prompts.
                _entryDirty = true;
            }
            finally
            {
                _suppressDirtyTracking = false;
            }
        }

        /// <summary>
        /// Subscribes RecalculateTotals to each line now in the collection, so editing any property
        /// of a restored line updates the footer.
        /// </summary>
        private void WireItemViewModelHandlers()
        {
            if (_itemViewModels == null)
            {
                return;
            }

            foreach (var item in _itemViewModels)
            {
                item.PropertyChanged += (_, _) => RecalculateTotals();
            }
        }

        /// <summary>
        /// Saved levy values are matched to live levy lines by LevyCode, ignoring case; saved codes
        /// with no live line are skipped and unmatched live lines keep their values. Amount is
        /// always copied, each nullable field only when it has a value: saved {code "frt", Amount
        /// 50, Sign null} sets the live "FRT" line's Amount to 50 and leaves its Sign alone.
        /// </summary>
        private void ApplyLevyDraftLines(System.Collections.Generic.List<ObtaVex.Models.DTOs.DocumentLevyLineDto>? levyLines)
        {
            if (levyLines == null || levyLines.Count == 0)
            {
                return;
            }

            foreach (var saved in levyLines)
            {
                var live = _levyLines.FirstOrDefault(l =>
                    string.Equals(l.LevyCode, saved.LevyCode, StringComparison.OrdinalIgnoreCase));
                if (live != null)
                {
                    live.Amount = saved.Amount;
                    if (saved.Sign.HasValue)
                    {
                        live.Sign = saved.Sign.Value;
                    }

                    if (saved.GstRate.HasValue)
                    {
                        live.GstRate = saved.GstRate.Value;
                    }

                    if (saved.GstAmountOverride.HasValue)
                    {
                        live.GstAmount = saved.GstAmountOverride.Value;
                    }

                    if (saved.DefaultRate.HasValue)
                    {
                        live.DefaultRate = saved.DefaultRate.Value;
                    }
                }
            }
        }
    }
}
