/*
 * Converts text shortcuts of the form modifier+…+key into WPF ModifierKeys and Key values,
 * compares them with live key events and renders them back in one canonical spelling. TryParse
 * underlies both Matches and Normalize. KeyToDisplay reverses TryParseKey, so normalized text
 * parses back to the same pair. FormatKeyEvent builds such text from a pressed key and accepts
 * only Ctrl and Shift combinations.
 */
using System.Windows.Input;

namespace ObtaVex.Services;

/// <summary>
/// Parses configurable shortcut strings (e.g. Ctrl+M, Alt+DELETE, F5) for WPF key handling.
/// </summary>
public static class ShortcutParser
{
    /// <summary>
    /// The held modifiers must equal the parsed set exactly, so Ctrl+Shift+M does not fire a
    /// "Ctrl+M" shortcut. When KeyboardService.IsKey does not accept the event for the parsed key,
    /// the pressed key comes from SystemKey if WPF reported Key.System (as it does while Alt is
    /// held), and otherwise from Key.
    /// </summary>
    public static bool Matches(KeyEventArgs e, string shortcut)
    {
        if (e is null || string.IsNullOrWhiteSpace(shortcut))
            return false;

        if (!TryParse(shortcut, out var modifiers, out var key))
            return false;

        var actualKey = KeyboardService.IsKey(e, key) ? key : e.Key == Key.System ? e.SystemKey : e.Key;

        return Keyboard.Modifiers == modifiers && actualKey == key;
    }

    public static bool TryParse(string shortcut, out ModifierKeys modifiers, out Key key)
    {
        modifiers = ModifierKeys.None;
        key = Key.None;
        if (string.IsNullOrWhiteSpace(shortcut))
            return false;

        // Every token but the last must be a modifier and the last is the key. For example, " ctrl
        // + shift + m " gives Control|Shift and Key.M, while "M+Ctrl" fails because M is not a
        // modifier. Repeated modifiers simply merge through the OR.
        var parts = shortcut.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return false;

        for (var i = 0; i < parts.Length - 1; i++)
        {
            if (!TryParseModifier(parts[i], out var modifier))
                return false;
            modifiers |= modifier;
        }

        return TryParseKey(parts[^1], out key);
    }

    public static string Normalize(string shortcut)
    {
        if (string.IsNullOrWhiteSpace(shortcut))
            return string.Empty;

        if (!TryParse(shortcut, out var modifiers, out var key))
            return shortcut.Trim();

        // Modifiers are written in the fixed order Ctrl, Alt, Shift whatever the input order, so
        // "shift+ctrl+del" becomes "Ctrl+Shift+Del"; text that fails to parse is returned trimmed
        // but otherwise unchanged.
        var prefix = modifiers switch
        {
            ModifierKeys.Control => "Ctrl",
            ModifierKeys.Alt => "Alt",
            ModifierKeys.Shift => "Shift",
            ModifierKeys.Control | ModifierKeys.Shift => "Ctrl+Shift",
            ModifierKeys.Control | ModifierKeys.Alt => "Ctrl+Alt",
            ModifierKeys.Alt | ModifierKeys.Shift => "Alt+Shift",
            ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift => "Ctrl+Alt+Shift",
            ModifierKeys.None => string.Empty,
            _ => modifiers.ToString().Replace(", ", "+")
        };

        var keyPart = KeyToDisplay(key);
        return string.IsNullOrEmpty(prefix) ? keyPart : $"{prefix}+{keyPart}";
    }

    private static bool TryParseModifier(string token, out ModifierKeys modifier)
    {
        modifier = token.ToUpperInvariant() switch
        {
            "CTRL" or "CONTROL" => ModifierKeys.Control,
            "ALT" => ModifierKeys.Alt,
            "SHIFT" => ModifierKeys.Shift,
            _ => ModifierKeys.None
        };

        return modifier != ModifierKeys.None;
    }

    private static bool TryParseKey(string token, out Key key)
    {
        // Single digits map by offset onto the contiguous D0–D9 range, so "7" is Key.D7, not a
        // numpad key. F1–F24 use the same offset, and "F25" falls through to the enum lookup,
        // which fails.
        if (token.Length == 1 && char.IsDigit(token[0]))
        {
            key = Key.D0 + (token[0] - '0');
            return true;
        }

        if (token.StartsWith("F", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(token.AsSpan(1), out var fKey)
            && fKey is >= 1 and <= 24)
        {
            key = Key.F1 + (fKey - 1);
            return true;
        }

        // ESC and DEL are accepted as short forms; other names go to Enum.TryParse
        // case-insensitively, which also accepts numeric text as a raw enum value.
        key = token.ToUpperInvariant() switch
        {
            "ESC" => Key.Escape,
            "DEL" => Key.Delete,
            _ => Key.None
        };
        if (key != Key.None)
            return true;

        return Enum.TryParse(token, ignoreCase: true, out key);
    }

    /// <summary>
    /// Reverses the TryParseKey special cases: Key.D7 shows as "7", Key.F12 as "F12", and
    /// Escape/Delete as Esc/Del, so the output parses again.
    /// </summary>
    private static string KeyToDisplay(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => (key - Key.D0).ToString(),
        >= Key.F1 and <= Key.F24 => $"F{key - Key.F1 + 1}",
        Key.Escape => "Esc",
        Key.Delete => "Del",
        _ => key.ToString()
    };

    /// <summary>
    /// Formats a key press into a normalized shortcut string when a modifier is held.
    /// </summary>
    public static string? FormatKeyEvent(KeyEventArgs e)
    {
        if (e is null)
            return null;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Keys used for focus movement, confirmation and navigation are never captured as
        // shortcuts.
        if (key is Key.None or Key.Tab or Key.Enter or Key.Escape or Key.Space
            or Key.Left or Key.Up or Key.Right or Key.Down)
            return null;

        var modifiers = Keyboard.Modifiers;
        if (modifiers == ModifierKeys.None)
            return null;

        // Any combination containing Alt is refused. The switch below also rejects other modifier
        // sets, such as those including the Windows key, so only Ctrl, Shift and Ctrl+Shift
        // produce text.
        if ((modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            return null;

        var prefix = modifiers switch
        {
            ModifierKeys.Control => "Ctrl",
            ModifierKeys.Shift => "Shift",
            ModifierKeys.Control | ModifierKeys.Shift => "Ctrl+Shift",
            _ => null
        };

        if (prefix is null)
            return null;

        return $"{prefix}+{KeyToDisplay(key)}";
    }
}
