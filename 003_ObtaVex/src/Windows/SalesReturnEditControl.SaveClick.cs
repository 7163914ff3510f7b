/*
 * Handles the save button of the sales return entry. It blocks overlapping saves and runs the
 * save. On success it clears the dirty flag, captures and then unticks the WhatsApp checkboxes,
 * and passes the print, email, WhatsApp, list refresh, close and reset actions to a shared
 * post-save helper. Errors appear in a message box, and the saving flag is cleared whatever the
 * outcome.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Controls;
using Npgsql;
using Dapper;

namespace ObtaVex.Windows
{
    public partial class SalesReturnEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // An async void handler can be clicked again while the save is awaited, so the flag is
            // set before the first await and a second click returns at once.
            if (_isSaving) return;
            _isSaving = true;
            try
            {
                if (await ExecuteSaveAsync())
                {
                    _entryDirty = false;
                    OnDraftSavedSuccessfully();
                    bool whatsAppPosted = WhatsAppAfterSaveCheck?.IsChecked == true;
                    bool retailConsent = RetailWhatsAppConsentCheck?.IsChecked == true;
                    if (WhatsAppAfterSaveCheck != null) WhatsAppAfterSaveCheck.IsChecked = false;
                    if (RetailWhatsAppConsentCheck != null) RetailWhatsAppConsentCheck.IsChecked = false;

                    TransactionEntryPostSaveHelper.AfterSuccessfulSave(new TransactionEntryPostSaveActions
                    {
                        ScreenKey = SettingsScreenKey,
                        DocumentId = _currentDocumentId,
                        SuccessMessage = _isEditMode && _currentDocumentId > 0 ? "Sales return updated successfully." : "Sales return saved successfully.",
                        OnListRefresh = _onSaveCallback,
                        OnClose = CloseChildWindow,
                        OnResetForNew = ResetForNewEntry,
                        PrintRequested = PrintAfterSaveCheck?.IsChecked == true,
                        EmailRequested = EmailAfterSaveCheck?.IsChecked == true,
                        WhatsAppRequested = whatsAppPosted,
                        WhatsApp = _isRetailMode
                            ? id => App.Services.GetRequiredService<TransactionBillWhatsAppService>().WhatsAppDocument(SettingsScreenKey, id, retailConsent)
                            : null
                    });
                }
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when one exists, since it usually
                // carries the underlying cause.
                string message = ex.InnerException?.Message ?? ex.Message;
                MessageBox.Show("Error: " + message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This also resets the flag when the save returns false or throws, so the button
                // works again.
                _isSaving = false;
            }
        }

        private readonly record struct EntrySettings(TransactionEntrySettings settings);

        /// <summary>
        /// A key with no matching header field counts as visible. If keys repeat, the first match
        /// decides.
        /// </summary>
        private static bool IsFieldVisible(EntrySettings settings, string key)
            => settings.settings.HeaderFields.FirstOrDefault(f => f.Key == key)?.IsVisible ?? true;
    }
}
