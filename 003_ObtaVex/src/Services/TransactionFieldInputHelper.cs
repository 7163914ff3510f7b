/*
 * Adds Excel-style keyboard handling to WPF TextBoxes used as grid cell editors for dates, expiry
 * month/year, numbers and plain text. Per-TextBox state lives in private attached properties:
 * guard flags that stop handlers being attached twice, a replace-on-next-input flag, and a digit
 * buffer for dates. The Prepare methods set the replace flag, queue focus plus select-all, and
 * attach the matching handlers. While focused, the first accepted key replaces the whole text
 * (date digits instead overwrite a DD/MM/YYYY template). On focus loss, the text is normalised
 * through the date, expiry or number formatters when it parses.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;

namespace ObtaVex.Services;

/// <summary>
/// Excel-style field input for Sales/Purchase/Brought Forward grid editors.
/// Dates use the DateEntryService DD/MM/YYYY parser; expiry fields use ExpiryDateService.
/// </summary>
public static class TransactionFieldInputHelper
{
    /// <summary>
    /// Guard flag set by both AttachDateField and AttachExpiryField. Whichever attach runs first on
    /// a TextBox blocks the other, and OnFieldGotKeyboardFocus clears the date buffer whenever it
    /// is set.
    /// </summary>
    private static readonly DependencyProperty IsDateAttachedProperty =
        DependencyProperty.RegisterAttached("IsDateAttached", typeof(bool), typeof(TransactionFieldInputHelper), new PropertyMetadata(false));

    private static readonly DependencyProperty IsNumericAttachedProperty =
        DependencyProperty.RegisterAttached("IsNumericAttached", typeof(bool), typeof(TransactionFieldInputHelper), new PropertyMetadata(false));

    private static readonly DependencyProperty IsPlainTextAttachedProperty =
        DependencyProperty.RegisterAttached("IsPlainTextAttached", typeof(bool), typeof(TransactionFieldInputHelper), new PropertyMetadata(false));

    /// <summary>
    /// When true, the next accepted keystroke replaces the field's content instead of inserting at
    /// the caret. It is set on focus and by the Prepare methods, and cleared on focus loss.
    /// </summary>
    private static readonly DependencyProperty ReplaceOnNextInputProperty =
        DependencyProperty.RegisterAttached("ReplaceOnNextInputProperty", typeof(bool), typeof(TransactionFieldInputHelper), new PropertyMetadata(false));

    /// <summary>
    /// Digits typed since the field gained focus, at most 8 (ddMMyyyy order); ApplyDateDigitInput
    /// overlays them onto a base date.
    /// </summary>
    private static readonly DependencyProperty DateDigitBufferProperty =
        DependencyProperty.RegisterAttached("DateDigitBuffer", typeof(string), typeof(TransactionFieldInputHelper), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Public so callers can mark quantity-style fields; it restricts decimal input and formatting
    /// only while QtyDecimalPolicy.AllowDecimals is false.
    /// </summary>
    public static readonly DependencyProperty WholeNumberProperty =
        DependencyProperty.RegisterAttached("WholeNumber", typeof(bool), typeof(TransactionFieldInputHelper), new PropertyMetadata(false));

    public static void AttachDateField(TextBox textBox)
    {
        // Returns early on a repeat call so the event handlers are not subscribed a second time to
        // a reused editor.
        if (textBox.GetValue(IsDateAttachedProperty) is bool attached && attached)
        {
            return;
        }

        textBox.SetValue(IsDateAttachedProperty, true);
        textBox.GotKeyboardFocus += OnFieldGotKeyboardFocus;
        textBox.PreviewKeyDown += OnDatePreviewKeyDown;
        textBox.PreviewTextInput += OnDatePreviewTextInput;
        textBox.LostKeyboardFocus += OnDateLostKeyboardFocus;
    }

    public static void AttachNumericField(TextBox textBox)
    {
        if (textBox.GetValue(IsNumericAttachedProperty) is bool attached && attached)
        {
            return;
        }

        textBox.SetValue(IsNumericAttachedProperty, true);
        textBox.GotKeyboardFocus += OnFieldGotKeyboardFocus;
        textBox.PreviewTextInput += OnNumericPreviewTextInput;
        textBox.LostKeyboardFocus += OnNumericLostKeyboardFocus;
    }

    public static void MarkWholeNumber(TextBox textBox) =>
        textBox.SetValue(WholeNumberProperty, true);

    /// <summary>Prepares a grid cell editor: select-all on edit, replace on first key.</summary>
    public static void PrepareGridEditorTextBox(TextBox textBox, bool isDateColumn)
    {
        textBox.SetValue(ReplaceOnNextInputProperty, true);
        // Focus and select-all are queued at Input priority rather than run inline, so they happen
        // once the editor is ready to take focus.
        textBox.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            () =>
            {
                textBox.Focus();
                textBox.SelectAll();
            });

        // Every non-date column gets numeric filtering here; text columns must use
        // PrepareGridEditorPlainTextBox instead.
        if (isDateColumn)
        {
            AttachDateField(textBox);
        }
        else
        {
            AttachNumericField(textBox);
        }
    }

    /// <summary>Batch text columns — select-all on edit, replace on first key.</summary>
    public static void PrepareGridEditorPlainTextBox(TextBox textBox)
    {
        textBox.SetValue(ReplaceOnNextInputProperty, true);
        textBox.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            () =>
            {
                textBox.Focus();
                textBox.SelectAll();
            });

        AttachPlainTextField(textBox);
    }

    /// <summary>
    /// Plain text fields are not filtered or reformatted; they only get the select-all and
    /// replace-on-first-key behaviour.
    /// </summary>
    public static void AttachPlainTextField(TextBox textBox)
    {
        if (textBox.GetValue(IsPlainTextAttachedProperty) is bool attached && attached)
        {
            return;
        }

        textBox.SetValue(IsPlainTextAttachedProperty, true);
        textBox.GotKeyboardFocus += OnFieldGotKeyboardFocus;
        textBox.PreviewTextInput += OnPlainTextPreviewTextInput;
    }

    private static void OnPlainTextPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        // Any selection, even a partial one, replaces the whole text with the typed characters,
        // not just the selected span.
        if (textBox.GetValue(ReplaceOnNextInputProperty) is bool replace && replace ||
            textBox.SelectionLength > 0)
        {
            e.Handled = true;
            textBox.SetValue(ReplaceOnNextInputProperty, false);
            textBox.Text = e.Text;
            textBox.CaretIndex = textBox.Text.Length;
            textBox.SelectionLength = 0;
        }
    }

    /// <summary>Expiry month/year: digits and / only — first key replaces the text.</summary>
    public static void PrepareGridEditorExpiryTextBox(TextBox textBox)
    {
        textBox.SetValue(ReplaceOnNextInputProperty, true);
        textBox.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            () =>
            {
                textBox.Focus();
                textBox.SelectAll();
            });

        AttachExpiryField(textBox);
    }

    public static void AttachExpiryField(TextBox textBox)
    {
        if (textBox.GetValue(IsDateAttachedProperty) is bool attached && attached)
        {
            return;
        }

        textBox.SetValue(IsDateAttachedProperty, true);
        textBox.GotKeyboardFocus += OnFieldGotKeyboardFocus;
        textBox.PreviewTextInput += OnExpiryPreviewTextInput;
        textBox.LostKeyboardFocus += OnExpiryLostKeyboardFocus;
    }

    /// <summary>
    /// Each character of the composition is checked, so pasted or IME text containing anything
    /// other than digits or '/' is rejected as a whole.
    /// </summary>
    private static void OnExpiryPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        var input = e.Text;
        for (var i = 0; i < input.Length; i++)
        {
            var ch = input[i];
            if (!char.IsDigit(ch) && ch != '/')
            {
                e.Handled = true;
                return;
            }
        }

        if (textBox.GetValue(ReplaceOnNextInputProperty) is bool replace && replace ||
            textBox.SelectionLength > 0)
        {
            e.Handled = true;
            textBox.SetValue(ReplaceOnNextInputProperty, false);
            textBox.Text = e.Text;
            textBox.CaretIndex = textBox.Text.Length;
        }
    }

    /// <summary>
    /// If ExpiryDateService cannot parse the text, it is left exactly as typed.
    /// </summary>
    private static void OnExpiryLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        textBox.SetValue(ReplaceOnNextInputProperty, false);
        if (ExpiryDateService.TryParse(textBox.Text, out _, out var formatted))
        {
            textBox.Text = formatted!;
        }
    }

    private static void OnFieldGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Re-entering a field always arms replacement, so the first key after tabbing in
        // overwrites the old value.
        textBox.SetValue(ReplaceOnNextInputProperty, true);
        if (textBox.GetValue(IsDateAttachedProperty) is bool dateAttached && dateAttached)
        {
            textBox.SetValue(DateDigitBufferProperty, string.Empty);
        }

        // Deferred so the selection survives the focus change that raised this event.
        textBox.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            () => textBox.SelectAll());
    }

    private static void OnDatePreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        // Only the first character of the composition is examined.
        var ch = e.Text[0];
        if (!char.IsDigit(ch) && ch != '/' && ch != '-' && ch != '.')
        {
            e.Handled = true;
            return;
        }

        // Separators are accepted as keys but swallowed, because ApplyDateDigitInput inserts the
        // slashes itself.
        if (ch == '/' || ch == '-' || ch == '.')
        {
            e.Handled = true;
            return;
        }

        // Because ApplyDateDigitInput re-sets the replace flag, every digit typed while focused
        // takes this path. Otherwise the TextBox inserts the digit normally.
        if (textBox.GetValue(ReplaceOnNextInputProperty) is bool replace && replace ||
            textBox.SelectionLength > 0)
        {
            e.Handled = true;
            ApplyDateDigitInput(textBox, ch);
        }
    }

    private static void OnDatePreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // While the replace flag is set (which is the case for the whole typing session),
        // Backspace deletes nothing. It restarts digit entry and reselects the text.
        if (e.Key == Key.Back &&
            textBox.GetValue(ReplaceOnNextInputProperty) is bool replace &&
            replace)
        {
            e.Handled = true;
            textBox.SetValue(DateDigitBufferProperty, string.Empty);
            textBox.SelectAll();
        }
    }

    /// <summary>
    /// Overlays the typed digits onto a ddMMyyyy template. Example: the field shows 15/03/2024 and
    /// the user types 2: buffer "2", base "15032024" if DateEntryService parses it, result
    /// 25/03/2024, caret 1. Typing 0 next gives buffer "20"; the current 8 digits "25032024" are
    /// now the base, so the result is 20/03/2024 with caret 2.
    /// </summary>
    private static void ApplyDateDigitInput(TextBox textBox, char digit)
    {
        var buffer = textBox.GetValue(DateDigitBufferProperty) as string ?? string.Empty;
        // A ninth and later digit is dropped; the caller has already marked the key handled.
        if (buffer.Length >= 8)
        {
            return;
        }

        buffer += digit;
        textBox.SetValue(DateDigitBufferProperty, buffer);
        textBox.SetValue(ReplaceOnNextInputProperty, true);

        var currentDigits = textBox.Text?.Replace("/", string.Empty) ?? string.Empty;
        // From the second digit on, the field's own digits are reused so earlier overlays persist.
        // For the first digit, or when the text is not 8 digits, the base is the parsed field date
        // or today.
        var replacement = (buffer.Length > 1 && currentDigits.Length == 8
            ? currentDigits
            : ResolveBaseDate(textBox.Text).ToString("ddMMyyyy", CultureInfo.InvariantCulture)).ToCharArray();

        for (var i = 0; i < buffer.Length && i < replacement.Length; i++)
        {
            replacement[i] = buffer[i];
        }

        var normalized = new string(replacement);
        var formatted = $"{normalized[..2]}/{normalized.Substring(2, 2)}/{normalized.Substring(4, 4)}";
        textBox.Text = formatted;

        // Caret skips the slashes: buffer lengths 1–2 map to caret 1–2, lengths 3–4 to 4–5, and
        // lengths 5–8 to 7–10.
        var caret = buffer.Length switch
        {
            <= 2 => buffer.Length,
            <= 4 => buffer.Length + 1,
            _ => buffer.Length + 2
        };

        textBox.CaretIndex = Math.Min(caret, textBox.Text.Length);
        textBox.SelectionLength = 0;
    }

    /// <summary>
    /// Falls back to today's date when the text is empty or DateEntryService rejects it.
    /// </summary>
    private static DateTime ResolveBaseDate(string? text)
    {
        if (DateEntryService.TryParse(text, out var parsed, out _))
        {
            return parsed;
        }

        return DateTime.Today;
    }

    /// <summary>
    /// Ends the typing session: buffer and flag are cleared, and a parseable date is rewritten in
    /// DateEntryService's format.
    /// </summary>
    private static void OnDateLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        textBox.SetValue(ReplaceOnNextInputProperty, false);
        textBox.SetValue(DateDigitBufferProperty, string.Empty);
        if (DateEntryService.TryParse(textBox.Text, out _, out var formatted))
        {
            textBox.Text = formatted!;
        }
    }

    private static void OnNumericPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        var ch = e.Text[0];
        if (!char.IsDigit(ch) && ch != '.' && ch != '-')
        {
            e.Handled = true;
            return;
        }

        // A minus sign is accepted only as the first character: when replacing, over a selection,
        // or into an empty field.
        if (ch == '-'
            && textBox.GetValue(ReplaceOnNextInputProperty) is not true
            && textBox.SelectionLength == 0
            && !string.IsNullOrEmpty(textBox.Text))
        {
            e.Handled = true;
            return;
        }

        // A decimal point is refused on whole-number fields unless QtyDecimalPolicy.AllowDecimals
        // is true.
        if ((ch == '.' || ch == ',')
            && textBox.GetValue(WholeNumberProperty) is bool whole
            && whole
            && !QtyDecimalPolicy.AllowDecimals)
        {
            e.Handled = true;
            return;
        }

        if (ch == '.')
        {
            var current = textBox.Text ?? string.Empty;
            var caret = textBox.SelectionStart;
            var selLength = textBox.SelectionLength;

            // Only block a second decimal when not in a select-all context and the caret is not at the existing one.
            var isSelectAll = selLength == current.Length ||
                              textBox.GetValue(ReplaceOnNextInputProperty) is bool rep && rep;

            // Example: text "12.5" with the caret at 4; typing '.' is swallowed and the caret
            // moves to 3, just after the existing point.
            if (!isSelectAll && current.Contains('.') && selLength == 0)
            {
                var existing = current.IndexOf('.');
                if (existing != caret)
                {
                    e.Handled = true;
                    textBox.CaretIndex = existing + 1;
                    return;
                }
            }
        }

        // As with other fields, the typed text becomes the whole value. Any partial selection is
        // treated as replace-all.
        if (textBox.GetValue(ReplaceOnNextInputProperty) is bool replace && replace ||
            textBox.SelectionLength > 0)
        {
            e.Handled = true;
            textBox.SetValue(ReplaceOnNextInputProperty, false);
            textBox.Text = e.Text;
            textBox.CaretIndex = textBox.Text.Length;
            textBox.SelectionLength = 0;
        }
    }

    /// <summary>
    /// Walks up the visual tree to the nearest DataGridCell and asks RateDecimalPolicy about its
    /// column. Returns false when the editor is not inside a cell.
    /// </summary>
    private static bool IsRateEditor(TextBox textBox)
    {
        for (DependencyObject? node = textBox; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is DataGridCell cell)
            {
                return RateDecimalPolicy.IsRateColumn(cell.Column);
            }
        }

        return false;
    }

    private static void OnNumericLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Empty or whitespace text is left as is rather than turned into zero.
        if (string.IsNullOrWhiteSpace(textBox.Text))
        {
            return;
        }

        // Parses in the current culture without thousands separators first, then retries with
        // invariant culture. Text that fails both parses is left unchanged.
        if (decimal.TryParse(textBox.Text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var value) ||
            decimal.TryParse(textBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
        {
            // Rate columns take precedence over the whole-number mark.
            if (IsRateEditor(textBox))
            {
                textBox.Text = RateDecimalPolicy.Format(value, null);
            }
            else if (textBox.GetValue(WholeNumberProperty) is bool whole && whole && !QtyDecimalPolicy.AllowDecimals)
            {
                textBox.Text = QtyDecimalPolicy.Format(value);
            }
            else
            {
                // Keeps at most two decimals and drops trailing zeros; for example, 3.00 becomes
                // "3" and 12.50 becomes "12.5".
                textBox.Text = value.ToString("0.##", CultureInfo.CurrentCulture);
            }
        }
    }
}
