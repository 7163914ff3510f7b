using System.Windows.Input;

namespace ObtaVex.Services;

/// <summary>Shared save/print shortcuts for transaction entry windows.</summary>
public static class TransactionEntryBillShortcuts
{
    public const string PrintPreviewHint = "Ctrl+P=Print | Ctrl+Shift+P=Preview";

    /// <summary>Returns true when the key was handled (caller should not run default handling).</summary>
    public static bool TryHandlePrintOrPreview(KeyEventArgs e, Action onPrint, Action onPreview)
    {
        if (e.Key != Key.P)
            return false;

        var mods = Keyboard.Modifiers;
        // Modifiers are compared exactly, so Ctrl+Alt+P or Ctrl+Shift+Alt+P fall through
        // unhandled.
        if (mods == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            // Marked handled before the callback so the key does not also reach default handling.
            e.Handled = true;
            onPreview();
            return true;
        }

        if (mods == ModifierKeys.Control)
        {
            e.Handled = true;
            onPrint();
            return true;
        }

        return false;
    }
}
