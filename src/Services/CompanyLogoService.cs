using System.Windows.Media.Imaging;

namespace IxvoLor.App.Services;

/// <summary>
/// The active company's logo for printed documents and the settings preview. The image is copied
/// into the company's CompanyAssets folder as company_logo.&lt;ext&gt; (so company backups carry it)
/// and its path is kept in the CompanyLogoPath setting.
/// </summary>
public static class CompanyLogoService
{
    private const string SettingKey = "CompanyLogoPath";
    private const string FilePrefix = "company_logo";

    public static string LogoPath => SettingsService.Get(SettingKey, "");

    public static bool HasLogo => !string.IsNullOrWhiteSpace(LogoPath) && File.Exists(LogoPath);

    /// <summary>
    /// Returns null when no logo is set or its file is gone. The image is read fully into memory
    /// and frozen, so the file is not held open and the bitmap can be used on any thread.
    /// </summary>
    public static BitmapSource? LoadBitmap()
    {
        var path = LogoPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        return Decode(path);
    }

    private static BitmapSource Decode(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Copies the chosen image into the company assets folder, points the setting at the copy and
    /// then removes any earlier logo file with another extension. The source is read first, so
    /// choosing the current logo file again does not lose it. A file that does not decode as an
    /// image is refused before anything is stored.
    /// </summary>
    public static void Import(string sourcePath)
    {
        LicenseService.EnsureWriteAllowed("changing the company logo");
        try { Decode(sourcePath); }
        catch (Exception ex) { throw new InvalidOperationException("The selected file is not an image that can be used as the company logo.", ex); }
        var bytes = File.ReadAllBytes(sourcePath);
        var directory = AppPaths.CompanyAssetsDirectory;
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, FilePrefix + Path.GetExtension(sourcePath).ToLowerInvariant());
        File.WriteAllBytes(target, bytes);
        SettingsService.Set(SettingKey, target);
        foreach (var old in Directory.GetFiles(directory, FilePrefix + ".*", SearchOption.TopDirectoryOnly))
            if (!string.Equals(Path.GetFullPath(old), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                File.Delete(old);
    }

    /// <summary>
    /// Clears the setting and deletes the logo files this service stored; an image the setting
    /// pointed at outside the assets folder is left on disk.
    /// </summary>
    public static void Remove()
    {
        SettingsService.Set(SettingKey, "");
        var directory = AppPaths.CompanyAssetsDirectory;
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.GetFiles(directory, FilePrefix + ".*", SearchOption.TopDirectoryOnly))
            File.Delete(file);
    }
}
