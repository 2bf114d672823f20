/*
 * Runs DownloadService end to end against TestServer. The tests cover streaming with progress, zip
 * extraction and silent or normal installer runs followed by cache cleanup. They also cover
 * InstallerCleanup's root check, the game-folder checks and Steam library scan in
 * GamePathScannerService, and SecurePatchService's ticket, digest and decryption path. The
 * installers are shell scripts marked executable, so these runs need a Unix host.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrimeVo.Services;
using Xunit;

namespace BrimeVo.Tests;

public class InstallTests
{
    /// <summary>
    /// Report adds to the list on the calling thread, unlike Progress&lt;T&gt;, which posts to a
    /// synchronization context. Every report is therefore present once the await returns.
    /// </summary>
    private sealed class Recorder<T> : IProgress<T>
    {
        public List<T> Reports { get; } = new();
        public void Report(T value) => Reports.Add(value);
    }

    /// <summary>
    /// Owner read, write and execute permissions, used both as zip entry attributes and with
    /// SetUnixFileMode.
    /// </summary>
    private const UnixFileMode Executable = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    /// <summary>
    /// A fresh slug gives each test its own cache folder under MIVALIOLauncher.
    /// </summary>
    private static string Slug() => "test-" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task Download_streams_the_file_into_the_cache_with_progress_and_an_http_error_throws()
    {
        var payload = RandomNumberGenerator.GetBytes(300_000);
        // The handler matches the still-encoded path with %20, and every other path gets a 404.
        using var server = new TestServer(path => path == "/files/yama%20kur.exe" ? (200, payload) : TestServer.Text(404, "yok"));
        var slug = Slug();
        var progress = new Recorder<TransferStatus>();

        // The query string is ignored when naming the file, and %20 is decoded to a space.
        var file = await new DownloadService().DownloadInstallerAsync(server.Url + "files/yama%20kur.exe?v=2", slug, null, progress);
        try
        {
            Assert.Equal(Path.Combine(Path.GetTempPath(), "MIVALIOLauncher", slug, "yama kur.exe"), file);
            Assert.Equal(payload, File.ReadAllBytes(file));
            Assert.Equal(100, progress.Reports[^1].Percent);
            // 300000 bytes / 1048576 is about 0.286, shown as "0.3 MB".
            Assert.Equal("0.3 MB / 0.3 MB", progress.Reports[^1].Display);
            // Percentages only rise, since a repeated percent is not reported.
            Assert.Equal(progress.Reports.Select(r => r.Percent).Order(), progress.Reports.Select(r => r.Percent));

            // The 404 makes EnsureSuccessStatusCode throw. The explicit "x.exe" skips naming from
            // the URL.
            await Assert.ThrowsAsync<HttpRequestException>(() => new DownloadService().DownloadInstallerAsync(server.Url + "files/none.exe", slug, "x.exe", null));
        }
        finally { Directory.Delete(Path.GetDirectoryName(file)!, true); }
    }

    [Fact]
    public async Task Zipped_installer_runs_silently_into_the_game_folder_and_the_download_is_cleaned_up()
    {
        using var folder = new TempFolder();
        var argsFile = Path.Combine(folder.Path, "args.txt");
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            var entry = archive.CreateEntry("kurulum/setup.exe");
            // Unix mode bits sit in the high 16 bits of the external attributes, so the extracted
            // script stays executable.
            entry.ExternalAttributes = (int)Executable << 16;
            using var writer = new StreamWriter(entry.Open());
            // The script writes the arguments it received to args.txt.
            writer.Write("#!/bin/sh\necho \"$@\" > '" + argsFile + "'\n");
        }
        using var server = new TestServer(_ => (200, zip.ToArray()));
        var service = new DownloadService();
        var slug = Slug();
        var gameDir = Path.Combine(folder.Path, "Oyun Klasörü");

        var installer = await service.DownloadInstallerAsync(server.Url + "yama.zip", slug, null, null);
        var cache = Path.Combine(Path.GetTempPath(), "MIVALIOLauncher", slug);
        // "yama.zip" is extracted to "yama_extracted", and the nested exe is found by a recursive
        // search.
        Assert.Equal(Path.Combine(cache, "yama_extracted", "kurulum", "setup.exe"), installer);

        service.RunInstallerSilent(installer, gameDir);

        // The quoted /DIR value arrives without its quotes, with the space in the folder name
        // intact.
        Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /DIR=" + gameDir, File.ReadAllText(argsFile).Trim());
        // The installer maps back to its zip, so cleanup removes the whole slug folder.
        Assert.False(Directory.Exists(cache));
    }

    [Fact]
    public async Task Failing_silent_install_throws_and_keeps_the_installer_for_the_normal_run()
    {
        using var server = new TestServer(_ => TestServer.Text(200, "#!/bin/sh\nexit 3\n"));
        var service = new DownloadService();
        var file = await service.DownloadInstallerAsync(server.Url + "setup.exe", Slug(), null, null);
        // The served script is downloaded without an execute bit, so it is set here.
        File.SetUnixFileMode(file, Executable);

        // The exception message carries exit code 3.
        Assert.Contains("3", Assert.Throws<InvalidOperationException>(() => service.RunInstallerSilent(file, "/oyun")).Message);
        // Clean runs only after a zero exit code, so the file is kept.
        Assert.True(File.Exists(file));

        service.RunInstaller(file);
        // RunInstaller ignores the exit code and cleans up, which removes the folder.
        Assert.False(Directory.Exists(Path.GetDirectoryName(file)));
    }

    [Fact]
    public void Cleanup_refuses_a_path_outside_the_cache_root()
    {
        using var folder = new TempFolder();
        var outside = Path.Combine(folder.Path, "setup.exe");
        File.WriteAllText(outside, "x");

        // Both a sibling path and a ".." path that leaves the root throw IOException, and the file
        // is left in place.
        Assert.Throws<IOException>(() => InstallerCleanup.Clean(outside, Path.Combine(folder.Path, "cache")));
        Assert.Throws<IOException>(() => InstallerCleanup.Clean(Path.Combine(folder.Path, "cache", "..", "setup.exe"), Path.Combine(folder.Path, "cache")));
        Assert.True(File.Exists(outside));
    }

    [Fact]
    public void Game_folder_check_needs_every_required_file_or_else_one_of_the_listed_ones()
    {
        using var folder = new TempFolder();
        var dir = folder.Path;

        // acs and banis fail in an empty folder because their files are missing.
        Assert.False(GamePathScannerService.IsValidGameDir("acs", "", dir));
        Assert.False(GamePathScannerService.IsValidGameDir("banis", "", dir));
        // A slug with no file list passes when it has a title and the folder exists.
        Assert.True(GamePathScannerService.IsValidGameDir("bilinmeyen", "Bilinmeyen Oyun", dir));
        Assert.False(GamePathScannerService.IsValidGameDir("bilinmeyen", "", Path.Combine(dir, "yok")));

        File.WriteAllText(Path.Combine(dir, "DataPC_boot_patch_02.forge"), "");
        File.WriteAllText(Path.Combine(dir, "Banishers.exe"), "");
        Assert.True(GamePathScannerService.IsValidGameDir("acs", "", dir));
        // An empty slug with this title is still matched to Banishers' file.
        Assert.True(GamePathScannerService.IsValidGameDir("", "Banishers Ghosts of New Eden", dir));
    }

    [Fact]
    public void Scan_finds_supported_games_in_a_steam_library_and_skips_folders_without_their_files()
    {
        using var folder = new TempFolder();
        var steamApps = Path.Combine(folder.Path, "Steam", "steamapps");
        void Manifest(string id, string name, string dir)
        {
            Directory.CreateDirectory(Path.Combine(steamApps, "common", dir));
            // A minimal appmanifest ACF carrying appid, name and installdir.
            File.WriteAllText(Path.Combine(steamApps, "appmanifest_" + id + ".acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"" + id + "\"\n\t\"name\"\t\t\"" + name + "\"\n\t\"installdir\"\t\t\"" + dir + "\"\n}\n");
        }
        Manifest("1", "Banishers: Ghosts of New Eden", "Banishers");
        File.WriteAllText(Path.Combine(steamApps, "common", "Banishers", "Banishers.exe"), "");
        Manifest("2", "Alone in the Dark", "AloneInTheDark");
        Manifest("3", "Kuzey Yıldızı Remastered", "Kuzey Yildizi");

        var previous = Environment.CurrentDirectory;
        // The returned paths are made absolute with GetFullPath against this directory, which is
        // restored in finally.
        Environment.CurrentDirectory = folder.Path;
        try
        {
            // "BANIS" is keyed as "banis". alone is skipped because its folder lacks its files.
            // kuzey is found even though the manifest name adds "Remastered".
            var found = GamePathScannerService.ScanKnownGames([("BANIS", "Banishers"), ("alone", "Alone in the Dark"), ("kuzey", "Kuzey Yıldızı")]);

            Assert.Equal(["banis", "kuzey"], found.Keys.Order());
            Assert.Equal(Path.Combine(steamApps, "common", "Banishers"), Path.GetFullPath(found["banis"]));
            Assert.Equal(Path.Combine(steamApps, "common", "Kuzey Yildizi"), Path.GetFullPath(found["kuzey"]));
        }
        finally { Environment.CurrentDirectory = previous; }
    }

    [Fact]
    public async Task Secure_patch_lands_in_the_game_folder_and_a_refused_or_wrong_ticket_changes_nothing()
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("Content/tr.txt").Open()))
            writer.Write("Merhaba");
        using var aes = Aes.Create();
        // AES-CBC with the default padding. The key and IV reach the client through the ticket as
        // base64.
        var encrypted = aes.EncryptCbc(zip.ToArray(), aes.IV);
        var ticket = "";
        // The ciphertext is served only at /patch.mivalio, and every other path returns the
        // current ticket.
        using var server = new TestServer(path => path == "/patch.mivalio" ? (200, encrypted) : TestServer.Text(200, ticket));
        string Ticket(string sha) => JsonSerializer.Serialize(new
        {
            status = "ok",
            data = new { downloadUrl = server.Url + "patch.mivalio", keyBase64 = Convert.ToBase64String(aes.Key), ivBase64 = Convert.ToBase64String(aes.IV), sha256 = sha }
        });
        using var game = new TempFolder();
        var service = new SecurePatchService();

        // The digest is uppercase hex of the ciphertext, and the install accepts it.
        ticket = Ticket(Convert.ToHexString(SHA256.HashData(encrypted)));
        await service.InstallSecurePatchAsync(server.Url, "oturum", "testoyun", game.Path);

        Assert.Equal("Merhaba", File.ReadAllText(Path.Combine(game.Path, "Content", "tr.txt")));
        Assert.Equal(("/secure_patch_request.php", "Bearer oturum"), (server.Requests[0].Path, server.Requests[0].Authorization));
        // The form body starts with the slug and then the hwid.
        Assert.StartsWith("slug=testoyun&hwid=", server.Requests[0].Body);

        using var other = new TempFolder();
        ticket = Ticket(new string('0', 64));
        // A digest that does not match fails with a message starting "SHA256".
        Assert.StartsWith("SHA256", (await Assert.ThrowsAsync<Exception>(() => service.InstallSecurePatchAsync(server.Url, "oturum", "testoyun", other.Path))).Message);
        ticket = "{\"status\":\"error\",\"message\":\"Lisans bulunamadı.\"}";
        // A refused ticket throws with the server's own message.
        Assert.Equal("Lisans bulunamadı.", (await Assert.ThrowsAsync<Exception>(() => service.InstallSecurePatchAsync(server.Url, "oturum", "testoyun", other.Path))).Message);
        // Neither failure writes anything into the game folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(other.Path));
    }
}
