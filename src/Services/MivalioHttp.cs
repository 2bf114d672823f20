using System.Net.Http;
using System.Security.Authentication;

namespace BrimeVo.Services;

public static class MivalioHttp
{
    public static HttpClient Create(int seconds) => new() { Timeout = TimeSpan.FromSeconds(seconds) };

    /// <summary>
    /// True when the exception or one of its inner exceptions is a TLS/SSL failure.
    /// </summary>
    public static bool IsSslError(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is AuthenticationException || e is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError })
                return true;
        return false;
    }

    /// <summary>
    /// The http:// form of an https:// URL; any other URL gives null.
    /// </summary>
    public static string? HttpFallback(string url) =>
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "http://" + url["https://".Length..] : null;
}
