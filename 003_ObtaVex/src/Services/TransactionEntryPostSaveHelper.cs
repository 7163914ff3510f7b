/*
 * Decides and runs what happens after a transaction is saved, based on the F10 behaviour stored in
 * each screen's entry settings. The same behaviour lookup also gives the default state of the
 * Print and Email checkboxes, and the toolbar Preview and Print buttons use the standalone preview
 * and print entry points. AfterSuccessfulSave shows the success message and refreshes the list,
 * then runs print, export, email, WhatsApp and Telegram in that order. It ends by closing the
 * screen or resetting it for a new document. Each step catches its own exceptions and shows
 * message boxes only when ShowMessages is set, so a failing step does not stop the later steps or
 * the final close or reset.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// Applies F10 save behaviour (save + new, save + close, print, export, email, WhatsApp, Telegram) after a transaction is saved.
/// </summary>
public static class TransactionEntryPostSaveHelper
{
    /// <summary>
    /// Gets the behaviour from the screen's settings; every default and post-save decision in this
    /// class goes through here.
    /// </summary>
    public static TransactionSaveF10Behaviour GetBehaviour(string screenKey)
    {
        try
        {
            var settings = TransactionEntrySettingsService.GetSettings(screenKey);
            return settings.SaveF10Behaviour;
        }
        catch (ArgumentOutOfRangeException)
        {
            // If the settings lookup throws ArgumentOutOfRangeException for this key, the screen
            // falls back to SaveAndNew, so print and email default to off.
            return TransactionSaveF10Behaviour.SaveAndNew;
        }
    }

    /// <summary>
    /// Print defaults to on for all three behaviours whose names include Print, and to off for
    /// SaveAndNew, SaveAndClose and the fallback.
    /// </summary>
    public static bool ShouldDefaultPrint(string screenKey) =>
        GetBehaviour(screenKey) is TransactionSaveF10Behaviour.SavePrintAndNew
            or TransactionSaveF10Behaviour.SavePrintExportAndNew
            or TransactionSaveF10Behaviour.SavePrintEmailAndNew;

    public static bool ShouldDefaultEmail(string screenKey) =>
        GetBehaviour(screenKey) == TransactionSaveF10Behaviour.SavePrintEmailAndNew;

    public static void ApplyPrintCheckboxDefault(CheckBox? checkBox, string screenKey)
    {
        // A screen without the checkbox is skipped quietly, so callers can pass an optional
        // FindName result directly.
        if (checkBox is null)
            return;

        checkBox.IsChecked = ShouldDefaultPrint(screenKey);
    }

    public static void ApplyEmailCheckboxDefault(CheckBox? checkBox, string screenKey)
    {
        if (checkBox is null)
            return;

        checkBox.IsChecked = ShouldDefaultEmail(screenKey);
    }

    public static void AfterSuccessfulSave(TransactionEntryPostSaveActions actions)
    {
        // With no positive id there is nothing to print or send, so only the message, refresh and
        // close run. This path closes even when the behaviour would otherwise reset for a new
        // document.
        if (actions.DocumentId <= 0)
        {
            FormShortcutService.ShowSaveSuccess(actions.SuccessMessage);
            actions.OnListRefresh?.Invoke();
            actions.OnClose?.Invoke();
            return;
        }

        var behaviour = GetBehaviour(actions.ScreenKey);
        // An explicit caller choice (true or false) wins; null means use the screen's configured
        // default.
        var print = actions.PrintRequested ?? ShouldDefaultPrint(actions.ScreenKey);
        // When EmailRequested is null, email is on only for SavePrintEmailAndNew, which is the
        // same result ShouldDefaultEmail gives. For example, null with SavePrintAndNew gives
        // false, and an explicit true gives true for any behaviour.
        var email = actions.EmailRequested ?? (!actions.EmailRequested.HasValue &&
                     behaviour == TransactionSaveF10Behaviour.SavePrintEmailAndNew);
        // WhatsApp and Telegram have no behaviour-based default and run only on an explicit true;
        // null counts as false.
        var whatsApp = actions.WhatsAppRequested == true;
        var telegram = actions.TelegramRequested == true;

        // The success message and list refresh run before any follow-up action, so the list
        // already shows the saved document while print or export dialogs are open.
        FormShortcutService.ShowSaveSuccess(actions.SuccessMessage);
        actions.OnListRefresh?.Invoke();

        // Every branch runs the same optional steps. Only two things differ: SaveAndClose ends
        // with OnClose instead of OnResetForNew, and SavePrintExportAndNew always exports,
        // whatever the flags say.
        switch (behaviour)
        {
            case TransactionSaveF10Behaviour.SaveAndClose:
                if (print) TryPrint(actions);
                if (email) TryEmail(actions);
                if (whatsApp) TryWhatsApp(actions);
                if (telegram) TryTelegram(actions);
                actions.OnClose?.Invoke();
                break;

            case TransactionSaveF10Behaviour.SavePrintAndNew:
                if (print) TryPrint(actions);
                if (email) TryEmail(actions);
                if (whatsApp) TryWhatsApp(actions);
                if (telegram) TryTelegram(actions);
                actions.OnResetForNew?.Invoke();
                break;

            case TransactionSaveF10Behaviour.SavePrintExportAndNew:
                if (print) TryPrint(actions);
                TryExport(actions);
                if (email) TryEmail(actions);
                if (whatsApp) TryWhatsApp(actions);
                if (telegram) TryTelegram(actions);
                actions.OnResetForNew?.Invoke();
                break;

            case TransactionSaveF10Behaviour.SavePrintEmailAndNew:
                if (print) TryPrint(actions);
                if (email) TryEmail(actions);
                if (whatsApp) TryWhatsApp(actions);
                if (telegram) TryTelegram(actions);
                actions.OnResetForNew?.Invoke();
                break;

            // Covers SaveAndNew and any other enum value; it behaves like the print-and-new
            // branches.
            default:
                if (print) TryPrint(actions);
                if (email) TryEmail(actions);
                if (whatsApp) TryWhatsApp(actions);
                if (telegram) TryTelegram(actions);
                actions.OnResetForNew?.Invoke();
                break;
        }
    }

    /// <summary>Print preview for a saved document (toolbar Preview / screen key from caller).</summary>
    public static void TryPreviewDocument(
        string screenKey,
        int documentId,
        Func<int, BillPrintResult>? preview = null,
        bool showMessages = true,
        DependencyObject? context = null)
    {
        // Returns before touching the print service, because an unsaved document (id 0 or less)
        // has nothing to preview.
        if (documentId <= 0)
        {
            if (showMessages)
                MessageBox.Show("Save the document before previewing.", "Print Preview",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // A caller-supplied delegate replaces the service call. Otherwise
            // TransactionBillPrintService is resolved from AppServiceProvider at call time and
            // gets the screen key and the optional WPF context.
            var result = (preview ?? (id => AppServiceProvider.Current.GetRequiredService<TransactionBillPrintService>()
                .PreviewByScreen(screenKey, id, context))).Invoke(documentId);
            // A failed result becomes a warning, while a thrown exception becomes an error box.
            // Both are silent when showMessages is false.
            if (!result.Success && showMessages)
                MessageBox.Show(result.ErrorMessage ?? "Preview failed.", "Print Preview",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            if (showMessages)
                MessageBox.Show(ex.Message, "Print Preview", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Print a saved document from a screen (toolbar Print button).</summary>
    public static void TryPrintDocument(
        string screenKey,
        int documentId,
        Func<int, BillPrintResult>? print = null,
        bool showMessages = true)
    {
        if (documentId <= 0)
        {
            if (showMessages)
                MessageBox.Show("Save the document before printing.", "Print",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var result = (print ?? (id => AppServiceProvider.Current.GetRequiredService<TransactionBillPrintService>()
                .PrintByScreen(screenKey, id))).Invoke(documentId);
            // A result whose message is "Print cancelled." (compared without regard to case) means
            // the user backed out, so no warning is shown for it.
            if (!result.Success && showMessages &&
                !string.Equals(result.ErrorMessage, "Print cancelled.", StringComparison.OrdinalIgnoreCase))
                MessageBox.Show(result.ErrorMessage ?? "Print failed.", "Print",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            if (showMessages)
                MessageBox.Show(ex.Message, "Print", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A caller-supplied Print delegate goes through TryPrintDocument like the default route, so
    /// its exceptions are caught there and do not reach AfterSuccessfulSave.
    /// </summary>
    private static void TryPrint(TransactionEntryPostSaveActions actions)
    {
        TryPrintDocument(actions.ScreenKey, actions.DocumentId, actions.Print, actions.ShowMessages);
    }

    private static void TryExport(TransactionEntryPostSaveActions actions)
    {
        try
        {
            // Export uses the caller's delegate when one is given, otherwise the export service's
            // dialog-based export for this screen and document.
            BillExportResult result;
            if (actions.Export is not null)
                result = actions.Export(actions.DocumentId);
            else
                result = AppServiceProvider.Current.GetRequiredService<TransactionBillExportService>()
                    .ExportWithDialog(actions.ScreenKey, actions.DocumentId);

            // As with print, a user-cancelled export ("Export cancelled.") is not reported as a
            // failure.
            if (!result.Success && actions.ShowMessages &&
                !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            if (actions.ShowMessages)
                MessageBox.Show(ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static void TryEmail(TransactionEntryPostSaveActions actions)
    {
        try
        {
            BillEmailResult result;
            if (actions.Email is not null)
                result = actions.Email(actions.DocumentId);
            else
                result = AppServiceProvider.Current.GetRequiredService<TransactionBillEmailService>()
                    .EmailDocument(actions.ScreenKey, actions.DocumentId);

            // Email has no cancel case: any failed result is reported, using the service message
            // or a generic fallback.
            if (!result.Success && actions.ShowMessages)
            {
                MessageBox.Show(result.ErrorMessage ?? "Email failed.", "Email",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            if (actions.ShowMessages)
                MessageBox.Show(ex.Message, "Email", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static void TryWhatsApp(TransactionEntryPostSaveActions actions)
    {
        try
        {
            BillEmailResult result;
            if (actions.WhatsApp is not null)
                result = actions.WhatsApp(actions.DocumentId);
            else
                result = AppServiceProvider.Current.GetRequiredService<TransactionBillWhatsAppService>()
                    .WhatsAppDocument(actions.ScreenKey, actions.DocumentId, false);

            // On failure a warning is shown. On success, the info message is shown only when it is
            // non-blank and contains "Meta" (in any case); other success messages stay silent.
            if (!result.Success && actions.ShowMessages)
            {
                MessageBox.Show(result.ErrorMessage ?? "WhatsApp failed.", "WhatsApp",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (result.Success && actions.ShowMessages && !string.IsNullOrWhiteSpace(result.InfoMessage) &&
                     result.InfoMessage.Contains("Meta", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(result.InfoMessage, "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            if (actions.ShowMessages)
                MessageBox.Show(ex.Message, "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static void TryTelegram(TransactionEntryPostSaveActions actions)
    {
        try
        {
            BillEmailResult result;
            if (actions.Telegram is not null)
                result = actions.Telegram(actions.DocumentId);
            else
                result = AppServiceProvider.Current.GetRequiredService<TransactionBillTelegramService>()
                    .TelegramDocument(actions.ScreenKey, actions.DocumentId, null);

            // Unlike WhatsApp, any non-blank info message returned on a successful Telegram send
            // is shown to the user.
            if (!result.Success && actions.ShowMessages)
            {
                MessageBox.Show(result.ErrorMessage ?? "Telegram failed.", "Telegram",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (result.Success && actions.ShowMessages && !string.IsNullOrWhiteSpace(result.InfoMessage))
            {
                MessageBox.Show(result.InfoMessage, "Telegram", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            if (actions.ShowMessages)
                MessageBox.Show(ex.Message, "Telegram", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
