/*
 * Narrows a game list by a case-insensitive title search under Turkish culture rules and by a
 * numeric mode; evaluation is deferred until enumeration.
 */
using System.Globalization;
using BrimeVo.Models;

namespace BrimeVo.Services;

internal static class LibraryFilter
{
    internal static IEnumerable<GameInfo> Apply(IEnumerable<GameInfo> games, string search, int filter, Func<GameInfo, bool> installed, Func<GameInfo, bool> update)
    {
        var compare = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;
        return games.Where(g => string.IsNullOrWhiteSpace(search) || compare.IndexOf(g.Title ?? "", search.Trim(), CompareOptions.IgnoreCase) >= 0)
            .Where(g => filter switch { 1 => installed(g), 2 => update(g), 3 => !installed(g), _ => true });
    }
}
