using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace BrimeVo.Services;

/// <summary>
/// Percent is null while the length is unknown; Display is the received and total size as text.
/// </summary>
public sealed class TransferStatus
{
    public int? Percent { get; init; }
    public string Display { get; init; } = "";
}

public sealed class DownloadService
{
    /// <summary>
    /// The folder that Settings' "Geçici Dosyaları Temizle" deletes.
    /// </summary>
    internal static string CacheRoot => Path.Combine(Path.GetTempPath(), "MIVALIOLauncher");

    private readonly HttpClient _http = MivalioHttp.Create(60);
    // An installer taken from a zip maps to that zip, so cleanup removes the zip and its
    // _extracted folder.
    private readonly Dictionary<string, string> _originals = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Streams the file into the slug's cache folder, named fileName or after the URL's last
    /// segment. A zip is extracted beside it and the installer inside is returned, or "" when it
    /// holds none. HTTP errors throw.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(string url, string slug, string? fileName, IProgress<TransferStatus>? progress)
    {
        var folder = Path.Combine(CacheRoot, slug);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName ?? Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath)));

        using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long received = 0;
            int? lastPercent = null;
            var lastDisplay = "";
            int read;
            while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                received += read;
                int? percent = total > 0 ? (int)(received * 100 / total.Value) : null;
                var display = total > 0 ? Size(received) + " / " + Size(total.Value) : Size(received);
                // One report per percent, or per shown size while the length is unknown, so the
                // window is not flooded.
                if (percent.HasValue ? percent == lastPercent : display == lastDisplay) continue;
                lastPercent = percent;
                lastDisplay = display;
                progress?.Report(new TransferStatus { Percent = percent, Display = display });
            }
        }

        if (!Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase)) return path;
        var extracted = Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + "_extracted");
        ZipFile.ExtractToDirectory(path, extracted, overwriteFiles: true);
        var installer = Directory.EnumerateFiles(extracted, "*.exe", SearchOption.AllDirectories).FirstOrDefault();
        if (installer == null) return "";
        _originals[installer] = path;
        return installer;
    }

    /// <summary>
    /// Runs the Inno Setup installer silently into gameDir and waits; a non-zero exit code throws
    /// and keeps the download for the normal installer.
    /// </summary>
    public void RunInstallerSilent(string file, string gameDir)
    {
        using var process = Process.Start(new ProcessStartInfo(file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /DIR=\"" + gameDir + "\"") { UseShellExecute = true })
            ?? throw new InvalidOperationException("Kurulum başlatılamadı.");
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("Kurulum hata koduyla bitti: " + process.ExitCode);
        Clean(file);
    }

    public void RunInstaller(string file)
    {
        using var process = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true })
            ?? throw new InvalidOperationException("Kurulum başlatılamadı.");
        process.WaitForExit();
        Clean(file);
    }

    private void Clean(string file)
    {
        // The installer has already run, so a download that cannot be removed only leaves a trace.
        try { InstallerCleanup.Clean(_originals.Remove(file, out var original) ? original : file, CacheRoot); }
        catch (Exception ex) { Trace.TraceWarning("Installer cleanup failed: " + ex.Message); }
    }

    private static string Size(long bytes) => (bytes / 1048576d).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
}
