/*
 * One catalogue entry deserialized from snake_case JSON keys. Most strings default to "", so a
 * missing key reads as empty. DisplayVersion, PatchAddedAt and CreatedAt are nullable, so only for
 * those can an absent value be told apart from an empty one.
 */
using System.Text.Json.Serialization;

namespace BrimeVo.Models;

/// <summary>
/// One patch in the catalogue, as my_games.php sends it.
/// </summary>
public sealed class GameInfo
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("slug")] public string Slug { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("short_name")] public string ShortName { get; set; } = "";
    [JsonPropertyName("licensed")] public bool Licensed { get; set; }
    [JsonPropertyName("is_emulator")] public bool IsEmulator { get; set; }
    /// <summary>
    /// Versions stay strings. CatalogTests show "v1.2" followed by "1.10" counted as an update, so
    /// the version comparison drops the leading v and compares the parts as numbers.
    /// </summary>
    [JsonPropertyName("nup_version")] public string NupVersion { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("display_version")] public string? DisplayVersion { get; set; }
    [JsonPropertyName("cover_url")] public string CoverUrl { get; set; } = "";
    [JsonPropertyName("cover_image")] public string CoverImage { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("patch_added_at")] public string? PatchAddedAt { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
    /// <summary>
    /// Zero when absent. CatalogTests show RecentGames.Latest skipping zero and taking the lowest
    /// positive orders first.
    /// </summary>
    [JsonPropertyName("featured_order")] public int FeaturedOrder { get; set; }
}
