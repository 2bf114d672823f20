/*
 * Loads the API URL and launcher version from the first readable JSON file, checking the
 * application folder before the per-user app data folder. When neither yields a config, defaults
 * are written to the user folder and returned; the application-folder file is only ever read.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BrimeVo.Services;

public sealed class AppConfig
{
    public string ApiUrl { get; set; } = "https://www.launcher.example/patch_v3/api";
    public string LauncherVersion { get; set; } = "2.2";
}

public static class AppConfigService
{
    static string AppConfigPath => Path.Combine(AppContext.BaseDirectory, "launcher_config.json");
    static string UserDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "U-CREW", "Launcher");
    static string UserConfigPath => Path.Combine(UserDir, "launcher_config.json");

    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(AppConfigPath))
            {
                var cfg = ReadConfig(AppConfigPath);
                // A null result means the file could not be read or parsed, so the next source is
                // tried.
                if (cfg != null) return cfg;
            }

            if (File.Exists(UserConfigPath))
            {
                var cfg = ReadConfig(UserConfigPath);
                if (cfg != null) return cfg;
            }

            var created = new AppConfig();
            Save(created);
            return created;
        }
        catch
        {
            // Returns defaults without saving them.
            return new AppConfig();
        }
    }

    /// <summary>
    /// Errors are swallowed, so a failed save leaves Load writing defaults again next time.
    /// </summary>
    public static void Save(AppConfig config)
    {
        try
        {
            Directory.CreateDirectory(UserDir);
            var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(UserConfigPath, json);
        }
        catch
        {
        }
    }

    static AppConfig? ReadConfig(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            // A literal JSON null yields defaults rather than failing.
            var cfg = JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
            // A blank ApiUrl is reset and a trailing slash removed, so callers can append
            // "/endpoint" safely.
            if (string.IsNullOrWhiteSpace(cfg.ApiUrl)) cfg.ApiUrl = "https://www.launcher.example/patch_v3/api";
            cfg.ApiUrl = cfg.ApiUrl.TrimEnd('/');
            return cfg;
        }
        catch
        {
            return null;
        }
    }
}
