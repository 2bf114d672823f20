/*
 * Runs the launcher's main window: login, session restore and legacy-account migration, a home
 * dashboard, the catalog pages (library, store, emulator), a local game scan, settings,
 * diagnostics, and the licensed install and purchase flows. LoadGamesAsync fetches the game list
 * through _api, NormalizeGames merges duplicates, and ObserveCatalog updates per-account favorites
 * and license snapshots. ShowHome or RenderGames then rebuild the visible page from _homeGames.
 * Game action buttons are registered through TrackAction so that SetOperation can relabel them
 * while a download runs. PageTitle.Text serves as the current-page identifier, and handlers
 * compare _api.Token before and after each await so they can drop results that belong to an older
 * session.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using BrimeVo.Models;
using BrimeVo.Services;

namespace BrimeVo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Replaced as a whole only when a load succeeds, so a failed refresh keeps the previous
    /// announcements on screen under the error text.
    /// </summary>
    private List<Services.Announcement> _announcements = new();
    /// <summary>
    /// The stack inside the dashboard's announcements section; ShowHome reassigns it each time it
    /// rebuilds the dashboard, and RenderAnnouncements does nothing while it is null.
    /// </summary>
    private StackPanel? _newsPanel;
    private string _newsError = "";
    private bool _newsLoading;
    private bool _newsLoaded;
    /// <summary>
    /// Start time of the last announcement load, used for the five-minute throttle; MinValue lets
    /// the very first call through.
    /// </summary>
    private DateTime _newsAttempt = DateTime.MinValue;

    private DispatcherTimer? _catalogTimer;
    private bool _loadingGames;
    private CatalogPreferences _catalog = new();
    /// <summary>
    /// Hex SHA-256 of the trimmed, lowercased user text; it selects which catalog preferences file
    /// is loaded and saved.
    /// </summary>
    private string _catalogAccount = "";
    /// <summary>
    /// The token for which _knownLicenses was collected; a token change resets that snapshot.
    /// </summary>
    private string _licenseSession = "";
    /// <summary>
    /// Catalog key to licensed flag from the previous observation, used only to spot games that
    /// turn from unlicensed to licensed.
    /// </summary>
    private Dictionary<string, bool> _knownLicenses = new();
    /// <summary>
    /// Set to false when the catalog file could not be read, so empty fallback preferences are
    /// never written over it.
    /// </summary>
    private bool _catalogWritable = true;
    /// <summary>
    /// Last reported download percentage, or null while the size is unknown; ApplyAction shows it
    /// only while _receiving is set.
    /// </summary>
    private int? _percent;
    private bool _receiving;
    /// <summary>
    /// Incremented at the start of each install so progress callbacks captured by an earlier
    /// install stop updating the UI.
    /// </summary>
    private int _sequence;
    /// <summary>
    /// Id of the newest banner; a delayed hide only fires when its own id is still current.
    /// </summary>
    private int _notificationSequence;
    private bool _homeVisible = true;
    /// <summary>
    /// The last full normalized list from the server; every page filters this list instead of
    /// fetching again.
    /// </summary>
    private List<GameInfo> _homeGames = new();

    /// <summary>
    /// Returns at once while a load is running or no one is logged in. Unless forced, it also
    /// returns within five minutes of the previous attempt: an attempt at 10:00 blocks calls at
    /// 10:03 but not at 10:06. It marks the load as running and renders once to show the loading
    /// text, then renders again in finally with the result or the error text.
    /// </summary>
    private async Task LoadAnnouncementsAsync(bool force = false)
    {
        if (_newsLoading || string.IsNullOrWhiteSpace(_api.Token)) return;
        if (!force && (DateTime.UtcNow - _newsAttempt) < TimeSpan.FromMinutes(5)) return;
        _newsLoading = true; _newsAttempt = DateTime.UtcNow; RenderAnnouncements();
        try { _announcements = await AnnouncementService.LoadAsync(); _newsLoaded = true; _newsError = ""; }
        catch { _newsError = "Duyurular yenilenemedi. Yenile düğmesiyle tekrar deneyebilirsin."; }
        finally { _newsLoading = false; RenderAnnouncements(); }
    }

    /// <summary>
    /// Clears the panel and rebuilds it from the current flags, so the loading line, the error line
    /// and older items can appear together. The empty-state line appears only with no items, no
    /// load running and no error, and its wording depends on whether any load has succeeded.
    /// </summary>
    private void RenderAnnouncements()
    {
        if (_newsPanel is null) return;
        _newsPanel.Children.Clear();
        if (_newsLoading) _newsPanel.Children.Add(DashboardText("Duyurular yükleniyor…"));
        if (!string.IsNullOrEmpty(_newsError)) _newsPanel.Children.Add(DashboardText(_newsError));
        foreach (var a in _announcements)
        {
            _newsPanel.Children.Add(DashboardText(a.Title ?? "", 14, true));
            if (!string.IsNullOrWhiteSpace(a.CreatedAt)) _newsPanel.Children.Add(DashboardText(a.CreatedAt, 11));
            _newsPanel.Children.Add(DashboardText(a.Body ?? ""));
        }
        if (_announcements.Count == 0 && !_newsLoading && string.IsNullOrEmpty(_newsError))
            _newsPanel.Children.Add(DashboardText(_newsLoaded ? "Henüz yayımlanmış duyuru yok." : "Duyurular giriş yaptıktan sonra yüklenir."));
    }
    private void GamesScroll_SizeChanged(object sender, SizeChangedEventArgs e) => FitGameCards();
    /// <summary>
    /// Computes a column count of 1 to 3, a card width of at most 280, and an even side margin. For
    /// ActualWidth 602: available is 600, floor(616/261) gives 2 columns, the width is min(280,
    /// floor(584/2)) = 280, and the edge is (600-560-16)/2 = 12. For 802: 3 columns of 256 with an
    /// edge of 0.
    /// </summary>
    private void FitGameCards()
    {
        // Returns while the list is unavailable or the scroll viewer has not been laid out yet.
        if (GamesList is null || GamesScroll.ActualWidth <= 0) return;
        double available = Math.Max(0, GamesScroll.ActualWidth - 2);
        int columns = Math.Min(3, Math.Max(1, (int)Math.Floor((available + 16) / 261)));
        double width = Math.Min(280, Math.Floor((available - (columns - 1) * 16) / columns));
        double edge = Math.Max(0, (available - columns * width - (columns - 1) * 16) / 2);
        int index = 0;
        // Only borders tagged "GameCard" are resized and counted, so info cards keep the CardBase
        // width and do not shift the column index.
        foreach (var item in GamesList.Items)
            if (item is Border card && Equals(card.Tag, "GameCard"))
            {
                card.Width = width;
                int column = index++ % columns;
                // The first column takes the left edge and the last column the right edge; every
                // other card gets a 16 gap on the right and 16 below.
                card.Margin = new Thickness(column == 0 ? edge : 0, 0, column == columns - 1 ? edge : 16, 16);
            }
    }

    /// <summary>
    /// Trims and lowercases the slug. Installed and GamePaths lowercase without trimming, so keys
    /// match across these maps only when the slug has no surrounding spaces.
    /// </summary>
    private static string CatalogKey(GameInfo game) => game.Slug.Trim().ToLowerInvariant();

    /// <summary>
    /// One JSON file per account hash under LocalApplicationData; the result changes whenever
    /// ObserveCatalog switches _catalogAccount.
    /// </summary>
    private string CatalogPath
    {
        get
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "MIVALIOLauncher", "catalog-" + _catalogAccount + ".json");
        }
    }

    /// <summary>
    /// Every 30 seconds it runs a quiet reload, but only while the main view is shown, a token is
    /// set, and no load or download is running. The timer stops when the window closes. Calling
    /// this method again would create a second timer.
    /// </summary>
    private void StartCatalogRefresh()
    {
        _catalogTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _catalogTimer.Tick += async (_, _) =>
        {
            if (MainView.Visibility != Visibility.Visible ||
                string.IsNullOrEmpty(_api.Token) || _loadingGames || _downloadInProgress)
                return;
            await LoadGamesAsync(quiet: true);
        };
        _catalogTimer.Start();
        Closed += (_, _) => _catalogTimer.Stop();
    }

    /// <summary>
    /// Switches catalog preferences when the signed-in identity changes and resets the license
    /// snapshot when the token changes. It then records every game's license flag and patch
    /// version, marks the catalog initialized and saves it. A banner is shown for games that were
    /// seen unlicensed earlier in this session and are licensed now.
    /// </summary>
    private void ObserveCatalog(List<GameInfo> games)
    {
        // The identity comes from the displayed user text, so anything that changes what UserText
        // shows also changes which catalog file is used.
        string accountIdentity = (UserText.Text ?? "").Trim().ToLowerInvariant();
        string account = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(accountIdentity)));
        if (_catalogAccount != account)
        {
            _catalogAccount = account;
            _catalogWritable = true;
            // A read failure leaves empty preferences in memory and disables saving for this
            // account until the identity changes again.
            try { _catalog = CatalogPreferences.Load(CatalogPath); }
            catch
            {
                _catalog = new CatalogPreferences();
                _catalogWritable = false;
                StatusText.Text = "Favori kayıtları okunamadı";
            }
        }
        // Clearing the snapshot on a new token means the first list after a login never announces
        // existing licenses as new.
        if (_licenseSession != _api.Token)
        {
            _licenseSession = _api.Token;
            _knownLicenses.Clear();
        }

        // Evaluated before the loop below overwrites the snapshot. A game missing from the
        // snapshot does not count, so if game A was unlicensed on the previous poll and is
        // licensed now, only A is announced.
        var newlyLicensed = games.Where(g =>
            g.Licensed && _knownLicenses.TryGetValue(CatalogKey(g), out bool wasLicensed) && !wasLicensed).ToList();
        foreach (var g in games)
        {
            string key = CatalogKey(g);
            _knownLicenses[key] = g.Licensed;
            // Observe receives every game on every poll along with the current UTC time.
            _catalog.Observe(key, PatchVersion(g), DateTimeOffset.UtcNow);
        }
        _catalog.Initialized = true;
        SaveCatalog();
        if (newlyLicensed.Count > 0)
            ShowNotification("✓ Lisansınız hazır",
                string.Join(", ", newlyLicensed.Select(g => g.Title)) + " — Kütüphaneden kurabilirsiniz.");
    }

    /// <summary>
    /// Does nothing when saving is disabled; a write failure only updates the status text, and the
    /// in-memory preferences stay as they are.
    /// </summary>
    private void SaveCatalog()
    {
        if (!_catalogWritable) return;
        try { _catalog.Save(CatalogPath); }
        catch { StatusText.Text = "Favoriler ve yama işaretleri kaydedilemedi"; }
    }

    /// <summary>
    /// Builds the row above a game card: a favorite toggle docked right and a status label. Remove
    /// returns false when the key is absent, which turns the toggle into an add. After saving, the
    /// click re-renders the cached list with filters derived from the page title.
    /// </summary>
    private UIElement MakeCatalogActions(GameInfo game)
    {
        string key = CatalogKey(game);
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var favorite = new Button
        {
            Content = _catalog.Favorites.Contains(key) ? "♥" : "♡",
            Width = 38, Height = 28,
            ToolTip = _catalog.Favorites.Contains(key) ? "Favorilerden çıkar" : "Favorilere ekle"
        };
        DockPanel.SetDock(favorite, Dock.Right);
        favorite.Click += (_, _) =>
        {
            if (!_catalog.Favorites.Remove(key)) _catalog.Favorites.Add(key);
            SaveCatalog();
            RenderGames(_homeGames, PageTitle.Text == "Mağaza", PageTitle.Text == "Kütüphane");
        };
        row.Children.Add(favorite);

        var now = DateTimeOffset.UtcNow;
        // Precedence is: an update is available, then an unexpired updated-until mark, then an
        // unexpired new-until mark, and otherwise an empty label. A game that has an update always
        // shows the update label, even if it is also marked new.
        string label = NeedsUpdate(game) ? "Güncelleme Var — " + PatchVersion(game) :
            _catalog.UpdatedUntil.TryGetValue(key, out var updated) && updated > now ? "↻ Güncellendi" :
            _catalog.NewUntil.TryGetValue(key, out var added) && added > now ? "★ Yeni" : "";
        row.Children.Add(new TextBlock
        {
            Text = label, Foreground = Brushes.DeepSkyBlue,
            VerticalAlignment = VerticalAlignment.Center
        });
        return row;
    }

    /// <summary>
    /// Serialized as JSON into dashboard.json. Installed maps lowercased slugs to the patch version
    /// at install time, and Activities is kept newest first and capped at 20 entries.
    /// </summary>
    public sealed class DashboardState
    {
        public Dictionary<string, string> Installed { get; set; } = new();
        public List<string> Activities { get; set; } = new();
        public DateTime? LastInstallAt { get; set; }
    }
    private DashboardState _dashboardState = new();

    // Non-persistent action surface: actions created by the current render are
    // armed; older weak references are ignored and collected with their cards.
    private readonly List<(WeakReference<Button> Button, GameInfo Game, bool Compact)> _actions = new();
    /// <summary>
    /// Slug and title of the running install plus the operation text shown on its button and on the
    /// Downloads page; they keep their last values after the install ends.
    /// </summary>
    private string _activeSlug = "", _activeTitle = "", _operation = "";

    private static string DashboardStatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MIVALIOLauncher", "dashboard.json");

    /// <summary>
    /// Any failure, such as a missing file or invalid JSON, starts over with empty state; the ??=
    /// lines cover JSON that holds explicit nulls for the collections.
    /// </summary>
    private void LoadDashboardState()
    {
        try
        {
            _dashboardState = System.Text.Json.JsonSerializer.Deserialize<DashboardState>(File.ReadAllText(DashboardStatePath)) ?? new();
            _dashboardState.Installed ??= new(); _dashboardState.Activities ??= new();
        }
        catch { _dashboardState = new(); }
    }

    /// <summary>
    /// Prepends a local "dd.MM HH:mm" stamp, the title and the action, keeps the newest 20 entries,
    /// and writes the whole state. Installed and LastInstallAt are saved through this same write. A
    /// failed write only changes the status text.
    /// </summary>
    private void RecordActivity(GameInfo g, string action)
    {
        _dashboardState.Activities.Insert(0, DateTime.Now.ToString("dd.MM HH:mm") + " · " + g.Title + "\n" + action);
        _dashboardState.Activities = _dashboardState.Activities.Take(20).ToList();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DashboardStatePath)!);
            File.WriteAllText(DashboardStatePath, System.Text.Json.JsonSerializer.Serialize(_dashboardState));
        }
        catch { StatusText.Text = "İşlem geçmişi kaydedilemedi"; }
    }

    /// <summary>
    /// Prefers Version and falls back to DisplayVersion, and returns an empty string when neither
    /// is set.
    /// </summary>
    private static string PatchVersion(GameInfo g) =>
        !string.IsNullOrWhiteSpace(g.Version) ? g.Version : g.DisplayVersion ?? "";

    /// <summary>
    /// Stores the version only when both the slug and a version are present. LastInstallAt and the
    /// activity entry are written in every case, and RecordActivity persists all of them together.
    /// </summary>
    private void RememberInstallation(GameInfo g)
    {
        if (!string.IsNullOrWhiteSpace(g.Slug) && !string.IsNullOrWhiteSpace(PatchVersion(g)))
            _dashboardState.Installed[g.Slug.ToLowerInvariant()] = PatchVersion(g);
        _dashboardState.LastInstallAt = DateTime.Now;
        RecordActivity(g, "Kurulum tamamlandı · " + PatchVersion(g));
    }

    /// <summary>
    /// False for unlicensed games, a blank slug, or no local install record. Both versions are
    /// parsed after a leading v or V is stripped. Installed "v1.2" against "1.10" gives 1.10 &gt;
    /// 1.2, so the result is true. A value that Version cannot parse, such as a single number or
    /// "1.2-beta", yields false.
    /// </summary>
    private bool NeedsUpdate(GameInfo g)
    {
        if (!g.Licensed || string.IsNullOrWhiteSpace(g.Slug) ||
            !_dashboardState.Installed.TryGetValue(g.Slug.ToLowerInvariant(), out string? installed)) return false;
        return Version.TryParse(installed.TrimStart('v', 'V'), out Version? oldV) &&
               Version.TryParse(PatchVersion(g).TrimStart('v', 'V'), out Version? newV) && newV > oldV;
    }
    /// <summary>
    /// Hides the dashboard and the page-specific bars and shows the scroll list; RenderGames brings
    /// back the emulator notice, the library tools and their margins as the page needs them.
    /// </summary>
    private void ShowList()
    {
        EmulatorNotice.Visibility = Visibility.Collapsed;
        LibraryTools.Visibility = Visibility.Collapsed;
        GamesScroll.Margin = new Thickness(0);
        _homeVisible = false;
        HomeDashboard.Visibility = Visibility.Collapsed;
        GamesScroll.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Headings use the "Text" brush and semibold weight, and other text uses "Muted"; both
    /// resources must exist, because FindResource throws when a key is missing.
    /// </summary>
    private TextBlock DashboardText(string text, double size = 12, bool heading = false) => new()
    {
        Text = text, FontSize = size,
        Foreground = (Brush)FindResource(heading ? "Text" : "Muted"),
        FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 6)
    };

    /// <summary>
    /// Adds a bordered card at the given grid cell of HomeDashboard and returns the stack inside
    /// its scroll viewer for the caller to fill. The heading is docked on top and the scroller
    /// takes the rest; cards in the left column get a 12 gutter on the right.
    /// </summary>
    private StackPanel DashboardSection(string title, int row, int column)
    {
        var stack = new StackPanel();
        var header = new DockPanel();
        var heading = DashboardText(title, 15, true);
        DockPanel.SetDock(heading, Dock.Top);
        header.Children.Add(heading);
        header.Children.Add(new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        var border = new Border
        {
            Child = header, Padding = new Thickness(14),
            Margin = new Thickness(0, 0, column == 0 ? 12 : 0, 12),
            Background = (Brush)FindResource("Panel"),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 58, 138)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16)
        };
        Grid.SetRow(border, row); Grid.SetColumn(border, column);
        HomeDashboard.Children.Add(border); return stack;
    }

    /// <summary>
    /// One dashboard row: an optional 60-wide cover column (zero width when cover is false), the
    /// title and version, and a compact action button.
    /// </summary>
    private UIElement DashboardGame(GameInfo g, bool cover)
    {
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 5), MinHeight = cover ? 48 : 38 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cover ? 60 : 0) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (cover)
        {
            var placeholder = new Border { Width = 48, Height = 44, Background = new SolidColorBrush(Color.FromRgb(20, 48, 86)), CornerRadius = new CornerRadius(6), Child = new TextBlock { Text = "U-C", Foreground = (Brush)FindResource("Neon"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            // CoverUrl is preferred over CoverImage, the same order that MakeGameCard uses.
            string raw = string.IsNullOrWhiteSpace(g.CoverUrl) ? g.CoverImage : g.CoverUrl;
            string url = MakeSafeImageUrl(raw);
            // The placeholder text is swapped for the image and put back if the image fails to
            // load; an exception while building the Uri or bitmap leaves the placeholder
            // unchanged.
            try { if (!string.IsNullOrWhiteSpace(url)) { var image = new Image { Source = new BitmapImage(new Uri(url)), Stretch = System.Windows.Media.Stretch.UniformToFill }; var oldChild = placeholder.Child; image.ImageFailed += (_, _) => placeholder.Child = oldChild; placeholder.Child = image; } } catch { }
            grid.Children.Add(placeholder);
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        text.Children.Add(new TextBlock { Text = g.Title, ToolTip = g.Title, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold });
        text.Children.Add(DashboardText("Sürüm: " + (string.IsNullOrWhiteSpace(PatchVersion(g)) ? "Belirtilmedi" : PatchVersion(g))));
        Grid.SetColumn(text, 1); grid.Children.Add(text);

        // Compact mode makes ApplyAction use the short labels; the fixed size then overrides the
        // defaults from MakeGameAction.
        var button = MakeGameAction(g, true);
        button.Width = 112; button.Height = 32; button.MinHeight = 32;
        button.Margin = new Thickness(0); button.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(button, 2); grid.Children.Add(button);
        return grid;
    }

    /// <summary>
    /// Rebuilds the whole dashboard from _homeGames and _dashboardState each time it is called: two
    /// columns at 1.65:1 and three rows at 1.8:1:auto. Callers include loads, install completion
    /// and logout, so it must stay free of side effects beyond the UI and the throttled
    /// announcement load.
    /// </summary>
    private void ShowHome()
    {
        EmulatorNotice.Visibility = Visibility.Collapsed;
        LibraryTools.Visibility = Visibility.Collapsed;
        _homeVisible = true;
        GamesScroll.Visibility = Visibility.Collapsed;
        HomeDashboard.Visibility = Visibility.Visible;
        PageTitle.Text = "Ana Sayfa";
        PageSubTitle.Text = "Türkçe yamaların, güncellemelerin ve son işlemlerin.";
        StatusText.Text = _downloadInProgress ? "Kurulum sürüyor" : "Ana Sayfa";
        HomeDashboard.Children.Clear(); HomeDashboard.RowDefinitions.Clear(); HomeDashboard.ColumnDefinitions.Clear();
        HomeDashboard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.65, GridUnitType.Star) });
        HomeDashboard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        HomeDashboard.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.8, GridUnitType.Star) });
        HomeDashboard.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        HomeDashboard.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var recent = DashboardSection("Son Eklenen Türkçe Yamalar", 0, 0);
        foreach (var g in RecentGames.Latest(_homeGames))
            recent.Children.Add(DashboardGame(g, true));
        if (!RecentGames.Latest(_homeGames).Any())
            recent.Children.Add(DashboardText("Henüz öne çıkarılan yama bulunmuyor."));
        var news = DashboardSection("Duyurular", 0, 1);
        _newsPanel = news;
        RenderAnnouncements();
        // Fire-and-forget; the method catches its own failures and skips the request when there is
        // no token or the five-minute throttle applies.
        _ = LoadAnnouncementsAsync();
        var updates = DashboardSection("Güncelleme Bekleyenler", 1, 0);
        // Existing verified installations may predate the local version record.
        updates.Children.Add(DashboardText("Kayıtlı kurulum: " + _dashboardState.Installed.Count + " yama · Son kurulum/güncelleme: " +
            (_dashboardState.LastInstallAt?.ToString("dd.MM.yyyy HH:mm") ?? "Henüz kayıt yok"), 11));
        // Only games with a recorded install and a parseable newer version appear here, which is
        // why the hint below says older installs may lack a version record.
        var pending = _homeGames.Where(NeedsUpdate).ToList();
        updates.Children.Add(DashboardText(pending.Count > 0 ? pending.Count + " güncelleme mevcut" : "Doğrulanmış yeni sürüm bulunmuyor."));
        foreach (var g in pending) updates.Children.Add(DashboardGame(g, false));
        updates.ToolTip = "Yalnızca bu cihazda tamamlandığı doğrulanan kurulumlar ve karşılaştırılabilir sürümler kontrol edilir.";
        if (pending.Count == 0) updates.Children.Add(DashboardText("Önceki kurulumlar için sürüm kaydı bulunmayabilir.", 11));
        var actions = DashboardSection("Son İşlemler", 1, 1);
        foreach (var a in _dashboardState.Activities.Take(3)) actions.Children.Add(DashboardText(a));
        if (_dashboardState.Activities.Count == 0) actions.Children.Add(DashboardText("Bu cihazda henüz kayıtlı işlem yok."));
        var quick = new StackPanel(); quick.Children.Add(DashboardText("Hızlı İşlemler", 14, true));
        var wrap = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        // Reuses the scan handler, which navigates away from the dashboard to the scan page.
        var scan = MakeSettingButton("Oyunları Tara", () => ScanGames_Click(this, new RoutedEventArgs()));
        // An async lambda binds to the Func<Task> overload of MakeSettingButton, so the load is
        // awaited inside the click handler.
        var check = MakeSettingButton("Güncellemeleri Kontrol Et", async () => await LoadGamesAsync(forceRefresh: true));
        foreach (var b in new[] { scan, check }) { b.Margin = new Thickness(0, 0, 8, 0); wrap.Children.Add(b); }
        quick.Children.Add(wrap);
        Grid.SetRow(quick, 2); Grid.SetColumnSpan(quick, 2); HomeDashboard.Children.Add(quick);
    }

    /// <summary>
    /// Keeps only a weak reference to the button, so cards dropped by a re-render can be collected;
    /// the current state is applied at once, so a button created mid-download already shows
    /// progress.
    /// </summary>
    private void TrackAction(Button button, GameInfo game, bool compact)
    { _actions.Add((new WeakReference<Button>(button), game, compact)); ApplyAction(button, game, compact); }

    /// <summary>
    /// "owned" means this button's game is the one being installed. Example during an install of
    /// "abc" at 40%: the "abc" button reads "İndiriliyor %40", other licensed games read "İşlem
    /// sürüyor" and are disabled, and unlicensed games keep the purchase label and stay enabled. A
    /// blank slug always disables the button.
    /// </summary>
    private void ApplyAction(Button b, GameInfo g, bool compact)
    {
        bool owned = _downloadInProgress && string.Equals(g.Slug, _activeSlug, StringComparison.OrdinalIgnoreCase);
        b.Content = !owned ? (!g.Licensed ? "🛒 Satın Al" : _downloadInProgress ? "İşlem sürüyor" :
            NeedsUpdate(g) ? "Güncelle" : compact ? "Kur" : "⬇ Yamayı Kur") :
            (!_receiving || !_percent.HasValue ? (compact ? "İşleniyor…" : _operation) : "İndiriliyor %" + _percent);
        b.IsEnabled = !string.IsNullOrWhiteSpace(g.Slug) && (!g.Licensed || !_downloadInProgress);
        b.ToolTip = owned ? _activeTitle + " · " + _operation : null;
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not skip entries, prunes buttons that have been
    /// collected, and re-renders the Downloads page when it is the current page.
    /// </summary>
    private void SetOperation(string text, int? percent = null)
    {
        _operation = text; _percent = percent;
        for (int i = _actions.Count - 1; i >= 0; i--)
        {
            var (reference, game, compact) = _actions[i];
            if (reference.TryGetTarget(out Button? button)) ApplyAction(button, game, compact);
            else _actions.RemoveAt(i);
        }
        if (!_homeVisible && PageTitle.Text == "İndirmeler") RenderDownloads();
    }

    /// <summary>
    /// Shows a single card with the active title and operation text; the progress bar appears only
    /// during a download and stays indeterminate while no percentage is known.
    /// </summary>
    private void RenderDownloads()
    {
        GamesList.Items.Clear();
        var card = MakeInfoCard(string.IsNullOrEmpty(_activeTitle) ? "İndirmeler" : _activeTitle,
            string.IsNullOrEmpty(_operation) ? "Henüz başlatılmış indirme yok." : _operation);
        if (_downloadInProgress && card.Child is StackPanel stack)
        {
            var progress = new ProgressBar
            {
                Height = 12, Margin = new Thickness(0, 16, 0, 0), Maximum = 100,
                Value = _percent ?? 0, IsIndeterminate = !_percent.HasValue
            }; stack.Children.Add(progress);
        }
        GamesList.Items.Add(card);
    }
    /// <summary>
    /// Renders the cached list at once, filtered to emulator games by the page title, then reloads
    /// from the server.
    /// </summary>
    private async void Emulator_Click(object sender, RoutedEventArgs e)
    {
        ShowList(); PageTitle.Text = "Emülatör"; PageSubTitle.Text = "Emülatör oyunları için Türkçe yamalar.";
        RenderGames(_homeGames); await LoadGamesAsync();
    }
    /// <summary>
    /// Returns an empty string when the dialog is cancelled, and the install flow then stops.
    /// </summary>
    private string SelectEmulatorPatchFolder(GameInfo game)
    {
        var dlg = new OpenFolderDialog
        {
            Title = game.Title + " — Yama için hedef oyun klasörünü seçin",
            Multiselect = false
        };
        if (dlg.ShowDialog(this) != true)
            return "";
        return dlg.FolderName;
    }

    private void LibrarySearch_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => RefreshLibraryFilter();
    private void LibraryFilter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => RefreshLibraryFilter();
    /// <summary>
    /// IsInitialized guards against change events raised while XAML is still loading; only the
    /// library page is re-rendered.
    /// </summary>
    private void RefreshLibraryFilter() { if (IsInitialized && !_homeVisible && PageTitle.Text == "Kütüphane") RenderGames(_homeGames, filterLicensedOnly: true); }
    /// <summary>
    /// Each call takes a new id and hides the banner after 8 seconds only if no newer banner or
    /// dismissal has occurred since, so a banner shown 5 seconds after another gets its full 8
    /// seconds.
    /// </summary>
    private async void ShowNotification(string title, string detail)
    {
        int sequence = ++_notificationSequence;
        NotificationTitle.Text = title; NotificationDetail.Text = detail; NotificationBanner.Visibility = Visibility.Visible;
        await Task.Delay(TimeSpan.FromSeconds(8));
        if (sequence == _notificationSequence) NotificationBanner.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Bumping the id makes every pending delayed hide stale.
    /// </summary>
    private void DismissNotification_Click(object sender, RoutedEventArgs e) { _notificationSequence++; NotificationBanner.Visibility = Visibility.Collapsed; }

    private async void RestoreSessionOnLoaded(object sender, RoutedEventArgs e)
    {
        await RestoreSessionAsync();
    }

    private async void RetrySession_Click(object sender, RoutedEventArgs e)
    {
        await RestoreSessionAsync();
    }

    /// <summary>
    /// Prevents overlapping restores from the Loaded event and the retry button.
    /// </summary>
    private bool _restoringSession;

    /// <summary>
    /// Disables the login view and runs Security.GetHwid on a worker thread, then validates the
    /// saved token. On "ok" it opens the main view and forces a list load. Otherwise the in-memory
    /// token is cleared; the four listed codes also erase the saved token, while any other failure
    /// or exception keeps it and shows the retry button.
    /// </summary>
    private async Task RestoreSessionAsync()
    {
        if (_restoringSession)
            return;

        _restoringSession = true;

        try
        {
            LoginView.IsEnabled = false;
            RetrySessionButton.Visibility = Visibility.Collapsed;
            LoginMessage.Text = "Oturumunuz doğrulanıyor...";

            await Task.Run(() => Security.GetHwid());
            _api.Token = _settings.Token;

            var validation = await _api.ValidateSessionAsync();

            if (validation.Status == "ok")
            {
                UserText.Text = validation.User?.Email ?? _settings.Email;
                LoginMessage.Text = "";
                LogoutButton.Visibility = Visibility.Visible;

                LoginView.Visibility = Visibility.Collapsed;
                MigrationView.Visibility = Visibility.Collapsed;
                MainView.Visibility = Visibility.Visible;

                ShowHome();
                await LoadGamesAsync(forceRefresh: true);
                return;
            }

            _api.Token = "";
            LoginMessage.Text = validation.Message;

            if (validation.Code == "SESSION_INVALID" ||
                validation.Code == "DEVICE_LOCKED" ||
                validation.Code == "DEVICE_UNBOUND" ||
                validation.Code == "ACCOUNT_DISABLED")
            {
                _settings.Token = "";
                AppSettingsService.Save(_settings);
            }
            else
            {
                RetrySessionButton.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            _api.Token = "";
            LoginMessage.Text = "Otomatik giriş tamamlanamadı: " + ex.Message;
            RetrySessionButton.Visibility = Visibility.Visible;
        }
        finally
        {
            LoginView.IsEnabled = true;
            _restoringSession = false;
        }
    }

    private readonly AppConfig _config = AppConfigService.Load();
    private readonly ApiClient _api = new();
    private readonly DownloadService _downloader = new();
    private readonly SecurePatchService _securePatch = new();
    private LauncherSettings _settings = AppSettingsService.Load();
    private string _legacyEmail = "";

    /// <summary>
    /// Builds the UI and then initializes in order: API base URL, dashboard state, refresh timer,
    /// and a first ShowHome. The window is fixed at 1180x720 because the minimum and maximum equal
    /// the size. With remember-me and a saved token, the session check is deferred to Loaded and
    /// the constructor returns early without the login placeholder.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _api.BaseUrl = _config.ApiUrl;
        LoadDashboardState();
        StartCatalogRefresh();
        ShowHome();
        LoginMessage.Text = "";
        Title = VersionInfo.WindowTitle;

        try
        {
            LoginVersionText.Text = VersionInfo.DisplayName;
            SideVersionText.Text = VersionInfo.DisplayName;
            PageSubTitle.Text = VersionInfo.LauncherName;
        }
        catch { }
        WindowState = WindowState.Normal;
        ResizeMode = ResizeMode.CanResize;
        Width = 1180;
        Height = 720;
        MinWidth = 1180;
        MinHeight = 720;
        MaxWidth = 1180;
        MaxHeight = 720;
        ResizeMode = ResizeMode.CanMinimize;
        _settings = AppSettingsService.Load();

        if (_settings.RememberMe)
        {
            EmailBox.Text = _settings.Email;
            RememberMeBox.IsChecked = true;

            if (!string.IsNullOrWhiteSpace(_settings.Token))
            {
                LoginMessage.Text = "Oturumunuz doğrulanıyor...";
                LoginView.IsEnabled = false;
                // Deferring to Loaded lets the window appear before the asynchronous validation
                // runs.
                Loaded += RestoreSessionOnLoaded;
                return;
            }
        }

        AddPlaceholderGames();
    }

    /// <summary>
    /// Three migration statuses switch to the migration view and store the email for the code and
    /// migrate calls; any other non-ok status shows the server message or a generic one. The
    /// finally block re-enables the login view on every path, including success.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        LoginMessage.Text = "Giriş yapılıyor...";
        LoginView.IsEnabled = false;

        try
        {
            await Task.Run(() => Security.GetHwid());
            var email = EmailBox.Text.Trim();
            var r = await _api.LoginAsync(email, PasswordBox.Password);

            if (r.Status == "ok")
            {
                await CompleteLoginAsync(r, email);
                return;
            }

            if (r.Status == "migration_required" || r.Status == "legacy_password_required" || r.Status == "legacy_migration_required")
            {
                _legacyEmail = email;
                MigrateEmailText.Text = email;
                MigrateMessage.Text = "Eski hesabın bulundu. Lisansların korunacak. E-postana kod gönderip yeni MIVALIO şifresi oluştur.";
                LoginView.Visibility = Visibility.Collapsed;
                MigrationView.Visibility = Visibility.Visible;
                return;
            }

            LoginMessage.Text = string.IsNullOrWhiteSpace(r.Message) ? "Giriş başarısız." : r.Message;
        }
        catch (Exception ex)
        {
            LoginMessage.Text = "API bağlantı hatası: " + ex.Message;
        }
        finally
        {
            LoginView.IsEnabled = true;
        }
    }

    /// <summary>
    /// The token is set first so the final forced load runs in the new session. With remember-me
    /// checked, the saved settings are replaced with the new email and token while GamePaths is
    /// carried over; otherwise AppSettingsService.Clear runs. In both cases _settings is then
    /// reloaded from storage.
    /// </summary>
    private async Task CompleteLoginAsync(ApiResponse<object> r, string fallbackEmail)
    {
        _api.Token = r.Token;

        var loginEmail = r.User != null && !string.IsNullOrWhiteSpace(r.User.Email) ? r.User.Email : fallbackEmail;
        UserText.Text = loginEmail;
        LoginMessage.Text = "";
        MigrateMessage.Text = "";
        LogoutButton.Visibility = Visibility.Visible;
        LoginView.Visibility = Visibility.Collapsed;
        MigrationView.Visibility = Visibility.Collapsed;
        MainView.Visibility = Visibility.Visible;
        ShowHome();

        if (RememberMeBox.IsChecked == true)
        {
            // Keep Steam/Epic/Ubisoft game paths while switching the normal login token.
            AppSettingsService.Save(new LauncherSettings
            {
                RememberMe = true,
                Email = loginEmail,
                Token = r.Token,
                GamePaths = _settings.GamePaths
            });
        }
        else
        {
            AppSettingsService.Clear();
        }
        _settings = AppSettingsService.Load();

        await LoadGamesAsync(forceRefresh: true);
    }

    /// <summary>
    /// Only reports the result; the form stays enabled and the user still has to log in.
    /// </summary>
    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        LoginMessage.Text = "Üyelik oluşturuluyor...";
        try
        {
            var r = await _api.RegisterAsync(EmailBox.Text.Trim(), PasswordBox.Password);
            LoginMessage.Text = r.Status == "ok" ? "Üyelik oluşturuldu. Şimdi giriş yapabilirsin." : r.Message;
        }
        catch (Exception ex)
        {
            LoginMessage.Text = "API bağlantı hatası: " + ex.Message;
        }
    }

    /// <summary>
    /// Sends to the email stored when the login response asked for migration.
    /// </summary>
    private async void SendMigrationCode_Click(object sender, RoutedEventArgs e)
    {
        MigrateMessage.Text = "Kod gönderiliyor...";
        try
        {
            var r = await _api.LegacySendCodeAsync(_legacyEmail);
            MigrateMessage.Text = r.Status == "ok" ? "Doğrulama kodu e-postana gönderildi." : r.Message;
        }
        catch (Exception ex)
        {
            MigrateMessage.Text = "API bağlantı hatası: " + ex.Message;
        }
    }

    /// <summary>
    /// On success it finishes exactly like a normal login, with the legacy email as the fallback
    /// display name.
    /// </summary>
    private async void MigrateAccount_Click(object sender, RoutedEventArgs e)
    {
        MigrateMessage.Text = "Hesap aktarılıyor...";
        try
        {
            var r = await _api.LegacyMigrateAsync(_legacyEmail, CodeBox.Text.Trim(), NewPasswordBox.Password, NewPasswordAgainBox.Password);

            if (r.Status == "ok")
            {
                await CompleteLoginAsync(r, _legacyEmail);
                return;
            }

            MigrateMessage.Text = string.IsNullOrWhiteSpace(r.Message) ? "Aktarım başarısız." : r.Message;
        }
        catch (Exception ex)
        {
            MigrateMessage.Text = "API bağlantı hatası: " + ex.Message;
        }
    }

    private void BackToLogin_Click(object sender, RoutedEventArgs e)
    {
        MigrationView.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Visible;
        LoginMessage.Text = "";
    }


    /// <summary>
    /// Starts a forced announcement reload alongside the games reload and awaits it afterwards, so
    /// both requests run at the same time.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        var news = LoadAnnouncementsAsync(true);
        await LoadGamesAsync(filterStoreOnly: PageTitle.Text == "Mağaza", filterLicensedOnly: PageTitle.Text == "Kütüphane", forceRefresh: true);
        await news;
    }

    private void Home_Click(object sender, RoutedEventArgs e)
    {
        ShowHome();
    }

    private async void Games_Click(object sender, RoutedEventArgs e)
    {
        ShowList();
        PageTitle.Text = "Kütüphane";
        PageSubTitle.Text = "Sadece lisanslı yamaların burada görünür.";
        await LoadGamesAsync(filterLicensedOnly: true);
    }

    private async void Store_Click(object sender, RoutedEventArgs e)
    {
        ShowList();
        PageTitle.Text = "Mağaza";
        PageSubTitle.Text = "Lisansın olmayan yamaları satın alabilirsin.";
        await LoadGamesAsync(filterStoreOnly: true);
    }

    /// <summary>
    /// True from the start of a licensed install until its finally block; it blocks loads, scans,
    /// logout and other installs.
    /// </summary>
    private bool _downloadInProgress;
    private bool _scanInProgress;

    /// <summary>
    /// Captures the token, then after each await checks that the token is unchanged and the user is
    /// still on this page before touching the UI. Found paths are merged into saved settings even
    /// if the user has navigated away, because that step only checks the token. Emulator games are
    /// left out of the scan.
    /// </summary>
    private async void ScanGames_Click(object sender, RoutedEventArgs e)
    {
        if (_scanInProgress || _downloadInProgress) return;
        _scanInProgress = true;
        string scanToken = _api.Token;
        ShowList();
        PageTitle.Text = "Bilgisayarım";
        PageSubTitle.Text = "Steam, Epic ve Ubisoft kütüphanelerindeki MIVALIO destekli oyunları tara.";
        StatusText.Text = "Oyunlar taranıyor...";
        GamesList.Items.Clear();
        GamesList.Items.Add(MakeInfoCard("🔍 Tarama başladı", "Steam / Epic / Ubisoft kütüphaneleri kontrol ediliyor..."));

        try
        {
            var response=await _api.MyGamesAsync();
            if(scanToken!=_api.Token || _homeVisible || PageTitle.Text!="Bilgisayarım") return;
            if(response.Status!="ok")
            {
                StatusText.Text = "Oyun listesi alınamadı";
                GamesList.Items.Clear();
                GamesList.Items.Add(MakeInfoCard("Oyun listesi alınamadı", string.IsNullOrWhiteSpace(response.Message) ? "API hata verdi." : response.Message));
                return;
            }

            var games=NormalizeGames(response.Games ?? response.Data ?? new());
            if(games.Count==0)
            {
                StatusText.Text = "Tarama için oyun listesi yok";
                GamesList.Items.Clear();
                GamesList.Items.Add(MakeInfoCard("Oyun listesi yok", "Önce giriş yapıp canlı oyun listesinin yüklenmesini bekle."));
                return;
            }

            var scanGames=games.Where(g=>!g.IsEmulator).Select(x=>(x.Slug,x.Title)).ToArray();
            // The scan runs on a worker thread, and the merge and save happen back on the UI
            // thread.
            var found=await Task.Run(()=>GamePathScannerService.ScanKnownGames(scanGames));
            if(scanToken!=_api.Token) return;

            foreach(var kv in found) _settings.GamePaths[kv.Key]=kv.Value;
            AppSettingsService.Save(_settings);

            if(scanToken!=_api.Token || _homeVisible || PageTitle.Text!="Bilgisayarım") return;
            GamesList.Items.Clear();
            StatusText.Text = "Tarama tamamlandı";
            GamesList.Items.Add(MakeInfoCard("🖥 Bilgisayarım", "MIVALIO destekli kurulu oyun: " + found.Count + "\nKayıtlı oyun yolu: " + _settings.GamePaths.Count));
            if(found.Count==0) GamesList.Items.Add(MakeInfoCard("Kurulu destekli oyun bulunamadı", "Steam/Epic/Ubisoft kütüphaneleri tarandı ama eşleşen oyun bulunamadı."));
            foreach(var item in found.OrderBy(x=>x.Key))
            {
                var g=games.FirstOrDefault(x=>string.Equals(x.Slug,item.Key,StringComparison.OrdinalIgnoreCase));
                var title=g!=null && !string.IsNullOrWhiteSpace(g.Title)?g.Title:item.Key.ToUpperInvariant();
                GamesList.Items.Add(MakeInfoCard("🟢 "+title,"Kurulu yol:\n"+item.Value));
            }
        }
        catch(Exception ex)
        {
            if(scanToken!=_api.Token || _homeVisible || PageTitle.Text!="Bilgisayarım") return;
            StatusText.Text = "Tarama hatası";
            GamesList.Items.Clear();
            GamesList.Items.Add(MakeInfoCard("Tarama hatası", ex.Message));
        }
        finally{_scanInProgress=false;}
    }

    private void Downloads_Click(object sender, RoutedEventArgs e)
    {
        ShowList(); PageTitle.Text = "İndirmeler"; PageSubTitle.Text = "Aktif indirmeler ve kurulum geçmişi."; StatusText.Text = "İndirmeler"; RenderDownloads();
    }

    /// <summary>
    /// Rebuilds the settings page as a set of cards each time it is opened; values such as the path
    /// count are read at build time.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        ShowList();
        PageTitle.Text = "Ayarlar";
        PageSubTitle.Text = "Oyun yolları, hesap ve bakım ayarları.";
        StatusText.Text = "Ayarlar";
        GamesList.Items.Clear();

        GamesList.Items.Add(MakeSettingsCard("🎮 Oyun Yolları", new UIElement[]
        {
            MakeSettingText("Kayıtlı oyun yolu sayısı", _settings.GamePaths.Count.ToString()),
            MakeSettingButton("Oyunları Otomatik Tara", () => ScanGames_Click(this, new RoutedEventArgs())),
            MakeSettingButton("Kayıtlı Yolları Göster", () =>
            {
                if (_settings.GamePaths.Count == 0)
                {
                    MessageBox.Show("Henüz kayıtlı oyun yolu yok.", "MIVALIO");
                    return;
                }

                MessageBox.Show(string.Join("\n", _settings.GamePaths.Select(x => x.Key + " = " + x.Value)), "Kayıtlı Oyun Yolları");
            }),
            MakeSettingButton("Oyun Yollarını Sıfırla", () =>
            {
                _settings.GamePaths.Clear();
                AppSettingsService.Save(_settings);
                MessageBox.Show("Kayıtlı oyun yolları temizlendi.", "MIVALIO");
                // Calling the handler again rebuilds the page so the path count shows zero.
                Settings_Click(sender, e);
            }),
            MakeSettingText("Bilgi", "Oyun otomatik bulunamazsa kurulumda bir kez EXE seçtirir; sonra yolu hatırlar.")
        }));

        GamesList.Items.Add(MakeSettingsCard("👤 Hesap", new UIElement[]
        {
            MakeSettingText("Kullanıcı", UserText.Text),
            MakeSettingText("Lisans sayısı", LicensedCountText.Text),
            MakeSettingButton("Parolayı Değiştir", () =>
            {
                MessageBox.Show("Parola değiştirme API modülü sonraki adımda bağlanacak.", "MIVALIO");
            }),
            MakeSettingButton("Hesap Bilgilerini Yenile", async () =>
            {
                await LoadGamesAsync(forceRefresh: true);
                MessageBox.Show("Hesap ve lisans bilgileri yenilendi.", "MIVALIO");
            }),
            MakeSettingButton("Çıkış Yap", () => Logout_Click(this, new RoutedEventArgs()))
        }));

        GamesList.Items.Add(MakeSettingsCard("🔐 Güvenlik", new UIElement[]
        {
            MakeSettingCheck("Beni Hatırla", RememberMeBox.IsChecked == true),
            MakeSettingText("Oturum", string.IsNullOrWhiteSpace(_api.Token) ? "Kapalı" : "Aktif"),
            MakeSettingButton("Kayıtlı Oturumu Temizle", () =>
            {
                AppSettingsService.Clear();
                _settings = AppSettingsService.Load();
                RememberMeBox.IsChecked = false;
                MessageBox.Show("Kayıtlı oturum temizlendi.", "MIVALIO");
            })
        }));

        GamesList.Items.Add(MakeSettingsCard("🌐 Sunucu", new UIElement[]
        {
            MakeSettingText("Bağlantı", "🟢 MIVALIO Sunucusuna Bağlı"),
            MakeSettingText("Launcher", GetLauncherVersionText()),
            MakeSettingText("API", "Gizli"),
            MakeSettingText("Protokol", "Patch v3"),
            MakeSettingButton("Sunucuyu Test Et", async () =>
            {
                try
                {
                    var r = await _api.MyGamesAsync();
                    MessageBox.Show(r.Status == "ok" ? "Sunucu bağlantısı başarılı." : "Sunucu cevap verdi ama hata döndürdü: " + r.Message, "MIVALIO");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Sunucu bağlantı hatası: " + ex.Message, "MIVALIO");
                }
            })
        }));

        GamesList.Items.Add(MakeSettingsCard("🌐 Bağlantı Tanılama", new UIElement[]
        {
            MakeSettingButton("API Bağlantı Testi", async () => await RunConnectionDiagnosticsAsync()),
            MakeSettingText("Bilgi", "Bu test site, panel, API ve latest.json yanıt sürelerini ölçer. 12031/reset hatasını hangi noktada aldığımızı gösterir.")
        }));

        GamesList.Items.Add(MakeSettingsCard("🛠 Bakım", new UIElement[]
        {
            MakeSettingButton("Geçici Dosyaları Temizle", () =>
            {
                try
                {
                    var launcherTemp = Path.Combine(Path.GetTempPath(), "MIVALIOLauncher");
                    var patchTemp = Path.Combine(Path.GetTempPath(), "MIVALIO_SecurePatch");
                    // Both temporary folders are deleted recursively; a locked file raises an
                    // exception and triggers the error message, which may leave partly deleted
                    // content.
                    if (Directory.Exists(launcherTemp)) Directory.Delete(launcherTemp, true);
                    if (Directory.Exists(patchTemp)) Directory.Delete(patchTemp, true);
                    MessageBox.Show("Geçici dosyalar temizlendi.", "MIVALIO");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Temizleme hatası: " + ex.Message, "MIVALIO");
                }
            }),
            MakeSettingButton("Hata Kayıtlarını Göster", () =>
            {
                var win = new ErrorLogWindow { Owner = this };
                win.ShowDialog();
            })
        }));
    }

    /// <summary>
    /// Fetches the list, discards the result if the token changed meanwhile, and updates the
    /// counters and the current page. A server message about a missing session sends the user back
    /// to login while keeping the email and game paths saved. Quiet polls never show errors, and
    /// they skip re-rendering when the list is unchanged.
    /// </summary>
    private async Task LoadGamesAsync(bool filterStoreOnly = false, bool filterLicensedOnly = false, bool forceRefresh = false, bool quiet = false)
    {
        // Polling must not disturb an armed installation or its selected page.
        if (_downloadInProgress)
        {
            if (!_homeVisible && (PageTitle.Text == "Kütüphane" || PageTitle.Text == "Mağaza" || PageTitle.Text == "Emülatör"))
                RenderGames(_homeGames, PageTitle.Text == "Mağaza", PageTitle.Text == "Kütüphane");
            return;
        }
        // Only one load at a time; a second call returns without waiting for the first.
        if (_loadingGames) return;

        _loadingGames = true;
        try
        {
        string sessionBefore = _api.Token;
        if (!quiet)
        {
            ServerStatusText.Text = "BAĞLANIYOR";
            StatusText.Text = "Yükleniyor...";
        }

        var response = await _api.MyGamesAsync();
        if (sessionBefore != _api.Token) return;

        if (response.Status != "ok")
        {
            var msg = string.IsNullOrWhiteSpace(response.Message) ? "API hata verdi." : response.Message;
            // Session expiry is recognized only by these message fragments; other error texts take
            // the normal error path.
            if (msg.Contains("Oturum bulunamadı") || msg.Contains("Tekrar giriş yap"))
            {
                AppSettingsService.Save(new LauncherSettings
                {
                    RememberMe = true,
                    Email = _settings.Email,
                    Token = "",
                    GamePaths = _settings.GamePaths
                });
                _settings = AppSettingsService.Load();

                _api.Token = "";
                _homeGames.Clear();
                LicensedCountText.Text = "0";
                StoreCountText.Text = "0";
                ServerStatusText.Text = "OTURUM YOK";
                LogoutButton.Visibility = Visibility.Collapsed;
                MainView.Visibility = Visibility.Collapsed;
                MigrationView.Visibility = Visibility.Collapsed;
                LoginView.Visibility = Visibility.Visible;
                UserText.Text = "Giriş yapılmadı";

                if (string.IsNullOrWhiteSpace(EmailBox.Text) && !string.IsNullOrWhiteSpace(_settings.Email))
                    EmailBox.Text = _settings.Email;
                RememberMeBox.IsChecked = true;
                PasswordBox.Clear();
                LoginMessage.Text = "";

                GamesList.Items.Clear();
                AddPlaceholderGames();
                return;
            }

            if (quiet) return;
            ServerStatusText.Text = "HATA";

            if (_homeVisible)
            {
                ShowHome();
                StatusText.Text = "Liste yenilenemedi";
                return;
            }

            StatusText.Text = "Hata";
            GamesList.Items.Clear();
            GamesList.Items.Add(MakeInfoCard("Oyunlar alınamadı", msg));
            return;
        }

        var games = NormalizeGames(response.Games ?? response.Data ?? new());
        // Runs before the unchanged check, so every successful quiet poll still records licenses
        // and may show the newly-licensed banner.
        ObserveCatalog(games);
        // Compares element by element in order, so a reordered list counts as changed. Fields that
        // are not compared, such as description or cover, do not trigger a re-render on a quiet
        // poll, and in that case the status texts are left untouched.
        if (quiet && games.Count == _homeGames.Count && games.Zip(_homeGames).All(pair =>
            pair.First.Slug == pair.Second.Slug && pair.First.IsEmulator == pair.Second.IsEmulator &&
            pair.First.NupVersion == pair.Second.NupVersion && pair.First.Licensed == pair.Second.Licensed &&
            PatchVersion(pair.First) == PatchVersion(pair.Second) && pair.First.Title == pair.Second.Title))
            return;
        StatusText.Text = "Bağlandı";
        ServerStatusText.Text = "ÇEVRİMİÇİ";
        _homeGames = games;

        LicensedCountText.Text = games.Count(x => x.Licensed).ToString();
        StoreCountText.Text = games.Count(x => !x.Licensed).ToString();

        if (_homeVisible)
        {
            ShowHome();
            return;
        }

        // Only catalog pages are re-rendered; the settings, downloads and scan pages keep their
        // content.
        if (PageTitle.Text == "Kütüphane" || PageTitle.Text == "Mağaza" || PageTitle.Text == "Emülatör")
            RenderGames(games, filterStoreOnly: PageTitle.Text == "Mağaza", filterLicensedOnly: PageTitle.Text == "Kütüphane");
        }
        catch (Exception ex)
        {
            // Quiet failures are only traced by exception type, and the UI is left as it was.
            if (quiet) { Trace.TraceWarning("Background catalog refresh failed: " + ex.GetType().Name); return; }
            ServerStatusText.Text = "ÇEVRİMDIŞI";
            if (_homeVisible)
            {
                ShowHome();
                StatusText.Text = "Bağlantı hatası";
                return;
            }

            StatusText.Text = "Bağlantı hatası";
            GamesList.Items.Clear();
            GamesList.Items.Add(MakeInfoCard("Sunucuya ulaşılamadı", ex.Message));
        }
        finally { _loadingGames = false; }
    }

    /// <summary>
    /// Keys each game by slug, or by title when the slug is blank, and skips blank keys and the
    /// names "bahis", "test" and "demo". Keys compare case-insensitively, but only the filter check
    /// trims. On a duplicate the first entry stays unless a later one is licensed and the kept one
    /// is not: ["Abc" unlicensed, "abc" licensed] leaves the licensed entry.
    /// </summary>
    private static List<GameInfo> NormalizeGames(IEnumerable<GameInfo> rawGames)
    {
        var map = new Dictionary<string, GameInfo>(StringComparer.OrdinalIgnoreCase);

        foreach (var g in rawGames)
        {
            var key = string.IsNullOrWhiteSpace(g.Slug) ? g.Title : g.Slug;
            if (string.IsNullOrWhiteSpace(key)) continue;

            var normalized = key.Trim().ToLowerInvariant();
            if (normalized == "bahis" || normalized == "test" || normalized == "demo") continue;

            if (!map.ContainsKey(key))
            {
                map[key] = g;
            }
            else if (g.Licensed && !map[key].Licensed)
            {
                map[key] = g;
            }
        }

        return map.Values.ToList();
    }

    /// <summary>
    /// The counters always reflect the full list passed in, before any page filter. After that it
    /// applies the emulator, store or library filters, sets the top margin (94 under the emulator
    /// notice, 58 under the library tools), and lists licensed games first and then by title.
    /// </summary>
    private void RenderGames(List<GameInfo> games, bool filterStoreOnly = false, bool filterLicensedOnly = false, string? infoTitle = null, string? infoMessage = null)
    {
        LicensedCountText.Text = games.Count(x => x.Licensed).ToString();
        StoreCountText.Text = games.Count(x => !x.Licensed).ToString();

        if (PageTitle.Text == "Emülatör")
            games = games.Where(g => g.IsEmulator).ToList();
        if (filterStoreOnly)
            games = games.Where(x => !x.Licensed).ToList();
        if (filterLicensedOnly)
            games = games.Where(x => x.Licensed).ToList();

        LibraryTools.Visibility = filterLicensedOnly ? Visibility.Visible : Visibility.Collapsed;
        EmulatorNotice.Visibility = PageTitle.Text == "Emülatör" ? Visibility.Visible : Visibility.Collapsed;
        GamesScroll.Margin = new Thickness(0, PageTitle.Text == "Emülatör" ? 94 : filterLicensedOnly ? 58 : 0, 0, 0);
        if (filterLicensedOnly)
        {
            // Selection index 4 narrows the list to favorites here, before LibraryFilter.Apply
            // receives the search text, the same index and the installed and update predicates.
            if (LibraryFilterBox.SelectedIndex == 4)
                games = games.Where(g => _catalog.Favorites.Contains(CatalogKey(g))).ToList();
            games = LibraryFilter.Apply(games, LibrarySearch.Text, LibraryFilterBox.SelectedIndex,
                g => _dashboardState.Installed.ContainsKey(g.Slug.ToLowerInvariant()), NeedsUpdate).ToList();
        }
        GamesList.Items.Clear();

        if (!string.IsNullOrWhiteSpace(infoTitle) || !string.IsNullOrWhiteSpace(infoMessage))
            GamesList.Items.Add(MakeInfoCard(infoTitle ?? "Bilgi", infoMessage ?? ""));

        if (games.Count == 0)
        {
            // The empty card is added after any optional info card.
            GamesList.Items.Add(MakeInfoCard(
                PageTitle.Text == "Emülatör" ? "Henüz emülatör yaması yok" : "Oyun bulunamadı",
                "Bu bölümde gösterilecek oyun yok."));
            return;
        }

        foreach (var g in games.OrderByDescending(x => x.Licensed).ThenBy(x => x.Title))
            GamesList.Items.Add(MakeGameCard(g));
        // Runs after the items are added so the new cards get their widths immediately.
        FitGameCards();
    }

    private void AddPlaceholderGames()
    {
        GamesList.Items.Clear();
        GamesList.Items.Add(MakeInfoCard("Giriş bekleniyor", "Oyunları görmek, satın almak veya kurmak için giriş yap."));
    }

    private static string MakeSafeBuyUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        url = url.Trim();
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return url;
        return "https://" + url;
    }

    /// <summary>
    /// For absolute URLs, the listed web-host prefixes are rewritten to the HTTPS API host; the
    /// longer prefixes with the patch path are replaced before the bare host ones, otherwise the
    /// path segment would remain. "/uploads/..." and "uploads/..." are joined to the API host, and
    /// any other value is treated as a file name under uploads/covers, so "a.jpg" becomes
    /// .../uploads/covers/a.jpg.
    /// </summary>
    private static string MakeSafeImageUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        url = url.Trim();
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return url
                .Replace("https://www.mivalio.example/mivalio_patch_v3/", "https://api.mivalio.example/")
                .Replace("http://www.mivalio.example/mivalio_patch_v3/", "https://api.mivalio.example/")
                .Replace("https://www.mivalio.example/", "https://api.mivalio.example/")
                .Replace("http://www.mivalio.example/", "https://api.mivalio.example/");
        }
        if (url.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase)) return "https://api.mivalio.example" + url;
        if (url.StartsWith("uploads/", StringComparison.OrdinalIgnoreCase)) return "https://api.mivalio.example/" + url;
        return "https://api.mivalio.example/uploads/covers/" + url;
    }

    /// <summary>
    /// The tag lets FitGameCards size this card. The catalog row comes first, then the cover or a
    /// placeholder, then the title, version, Nup version for emulator games, license state, a
    /// description clipped to 34 pixels high, and the action button.
    /// </summary>
    private Border MakeGameCard(GameInfo g)
    {
        var card=CardBase();
        card.Tag = "GameCard";

        var stack = new StackPanel();
        stack.Children.Add(MakeCatalogActions(g));
        string rawCover = !string.IsNullOrWhiteSpace(g.CoverUrl) ? g.CoverUrl : g.CoverImage;
        string coverUrl = MakeSafeImageUrl(rawCover);

        if (!string.IsNullOrWhiteSpace(coverUrl))
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(coverUrl, UriKind.Absolute);
                // OnLoad and IgnoreImageCache make each card load the cover fresh and hold the
                // decoded image instead of the source stream.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.EndInit();

                var image = new System.Windows.Controls.Image
                {
                    Height = 92,
                    Stretch = System.Windows.Media.Stretch.UniformToFill,
                    Source = bitmap
                };

                stack.Children.Add(new Border
                {
                    Height = 92,
                    CornerRadius = new CornerRadius(14),
                    ClipToBounds = true,
                    Margin = new Thickness(0, 0, 0, 10),
                    Child = image
                });
            }
            catch
            {
                stack.Children.Add(MakeCoverPlaceholder(g));
            }
        }
        else
        {
            stack.Children.Add(MakeCoverPlaceholder(g));
        }

        stack.Children.Add(new TextBlock { Text = g.Title, Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.Black, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = "Yama sürümü: " + (string.IsNullOrWhiteSpace(PatchVersion(g)) ? "-" : PatchVersion(g)), Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(0, 5, 0, 0) });
        if (g.IsEmulator) stack.Children.Add(new TextBlock { Text = "Uyumlu Nup sürümü: " + (string.IsNullOrWhiteSpace(g.NupVersion) ? "Belirtilmedi" : g.NupVersion.Trim()), Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock
        {
            Text = g.Licensed ? "🟢 Lisans Aktif" : "🔒 Lisans Yok",
            Foreground = g.Licensed ? (Brush)FindResource("Good") : (Brush)FindResource("Danger"),
            Margin = new Thickness(0, 5, 0, 8)
        });

        // Notes is shown only when Description is blank.
        string desc = !string.IsNullOrWhiteSpace(g.Description) ? g.Description : g.Notes;
        if (!string.IsNullOrWhiteSpace(desc))
        {
            stack.Children.Add(new TextBlock
            {
                Text = desc,
                Foreground = (Brush)FindResource("Muted"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14),
                MaxHeight = 34
            });
        }

        stack.Children.Add(MakeGameAction(g));
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// The initial label is replaced right away by TrackAction through ApplyAction. For licensed
    /// games a click runs the install: it finds the folder, requests a download URL, downloads with
    /// progress, runs the installer, and records the result. For unlicensed games it requests a
    /// purchase code, checks the returned link strictly, shows the code, and opens the browser.
    /// </summary>
    private Button MakeGameAction(GameInfo g, bool compact = false)
    {
        var btn = new Button
        {
            Content = g.Licensed ? "⬇ Kur / Güncelle" : "🛒 Satın Al",
            Margin = new Thickness(0, 8, 0, 0)
        };

        btn.Click += async (_, _) =>
        {
            if (g.Licensed)
            {
                // Only one install may run at a time across all cards.
                if (_downloadInProgress)
                {
                    MessageBox.Show("Başka bir kurulum/indirme işlemi devam ediyor. Bitmesini bekle.", "MIVALIO");
                    return;
                }
                string outcome = "İşlem tamamlanmadı.";
                try
                {
                    // The active slug is set before the first SetOperation so the matching button
                    // switches to its progress label; raising _sequence makes progress callbacks
                    // from an earlier install ignored.
                    _downloadInProgress = true; _activeSlug = g.Slug; _activeTitle = g.Title; _sequence++;
                    SetOperation("Kurulum hazırlanıyor...");
                    string gameDir;
                    if (g.IsEmulator)
                    {
                        // Cancelling the folder picker returns through finally with the outcome
                        // "İşlem tamamlanmadı.".
                        gameDir = SelectEmulatorPatchFolder(g);
                        if (string.IsNullOrWhiteSpace(gameDir))
                            return;
                    }
                    else
                        gameDir = await GuessGameDirAsync(g.Slug, g.Title);
                    if (string.IsNullOrWhiteSpace(gameDir))
                    {
                        MessageBox.Show("Oyun klasörü otomatik bulunamadı. Açılan pencerede oyunun EXE dosyasını seç. Bu yol bir kere kaydedilecek.", "MIVALIO");
                        // AskAndSaveGameDir may still return an empty path; that path leads to the
                        // interactive installer further down.
                        gameDir = AskAndSaveGameDir(g.Slug, g.Title);
                    }

                    SetOperation("İndirme izni alınıyor...");
                    var r = await _api.RequestDownloadAsync(g.Slug);
                    if (r.Status != "ok") { MessageBox.Show(r.Message, "MIVALIO"); return; }
                    // DownloadUrl is preferred, with Url as the fallback.
                    var url = r.Data?.DownloadUrl; if (string.IsNullOrWhiteSpace(url)) url = r.Data?.Url;
                    if (string.IsNullOrWhiteSpace(url)) { MessageBox.Show("İndirme URL alınamadı.", "MIVALIO"); return; }

                    _receiving = true; SetOperation("İndiriliyor...");
                    int sequence = _sequence;
                    // Progress<T> created on the UI thread posts its callbacks back to the UI
                    // thread; the captured sequence and the flags drop reports that arrive after
                    // this install has ended.
                    var progress = new Progress<TransferStatus>(state =>
                    {
                        if (_receiving && _downloadInProgress && sequence == _sequence)
                            SetOperation("İndiriliyor" + (state.Percent.HasValue ? " %" + state.Percent : "") + "\n" + state.Display, state.Percent);
                    });
                    var file = await _downloader.DownloadInstallerAsync(url, g.Slug, null, progress);
                    _receiving = false;

                    if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
                    {
                        MessageBox.Show("EXE indirildi gibi görünüyor ama dosya bulunamadı.", "MIVALIO");
                        return;
                    }

                    RecordActivity(g, "İndirildi");
                    ShowNotification("İndirme tamamlandı", g.Title + " — kurulum başlatılıyor.");
                    SetOperation("Kuruluyor...");

                    if (!string.IsNullOrWhiteSpace(gameDir))
                    {
                        try
                        {
                            // The silent installer gets the folder and runs on a worker thread; if
                            // it throws, the interactive installer is started instead. Either path
                            // records the installation once it returns.
                            await System.Threading.Tasks.Task.Run(() => _downloader.RunInstallerSilent(file, gameDir));
                            RememberInstallation(g);
                            outcome = "Kurulum tamamlandı.";
                        }
                        catch (Exception silentEx)
                        {
                            MessageBox.Show("Sessiz kurulum başlatılamadı. Normal kurulum açılıyor.\n\n" + silentEx.Message, "MIVALIO");
                            await System.Threading.Tasks.Task.Run(() => _downloader.RunInstaller(file));
                            RememberInstallation(g);
                            outcome = "Kurulum tamamlandı.";
                        }
                    }
                    else
                    {
                        MessageBox.Show("Oyun klasörü otomatik bulunamadı. Kurulum ekranı açılacak, oyun klasörünü elle seç.", "MIVALIO");
                        await System.Threading.Tasks.Task.Run(() => _downloader.RunInstaller(file));
                        RememberInstallation(g);
                        outcome = "Kurulum tamamlandı.";
                    }
                }
                catch (Exception ex) { outcome = "İşlem başarısız: " + ex.Message; RecordActivity(g, "Kurulum başarısız"); MessageBox.Show("Kurulum hatası: " + ex.Message, "MIVALIO"); }
                finally { _downloadInProgress = false; _receiving = false; SetOperation(outcome);
                    if (outcome == "Kurulum tamamlandı.") ShowNotification("Kurulum tamamlandı", g.Title + " oynamaya hazır.");
                    // Rebuilding the dashboard refreshes the pending-update list and the recent
                    // activity after the install.
                    if (_homeVisible) ShowHome(); }
                return;
            }

            try
            {
                // The button is disabled with a working label while the purchase code is
                // requested, and finally restores both.
                btn.IsEnabled = false;
                btn.Content = "Kod hazırlanıyor...";

                var purchase = await _api.RequestPurchaseAsync(g.Slug);
                if (purchase.Data?.AlreadyLicensed == true) { MessageBox.Show("Bu yama zaten hesabınızda. Oyun listesini yenileyin.", "MIVALIO"); return; }
                string url = MakeSafeBuyUrl(purchase.Data?.PurchaseUrl ?? "");
                if (string.IsNullOrWhiteSpace(url)) url = MakeSafeBuyUrl(purchase.Data?.Url ?? "");
                string token = purchase.Data?.PurchaseToken ?? "";
                // Continues only if the status is "ok", the token is exactly 64 lowercase hex
                // characters, and the URL is absolute HTTPS on the expected host with the exact
                // checkout path and a query of exactly "?t=" plus the token. Any mismatch shows an
                // error and opens nothing.
                if (purchase.Status != "ok" ||
                    !System.Text.RegularExpressions.Regex.IsMatch(token, "\\A[0-9a-f]{64}\\z") ||
                    !Uri.TryCreate(url, UriKind.Absolute, out var purchaseUri) ||
                    purchaseUri.Scheme != "https" || purchaseUri.Host != "api.mivalio.example" ||
                    purchaseUri.AbsolutePath != "/api/shopier_checkout.php" || purchaseUri.Query != "?t=" + token)
                {
                    MessageBox.Show("Satın alma kodu hazırlanamadı. Lütfen tekrar deneyin veya destek ile görüşün.", "MIVALIO");
                    return;
                }
                // The code is shown with a "UC-" prefix, and the flow continues only when the
                // dialog returns true.
                if (new PurchaseCodeWindow(g.Title, "UC-" + token) { Owner = this }.ShowDialog() != true) return;
                // Appended after the query check, so the check saw the URL as returned by the
                // server.
                url += "&launcher_continue=1";

                // UseShellExecute is required for a URL to open in the default browser on modern
                // .NET.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Satın alma linki açılamadı: " + ex.Message, "MIVALIO");
            }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = "🛒 Satın Al";
            }
        };

        TrackAction(btn, g, compact);
        return btn;
    }

    /// <summary>
    /// Wraps a bold title and the given controls in a CardBase card; the card is untagged, so
    /// FitGameCards does not resize it.
    /// </summary>
    private Border MakeSettingsCard(string title, IEnumerable<UIElement> controls)
    {
        var card = CardBase();
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeights.Black,
            Margin = new Thickness(0, 0, 0, 16)
        });
        foreach (var c in controls) stack.Children.Add(c);
        card.Child = stack;
        return card;
    }

    private CheckBox MakeSettingCheck(string text, bool isChecked)
    {
        return new CheckBox
        {
            Content = text,
            IsChecked = isChecked,
            Foreground = (Brush)FindResource("Text"),
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 12)
        };
    }

    /// <summary>
    /// A read-only TextBox rather than a TextBlock lets the user select and copy the value.
    /// </summary>
    private Border MakeSettingText(string label, string value)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = (Brush)FindResource("Muted"),
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 4)
        });

        panel.Children.Add(new TextBox
        {
            Text = value,
            IsReadOnly = true,
            Height = 38,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(11, 18, 32)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235))
        });

        return new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Child = panel
        };
    }

    /// <summary>
    /// Passes a null action, so the button gets no click handler.
    /// </summary>
    private Button MakeSettingButton(string text)
    {
        return MakeSettingButton(text, (Action?)null);
    }

    /// <summary>
    /// Attaches the action only when one is given; a handler such as ScanGames_Click, which returns
    /// void, binds to this overload.
    /// </summary>
    private Button MakeSettingButton(string text, Action? action)
    {
        var btn = new Button
        {
            Content = text,
            Height = 38,
            Margin = new Thickness(0, 0, 0, 12),
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            BorderBrush = (Brush)FindResource("Neon"),
            Foreground = Brushes.White
        };

        if (action != null)
            btn.Click += (_, _) => action();

        return btn;
    }

    /// <summary>
    /// Async lambdas bind here, and the click handler awaits the returned task.
    /// </summary>
    private Button MakeSettingButton(string text, Func<Task> action)
    {
        var btn = new Button
        {
            Content = text,
            Height = 38,
            Margin = new Thickness(0, 0, 0, 12),
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            BorderBrush = (Brush)FindResource("Neon"),
            Foreground = Brushes.White
        };

        btn.Click += async (_, _) => await action();
        return btn;
    }

    /// <summary>
    /// Uses ShortName, then Title, then the uppercased slug, and shows the chosen text uppercased
    /// under an icon.
    /// </summary>
    private Border MakeCoverPlaceholder(GameInfo g)
    {
        var title = !string.IsNullOrWhiteSpace(g.ShortName) ? g.ShortName : g.Title;
        if (string.IsNullOrWhiteSpace(title)) title = g.Slug.ToUpperInvariant();

        return new Border
        {
            Height = 92,
            CornerRadius = new CornerRadius(14),
            Margin = new Thickness(0, 0, 0, 14),
            Background = new LinearGradientBrush(Color.FromRgb(20, 48, 86), Color.FromRgb(6, 182, 212), 35),
            Child = new TextBlock
            {
                Text = "🎮\n" + title.ToUpperInvariant(),
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.Black,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12)
            }
        };
    }

    /// <summary>
    /// Not tagged as a game card, so it keeps the 245 width from CardBase.
    /// </summary>
    private Border MakeInfoCard(string title, string text)
    {
        var card = CardBase();
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.Bold });
        stack.Children.Add(new TextBlock { Text = text, Foreground = (Brush)FindResource("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Each card gets its own ScaleTransform and shadow so that hover animations affect only that
    /// card. The hover state scales to 1.025 with a stronger glow, and leaving returns to the
    /// starting values of 1, 12 and 0.14.
    /// </summary>
    private Border CardBase()
    {
        var card = new Border
        {
            Width = 245,
            MinHeight = 275,
            Margin = new Thickness(0, 0, 14, 14),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(18),
            Background = (Brush)FindResource("Panel"),
            BorderBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
            BorderThickness = new Thickness(1),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1)
        };

        var shadow = new DropShadowEffect
        {
            Color = Color.FromRgb(56, 189, 248),
            BlurRadius = 12,
            ShadowDepth = 0,
            Opacity = .14
        };
        card.Effect = shadow;
        card.MouseEnter += (_, _) => AnimateCard(card, shadow, 1.025, 22, .32);
        card.MouseLeave += (_, _) => AnimateCard(card, shadow, 1, 12, .14);
        return card;
    }

    /// <summary>
    /// Reuses the existing ScaleTransform, or installs one if another transform is present.
    /// BeginAnimation replaces any running animation and starts from the current value, so a quick
    /// enter and leave reverses smoothly over 150 ms.
    /// </summary>
    private static void AnimateCard(Border card, DropShadowEffect shadow, double scale, double blur, double opacity)
    {
        var transform = card.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
        card.RenderTransform = transform;
        var duration = TimeSpan.FromMilliseconds(150);
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scale, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scale, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        shadow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(blur, duration));
        shadow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(opacity, duration));
    }

    /// <summary>
    /// A saved path is used only if it still exists and passes IsValidGameDir; otherwise it is
    /// removed from the settings and saved. Next the scanner's guess is validated and saved. An
    /// empty string means neither source gave a valid folder. The file system checks run on worker
    /// threads.
    /// </summary>
    private async Task<string> GuessGameDirAsync(string slug, string title)
    {
        if (slug == null) slug = "";
        if (title == null) title = "";

        string key = slug.ToLowerInvariant();

        if (_settings.GamePaths.TryGetValue(key, out var savedPath))
        {
            bool saved = !string.IsNullOrWhiteSpace(savedPath) && await Task.Run(() => Directory.Exists(savedPath) &&
                GamePathScannerService.IsValidGameDir(slug, title, savedPath));
            if (saved) return savedPath;
            _settings.GamePaths.Remove(key);
            AppSettingsService.Save(_settings);
        }

        var found = await Task.Run(() => GamePathScannerService.FindGameDir(slug, title));
        if (!string.IsNullOrWhiteSpace(found) && await Task.Run(() =>
            GamePathScannerService.IsValidGameDir(slug, title, found)))
        {
            _settings.GamePaths[key] = found;
            AppSettingsService.Save(_settings);
            return found;
        }

        return "";
    }

    private string AskAndSaveGameDir(string slug, string title)
    {
        // Installers must select a concrete game executable. Any other EXE
        // cannot identify the selected game and must be rejected, not saved.
        var dlg = new OpenFileDialog
        {
            Title = title + " oyun klasöründeki ana EXE dosyasını seç",
            Filter = "Oyun EXE dosyası (*.exe)|*.exe|Tüm dosyalar (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dlg.ShowDialog() == true)
        {
            // The folder is the directory of the chosen file; a path that no longer exists returns
            // empty without saving.
            var selectedDir = Path.GetDirectoryName(dlg.FileName) ?? "";
            if (string.IsNullOrWhiteSpace(selectedDir) || !Directory.Exists(selectedDir)) return "";
            if (!GamePathScannerService.IsValidGameDir(slug, title, selectedDir))
            {
                MessageBox.Show(
                    "Seçtiğin klasör bu oyun için doğrulanamadı. Yanlış klasöre kurulum engellendi.\n\n" +
                    GamePathScannerService.GetValidationMessage(slug, title),
                    "MIVALIO - Yanlış oyun klasörü");
                return "";
            }

            // Saved under the lowercased slug, the same key that GuessGameDirAsync checks first.
            _settings.GamePaths[slug.ToLowerInvariant()] = selectedDir;
            AppSettingsService.Save(_settings);
            return selectedDir;
        }

        return "";
    }


    private static string GetLauncherVersionText()
    {
        return VersionInfo.DisplayName;
    }

    /// <summary>
    /// Probes the fixed endpoints one after another and collects a report with the versions,
    /// timings and hints. The report is written to a temp file, with write errors ignored, and
    /// shown in a message box; text longer than 7000 characters shows only its last 7000.
    /// </summary>
    private async Task RunConnectionDiagnosticsAsync()
    {
        var sb = new StringBuilder();
        sb.AppendLine("MIVALIO Bağlantı Tanılama");
        sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine();

        sb.AppendLine("Launcher: " + GetLauncherVersionText());
        sb.AppendLine(".NET: " + Environment.Version);
        sb.AppendLine("Windows: " + Environment.OSVersion);
        sb.AppendLine();

        await TestHttpEndpointAsync(sb, "Ana site", "https://mivalio.example/mivalio/");
        await TestHttpEndpointAsync(sb, "Panel login", "https://api.mivalio.example/admin/login.php");
        await TestHttpEndpointAsync(sb, "API login GET", "https://api.mivalio.example/api/login.php");
        await TestHttpEndpointAsync(sb, "API my_games GET", "https://api.mivalio.example/api/my_games.php");
        await TestHttpEndpointAsync(sb, "API request_download GET", "https://api.mivalio.example/api/request_download.php");
        await TestHttpEndpointAsync(sb, "Launcher latest.json", "https://www.mivalio.example/mivalio/downloads/latest.json");

        sb.AppendLine();
        sb.AppendLine("Not:");
        sb.AppendLine("12031 / connection reset görülürse bağlantı genellikle sunucu/LiteSpeed/CloudLinux tarafından kesiliyor demektir.");

        var text = sb.ToString();

        try
        {
            var path = Path.Combine(Path.GetTempPath(), "mivalio_connection_diagnostics.txt");
            File.WriteAllText(path, text, Encoding.UTF8);
        }
        catch
        {
        }

        MessageBox.Show(text.Length > 7000 ? text.Substring(text.Length - 7000) : text, "MIVALIO Bağlantı Tanılama");
    }

    /// <summary>
    /// Uses a fresh client per endpoint with no-cache headers and its own user agent.
    /// ResponseHeadersRead stops the timer once headers arrive, without reading the body, and any
    /// HTTP status, including an error code, is reported as reached.
    /// </summary>
    private static async Task TestHttpEndpointAsync(StringBuilder sb, string name, string url)
    {
        var sw = Stopwatch.StartNew();

        try
        {
            using var client = MivalioHttp.Create(20);
            client.DefaultRequestHeaders.TryAddWithoutValidation("Cache-Control", "no-cache");
            client.DefaultRequestHeaders.TryAddWithoutValidation("Pragma", "no-cache");
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MIVALIOLauncher-Diagnostics/3.0");

            using var res = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

            sw.Stop();

            sb.AppendLine("✅ " + name);
            sb.AppendLine("   URL: " + url);
            sb.AppendLine("   HTTP: " + (int)res.StatusCode + " " + res.ReasonPhrase);
            sb.AppendLine("   Süre: " + sw.ElapsedMilliseconds + " ms");
            sb.AppendLine("   Sunucu: " + (res.Headers.Server != null ? string.Join(", ", res.Headers.Server) : "-"));
            sb.AppendLine();
        }
        catch (Exception ex)
        {
            sw.Stop();

            sb.AppendLine("❌ " + name);
            sb.AppendLine("   URL: " + url);
            sb.AppendLine("   Süre: " + sw.ElapsedMilliseconds + " ms");
            sb.AppendLine("   Hata: " + ex.GetType().Name);
            sb.AppendLine("   Mesaj: " + ex.Message);

            var detail = ex.ToString();
            // The hints come from searching the full exception text, including inner exceptions,
            // for the listed codes and for SSL or TLS.
            if (detail.Contains("12031"))
                sb.AppendLine("   Tanı: WinINet 12031 / bağlantı resetlendi.");
            if (detail.Contains("10054"))
                sb.AppendLine("   Tanı: Socket 10054 / uzak sunucu bağlantıyı kapattı.");
            if (detail.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("TLS", StringComparison.OrdinalIgnoreCase))
                sb.AppendLine("   Tanı: TLS/SSL aşamasında sorun olabilir.");

            sb.AppendLine();
        }
    }


    /// <summary>
    /// Mirrors the visible plain-text box into the PasswordBox, which is the value the login
    /// handlers read; the comparison avoids a redundant set.
    /// </summary>
    private void PasswordTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        try
        {
            if (PasswordTextBox.Visibility == Visibility.Visible &&
                PasswordBox.Password != PasswordTextBox.Text)
            {
                PasswordBox.Password = PasswordTextBox.Text;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies the value across before swapping visibility so that neither box shows a stale
    /// password, then moves focus to the visible box, with the caret at the end of the plain-text
    /// box.
    /// </summary>
    private void TogglePasswordVisibility_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PasswordTextBox.Visibility == Visibility.Visible)
            {
                PasswordBox.Password = PasswordTextBox.Text;

                PasswordTextBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;

                ShowPasswordButton.Content = "👁";
                PasswordBox.Focus();
            }
            else
            {
                PasswordTextBox.Text = PasswordBox.Password;

                PasswordBox.Visibility = Visibility.Collapsed;
                PasswordTextBox.Visibility = Visibility.Visible;

                ShowPasswordButton.Content = "🙈";
                PasswordTextBox.Focus();
                PasswordTextBox.CaretIndex = PasswordTextBox.Text.Length;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The reset window opens modally with the trimmed email prefilled.
    /// </summary>
    private void ForgotPassword_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try
        {
            var win = new ForgotPasswordWindow(EmailBox.Text.Trim());
            win.Owner = this;
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Şifre sıfırlama ekranı açılamadı: " + ex.Message, "MIVALIO");
        }
    }


    /// <summary>
    /// Refused while an install runs. The token is cleared first so in-flight loads and scans
    /// discard their results through the token comparison. ShowHome resets the page state, and then
    /// the saved settings are cleared and reloaded and the login view is restored with cleared
    /// fields and counters.
    /// </summary>
    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (_downloadInProgress) { MessageBox.Show("Çıkış yapmadan önce işlemin bitmesini bekle.", "MIVALIO"); return; }
        _api.Token = "";
        _homeGames.Clear();
        ShowHome();
        ServerStatusText.Text = "BEKLİYOR";
        AppSettingsService.Clear();
        _settings = AppSettingsService.Load();
        UserText.Text = "Giriş yapılmadı";
        LogoutButton.Visibility = Visibility.Collapsed;
        MainView.Visibility = Visibility.Collapsed;
        MigrationView.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Visible;
        EmailBox.Clear(); PasswordBox.Clear(); LoginMessage.Text = ""; MigrateMessage.Text = "";
        LicensedCountText.Text = "0"; StoreCountText.Text = "0"; StatusText.Text = "Çıkış yapıldı"; AddPlaceholderGames();
    }
}
