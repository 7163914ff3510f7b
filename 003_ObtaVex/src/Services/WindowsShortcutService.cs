/*
 * Writes a Windows .lnk file through the shell's COM ShellLink object, declared here with a
 * hand-written IShellLinkW interface. CreateOrRepair loads any existing shortcut and returns early
 * when Matches finds the target, working directory, arguments, description and icon already equal.
 * Otherwise, or if loading throws a COMException, it sets those fields and saves over the path.
 * The COM object is released on every path out.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ObtaVex.Services;

/// <summary>
/// Creates or repairs a .lnk shortcut via COM.
/// </summary>
internal static partial class WindowsShortcutService
{
    public static void CreateOrRepair(
        string shortcutPath,
        string targetExe,
        string workingDirectory,
        string description,
        string? arguments = null)
    {
        // Casting the one COM object to IShellLinkW and then to IPersistFile queries the same
        // object for each interface.
        var link = (IShellLinkW)new ShellLink();
        try
        {
            var persistFile = (IPersistFile)link;
            if (File.Exists(shortcutPath))
            {
                try
                {
                    // Loading into the same object means any field not set below, such as hotkey
                    // or show command, is kept from the old shortcut.
                    persistFile.Load(shortcutPath, 0);
                    // Null arguments compare as empty, matching what gets written below.
                    if (Matches(link, targetExe, workingDirectory, description, arguments ?? string.Empty))
                        return;
                }
                catch (COMException)
                {
                    // Replace unreadable shortcut.
                }
            }

            link.SetPath(targetExe);
            link.SetWorkingDirectory(workingDirectory);
            link.SetArguments(arguments ?? string.Empty);
            link.SetDescription(description);
            link.SetIconLocation(targetExe, 0);
            persistFile.Save(shortcutPath, true);
        }
        finally
        {
            // Drops all runtime references to the shell object at once instead of waiting for
            // finalisation.
            Marshal.FinalReleaseComObject(link);
        }
    }

    private static bool Matches(
        IShellLinkW link,
        string target,
        string directory,
        string description,
        string arguments)
    {
        // One buffer of 32,768 characters is reused for every getter and cleared between reads;
        // its capacity is passed as the character count.
        var buffer = new StringBuilder(32 * 1024);
        link.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 0x0004);
        // Paths compare case-insensitively; arguments and description below must match exactly.
        if (!string.Equals(buffer.ToString(), target, StringComparison.OrdinalIgnoreCase))
            return false;

        buffer.Clear();
        link.GetWorkingDirectory(buffer, buffer.Capacity);
        if (!string.Equals(buffer.ToString(), directory, StringComparison.OrdinalIgnoreCase))
            return false;

        buffer.Clear();
        link.GetArguments(buffer, buffer.Capacity);
        if (buffer.ToString() != arguments)
            return false;

        buffer.Clear();
        link.GetDescription(buffer, buffer.Capacity);
        if (buffer.ToString() != description)
            return false;

        buffer.Clear();
        link.GetIconLocation(buffer, buffer.Capacity, out var iconIndex);
        // The icon must point at the target with index 0, as SetIconLocation writes it.
        return iconIndex == 0 && string.Equals(buffer.ToString(), target, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The Windows shell's ShellLink COM class (CLSID_ShellLink).</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>
    /// Method order must follow the COM vtable layout because calls dispatch by slot; members never
    /// called here still hold the later slots in place.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder description, int count);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int count);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int count);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int count, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}
