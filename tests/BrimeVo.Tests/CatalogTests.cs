/*
 * Tests for the catalogue helpers: LibraryFilter search and filter modes, the choice of featured
 * games in RecentGames.Latest, AnnouncementService.Parse, and the new and updated marks in
 * CatalogPreferences across a save and load.
 */
using System.Text.Json;
using BrimeVo.Models;
using BrimeVo.Services;
using Xunit;

namespace BrimeVo.Tests;

public class CatalogTests
{
    [Fact]
    public void Library_search_ignores_Turkish_case_and_each_filter_keeps_its_games()
    {
        var istanbul = new GameInfo { Slug = "ist", Title = "İstanbul Macerası" };
        var isik = new GameInfo { Slug = "isik", Title = "IŞIK" };
        var kara = new GameInfo { Slug = "kara", Title = "Kara Gece" };
        var games = new[] { istanbul, isik, kara };
        // The first predicate holds for every game but kara, and the second only for isik. From
        // the asserts, filter 1 keeps the first predicate's games, 2 keeps the second's, 3 keeps
        // the games the first predicate rejects, and 0 and 4 keep all.
        string[] Slugs(string search, int filter) => LibraryFilter.Apply(games, search, filter,
            g => g != kara, g => g == isik).Select(g => g.Slug).ToArray();

        // The search text is trimmed, and "istanbul" matches the dotted capital in "İstanbul".
        Assert.Equal(["ist"], Slugs(" istanbul ", 0));
        Assert.Equal(["isik"], Slugs("ışık", 0));
        Assert.Equal(["ist", "isik", "kara"], Slugs("", 0));
        Assert.Equal(["ist", "isik"], Slugs("", 1));
        Assert.Equal(["isik"], Slugs("", 2));
        Assert.Equal(["kara"], Slugs("", 3));
        Assert.Equal(["ist", "isik", "kara"], Slugs("", 4));
    }

    [Fact]
    public void Home_keeps_three_featured_patches_in_order()
    {
        // The ids run from g9 down to g4 by position. Orders 1, 1 and 2 are kept and 0 is dropped,
        // and the tied 1s come out as g4 before g5.
        var games = new[] { 0, 3, 2, 4, 1, 1 }.Select((order, i) => new GameInfo { Id = "g" + (9 - i), FeaturedOrder = order });

        Assert.Equal(["g4", "g5", "g7"], RecentGames.Latest(games).Select(g => g.Id).ToArray());
    }

    [Fact]
    public void Announcements_keep_the_first_ten_titled_items_and_refuse_a_failed_reply()
    {
        // The null item and the item with a blank title are both skipped.
        var items = new List<object?> { null, new { title = " ", body = "boş" } };
        items.AddRange(Enumerable.Range(1, 12).Select(i => new { title = "Duyuru " + i, body = "metin", created_at = "2026-12-01" }));

        var parsed = AnnouncementService.Parse(JsonSerializer.Serialize(new { status = "ok", announcements = items }));

        // Twelve titled items follow, and only the first ten survive.
        Assert.Equal(Enumerable.Range(1, 10).Select(i => "Duyuru " + i), parsed.Select(a => a.Title));
        Assert.Equal("2026-12-01", parsed[0].CreatedAt);
        // Parse throws when the status is not "ok".
        Assert.Throws<InvalidDataException>(() => AnnouncementService.Parse("{\"status\":\"error\",\"announcements\":[]}"));
        // Parse also throws when the announcements list is missing.
        Assert.Throws<InvalidDataException>(() => AnnouncementService.Parse("{\"status\":\"ok\"}"));
    }

    [Fact]
    public void Catalog_marks_new_and_updated_patches_after_the_first_pass_and_survives_a_reload()
    {
        var now = DateTimeOffset.UtcNow;
        var catalog = new CatalogPreferences();
        catalog.Observe("acs", "v1.2", now);
        catalog.Observe("banis", "2.0", now);
        // Before Initialized is set, Observe only records versions and marks nothing as new.
        Assert.Empty(catalog.NewUntil);

        catalog.Initialized = true;
        // "1.10" after "v1.2" counts as an update, because 10 beats 2 as a number.
        catalog.Observe("acs", "1.10", now);
        catalog.Observe("banis", "1.9", now);
        // A lower version is stored without a mark, and an empty one leaves the stored "1.9" in
        // place.
        catalog.Observe("banis", "", now);
        catalog.Observe("alone", "1.0", now);
        catalog.Favorites.Add("alone");

        Assert.Equal(["acs"], catalog.UpdatedUntil.Keys);
        // The mark expires seven days after the observation time.
        Assert.Equal(now.AddDays(7), catalog.UpdatedUntil["acs"]);
        // A slug first seen after initialization is marked new.
        Assert.Equal(["alone"], catalog.NewUntil.Keys);
        Assert.Equal("1.9", catalog.Versions["banis"]);

        using var folder = new TempFolder();
        // The "prefs" folder does not exist yet, so Save has to create it.
        var path = Path.Combine(folder.Path, "prefs", "catalog.json");
        catalog.Save(path);
        var loaded = CatalogPreferences.Load(path);
        Assert.True(loaded.Initialized);
        Assert.Equal(catalog.Versions, loaded.Versions);
        Assert.Equal(["alone"], loaded.Favorites);
        Assert.Equal(catalog.NewUntil, loaded.NewUntil);
        // A missing file loads as fresh, uninitialized preferences.
        Assert.False(CatalogPreferences.Load(Path.Combine(folder.Path, "none.json")).Initialized);
    }
}
