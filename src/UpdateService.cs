/*
 * Checks for a newer launcher build and installs it. Using a 15-second client, the code reads the
 * version JSON, parses it into LatestVersionInfo and compares it with the running version. If the
 * user answers Yes, DownloadService fetches the installer with no progress reporting. The
 * installer is started without waiting, and the WPF application then shuts down.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace BrimeVo.Services;

public sealed class LatestVersionInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

public static class UpdateService
{
    /// <summary>
    /// Offers a newer launcher from latest.json. On yes, its installer is downloaded and started,
    /// and the app shuts down. Errors reach the caller.
    /// </summary>
    public static async Task CheckAndOfferUpdateAsync()
    {
        using var http = MivalioHttp.Create(15);
        var latest = JsonSerializer.Deserialize<LatestVersionInfo>(await http.GetStringAsync(VersionInfo.LatestJsonUrl));
        // Returns quietly when the JSON is null, the URL is blank, the version fails to parse once
        // a leading v or V is trimmed, or the version is not strictly newer. For example, "v2.1"
        // becomes 2.1, and a running 2.1 gets no offer.
        if (latest == null || string.IsNullOrWhiteSpace(latest.Url) ||
            !Version.TryParse(latest.Version.TrimStart('v', 'V'), out var newest) || newest <= Version.Parse(VersionInfo.Version))
            return;
        if (MessageBox.Show("Yeni launcher sürümü hazır: " + latest.Version + "\nKullandığın sürüm: " + VersionInfo.Version + "\n\nŞimdi güncellemek ister misin?",
                "MIVALIO Güncelleme", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // With fileName null, the file is named from the URL's last path segment in the
        // "launcher_update" cache folder.
        var file = await new DownloadService().DownloadInstallerAsync(latest.Url, "launcher_update", null, null);
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        Application.Current.Shutdown();
    }
}
