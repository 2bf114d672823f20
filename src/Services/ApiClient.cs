/*
 * Sends the launcher's form and query requests to a remote JSON API and turns every outcome into
 * an ApiResponse<T> carrying a Status and a Message. Public endpoint methods build form
 * dictionaries, sometimes enriched with device identity and hardware data, and pass them through
 * PostFormAsync or GetAsync into SendHttpClientAsync. That method serializes all calls through one
 * static lock, retries network failures with growing delays and hands the body to Parse. Failure
 * paths log to one file in the temp folder and append its path to the user message. Token is
 * instance state, read each time a request is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using BrimeVo.Models;

namespace BrimeVo.Services;

public sealed class ApiClient
{
    /// <summary>
    /// Used only by Url for relative endpoints; absolute endpoint strings bypass it entirely.
    /// </summary>
    public string BaseUrl { get; set; } = "https://launcher.example/patch_v3/api/";
    /// <summary>
    /// When empty or whitespace, no Authorization header is sent; several endpoint methods also
    /// copy it into a "token" form field.
    /// </summary>
    public string Token { get; set; } = "";

    /// <summary>
    /// Static, so at most one request is in flight across all ApiClient instances; retries and
    /// their delays run while it is held, so later callers wait behind them.
    /// </summary>
    private static readonly SemaphoreSlim ApiLock = new(1, 1);
    /// <summary>
    /// Case-insensitive matching lets lowercase JSON keys fill the model's properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// One handler shared by every instance, so its connection pool, proxy and protocol settings
    /// apply to all requests.
    /// </summary>
    private static readonly SocketsHttpHandler Handler = new()
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 5,
        MaxConnectionsPerServer = 2,
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        ConnectTimeout = TimeSpan.FromSeconds(20),
        UseProxy = true,
        SslOptions = new System.Net.Security.SslClientAuthenticationOptions
        {
            EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
        }
    };

    /// <summary>
    /// Shared client that reuses the handler's pool; its 45 s timeout equals the per-attempt token
    /// in SendHttpClientAsync, and HTTP/1.1 is required exactly, so requests never negotiate a
    /// newer version.
    /// </summary>
    private static readonly HttpClient Client = new(Handler)
    {
        Timeout = TimeSpan.FromSeconds(45),
        DefaultRequestVersion = HttpVersion.Version11,
        DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact,
    };

    /// <summary>
    /// Total tries including the first, not extra retries.
    /// </summary>
    private const int MaxAttempts = 5;
    /// <summary>
    /// WriteLog replaces this file while AppendLog adds to it, so an unexpected-error or
    /// parse-error entry wipes the earlier request history.
    /// </summary>
    private static string LogPath => Path.Combine(Path.GetTempPath(), "mivalio_api_error.txt");

    public ApiClient()
    {
        // Lets construction succeed even if the platform rejects these process-wide settings.
        try
        {
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.DefaultConnectionLimit = 8;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
        }
        catch { }
    }

    /// <summary>
    /// An absolute endpoint is returned unchanged; otherwise exactly one slash joins base and
    /// endpoint, e.g. base ".../api/" with "/login.php" gives ".../api/login.php".
    /// </summary>
    private string Url(string endpoint)
    {
        if (Uri.TryCreate(endpoint, UriKind.Absolute, out var abs))
            return abs.ToString();

        return BaseUrl.TrimEnd('/') + "/" + endpoint.TrimStart('/');
    }

    private static void WriteLog(string text)
    {
        // Swallowing file errors keeps logging from ever failing a request.
        try { File.WriteAllText(LogPath, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + Environment.NewLine + text, Encoding.UTF8); }
        catch { }
    }

    private static void AppendLog(string text)
    {
        // Entries are separated by a dashed line and stamped with the local time.
        try { File.AppendAllText(LogPath, Environment.NewLine + Environment.NewLine + "-----" + Environment.NewLine + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + Environment.NewLine + text, Encoding.UTF8); }
        catch { }
    }

    /// <summary>
    /// Null or empty gives ""; longer text is cut to its first 4000 characters.
    /// </summary>
    private static string SafeRaw(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        return raw.Length <= 4000 ? raw : raw[..4000];
    }

    /// <summary>
    /// Maps a status code or raw error text to a fixed Turkish message, checked in order, so a
    /// matching code wins over the text; 500 is also recognized from the text alone. Unmatched text
    /// of at most 300 characters is returned trimmed, longer text becomes a generic message.
    /// Example: null code with "The operation has timed out" hits the timeout branch; code 401
    /// gives the sign-in message whatever the text.
    /// </summary>
    private static string UserFriendlyError(string message, HttpStatusCode? code = null)
    {
        var text = (message ?? "").Trim();
        var low = text.ToLowerInvariant();

        if (code == HttpStatusCode.InternalServerError || low.Contains("http: 500") || low.Contains("internal server"))
            return "Sunucuda geçici bir sorun oluştu. Lütfen birkaç dakika sonra tekrar deneyin.";

        if (code == HttpStatusCode.BadGateway || code == HttpStatusCode.GatewayTimeout)
            return "Sunucu şu anda yoğun veya geçici olarak cevap vermiyor. Lütfen biraz sonra tekrar deneyin.";

        if (code == HttpStatusCode.Unauthorized)
            return "Oturum süreniz dolmuş olabilir. Lütfen tekrar giriş yapın.";

        if (code == HttpStatusCode.Forbidden)
            return "Bu işlem için yetkiniz yok veya bağlantının süresi dolmuş.";

        if (code == HttpStatusCode.NotFound)
            return "İstenen işlem sunucuda bulunamadı. Lütfen uygulamayı güncelleyin.";

        // Reached with empty text and a code not handled above.
        if (string.IsNullOrWhiteSpace(text))
            return "Sunucudan geçersiz yanıt alındı. Lütfen birkaç dakika sonra tekrar deneyin.";

        // Parser and stack-trace wording is never shown to the user.
        if (low.Contains("json") || low.Contains("linenumber") || low.Contains("byteposition") ||
            low.Contains("stack trace") || low.Contains("jsonexception") || low.Contains("jsonreaderexception") ||
            low.Contains("the input does not contain any json tokens"))
            return "Sunucudan beklenmeyen bir yanıt alındı. Lütfen birkaç dakika sonra tekrar deneyin.";

        if (low.Contains("timeout") || low.Contains("taskcanceled") || low.Contains("timed out"))
            return "Sunucuya ulaşılamadı. İnternet bağlantınızı kontrol edip tekrar deneyin.";

        if (low.Contains("ssl") || low.Contains("tls") || low.Contains("handshake"))
            return "Güvenli bağlantı kurulamadı. Lütfen internet bağlantınızı kontrol edip tekrar deneyin.";

        if (low.Contains("10054") || low.Contains("12031") || low.Contains("reset") || low.Contains("zorla kapatıldı"))
            return "Sunucu bağlantısı beklenmedik şekilde kesildi. Lütfen tekrar deneyin.";

        if (text.Length <= 300) return text;
        return "İşlem şu anda tamamlanamıyor. Lütfen birkaç dakika sonra tekrar deneyin.";
    }

    /// <summary>
    /// Decides which exceptions are retried: the four listed types, or any exception whose full
    /// ToString, including inner exceptions and stack, contains one of the listed codes or words in
    /// any letter case. A TaskCanceledException from the per-attempt timeout therefore counts as
    /// retryable.
    /// </summary>
    private static bool IsNetworkError(Exception ex)
    {
        var text = ex.ToString();
        return ex is IOException ||
               ex is HttpRequestException ||
               ex is WebException ||
               ex is TaskCanceledException ||
               text.Contains("10054", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("12029", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("12030", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("12031", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("12038", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("12175", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("forcibly closed", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("zorla kapatıldı", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("reset", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("TLS", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("handshake", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An empty body, a JSON error or a literal JSON null each yield an error response with the log
    /// path appended; a non-2xx status alone does not, since the body's own Status is kept.
    /// </summary>
    private ApiResponse<T> Parse<T>(string raw, HttpStatusCode code)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            WriteLog("API boş cevap" + Environment.NewLine + "HTTP: " + (int)code);
            return new ApiResponse<T>
            {
                Status = "error",
                Message = UserFriendlyError("", code) + Environment.NewLine + "Log: " + LogPath
            };
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<ApiResponse<T>>(raw, JsonOptions);
            if (parsed != null)
            {
                // A missing status counts as "ok" only on a 2xx code; on other codes it stays
                // empty.
                if (string.IsNullOrWhiteSpace(parsed.Status) && (int)code >= 200 && (int)code < 300)
                    parsed.Status = "ok";

                // Points a file path mentioned in server messages at this client's own log file.
                if (!string.IsNullOrWhiteSpace(parsed.Message))
                    parsed.Message = parsed.Message.Replace(@"%TEMP%\ucrew_api_error.txt", LogPath);

                return parsed;
            }
        }
        catch (Exception ex)
        {
            WriteLog("JSON parse hata" + Environment.NewLine + "HTTP: " + (int)code + Environment.NewLine + ex + Environment.NewLine + "RAW ilk 4000 karakter:" + Environment.NewLine + SafeRaw(raw));
            return new ApiResponse<T>
            {
                Status = "error",
                Message = UserFriendlyError(ex.Message, code) + Environment.NewLine + "Log: " + LogPath
            };
        }

        // Reached only when the body deserializes to null.
        return new ApiResponse<T>
        {
            Status = "error",
            Message = UserFriendlyError(raw, code) + Environment.NewLine + "Log: " + LogPath
        };
    }

    /// <summary>
    /// A null formData sends a GET, otherwise a POST with form-encoded content. Any HTTP response,
    /// success or error, returns at once; only exceptions accepted by IsNetworkError are retried.
    /// </summary>
    private async Task<ApiResponse<T>> SendHttpClientAsync<T>(string endpoint, Dictionary<string, string> formData, string logKind)
    {
        var finalUrl = Url(endpoint);
        Exception? lastException = null;

        await ApiLock.WaitAsync().ConfigureAwait(false);
        try
        {
            for (var attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // Rebuilt on every attempt because one HttpRequestMessage cannot be sent twice.
                using var request = new HttpRequestMessage(formData == null ? HttpMethod.Get : HttpMethod.Post, finalUrl);
                request.Version = HttpVersion.Version11;
                request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
                request.Headers.TryAddWithoutValidation("Accept", "application/json, text/plain, */*");
                request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
                request.Headers.TryAddWithoutValidation("Pragma", "no-cache");
                request.Headers.TryAddWithoutValidation("User-Agent", "MIVALIOLauncher/3.1 HttpClient");
                // Asks the server to close the connection after each response.
                request.Headers.TryAddWithoutValidation("Connection", "close");

                if (!string.IsNullOrWhiteSpace(Token))
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);

                if (formData != null)
                    request.Content = new FormUrlEncodedContent(formData);

                try
                {
                    // Per-attempt limit; expiry raises TaskCanceledException, which is retried.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                    using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
                    var raw = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

                    // Logged for every completed response, including error statuses.
                    AppendLog("HTTPCLIENT başarılı" + Environment.NewLine + "URL: " + finalUrl + Environment.NewLine + "Deneme: " + attempt + "/" + MaxAttempts + Environment.NewLine + "Tür: " + logKind + Environment.NewLine + "HTTP: " + (int)response.StatusCode + " " + response.ReasonPhrase);

                    // The body is logged for error statuses but still parsed, since servers may
                    // put a JSON message in it.
                    if (!response.IsSuccessStatusCode)
                    {
                        AppendLog("HTTPCLIENT sunucu hata" + Environment.NewLine + "URL: " + finalUrl + Environment.NewLine + "HTTP: " + (int)response.StatusCode + " " + response.ReasonPhrase + Environment.NewLine + "RAW ilk 4000 karakter:" + Environment.NewLine + SafeRaw(raw));
                    }

                    return Parse<T>(raw, response.StatusCode);
                }
                catch (Exception ex) when (IsNetworkError(ex))
                {
                    lastException = ex;
                    AppendLog("HTTPCLIENT bağlantı hata" + Environment.NewLine + "URL: " + finalUrl + Environment.NewLine + "Deneme: " + attempt + "/" + MaxAttempts + Environment.NewLine + "Runtime: " + Environment.Version + Environment.NewLine + "OS: " + Environment.OSVersion + Environment.NewLine + ex);
                    // No delay after the last attempt, so the loop ends straight away.
                    if (attempt < MaxAttempts)
                    {
                        // Waits of 1.5, 3, 5 and 8 s follow attempts 1 to 4, so a fully failing
                        // call waits 17.5 s plus up to five 45 s attempts.
                        var delayMs = attempt switch
                        {
                            1 => 1500,
                            2 => 3000,
                            3 => 5000,
                            _ => 8000
                        };
                        await Task.Delay(delayMs).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception stops retrying immediately.
                    lastException = ex;
                    WriteLog("HTTPCLIENT beklenmeyen hata" + Environment.NewLine + "URL: " + finalUrl + Environment.NewLine + "Deneme: " + attempt + "/" + MaxAttempts + Environment.NewLine + ex);
                    return new ApiResponse<T>
                    {
                        Status = "error",
                        Message = UserFriendlyError(ex.Message) + Environment.NewLine + "Log: " + LogPath
                    };
                }
            }
        }
        finally
        {
            // Released in finally so a thrown exception cannot block every later call.
            ApiLock.Release();
        }

        // Reached only after all five attempts failed with network errors.
        return new ApiResponse<T>
        {
            Status = "error",
            Message = UserFriendlyError(lastException?.Message ?? "Sunucuya bağlantı kurulamadı.") + Environment.NewLine + "Log: " + LogPath
        };
    }

    private async Task<ApiResponse<T>> PostFormAsync<T>(string endpoint, Dictionary<string, string> formData)
    {
        return await SendHttpClientAsync<T>(endpoint, formData, "FORM").ConfigureAwait(false);
    }

    /// <summary>
    /// Query pairs are escaped and joined with "&amp;", starting with "&amp;" if the endpoint
    /// already has "?"; null values become empty, e.g. "list.php" with {"a":"x y"} gives
    /// "list.php?a=x%20y".
    /// </summary>
    private async Task<ApiResponse<T>> GetAsync<T>(string endpoint, Dictionary<string, string>? query = null)
    {
        var finalEndpoint = endpoint;
        if (query != null && query.Count > 0)
        {
            finalEndpoint += (finalEndpoint.Contains("?") ? "&" : "?") + string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
        }
        return await SendHttpClientAsync<T>(finalEndpoint, null, "GET").ConfigureAwait(false);
    }

    /// <summary>
    /// Mutates and returns the caller's dictionary, overwriting these keys; "hwid" and
    /// "device_hash" get the same value.
    /// </summary>
    private static Dictionary<string, string> WithDeviceIdentity(Dictionary<string, string> fields)
    {
        var hwid = Security.GetHwid();
        fields["hwid"] = hwid;
        fields["device_hash"] = hwid;
        fields["legacy_hwid"] = Security.GetLegacyHwid();
        return fields;
    }

    /// <summary>
    /// Identity lookup runs on the thread pool; "hardware_info" is added only when the inventory
    /// returns text.
    /// </summary>
    private static async Task<Dictionary<string, string>> WithHardwareAsync(Dictionary<string, string> fields)
    {
        await Task.Run(() => WithDeviceIdentity(fields)).ConfigureAwait(false);

        var hardware = await HardwareInventory.GetAsync().ConfigureAwait(false);
        if (!string.IsNullOrEmpty(hardware)) fields["hardware_info"] = hardware;

        return fields;
    }



    /// <summary>
    /// This method and LoginAsync send hardware data as well; the other endpoints send identity
    /// fields at most.
    /// </summary>
    public async Task<ApiResponse<object>> ValidateSessionAsync()
    {
        var form = await WithHardwareAsync(new Dictionary<string, string>
        {
            ["token"] = Token
        }).ConfigureAwait(false);
        return await PostFormAsync<object>("https://api.launcher.example/api/validate_session.php", form).ConfigureAwait(false);
    }

    public async Task<ApiResponse<object>> LoginAsync(string email, string password)
    {
        var form = await WithHardwareAsync(new Dictionary<string, string>
        {
            ["email"] = email,
            ["password"] = password
        }).ConfigureAwait(false);
        return await PostFormAsync<object>("https://api.launcher.example/api/login.php", form).ConfigureAwait(false);
    }

    /// <summary>
    /// Url returns an absolute address, which SendHttpClientAsync passes through Url again
    /// unchanged.
    /// </summary>
    public Task<ApiResponse<object>> RegisterAsync(string email, string password) =>
        PostFormAsync<object>(Url("register.php"), WithDeviceIdentity(new() {
            ["email"] = email,
            ["password"] = password
        }));

    /// <summary>
    /// The email is trimmed, and no device fields are sent.
    /// </summary>
    public Task<ApiResponse<object>> ForgotPasswordAsync(string email) =>
        PostFormAsync<object>("https://api.launcher.example/api/forgot_password.php", new() {
            ["email"] = email.Trim()
        });

    public Task<ApiResponse<object>> LegacySendCodeAsync(string email) =>
        PostFormAsync<object>(Url("legacy_send_code.php"), new() {
            ["email"] = email
        });

    public Task<ApiResponse<object>> LegacyMigrateAsync(string email, string code, string password, string passwordAgain) =>
        PostFormAsync<object>(Url("legacy_migrate.php"), new() {
            ["email"] = email,
            ["code"] = code,
            ["password"] = password,
            ["password_again"] = passwordAgain
        });

    /// <summary>
    /// The response payload deserializes into the list of games.
    /// </summary>
    public Task<ApiResponse<List<GameInfo>>> MyGamesAsync() =>
        PostFormAsync<List<GameInfo>>("https://api.launcher.example/api/my_games.php", WithDeviceIdentity(new() { ["token"] = Token }));

    public Task<ApiResponse<DownloadResponse>> RequestDownloadAsync(string slug)
    {
        var form = new Dictionary<string, string> { ["token"] = Token, ["slug"] = slug };
        return PostFormAsync<DownloadResponse>("https://api.launcher.example/api/request_download.php", WithDeviceIdentity(form));
    }

    public Task<ApiResponse<PurchaseResponse>> RequestPurchaseAsync(string slug)
    {
        var form = new Dictionary<string, string> { ["token"] = Token, ["slug"] = slug };
        return PostFormAsync<PurchaseResponse>("https://api.launcher.example/api/request_purchase.php", WithDeviceIdentity(form));
    }
}
