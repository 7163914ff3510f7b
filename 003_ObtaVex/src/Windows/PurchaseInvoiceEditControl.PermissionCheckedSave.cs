/*
 * Saves the purchase invoice from its Save button after a status check, a permission check and a
 * guard against saving twice. It then clears the dirty flag, runs the caller's callback, updates
 * the print buttons, may print the document and may reset the form for another entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!TransactionEntryUiHelper.IsEditableStatus(_editableStatuses, _purchaseInvoice?.Status))
            {
                MessageBox.Show($"This invoice status is {_purchaseInvoice?.Status}. Only editable statuses can be saved.",
                    "Cannot Save", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A missing permission service is treated like a denied permission.
            if (_userPermissionService == null || !_userPermissionService.CheckPermission("CreatePurchaseInvoice"))
            {
                MessageBox.Show("You do not have permission to save purchase invoices.", "Permission Denied",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // While a save is awaited, a second click returns here; finally clears the flag on
            // every exit from the try, including a false result or an exception.
            if (_isSaving) return;
            try
            {
                _isSaving = true;
                // A false result skips all post-save steps, so the entry stays dirty and the
                // callback does not run.
                if (!await ExecuteSaveAsync())
                    return;

                _entryDirty = false;
                _onSaveCallback?.Invoke();
                UpdatePrintButtonsState();
                TransactionEntryPostSaveHelper.TryPrintDocument(
                    "PurchaseInvoice",
                    _currentDocumentId,
                    PrintAfterSaveCheck);

                // The setter passed to the helper writes the auto-add checkbox state and skips it
                // when that checkbox is null.
                if (TransactionEntryPostSaveHelper.TryAutoAddAnother(
                        true,
                        _currentDocumentId,
                        InvoiceNoText.Text,
                        v => { if (AutoAddAnotherCheck != null) AutoAddAnotherCheck.IsChecked = v; }))
                {
                    ResetForNewEntry();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.InnerException?.Message ?? ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isSaving = false;
            }
        }
    }
}
