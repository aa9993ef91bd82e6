/*
 * Detects whether the process runs inside an MSIX package through kernel32 package-identity calls
 * and caches the answer. When packaged, the family name lets ExplorerPath map a path under
 * LocalAppData to its redirected LocalCache\Local location.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RenroTix.Drive.App.Services;

/// <summary>معلومات حزمة MSIX.</summary>
public static class PackageInfo
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref int packageFamilyNameLength, StringBuilder? packageFamilyName);

    private static bool? _packaged;

    /// <summary>هل يعمل التطبيق داخل حزمة MSIX؟</summary>
    public static bool IsPackaged
    {
        get
        {
            // After the first check the cached answer is reused, and an exception from the call is
            // cached as unpackaged.
            if (_packaged is { } v) return v;
            try
            {
                var len = 0;
                // ERROR_INSUFFICIENT_BUFFER يعني داخل حزمة، APPMODEL_ERROR_NO_PACKAGE يعني خارجها
                const int NO_PACKAGE = 15700;
                // Passing zero length and no buffer is only a probe, so any result except the
                // no-package code counts as packaged.
                _packaged = GetCurrentPackageFullName(ref len, null) != NO_PACKAGE;
            }
            catch { _packaged = false; }
            return _packaged.Value;
        }
    }

    /// <summary>اسم عائلة الحزمة (للمسارات داخل الـCache).</summary>
    public static string? FamilyName
    {
        get
        {
            if (!IsPackaged) return null;
            try
            {
                var len = 0;
                // The first call writes the required length into len, and the second fills a
                // buffer of that size. A nonzero result yields null.
                GetCurrentPackageFamilyName(ref len, null);
                var sb = new StringBuilder(len);
                return GetCurrentPackageFamilyName(ref len, sb) == 0 ? sb.ToString() : null;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// يحوّل مساراً مكتوباً عادةً (%LOCALAPPDATA%\...) إلى المسار الحقيقي الذي يراه Explorer،
    /// لأن الكتابة داخل حزمة MSIX تُعاد توجيهها إلى LocalCache\Local.
    /// </summary>
    public static string ExplorerPath(string path)
    {
        try
        {
            var family = FamilyName;
            if (family is null) return path;
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('\\');
            // Paths outside LocalAppData are returned unchanged. Example: with family F,
            // LocalAppData\App\x maps to LocalAppData\Packages\F\LocalCache\Local\App\x, used only
            // if that directory exists.
            if (!path.StartsWith(local + "\\", StringComparison.OrdinalIgnoreCase)) return path;
            var mapped = Path.Combine(local, "Packages", family, "LocalCache", "Local", path[(local.Length + 1)..]);
            return Directory.Exists(mapped) ? mapped : path;
        }
        catch { return path; }
    }
}
