/*
 * Saves, loads and clears a lock screen logo and wallpaper as files at locations given by
 * AppPaths. Every load goes through LoadImageUnlocked, which reads the whole file into memory and
 * returns a separate Bitmap the caller must dispose, or null after logging a warning. Saving
 * validates the source file, then copies it into place. A wallpaper save first deletes both the
 * JPEG and PNG targets, so only the newly copied one remains. Save and clear failures surface as
 * exceptions, while load failures only return null.
 */
using System;
using System.Drawing;
using System.IO;

namespace PCController;

/// <summary>Local-only lock screen logo/wallpaper — no uploads to ObneNia.</summary>
public static class LockBrandingStore
{
    /// <summary>
    /// 15 * 1024 * 1024 = 15,728,640 bytes; a file of exactly this length still passes the check in
    /// ValidateImageFile.
    /// </summary>
    public const long MaxBytes = 15 * 1024 * 1024;

    public static Image? LoadImageUnlocked(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            // FileShare.ReadWrite lets the open succeed even when another process has the file
            // open for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var ms = new MemoryStream();
            fs.CopyTo(ms);
            ms.Position = 0;
            // An image made by Image.FromStream needs its stream to stay open, so it is copied
            // into a new Bitmap that no longer depends on the streams being disposed here.
            using var src = Image.FromStream(ms);
            return new Bitmap(src);
        }
        catch (Exception ex)
        {
            // Any failure, including data that is not a decodable image, ends up here and returns
            // null.
            Logger.LogWarning("LockBranding", "Could not load image", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A stored logo that exists but fails to decode falls through to the bundled icon; the result
    /// is null only when neither loads.
    /// </summary>
    public static Image? LoadLogoOrBundled()
    {
        if (File.Exists(AppPaths.LogoPng))
        {
            var custom = LoadImageUnlocked(AppPaths.LogoPng);
            if (custom is not null)
                return custom;
        }

        try
        {
            var assets = Path.Combine(AppContext.BaseDirectory, "assets", "icon.png");
            if (File.Exists(assets))
                return LoadImageUnlocked(assets);
        }
        catch
        {
            // ignore
        }

        return null;
    }

    public static Image? LoadWallpaper()
    {
        var path = AppPaths.ResolveLockWallpaperPath();
        return path is not null ? LoadImageUnlocked(path) : null;
    }

    /// <summary>Bundled ObneNia wallpaper preset (install dir, not applied until user clicks Use preset).</summary>
    public static string BundledWallpaperPresetPath =>
        Path.Combine(AppContext.BaseDirectory, "assets", "wallpapers", "obnenia-preset.jpg");

    public static bool BundledWallpaperPresetExists() => File.Exists(BundledWallpaperPresetPath);

    public static Image? LoadBundledWallpaperPreset()
    {
        if (!BundledWallpaperPresetExists())
            return null;
        return LoadImageUnlocked(BundledWallpaperPresetPath);
    }

    public static void SaveLogoFromFile(string sourcePath)
    {
        ValidateImageFile(sourcePath);
        Directory.CreateDirectory(AppPaths.RootDir);
        // The copy overwrites any logo saved earlier.
        File.Copy(sourcePath, AppPaths.LogoPng, overwrite: true);
        Logger.LogInfo("LockBranding", "Logo saved", AppPaths.LogoPng);
    }

    /// <summary>
    /// A missing logo counts as success; only a failed delete throws, wrapped with the original
    /// exception as its inner exception.
    /// </summary>
    public static void ClearLogo()
    {
        try
        {
            if (File.Exists(AppPaths.LogoPng))
                File.Delete(AppPaths.LogoPng);
            Logger.LogInfo("LockBranding", "Logo cleared", null);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Could not clear logo: {ex.Message}", ex);
        }
    }

    public static void SaveWallpaperFromFile(string sourcePath)
    {
        ValidateImageFile(sourcePath);
        Directory.CreateDirectory(AppPaths.RootDir);
        // The extension picks the target path, ignoring case: "Photo.PNG" goes to
        // LockWallpaperPngPath, while ".jpg", ".jpeg" and ".bmp" go to LockWallpaperPath.
        var destPath = Path.GetExtension(sourcePath).ToLowerInvariant() == ".png"
            ? AppPaths.LockWallpaperPngPath
            : AppPaths.LockWallpaperPath;
        // Both targets are removed so that a wallpaper saved earlier in the other format is not
        // left beside the new one; a failed delete is ignored, and the copy below overwrites its
        // own target anyway.
        TryDelete(AppPaths.LockWallpaperPath);
        TryDelete(AppPaths.LockWallpaperPngPath);
        File.Copy(sourcePath, destPath, overwrite: true);
        Logger.LogInfo("LockBranding", "Wallpaper saved", destPath);
    }

    public static void ClearWallpaper()
    {
        TryDelete(AppPaths.LockWallpaperPath);
        TryDelete(AppPaths.LockWallpaperPngPath);
        // TryDelete swallows errors, so this check is what turns a failed delete into an
        // exception.
        if (File.Exists(AppPaths.LockWallpaperPath) || File.Exists(AppPaths.LockWallpaperPngPath))
            throw new InvalidOperationException("Could not clear wallpaper: the file could not be deleted.");
        Logger.LogInfo("LockBranding", "Wallpaper cleared", null);
    }

    /// <summary>
    /// The checks run from cheap to costly (existence, size, extension, then a full decode), and
    /// each failure throws InvalidOperationException with a message meant for the user.
    /// </summary>
    private static void ValidateImageFile(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new InvalidOperationException("Image file not found.");
        var info = new FileInfo(sourcePath);
        if (info.Length > MaxBytes)
            throw new InvalidOperationException("Image is too large (max 15 MB).");
        var ext = info.Extension.ToLowerInvariant();
        if (ext is not (".png" or ".jpg" or ".jpeg" or ".bmp"))
            throw new InvalidOperationException("Use PNG or JPG images.");
        // The decoded copy is only a probe and is disposed at once; a null result means
        // LoadImageUnlocked could not read or decode the file.
        using var img = LoadImageUnlocked(sourcePath);
        if (img is null)
            throw new InvalidOperationException("Could not read image file.");
    }

    /// <summary>
    /// Deletes the file if it exists and ignores any failure, so callers must check whether the
    /// file is still there themselves.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }
}
