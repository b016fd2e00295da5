/*
 * Runs the launcher's main window, which shows server info and news, handles sign-in to the
 * account panel, counts phone photos and starts the game connection. The constructor fills the UI
 * from the server snapshot and saved settings, starts the local photo server, wires up the tray
 * icon and schedules silent account refreshes. Shared state ties the flows together: `_info`
 * drives ApplyInfo and Connect_Click, `_me` decides whether the Login or Account page is shown,
 * and `_busy` and `_loginBusy` stop clicks from starting overlapping requests. Closing, minimizing
 * and exiting all go through KeepInTray, `_exiting` and `_starting`, which decide whether the
 * window hides to the tray or really shuts down.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorleTro.Services;

namespace NorleTro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Machine id given to the constructor; it is sent with login and connect-authorization
    /// requests, and every serial shown or copied in the UI is derived from it through Serial.
    /// </summary>
    private readonly string _hwid;
    /// <summary>
    /// Server snapshot, null when the server could not be reached; Connect_Click then retries the
    /// fetch, replaces it and calls ApplyInfo again, and the link handlers fall back to built-in
    /// addresses while it is null.
    /// </summary>
    private ServerInfo? _info;
    private readonly ApiClient _api = new();
    /// <summary>
    /// Every five minutes it reloads the account silently, and only while a UCP token exists;
    /// server info is not refreshed by this timer.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// True from the start of Connect_Click until its finally block, so a second click or a tray
    /// connect request returns at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by ExitApp and Restart_Click so that OnClosing lets the close go through instead of
    /// hiding the window to the tray.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// True until the first content render; during that time OnStateChanged undoes a minimize
    /// instead of sending the window to the tray.
    /// </summary>
    private bool _starting = true;
    private Tray? _tray;
    /// <summary>
    /// Local server that receives phone photos. It is created in the constructor before
    /// UpdatePhotos reads its Running flag, and it is disposed on ExitApp, Restart_Click and any
    /// close that is not cancelled.
    /// </summary>
    private readonly LocalServer _local;

    // Belépés állapota: a bejelentkezett fiók és a 2FA token.
    private UcpMe? _me;
    /// <summary>
    /// Two-factor token, set only when login answers with a code challenge; Code_Click and
    /// Resend_Click do nothing while it is null, and ResetLoginSteps clears it.
    /// </summary>
    private string? _codeToken;
    /// <summary>
    /// Shared by Login_Click and Code_Click, so only one credential or code request runs at a time.
    /// </summary>
    private bool _loginBusy;

    /// <summary>
    /// These game folders all sit under AppConfig.FiveMAppDir; OpenFolder creates logs and
    /// screenshots on demand, and ClearCache_Click deletes the cache tree.
    /// </summary>
    private static string FiveMLogs => Path.Combine(AppConfig.FiveMAppDir, "logs");
    private static string FiveMShots => Path.Combine(AppConfig.FiveMAppDir, "screenshots");
    private static string FiveMCache => Path.Combine(AppConfig.FiveMAppDir, "data", "cache");

    /// <summary>VX Serial: a HWID első 32 karaktere, nagybetűsen.</summary>
    public static string Serial(string hwid) =>
        hwid.Length >= 32 ? hwid[..32].ToUpperInvariant() : hwid.ToUpperInvariant();

    /// <summary>
    /// Order matters here: the named elements exist only after InitializeComponent, and `_local`
    /// must be running before UpdatePhotos reports its state.
    /// </summary>
    public MainWindow(string hwid, ServerInfo? info)
    {
        InitializeComponent();
        _hwid = hwid;
        _info = info;

        // The hard-coded "1.1.0" is the same value that Outdated compares against the server's
        // MinVersion.
        VersionText.Text = "dorneVia Launcher v1.1.0";
        HeroVersion.Text = "v1.1.0";
        SerialText.Text = Serial(hwid);
        HomeSerial.Text = MaskedSerial(hwid);
        // The two photo checkboxes show the same SavePhotos setting; Options_Changed keeps them in
        // step afterwards.
        OptTray.IsChecked = Settings.Current.KeepInTray;
        OptHide.IsChecked = Settings.Current.HideAfterConnect;
        OptPhotos.IsChecked = Settings.Current.SavePhotos;
        OptPhotosS.IsChecked = Settings.Current.SavePhotos;

        // A telefonos fotók fogadása: a launcherrel együtt fut.
        _local = new LocalServer(Settings.Current.LocalKey) { Enabled = () => Settings.Current.SavePhotos };
        // The Enabled delegate reads SavePhotos on every call, so turning the option off takes
        // effect without restarting the server.
        _local.Start();
        // Saved may be raised off the UI thread, so the handler queues OnPhotoSaved on the
        // dispatcher without blocking the code that saves the photo.
        PhotoStore.Saved += name => Dispatcher.BeginInvoke(() => OnPhotoSaved(name));

        SetupTray();
        ApplyInfo();
        // Starts in the signed-out layout; the Loaded handler below replaces it once a stored
        // token loads an account.
        ApplyAccount(null);
        UpdatePhotos();

        _refresh.Tick += async (_, _) =>
        {
            if (UcpClient.HasToken) await LoadAccountAsync(silent: true);
        };
        _refresh.Start();
        // Ha még belépve vagyunk, az app indulásakor csendben betöltjük a fiókot.
        Loaded += async (_, _) => await LoadAccountAsync(silent: true);
    }

    private void SetupTray()
    {
        // Tray actions are marshalled through Dispatcher.Invoke so they run on the UI thread
        // whatever thread raises them.
        _tray = new Tray();
        _tray.OpenRequested += () => Dispatcher.Invoke(ShowFromTray);
        _tray.ConnectRequested += () => Dispatcher.Invoke(() =>
        {
            // The window is shown first so the connect status is visible; the request then goes
            // through Connect_Click's own guards.
            ShowFromTray();
            Connect_Click(this, new RoutedEventArgs());
        });
        _tray.PhotosRequested += () => Dispatcher.Invoke(() => Photos_Click(this, new RoutedEventArgs()));
        _tray.ExitRequested += () => Dispatcher.Invoke(ExitApp);
        // Requests from App to show the window take the same path as opening it from the tray.
        App.ShowRequested += () => Dispatcher.Invoke(ShowFromTray);
    }

    /// <summary>Előre hozza a launchert, ha már fut (csak egy példány van).</summary>
    public void ShowFromTray()
    {
        Show();
        // A minimized window is restored before activation; switching Topmost on and off lifts it
        // above other windows without leaving it pinned.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true; Topmost = false;
    }

    private void HideToTray()
    {
        Hide();
        // The balloon explaining that the launcher keeps running appears only once, because the
        // flag is saved to settings right after it.
        if (!Settings.Current.TrayHintShown)
        {
            _tray?.Balloon("dorneVia Launcher", "A launcher itt fut tovább (a telefonos fotóidat is itt menti). " +
                                              "Kattints az ikonra a megnyitáshoz.");
            Settings.Current.TrayHintShown = true; Settings.Current.Save();
        }
    }

    private void ExitApp()
    {
        // The flag must be set before Shutdown, because closing the window runs OnClosing, which
        // would otherwise cancel and hide to the tray.
        _exiting = true;
        _tray?.Dispose();
        _local.Dispose();
        Application.Current.Shutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A user close with KeepInTray on is turned into a hide. An exit through ExitApp or
        // App.ForceExit, or with KeepInTray off, disposes the tray and the photo server and closes
        // for real.
        if (!_exiting && !App.ForceExit && Settings.Current.KeepInTray)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        _tray?.Dispose();
        _local.Dispose();
        base.OnClosing(e);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // From here on a minimize is treated as user intent and handled by the tray logic in
        // OnStateChanged.
        _starting = false;
    }

    /// <summary>
    /// Minimalizáláskor, ha a tálcán maradás be van kapcsolva, az ablak
    /// a saját tray ikonba kerül a tálca helyett.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Checked before the tray rule so that a startup minimize brings the window back instead
        // of hiding it.
        if (WindowState == WindowState.Minimized && _starting)
        {
            // Induláskor minimalizált állapotban nyílhat meg:
            // vissza kell állítani és előtérbe hozni.
            WindowState = WindowState.Normal;
            Activate();
            return;
        }
        if (WindowState == WindowState.Minimized && Settings.Current.KeepInTray)
        {
            // The state is reset to Normal before hiding, so a later ShowFromTray brings the
            // window back at normal size rather than minimized.
            WindowState = WindowState.Normal;
            HideToTray();
        }
    }

    // ------------------------------------------------------------ UI alkalmazás
    private void ApplyInfo()
    {
        // With no server info the button turns into a retry button and stays enabled, because
        // Connect_Click fetches the info again when `_info` is null.
        if (_info is null)
        {
            SetOnline(false);
            SetState(StateKind.Error, "Nem érem el a szervert. Kattints az újrapróbáláshoz.");
            Track.SetText(ConnectText, "ÚJRAPRÓBÁLÁS");
            ConnectButton.IsEnabled = true;
            NewsEmpty.Visibility = HomeNewsEmpty.Visibility = Visibility.Visible;
            return;
        }

        // Hungarian culture is used for upper-casing so accented letters convert correctly; a
        // blank name falls back to the built-in title.
        Track.SetText(ServerTitle, (string.IsNullOrWhiteSpace(_info.Name) ? "dorneVia" : _info.Name).ToUpper(Hu) + " SZERVER");
        // The tagline is replaced only when the server sends a non-blank one, otherwise the XAML
        // default stays.
        if (!string.IsNullOrWhiteSpace(_info.Tagline))
        {
            Tagline.Text = _info.Tagline;
            Tagline.ToolTip = _info.Tagline;
        }
        PlayersNow.Text = _info.Players.ToString();
        PlayersMax.Text = $" / {_info.MaxPlayers}";
        SetOnline(true);

        // The hero image is only the first choice: if the first news item has an image, it
        // overwrites this one further down.
        var hero = Images.Load(_info.Hero?.Image, _info);
        if (hero is not null) HomeNewsImage.ImageSource = hero;

        // Cards take the alignments in turn by index: 0 Left, 1 Center, 2 Right, 3 Left again.
        AlignmentX[] aligns = { AlignmentX.Left, AlignmentX.Center, AlignmentX.Right };
        FeaturedList.ItemsSource = _info.Featured.Select((f, i) => new FeaturedVm
        {
            Tag = f.Tag.ToUpper(Hu),
            Icon = f.Icon ?? "",
            Title = f.Title.ToUpper(Hu),
            Text = f.Text,
            Url = f.Url,
            Image = Images.Load(f.Image, _info),
            AlignX = aligns[i % aligns.Length],
        }).ToList();

        // Hírek: ha a friss szervernek már van news[], azt használjuk, egyébként
        // a régi changelog-ból állítunk elő bejegyzéseket, hogy semmi ne tűnjön el.
        NewsPanel.Children.Clear();
        // Changelog fallback example: an entry with a blank title, Version "v1.2", null Text and
        // Items ["a","b"] becomes Title "Frissítés v1.2" (TrimStart stops a double v) and Text "-
        // a\n- b" once the leading empty line is trimmed.
        var news = _info.News.Count > 0
            ? _info.News
            : _info.Changelog.Select(c => new NewsInfo
            {
                Title = string.IsNullOrWhiteSpace(c.Title) ? $"Frissítés v{c.Version.TrimStart('v')}" : c.Title,
                Date = c.Date,
                Tags = c.Tags,
                Text = string.Join("\n", new[] { c.Text ?? "" }.Concat(c.Items.Select(i => "- " + i))).Trim(),
            }).ToList();
        foreach (var n in news) NewsPanel.Children.Add(NewsRenderer.Card(n, _info));
        // The same news list feeds the full news page, the home rows and the featured home card,
        // so one empty check covers both placeholders.
        NewsEmpty.Visibility = news.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (!string.IsNullOrWhiteSpace(_info.NewsSource)) NewsSubtitle.Text = _info.NewsSource;

        // The home list shows at most seven rows; the date line joins only the non-blank parts of
        // date and author with a middle dot.
        HomeNews.ItemsSource = news.Take(7).Select(n => new NewsRowVm
        {
            Title = n.Title,
            Date = string.Join(" · ", new[] { n.Date, n.Author }.Where(s => !string.IsNullOrWhiteSpace(s))),
            Tag = n.Tags.FirstOrDefault()?.ToUpper(Hu) ?? "",
        }).ToList();
        HomeNewsEmpty.Visibility = news.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var first = news.FirstOrDefault();
        if (first is not null)
        {
            HomeNewsTitle.Text = first.Title;
            HomeNewsDate.Text = string.Join(" · ", new[] { first.Date, first.Author }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // Plain-text preview: removes bold and italic markers and backticks, and with
            // Multiline the `^#+` part strips heading hashes at the start of every line.
            HomeNewsText.Text = Regex.Replace(first.Text ?? "", @"(\*\*|__|`|^#+\s*)", "", RegexOptions.Multiline);
            HomeNewsTag.Text = first.Tags.FirstOrDefault()?.ToUpper(Hu) ?? "HÍR";
            var image = Images.Load(first.Image, _info);
            if (image is not null) HomeNewsImage.ImageSource = image;
        }

        // PremiumUrl prefers the top-level PremiumUrl and falls back to Premium.Url; the nav entry
        // is hidden when neither is set.
        NavPremium.Visibility = string.IsNullOrWhiteSpace(PremiumUrl)
            ? Visibility.Collapsed : Visibility.Visible;

        // Outdated is checked first and disables Connect. A missing game install leaves Connect
        // enabled, so a click can open the download page from Connect_Click.
        Track.SetText(ConnectText, "CSATLAKOZÁS");
        if (Outdated)
        {
            SetState(StateKind.Error, "Elavult kliens. Indítsd újra a launchert a frissítéshez.");
            ConnectButton.IsEnabled = false;
            return;
        }
        if (!FiveMStarter.IsInstalled())
        {
            SetState(StateKind.Error, "Nem találom a FiveM-et. Telepítsd innen: fivem.net");
            ConnectButton.IsEnabled = true;
            return;
        }
        SetState(StateKind.Ok, "");
        ConnectButton.IsEnabled = true;
    }

    /// <summary>The server's MinVersion is newer than this client; without server info it is not.</summary>
    private bool Outdated => _info is not null && CompareVersion("1.1.0", _info.MinVersion) < 0;

    /// <summary>
    /// A blank top-level PremiumUrl falls back to Premium.Url; `_info!` is reached only when
    /// PremiumUrl is non-blank, so `_info` cannot be null there.
    /// </summary>
    private string? PremiumUrl => string.IsNullOrWhiteSpace(_info?.PremiumUrl) ? _info?.Premium?.Url : _info!.PremiumUrl;

    private void SetOnline(bool online)
    {
        // The status brushes come from the window resources "Ok" and "Danger"; the same color is
        // applied to the dot, the sidebar label and the hero label.
        var color = (SolidColorBrush)FindResource(online ? "Ok" : "Danger");
        OnlineDot.Fill = color;
        OnlineText.Foreground = color;
        Track.SetText(OnlineText, online ? "ONLINE" : "OFFLINE");
        HeroState.Foreground = color;
        Track.SetText(HeroState, online ? "ONLINE" : "OFFLINE");
    }

    // ------------------------------------------------------------------ Fiók
    private async Task LoadAccountAsync(bool silent = false)
    {
        // Without a token it only resets the UI to signed-out, with no network call.
        if (!UcpClient.HasToken)
        {
            ApplyAccount(null);
            return;
        }
        try
        {
            // The account is applied before the portrait is fetched, so a portrait failure still
            // leaves the account data on screen.
            var me = await UcpClient.MeAsync();
            ApplyAccount(me);
            var portrait = await UcpClient.PortraitAsync();
            HomePortrait.ImageSource = portrait;
            AccPortrait.ImageSource = portrait;
        }
        catch (UcpException ex) when (ex.Status == HttpStatusCode.Unauthorized)
        {
            ApplyAccount(null);
            // Silent callers (timer and startup) sign out quietly when the server answers 401; an
            // explicit login shows the message on the login panel.
            if (!silent) ShowLoginError(ex.Message);
        }
        catch (UcpException ex)
        {
            // Hálózati/szerver hiba: ha még nem vagyunk belépve, a panelen mondjuk meg.
            if (_me is null && !silent) ShowLoginError(ex.Message);
            // Other failures keep the current `_me` and show the error on the account panel; the
            // next successful ApplyAccount hides it again.
            AccError.Text = ex.Message;
            AccError.Visibility = Visibility.Visible;
        }
    }

    private void ApplyAccount(UcpMe? me)
    {
        // Every account view and the greeting are derived from `me`, so passing null is the single
        // way to switch the whole UI to signed-out.
        _me = me;
        var logged = me is not null;
        AccountIn.Visibility = logged ? Visibility.Visible : Visibility.Collapsed;
        AccountOut.Visibility = logged ? Visibility.Collapsed : Visibility.Visible;
        CharIn.Visibility = logged ? Visibility.Visible : Visibility.Collapsed;
        CharOut.Visibility = logged ? Visibility.Collapsed : Visibility.Visible;
        AccError.Visibility = Visibility.Collapsed;

        HeadGreeting.Text = logged
            ? $"Üdv újra, {me!.Account.Username}!"
            : "Üdv a dorneVia Launcherben.";

        if (me is null)
        {
            // The portraits are cleared here because LoadAccountAsync loads them separately and
            // only after a successful account fetch.
            HomePortrait.ImageSource = null;
            AccPortrait.ImageSource = null;
            // Ha az Account panelt nézte, visszadobjuk a bejelentkezéshez.
            if (PageAccount.Visibility == Visibility.Visible) ShowPage(PageKind.Login);
            return;
        }

        var a = me.Account; var c = me.Character; var lv = c.Level;
        string level = $"LVL {lv.Level}";
        // Example: Minutes 500 and NextMinutes 635 give "LVL n+1-ig: 2 óra 15 perc"; a null
        // NextMinutes, or one not above Minutes, shows the max-level text.
        string nextLevel = lv.NextMinutes is long next && next > lv.Minutes
            ? $"LVL {lv.Level + 1}-ig: {Duration(next - lv.Minutes)}"
            : "Maximális szint";
        // Playtime is divided by 3600 and shown with Hungarian digit grouping plus an hours
        // suffix.
        string playtime = (c.Playtime / 3600).ToString("N0", Hu) + " ÓRA";
        string pp = a.Pp.ToString("N0", Hu) + " PP";
        // The admin rank name is appended with a middle dot only when a rank is present; it is
        // shared by the home and account subtitle lines.
        string role = a.AdminRank != null ? " · " + a.AdminRank.Name : "";

        Track.SetText(SideName, a.Username.ToUpper(Hu));
        SideSub.Text = c.Name + " · " + level;

        HomeCharName.Text = c.Name;
        HomeCharSub.Text = a.Username + " · Fiók #" + a.AccountId + role;
        // The club badge on the home page is shown only when a club exists, while the account page
        // shows a "none" placeholder instead.
        if (a.Club != null)
        {
            HomeClub.Visibility = Visibility.Visible;
            HomeClubText.Text = a.Club.Label.ToUpper(Hu);
        }
        else HomeClub.Visibility = Visibility.Collapsed;
        HomeLevel.Text = level; HomeLevel.ToolTip = nextLevel;
        HomePP.Text = pp;

        AccName.Text = c.Name;
        AccUser.Text = a.Username + " · Fiók #" + a.AccountId + role;
        AccLevel.Text = level;
        AccLevelNext.Text = nextLevel;
        // Progress is clamped to 0..1 so that out-of-range values from the server cannot overflow
        // the bar.
        AccLevelBar.Value = Math.Clamp(lv.Progress, 0, 1);
        AccPP.Text = pp;
        if (a.Club != null)
        {
            AccClub.Text = a.Club.Label.ToUpper(Hu);
            AccClub.Foreground = new SolidColorBrush(ParseColor(a.Club.Color));
            // Expires is read as Unix milliseconds and shown in local time.
            AccClub.ToolTip = "Lejár: " + DateTimeOffset.FromUnixTimeMilliseconds(a.Club.Expires).LocalDateTime.ToString("yyyy. MM. dd. HH:mm");
        }
        else
        {
            AccClub.Text = "NINCS";
            AccClub.Foreground = (SolidColorBrush)FindResource("TextDim");
            AccClub.ToolTip = null;
        }
        AccPlaytime.Text = playtime;
        AccCash.Text = Money(c.Money.Cash);
        AccBank.Text = Money(c.Money.Bank);
        AccJob.Text = c.JobLabel.ToUpper(Hu);

        // Lists the account's other characters; the list and its title are hidden together when it
        // is empty.
        var others = me.Characters.Select(o => new CharRowVm
        { Name = o.Name, Level = $"LVL {o.Level.Level}" }).ToList();
        AccOther.ItemsSource = others;
        AccOther.Visibility = AccOtherTitle.Visibility = others.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Each device line joins the device name, then either "active now" for the current device
        // or its last-seen local time, then the version; null or empty parts are dropped.
        AccDevices.ItemsSource = me.Devices.Select(d => new DeviceVm
        {
            Serial = d.Serial ?? "-",
            Seen = string.Join(" · ", new[]
            {
                d.Device,
                d.Current == true ? "Most aktív" : d.Last is long t ? "Utoljára: " + DateTimeOffset.FromUnixTimeMilliseconds(t).LocalDateTime.ToString("yyyy. MM. dd. HH:mm") : null,
                d.Version != null ? "v" + d.Version : null,
            }.Where(s => !string.IsNullOrEmpty(s))),
            This = d.Current == true,
        }).ToList();
    }

    /// <summary>
    /// Invariant grouping: 1234567 becomes "$1,234,567", whatever the UI culture.
    /// </summary>
    private static string Money(long v) => "$" + v.ToString("N0", CultureInfo.InvariantCulture);

    private static string Duration(long minutes)
    {
        // Examples: 45 gives "45 perc", 120 gives "2 óra", and 135 gives "2 óra 15 perc".
        if (minutes < 60) return minutes + " perc";
        long h = minutes / 60; long m = minutes % 60;
        return m == 0 ? h + " óra" : h + " óra " + m + " perc";
    }

    private static Color ParseColor(string hex)
    {
        // ColorConverter accepts hex strings and named colors; anything it cannot parse, null
        // included, is caught and shown as white.
        try { return (Color)ColorConverter.ConvertFromString(hex)!; }
        catch { return Colors.White; }
    }

    // ---------------------------------------------------------- Belépés
    private void ShowLoginError(string text)
    {
        LoginError.Text = text;
        // Passing an empty string hides the error line, which is how callers clear it.
        LoginError.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowCodeMessage(string text, bool error = true)
    {
        CodeError.Text = text;
        // The same line also shows non-error notices (the resend confirmation) in the dim color.
        CodeError.Foreground = (SolidColorBrush)FindResource(error ? "Danger" : "TextDim");
        CodeError.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ResetLoginSteps()
    {
        // Returns the login panel to step one: drops the two-factor token, empties the code box
        // and hides any code message.
        _codeToken = null;
        LoginCode.Text = "";
        LoginStep1.Visibility = Visibility.Visible;
        LoginStep2.Visibility = Visibility.Collapsed;
        ShowCodeMessage("");
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // Empty fields are rejected before any request, and the busy flag also blocks the
        // Enter-key path in LoginField_KeyDown.
        if (_loginBusy) return;
        var user = LoginUser.Text.Trim();
        var pass = LoginPass.Password;
        if (user.Length == 0 || pass.Length == 0)
        {
            ShowLoginError("Add meg a felhasználóneved és a jelszavad.");
            return;
        }
        _loginBusy = true;
        LoginButton.IsEnabled = false;
        ShowLoginError("");
        try
        {
            var result = await UcpClient.LoginAsync(user, pass, _hwid);
            // The password is cleared only after the server has answered; if the call throws, it
            // stays in the box for another try.
            LoginPass.Clear();
            // A two-factor answer without a token is treated as a normal login and falls through
            // to AfterLogin.
            if (result.TwoFactor && !string.IsNullOrEmpty(result.Code))
            {
                _codeToken = result.Code;
                CodeInfo.Text = "Belépési kódot küldtünk ide: " + result.Email + ". Írd be a 6 jegyű kódot (10 percig érvényes).";
                LoginStep1.Visibility = Visibility.Collapsed;
                LoginStep2.Visibility = Visibility.Visible;
                ShowCodeMessage("");
                LoginCode.Focus();
                return;
            }
            // Reached when no code step is needed; AfterLogin then loads the account and switches
            // pages.
            await AfterLogin();
        }
        catch (UcpException ex) { ShowLoginError(ex.Message); }
        finally { _loginBusy = false; LoginButton.IsEnabled = true; }
    }

    private async void Code_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing without a pending two-factor token, for example after ResetLoginSteps.
        if (_loginBusy || _codeToken is null) return;
        // Only digits are kept, so "123 456" or "123-456" becomes "123456"; anything that is not
        // exactly six digits is rejected locally.
        var code = new string(LoginCode.Text.Where(char.IsDigit).ToArray());
        if (code.Length != 6) { ShowCodeMessage("A kód 6 számjegy."); return; }
        _loginBusy = true;
        CodeButton.IsEnabled = false;
        try
        {
            await UcpClient.VerifyAsync(_codeToken, code);
            await AfterLogin();
        }
        catch (UcpException ex)
        {
            ShowCodeMessage(ex.Message);
            // Lejárt vagy elfogyott próbás token: vissza az űrlapra.
            if (ex.Message.Contains("Jelentkezz be újra") || ex.Message.Contains("Kérj újat"))
            {
                // These messages mean the code token is no longer usable, so the form goes back to
                // step one and repeats the message there.
                ResetLoginSteps();
                ShowLoginError(ex.Message);
            }
        }
        finally { _loginBusy = false; CodeButton.IsEnabled = true; }
    }

    private async Task AfterLogin()
    {
        // LoadAccountAsync is not silent here, so a failure shows on the login panel; the page
        // switches to Account only if an account actually loaded.
        ResetLoginSteps();
        ShowLoginError("");
        await LoadAccountAsync();
        if (_me != null)
        {
            NavAccount.IsChecked = true;
            ShowPage(PageKind.Account);
        }
    }

    private async void Resend_Click(object sender, RoutedEventArgs e)
    {
        if (_codeToken is null) return;
        // A successful resend shows the server's text as a neutral notice rather than an error.
        try { ShowCodeMessage(await UcpClient.ResendAsync(_codeToken), error: false); }
        catch (UcpException ex) { ShowCodeMessage(ex.Message); }
    }

    private void LoginBack_Click(object sender, RoutedEventArgs e) => ResetLoginSteps();

    private void Forgot_Click(object sender, RoutedEventArgs e) =>
        FiveMStarter.OpenUrl("https://ucp.rpserver.example/ucp/elfelejtett");

    private void LoginField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter in the username box with an empty password moves focus to the password; any other
        // Enter submits.
        if (sender == LoginUser && LoginPass.Password.Length == 0) LoginPass.Focus();
        else Login_Click(sender, e);
    }

    private void CodeField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Code_Click(sender, e);
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Kijelentkezel a launcherből?\nA telefonos fotóid ettől még mentődnek.",
                "dorneVia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // After the logout call the UI is reset to signed-out and sent to Home; the local photo
        // server keeps running.
        await UcpClient.LogoutAsync();
        ApplyAccount(null);
        NavHome.IsChecked = true;
    }

    private async void Profile_Click(object sender, RoutedEventArgs e)
    {
        // Bejelentkezve a szervertől kérünk profil linket. Ha ez nem jön össze,
        // a tárolt linkre vagy a sima bejelentkezési oldalra vezetünk.
        if (!UcpClient.HasToken) { FiveMStarter.OpenUrl("https://ucp.rpserver.example/ucp"); return; }
        try
        {
            // Fallback order: the fresh link from the server, then the link stored with the
            // account, then the built-in profile page.
            var link = await UcpClient.ProfileLinkAsync() ?? _me?.Links.Profile ?? "https://ucp.rpserver.example/ucp";
            FiveMStarter.OpenUrl(link);
        }
        catch (UcpException ex) when (ex.Status == HttpStatusCode.Unauthorized)
        {
            // A token már nem érvényes.
            ApplyAccount(null);
            FiveMStarter.OpenUrl("https://ucp.rpserver.example/ucp");
        }
        catch
        {
            // Any other failure opens the stored profile link if an account is loaded, otherwise
            // the built-in page.
            FiveMStarter.OpenUrl(_me?.Links.Profile ?? "https://ucp.rpserver.example/ucp");
        }
    }

    /// <summary>Az oldalsó bejelentkező kártya kattintása.</summary>
    private void AccountCard_Click(object sender, RoutedEventArgs e)
    {
        // When Account is already checked, setting IsChecked again would raise no Checked event,
        // so the page is shown directly.
        if (NavAccount.IsChecked == true)
        {
            ShowPage(_me is null ? PageKind.Login : PageKind.Account);
            return;
        }
        NavAccount.IsChecked = true;
    }

    // ---------------------------------------------------------- Fotók
    private void OnPhotoSaved(string name)
    {
        // The new-photo count and last name are saved to settings, so the badge survives a restart
        // until the folder is opened.
        Settings.Current.NewPhotos++;
        Settings.Current.LastPhoto = name;
        Settings.Current.Save();
        UpdatePhotos();
    }

    private void UpdatePhotos()
    {
        var n = Settings.Current.NewPhotos;
        PhotosBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts above 99 are capped for the badge, e.g. 150 shows "99+".
        PhotosCount.Text = n > 99 ? "99+" : n.ToString();
        PhotosButton.ToolTip = PhotoStore.Folder;

        PhotosPath.Text = PhotoStore.Folder;
        HomePhotosCount.Text = PhotosCount.Text;
        HomePhotosPath.Text = PhotoStore.Folder;
        HomePhotosPath.ToolTip = PhotoStore.Folder;
        // The message is picked in order: photo server not running, then saving turned off, then
        // the last saved name or a "no photo yet" text.
        PhotosInfo.Text = _local.Running
            ? (Settings.Current.SavePhotos
                ? (Settings.Current.LastPhoto is { } last ? "Utolsó: " + last : "Még nincs fotó.")
                : "Kikapcsolva: a telefon most nem tud ide menteni.")
            : "A fotók fogadása nem indult el (foglalt helyi port). Indítsd újra a klienst.";
    }

    private void Photos_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder path is quoted so that paths containing spaces reach Explorer as one
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + PhotoStore.Folder + "\"") { UseShellExecute = false });
        }
        catch (Exception ex) { SetState(StateKind.Error, "Nem sikerült megnyitni a mappát: " + ex.Message); }
        // The new-photo counter is reset even when Explorer failed to start.
        Settings.Current.NewPhotos = 0; Settings.Current.Save();
        UpdatePhotos();
    }

    // ------------------------------------------------------------- Csatlakozás
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // _busy blocks re-entry while an earlier connect is still awaiting. Tray "connect"
        // requests reach this same handler, so a Connect that ApplyInfo disabled blocks them too.
        if (_busy || !ConnectButton.IsEnabled) return;
        // The button stays disabled for the whole run; finally restores it.
        _busy = true;
        ConnectButton.IsEnabled = false;
        try
        {
            // Without server info a click only retries the fetch; fetch errors are swallowed and
            // ApplyInfo shows the offline state again.
            if (_info is null)
            {
                SetState(StateKind.Busy, "Szerver elérése...");
                try { _info = await _api.GetInfoAsync(); } catch { }
                ApplyInfo();
                return;
            }

            // The game is checked before syncing files, and when it is missing the download page
            // is opened.
            if (!FiveMStarter.IsInstalled())
            {
                SetState(StateKind.Error, "Nem találom a FiveM-et. Telepítsd innen: fivem.net");
                FiveMStarter.OpenUrl("https://fivem.net");
                return;
            }

            // 1) A kliens fájljainak szinkronizálása.
            SetState(StateKind.Busy, "Fájlok ellenőrzése...");
            Progress.Visibility = Visibility.Visible;
            var sync = new FileSync();
            // Sync events are marshalled to the UI thread before the status and progress bar are
            // touched.
            sync.Status += s => Dispatcher.Invoke(() => SetState(StateKind.Busy, s));
            sync.Progress += p => Dispatcher.Invoke(() => Progress.Value = p);
            await sync.SyncAsync(_info.FilesBaseUrl);

            // 2) Engedély kérése a szervertől.
            SetState(StateKind.Busy, "Engedély kérése a szervertől...");
            // Authorization sends the machine id and the local photo server; a refusal shows the
            // server's message or a mapped error code and stops before launch.
            var auth = await _api.AuthAsync(_hwid, _local);
            if (!auth.Ok)
            {
                SetState(StateKind.Error, auth.Message ?? ErrorText(auth.Error));
                return;
            }

            // 3) FiveM indítása a szervertől kapott csatlakozási címmel.
            SetState(StateKind.Busy, "FiveM indítása...");
            // The address from authorization wins, and the server info address is used when none
            // was returned.
            FiveMStarter.Connect(auth.Connect ?? _info.Connect);
            // A short pause before the success message, so it follows the launch rather than
            // appearing at the same moment.
            await Task.Delay(1500);
            SetState(StateKind.Ok, "Jó játékot! A FiveM most csatlakozik a szerverre.");
            if (Settings.Current.HideAfterConnect) HideToTray();
        }
        catch (Exception ex)
        {
            SetState(StateKind.Error, "Hiba: " + ex.Message);
        }
        finally
        {
            // Always runs, even after the early returns, so the busy flag, button and progress bar
            // never stay stuck.
            _busy = false;
            // An outdated client keeps Connect disabled, as ApplyInfo left it.
            ConnectButton.IsEnabled = !Outdated;
            Progress.Value = 0;
            Progress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Maps authorization error codes to messages; an unknown code is shown in brackets, and a null
    /// one leaves the brackets empty.
    /// </summary>
    private static string ErrorText(string? code) => code switch
    {
        "bad_signature" => "A kliens nem hiteles. Töltsd le újra a weboldalról.",
        "outdated" => "Elavult kliens, indítsd újra a launchert.",
        "banned" => "Ki vagy tiltva a szerverről.",
        "not_whitelisted" => "A géped nincs jóváhagyva. Küldd el a VX Serialt egy adminnak.",
        "clock" => "Állítsd automatikusra a géped óráját.",
        _ => "Ismeretlen hiba (" + code + ")",
    };

    private void SetState(StateKind kind, string text)
    {
        // An empty text hides the status line and its tooltip; the color depends only on the kind.
        StatusText.Text = text;
        StatusText.ToolTip = string.IsNullOrEmpty(text) ? null : text;
        StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Foreground = (SolidColorBrush)FindResource(kind switch
        {
            StateKind.Busy => "Accent",
            StateKind.Error => "Danger",
            _ => "TextDim",
        });
    }

    private static int CompareVersion(string a, string b)
    {
        // A version that cannot be parsed counts as 0.0, so an empty MinVersion leaves 1.1.0
        // newer, while "1.2.0" makes the result negative and the client outdated.
        Version.TryParse(a, out var va);
        Version.TryParse(b, out var vb);
        return (va ?? new Version(0, 0)).CompareTo(vb ?? new Version(0, 0));
    }

    // ------------------------------------------------------------------ Navigáció
    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Returns while PageHome is still null, in case a nav button raises Checked before the
        // page elements are connected.
        if (PageHome is null) return;
        if (sender == NavHome) ShowPage(PageKind.Home);
        else if (sender == NavNews) ShowPage(PageKind.News);
        else if (sender == NavAccount) ShowPage(_me is null ? PageKind.Login : PageKind.Account);
        else if (sender == NavSettings) ShowPage(PageKind.Settings);
    }

    /// <summary>
    /// Login and Account share the same nav button; `_me` decides which of the two is shown.
    /// </summary>
    private enum PageKind { Home, News, Account, Login, Settings }

    private void ShowPage(PageKind page)
    {
        // Exactly one page is made visible on each call.
        PageHome.Visibility = page == PageKind.Home ? Visibility.Visible : Visibility.Collapsed;
        PageNews.Visibility = page == PageKind.News ? Visibility.Visible : Visibility.Collapsed;
        PageAccount.Visibility = page == PageKind.Account ? Visibility.Visible : Visibility.Collapsed;
        PageLogin.Visibility = page == PageKind.Login ? Visibility.Visible : Visibility.Collapsed;
        PageSettings.Visibility = page == PageKind.Settings ? Visibility.Visible : Visibility.Collapsed;
        // The news page always reopens at the top.
        PageNews.ScrollToTop();
        Track.SetText(PageTitle, page switch
        {
            PageKind.News => "HÍREK",
            PageKind.Account => "FIÓKOM",
            PageKind.Login => "BEJELENTKEZÉS",
            PageKind.Settings => "BEÁLLÍTÁSOK",
            _ => "FŐMENÜ",
        });
        // Belépő nézetre lépéskor rögtön a kód mezőbe, ha épp a 2. lépés él.
        if (page == PageKind.Login)
            Dispatcher.BeginInvoke(() =>
                (LoginStep1.Visibility == Visibility.Visible ? LoginUser : LoginCode).Focus(),
                DispatcherPriority.Input);
        // The account page shows the photo status, so it is refreshed each time that page opens.
        if (page == PageKind.Account) UpdatePhotos();
    }

    /// <summary>
    /// Checking the News nav raises Nav_Checked, which switches the page.
    /// </summary>
    private void AllNews_Click(object sender, RoutedEventArgs e) => NavNews.IsChecked = true;

    private void Premium_Click(object sender, RoutedEventArgs e) => FiveMStarter.OpenUrl(PremiumUrl);

    /// <summary>
    /// A null or empty Discord value falls back to the built-in invite.
    /// </summary>
    private void Discord_Click(object sender, RoutedEventArgs e) =>
        FiveMStarter.OpenUrl(string.IsNullOrEmpty(_info?.Discord) ? "https://discord.gg/dornevia" : _info!.Discord!);

    private void Website_Click(object sender, RoutedEventArgs e) =>
        FiveMStarter.OpenUrl(_info?.Links.Website ?? "https://rpserver.example");

    /// <summary>
    /// Terms and Rules fall back to the website link and then to the built-in site.
    /// </summary>
    private void Terms_Click(object sender, RoutedEventArgs e) =>
        FiveMStarter.OpenUrl(_info?.Links.Terms ?? _info?.Links.Website ?? "https://rpserver.example");

    private void Rules_Click(object sender, RoutedEventArgs e) =>
        FiveMStarter.OpenUrl(_info?.Links.Rules ?? _info?.Links.Website ?? "https://rpserver.example");

    private void Featured_Click(object sender, MouseButtonEventArgs e)
    {
        // The card's URL is read from the FeaturedVm bound as the clicked element's DataContext.
        if (sender is FrameworkElement fe && fe.DataContext is FeaturedVm vm)
            FiveMStarter.OpenUrl(vm.Url);
    }

    // ------------------------------------------------------------- Beállítások
    /// <summary>A FiveM mappáinak megnyitása.</summary>
    private void Logs_Click(object sender, RoutedEventArgs e) => OpenFolder(FiveMLogs);
    /// <summary>
    /// Shares OpenFolder with Logs_Click.
    /// </summary>
    private void Screenshots_Click(object sender, RoutedEventArgs e) => OpenFolder(FiveMShots);

    private void OpenFolder(string path)
    {
        // Refuses when the game's app folder does not exist, then creates the subfolder so
        // Explorer always has something to open.
        if (!Directory.Exists(AppConfig.FiveMAppDir))
        { SetState(StateKind.Error, "Nem találom a FiveM-et. Telepítsd innen: fivem.net"); return; }
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = false });
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // Refused while the game is running, then a confirmation is required; the whole cache tree
        // is deleted recursively.
        if (FiveMStarter.IsRunning())
        { SetState(StateKind.Error, "Előbb zárd be a FiveM-et, utána törölheted a cache-t."); return; }
        if (MessageBox.Show("Biztosan törlöd a FiveM gyorsítótárát?\nA következő csatlakozás tovább tarthat, mert újra letölti.",
                "dorneVia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            if (Directory.Exists(FiveMCache)) Directory.Delete(FiveMCache, recursive: true);
            SetState(StateKind.Ok, "A FiveM gyorsítótára törölve.");
        }
        catch (Exception ex) { SetState(StateKind.Error, "Nem sikerült törölni: " + ex.Message); }
    }

    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        // Same cleanup as ExitApp before App.Restart, so OnClosing will not cancel the close and
        // hide to the tray.
        _exiting = true;
        _tray?.Dispose();
        _local.Dispose();
        App.Restart();
    }

    /// <summary>
    /// Eltávolítás: megkeresi és elindítja a telepítő eltávolítóját,
    /// majd kilép a launcherből.
    /// </summary>
    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        // Az eltávolító a telepítési mappában vagy a program mellett van;
        // a legfrissebbet választjuk.
        var uninstaller = new[]
        {
            Path.Combine(PhotoStore.InstallRoot, "uninstall"),
            PhotoStore.InstallRoot,
            AppContext.BaseDirectory,
        }.Where(Directory.Exists)
         .SelectMany(d => Directory.EnumerateFiles(d, "unins*.exe"))
         .OrderByDescending(File.GetLastWriteTime)
         .FirstOrDefault();

        // The candidates are the uninstall folder, the install root and the program folder; among
        // matching unins*.exe files the newest by last write time is used.
        if (uninstaller is null)
        {
            MessageBox.Show("Nem találom az eltávolítót.\n" +
                            "Távolítsd el a Windows Beállítások -> Alkalmazások részben (dorneVia Launcher).",
                "dorneVia", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The warning lists the number of stored photos and their folder only when there are any.
        var photoCount = PhotoStore.Count();
        if (MessageBox.Show(
                "Biztosan eltávolítod a dorneVia Launchert?\n\n" +
                "Minden törlődik: a program, a beállítások, a UCP belépés" +
                (photoCount > 0 ? $" és a telefon képek ({photoCount} db, {PhotoStore.Folder})." : ".") +
                "\nA szerverre ezután nem tudsz csatlakozni, amíg újra fel nem teszed.",
                "dorneVia", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Érvénytelenítjük a belépést, hogy a token ne maradjon érvényes.
        if (UcpClient.HasToken)
            try { await UcpClient.LogoutAsync(); } catch { }

        // Shell execute starts the uninstaller as its own process; the launcher exits only when
        // that start succeeded.
        try { Process.Start(new ProcessStartInfo(uninstaller) { UseShellExecute = true }); }
        catch (Exception ex) { SetState(StateKind.Error, "Nem indult el az eltávolító: " + ex.Message); return; }
        ExitApp();
    }

    private void Options_Changed(object sender, RoutedEventArgs e)
    {
        // A fotómentés kapcsolója két oldalon is szerepel, ezeket szinkronban tartjuk.
        OptPhotosS.IsChecked = OptPhotos.IsChecked = sender == OptPhotosS ? OptPhotosS.IsChecked : OptPhotos.IsChecked;
        // The checkbox that raised the event decides the shared photo value. All three options are
        // then saved together and the photo status refreshed.
        Settings.Current.KeepInTray = OptTray.IsChecked == true;
        Settings.Current.HideAfterConnect = OptHide.IsChecked == true;
        Settings.Current.SavePhotos = OptPhotos.IsChecked == true;
        Settings.Current.Save();
        UpdatePhotos();
    }

    // -------------------------------------------------------- HWID megjelenítés
    /// <summary>A serialt alapból csak részben mutatjuk, a megosztott UI-felvételen ne lásd.</summary>
    private static string MaskedSerial(string hwid)
    {
        // Only the last four characters of Serial stay visible, e.g. a serial ending in "A1B2"
        // becomes "•••• •••• •••• A1B2"; a shorter serial is shown whole.
        var s = Serial(hwid);
        return "•••• •••• •••• " + (s.Length >= 4 ? s[^4..] : s);
    }

    private bool _serialShown;
    private void SerialToggle_Click(object sender, RoutedEventArgs e)
    {
        // The full serial is longer than the masked one, so it is shown in a smaller font.
        _serialShown = !_serialShown;
        HomeSerial.Text = _serialShown ? Serial(_hwid) : MaskedSerial(_hwid);
        HomeSerial.FontSize = _serialShown ? 13 : 17;
    }

    private void CopyHwid_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard failures are ignored and no status is shown for them.
        try { Clipboard.SetText(Serial(_hwid)); SetState(StateKind.Ok, "VX Serial a vágólapra másolva."); }
        catch { }
    }

    // ---------------------------------------------------------------- Ablak
    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a single press starts DragMove, so a double click is not handled as a drag.
        if (e.ButtonState == MouseButtonState.Pressed && e.ClickCount == 1) DragMove();
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        // With KeepInTray on, the window is hidden directly instead of going through a minimize.
        if (Settings.Current.KeepInTray) HideToTray();
        else WindowState = WindowState.Minimized;
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The status kind only picks the StatusText brush.
    /// </summary>
    private enum StateKind { Ok, Busy, Error }

    /// <summary>
    /// Hungarian culture used for upper-casing labels and grouping digits across the window.
    /// </summary>
    private static readonly CultureInfo Hu = new("hu-HU");
}
