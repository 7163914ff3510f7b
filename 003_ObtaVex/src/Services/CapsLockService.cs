/*
 * Reports whether Caps Lock is toggled on and, when asked to change it, synthesizes one press and
 * release of the Caps Lock key through user32; nothing is sent if the state already matches.
 */
using System.Runtime.InteropServices;

namespace ObtaVex.Services;

/// <summary>Reads and switches the keyboard Caps Lock state.</summary>
internal static class CapsLockService
{
    private const int VkCapital = 0x14;
    private const uint KeyeventfExtendedkey = 0x0001;
    private const uint KeyeventfKeyup = 0x0002;

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int nVirtKey);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

    /// <summary>
    /// The low bit of GetKeyState is the key's toggle state, so this is true while Caps Lock is on.
    /// </summary>
    public static bool IsOn => (GetKeyState(VkCapital) & 1) != 0;

    public static void SetOn(bool on)
    {
        if (IsOn == on)
            return;
        keybd_event(VkCapital, 0x45, KeyeventfExtendedkey, 0);
        keybd_event(VkCapital, 0x45, KeyeventfExtendedkey | KeyeventfKeyup, 0);
    }

    public static void EnsureOn() => SetOn(true);
    public static void EnsureOff() => SetOn(false);
}
