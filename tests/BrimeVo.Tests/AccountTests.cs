/*
 * Covers account-side services. Settings round-trip under a redirected config home, and a
 * launcher_config.json beside the executable retargets ApiClient. Legacy migration is checked for
 * its request form and for how failures map to error replies. DeviceIdentity hashing is tested,
 * along with its single read and error passing. ErrorLogReader is checked for ordering and for
 * reporting a missing folder.
 */
using BrimeVo.Services;
using Xunit;

namespace BrimeVo.Tests;

public class AccountTests
{
    [Fact]
    public void Settings_save_load_with_case_blind_game_paths_and_clear()
    {
        using var folder = new TempFolder();
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // .NET on Unix takes the application-data folder from XDG_CONFIG_HOME, which points the
        // settings file at the temp folder. The finally block restores the old value so other
        // tests see the original.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder.Path);
        try
        {
            var settings = new LauncherSettings { Email = "oyuncu@example.com", Token = "t1", RememberMe = true };
            settings.GamePaths["ACS"] = "/oyunlar/acs";
            AppSettingsService.Save(settings);

            var loaded = AppSettingsService.Load();
            Assert.Equal(("oyuncu@example.com", "t1", true), (loaded.Email, loaded.Token, loaded.RememberMe));
            // The key is saved as "ACS" and read back as "acs", so the loaded GamePaths dictionary
            // compares keys without regard to case.
            Assert.Equal("/oyunlar/acs", loaded.GamePaths["acs"]);

            AppSettingsService.Clear();
            // After Clear, Load still succeeds and gives an empty token rather than failing.
            Assert.Equal("", AppSettingsService.Load().Token);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous); }
    }

    [Fact]
    public async Task Config_beside_the_exe_points_the_api_at_its_url()
    {
        using var server = new TestServer(_ => TestServer.Text(200, "{\"status\":\"ok\",\"message\":\"gönderildi\"}"));
        // The file goes into AppContext.BaseDirectory, beside the test assembly, and is deleted in
        // finally so no later test loads it.
        var configPath = Path.Combine(AppContext.BaseDirectory, "launcher_config.json");
        File.WriteAllText(configPath, "{\"ApiUrl\":\"" + server.Url + "patch_v3/api/\"}");
        try
        {
            var config = AppConfigService.Load();
            // The configured URL's trailing slash is dropped.
            Assert.Equal(server.Url + "patch_v3/api", config.ApiUrl);

            // As MainWindow joins them.
            var api = new ApiClient { BaseUrl = config.ApiUrl };
            var reply = await api.LegacySendCodeAsync("eski@example.com");

            Assert.Equal(("ok", "gönderildi"), (reply.Status, reply.Message));
            // The request path is the base path plus "/legacy_send_code.php". The body is
            // form-encoded, with "@" escaped as %40.
            Assert.Equal(("/patch_v3/api/legacy_send_code.php", "email=eski%40example.com"), (server.Requests[0].Path, server.Requests[0].Body));
        }
        finally { File.Delete(configPath); }
    }

    [Fact]
    public async Task Legacy_migration_sends_its_fields_and_turns_server_faults_into_friendly_errors()
    {
        // The handler lambda captures the reply variable, so each later reassignment changes what
        // the next request gets.
        var reply = TestServer.Text(500, "Fatal error in migrate.php");
        using var server = new TestServer(_ => reply);
        // This base URL ends in "/", yet the recorded path is "/legacy_migrate.php", so no double
        // slash is produced.
        var api = new ApiClient { BaseUrl = server.Url };

        var failed = await api.LegacyMigrateAsync("eski@example.com", "123456", "Yeni.1", "Yeni.1");
        Assert.Equal("error", failed.Status);
        // An HTTP 500 comes back as an "error" reply with a friendly message instead of an
        // exception.
        Assert.StartsWith("Sunucuda geçici bir sorun oluştu.", failed.Message);
        Assert.Equal("/legacy_migrate.php", server.Requests[0].Path);
        // The fields are sent in the order email, code, password, password_again.
        Assert.Equal("email=eski%40example.com&code=123456&password=Yeni.1&password_again=Yeni.1", server.Requests[0].Body);

        reply = TestServer.Text(200, "<html>bakım</html>");
        var garbled = await api.LegacyMigrateAsync("eski@example.com", "123456", "Yeni.1", "Yeni.1");
        Assert.Equal("error", garbled.Status);
        // A 200 reply whose body is not JSON is also turned into an "error" reply.
        Assert.StartsWith("Sunucudan beklenmeyen bir yanıt alındı.", garbled.Message);

        reply = TestServer.Text(200, "{\"token\":\"abc\",\"user\":{\"email\":\"yeni@example.com\"}}");
        var migrated = await api.LegacyMigrateAsync("eski@example.com", "123456", "Yeni.1", "Yeni.1");
        // This body carries no status key, yet the reply reads "ok" with its token and user email.
        Assert.Equal(("ok", "abc", "yeni@example.com"), (migrated.Status, migrated.Token, migrated.User?.Email));
    }

    [Fact]
    public void Device_identity_is_read_once_and_a_read_error_reaches_the_caller()
    {
        var reads = 0;
        var identity = new DeviceIdentity(() => { reads++; return ["guid", "uuid"]; }, () => "PC-1");

        // Current is the lowercase hex SHA-256 of the parts joined with "|".
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("guid|uuid"u8.ToArray())).ToLowerInvariant(), identity.Current);
        Assert.Equal(identity.Current, identity.Current);
        // The parts are read once, even though Current is accessed three times.
        Assert.Equal(1, reads);
        Assert.NotEqual(identity.Current, identity.Legacy);

        var broken = new DeviceIdentity(() => throw new InvalidOperationException("WMI yok"), () => "PC-1");
        // The reader's exception reaches the caller with its original message.
        Assert.Equal("WMI yok", Assert.Throws<InvalidOperationException>(() => broken.Current).Message);
    }

    [Fact]
    public void Error_logs_are_listed_newest_first_and_a_missing_folder_is_reported()
    {
        using var folder = new TempFolder();
        var older = Path.Combine(folder.Path, "mivalio_api_error.txt");
        var newer = Path.Combine(folder.Path, "mivalio_connection_diagnostics.txt");
        File.WriteAllText(older, "HTTP: 500");
        File.WriteAllText(newer, "Tanılama");
        File.WriteAllText(Path.Combine(folder.Path, "other.txt"), "başka");
        // Fixed write times make the expected order independent of when the files were written.
        File.SetLastWriteTime(older, new DateTime(2026, 12, 1, 10, 0, 0));
        File.SetLastWriteTime(newer, new DateTime(2026, 12, 2, 11, 30, 0));

        var (entries, limited) = ErrorLogReader.Read(folder.Path);

        Assert.False(limited);
        // other.txt is left out by the file pattern. The label's local-time format matches the
        // local times passed to SetLastWriteTime.
        Assert.Equal(["mivalio_connection_diagnostics.txt · 02.12.2026 11:30:00", "mivalio_api_error.txt · 01.12.2026 10:00:00"], entries.Select(e => e.Label));
        Assert.Equal(["Tanılama", "HTTP: 500"], entries.Select(e => e.Detail));

        var (none, failed) = ErrorLogReader.Read(Path.Combine(folder.Path, "missing"));
        Assert.Empty(none);
        // A folder that does not exist gives an empty list with Limited set.
        Assert.True(failed);
    }
}
