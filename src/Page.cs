/*
 * Builds the launcher's fixed-size window and drives its startup: once the form is shown, a worker
 * thread first runs the launcher self-update check and, unless that hands over to a newer copy,
 * checks the game client and loads the single server entry. Every background job goes through
 * Work, which sets the shared busy flag that the menu buttons consult. Every control change from a
 * worker is queued back through UI. The clientReady flag links the check to Play and is cleared
 * whenever a check starts or the game folder changes. Settings are read once in the constructor
 * and written back from the settings page as a small JSON dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Management;
using Microsoft.Win32;

namespace EvdeRio {
    /// <summary>
    /// Picks which stacked panel is visible; None is the progress view shown while checks run.
    /// </summary>
    internal enum Page { None, Settings, LauncherMenu }

    /// <summary>
    /// Main window. Page.None shows the launcher and client checks with their progress,
    /// LauncherMenu the signed server with Play, Settings the game folder and speed limit.
    /// </summary>
    internal sealed class MainForm : Form {
        /// <summary>
        /// Per-user settings file; SelfUpdater builds the same path independently to find the saved
        /// game folder.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldarenStudio", "launcher-settings.json");
        /// <summary>
        /// Folder next to the executable, handed to the update engine and to the server endpoint
        /// loader.
        /// </summary>
        private readonly string dataRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-data");
        private readonly string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        /// <summary>
        /// Starts signalled so update work runs until TogglePause resets it; the engine's pause
        /// checkpoint blocks on this event.
        /// </summary>
        private readonly ManualResetEvent resume = new ManualResetEvent(true);
        private readonly Label title = new Label(), details = new Label();
        private readonly ProgressBar overall = new ProgressBar(), current = new ProgressBar();
        private readonly Button pause = new Button();
        private readonly Panel menu = new Panel(), settings = new Panel();
        private readonly ListBox servers = new ListBox();
        private readonly TextBox gamePath = new TextBox();
        private readonly ComboBox speed = new ComboBox();
        /// <summary>
        /// Default used when there is no settings file or it holds no saved path.
        /// </summary>
        private string gameFolder = @"C:\JaldarenStudio";
        /// <summary>
        /// Index into the speed combo items, passed unchanged to the update engine.
        /// </summary>
        private int speedIndex;
        /// <summary>
        /// Volatile because both flags are written on worker threads and read on the UI thread.
        /// </summary>
        private volatile bool clientReady, busy;

        internal MainForm() {
            Text = "BeldeDex " + version;
            ClientSize = new Size(520, 330);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            title.Font = new Font(Font, FontStyle.Bold);
            Place(this, title, 10, 10, 500, 20, "Запуск лаунчера...");
            Place(this, details, 10, 30, 500, 42, string.Empty);
            Place(this, overall, 10, 74, 400, 18, null);
            Place(this, current, 10, 96, 400, 18, null);
            Place(this, pause, 420, 74, 90, 40, "Пауза").Click += delegate { TogglePause(); };
            // The menu and settings panels cover the same area; ShowPage makes at most one of them
            // visible.
            Place(this, menu, 0, 125, 520, 205, null);
            Place(this, settings, 0, 125, 520, 205, null);
            Place(menu, servers, 10, 0, 360, 160, null);
            Place(menu, new Button(), 380, 0, 130, 40, "Играть").Click += delegate { Play(); };
            // The busy guard stops a second check from starting while another background job is
            // still running.
            Place(menu, new Button(), 380, 50, 130, 30, "Проверить").Click += delegate { if (!busy) Work(() => CheckClient(true)); };
            Place(menu, new Button(), 380, 90, 130, 30, "Настройки").Click += delegate { if (!busy) ShowPage(Page.Settings); };
            Place(settings, new Label(), 10, 0, 500, 18, "Папка игры");
            Place(settings, gamePath, 10, 20, 500, 24, null);
            Place(settings, new Label(), 10, 54, 500, 18, "Ограничение скорости загрузки");
            Place(settings, speed, 10, 74, 200, 24, null);
            speed.DropDownStyle = ComboBoxStyle.DropDownList;
            speed.Items.AddRange(new object[] { "Без ограничения", "10 МБ/с", "5 МБ/с", "1 МБ/с" });
            Place(settings, new Button(), 10, 114, 130, 30, "Сохранить").Click += delegate { SaveSettings(); };
            Place(settings, new Button(), 150, 114, 130, 30, "Назад").Click += delegate { ShowPage(Page.LauncherMenu); };
            // Must run before OnShown starts the first check, which reads gameFolder and
            // speedIndex.
            LoadSettings();
            ShowPage(Page.None);
        }

        /// <summary>
        /// Returns the same control it was given so callers can attach events such as Click in one
        /// expression; a null text leaves the control's text unchanged.
        /// </summary>
        private static T Place<T>(Control parent, T control, int x, int y, int width, int height, string text) where T : Control {
            control.Bounds = new Rectangle(x, y, width, height);
            if (text != null) control.Text = text;
            parent.Controls.Add(control);
            return control;
        }

        private void ShowPage(Page page) {
            pause.Visible = page == Page.None;
            menu.Visible = page == Page.LauncherMenu;
            settings.Visible = page == Page.Settings;
            if (page == Page.Settings) {
                gamePath.Text = gameFolder;
                // Clamps a saved index outside 0..3, e.g. 7 from a hand-edited file becomes 3, so
                // setting SelectedIndex does not throw.
                speed.SelectedIndex = Math.Max(0, Math.Min(3, speedIndex));
            }
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // The self-update check runs on the worker thread so the window can paint its progress
            // meanwhile.
            Work(() => {
                // A verified newer build was started: it takes over and this window closes.
                if (SelfUpdater.CheckAndStart(version, (percent, text) => Progress(new UpdateProgressInfo { Overall = percent, Current = percent, Title = "Проверка лаунчера", Details = text }))) {
                    UI(Close);
                    return;
                }
                CheckClient(false);
            });
        }

        /// <summary>
        /// The quick check runs the update only when it finds a difference; the full check always
        /// hashes and updates everything.
        /// </summary>
        private void CheckClient(bool full) {
            // Cleared first, so Play refuses during the check and keeps refusing if the update
            // throws.
            clientReady = false;
            UI(() => ShowPage(Page.None));
            try {
                ClientUpdateEngine engine = new ClientUpdateEngine(gameFolder, dataRoot, speedIndex, Progress) { FullVerification = full, PauseCheckpoint = () => resume.WaitOne() };
                if (full || engine.NeedsUpdateQuick()) engine.Run();
                // Reached only when the engine did not throw.
                clientReady = true;
            } catch (Exception ex) {
                LauncherDiagnostics.Write("client-update", ex.GetType().Name + ": " + ex.Message);
                UI(() => Status("Клиент не готов", ex.Message));
            }
            ServerItem item = null;
            string error = null;
            try {
                // The server is loaded even after a failed client check, so the menu can still
                // list it.
                LockedServerEndpoint server = LockedServerEndpoint.Load(dataRoot);
                item = new ServerItem { name = server.Project, ip = server.Ip, port = server.Port, max = server.Maximum };
            } catch (Exception ex) { error = ex.Message; }
            // One callback fills the list and then switches to the menu, so the list is complete
            // when it appears.
            UI(() => {
                servers.Items.Clear();
                if (item != null) { servers.Items.Add(item); servers.SelectedIndex = 0; }
                // A failed client check keeps its message; the server error is added below it.
                if (error != null && clientReady) Status("Список серверов недоступен", error);
                else if (error != null) details.Text += Environment.NewLine + "Список серверов недоступен: " + error;
                ShowPage(Page.LauncherMenu);
            });
        }

        private void Play() {
            if (busy) return;
            if (!clientReady) {
                Status("Клиент не проверен", "Нажмите «Проверить», чтобы проверить и обновить файлы игры.");
                return;
            }
            // Read on the UI thread before Work starts, because the worker must not touch
            // controls; it is null when nothing is selected.
            ServerItem selected = servers.SelectedItem as ServerItem;
            Work(() => {
                LockedServerEndpoint server = LockedServerEndpoint.ForSelection(selected, LockedServerEndpoint.Load(dataRoot));
                if (CrashDiagnostics.HasRecentVoiceCrash())
                    UI(() => MessageBox.Show(this, "За последние сутки игра падала в модуле голосового чата JaldarenVoice.asi. Если сбой повторится, лаунчер сохранит отчёт.", "BeldeDex", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                UI(() => Status("Игра запущена", server.Project + " • " + server.Ip + ":" + server.Port));
                // Runs on the worker, so busy stays set for the whole call; a null result is
                // reported as a normal exit and any other string as a crash report path.
                string report = GameLauncher.Play(gameFolder, server);
                UI(() => Status(report == null ? "Игра закрыта" : "Игра завершилась с ошибкой", report == null ? string.Empty : "Отчёт о сбое: " + report));
            });
        }

        private void TogglePause() {
            // WaitOne(0) tests the event without blocking: signalled means running, so it is reset
            // to pause; otherwise it is set to resume.
            if (resume.WaitOne(0)) { resume.Reset(); pause.Text = "Продолжить"; }
            else { resume.Set(); pause.Text = "Пауза"; }
        }

        private void LoadSettings() {
            try {
                if (!File.Exists(SettingsPath)) return;
                // Values come back as objects and are converted with the invariant culture; a
                // missing key keeps the current default, and any read or parse error is only
                // logged.
                Dictionary<string, object> values = LauncherSecurity.Serializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsPath));
                object value;
                if (values.TryGetValue("gamePath", out value) && value != null) gameFolder = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (values.TryGetValue("speedIndex", out value)) speedIndex = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            } catch (Exception ex) { LauncherDiagnostics.Write("settings", ex.Message); }
        }

        private void SaveSettings() {
            string folder = gamePath.Text.Trim();
            // The client check passed for the old folder only.
            if (folder != gameFolder) clientReady = false;
            gameFolder = folder;
            speedIndex = speed.SelectedIndex;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                // Written as UTF-8 without a byte-order mark, using the same two keys that
                // LoadSettings reads.
                File.WriteAllText(SettingsPath, LauncherSecurity.Serializer().Serialize(new Dictionary<string, object> { { "gamePath", gameFolder }, { "speedIndex", speedIndex } }), new UTF8Encoding(false));
                Status("Настройки сохранены", clientReady ? string.Empty : "Нажмите «Проверить» для новой папки игры.");
            } catch (Exception ex) { Status("Настройки не сохранены", ex.Message); }
            ShowPage(Page.LauncherMenu);
        }

        /// <summary>
        /// Called from engine and updater threads. Overall and Current must stay within the bars'
        /// default 0 to 100 range, or setting Value throws on the UI thread.
        /// </summary>
        private void Progress(UpdateProgressInfo info) {
            UI(() => {
                overall.Value = info.Overall;
                current.Value = info.Current;
                Status(info.Title, info.Details);
            });
        }

        private void Status(string caption, string text) {
            title.Text = caption;
            details.Text = text;
        }

        /// <summary>
        /// Background thread, so a running job does not keep the process alive at exit; an
        /// exception is logged and shown rather than ending the process, and busy is cleared in
        /// finally even on failure.
        /// </summary>
        private void Work(Action action) {
            busy = true;
            new Thread(() => {
                try { action(); }
                catch (Exception ex) {
                    LauncherDiagnostics.Write("launcher", ex.GetType().Name + ": " + ex.Message);
                    UI(() => Status("Ошибка", ex.Message));
                }
                finally { busy = false; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// BeginInvoke queues the action without waiting, so workers never block on the UI thread;
        /// after disposal the action is dropped.
        /// </summary>
        private void UI(Action action) {
            if (!IsDisposed) BeginInvoke(action);
        }
    }
}
