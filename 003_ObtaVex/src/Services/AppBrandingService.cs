/*
 * Locates shipped branding images and icons by probing an ordered list of directories, and loads
 * them for WPF windows. Two lazy iterators yield the candidate directories: the application's
 * Assets folder and, where they resolve, a development project or install root. Lookup methods
 * return the first existing file, or null. The loaders turn a found path into a frozen bitmap or a
 * window icon, swallowing load errors so branding never blocks the UI.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObtaVex.Services;

public static class AppBrandingService
{
    public const string PrimaryBrandingFileName = "ObtaVex Ixleno Technologies Banner.png";
    public const string LegacyBrandingFileName = "ObtaVex.Dashboard.png";
    public const string IconFileName = "ObtaVex.ico";
    public const string ServiceHostIconFileName = "ObtaVex.ServiceHost.ico";
    public const string DatabaseToolIconFileName = "ObtaVex.DatabaseTool.ico";

    /// <summary>
    /// Tries the primary file name in every directory before falling back to the legacy name.
    /// </summary>
    public static string? GetBrandingImagePath()
    {
        foreach (var fileName in new[] { PrimaryBrandingFileName, LegacyBrandingFileName })
        {
            foreach (var directory in GetBrandingSearchDirectories())
            {
                var candidate = Path.Combine(directory, fileName);
                if (File.Exists(candidate))
                    return candidate;
            }
        }

        return null;
    }

    public static string? GetShippedIconPath(string iconFileName = IconFileName)
    {
        foreach (var directory in GetIconSearchDirectories())
        {
            var candidate = Path.Combine(directory, iconFileName);
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    public static string GetIconPath()
    {
        // Falls back to a path under the application root that may not exist. Callers must check
        // File.Exists, as ApplyWindowIcon does.
        return GetShippedIconPath()
               ?? Path.Combine(AppPaths.GetApplicationRootDirectory(), IconFileName);
    }

    public static ImageSource? LoadBrandingImage(double decodeWidth = 0)
    {
        var path = GetBrandingImagePath();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole image into memory at EndInit, so the file is not held open.
            // Freezing then lets the bitmap be shared across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            if (decodeWidth > 0)
            {
                // The width is truncated, not rounded; for example, 120.7 becomes 120. Zero or a
                // negative width keeps the image's native size.
                bitmap.DecodePixelWidth = (int)decodeWidth;
            }
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    public static void ApplyWindowIcon(Window? window)
    {
        if (window == null)
            return;

        var iconPath = GetIconPath();
        if (string.IsNullOrWhiteSpace(iconPath) || !File.Exists(iconPath))
            return;

        // A malformed or unreadable icon leaves the window's existing icon unchanged.
        try
        {
            window.Icon = BitmapFrame.Create(new Uri(iconPath, UriKind.Absolute));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Directories are yielded lazily. The development directory is resolved only if no file was
    /// found in the application Assets folder, and a failure to resolve it simply skips that
    /// directory.
    /// </summary>
    private static IEnumerable<string> GetBrandingSearchDirectories()
    {
        yield return Path.Combine(AppPaths.GetApplicationRootDirectory(), "Assets");

        string? devProjectDirectory = null;
        try
        {
            devProjectDirectory = DatabaseService.GetDevelopmentProjectDirectory();
        }
        catch
        {
        }

        if (!string.IsNullOrWhiteSpace(devProjectDirectory))
            yield return Path.Combine(devProjectDirectory, "Assets");
    }

    private static IEnumerable<string> GetIconSearchDirectories()
    {
        // The order is the Assets subfolder, then the application root, then the install root's
        // Assets. The first existing file in this order wins.
        yield return Path.Combine(AppPaths.GetApplicationRootDirectory(), "Assets");
        yield return AppPaths.GetApplicationRootDirectory();

        string? installRootDirectory = null;
        try
        {
            installRootDirectory = SharedInstallPaths.GetInstallRootDirectory();
        }
        catch
        {
        }
        if (!string.IsNullOrWhiteSpace(installRootDirectory))
            yield return Path.Combine(installRootDirectory, "Assets");
    }
}
