/*
 * Reply types mapped from the API's JSON with System.Text.Json, each property bound to a
 * snake_case key. ApiResponse is a generic envelope: status, message, code, token and user sit
 * beside a payload typed by T, and the game list has its own key. Download and purchase replies
 * each map two keys that can carry the target URL.
 */
using System.Text.Json.Serialization;

namespace BrimeVo.Models;

/// <summary>
/// The envelope of every API reply. Game lists come in Games or in Data.
/// </summary>
public sealed class ApiResponse<T>
{
    /// <summary>
    /// String members start as "", so a key the server leaves out reads as empty text, not null.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("token")] public string Token { get; set; } = "";
    [JsonPropertyName("user")] public ApiUser? User { get; set; }
    /// <summary>
    /// Stays null when "data" is absent or JSON null.
    /// </summary>
    [JsonPropertyName("data")] public T? Data { get; set; }
    [JsonPropertyName("games")] public List<GameInfo>? Games { get; set; }
}

public sealed class ApiUser
{
    [JsonPropertyName("email")] public string Email { get; set; } = "";
}

public sealed class DownloadResponse
{
    [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

public sealed class PurchaseResponse
{
    [JsonPropertyName("purchase_url")] public string PurchaseUrl { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("purchase_token")] public string PurchaseToken { get; set; } = "";
    /// <summary>
    /// False when the key is missing, the same as an explicit false.
    /// </summary>
    [JsonPropertyName("already_licensed")] public bool AlreadyLicensed { get; set; }
}
