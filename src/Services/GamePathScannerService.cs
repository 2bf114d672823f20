/*
 * Finds a game's install folder from a slug and title by combining launcher records with per-game
 * file signatures. GetInstalledGames gathers candidate folders from Steam app manifests and
 * library lists, Epic manifest items and Ubisoft game folders, dropping missing and duplicate
 * paths. When the slug or title matches a signature alias, a folder is accepted only if its files
 * pass IsValidGameDir, first among installed entries, then among alias-named folders under common
 * drive roots. If there is no signature, or those searches fail, a fuzzy name score picks the
 * closest installed entry. Nothing is cached between calls, so every public lookup rescans the
 * disk.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Management;
using Microsoft.Win32;
using System.IO.Compression;
using System.Net.Http;

namespace BrimeVo.Services
{
    public static class GamePathScannerService
    {
        /// <summary>
        /// Files that identify one game's folder, given as paths relative to that folder.
        /// IsValidGameDir requires every RequiredFiles entry, while AnyFiles only decides the
        /// result when RequiredFiles is empty. Aliases are compared after NormalizeName and are
        /// also used unchanged as folder names in BuildFallbackCandidates.
        /// </summary>
        private sealed class GameSignature
        {
            public string CanonicalSlug { get; init; } = "";
            public string DisplayName { get; init; } = "";
            public string[] Aliases { get; init; } = Array.Empty<string>();
            public string[] RequiredFiles { get; init; } = Array.Empty<string>();
            public string[] AnyFiles { get; init; } = Array.Empty<string>();
        }

        /// <summary>
        /// Order matters: ResolveSignature returns the first entry with a matching alias, so an
        /// alias listed under two entries would always resolve to the earlier one.
        /// </summary>
        private static readonly List<GameSignature> Signatures = new()
        {
            new GameSignature
            {
                CanonicalSlug = "acs",
                DisplayName = "Assassin's Creed Shadows",
                Aliases = new[] { "acs", "acshadow", "acshadows", "assassins creed shadows", "assassin's creed shadows", "assassin creed shadows" },
                RequiredFiles = new[] { "DataPC_boot_patch_02.forge" },
                AnyFiles = new[]
                {
                    @"dlc_20\DataPC_boot_20_dlc.forge",
                    @"dlc_20\DataPC_boot_20_dlc_patch_01.forge",
                    "DataPC_boot_dx12.forge",
                    "DataPC_boot.forge"
                }
            },
            new GameSignature
            {
                CanonicalSlug = "banis",
                DisplayName = "Banishers Ghosts of New Eden",
                Aliases = new[] { "banis", "banishers", "banishers ghosts of new eden", "banishers ghost of new eden" },
                AnyFiles = new[]
                {
                    "Banishers.exe",
                    @"Banishers\Binaries\Win64\Banishers-Win64-Shipping.exe",
                    "Banishers-Win64-Shipping.exe"
                }
            },
            new GameSignature
            {
                CanonicalSlug = "alone",
                DisplayName = "Alone in the Dark",
                Aliases = new[] { "alone", "alone in the dark" },
                AnyFiles = new[]
                {
                    "AloneInTheDark.exe",
                    @"AloneInTheDark\Binaries\Win64\AloneInTheDark-Win64-Shipping.exe"
                }
            },
            new GameSignature
            {
                CanonicalSlug = "blackmythwukong",
                DisplayName = "Black Myth Wukong",
                Aliases = new[] { "blackmythwukong", "black myth wukong", "black", "bmw" },
                AnyFiles = new[]
                {
                    "b1.exe",
                    @"b1\Binaries\Win64\b1-Win64-Shipping.exe"
                }
            },
            new GameSignature
            {
                CanonicalSlug = "nobodywantstodie",
                DisplayName = "Nobody Wants to Die",
                Aliases = new[] { "nobodywantstodie", "nobody wants to die", "nwtd" },
                AnyFiles = new[]
                {
                    "NobodyWantsToDie.exe",
                    @"NobodyWantsToDie\Binaries\Win64\NobodyWantsToDie-Win64-Shipping.exe"
                }
            },
        };

        /// <summary>
        /// Runs a full launcher scan on every call; use ScanKnownGames to resolve many games
        /// against a single scan.
        /// </summary>
        public static string FindGameDir(string slug, string title)
        {
            return FindGameDir(slug, title, GetInstalledGames());
        }

        /// <summary>
        /// Tries the strict signature match, then alias-named folders under drive roots, then the
        /// fuzzy match. A fuzzy hit is returned here without a signature check; only ScanKnownGames
        /// checks it afterwards.
        /// </summary>
        private static string FindGameDir(string slug, string title, List<InstalledGameInfo> all)
        {
            var sig = ResolveSignature(slug, title);

            if (sig != null)
            {
                var strict = FindStrictMatch(all, sig);
                if (!string.IsNullOrWhiteSpace(strict)) return strict;

                // The candidates are produced lazily, so the disk is probed only until the first
                // folder that passes the signature. An exception while checking one candidate
                // skips that candidate.
                foreach (var candidate in BuildFallbackCandidates(sig))
                {
                    try
                    {
                        if (Directory.Exists(candidate) && IsValidGameDir(sig, candidate))
                            return candidate;
                    }
                    catch { }
                }
            }

            var fuzzy = FindFuzzyInstalledMatch(all, slug, title);
            if (!string.IsNullOrWhiteSpace(fuzzy)) return fuzzy;

            // An empty string means not found, and callers test for it with IsNullOrWhiteSpace.
            return "";
        }

        /// <summary>
        /// Maps each lowercased slug to its found folder. Games with no folder are left out, and a
        /// slug given twice keeps the later result.
        /// </summary>
        public static Dictionary<string, string> ScanKnownGames(IEnumerable<(string slug, string title)> games)
        {
            var installed = GetInstalledGames();
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var game in games)
            {
                var sig = ResolveSignature(game.slug, game.title);
                string found = "";

                if (sig != null)
                    found = FindStrictMatch(installed, sig);

                if (string.IsNullOrWhiteSpace(found))
                    found = FindFuzzyInstalledMatch(installed, game.slug, game.title);

                // Adds the drive-root fallback. It also repeats the strict and fuzzy steps against
                // the same list, so those find nothing new here.
                if (string.IsNullOrWhiteSpace(found))
                    found = FindGameDir(game.slug, game.title, installed);

                if (!string.IsNullOrWhiteSpace(found))
                {
                    // A known game's folder must still contain its signature files, which filters
                    // out fuzzy hits. For a game with no signature, any found folder is kept.
                    if (sig == null || IsValidGameDir(sig, found))
                        result[game.slug.ToLowerInvariant()] = found;
                }
            }

            return result;
        }

        public static bool HasKnownSignature(string slug, string title)
        {
            return ResolveSignature(slug, title) != null;
        }

        /// <summary>
        /// Without a signature, any existing directory counts as valid.
        /// </summary>
        public static bool IsValidGameDir(string slug, string title, string dir)
        {
            var sig = ResolveSignature(slug, title);
            if (sig == null)
                return !string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir);

            return IsValidGameDir(sig, dir);
        }

        /// <summary>
        /// Builds the user-facing text listing a signature's required and extra files, each
        /// prefixed with "- ". An empty list becomes a single placeholder line, and games without a
        /// signature get a general hint instead.
        /// </summary>
        public static string GetValidationMessage(string slug, string title)
        {
            var sig = ResolveSignature(slug, title);
            if (sig == null)
                return "Bu oyun için imza dosyası tanımlı değil. Lütfen oyunun ana klasörünü dikkatlice seç.";

            var required = sig.RequiredFiles.Length > 0
                ? string.Join("\n", sig.RequiredFiles.Select(x => "- " + x))
                : "- Zorunlu dosya yok";

            var any = sig.AnyFiles.Length > 0
                ? string.Join("\n", sig.AnyFiles.Select(x => "- " + x))
                : "- Ek kontrol dosyası yok";

            return $"{sig.DisplayName} için beklenen dosyalar:\n\nZorunlu:\n{required}\n\nEk kontrol:\n{any}";
        }

        public static List<InstalledGameInfo> GetInstalledGames()
        {
            var list = new List<InstalledGameInfo>();
            list.AddRange(GetSteamInstalledGames());
            list.AddRange(GetEpicInstalledGames());
            list.AddRange(GetUbisoftPossibleGames());

            // Sources are appended Steam, Epic, Ubisoft, and grouping keeps the first entry per
            // normalized path. So if Steam and Ubisoft both report the same folder, differing only
            // in case or a trailing backslash, the Steam entry is the one kept.
            return list
                .Where(x => !string.IsNullOrWhiteSpace(x.InstallDir) && Directory.Exists(x.InstallDir))
                .GroupBy(x => NormalizePath(x.InstallDir), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Makes two passes over the installed list: folders whose launcher name or folder name
        /// equals an alias come first. The first passing folder is returned, or an empty string if
        /// none passes.
        /// </summary>
        private static string FindStrictMatch(List<InstalledGameInfo> installed, GameSignature sig)
        {
            var aliases = sig.Aliases
                .Select(NormalizeName)
                .Where(x => x.Length > 0)
                .Distinct()
                .ToList();

            foreach (var item in installed)
            {
                var normName = NormalizeName(item.Name);
                var normFolder = NormalizeName(Path.GetFileName(item.InstallDir));

                if (aliases.Contains(normName) || aliases.Contains(normFolder))
                {
                    if (IsValidGameDir(sig, item.InstallDir))
                        return item.InstallDir;
                }
            }

            // Second pass: any installed folder whose files satisfy the signature is accepted,
            // whatever its name, so a game listed under a different name is still found.
            foreach (var item in installed)
            {
                if (IsValidGameDir(sig, item.InstallDir))
                    return item.InstallDir;
            }

            return "";
        }

        private static bool IsValidGameDir(GameSignature sig, string dir)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                return false;

            foreach (var f in sig.RequiredFiles)
            {
                var p = Path.Combine(dir, f);
                if (!File.Exists(p))
                    return false;
            }

            // Missing AnyFiles only rejects the folder when there are no required files. For
            // example, a folder with every required file but none of the AnyFiles still passes.
            if (sig.AnyFiles.Length > 0)
            {
                var anyOk = sig.AnyFiles.Any(f => File.Exists(Path.Combine(dir, f)));
                if (!anyOk)
                {
                    if (sig.RequiredFiles.Length == 0)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Both the slug and the title are normalized like the aliases, so a title that differs
        /// from an alias only in case, apostrophes or punctuation still matches. Blank inputs are
        /// ignored, and null is returned when no signature matches.
        /// </summary>
        private static GameSignature? ResolveSignature(string slug, string title)
        {
            var keys = new[] { slug, title }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(NormalizeName)
                .Where(x => x.Length > 0)
                .Distinct()
                .ToList();

            foreach (var sig in Signatures)
            {
                var aliases = sig.Aliases.Select(NormalizeName).Distinct().ToList();
                if (keys.Any(k => aliases.Contains(k)))
                    return sig;
            }

            return null;
        }

        /// <summary>
        /// For every ready drive, probes five fixed library roots for a subfolder named after each
        /// alias. Because this is an iterator, the directory checks run only as the caller
        /// enumerates.
        /// </summary>
        private static IEnumerable<string> BuildFallbackCandidates(GameSignature sig)
        {
            var roots = new List<string>();

            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady) continue;
                    var r = d.RootDirectory.FullName.TrimEnd('\\');

                    roots.Add(Path.Combine(r, "Oyun"));
                    roots.Add(Path.Combine(r, "Games"));
                    roots.Add(Path.Combine(r, "SteamLibrary", "steamapps", "common"));
                    roots.Add(Path.Combine(r, "Epic Games"));
                    roots.Add(Path.Combine(r, "Ubisoft", "Ubisoft Game Launcher", "games"));
                }
                catch { }
            }

            foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(root)) continue;

                // Aliases are used raw, not normalized, so a multi-word alias looks for a folder
                // whose name contains those spaces.
                foreach (var alias in sig.Aliases.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var c = Path.Combine(root, alias);
                    if (Directory.Exists(c))
                        yield return c;
                }
            }
        }

        /// <summary>
        /// Reads each appmanifest_*.acf in every library, taking appid, name and installdir with
        /// MatchValue. The folder is steamapps\common\&lt;installdir&gt;, and its existence is
        /// checked later in GetInstalledGames.
        /// </summary>
        private static List<InstalledGameInfo> GetSteamInstalledGames()
        {
            var result = new List<InstalledGameInfo>();
            var libs = GetSteamLibraries();

            foreach (var lib in libs)
            {
                var steamApps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(steamApps)) continue;

                foreach (var acf in Directory.GetFiles(steamApps, "appmanifest_*.acf"))
                {
                    try
                    {
                        var text = File.ReadAllText(acf);
                        var appId = MatchValue(text, "appid");
                        var name = MatchValue(text, "name");
                        var installDirName = MatchValue(text, "installdir");

                        // A manifest without installdir cannot give a folder, so it is skipped.
                        // The name falls back to that folder name.
                        if (string.IsNullOrWhiteSpace(installDirName))
                            continue;

                        var installDir = Path.Combine(steamApps, "common", installDirName);
                        result.Add(new InstalledGameInfo
                        {
                            Source = "Steam",
                            AppId = appId,
                            Name = string.IsNullOrWhiteSpace(name) ? installDirName : name,
                            InstallDir = installDir
                        });
                    }
                    catch { }
                }
            }

            return result;
        }

        /// <summary>
        /// Collects Steam install roots from the x86 program files folder and from each ready
        /// drive's Steam and SteamLibrary folders. It then returns every root that has a steamapps
        /// folder, plus the libraries listed in each root's libraryfolders.vdf, in order and
        /// without case-insensitive duplicates.
        /// </summary>
        private static List<string> GetSteamLibraries()
        {
            var roots = new List<string>();

            void AddRoot(string? r)
            {
                if (string.IsNullOrWhiteSpace(r)) return;
                if (!Directory.Exists(r)) return;
                if (roots.Contains(r, StringComparer.OrdinalIgnoreCase)) return;
                roots.Add(r);
            }

            var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            AddRoot(Path.Combine(pf86, "Steam"));

            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady) continue;
                    var r = d.RootDirectory.FullName.TrimEnd('\\');
                    AddRoot(Path.Combine(r, "Steam"));
                    AddRoot(Path.Combine(r, "SteamLibrary"));
                }
                catch { }
            }

            var libraries = new List<string>();
            void AddLibrary(string? path)
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                if (!Directory.Exists(Path.Combine(path, "steamapps"))) return;
                if (libraries.Contains(path, StringComparer.OrdinalIgnoreCase)) return;
                libraries.Add(path);
            }

            foreach (var r in roots)
            {
                AddLibrary(r);

                var vdf = Path.Combine(r, "steamapps", "libraryfolders.vdf");
                if (!File.Exists(vdf)) continue;

                try
                {
                    var text = File.ReadAllText(vdf);

                    // Catches library entries written as "path" followed by a quoted path. The
                    // doubled backslashes escaped in the file are collapsed to single ones.
                    foreach (Match m in Regex.Matches(text, "\"path\"\\s+\"([^\"]+)\""))
                        AddLibrary(m.Groups[1].Value.Replace(@"\\", @"\"));

                    // Catches entries written as a quoted number key followed by a drive-letter
                    // path, for example "1" followed by a D: path.
                    foreach (Match m in Regex.Matches(text, "\"\\d+\"\\s+\"([A-Za-z]:[^\"\\r\\n]+)\""))
                        AddLibrary(m.Groups[1].Value.Replace(@"\\", @"\"));
                }
                catch { }
            }

            return libraries;
        }

        /// <summary>
        /// Parses each *.item JSON manifest in the launcher's shared data folder. Entries without
        /// InstallLocation are skipped, a missing DisplayName falls back to the folder name, and
        /// AppName becomes AppId.
        /// </summary>
        private static List<InstalledGameInfo> GetEpicInstalledGames()
        {
            var result = new List<InstalledGameInfo>();
            var manifestDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic",
                "EpicGamesLauncher",
                "Data",
                "Manifests"
            );

            if (!Directory.Exists(manifestDir))
                return result;

            foreach (var file in Directory.GetFiles(manifestDir, "*.item"))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    var root = doc.RootElement;

                    var installDir = root.TryGetProperty("InstallLocation", out var loc) ? (loc.GetString() ?? "") : "";
                    var displayName = root.TryGetProperty("DisplayName", out var name) ? (name.GetString() ?? "") : "";
                    var appName = root.TryGetProperty("AppName", out var app) ? (app.GetString() ?? "") : "";

                    if (string.IsNullOrWhiteSpace(installDir)) continue;

                    result.Add(new InstalledGameInfo
                    {
                        Source = "Epic",
                        AppId = appName,
                        Name = string.IsNullOrWhiteSpace(displayName) ? Path.GetFileName(installDir) : displayName,
                        InstallDir = installDir
                    });
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Treats every subfolder of a games directory as one game, under three possible install
        /// roots per drive. These entries have no AppId, and the folder name is their only name.
        /// </summary>
        private static List<InstalledGameInfo> GetUbisoftPossibleGames()
        {
            var result = new List<InstalledGameInfo>();

            var roots = new List<string>();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady) continue;
                    var r = d.RootDirectory.FullName.TrimEnd('\\');
                    roots.Add(Path.Combine(r, "Ubisoft", "Ubisoft Game Launcher", "games"));
                    roots.Add(Path.Combine(r, "Program Files (x86)", "Ubisoft", "Ubisoft Game Launcher", "games"));
                    roots.Add(Path.Combine(r, "Program Files", "Ubisoft", "Ubisoft Game Launcher", "games"));
                }
                catch { }
            }

            foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (!Directory.Exists(root)) continue;

                    foreach (var dir in Directory.GetDirectories(root))
                    {
                        result.Add(new InstalledGameInfo
                        {
                            Source = "Ubisoft",
                            Name = Path.GetFileName(dir),
                            InstallDir = dir
                        });
                    }
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Scores every search key against each entry's normalized name, folder name and AppId, and
        /// keeps the single best pair. A score must beat the current best, so ties keep the earlier
        /// entry. The result is used only when it reaches 0.86.
        /// </summary>
        private static string FindFuzzyInstalledMatch(List<InstalledGameInfo> installed, string slug, string title)
        {
            var wanted = BuildSearchKeys(slug, title);
            if (wanted.Count == 0) return "";

            InstalledGameInfo? best = null;
            double bestScore = 0;

            foreach (var item in installed)
            {
                var names = new[]
                {
                    item.Name,
                    Path.GetFileName(item.InstallDir),
                    item.AppId
                }.Where(x => !string.IsNullOrWhiteSpace(x))
                 .Select(NormalizeName)
                 .Where(x => x.Length > 0)
                 .Distinct()
                 .ToList();

                foreach (var want in wanted)
                {
                    foreach (var name in names)
                    {
                        var score = NameScore(want, name);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = item;
                        }
                    }
                }
            }

            // Example: the key "black myth" against the name "black myth wukong" scores about 0.93
            // from containment and passes. A two-token name sharing only one of three tokens
            // reaches just 0.33 from tokens, so it passes only if its edit similarity is high
            // enough.
            if (best != null && bestScore >= 0.86 && Directory.Exists(best.InstallDir))
                return best.InstallDir;

            return "";
        }

        /// <summary>
        /// Returns up to three distinct normalized keys: title, slug, and the title without edition
        /// or store words. Keys shorter than three characters are dropped.
        /// </summary>
        private static List<string> BuildSearchKeys(string slug, string title)
        {
            var result = new List<string>();
            void add(string? value)
            {
                var v = NormalizeName(value);
                if (v.Length >= 3 && !result.Contains(v, StringComparer.OrdinalIgnoreCase))
                    result.Add(v);
            }

            add(title);
            add(slug);

            // For example, the title "Foo Remastered" adds the key "foo". Whole words only are
            // removed, because of the \b anchors.
            var clean = Regex.Replace(title ?? "", @"\b(remake|remaster|remastered|definitive edition|game of the year|goty|steam|epic|mağazası|magazasi)\b", " ", RegexOptions.IgnoreCase);
            add(clean);

            return result;
        }

        /// <summary>
        /// Returns the highest of three similarities in the range 0 to 1: containment, token
        /// overlap, and edit similarity. For "black myth wukong" and "black myth", containment
        /// gives 0.82 + 0.18 × 10/17 ≈ 0.926, tokens give 2/3, and edit gives 1 − 7/17 ≈ 0.59, so
        /// the result is 0.926.
        /// </summary>
        private static double NameScore(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return 0;
            if (a.Equals(b, StringComparison.OrdinalIgnoreCase)) return 1.0;

            var at = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var bt = b.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // A single token of at most four characters only matches exactly. Without this, short
            // codes would get high edit scores from similar-looking strings, such as "bmw" against
            // "bmx" at 0.67.
            if ((a.Length <= 4 && at.Length == 1) || (b.Length <= 4 && bt.Length == 1))
                return a.Equals(b, StringComparison.OrdinalIgnoreCase) ? 1.0 : 0;

            double contains = 0;
            if (a.Contains(b, StringComparison.OrdinalIgnoreCase) || b.Contains(a, StringComparison.OrdinalIgnoreCase))
            {
                var shortLen = Math.Min(a.Length, b.Length);
                var longLen = Math.Max(a.Length, b.Length);
                // Containment alone gives at least 0.82, plus up to 0.18 scaled by the length
                // ratio. It reaches the 0.86 threshold once the shorter string is about 22% of the
                // longer one.
                contains = 0.82 + (0.18 * shortLen / Math.Max(1, longLen));
            }

            var aSet = at.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var bSet = bt.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var inter = aSet.Intersect(bSet, StringComparer.OrdinalIgnoreCase).Count();
            var union = aSet.Union(bSet, StringComparer.OrdinalIgnoreCase).Count();
            var tokenScore = union == 0 ? 0 : (double)inter / union;

            // Edit similarity: one minus the edit distance divided by the longer length. The
            // inputs are not empty, because blanks returned 0 earlier.
            var edit = 1.0 - ((double)Levenshtein(a, b) / Math.Max(a.Length, b.Length));

            return Math.Max(contains, Math.Max(tokenScore, edit));
        }

        /// <summary>
        /// Classic dynamic-programming edit distance with one insert, delete or substitute per
        /// step, using an (n+1)×(m+1) table. For example, "kitten" and "sitting" give 3. Characters
        /// are compared ordinally, and callers pass strings that are already lowercased.
        /// </summary>
        private static int Levenshtein(string a, string b)
        {
            var n = a.Length;
            var m = b.Length;
            var d = new int[n + 1, m + 1];
            for (var i = 0; i <= n; i++) d[i, 0] = i;
            for (var j = 0; j <= m; j++) d[0, j] = j;

            for (var i = 1; i <= n; i++)
            {
                for (var j = 1; j <= m; j++)
                {
                    var cost = (a[i - 1] == b[j - 1]) ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }

            return d[n, m];
        }

        /// <summary>
        /// Returns the first quoted value following the quoted key, matched case-insensitively, or
        /// an empty string. Values containing a quote character are not matched.
        /// </summary>
        private static string MatchValue(string text, string key)
        {
            var m = Regex.Match(text, "\"" + Regex.Escape(key) + "\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Lowercases the name, drops apostrophes and trademark signs, and turns every other run of
        /// characters outside a-z, 0-9 and the listed Turkish letters into one space. For example,
        /// "Tom's Game™: Part 2" becomes "toms game part 2".
        /// </summary>
        private static string NormalizeName(string? s)
        {
            s = (s ?? "").ToLowerInvariant();
            s = s.Replace("'", "").Replace("’", "").Replace("™", "").Replace("®", "");
            s = Regex.Replace(s, @"[^a-z0-9ğüşöçıİĞÜŞÖÇ]+", " ");
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return s;
        }

        /// <summary>
        /// Used only as a grouping key for duplicate detection. If GetFullPath throws, the raw path
        /// is trimmed and lowercased instead.
        /// </summary>
        private static string NormalizePath(string p)
        {
            try { return Path.GetFullPath(p).TrimEnd('\\').ToLowerInvariant(); }
            catch { return (p ?? "").TrimEnd('\\').ToLowerInvariant(); }
        }
    }

    /// <summary>
    /// One game found in a Steam, Epic or Ubisoft library.
    /// </summary>
    public sealed class InstalledGameInfo
    {
        /// <summary>
        /// Set to "Steam", "Epic" or "Ubisoft" by the scanner that created the entry.
        /// </summary>
        public string Source { get; set; } = "";
        /// <summary>
        /// Holds the Steam appid or the Epic AppName, and stays empty for Ubisoft folders.
        /// </summary>
        public string AppId { get; set; } = "";
        public string Name { get; set; } = "";
        public string InstallDir { get; set; } = "";
    }
}
