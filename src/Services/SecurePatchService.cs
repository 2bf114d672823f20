/*
 * Installs a game patch. After validating inputs and the game folder, it posts the slug and a
 * hashed machine id with the bearer token, receiving a ticket with download URL, AES key, IV and
 * SHA-256. The encrypted file goes into a unique temp folder, is hash-checked, decrypted to a zip,
 * extracted and copied over the game folder. The temp folder is removed in finally whether a step
 * succeeds or throws, and progress text goes to the optional IProgress.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrimeVo.Services;

public sealed class SecurePatchService
{
    /// <summary>
    /// One client per instance serves both the ticket request and the download.
    /// </summary>
    private readonly HttpClient _http = MivalioHttp.Create(30);

    public async Task InstallSecurePatchAsync(string apiBase, string token, string slug, string gameDir, IProgress<string>? status = null)
    {
        if (string.IsNullOrWhiteSpace(apiBase)) throw new("API adresi boş.");
        if (string.IsNullOrWhiteSpace(token)) throw new("Oturum tokeni yok. Lütfen tekrar giriş yap.");
        if (string.IsNullOrWhiteSpace(slug)) throw new("Oyun kodu boş.");
        if (string.IsNullOrWhiteSpace(gameDir) || !Directory.Exists(gameDir)) throw new("Oyun klasörü bulunamadı: " + gameDir);
        // The folder must pass GamePathScannerService.IsValidGameDir before any request is sent.
        if (!GamePathScannerService.IsValidGameDir(slug, slug, gameDir)) throw new("Seçilen oyun klasörü doğrulanamadı. Yanlış klasöre kurulum engellendi.");

        status?.Report("Güvenli yama izni alınıyor...");
        using var req = new HttpRequestMessage(HttpMethod.Post, apiBase.TrimEnd('/') + "/secure_patch_request.php");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["slug"] = slug,
            ["hwid"] = GetHwid()
        });

        using var res = await _http.SendAsync(req);
        var body = await res.Content.ReadAsStringAsync();
        // Case-insensitive binding lets lowercase keys such as "status" fill the properties; a
        // body that is not JSON makes Deserialize throw before the check below.
        var json = JsonSerializer.Deserialize<PatchTicketResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // A missing Message deserialises as "", so the thrown text can be empty; the raw body is
        // used only when the JSON itself is null.
        if (json == null || json.Status != "ok" || json.Data == null)
            throw new(json?.Message ?? body);

        // A fresh GUID folder per run keeps concurrent installs of the same slug apart.
        var tempRoot = Path.Combine(Path.GetTempPath(), "MIVALIO_SecurePatch", slug, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);

        var encPath = Path.Combine(tempRoot, "patch.mivalio");
        var zipPath = Path.Combine(tempRoot, "patch.zip");
        var outDir = Path.Combine(tempRoot, "out");
        Directory.CreateDirectory(outDir);

        try
        {
            status?.Report("Şifreli yama indiriliyor...");
            await DownloadFileAsync(json.Data.DownloadUrl, encPath);

            status?.Report("Dosya doğrulanıyor...");
            // The hash is checked on the encrypted download, before any decryption.
            var actualSha = Sha256File(encPath);
            if (!string.Equals(actualSha, json.Data.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new("SHA256 doğrulaması başarısız. Dosya bozuk veya değiştirilmiş.");

            status?.Report("Yama açılıyor...");
            DecryptFile(encPath, zipPath, json.Data.KeyBase64, json.Data.IvBase64);

            status?.Report("Yama uygulanıyor...");
            // Extraction targets the temp folder first, so a failing zip leaves the game folder
            // untouched.
            ZipFile.ExtractToDirectory(zipPath, outDir, overwriteFiles: true);

            // Tüm dosyaları zorla üstüne yaz
            CopyDirectory(outDir, gameDir);

            // Reported before the finally block, so the temp folder is still being deleted after
            // this message.
            status?.Report("Temizlik yapılıyor...");
        }
        finally
        {
            TryDelete(tempRoot);
        }

        // Only reached when every step succeeded.
        status?.Report("Kurulum tamamlandı.");
    }

    /// <summary>
    /// On an error that MivalioHttp.IsSslError accepts, retries once from
    /// MivalioHttp.HttpFallback's URL; File.Create truncates whatever the first attempt wrote.
    /// </summary>
    private async Task DownloadFileAsync(string url, string path)
    {
        try
        {
            await using var src = await _http.GetStreamAsync(url);
            await using var dst = File.Create(path);
            await src.CopyToAsync(dst);
        }
        catch (Exception ex) when (MivalioHttp.IsSslError(ex))
        {
            await using var src = await _http.GetStreamAsync(MivalioHttp.HttpFallback(url)!);
            await using var dst = File.Create(path);
            await src.CopyToAsync(dst);
        }
    }

    private static void DecryptFile(string input, string output, string key64, string iv64)
    {
        var key = Convert.FromBase64String(key64);
        var iv = Convert.FromBase64String(iv64);

        using var aes = Aes.Create();
        // The decoded key must be 32 bytes and the IV 16, otherwise setting Key or IV throws.
        aes.KeySize = 256;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = key;
        aes.IV = iv;

        using var inFile = File.OpenRead(input);
        using var outFile = File.Create(output);
        // Declared last, so it is disposed first: the final block is flushed and PKCS7 padding
        // removed before the output file closes, which is where a wrong key usually surfaces as a
        // padding error.
        using var crypto = new CryptoStream(outFile, aes.CreateDecryptor(), CryptoStreamMode.Write);
        inFile.CopyTo(crypto);
    }

    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        // Creating directories first reproduces empty folders that have no files.
        foreach (var dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceDir, dir);
            Directory.CreateDirectory(Path.Combine(targetDir, rel));
        }

        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceDir, file);
            var targetFile = Path.Combine(targetDir, rel);

            var targetParent = Path.GetDirectoryName(targetFile);
            if (!string.IsNullOrWhiteSpace(targetParent))
                Directory.CreateDirectory(targetParent);

            File.Copy(file, targetFile, true);
        }
    }

    private static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        // Lowercase hex of 64 characters; the comparison with the ticket ignores case anyway.
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    private static string GetHwid()
    {
        // Machine name, user name and OS version joined by "|" and hashed, so the id changes
        // whenever any one of them changes; it is computed separately from Security.GetHwid.
        var raw = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.VersionString;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    private static void TryDelete(string dir)
    {
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch
        {
            // kurulum tamamlanmış olabilir, geçici dosya silinemese bile akışı bozma
        }
    }
}

/// <summary>
/// Ticket response shape; Data carries the download details only on success.
/// </summary>
public sealed class PatchTicketResponse
{
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public PatchTicketData? Data { get; set; }
}

public sealed class PatchTicketData
{
    public string DownloadUrl { get; set; } = "";
    public string KeyBase64 { get; set; } = "";
    public string IvBase64 { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
