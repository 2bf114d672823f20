/*
 * Persists the saved email, token, remember-me flag and per-game install paths as indented JSON in
 * the user's app data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrimeVo.Services;

public class LauncherSettings
{
    public string Email { get; set; } = "";
    public string Token { get; set; } = "";
    public bool RememberMe { get; set; }

    public Dictionary<string, string> GamePaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public static class AppSettingsService
{
    static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "U-CREW",
        "Launcher");

    static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>
    /// A missing or unreadable file yields empty settings instead of an exception.
    /// </summary>
    public static LauncherSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new LauncherSettings();
            var loaded = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath)) ?? new LauncherSettings();
            loaded.GamePaths ??= new Dictionary<string, string>();
            // Deserialization builds a case-sensitive dictionary, so it is copied with a
            // case-insensitive comparer; keys differing only by case make the copy throw, which
            // also ends in empty settings.
            loaded.GamePaths = new Dictionary<string, string>(loaded.GamePaths, StringComparer.OrdinalIgnoreCase);
            return loaded;
        }
        catch
        {
            return new LauncherSettings();
        }
    }

    /// <summary>
    /// Unlike Load and Clear, file errors propagate to the caller.
    /// </summary>
    public static void Save(LauncherSettings settings)
    {
        Directory.CreateDirectory(Dir);
        settings.GamePaths ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(FilePath, json);
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
}
