/*
 * Deletes a downloaded installer file and, for a zip, its sibling "_extracted" folder, refusing
 * anything outside the given cache root or reached through a reparse point. Clean normalises both
 * paths, checks containment, has CheckLinks inspect the parent chain, deletes the file, has
 * RemoveTree clear the extracted tree, then removes the emptied parent folder. Any violation
 * throws an IOException and skips the remaining steps.
 */
using System.IO;

namespace BrimeVo.Services;

internal static class InstallerCleanup
{
    internal static void Clean(string original, string cacheRoot)
    {
        // Exactly one trailing separator makes the prefix test precise: with root C:\cache, the
        // path C:\cache2\a.zip fails because it does not start with "C:\cache\".
        var root = Path.GetFullPath(cacheRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(original);
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Geçici klasör dışındaki dosya temizlenemez.");
        var parent = Path.GetDirectoryName(path)!;
        // Links are checked from the parent up to the root before anything is deleted.
        CheckLinks(parent, root);
        if (File.Exists(path))
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Bağlantı dosyası temizlenemez.");
            File.Delete(path);
        }
        // For C:\cache\x\setup.zip this removes C:\cache\x\setup_extracted, even when the zip
        // itself was already gone.
        if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            RemoveTree(Path.Combine(parent, Path.GetFileNameWithoutExtension(path) + "_extracted"));
        // The parent is removed only when it is not the cache root itself and holds no entries.
        if (!string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(parent)
            && !Directory.EnumerateFileSystemEntries(parent).Any())
            Directory.Delete(parent);
    }

    private static void CheckLinks(string path, string root)
    {
        // Climbs through Parent while the folder plus a separator still starts with root, so the
        // root is checked but its ancestors are not; folders that do not exist are skipped.
        for (var item = new DirectoryInfo(path); item != null && (item.FullName + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase); item = item.Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Bağlantılı klasör temizlenemez.");
    }

    /// <summary>
    /// Depth-first delete that stops at the first link it meets; entries deleted before that point
    /// stay deleted.
    /// </summary>
    private static void RemoveTree(string path)
    {
        if (!Directory.Exists(path)) return;
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Bağlantılı klasör temizlenemez.");
        foreach (var item in Directory.EnumerateFileSystemEntries(path))
        {
            var attrs = File.GetAttributes(item);
            if ((attrs & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Bağlantı temizlenemez.");
            if ((attrs & FileAttributes.Directory) != 0)
                RemoveTree(item);
            else
                File.Delete(item);
        }
        Directory.Delete(path);
    }
}
