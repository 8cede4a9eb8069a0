using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace LauncherSlim.Tests;

/// <summary>
/// Drives LauncherForm as Program starts it, against the stand-ins that `bash stubs/run test` starts and
/// points the launcher's settings at. Every test begins with an empty data folder and the CDN's first release.
/// </summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// The launcher's data folder; the constructor deletes it so that no client, version or session
    /// survives from an earlier test.
    /// </summary>
    static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALMETO");
    static readonly string GameDir = Path.Combine(AppData, "game");
    static readonly string AccountFile = Path.Combine(AppData, "account.cfg");
    /// <summary>
    /// Both paths come from the environment; the stub log holds the command line of a process the
    /// launcher started, as the settings and self-update tests read it back.
    /// </summary>
    static readonly string CdnDir = Environment.GetEnvironmentVariable("CALMETO_CDN_DIR");
    static readonly string StubLog = Environment.GetEnvironmentVariable("CALMETO_STUB_LOG");
    /// <summary>
    /// Play status after a good v1 install; several tests wait for exactly this text.
    /// </summary>
    static readonly string Ready = "Клиент v1 · Готов к бою";
    LauncherForm _form;

    public LauncherTests()
    {
        if (Directory.Exists(AppData)) Directory.Delete(AppData, true);
        // Tests that write version 2 or a newer launcher build leave those files changed, so each
        // test puts back the first release.
        File.WriteAllText(Path.Combine(CdnDir, "version.txt"), "1");
        File.WriteAllText(Path.Combine(CdnDir, "launcher_version.txt"), "2026092601");
        // Tests that wait for the log to exist would otherwise succeed at once on a leftover
        // entry.
        File.Delete(StubLog);
    }

    /// <summary>
    /// Open also calls this so that a second Open replaces the first form instead of leaving it
    /// running.
    /// </summary>
    public void Dispose() => _form?.Dispose();

    [Fact]
    public void StartRestoresTheSavedSessionWithItsCredits()
    {
        var account = SavedAccount();
        Open();
        Assert.Equal(account.Name, Text("_userNameLabel"));
        Assert.Equal("1000 кредитов", Text("_userCreditsLabel"));
        Assert.True(Get<Panel>("_viewPlay").Visible);
        Assert.Equal("Клиент не установлен (требуется загрузка)", Text("_lblClientStatus"));
    }

    [Fact]
    public void SignInSavesTheSessionAndShowsThePlayView()
    {
        var account = Register();
        Open();
        SignIn(account.Name, "secret");
        WaitFor(() => Get<Panel>("_viewPlay").Visible);
        var saved = File.ReadAllLines(AccountFile);
        Assert.Equal(account.Name, saved[1]);
        // The server issues a new token on every sign-in, so the saved token must differ from the
        // one returned at registration.
        Assert.NotEqual(account.Token, saved[0]);
        Assert.Equal("1000 кредитов", Text("_userCreditsLabel"));
    }

    [Fact]
    public void SignInMistakesAreShownAndKeepTheAuthView()
    {
        var account = Register();
        Open();
        // An empty password stops submission locally with the fill-in message, before any request.
        SignIn(account.Name, "");
        Assert.Equal("Заполните позывной и пароль", Text("_lblAuthMsg"));

        string shown = Captcha();
        Get<TextBox>("_txtPass").Text = "secret";
        // The captcha alphabet checked elsewhere leaves out 0, so "0000" can never be the code
        // shown.
        Get<TextBox>("_txtCaptcha").Text = "0000";
        Click("_btnAuthSubmit");
        Assert.Equal("Неверный код проверки безопасности (CAPTCHA)", Text("_lblAuthMsg"));
        // A rejected code must be replaced by a new captcha.
        Assert.NotEqual(shown, Captcha());

        SignIn(account.Name, "wrong");
        WaitFor(() => Text("_lblAuthMsg") == "Неверный позывной или пароль");
        Assert.True(Get<Panel>("_viewAuth").Visible);
        Assert.False(File.Exists(AccountFile));
    }

    [Fact]
    public void RegisterWithEmailSignsIn()
    {
        Open();
        Click("_btnAuthToggle");
        Assert.True(Get<TextBox>("_txtEmail").Visible);
        string name = "new" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Get<TextBox>("_txtEmail").Text = "op@example.com";
        SignIn(name, "secret");
        WaitFor(() => Get<Panel>("_viewPlay").Visible);
        Assert.Equal(name, File.ReadAllLines(AccountFile)[1]);
        Assert.Equal(name, Text("_userNameLabel"));
    }

    [Fact]
    public void RefreshShowsANewCaptchaAndClearsTheTypedCode()
    {
        Open();
        string shown = Captcha();
        Get<TextBox>("_txtCaptcha").Text = "abcd";
        Click("_btnRefreshCaptcha");
        Assert.Matches("^[2-9A-HJ-NP-Z]{4}$", Captcha());
        Assert.NotEqual(shown, Captcha());
        Assert.Equal("", Text("_txtCaptcha"));
    }

    [Fact]
    public void PlayDownloadsTheClientWithProgressAndLaterItsUpdate()
    {
        SavedAccount();
        Open();
        var progress = new List<string>();
        Get<Label>("_lblProgressStatus").TextChanged += (s, _) => progress.Add(((Label)s).Text);
        Click("_btnPlay");
        WaitFor(() => Text("_lblClientStatus") == Ready);
        // Any progress update whose text starts this way passes; the list gathers every change.
        Assert.Contains(progress, t => t.StartsWith("Загрузка клиента: 0 МБ / 0 МБ (100%)"));
        Assert.Equal(26000000, new FileInfo(Path.Combine(GameDir, "CALMETO.exe")).Length);
        Assert.Equal("1", File.ReadAllText(Path.Combine(GameDir, "version.txt")));

        var bar = Get<CustomProgressBar>("_progressBar");
        // Draws the bar at a small width and low value; there is no assertion, so the test only
        // requires that drawing does not throw.
        bar.Width = 50;
        bar.Value = 1;
        bar.DrawToBitmap(new Bitmap(50, bar.Height), bar.ClientRectangle);

        // Simulates a release so the next Open compares the installed v1 with v2.
        File.WriteAllText(Path.Combine(CdnDir, "version.txt"), "2");
        Open();
        Assert.Equal("Доступно обновление: v2 (текущая: v1)", Text("_lblClientStatus"));
        Click("_btnPlay");
        WaitFor(() => Text("_lblClientStatus") == "Клиент v2 · Готов к бою");
        Assert.Equal("2", File.ReadAllText(Path.Combine(GameDir, "version.txt")));
    }

    [Fact]
    public void VerifyRepairsADamagedClientAndConfirmsAnIntactOne()
    {
        SavedAccount();
        InstallClient();
        string exe = Path.Combine(GameDir, "CALMETO.exe");
        // Cuts the exe to 1000 bytes, under the 25,000,000-byte size that the server's comment
        // says marks the client as damaged.
        using (var f = File.OpenWrite(exe)) f.SetLength(1000);
        Open();
        Click("_btnVerify");
        WaitFor(() => !Get<bool>("_isBusy"));
        Assert.Equal(26000000, new FileInfo(exe).Length);
        Assert.Equal(Ready, Text("_lblClientStatus"));

        Click("_btnVerify");
        WaitFor(() => !Get<bool>("_isBusy"));
        // 26,000,000 bytes is about 24.8 in units of 1,048,576, and the expected text shows 24.
        Assert.Equal("Целостность подтверждена: v1 (Размер: 24 МБ)", Text("_lblClientStatus"));
    }

    [Fact]
    public void PlayStartsTheGameWithTheSessionAndMinimises()
    {
        var account = SavedAccount();
        InstallClient();
        Open();
        Click("_btnPlay");
        string args = Path.Combine(GameDir, "args.txt");
        WaitFor(() => File.Exists(args) && File.ReadAllLines(args).Length == 5);
        // The token here is the one from registration, since the restored session does not sign in
        // again.
        Assert.Equal(new[] { "--", "--token", account.Token, "--username", account.Name }, File.ReadAllLines(args));
        WaitFor(() => _form.WindowState == FormWindowState.Minimized);
    }

    [Fact]
    public void NewsShowsACardForEachItem()
    {
        Open();
        Click("_tabNews");
        var list = Get<FlowLayoutPanel>("_newsList");
        WaitFor(() => list.Controls.Count == 3);
        Assert.True(Get<Panel>("_viewNews").Visible);
        // Reads the texts of the second card's child controls in order: tag, date, title and body.
        Assert.Equal(new[] { "ПАТЧ", "08.12.2026", "Патч 0.4.2", "Исправлена регистрация попаданий на дальней дистанции, обновлена карта тренировки." },
            list.Controls[1].Controls.Cast<Control>().Select(c => c.Text));
    }

    [Fact]
    public void SettingsOpenTheFolderAndForceADownload()
    {
        Open();
        Click("_tabSettings");
        Assert.Equal(GameDir, Text("_lblGameDir"));
        // The settings view holds one inner panel; its first button opens the game folder and its
        // second forces a download.
        var buttons = Get<Panel>("_viewSettings").Controls.OfType<Panel>().Single().Controls.OfType<Button>().ToList();
        buttons[0].PerformClick();
        WaitFor(() => File.Exists(StubLog));
        // Trim drops the line ending after the logged command.
        Assert.Equal("explorer.exe " + GameDir, File.ReadAllText(StubLog).Trim());

        buttons[1].PerformClick();
        WaitFor(() => Text("_lblClientStatus") == Ready);
        Assert.True(File.Exists(Path.Combine(GameDir, "CALMETO.exe")));
    }

    [Fact]
    public void LogoutForgetsTheSessionAndShowsSignIn()
    {
        SavedAccount();
        Open();
        Click("_logoutBtn");
        Assert.False(File.Exists(AccountFile));
        Assert.False(Get<Panel>("_userCard").Visible);
        Assert.True(Get<Panel>("_viewAuth").Visible);
    }

    [Fact]
    public void StartUpFetchesANewerLauncherAndHandsItToTheUpdateScript()
    {
        // A launcher version above the 2026092601 the constructor writes makes Open treat the CDN
        // build as newer.
        File.WriteAllText(Path.Combine(CdnDir, "launcher_version.txt"), "2026092701");
        // The running module is the test host, so the downloaded build lands beside it with a .new
        // suffix, which the finally block removes.
        string running = Process.GetCurrentProcess().MainModule.FileName, fresh = running + ".new";
        string script = Path.Combine(Path.GetTempPath(), "calmeto_self_update.bat");
        try
        {
            Open();
            WaitFor(() => File.Exists(StubLog));
            Assert.Equal("cmd.exe /c " + script, File.ReadAllText(StubLog).Trim());
            Assert.Equal(File.ReadAllBytes(Path.Combine(CdnDir, "EvraNia.exe")), File.ReadAllBytes(fresh));
            Assert.Contains($"move /y \"{fresh}\" \"{running}\"", File.ReadAllText(script));
        }
        finally { File.Delete(fresh); }
    }

    [Fact]
    public void TopBarTabsAndWindowButtons()
    {
        Open();
        Click("_tabNews");
        // The selected tab turns green and the others stay grey.
        Assert.Equal(Color.FromArgb(0, 230, 118), Get<Button>("_tabNews").ForeColor);
        Assert.Equal(Color.FromArgb(160, 170, 185), Get<Button>("_tabPlay").ForeColor);
        Click("_tabPlay");
        // With no saved session, the Play tab shows the sign-in view.
        Assert.True(Get<Panel>("_viewAuth").Visible);

        // OnMouseDown is protected, so reflection presses the left button at (10, 10) on the top
        // bar.
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(Get<Panel>("_topBar"), new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
        Click("_minBtn");
        WaitFor(() => _form.WindowState == FormWindowState.Minimized);
        Click("_closeBtn");
        WaitFor(() => !_form.Visible);
    }

    void Open()
    {
        // Leaves no earlier form open while a new one reads the same data folder.
        Dispose();
        // Lets the form's async continuations come back to this thread, where WaitFor's DoEvents
        // runs them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        _form = new LauncherForm();
        _form.Show();
        // Start-up is done once either the sign-in or the play view is visible.
        WaitFor(() => Get<Panel>("_viewAuth").Visible || Get<Panel>("_viewPlay").Visible);
    }

    /// <summary>
    /// Polls every 10 ms, pumping window messages in between, and fails the test after 30 seconds.
    /// </summary>
    static void WaitFor(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Reads a private instance field of the current form by name.
    /// </summary>
    T Get<T>(string field) => (T)typeof(LauncherForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
    string Text(string field) => Get<Control>(field).Text;
    void Click(string field) => Get<Button>(field).PerformClick();
    /// <summary>
    /// Strips the brackets and spaces from the displayed code so it can be compared or typed back.
    /// </summary>
    string Captcha() => Text("_lblCaptchaDisplay").Replace("[", "").Replace("]", "").Replace(" ", "");

    void SignIn(string name, string password)
    {
        Get<TextBox>("_txtUser").Text = name;
        Get<TextBox>("_txtPass").Text = password;
        // Types the shown code in lower case, so sign-in only works if the launcher compares codes
        // without regard to case.
        Get<TextBox>("_txtCaptcha").Text = Captcha().ToLower();
        Click("_btnAuthSubmit");
    }

    /// <summary>
    /// Creates an account straight on the API with a random "op" name and the password "secret".
    /// </summary>
    static (string Token, string Name) Register()
    {
        string name = "op" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string body = JsonSerializer.Serialize(new { username = name, password = "secret", email = "" });
        // Task.Run keeps the awaits off this thread, which .Result blocks and which carries the
        // Windows Forms context installed by Open.
        string json = Task.Run(async () =>
        {
            using var http = new HttpClient();
            var res = await http.PostAsync(Environment.GetEnvironmentVariable("CALMETO_API") + "/auth/register", new StringContent(body, Encoding.UTF8, "application/json"));
            return await res.Content.ReadAsStringAsync();
        }).Result;
        return (JsonDocument.Parse(json).RootElement.GetProperty("token").GetString(), name);
    }

    static (string Token, string Name) SavedAccount()
    {
        var account = Register();
        Directory.CreateDirectory(AppData);
        // Token on the first line and name on the second, the layout the sign-in test reads back
        // from the file the launcher writes.
        File.WriteAllLines(AccountFile, new[] { account.Token, account.Name });
        return account;
    }

    static void InstallClient()
    {
        // Installs v1 as the launcher would, without a download.
        ZipFile.ExtractToDirectory(Path.Combine(CdnDir, "calmeto-client.zip"), GameDir);
        File.WriteAllText(Path.Combine(GameDir, "version.txt"), "1");
    }
}
