/*
 * Keeps favorites, last-seen versions and expiry times for "new" and "updated" badges per game,
 * saved as JSON at a path the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace BrimeVo.Services;

internal sealed class CatalogPreferences
{
    public HashSet<string> Favorites { get; set; } = [];
    public Dictionary<string, string> Versions { get; set; } = [];
    public Dictionary<string, DateTimeOffset> NewUntil { get; set; } = [];
    public Dictionary<string, DateTimeOffset> UpdatedUntil { get; set; } = [];
    public bool Initialized { get; set; }

    /// <summary>
    /// Before Initialized is set, unseen slugs are only recorded, not marked new; this method never
    /// sets it. Versions are compared after stripping a leading "v", e.g. "v1.2" to "1.10" marks
    /// the slug updated for 7 days. Unparsable versions never mark it.
    /// </summary>
    internal void Observe(string slug, string version, DateTimeOffset now)
    {
        if (Initialized && !Versions.ContainsKey(slug)) NewUntil[slug] = now.AddDays(7);
        else if (Versions.TryGetValue(slug, out var old) &&
                 Version.TryParse(old.TrimStart('v', 'V'), out var before) &&
                 Version.TryParse(version.TrimStart('v', 'V'), out var after) && after > before)
            UpdatedUntil[slug] = now.AddDays(7);
        // A blank version keeps the stored one, adding "" only for an unseen slug.
        if (!string.IsNullOrWhiteSpace(version)) Versions[slug] = version; else Versions.TryAdd(slug, "");
    }

    /// <summary>
    /// Null collections from the file are replaced; read and parse errors propagate.
    /// </summary>
    internal static CatalogPreferences Load(string path)
    {
        if (!File.Exists(path)) return new();
        var value = JsonSerializer.Deserialize<CatalogPreferences>(File.ReadAllText(path)) ?? new();
        value.Favorites ??= [];
        value.Versions ??= [];
        value.NewUntil ??= [];
        value.UpdatedUntil ??= [];
        return value;
    }

    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing a temporary file and moving it over the target keeps a partly written file from
        // replacing the saved preferences.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this));
        File.Move(temporary, path, true);
    }
}
