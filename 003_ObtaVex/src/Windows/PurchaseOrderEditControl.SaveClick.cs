/*
 * Saves the purchase order on click while blocking overlapping saves; on success it clears the
 * dirty flag and hands refresh, close, reset and the print, email and WhatsApp choices to a shared
 * post-save helper.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class PurchaseOrderEditControl
{
    /// <summary>
    /// A key with no matching header field counts as visible.
    /// </summary>
    private static bool HeaderKeyIsVisible(string key, in TransactionEntrySettings settings)
    {
        var field = settings.HeaderFields.FirstOrDefault(f => f.Key == key);
        return field?.IsVisible ?? true;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while an earlier save is still awaiting; the finally block clears the
        // flag on every exit path.
        if (_isSaving) return;
        _isSaving = true;

        try
        {
            var success = await ExecuteSaveAsync();
            // A failed save keeps the entry dirty and skips all post-save actions.
            if (!success) return;

            _entryDirty = false;
            OnDraftSavedSuccessfully();
            TransactionEntryPostSaveHelper.AfterSuccessfulSave(new TransactionEntryPostSaveActions
            {
                ScreenKey = "PurchaseOrder",
                DocumentId = _currentDocumentId,
                SuccessMessage = "Purchase order saved successfully.",
                OnListRefresh = _onSaveCallback,
                OnClose = CloseChildWindow,
                OnResetForNew = ResetForNewEntry,
                PrintRequested = PrintAfterSaveCheck?.IsChecked == true,
                EmailRequested = EmailAfterSaveCheck?.IsChecked == true,
                WhatsAppRequested = WhatsAppAfterSaveCheck?.IsChecked == true
            });
        }
        catch (System.Exception ex)
        {
            // Shows the inner exception's message when there is one, otherwise the outer
            // exception's message.
            var msg = ex.InnerException?.Message ?? ex.Message;
            System.Windows.MessageBox.Show($"Error: {msg}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { _isSaving = false; }
    }
}
