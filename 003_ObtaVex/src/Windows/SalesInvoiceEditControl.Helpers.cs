/*
 * Supports the sales invoice editor with small helpers. A user edit of the retail patient text
 * drops the chosen patient id, but not while patient fields are being loaded or resolved. Header
 * settings decide field visibility and the order of configured elements. Settlements are refreshed
 * before the credit adjustment display is updated. Save callbacks run later on the dispatcher. Any
 * view-model property change recalculates totals.
 */
namespace ObtaVex.Windows
{
    using Microsoft.Extensions.DependencyInjection;
    using ObtaVex.Controls;
    using ObtaVex.Printing;
    using ObtaVex.Services;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;



    
    /// <summary>
    /// SalesInvoiceEditControl
    /// </summary>
    public partial class SalesInvoiceEditControl : UserControl, System.Windows.Markup.IComponentConnector, ObtaVex.Services.Interfaces.ITransactionEntryDraftProvider, ObtaVex.Services.ITransactionPostingSource
    {
        #region Functions
        private void OnRetailPatientFieldChanged(object sender, TextChangedEventArgs e)
        {
            // While either flag is set, text changes leave the current selection untouched.
            if (_resolvingRetailPatient || _loadingRetailPatientFields)
            {
                return;
            }

            // Only a positive id is cleared; null or non-positive ids stay as they are.
            if (_selectedRetailPatientId is > 0)
            {
                _selectedRetailPatientId = null;
            }
        }

        private static bool RetailHeaderFieldVisible(string key, IEnumerable<EntryFieldSetting> headerFields)
        {
            var field = headerFields.FirstOrDefault(f => f.Key == key);
            // A key with no matching setting counts as visible, and with duplicate keys the first
            // match wins.
            return field?.IsVisible ?? true;
        }

        /// <summary>The configured header elements and the ordered list built from them.</summary>
        private struct ConfiguredElementState
        {
            public ICollection<UIElement?> configured;
            public List<UIElement?> result;
        }

        private static void AddConfiguredElement(UIElement? field, ref ConfiguredElementState state)
        {
            // Elements not in the configured set are skipped, and repeats keep their first
            // position, so call order sets the final order.
            if (state.configured.Contains(field) && !state.result.Contains(field))
            {
                state.result.Add(field);
            }
        }

        private async Task RefreshSettlementsAndAdjustmentsAsync()
        {
            // The display update runs only after the settlement refresh has completed.
            await RefreshBillSettlementsAsync();
            UpdateCreditAdjustmentDisplay();
        }

        private void TriggerAfterSaveActions()
        {
            // Background priority queues the callback behind higher-priority dispatcher work, and
            // a null callback is skipped.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                _onSaveCallback?.Invoke();
            }));
        }
        private BillEmailResult BuildRetailWhatsAppDocument(int invoiceId)
        {
            // Only an explicit check counts, so an unchecked or indeterminate (null) box gives
            // false.
            var includeFre = RetailWhatsAppConsentCheck.IsChecked == true;
            var printService = App.Services.GetRequiredService<TransactionBillWhatsAppService>();
            return printService.WhatsAppDocument(SettingsScreenKey, invoiceId, includeFre);
        }

        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Totals are recalculated on every property change, whatever the property name.
            RecalculateTotals();
        }
        #endregion
    }
}
