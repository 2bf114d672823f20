/*
 * Dates games and picks featured ones: AddedAt prefers the patch date over the creation date, and
 * Latest ranks featured games.
 */
using System.Globalization;
using BrimeVo.Models;

namespace BrimeVo.Services;

public static class RecentGames
{
    public static DateTimeOffset? AddedAt(GameInfo game)
    {
        foreach (var raw in new[] { game.PatchAddedAt, game.CreatedAt })
            if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)) return parsed;
        return null;
    }

    public static IEnumerable<GameInfo> Latest(IEnumerable<GameInfo> games) =>
        games.Where(g => g.FeaturedOrder >= 1 && g.FeaturedOrder <= 3)
            .OrderBy(g => g.FeaturedOrder)
            .ThenBy(g => g.Id, StringComparer.Ordinal)
            .Take(3);
}
