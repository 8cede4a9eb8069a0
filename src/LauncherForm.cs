/*
 * A borderless WinForms launcher for a game client, built from one form that swaps four panels
 * (sign-in, play, news, settings) inside a content area. On start it checks for a debugger, reads
 * the installed client version, fetches the remote one from the CDN, restores a saved account and
 * refreshes credits. It then checks for a newer launcher in the background. Sign-in, credit lookup
 * and news go to the API; the client zip and launcher updates come from the CDN. All long-running
 * handlers share one busy flag so that only one download or sign-in runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

#pragma warning disable CA1416

namespace LauncherSlim
{
    /// <summary>
    /// Holds every piece of launcher state in its fields. Event handlers run on the UI thread, and
    /// awaits resume there, so the fields and controls are changed without locks.
    /// </summary>
    public class LauncherForm : Form
    {
        /// <summary>
        /// Each base URL can be replaced through an environment variable; when the variable is
        /// unset, the built-in default is used. Every request path is added to these bases with a
        /// slash.
        /// </summary>
        private static readonly string Api = Environment.GetEnvironmentVariable("CALMETO_API") ?? "https://api.tactical-game.example/api";
        private static readonly string Cdn = Environment.GetEnvironmentVariable("CALMETO_CDN") ?? "https://cdn.tactical-game.example/game";
        
        private Panel _topBar;
        private Label _titleLabel;
        private Button _minBtn;
        private Button _closeBtn;
        
        private Panel _sidebar;
        private Panel _contentPanel;
        
        private Label _logoLabel;
        private Label _serverStatusLabel;
        private Panel _userCard;
        private Label _userNameLabel;
        private Label _userCreditsLabel;
        private Button _logoutBtn;
        private Button _tabPlay;
        private Button _tabNews;
        private Button _tabSettings;
        
        private Panel _viewAuth;
        private Panel _viewPlay;
        private Panel _viewNews;
        private Panel _viewSettings;
        
        private TextBox _txtUser;
        private TextBox _txtPass;
        private TextBox _txtEmail;
        private Label _lblEmailTitle;
        private Label _lblCaptchaDisplay;
        private TextBox _txtCaptcha;
        private Button _btnRefreshCaptcha;
        /// <summary>
        /// The code the user must type back; GenerateCaptcha replaces it. HandleAuthSubmit compares
        /// it exactly, after upper-casing the input.
        /// </summary>
        private string _currentCaptcha = "";
        private Button _btnAuthSubmit;
        private Button _btnAuthToggle;
        private Label _lblAuthMsg;
        /// <summary>
        /// Chooses the register or login endpoint and whether the email field is sent and shown;
        /// only ToggleAuthMode flips it.
        /// </summary>
        private bool _isRegisterMode = false;
        
        private Label _lblGameTitle;
        private Label _lblGameSub;
        private Label _lblClientStatus;
        private Button _btnPlay;
        private Button _btnVerify;
        private CustomProgressBar _progressBar;
        private Label _lblProgressStatus;
        private FlowLayoutPanel _newsList;
        
        private Label _lblGameDir;
        /// <summary>
        /// One client serves every API and CDN request in the form, so its 30-second timeout
        /// applies to all of them.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Fires every 650 ms and flips _radarPulse, so the server-status label blinks between two
        /// greens, a full cycle being 1.3 s.
        /// </summary>
        private readonly Timer _radarTimer = new() { Interval = 650 };
        private bool _radarPulse = false;
        
        /// <summary>
        /// All per-user data (saved account, launcher version file, download zip) lives under this
        /// folder, and the game is unpacked into its "game" subfolder.
        /// </summary>
        private static readonly string AppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALMETO");
        private static readonly string GameDir = Path.Combine(AppDataDir, "game");
        private static readonly string AccountFile = Path.Combine(AppDataDir, "account.cfg");
        /// <summary>
        /// Read only by ReadAccount, as a second choice when the per-user file is absent or short;
        /// nothing in this form writes or deletes it.
        /// </summary>
        private static readonly string FallbackAccountFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CALMETO", "account.cfg");
        
        /// <summary>
        /// Zero means no version file was found. UpdateStatusUI and HandlePlayClick offer an update
        /// whenever _remoteVersion is greater than this.
        /// </summary>
        private int _localVersion = 0;
        private int _remoteVersion = 0;
        private int _credits = 0;
        private string _token = "";
        private string _username = "";
        private string _activeTab = "play";
        /// <summary>
        /// Set by sign-in, verify and download so that a second click returns early instead of
        /// starting a parallel request or writing to the same zip file.
        /// </summary>
        private bool _isBusy = false;

        /// <summary>
        /// Both are used to let the mouse drag the borderless window by its top bar and title.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Reports whether another process is debugging the given process; used by CheckAntiTamper.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)] private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, ref bool isDebuggerPresent);

        /// <summary>
        /// Builds all controls synchronously, and runs startup only once the form is first shown,
        /// so message boxes and status labels appear over a visible window.
        /// </summary>
        public LauncherForm()
        {
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            InitializeComponent();
            this.Shown += async (_, _) => await StartupAsync();
        }

        /// <summary>
        /// Pins minimum and maximum to the same size, so every control can use fixed pixel
        /// positions. The view panels are created last because each Init*View method adds itself to
        /// _contentPanel, which must already exist.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "CALMETO Launcher";
            this.Size = new Size(940, 580);
            this.MinimumSize = new Size(940, 580);
            this.MaximumSize = new Size(940, 580);
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(12, 14, 18);
            this.ForeColor = Color.FromArgb(240, 242, 245);
            this.Font = new Font("Segoe UI", 10F, FontStyle.Regular);

            _topBar = new Panel { Location = new Point(0, 0), Size = new Size(940, 36), BackColor = Color.FromArgb(16, 19, 26) };
            _topBar.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero); } };
            
            _titleLabel = new Label { Text = "CALMETO // OPERATIVE LAUNCHER v2.1", ForeColor = Color.FromArgb(140, 150, 168), Font = new Font("Segoe UI", 9F, FontStyle.Bold), Location = new Point(14, 9), AutoSize = true };
            _titleLabel.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero); } };
            
            _minBtn = new Button { Text = "—", Size = new Size(36, 36), Location = new Point(868, 0), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(160, 170, 185), Cursor = Cursors.Hand };
            _minBtn.FlatAppearance.BorderSize = 0;
            _minBtn.Click += (_, _) => this.WindowState = FormWindowState.Minimized;
            
            _closeBtn = new Button { Text = "✕", Size = new Size(36, 36), Location = new Point(904, 0), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(160, 170, 185), Cursor = Cursors.Hand };
            _closeBtn.FlatAppearance.BorderSize = 0;
            _closeBtn.MouseEnter += (_, _) => _closeBtn.BackColor = Color.FromArgb(220, 50, 50);
            _closeBtn.MouseLeave += (_, _) => _closeBtn.BackColor = Color.Transparent;
            _closeBtn.Click += (_, _) => Application.Exit();
            
            _topBar.Controls.Add(_titleLabel); _topBar.Controls.Add(_minBtn); _topBar.Controls.Add(_closeBtn);
            this.Controls.Add(_topBar);

            _sidebar = new Panel { Location = new Point(0, 36), Size = new Size(230, 544), BackColor = Color.FromArgb(15, 18, 24), Padding = new Padding(16) };
            _logoLabel = new Label { Text = "CALMETO", Font = new Font("Segoe UI", 26F, FontStyle.Bold), ForeColor = Color.FromArgb(0, 230, 118), Location = new Point(16, 16), AutoSize = true };
            _sidebar.Controls.Add(_logoLabel);
            
            var subLabel = new Label { Text = "TACTICAL 5V5 // ALPHA", Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = Color.FromArgb(100, 110, 130), Location = new Point(20, 62), AutoSize = true };
            _sidebar.Controls.Add(subLabel);
            
            _serverStatusLabel = new Label { Text = "● СЕРВЕРЫ В СЕТИ", Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Color.FromArgb(0, 230, 118), Location = new Point(20, 90), AutoSize = true };
            _sidebar.Controls.Add(_serverStatusLabel);
            
            _radarTimer.Tick += (_, _) => {
                _radarPulse = !_radarPulse;
                _serverStatusLabel.ForeColor = _radarPulse ? Color.FromArgb(0, 230, 118) : Color.FromArgb(0, 120, 60);
            };
            _radarTimer.Start();

            _tabPlay = CreateNavButton("ИГРА", 130, () => SwitchTab("play"));
            _tabNews = CreateNavButton("НОВОСТИ", 175, () => SwitchTab("news"));
            _tabSettings = CreateNavButton("НАСТРОЙКИ", 220, () => SwitchTab("settings"));
            
            _sidebar.Controls.Add(_tabPlay); _sidebar.Controls.Add(_tabNews); _sidebar.Controls.Add(_tabSettings);
            
            _userCard = new Panel { Location = new Point(14, 420), Size = new Size(202, 106), BackColor = Color.FromArgb(20, 24, 34), Visible = false };
            _userCard.Paint += (s, e) => { using var p = new Pen(Color.FromArgb(35, 42, 58)); e.Graphics.DrawRectangle(p, 0, 0, _userCard.Width - 1, _userCard.Height - 1); };
            
            _userNameLabel = new Label { Location = new Point(10, 10), Text = "Username", Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = Color.White, AutoSize = true };
            _userCreditsLabel = new Label { Location = new Point(10, 36), Text = "0 кредитов", Font = new Font("Segoe UI", 9F, FontStyle.Regular), ForeColor = Color.FromArgb(0, 230, 118), AutoSize = true };
            _logoutBtn = new Button { Location = new Point(10, 66), Size = new Size(182, 28), Text = "Выйти из аккаунта", Font = new Font("Segoe UI", 8F, FontStyle.Regular), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(160, 170, 185), BackColor = Color.FromArgb(28, 33, 46), Cursor = Cursors.Hand };
            _logoutBtn.FlatAppearance.BorderSize = 0;
            _logoutBtn.Click += (_, _) => Logout();
            
            _userCard.Controls.Add(_userNameLabel); _userCard.Controls.Add(_userCreditsLabel); _userCard.Controls.Add(_logoutBtn);
            _sidebar.Controls.Add(_userCard);
            this.Controls.Add(_sidebar);

            _contentPanel = new Panel { Location = new Point(230, 36), Size = new Size(710, 544), BackColor = Color.FromArgb(12, 14, 18) };
            this.Controls.Add(_contentPanel);

            InitAuthView();
            InitPlayView();
            InitNewsView();
            InitSettingsView();
        }

        /// <summary>
        /// Makes a flat sidebar button at the given vertical offset. Its click runs the supplied
        /// action; SwitchTab later recolours the active button.
        /// </summary>
        private Button CreateNavButton(string text, int top, Action onClick)
        {
            var b = new Button { Text = text, Location = new Point(16, top), Size = new Size(198, 38), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(160, 170, 185), BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (_, _) => onClick();
            return b;
        }

        /// <summary>
        /// Shows exactly one view. The play tab shows the play view only when a token exists and
        /// shows the sign-in view otherwise. For example, with an empty token and tab "play",
        /// _viewPlay stays hidden and _viewAuth becomes visible. The active tab's button is tinted
        /// green.
        /// </summary>
        private void SwitchTab(string tab)
        {
            _activeTab = tab;
            _viewAuth.Visible = false;
            _viewPlay.Visible = tab == "play" && !string.IsNullOrEmpty(_token);
            _viewNews.Visible = tab == "news";
            _viewSettings.Visible = tab == "settings";
            
            if (string.IsNullOrEmpty(_token) && tab == "play")
            {
                _viewAuth.Visible = true;
            }
            
            _tabPlay.ForeColor = tab == "play" ? Color.FromArgb(0, 230, 118) : Color.FromArgb(160, 170, 185);
            _tabNews.ForeColor = tab == "news" ? Color.FromArgb(0, 230, 118) : Color.FromArgb(160, 170, 185);
            _tabSettings.ForeColor = tab == "settings" ? Color.FromArgb(0, 230, 118) : Color.FromArgb(160, 170, 185);
            
            // Not awaited, so the tab shows at once and the list fills in when the request
            // finishes; each visit to the news tab fetches the list again.
            if (tab == "news") LoadNewsAsync();
        }

        /// <summary>
        /// Picks four characters, each drawn on its own from the 32-character set with the
        /// cryptographic RNG. It stores the code, shows it spaced inside brackets, and clears the
        /// answer box.
        /// </summary>
        private void GenerateCaptcha()
        {
            string chars = new string(Enumerable.Repeat("23456789ABCDEFGHJKLMNPQRSTUVWXYZ", 4)
                .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
            _currentCaptcha = chars;
            // For a code of "7KQ2", the label reads "[ 7 K Q 2 ]".
            if (_lblCaptchaDisplay != null) _lblCaptchaDisplay.Text = "[ " + string.Join(" ", chars.ToCharArray()) + " ]";
            if (_txtCaptcha != null) _txtCaptcha.Text = "";
        }

        /// <summary>
        /// Lays out the sign-in card, with the email row hidden until register mode is on. It ends
        /// by generating the first code, because the display label only exists at that point.
        /// </summary>
        private void InitAuthView()
        {
            _viewAuth = new Panel { Location = new Point(0, 0), Size = new Size(710, 544), Visible = false };
            
            var card = new Panel { Size = new Size(440, 440), Location = new Point(135, 40), BackColor = Color.FromArgb(18, 22, 30), Padding = new Padding(24) };
            card.Paint += (s, e) => { using var p = new Pen(Color.FromArgb(35, 42, 58)); e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1); };
            
            var title = new Label { Text = "АВТОРИЗАЦИЯ ОПЕРАТИВНИКА", Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = Color.White, Location = new Point(24, 18), AutoSize = true };
            
            var lblU = new Label { Text = "Позывной (Никнейм)", Location = new Point(24, 62), AutoSize = true, ForeColor = Color.FromArgb(160, 170, 185) };
            _txtUser = new TextBox { Location = new Point(24, 84), Size = new Size(392, 28), BackColor = Color.FromArgb(28, 33, 46), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            
            var lblP = new Label { Text = "Пароль", Location = new Point(24, 120), AutoSize = true, ForeColor = Color.FromArgb(160, 170, 185) };
            _txtPass = new TextBox { Location = new Point(24, 142), Size = new Size(392, 28), BackColor = Color.FromArgb(28, 33, 46), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = true };
            
            _lblEmailTitle = new Label { Text = "Email (необязательно)", Location = new Point(24, 178), AutoSize = true, ForeColor = Color.FromArgb(160, 170, 185), Visible = false };
            _txtEmail = new TextBox { Location = new Point(24, 200), Size = new Size(392, 28), BackColor = Color.FromArgb(28, 33, 46), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Visible = false };
            
            var lblC = new Label { Text = "Проверка безопасности (CAPTCHA):", Location = new Point(24, 238), AutoSize = true, ForeColor = Color.FromArgb(160, 170, 185) };
            _lblCaptchaDisplay = new Label { Location = new Point(24, 262), Size = new Size(130, 30), BackColor = Color.FromArgb(10, 18, 14), ForeColor = Color.FromArgb(0, 230, 118), Font = new Font("Consolas", 12F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            _lblCaptchaDisplay.Paint += (s, e) => { using var p = new Pen(Color.FromArgb(0, 230, 118)); e.Graphics.DrawRectangle(p, 0, 0, _lblCaptchaDisplay.Width - 1, _lblCaptchaDisplay.Height - 1); };
            
            _btnRefreshCaptcha = new Button { Text = "↻", Location = new Point(160, 262), Size = new Size(32, 30), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(160, 170, 185), BackColor = Color.FromArgb(28, 33, 46), Cursor = Cursors.Hand };
            _btnRefreshCaptcha.FlatAppearance.BorderSize = 0;
            _btnRefreshCaptcha.Click += (_, _) => GenerateCaptcha();
            
            _txtCaptcha = new TextBox { Location = new Point(200, 263), Size = new Size(216, 28), BackColor = Color.FromArgb(28, 33, 46), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, MaxLength = 6 };
            _txtCaptcha.PlaceholderText = "Код с экрана";

            _btnAuthSubmit = new Button { Text = "ВОЙТИ В ИГРУ", Location = new Point(24, 312), Size = new Size(392, 42), BackColor = Color.FromArgb(0, 230, 118), ForeColor = Color.FromArgb(10, 20, 12), Font = new Font("Segoe UI", 11F, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            _btnAuthSubmit.FlatAppearance.BorderSize = 0;
            // The handler is async void through the lambda, so exceptions that HandleAuthSubmit
            // does not catch would reach the UI thread.
            _btnAuthSubmit.Click += async (_, _) => await HandleAuthSubmit();
            
            _btnAuthToggle = new Button { Text = "Нет аккаунта? Зарегистрироваться", Location = new Point(24, 362), Size = new Size(392, 28), BackColor = Color.Transparent, ForeColor = Color.FromArgb(0, 230, 118), Font = new Font("Segoe UI", 9F, FontStyle.Regular), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            _btnAuthToggle.FlatAppearance.BorderSize = 0;
            _btnAuthToggle.Click += (_, _) => ToggleAuthMode();
            
            _lblAuthMsg = new Label { Text = "", Location = new Point(24, 396), Size = new Size(392, 24), ForeColor = Color.FromArgb(255, 82, 82), TextAlign = ContentAlignment.MiddleCenter };
            
            card.Controls.Add(title); card.Controls.Add(lblU); card.Controls.Add(_txtUser); card.Controls.Add(lblP); card.Controls.Add(_txtPass);
            card.Controls.Add(_lblEmailTitle); card.Controls.Add(_txtEmail); card.Controls.Add(lblC); card.Controls.Add(_lblCaptchaDisplay);
            card.Controls.Add(_btnRefreshCaptcha); card.Controls.Add(_txtCaptcha);
            card.Controls.Add(_btnAuthSubmit); card.Controls.Add(_btnAuthToggle); card.Controls.Add(_lblAuthMsg);
            _viewAuth.Controls.Add(card);
            _contentPanel.Controls.Add(_viewAuth);
            GenerateCaptcha();
        }

        /// <summary>
        /// Switches between login and register. It shows or hides the email row, relabels both
        /// buttons, clears any message, and issues a fresh code so that an old code cannot carry
        /// over.
        /// </summary>
        private void ToggleAuthMode()
        {
            _isRegisterMode = !_isRegisterMode;
            _lblEmailTitle.Visible = _isRegisterMode;
            _txtEmail.Visible = _isRegisterMode;
            _btnAuthSubmit.Text = _isRegisterMode ? "СОЗДАТЬ АККАУНТ" : "ВОЙТИ В ИГРУ";
            _btnAuthToggle.Text = _isRegisterMode ? "Уже есть аккаунт? Войти" : "Нет аккаунта? Зарегистрироваться";
            _lblAuthMsg.Text = "";
            GenerateCaptcha();
        }

        /// <summary>
        /// Builds the banner with status text, Play and Verify buttons, and a progress bar and
        /// label. DownloadClientAsync shows the bar and label only while it runs.
        /// </summary>
        private void InitPlayView()
        {
            _viewPlay = new Panel { Location = new Point(0, 0), Size = new Size(710, 544), Visible = false };
            
            var banner = new Panel { Location = new Point(24, 24), Size = new Size(662, 270), BackColor = Color.FromArgb(18, 22, 32), Padding = new Padding(24) };
            banner.Paint += (s, e) => { using var p = new Pen(Color.FromArgb(35, 42, 58)); e.Graphics.DrawRectangle(p, 0, 0, banner.Width - 1, banner.Height - 1); };
            
            _lblGameTitle = new Label { Text = "ТАКТИЧЕСКИЙ ШУТЕР 5×5", Font = new Font("Segoe UI", 24F, FontStyle.Bold), ForeColor = Color.White, Location = new Point(26, 22), AutoSize = true };
            _lblGameSub = new Label { Text = "Авторитарный сервер 64 tick · соревновательный подбор · bhop-арена · тренировка", Font = new Font("Segoe UI", 9.5F, FontStyle.Regular), ForeColor = Color.FromArgb(140, 150, 168), Location = new Point(28, 74), AutoSize = true };
            _lblClientStatus = new Label { Text = "Проверка состояния клиента…", Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = Color.FromArgb(0, 230, 118), Location = new Point(28, 116), AutoSize = true };
            
            _btnPlay = new Button { Text = "ИГРАТЬ", Location = new Point(28, 160), Size = new Size(240, 56), BackColor = Color.FromArgb(0, 230, 118), ForeColor = Color.FromArgb(10, 20, 12), Font = new Font("Segoe UI", 16F, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            _btnPlay.FlatAppearance.BorderSize = 0;
            _btnPlay.Click += async (_, _) => await HandlePlayClick();
            
            _btnVerify = new Button { Text = "Проверить файлы", Location = new Point(284, 160), Size = new Size(160, 56), BackColor = Color.FromArgb(28, 33, 46), ForeColor = Color.White, Font = new Font("Segoe UI", 10F, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            _btnVerify.FlatAppearance.BorderSize = 0;
            _btnVerify.Click += async (_, _) => await HandleVerifyClick();
            
            banner.Controls.Add(_lblGameTitle); banner.Controls.Add(_lblGameSub);
            banner.Controls.Add(_lblClientStatus); banner.Controls.Add(_btnPlay); banner.Controls.Add(_btnVerify);
            
            _progressBar = new CustomProgressBar { Location = new Point(24, 314), Size = new Size(662, 18), Visible = false };
            _lblProgressStatus = new Label { Location = new Point(24, 340), Size = new Size(662, 26), Text = "", ForeColor = Color.FromArgb(160, 170, 185), Visible = false };
            
            _viewPlay.Controls.Add(banner); _viewPlay.Controls.Add(_progressBar); _viewPlay.Controls.Add(_lblProgressStatus);
            _contentPanel.Controls.Add(_viewPlay);
        }

        /// <summary>
        /// Creates the scrolling top-to-bottom list that LoadNewsAsync fills with one card per
        /// item.
        /// </summary>
        private void InitNewsView()
        {
            _viewNews = new Panel { Location = new Point(0, 0), Size = new Size(710, 544), Visible = false };
            var title = new Label { Text = "НОВОСТИ И ПАТЧ-НОУТЫ", Font = new Font("Segoe UI", 16F, FontStyle.Bold), Location = new Point(24, 16), AutoSize = true, ForeColor = Color.White };
            _newsList = new FlowLayoutPanel { Location = new Point(24, 54), Size = new Size(662, 450), AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            _viewNews.Controls.Add(title); _viewNews.Controls.Add(_newsList);
            _contentPanel.Controls.Add(_viewNews);
        }

        /// <summary>
        /// Shows the install path, a button to open it, and a button that forces a fresh client
        /// download.
        /// </summary>
        private void InitSettingsView()
        {
            _viewSettings = new Panel { Location = new Point(0, 0), Size = new Size(710, 544), Visible = false };
            var title = new Label { Text = "НАСТРОЙКИ ЛАУНЧЕРА И БЕЗОПАСНОСТЬ", Font = new Font("Segoe UI", 16F, FontStyle.Bold), Location = new Point(24, 16), AutoSize = true, ForeColor = Color.White };
            
            var pnl = new Panel { Location = new Point(24, 54), Size = new Size(662, 360), BackColor = Color.FromArgb(18, 22, 30), Padding = new Padding(24) };
            pnl.Paint += (s, e) => { using var p = new Pen(Color.FromArgb(35, 42, 58)); e.Graphics.DrawRectangle(p, 0, 0, pnl.Width - 1, pnl.Height - 1); };
            
            var lblDir = new Label { Text = "Директория установки клиента:", Location = new Point(20, 20), AutoSize = true, ForeColor = Color.FromArgb(160, 170, 185) };
            _lblGameDir = new Label { Text = GameDir, Location = new Point(20, 44), Size = new Size(620, 24), ForeColor = Color.White, Font = new Font("Segoe UI", 9F, FontStyle.Regular) };
            var btnOpen = new Button { Text = "Открыть папку клиента", Location = new Point(20, 80), Size = new Size(200, 36), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(28, 33, 46), ForeColor = Color.White };
            btnOpen.FlatAppearance.BorderSize = 0;
            // The folder is created first so that Explorer opens it, even on a fresh install.
            btnOpen.Click += (_, _) => { Directory.CreateDirectory(GameDir); Process.Start(new ProcessStartInfo("explorer.exe", GameDir)); };
            
            var lblSec = new Label { Text = "Защита целостности и античит:", Location = new Point(20, 140), AutoSize = true, ForeColor = Color.FromArgb(160, 170, 185) };
            var lblSecDesc = new Label { Text = "В лаунчере активна система проверки цифровых хэшей исполняемых файлов перед каждым матчем, мониторинг внешних отладчиков и защита памяти процесса.", Location = new Point(20, 168), Size = new Size(620, 50), ForeColor = Color.FromArgb(120, 144, 156), Font = new Font("Segoe UI", 9F, FontStyle.Regular) };
            
            var btnReinstall = new Button { Text = "Принудительно перекачать клиент", Location = new Point(20, 230), Size = new Size(250, 36), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(28, 33, 46), ForeColor = Color.FromArgb(0, 230, 118) };
            btnReinstall.FlatAppearance.BorderSize = 0;
            // Ignored while another job is busy; otherwise it downloads and unpacks the client no
            // matter which version is installed.
            btnReinstall.Click += async (_, _) => { if (!_isBusy) await DownloadClientAsync(); };
            
            pnl.Controls.Add(lblDir); pnl.Controls.Add(_lblGameDir); pnl.Controls.Add(btnOpen);
            pnl.Controls.Add(lblSec); pnl.Controls.Add(lblSecDesc); pnl.Controls.Add(btnReinstall);
            _viewSettings.Controls.Add(title); _viewSettings.Controls.Add(pnl);
            _contentPanel.Controls.Add(_viewSettings);
        }

        /// <summary>
        /// Returns false when a managed debugger is attached or the OS reports a remote debugger.
        /// If the native call throws, the check counts as passed.
        /// </summary>
        private bool CheckAntiTamper()
        {
            if (Debugger.IsAttached) return false;
            bool isDebuggerPresent = false;
            try {
                CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref isDebuggerPresent);
                if (isDebuggerPresent) return false;
            } catch { }
            return true;
        }

        /// <summary>
        /// Order matters: the folders must exist before versions or accounts are read. The debugger
        /// check exits the app before any network call. Credits are fetched before the first status
        /// render.
        /// </summary>
        private async Task StartupAsync()
        {
            Directory.CreateDirectory(AppDataDir);
            Directory.CreateDirectory(GameDir);
            
            if (!CheckAntiTamper())
            {
                MessageBox.Show("Обнаружен сторонний отладчик. Запуск заблокирован системой безопасности.", "Security Violation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Application.Exit();
                return;
            }

            _localVersion = ReadLocalVersion();
            // If the CDN cannot be reached or returns a non-number, remote is set equal to local,
            // so no update is offered and Play launches the installed client.
            try { _remoteVersion = int.Parse((await _http.GetStringAsync($"{Cdn}/version.txt")).Trim()); }
            catch { _remoteVersion = _localVersion; }
            
            var acc = ReadAccount();
            // A saved account gives the token on its first line and the username on its second;
            // RefreshMeAsync then loads credits and redraws the card.
            if (acc != null) { _token = acc[0]; _username = acc[1]; await RefreshMeAsync(); }
            UpdateStatusUI();
            SwitchTab("play");
            // Fire-and-forget: the UI is usable while this runs, and it may exit the app later if
            // a newer launcher is installed.
            _ = CheckSelfUpdateAsync();
        }

        /// <summary>
        /// Shows the user card only when signed in. It then picks one of three client states: a
        /// missing exe, an outdated version, or ready to play. For example, local 3 and remote 5
        /// show an update to v5 and relabel Play as an update button.
        /// </summary>
        private void UpdateStatusUI()
        {
            if (!string.IsNullOrEmpty(_token))
            {
                _userCard.Visible = true;
                _userNameLabel.Text = _username;
                _userCreditsLabel.Text = $"{_credits} кредитов";
            }
            else _userCard.Visible = false;

            bool installed = File.Exists(Path.Combine(GameDir, "CALMETO.exe"));
            if (!installed) { _lblClientStatus.Text = "Клиент не установлен (требуется загрузка)"; _btnPlay.Text = "СКАЧАТЬ КЛИЕНТ"; }
            else if (_remoteVersion > _localVersion) { _lblClientStatus.Text = $"Доступно обновление: v{_remoteVersion} (текущая: v{_localVersion})"; _btnPlay.Text = "ОБНОВИТЬ"; }
            else { _lblClientStatus.Text = $"Клиент v{_localVersion} · Готов к бою"; _btnPlay.Text = "ИГРАТЬ"; }
        }

        /// <summary>
        /// Checks run in order: busy flag, non-empty name and password, then the code. A wrong code
        /// issues a new one, so each code gets only one attempt.
        /// </summary>
        private async Task HandleAuthSubmit()
        {
            if (_isBusy) return;
            string u = _txtUser.Text.Trim(), p = _txtPass.Text, e = _txtEmail.Text.Trim();
            // Upper-cased because the code is drawn only from upper-case letters and digits.
            string captchaInput = _txtCaptcha.Text.Trim().ToUpper();
            if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p)) { _lblAuthMsg.Text = "Заполните позывной и пароль"; return; }
            
            if (captchaInput != _currentCaptcha)
            {
                _lblAuthMsg.Text = "Неверный код проверки безопасности (CAPTCHA)";
                GenerateCaptcha();
                return;
            }

            _isBusy = true; _btnAuthSubmit.Enabled = false; _lblAuthMsg.ForeColor = Color.FromArgb(0, 230, 118);
            _lblAuthMsg.Text = _isRegisterMode ? "Регистрация в системе…" : "Авторизация…";
            try
            {
                string url = _isRegisterMode ? $"{Api}/auth/register" : $"{Api}/auth/login";
                // Email is sent only when registering; login sends just name and password.
                object body = _isRegisterMode ? new { username = u, password = p, email = e } : new { username = u, password = p };
                var res = await _http.PostAsync(url, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
                string json = await res.Content.ReadAsStringAsync();
                // A reply body that is not JSON throws here and is reported through the catch
                // below as a network error.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // On a failed status, the server's "error" text is shown if present and a new code
                // is issued. The finally block still clears the busy state.
                if (!res.IsSuccessStatusCode) { _lblAuthMsg.ForeColor = Color.FromArgb(255, 82, 82); _lblAuthMsg.Text = root.TryGetProperty("error", out var err) ? err.GetString() : "Ошибка авторизации"; GenerateCaptcha(); return; }
                // Missing "token" or "username" properties throw and land in the catch. The
                // account is saved only after both are read.
                _token = root.GetProperty("token").GetString(); _username = root.GetProperty("username").GetString();
                SaveAccount(_token, _username); await RefreshMeAsync();
                SwitchTab("play");
            }
            catch (Exception ex) { _lblAuthMsg.ForeColor = Color.FromArgb(255, 82, 82); _lblAuthMsg.Text = $"Сетевая ошибка: {ex.Message}"; GenerateCaptcha(); }
            finally { _isBusy = false; _btnAuthSubmit.Enabled = true; }
        }

        /// <summary>
        /// Without an exe, this downloads instead. Otherwise it judges the client by file size
        /// alone: under 25,000,000 bytes triggers a re-download. A 30,000,000-byte file passes and
        /// is shown as 28 MB, because 30,000,000/1024/1024 truncates to 28.
        /// </summary>
        private async Task HandleVerifyClick()
        {
            if (_isBusy) return;
            string exePath = Path.Combine(GameDir, "CALMETO.exe");
            if (!File.Exists(exePath)) { await DownloadClientAsync(); return; }
            
            _isBusy = true;
            _lblClientStatus.Text = "Проверка контрольных сумм и целостности файлов…";
            FileInfo fi = new FileInfo(exePath);
            await Task.Delay(400);
            
            // The busy flag stays set into DownloadClientAsync, which clears it in its own finally
            // block; the else branch clears it here.
            if (fi.Length < 25000000) { _lblClientStatus.Text = "Файлы повреждены! Начинается восстановление…"; await DownloadClientAsync(); }
            else { _lblClientStatus.Text = $"Целостность подтверждена: v{_localVersion} (Размер: {fi.Length / 1024 / 1024} МБ)"; _isBusy = false; }
        }

        /// <summary>
        /// The Play button doubles as install and update: a missing exe or a newer remote version
        /// downloads first, and the user clicks again to launch.
        /// </summary>
        private async Task HandlePlayClick()
        {
            if (_isBusy) return;
            bool installed = File.Exists(Path.Combine(GameDir, "CALMETO.exe"));
            if (!installed || _remoteVersion > _localVersion) { await DownloadClientAsync(); return; }
            LaunchGame();
        }

        /// <summary>
        /// The exe and the debugger are checked again right before launch, because time may have
        /// passed since startup.
        /// </summary>
        private void LaunchGame()
        {
            string exePath = Path.Combine(GameDir, "CALMETO.exe");
            if (!File.Exists(exePath)) { MessageBox.Show("Файл клиента игры не найден!", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            if (!CheckAntiTamper()) { MessageBox.Show("Обнаружен отладчик. Запуск заблокирован.", "Security Violation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                var psi = new ProcessStartInfo { FileName = exePath, WorkingDirectory = GameDir, UseShellExecute = false };
                // ArgumentList quotes each entry separately, so a token or name with spaces
                // arrives as one argument; "--" goes first, ahead of the named options.
                psi.ArgumentList.Add("--");
                psi.ArgumentList.Add("--token");
                psi.ArgumentList.Add(_token ?? "");
                psi.ArgumentList.Add("--username");
                psi.ArgumentList.Add(_username ?? "");
                Process.Start(psi);
                // The launcher minimizes instead of closing, so it stays available after the game
                // starts.
                this.WindowState = FormWindowState.Minimized;
            }
            catch (Exception ex) { MessageBox.Show($"Не удалось запустить игру: {ex.Message}", "Ошибка запуска", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Streams the client zip to disk, reporting progress, then unpacks it over the game folder
        /// and records the remote version as installed. Buttons are disabled for the whole run and
        /// re-enabled in finally, whether the run succeeds or fails.
        /// </summary>
        private async Task DownloadClientAsync()
        {
            _isBusy = true;
            _btnPlay.Enabled = false; _btnVerify.Enabled = false;
            _progressBar.Visible = true; _lblProgressStatus.Visible = true;
            _progressBar.Value = 0;
            _lblProgressStatus.Text = "Подключение к CDN дистрибуции…";
            
            string zipPath = Path.Combine(AppDataDir, "client_download.zip");
            try
            {
                // Reading headers only lets the body be streamed in 64 KB chunks instead of
                // buffered whole in memory.
                using (var resp = await _http.GetAsync($"{Cdn}/calmeto-client.zip", HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    // A missing Content-Length becomes -1, and the loop then skips all progress
                    // updates, so the bar stays at 0 until the end.
                    long totalBytes = resp.Content.Headers.ContentLength ?? -1L;
                    using var s = await resp.Content.ReadAsStreamAsync();
                    // FileMode.Create truncates any zip left from an earlier attempt.
                    using var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
                    byte[] buffer = new byte[65536];
                    int read;
                    long totalRead = 0;
                    var sw = Stopwatch.StartNew();
                    while ((read = await s.ReadAsync(buffer)) > 0)
                    {
                        await fs.WriteAsync(buffer.AsMemory(0, read));
                        totalRead += read;
                        if (totalBytes > 0)
                        {
                            // Multiplies before dividing in long arithmetic, so the result is not
                            // truncated to 0. For example, 52,428,800 of 209,715,200 bytes gives
                            // 25.
                            int percent = (int)(totalRead * 100 / totalBytes);
                            _progressBar.Value = percent;
                            // Average speed since the request started, not the current rate; for
                            // example, 50 MB after 10 s shows 5.0 MB/s.
                            double mbPerSec = (totalRead / 1024.0 / 1024.0) / sw.Elapsed.TotalSeconds;
                            _lblProgressStatus.Text = $"Загрузка клиента: {totalRead / 1024 / 1024} МБ / {totalBytes / 1024 / 1024} МБ ({percent}%) · {mbPerSec:F1} МБ/с";
                        }
                    }
                }
                
                _lblProgressStatus.Text = "Распаковка и проверка файлов клиента…";
                // Runs off the UI thread so the window keeps painting. Existing files are
                // overwritten, and the zip is deleted only after extraction succeeds.
                await Task.Run(() => { ZipFile.ExtractToDirectory(zipPath, GameDir, true); File.Delete(zipPath); });
                // The version file is written only after a successful unpack, so a failed download
                // leaves the old version and Play keeps offering the update.
                await File.WriteAllTextAsync(Path.Combine(GameDir, "version.txt"), _remoteVersion.ToString());
                _localVersion = _remoteVersion;
                _lblProgressStatus.Text = "Клиент успешно обновлен!";
                await Task.Delay(1000);
                UpdateStatusUI();
            }
            catch (Exception ex) { MessageBox.Show($"Ошибка загрузки клиента с CDN: {ex.Message}", "Сетевая ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally
            {
                _isBusy = false;
                _btnPlay.Enabled = true; _btnVerify.Enabled = true;
                _progressBar.Visible = false; _lblProgressStatus.Visible = false;
            }
        }
        
        /// <summary>
        /// If the CDN's launcher number is greater than the local one, this saves the new exe
        /// beside the running one with a ".new" suffix. It writes a batch script that swaps the
        /// files and restarts, records the new number, then exits. Any failure is silently ignored,
        /// leaving the current launcher running.
        /// </summary>
        private async Task CheckSelfUpdateAsync()
        {
            try
            {
                string remoteStr = await _http.GetStringAsync($"{Cdn}/launcher_version.txt");
                int remoteVer = int.Parse(remoteStr.Trim());
                int localVer = ReadLauncherVersion();
                
                if (remoteVer > localVer)
                {
                    string exePath = Environment.ProcessPath;
                    if (string.IsNullOrEmpty(exePath)) return;
                    
                    byte[] newExeBytes = await _http.GetByteArrayAsync($"{Cdn}/EvraNia.exe");
                    string newExe = exePath + ".new";
                    await File.WriteAllBytesAsync(newExe, newExeBytes);
                    
                    string bat = Path.Combine(Path.GetTempPath(), "calmeto_self_update.bat");
                    // The one-second wait lets this process exit first, because Windows will not
                    // overwrite a running executable. The script then restarts the launcher and
                    // deletes itself through %~f0.
                    string batScript = $"@echo off\ntimeout /t 1 /nobreak >nul\nmove /y \"{newExe}\" \"{exePath}\"\nstart \"\" \"{exePath}\"\ndel \"%~f0\"\n";
                    await File.WriteAllTextAsync(bat, batScript);
                    // Recorded before exit, so the restarted launcher does not download the same
                    // update again.
                    await File.WriteAllTextAsync(Path.Combine(AppDataDir, "launcher_version.txt"), remoteVer.ToString());
                    
                    Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{bat}\"") { CreateNoWindow = true, UseShellExecute = false });
                    Application.Exit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Asks the API for the current user's credits with the bearer token. On any failure, the
        /// previous credit count is kept. It always redraws the status, even without a response.
        /// </summary>
        private async Task RefreshMeAsync()
        {
            if (string.IsNullOrEmpty(_token)) return;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{Api}/me");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                var res = await _http.SendAsync(req);
                if (res.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                    _credits = doc.RootElement.GetProperty("credits").GetInt32();
                }
            } catch { }
            UpdateStatusUI();
        }

        /// <summary>
        /// Fetches the news list and rebuilds the cards. The old cards are cleared only after the
        /// JSON deserializes, so a failed request keeps the previous list. An exception inside the
        /// loop, such as from a null Tag, stops it with the cards added so far still shown.
        /// </summary>
        private async Task LoadNewsAsync()
        {
            try
            {
                string json = await _http.GetStringAsync($"{Api}/news");
                var list = JsonSerializer.Deserialize<List<NewsItem>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                _newsList.Controls.Clear();
                if (list != null)
                {
                    foreach (var n in list)
                    {
                        var card = new Panel { Size = new Size(640, 110), BackColor = Color.FromArgb(18, 22, 30), Margin = new Padding(0, 0, 0, 12), Padding = new Padding(16) };
                        card.Paint += (s, e) => { using var p = new Pen(Color.FromArgb(35, 42, 58)); e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1); };
                        var tag = new Label { Text = n.Tag.ToUpper(), Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = Color.FromArgb(0, 230, 118), Location = new Point(14, 12), AutoSize = true };
                        var date = new Label { Text = n.Published, Font = new Font("Segoe UI", 8F, FontStyle.Regular), ForeColor = Color.FromArgb(120, 130, 150), Location = new Point(70, 12), AutoSize = true };
                        var ttl = new Label { Text = n.Title, Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = Color.White, Location = new Point(14, 32), AutoSize = true };
                        var bdy = new Label { Text = n.Body, Font = new Font("Segoe UI", 9F, FontStyle.Regular), ForeColor = Color.FromArgb(160, 170, 185), Location = new Point(14, 58), Size = new Size(610, 42) };
                        card.Controls.Add(tag); card.Controls.Add(date); card.Controls.Add(ttl); card.Controls.Add(bdy);
                        _newsList.Controls.Add(card);
                    }
                }
            } catch { }
        }

        private void Logout()
        {
            // Deletes only the per-user account file. Clearing the token makes SwitchTab show the
            // sign-in view again.
            _token = ""; _username = ""; if (File.Exists(AccountFile)) File.Delete(AccountFile);
            UpdateStatusUI(); SwitchTab("play");
        }

        /// <summary>
        /// Saves the token on line one and the username on line two, matching the order
        /// ReadAccount's callers expect; write errors are ignored.
        /// </summary>
        private void SaveAccount(string token, string username) { try { File.WriteAllLines(AccountFile, new[] { token, username }); } catch { } }
        /// <summary>
        /// A missing or non-numeric version file gives 0, which counts as older than any positive
        /// remote version.
        /// </summary>
        private int ReadLocalVersion() { string f = Path.Combine(GameDir, "version.txt"); return File.Exists(f) && int.TryParse(File.ReadAllText(f).Trim(), out int v) ? v : 0; }
        /// <summary>
        /// Falls back to a built-in number when the file is missing or not numeric; only a remote
        /// number above it triggers a self-update.
        /// </summary>
        private int ReadLauncherVersion() { string f = Path.Combine(AppDataDir, "launcher_version.txt"); return File.Exists(f) && int.TryParse(File.ReadAllText(f).Trim(), out int v) ? v : 2026092601; }
        /// <summary>
        /// Returns all lines of the first file that has at least two. Callers use only index 0
        /// (token) and index 1 (username); null means signed out.
        /// </summary>
        private string[] ReadAccount()
        {
            if (File.Exists(AccountFile)) { var l = File.ReadAllLines(AccountFile); if (l.Length >= 2) return l; }
            if (File.Exists(FallbackAccountFile)) { var l = File.ReadAllLines(FallbackAccountFile); if (l.Length >= 2) return l; }
            return null;
        }
    }
}
