/*
 * Runs a borderless, scaled game launcher window whose controls are built from the Handoff.Items
 * layout list and wired to launcher operations. These operations are downloading and applying a
 * manifest-driven update, starting or killing the game, typing logins for up to four accounts,
 * hiding or showing tracked game windows, and editing WideWindow in Config.ini. The constructors
 * build everything in InitializeInkComponent. The Load handler then restores saved state and
 * starts a background settings fetch. Long work runs on BackgroundWorker threads that report
 * "log:" and "status:" prefixed messages, which UI-thread handlers route to txtLog or labels. The
 * shared flags updateBusy and loginBusy gate which controls are enabled and whether the form may
 * close.
 */
namespace AutoUpdateApp
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.Text;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Xml;

    /// <summary>
    /// The window has no system border, so moving it relies on DragForm_MouseDown and its shape
    /// comes from a polygon Region set in InitializeInkComponent.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// ReleaseCapture and SendMessage are used as a pair in DragForm_MouseDown to hand a
        /// left-button press to Windows as if it landed on a caption.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HTCAPTION = 0x2;
        [DllImport("user32.dll")] private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int dwProcessId);
        [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// ActivateWindow attaches this thread's input state to the game window's thread, so that
        /// its foreground request is honoured.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool AttachThreadInput(int idAttach, int idAttachTo, bool fAttach);
        [DllImport("kernel32.dll")] private static extern int GetCurrentThreadId();
        [DllImport("user32.dll")] private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);
        /// <summary>
        /// IsWindow and IsWindowVisible let SyncAccountCheckboxes skip stale handles and read
        /// whether a stored game window is currently hidden.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        private const int SW_RESTORE = 9;
        private const int SW_SHOW = 5;

        /// <summary>
        /// Read by the InkProgress control through the delegates set during construction, so
        /// changing this field and invalidating progressBar is enough to redraw the bar.
        /// </summary>
        private int progressValue;
        /// <summary>
        /// Created only by InitGlowEffect; Dispose releases it when it is non-null.
        /// </summary>
        private System.Windows.Forms.Timer glowTimer;
        /// <summary>
        /// Angle in radians, advanced by 0.055 per 50 ms tick and wrapped to stay within one sine
        /// period.
        /// </summary>
        private float glowPhase;
        private Button btnUpdate;
        private Button btnTrangChu;
        private Button btnOpenGame;
        private Button btnThoat;
        private Button btnAddDep;
        private Button btnExit;
        private Button btnMinimize;
        private Button btnBrowseAcc;
        private Button btnLoginAll;
        private Button btnKillGame;
        private Button btnResolution800;
        private Button btnResolution1024;
        private Label lblTitle;
        private Label lblStatus;
        private Label lblGameName;
        private Label lblVersion;
        private Label lblAccStatus;
        private Label percentLabel;
        private Panel headerPanel;
        private Panel progressBar;
        private TextBox txtLog;
        private TextBox txtAccFile;
        private CheckBox chkHide1;
        private CheckBox chkHide2;
        private CheckBox chkHide3;
        private CheckBox chkHide4;

        /// <summary>
        /// Read from the application config when the form is constructed. It is concatenated with
        /// manifest file names and also used as the base for relative item links, so both only land
        /// in the same folder when the value ends with a slash.
        /// </summary>
        private string baseUrl = System.Configuration.ConfigurationManager.AppSettings["BaseUrl"];
        /// <summary>
        /// Default home page; it is replaced only by an absolute http or https HomeUrl from the
        /// server Settings node.
        /// </summary>
        private string homeUrl = "https://home.example";
        /// <summary>
        /// File name relative to the base directory; a server-supplied GameExe replaces it only
        /// after UpdateFiles.Resolve accepts it.
        /// </summary>
        private string gameExe = "game.exe";
        private Color bgDark = Color.FromArgb(26, 26, 26);
        private Color frameBrown = Color.FromArgb(90, 62, 27);
        private Color goldBorder = Color.FromArgb(201, 162, 75);
        private Color goldHighlight = Color.FromArgb(255, 204, 0);
        private Color redPK = Color.FromArgb(179, 0, 0);
        private Color redPKHover = Color.FromArgb(220, 30, 30);
        private Color goldDim = Color.FromArgb(160, 130, 60);
        private Color hoverBg = Color.FromArgb(50, 38, 18);
        private int progressMax = 100;
        /// <summary>
        /// Four slots, one per account row and checkbox; IntPtr.Zero marks a slot with no known
        /// window.
        /// </summary>
        private IntPtr[] gameWindows = new IntPtr[4];
        private System.Windows.Forms.Timer windowTimer;
        /// <summary>
        /// Plain-text file holding the last account list path chosen through the browse dialog.
        /// </summary>
        private string accFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accfile_path.dat");
        private AssetStore art;
        /// <summary>
        /// Maps each layout Id to the control created for it. Later code casts entries to specific
        /// types by Id, so a missing Id or a mismatched type throws during construction.
        /// </summary>
        private Dictionary<string, Control> ui = new Dictionary<string, Control>();
        /// <summary>
        /// Every font made by FontFor is kept here, so that Dispose can release them after the
        /// controls that use them are gone.
        /// </summary>
        private List<Font> ownedFonts = new List<Font>();
        /// <summary>
        /// Background pre-rendered at the exact client size; it also serves as BackgroundImage, so
        /// it is disposed through that path in Dispose.
        /// </summary>
        internal Bitmap PaintCanvas;
        /// <summary>
        /// Set only by the internal constructor. It makes Load do nothing, prevents the window-sync
        /// timer from starting, leaves the hide checkboxes enabled and shows the form without
        /// taking focus.
        /// </summary>
        private bool previewMode;
        private bool updateBusy;
        private bool loginBusy;
        /// <summary>
        /// Result of the last update run; while true, the launch and auto-login buttons stay
        /// disabled until an update succeeds.
        /// </summary>
        private bool hadUpdateError;
        /// <summary>
        /// True while SyncAccountCheckboxes writes Checked values, so the CheckedChanged wrapper
        /// does not treat those writes as user clicks that hide or show windows.
        /// </summary>
        private bool syncingAccounts;
        private string selectedTab = "news";
        /// <summary>
        /// Factor from layout design units to screen pixels, fixed once in InitializeInkComponent
        /// and reused by bounds, fonts, the region and the drag area.
        /// </summary>
        private float designScale;

        /// <summary>
        /// Passing 0 makes InitializeInkComponent compute the scale from the primary screen's
        /// working area.
        /// </summary>
        public MainForm() { InitializeInkComponent(0f); }

        /// <summary>
        /// Pulses the launch button's border and background. t = 0.5 + 0.5·sin(phase) sweeps 0 to
        /// 1. At t = 1 the border becomes (255,100,60) and the background (217,24,12), because only
        /// half or 0.3 of each distance from redPK is applied to the background.
        /// </summary>
        private void InitGlowEffect()
        {
            glowTimer = new System.Windows.Forms.Timer();
            glowTimer.Interval = 50;
            glowTimer.Tick += (s, ev) =>
            {
                glowPhase += 0.055f;
                // Subtracting one period keeps the phase small, so float precision does not
                // degrade as the timer runs indefinitely.
                if (glowPhase > 6.2832f) glowPhase -= 6.2832f;
                float t = (float)(0.5 + 0.5 * Math.Sin(glowPhase));
                int rr = (int)(redPK.R + (255 - redPK.R) * t);
                int gg = (int)(redPK.G + (100 - redPK.G) * t);
                int bb = (int)(redPK.B + (60 - redPK.B) * t);
                btnOpenGame.FlatAppearance.BorderColor = Color.FromArgb(rr, gg, bb);
                btnOpenGame.BackColor = Color.FromArgb(
                    (int)(redPK.R + (255 - redPK.R) * t * 0.5),
                    (int)(redPK.G + (80 - redPK.G) * t * 0.3),
                    (int)(redPK.B + (40 - redPK.B) * t * 0.3));
            };
            glowTimer.Start();
        }

        /// <summary>
        /// Applies the flat colour scheme and attaches the drag and progress-paint handlers; a
        /// second call would attach every handler again.
        /// </summary>
        private void ApplyButtonStyles()
        {
            StyleButton(btnUpdate, goldBorder, goldHighlight, hoverBg, frameBrown);
            StyleButton(btnTrangChu, goldBorder, goldHighlight, hoverBg, frameBrown);
            StyleButton(btnAddDep, goldBorder, goldHighlight, hoverBg, frameBrown);
            StyleButton(btnOpenGame, goldHighlight, Color.White, redPK, redPK);
            StyleButton(btnThoat, goldDim, goldBorder, hoverBg, frameBrown);
            btnOpenGame.BackColor = redPK;
            btnOpenGame.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);

            lblTitle.MouseDown += DragForm_MouseDown;
            lblGameName.MouseDown += DragForm_MouseDown;
            lblVersion.MouseDown += DragForm_MouseDown;
            this.MouseDown += DragForm_MouseDown;

            progressBar.Paint += ProgressBar_Paint;
        }

        /// <summary>
        /// Draws a rounded dark track, a horizontal gold gradient fill proportional to
        /// progressValue/progressMax, and the percentage centred with a translucent shadow offset
        /// by one pixel. For a 204-pixel-wide bar at 43 of 100, the fill is (204 - 4) × 0.43 = 86
        /// pixels.
        /// </summary>
        private void ProgressBar_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = progressBar.ClientRectangle;
            int radius = 8;

            using (var path = RoundedRect(r.X, r.Y, r.Width - 1, r.Height - 1, radius))
            {
                using (var bg = new SolidBrush(Color.FromArgb(35, 30, 22)))
                {
                    g.FillPath(bg, path);
                }
                using (var border = new Pen(frameBrown, 1))
                {
                    g.DrawPath(border, path);
                }
            }

            if (progressMax > 0 && progressValue > 0)
            {
                // The fill is inset by 2 pixels on every side, so a full bar spans Width - 4 and
                // the track border stays visible.
                int fillW = (int)((r.Width - 4) * ((double)progressValue / progressMax));
                if (fillW > 0)
                {
                    Rectangle fill = new Rectangle(2, 2, fillW, r.Height - 4);
                    using (var fillPath = RoundedRect(fill.X, fill.Y, fill.Width, fill.Height, radius - 2))
                    {
                        using (var brush = new LinearGradientBrush(fill, goldHighlight, goldBorder, LinearGradientMode.Horizontal))
                        {
                            g.FillPath(brush, fillPath);
                        }
                    }
                }
            }

            // Truncates rather than rounds, so 2 of 3 shows as 66%; a zero maximum shows 0%
            // instead of dividing by zero.
            int pct = progressMax > 0 ? (int)((double)progressValue / progressMax * 100) : 0;
            string pctText = pct + "%";
            using (var f = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            using (var sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                using (var shadowBrush = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                {
                    g.DrawString(pctText, f, shadowBrush, new RectangleF(1, 1, r.Width, r.Height), sf);
                }
                using (var textBrush = new SolidBrush(Color.White))
                {
                    g.DrawString(pctText, f, textBrush, new RectangleF(0, 0, r.Width, r.Height), sf);
                }
            }
        }

        /// <summary>
        /// Builds a rounded rectangle from four quarter arcs going clockwise from the top-left
        /// corner, with CloseFigure adding the straight edges between them. The radius is forced to
        /// at least 1, so each arc has a nonzero bounding box.
        /// </summary>
        private GraphicsPath RoundedRect(int x, int y, int w, int h, int r)
        {
            GraphicsPath path = new GraphicsPath();
            if (r < 1) r = 1;
            int d = r * 2;
            path.AddArc(x, y, d, d, 180, 90);
            path.AddArc(x + w - d, y, d, d, 270, 90);
            path.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            path.AddArc(x, y + h - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Sets the resting look and hover colours. The MouseEnter and MouseLeave closures capture
        /// the passed colours, so leaving restores exactly this button's normal fore colour and
        /// border, while hovering always uses goldBorder for the border.
        /// </summary>
        private void StyleButton(Button btn, Color normalFore, Color hoverFore, Color hoverBack, Color border)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = border;
            btn.FlatAppearance.MouseOverBackColor = hoverBack;
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(65, 48, 22);
            btn.BackColor = Color.FromArgb(32, 28, 22);
            btn.ForeColor = normalFore;
            btn.Cursor = Cursors.Hand;
            btn.TextAlign = ContentAlignment.MiddleCenter;

            btn.MouseEnter += (s, e) =>
            {
                btn.ForeColor = hoverFore;
                btn.FlatAppearance.BorderColor = goldBorder;
            };
            btn.MouseLeave += (s, e) =>
            {
                btn.ForeColor = normalFore;
                btn.FlatAppearance.BorderColor = border;
            };
        }

        /// <summary>
        /// Order matters here: FindGameWindows fills gameWindows before SyncAccountCheckboxes reads
        /// it. The settings fetch starts last because it runs on another thread and logs when done.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            if (previewMode) return;
            LoadAccFilePath();
            FindGameWindows();
            SyncAccountCheckboxes();
            LoadResolutionSelection();
            BeginSettingsLoad();
        }

        /// <summary>
        /// Runs on a BackgroundWorker started by BeginSettingsLoad. It downloads version.xml, reads
        /// the first Settings element anywhere in it and may override homeUrl and gameExe. Any
        /// network, parse or other failure lands in the catch, keeps the current values and only
        /// logs the fallback message.
        /// </summary>
        private void LoadSettingsFromXml()
        {
            try
            {
                string url = baseUrl + "version.xml";
                using (var wc = new System.Net.WebClient())
                {
                    wc.Headers.Add("User-Agent", "AutoUpdate/1.0");
                    byte[] data = wc.DownloadData(url);
                    var doc = new XmlDocument();
                    // A null resolver stops the document from fetching external DTDs or entities
                    // while loading.
                    doc.XmlResolver = null;
                    using (var ms = new MemoryStream(data)) { doc.Load(ms); }
                    var settingsNode = doc.SelectSingleNode("//Settings");
                    if (settingsNode != null)
                    {
                        Uri home;
                        // Accepts the value only as an absolute http or https URI, so values such
                        // as file or relative paths leave homeUrl unchanged.
                        if (settingsNode["HomeUrl"] != null && Uri.TryCreate(settingsNode["HomeUrl"].InnerText.Trim(), UriKind.Absolute, out home) && (home.Scheme == Uri.UriSchemeHttp || home.Scheme == Uri.UriSchemeHttps)) homeUrl = home.AbsoluteUri;
                        // UpdateFiles.Resolve serves as a check that the name resolves under the
                        // base directory. An IOException from it silently keeps the old exe, while
                        // any other exception reaches the outer catch.
                        if (settingsNode["GameExe"] != null) { string exe = settingsNode["GameExe"].InnerText; try { UpdateFiles.Resolve(AppDomain.CurrentDomain.BaseDirectory, exe); gameExe = exe; } catch (IOException) { } }
                    }
                }
                Log("Đã kết nối máy chủ thành công.");
            }
            catch
            {
                Log("Sử dụng cấu hình mặc định.");
            }
        }

        private void HeaderPanel_MouseDown(object sender, MouseEventArgs e)
        {
            DragForm_MouseDown(sender, e);
        }

        /// <summary>
        /// Releasing mouse capture and then sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows
        /// run its own window-move loop, as if the title bar were dragged. Only the left button
        /// starts it.
        /// </summary>
        private void DragForm_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
            }
        }

        /// <summary>
        /// Close still passes through the FormClosing handler, which cancels while an update or
        /// login is running.
        /// </summary>
        private void BtnExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Uses the same version.xml that LoadSettingsFromXml reads Settings from; here its Item
        /// entries drive the update.
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            RunUpdate("version.xml");
        }

        private void btnThoat_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Writes a per-user AppCompatFlags Layers value, keyed by the full game path, that asks
        /// Windows to run the exe in 16-bit colour. It then starts adddep.bat through the shell
        /// when the file exists. Any exception from the registry write or the process start is
        /// shown in an error box.
        /// </summary>
        private void btnAddDep_Click(object sender, EventArgs e)
        {
            try
            {
                string gamePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gameExe);
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
                {
                    // CreateSubKey opens the key or creates it; the null check guards the SetValue
                    // call.
                    if (key != null) key.SetValue(gamePath, "~ 16BITCOLOR");
                }
                Log("Đã chuyển " + gameExe + " sang 16-bit color.");

                string batPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adddep.bat");
                if (File.Exists(batPath))
                {
                    // Process.Start does not wait, so the completion message can appear while the
                    // batch file is still running.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = batPath,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        UseShellExecute = true
                    });
                    Log("Đang chạy Add DEP...");
                }

                MessageBox.Show("Đã hoàn tất!\n\n" + gameExe + " -> 16-bit color\nAdd DEP thành công",
                    "Add DEP", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi Add DEP:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnTrangChu_Click(object sender, EventArgs e)
        {
            try
            {
                // Passing a URL to Process.Start relies on the shell opening it with the default
                // handler; a failure is reported in a message box, not in the log.
                Process.Start(homeUrl);
                Log("Đang mở trang chủ...");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể mở trang chủ:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Starts the game from the base directory only if the file exists. The new process's
        /// window is not recorded in gameWindows, so the hide checkboxes do not track it.
        /// </summary>
        private void btnOpenGame_Click(object sender, EventArgs e)
        {
            try
            {
                string gamePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gameExe);
                if (File.Exists(gamePath))
                {
                    Process.Start(gamePath);
                    Log("Đang khởi động game...");
                }
                else
                {
                    MessageBox.Show("Không tìm thấy " + gameExe + " trong thư mục!", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể mở game:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void RunUpdate(string xmlFile)
        {
            StartVerifiedUpdate(xmlFile);
        }

        /// <summary>
        /// Safe to call from worker threads: off the UI thread it re-posts itself with BeginInvoke
        /// and returns, and the re-entered call appends on the UI thread.
        /// </summary>
        private void Log(string msg)
        {
            if (txtLog.InvokeRequired)
            {
                txtLog.BeginInvoke((MethodInvoker)(() => Log(msg)));
                return;
            }
            txtLog.AppendText(msg + Environment.NewLine);
        }

        /// <summary>
        /// Moves the caret to the end after every change, so the log view follows the newest line.
        /// </summary>
        private void txtLog_TextChanged(object sender, EventArgs e)
        {
            txtLog.SelectionStart = txtLog.Text.Length;
            txtLog.ScrollToCaret();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }

        private void lblTitle_Click(object sender, EventArgs e) { }
        private void headerPanel_Paint(object sender, PaintEventArgs e) { }
        private void label1_Click(object sender, EventArgs e) { }
        private void lblStatus_Click(object sender, EventArgs e) { }

        /// <summary>
        /// Wraps each SendKeys metacharacter in braces so that account names and passwords are
        /// typed literally. For example, "a+b{1}" becomes "a{+}b{{}1{}}".
        /// </summary>
        private string EscapeSendKeys(string text)
        {
            var sb = new StringBuilder();
            foreach (char ch in text)
            {
                if ("+^%~(){}[]".IndexOf(ch) >= 0) sb.Append('{').Append(ch).Append('}');
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Restores, shows, raises and focuses the target window. When the target belongs to
        /// another thread, input is attached first so the foreground change is accepted, and the
        /// finally block always detaches it. The closing 300 ms sleep blocks the caller; the login
        /// worker calls this from its own thread.
        /// </summary>
        private void ActivateWindow(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return;
            // Returns the owning thread id and discards the process id; 0 means the lookup failed,
            // in which case no attach is tried.
            int targetTid = GetWindowThreadProcessId(hWnd, out _);
            int currentTid = GetCurrentThreadId();
            bool attached = false;
            if (targetTid != currentTid && targetTid != 0)
                attached = AttachThreadInput(currentTid, targetTid, true);
            try
            {
                // Passing -1 permits any process to set the foreground window, which widens the
                // conditions under which SetForegroundWindow succeeds.
                AllowSetForegroundWindow(-1);
                ShowWindow(hWnd, SW_RESTORE);
                ShowWindow(hWnd, SW_SHOW);
                BringWindowToTop(hWnd);
                SetForegroundWindow(hWnd);
            }
            finally
            {
                if (attached) AttachThreadInput(currentTid, targetTid, false);
            }
            System.Threading.Thread.Sleep(300);
        }

        /// <summary>
        /// Finds the sender's position among the four checkboxes by reference and uses it as the
        /// gameWindows slot. It hides the window (show command 0) when checked and shows it when
        /// unchecked, and does nothing for an empty slot. It is reached only through the wrapper
        /// that skips programmatic syncs.
        /// </summary>
        private void chkHide_CheckedChanged(object sender, EventArgs e)
        {
            var checkboxes = new CheckBox[] { chkHide1, chkHide2, chkHide3, chkHide4 };
            int accIndex = -1;
            for (int i = 0; i < checkboxes.Length; i++)
            {
                if (checkboxes[i] == sender) { accIndex = i; break; }
            }
            if (accIndex < 0 || accIndex >= gameWindows.Length) return;
            IntPtr hWnd = gameWindows[accIndex];
            if (hWnd == IntPtr.Zero) return;
            bool hide = ((CheckBox)sender).Checked;
            ShowWindow(hWnd, hide ? 0 : SW_SHOW);
            Log("Acc " + (accIndex + 1) + ": " + (hide ? "Da an cua so game" : "Da hien cua so game"));
        }

        private void BtnMinimize_Click(object sender, EventArgs e)
        {
            this.WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Kills every running process whose name matches the game exe without its extension (for
        /// "game.exe", all processes named "game"), wherever they were started from. It counts only
        /// kills that did not throw and then clears all four window slots. The click reaches it
        /// only after a Yes/No confirmation.
        /// </summary>
        private void btnKillGame_Click(object sender, EventArgs e)
        {
            try
            {
                string gameName = Path.GetFileNameWithoutExtension(gameExe);
                if (string.IsNullOrEmpty(gameName)) return;
                var procs = Process.GetProcessesByName(gameName);
                if (procs.Length == 0)
                {
                    Log("Khong tim thay " + gameExe + " dang chay.");
                    return;
                }
                int killed = 0;
                foreach (var p in procs)
                {
                    try { p.Kill(); killed++; }
                    catch { }
                }
                for (int i = 0; i < gameWindows.Length; i++) gameWindows[i] = IntPtr.Zero;
                Log("Da tat " + killed + " tien trinh " + gameExe);
            }
            catch (Exception ex)
            {
                Log("Loi kill game: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores the saved account list path only when the file it names still exists; read
        /// errors are ignored and leave the text box as it was.
        /// </summary>
        private void LoadAccFilePath()
        {
            try
            {
                if (File.Exists(accFilePath))
                {
                    string saved = File.ReadAllText(accFilePath).Trim();
                    if (File.Exists(saved)) txtAccFile.Text = saved;
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes up to the first four running game processes in the order GetProcessesByName
        /// returns them and stores each nonzero main window handle at the same index. Slot numbers
        /// therefore follow process order, not account order, and processes without a window leave
        /// their slot unchanged.
        /// </summary>
        private void FindGameWindows()
        {
            try
            {
                string gameName = Path.GetFileNameWithoutExtension(gameExe);
                if (string.IsNullOrEmpty(gameName)) return;
                Process[] procs = Process.GetProcessesByName(gameName);
                for (int i = 0; i < procs.Length && i < 4; i++)
                {
                    try
                    {
                        IntPtr h = procs[i].MainWindowHandle;
                        if (h != IntPtr.Zero)
                        {
                            gameWindows[i] = h;
                            Log("Da tim thay cua so game thu " + (i + 1));
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the chosen path and saves it to accFilePath; if saving fails, the choice is lost
        /// when the launcher restarts.
        /// </summary>
        private void btnBrowseAcc_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = "Chọn file danh sách tài khoản";
                ofd.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                ofd.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    txtAccFile.Text = ofd.FileName;
                    try { File.WriteAllText(accFilePath, ofd.FileName); } catch { }
                    Log("Da chon file: " + Path.GetFileName(ofd.FileName));
                }
            }
        }

        /// <summary>
        /// Uses the path in the text box if that file exists, otherwise accounts.txt in the base
        /// directory. Lines are parsed as account|password, and blank lines and lines starting with
        /// // or # are skipped. "user1|pw" gives (user1, pw), "user2|" gives (user2, empty), and
        /// "user3" with no bar is ignored. Fields after the second are ignored.
        /// </summary>
        private void btnLoginAll_Click(object sender, EventArgs e)
        {
            string accPath = txtAccFile.Text.Trim();
            if (string.IsNullOrEmpty(accPath) || !File.Exists(accPath))
            {
                string defaultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt");
                if (File.Exists(defaultPath)) accPath = defaultPath;
                else { Log("Khong tim thay file accounts.txt. Vui long chon file."); return; }
            }

            var accounts = new List<string[]>();
            try
            {
                string[] lines = File.ReadAllLines(accPath);
                foreach (var line in lines)
                {
                    string trimmed = line.Trim();
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("//") || trimmed.StartsWith("#")) continue;
                    string[] parts = trimmed.Split('|');
                    if (parts.Length >= 2)
                    {
                        string acc = parts[0].Trim();
                        string pass = parts.Length > 1 ? parts[1].Trim() : "";
                        if (!string.IsNullOrEmpty(acc))
                            accounts.Add(new string[] { acc, pass });
                    }
                    // Checked after each line, so reading stops as soon as four accounts are
                    // collected and later lines are never examined.
                    if (accounts.Count >= 4) break;
                }
            }
            catch (Exception ex)
            {
                Log("Loi doc file: " + ex.Message);
                return;
            }

            if (accounts.Count == 0)
            {
                Log("Khong tim thay tai khoan nao trong file.");
                return;
            }

            Log("Tim thay " + accounts.Count + " tai khoan. Bat dau dang nhap...");

            btnLoginAll.Enabled = false;
            txtAccFile.Enabled = false;
            btnBrowseAcc.Enabled = false;
            if (updateBusy || loginBusy) return;
            // Setting loginBusy before UpdateOperationControls disables update, browse and
            // resolution controls for the whole run and makes FormClosing refuse to close.
            loginBusy = true;
            UpdateOperationControls();

            LoginMultiAccounts(accounts);
        }

        /// <summary>
        /// Runs the logins on a BackgroundWorker. Each account gets up to three attempts. An
        /// attempt starts the game, waits for its main window, sends three Enter presses, types the
        /// account, Tab and the password, presses Enter twice, sends Ctrl+F, waits four seconds,
        /// and then counts a still-running process with a main window as success. Every message
        /// crosses to the UI thread as a prefixed progress report.
        /// </summary>
        private void LoginMultiAccounts(List<string[]> accounts)
        {
            var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;

            worker.DoWork += (s, ev) =>
            {
                BackgroundWorker w = (BackgroundWorker)s;
                string gamePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gameExe);

                // A missing exe ends the whole run before any attempt; the completion handler
                // still re-enables the controls.
                if (!File.Exists(gamePath))
                {
                    w.ReportProgress(0, "log:Khong tim thay " + gameExe);
                    return;
                }

                int loggedIn = 0;
                for (int i = 0; i < accounts.Count; i++)
                {
                    string acc = accounts[i][0];
                    string pass = accounts[i][1];
                    int accNum = i + 1;

                    bool loginSuccess = false;
                    int maxRetries = 3;
                    int retryCount = 0;

                    // Every failure path increments retryCount before continuing, so an account is
                    // launched at most three times.
                    while (!loginSuccess && retryCount < maxRetries)
                    {
                        if (retryCount > 0)
                        {
                            w.ReportProgress(0, "status:Retry Acc " + accNum + "/" + accounts.Count + ": " + acc + " (lan " + retryCount + ")");
                            w.ReportProgress(0, "log:Acc " + acc + " co ve offline, thu lai lan " + retryCount + "...");
                        }
                        else
                        {
                            w.ReportProgress(0, "status:Dang login Acc " + accNum + "/" + accounts.Count + ": " + acc);
                        }

                        w.ReportProgress(0, "log:Khoi dong " + gameExe + " cho Acc " + accNum + (retryCount > 0 ? " (retry " + retryCount + ")" : "") + "...");
                        Process gameProc;
                        try
                        {
                            gameProc = Process.Start(gamePath);
                            if (gameProc == null)
                            {
                                w.ReportProgress(0, "log:Loi: Khong the khoi dong " + gameExe);
                                retryCount++;
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            w.ReportProgress(0, "log:Loi khoi dong game: " + ex.Message);
                            retryCount++;
                            continue;
                        }

                        w.ReportProgress(0, "log:Doi cua so game xuat hien...");
                        IntPtr gameWnd = IntPtr.Zero;
                        int waitTime = 0;
                        // Up to 60 polls 500 ms apart, about 30 seconds, matching the timeout
                        // message. Refresh is needed because Process caches MainWindowHandle.
                        while (gameWnd == IntPtr.Zero && waitTime < 60)
                        {
                            gameProc.Refresh();
                            gameWnd = gameProc.MainWindowHandle;
                            if (gameWnd == IntPtr.Zero)
                            {
                                System.Threading.Thread.Sleep(500);
                                waitTime++;
                            }
                        }

                        if (gameWnd == IntPtr.Zero)
                        {
                            w.ReportProgress(0, "log:Loi: Khong tim thay cua so game sau 30s.");
                            // The process may already have exited, so a failed Kill is ignored.
                            try { gameProc.Kill(); } catch { }
                            gameProc.Dispose();
                            retryCount++;
                            continue;
                        }

                        w.ReportProgress(0, "log:Da tim thay cua so game. Dang nhap...");
                        ActivateWindow(gameWnd);

                        // SendKeys types into whichever window has focus, so the game window is
                        // re-activated before each Enter; SendWait blocks until the keys are
                        // processed.
                        for (int f = 0; f < 3; f++)
                        {
                            ActivateWindow(gameWnd);
                            SendKeys.SendWait("{ENTER}");
                            System.Threading.Thread.Sleep(600);
                        }

                        ActivateWindow(gameWnd);
                        SendKeys.SendWait(EscapeSendKeys(acc));
                        System.Threading.Thread.Sleep(250);
                        SendKeys.SendWait("{TAB}");
                        System.Threading.Thread.Sleep(250);
                        // An empty password sends nothing for that field, but the Enter presses
                        // still follow.
                        if (!string.IsNullOrEmpty(pass))
                        {
                            SendKeys.SendWait(EscapeSendKeys(pass));
                            System.Threading.Thread.Sleep(250);
                        }
                        SendKeys.SendWait("{ENTER}");
                        System.Threading.Thread.Sleep(700);
                        SendKeys.SendWait("{ENTER}");
                        System.Threading.Thread.Sleep(500);
                        ActivateWindow(gameWnd);
                        SendKeys.SendWait("^f");
                        System.Threading.Thread.Sleep(300);

                        w.ReportProgress(0, "log:Dang kiem tra trang thai dang nhap...");
                        System.Threading.Thread.Sleep(4000);

                        try
                        {
                            gameProc.Refresh();
                            var winHandle = gameProc.MainWindowHandle;
                            // Success means only that the process is alive and has a main window;
                            // the game's own login state is not inspected.
                            if (winHandle != IntPtr.Zero && !gameProc.HasExited)
                            {
                                loginSuccess = true;
                                loggedIn++;
                                // Stores the handle by account number, replacing any handle
                                // FindGameWindows put in that slot, so the matching checkbox
                                // controls this window.
                                gameWindows[accNum - 1] = winHandle;
                                w.ReportProgress(0, "log:OK: Acc " + accNum + " (" + acc + ") da dang nhap thanh cong!");
                            }
                            else
                            {
                                w.ReportProgress(0, "log:Acc " + acc + " dang offline hoac dang nhap that bai.");
                                try { gameProc.Kill(); } catch { }
                                retryCount++;
                            }
                        }
                        catch
                        {
                            w.ReportProgress(0, "log:Acc " + acc + " dang offline hoac dang nhap that bai.");
                            try { gameProc.Kill(); } catch { }
                            retryCount++;
                        }
                        // Disposing releases only the Process object; a successfully logged-in
                        // game keeps running.
                        gameProc.Dispose();
                    }

                    if (!loginSuccess)
                    {
                        w.ReportProgress(0, "log:Bo qua Acc " + accNum + " (" + acc + ") sau 3 lan thu.");
                    }

                    // The two-second pause comes between accounts only, not after the last one.
                    if (i < accounts.Count - 1)
                    {
                        w.ReportProgress(0, "log:Doi 2 giay truoc khi login acc tiep theo...");
                        System.Threading.Thread.Sleep(2000);
                    }
                }

                w.ReportProgress(0, "log:Hoan tat! Da dang nhap " + loggedIn + " tai khoan.");
            };

            // Runs on the UI thread and routes messages by prefix; anything without a known prefix
            // is ignored. The percentage is unused here.
            worker.ProgressChanged += (s, ev) =>
            {
                string state = ev.UserState as string;
                if (state == null) return;
                if (state.StartsWith("log:")) Log(state.Substring(4));
                else if (state.StartsWith("status:")) lblAccStatus.Text = state.Substring(7);
            };

            // Restores the controls, clears loginBusy and resynchronises the checkboxes, so newly
            // stored window handles become usable. An exception thrown inside DoWork arrives as
            // ev.Error and is only logged.
            worker.RunWorkerCompleted += (s, ev) =>
            {
                btnLoginAll.Enabled = true;
                txtAccFile.Enabled = true;
                btnBrowseAcc.Enabled = true;
                lblAccStatus.Text = "Đăng nhập 4 tài khoản";
                loginBusy = false;
                UpdateOperationControls();
                SyncAccountCheckboxes();
                if (ev.Error != null) Log("Loi: " + ev.Error.Message);
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns false when Config.ini is missing. Otherwise it rewrites every WideWindow= line
        /// inside any [Client] section, matching names without regard to case. If there is none, it
        /// inserts the setting after the last [Client] header, or appends a new section at the end.
        /// For example, "[Client]" then "Name=x" becomes "[Client]", "WideWindow=1", "Name=x". I/O
        /// exceptions propagate to the calling click handler.
        /// </summary>
        private bool SetWideWindow(int wideWindow)
        {
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.ini");
            if (!File.Exists(configPath))
            {
                return false;
            }
            string[] lines = File.ReadAllLines(configPath);
            bool inClientSection = false, written = false;
            int clientLine = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inClientSection = line.Equals("[Client]", StringComparison.OrdinalIgnoreCase);
                    if (inClientSection) clientLine = i;
                    continue;
                }
                if (inClientSection && line.StartsWith("WideWindow=", StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = "WideWindow=" + wideWindow;
                    written = true;
                }
            }
            var output = new List<string>(lines);
            // The output list starts as a copy of lines, so clientLine from the scan is still the
            // correct index for the insert.
            if (!written) { if (clientLine < 0) { output.Add("[Client]"); clientLine = output.Count - 1; } output.Insert(clientLine + 1, "WideWindow=" + wideWindow); }
            File.WriteAllLines(configPath, output);
            // Updates the highlighted resolution button only after the file is written.
            SelectResolution(wideWindow == 1);
            return true;
        }

        /// <summary>
        /// Shows a warning when Config.ini is missing and an error box for any write failure, and
        /// logs only on success.
        /// </summary>
        private void btnResolution800_Click(object sender, EventArgs e)
        {
            try
            {
                if (!SetWideWindow(0))
                {
                    MessageBox.Show("Không tìm thấy file Config.ini!\n\nHãy chạy Update ở thư mục Game trước.", "Thiếu Config.ini", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Log("Da cau hinh 800x600 (WideWindow=0).");
                MessageBox.Show("Đã cấu hình Phân Giải: 800x600", "Cấu hình", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi ghi Config.ini:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnResolution1024_Click(object sender, EventArgs e)
        {
            try
            {
                if (!SetWideWindow(1))
                {
                    MessageBox.Show("Không tìm thấy file Config.ini!\n\nHãy chạy Update ở thư mục Game trước.", "Thiếu Config.ini", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Log("Da cau hinh 1024x768 (WideWindow=1).");
                MessageBox.Show("Đã cấu hình Phân Giải: 1024x768", "Cấu hình", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi ghi Config.ini:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// previewMode must be set before InitializeInkComponent, which reads it for checkbox
        /// enabling and for starting the window timer.
        /// </summary>
        internal MainForm(bool preview, float scale)
        {
            previewMode = preview;
            InitializeInkComponent(scale);
        }

        /// <summary>
        /// In preview the form appears without taking focus from the current window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return previewMode; } }

        /// <summary>
        /// Scales each design coordinate and rounds it with Math.Round's default to-even rule: at
        /// scale 0.5, X = 101 gives 50.5, which rounds to 50.
        /// </summary>
        private Rectangle BoundsFor(UiSpec e)
        {
            return new Rectangle((int)Math.Round(e.X * designScale), (int)Math.Round(e.Y * designScale), (int)Math.Round(e.W * designScale), (int)Math.Round(e.H * designScale));
        }

        /// <summary>
        /// Builds a pixel-unit Arial font from the scaled size with a 7-pixel floor: a 10-unit font
        /// at scale 0.5 gives 5, raised to 7. Regular is zero, so OR-ing the two style parts
        /// combines them correctly.
        /// </summary>
        private Font FontFor(UiSpec e)
        {
            var f = new Font("Arial", Math.Max(7f, e.FontPx * designScale), (e.Bold ? FontStyle.Bold : FontStyle.Regular) | (e.Italic ? FontStyle.Italic : FontStyle.Regular), GraphicsUnit.Pixel);
            ownedFonts.Add(f);
            return f;
        }

        /// <summary>
        /// Maps layout style names to text colours; an unknown or null style falls back to
        /// InkPaint.Ink.
        /// </summary>
        private static Color ColorFor(string style)
        {
            if (style == "primary" || style == "jade") return Color.White;
            if (style == "secondary" || style == "status" || style == "percent") return InkPaint.Jade;
            if (style == "note" || style == "version" || style == "log" || style == "tab") return InkPaint.Muted;
            return InkPaint.Ink;
        }

        /// <summary>
        /// Builds the whole form. It picks the scale, sizes the borderless client area and draws
        /// the static artwork at full design size. It downscales that once into PaintCanvas,
        /// creates a control per layout item and binds the named fields by Id. Finally it wires
        /// events, sets the initial state, clips the window to a polygon and registers the drag,
        /// Load, closing and sync-timer handlers.
        /// </summary>
        private void InitializeInkComponent(float requestedScale)
        {
            SuspendLayout();
            art = new AssetStore();
            var work = Screen.PrimaryScreen.WorkingArea;
            // Without a requested scale, the smallest of the fixed cap and the fits with 24 pixels
            // of horizontal and 36 pixels of vertical margin is used. For example, a
            // 1000-unit-tall design on a 600-pixel-high working area gives (600 - 36) / 1000 =
            // 0.564, if that is below the cap and the width fit.
            designScale = requestedScale > 0 ? requestedScale : Math.Min(0.63492066f, Math.Min((work.Width - 24f) / Handoff.Width, (work.Height - 36f) / Handoff.Height));
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size((int)Math.Round(Handoff.Width * designScale), (int)Math.Round(Handoff.Height * designScale));
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Game Mẫu • Giang hồ hội ngộ";
            Name = "MainForm";
            DoubleBuffered = true;
            BackColor = Color.FromArgb(244, 240, 232);
            BackgroundImageLayout = ImageLayout.Stretch;
            // Static art is drawn at unscaled design coordinates first, so layout values need no
            // scaling here; this intermediate bitmap is disposed after the single downscale.
            var source = new Bitmap(Handoff.Width, Handoff.Height);
            using (var g = Graphics.FromImage(source))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(art.Get("assets/backgrounds/clean-background-1x.png"), 0, 0, Handoff.Width, Handoff.Height);
                foreach (var e in Handoff.Items)
                {
                    // The background is excluded because it was just drawn full size, and
                    // statusIcon is excluded because it becomes a live PictureBox whose image
                    // changes.
                    if (e.Type == "Image" && e.Id != "background" && e.Id != "statusIcon") g.DrawImage(art.Get(e.Asset), e.X, e.Y, e.W, e.H);
                    if (e.Type == "OwnerDraw" && e.Style != "segmented")
                    {
                        // Non-segmented OwnerDraw items become horizontal rules whose thickness is
                        // the item height, at least 1; "ruleDark" uses the ink colour.
                        using (var rule = new Pen(e.Style == "ruleDark" ? InkPaint.Ink : Color.FromArgb(198, 194, 185), Math.Max(1, e.H))) g.DrawLine(rule, e.X, e.Y, e.X + e.W, e.Y);
                    }
                    if (e.Id == "resolutionTrack")
                    {
                        // The resolution track gets a rounded outline with a radius of 24 design
                        // units.
                        using (var p = InkPaint.Round(new RectangleF(e.X, e.Y, e.W, e.H), 24)) using (var b = new Pen(Color.FromArgb(198, 194, 185))) g.DrawPath(b, p);
                    }
                }
            }
            PaintCanvas = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (var c = Graphics.FromImage(PaintCanvas))
            {
                // SourceCopy writes the scaled pixels straight into the canvas without blending
                // them over its initial contents.
                c.CompositingMode = CompositingMode.SourceCopy;
                c.InterpolationMode = InterpolationMode.HighQualityBicubic;
                c.DrawImage(source, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
            }
            source.Dispose();
            BackgroundImage = PaintCanvas;
            BackgroundImageLayout = ImageLayout.None;
            foreach (var e in Handoff.Items)
            {
                Control c = null;
                // Any type name containing "Button" becomes an InkButton. Types that match no
                // branch, such as plain images, create no control unless the Id is statusIcon.
                if (e.Type.IndexOf("Button") >= 0) c = new InkButton() { Spec = e, Assets = art, UiScale = designScale };
                else if (e.Type == "CheckBox") c = new InkCheckBox() { UiScale = designScale };
                else if (e.Type == "Label") c = new InkLabel();
                else if (e.Type == "TextBox" || e.Type == "ReadOnlyLog") c = new TextBox() { BorderStyle = BorderStyle.None, ReadOnly = true, BackColor = Color.FromArgb(244, 240, 232), Multiline = e.Type == "ReadOnlyLog", ScrollBars = e.Type == "ReadOnlyLog" ? ScrollBars.Vertical : ScrollBars.None };
                else if (e.Type == "OwnerDrawProgressBar") c = new InkProgress();
                else if (e.Id == "statusIcon") c = new PictureBox() { Image = art.Get(e.Icon), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
                if (c != null)
                {
                    c.Name = e.Id;
                    c.AccessibleName = e.Text;
                    c.Bounds = BoundsFor(e);
                    c.Font = FontFor(e);
                    c.ForeColor = ColorFor(e.Style);
                    c.Text = e.Text;
                    c.Tag = e;
                    // A negative Tab value in the layout means the control is skipped by keyboard
                    // tabbing.
                    c.TabStop = e.Tab >= 0;
                    if (e.Tab >= 0) c.TabIndex = e.Tab;
                    if (c is Label) ((Label)c).TextAlign = e.Align == "Center" ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft;
                    // Controls belonging to a view other than news start hidden; ShowNewsTab
                    // toggles the row controls later.
                    if (e.View != "" && e.View != "news") c.Visible = false;
                    // A repeated Id replaces the dictionary entry, but every created control is
                    // still added to the form.
                    ui[e.Id] = c;
                    Controls.Add(c);
                }
            }
            // Preserve the established operation names for launcher logic.
            btnUpdate = (Button)ui["update"];
            btnTrangChu = (Button)ui["home"];
            btnOpenGame = (Button)ui["launch"];
            btnThoat = (Button)ui["exit"];
            btnAddDep = (Button)ui["fixCrash"];
            btnExit = (Button)ui["close"];
            btnMinimize = (Button)ui["minimize"];
            btnResolution1024 = (Button)ui["res1024"];
            btnResolution800 = (Button)ui["res800"];
            btnBrowseAcc = (Button)ui["chooseFile"];
            btnLoginAll = (Button)ui["autoLogin"];
            btnKillGame = (Button)ui["killAll"];
            txtAccFile = (TextBox)ui["accountsPath"];
            txtLog = (TextBox)ui["log"];
            lblAccStatus = (Label)ui["accountsLabel"];
            lblStatus = (Label)ui["status"];
            lblVersion = (Label)ui["version"];
            percentLabel = (Label)ui["percent"];
            // The progress control is used both as a Panel here and as an InkProgress below, so
            // the layout's progress type has to satisfy both casts.
            progressBar = (Panel)ui["progress"];
            chkHide1 = (CheckBox)ui["acc1"]; chkHide2 = (CheckBox)ui["acc2"]; chkHide3 = (CheckBox)ui["acc3"]; chkHide4 = (CheckBox)ui["acc4"];
            // These three controls are created but never added to Controls, so nothing in the
            // window displays them.
            lblTitle = new Label();
            lblGameName = new Label();
            headerPanel = new Panel();
            btnUpdate.Click += btnUpdate_Click;
            btnTrangChu.Click += btnTrangChu_Click;
            btnOpenGame.Click += btnOpenGame_Click;
            btnThoat.Click += btnThoat_Click;
            btnExit.Click += BtnExit_Click;
            btnMinimize.Click += BtnMinimize_Click;
            btnAddDep.Click += btnAddDep_Click;
            btnResolution1024.Click += btnResolution1024_Click;
            btnResolution800.Click += btnResolution800_Click;
            btnBrowseAcc.Click += btnBrowseAcc_Click;
            btnLoginAll.Click += btnLoginAll_Click;
            // Killing the game goes through a Yes/No confirmation; only Yes calls
            // btnKillGame_Click.
            btnKillGame.Click += (s, ev) => { if (MessageBox.Show("Tắt tất cả cửa sổ game theo chức năng hiện có?", "Tắt game", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) btnKillGame_Click(s, ev); };
            // Each checkbox change is ignored while syncingAccounts is set. Outside preview the
            // boxes start disabled, and SyncAccountCheckboxes enables those whose slot holds a
            // live window.
            foreach (var box in new[] { chkHide1, chkHide2, chkHide3, chkHide4 }) { box.AccessibleDescription = "Chọn để ẩn cửa sổ game; bỏ chọn để hiện. Không chọn tài khoản đăng nhập."; box.CheckedChanged += (s, ev) => { if (!syncingAccounts) chkHide_CheckedChanged(s, ev); }; box.Enabled = previewMode; }
            // Substring(4) strips "tab_", so "tab_events" selects "events"; each lambda captures
            // its own tab variable.
            foreach (var tabId in new[] { "tab_news", "tab_events", "tab_guides" }) { var tab = tabId.Substring(4); ui[tabId].Click += (s, ev) => ShowNewsTab(tab); }
            // The article rows only log a notice that no article source is configured.
            foreach (var rowId in new[] { "newsRow1", "newsRow2", "eventsRow1", "eventsRow2", "guidesRow1", "guidesRow2" }) ui[rowId].Click += (s, ev) => Log("Nội dung minh họa: chưa cấu hình nguồn bài viết.");
            var prog = (InkProgress)progressBar;
            // The bar reads these fields through delegates on each paint, so it needs no separate
            // copy of the values.
            prog.Current = () => progressValue;
            prog.Maximum = () => progressMax;
            prog.Percent = percentLabel;
            txtLog.TextChanged += txtLog_TextChanged;
            // Wide resolution is the default highlight until LoadResolutionSelection reads
            // Config.ini during Load.
            txtLog.Text = ""; lblStatus.Text = "Sẵn sàng cập nhật"; percentLabel.Text = "0%"; progressValue = 0; SetStatusIcon("ready"); SelectResolution(true); ShowNewsTab("news");
            var points = new Point[Handoff.RegionPoints.Length];
            // Region points are scaled and truncated toward zero, unlike control bounds, which are
            // rounded.
            for (int i = 0; i < points.Length; i++) points[i] = new Point((int)(Handoff.RegionPoints[i].X * designScale), (int)(Handoff.RegionPoints[i].Y * designScale));
            using (var path = new GraphicsPath()) { path.AddPolygon(points); Region = new Region(path); }
            // Dragging starts only inside the design-unit band x 440 to 1090 and y 60 to 110; at
            // scale 0.5 that is pixels 220 to 545 by 30 to 55.
            MouseDown += delegate(object s, MouseEventArgs ev) { if (ev.X >= 440 * designScale && ev.X <= 1090 * designScale && ev.Y >= 60 * designScale && ev.Y <= 110 * designScale) DragForm_MouseDown(s, ev); };
            Load += MainForm_Load;
            // Closing is cancelled with a message while an update or login is running, covering
            // every close path, not just the buttons.
            FormClosing += delegate(object s, FormClosingEventArgs ev) { if (updateBusy || loginBusy) { ev.Cancel = true; MessageBox.Show("Đang thao tác. Vui lòng chờ hoàn tất rồi đóng launcher.", "Game Mẫu"); } };
            // Outside preview, every two seconds the checkboxes are re-synchronised with the
            // stored windows' existence and visibility.
            if (!previewMode) { windowTimer = new System.Windows.Forms.Timer(); windowTimer.Interval = 2000; windowTimer.Tick += delegate { SyncAccountCheckboxes(); }; windowTimer.Start(); }
            ResumeLayout(false);
        }

        /// <summary>
        /// Exactly one of the two resolution buttons is marked selected, and both are invalidated
        /// so they repaint.
        /// </summary>
        private void SelectResolution(bool wide)
        {
            ((InkButton)btnResolution1024).Selected = wide;
            ((InkButton)btnResolution800).Selected = !wide;
            btnResolution1024.Invalidate(); btnResolution800.Invalidate();
        }

        /// <summary>
        /// The first line anywhere in Config.ini that is exactly WideWindow=0 or WideWindow=1 after
        /// trimming decides the highlight, regardless of section. A missing file, other values or a
        /// read error keep the current selection.
        /// </summary>
        private void LoadResolutionSelection()
        {
            try { string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.ini"); if (File.Exists(p)) foreach (var line in File.ReadAllLines(p)) { if (line.Trim().Equals("WideWindow=0", StringComparison.OrdinalIgnoreCase)) { SelectResolution(false); return; } if (line.Trim().Equals("WideWindow=1", StringComparison.OrdinalIgnoreCase)) { SelectResolution(true); return; } } }
            catch { }
        }

        /// <summary>
        /// Marks the chosen tab, repaints all three tabs and shows only that view's two rows. An
        /// unrecognised name deselects every tab and hides every row.
        /// </summary>
        private void ShowNewsTab(string tab)
        {
            selectedTab = tab;
            foreach (var name in new[] { "news", "events", "guides" })
            {
                var b = (InkButton)ui["tab_" + name]; b.Selected = name == tab; b.Invalidate();
                ui[name + "Row1"].Visible = (name == tab); ui[name + "Row2"].Visible = (name == tab);
            }
        }

        /// <summary>
        /// For each slot, the checkbox is enabled only if the handle is nonzero and still a window,
        /// and Checked mirrors whether that window is hidden. Invalid slots keep their old Checked
        /// value, and dead handles are not cleared from gameWindows.
        /// </summary>
        private void SyncAccountCheckboxes()
        {
            if (previewMode) return; syncingAccounts = true;
            try {
                var boxes = new[] { chkHide1, chkHide2, chkHide3, chkHide4 };
                for (int i = 0; i < 4; i++) { bool valid = gameWindows[i] != IntPtr.Zero && IsWindow(gameWindows[i]); boxes[i].Enabled = valid; if (valid) boxes[i].Checked = !IsWindowVisible(gameWindows[i]); }
            } finally { syncingAccounts = false; }
        }

        /// <summary>
        /// Recomputes enablement from the shared flags. Nothing that starts work is usable while
        /// either operation runs, launch and auto-login also need the last update to have
        /// succeeded, and killing the game is blocked only during login.
        /// </summary>
        private void UpdateOperationControls()
        {
            btnUpdate.Enabled = !updateBusy && !loginBusy; btnOpenGame.Enabled = !updateBusy && !loginBusy && !hadUpdateError; btnLoginAll.Enabled = !updateBusy && !loginBusy && !hadUpdateError;
            btnBrowseAcc.Enabled = !updateBusy && !loginBusy; txtAccFile.Enabled = !updateBusy && !loginBusy; btnResolution800.Enabled = !updateBusy && !loginBusy; btnResolution1024.Enabled = !updateBusy && !loginBusy; btnKillGame.Enabled = !loginBusy;
        }

        /// <summary>
        /// Starts the settings fetch without waiting for it; LoadSettingsFromXml catches its own
        /// errors, so the worker never reports one.
        /// </summary>
        private void BeginSettingsLoad()
        {
            var w = new BackgroundWorker(); w.DoWork += (s, ev) => LoadSettingsFromXml(); w.RunWorkerAsync();
        }

        /// <summary>
        /// "complete" and "error" pick their own icons; any other state, including "ready", shows
        /// the retry icon.
        /// </summary>
        private void SetStatusIcon(string state)
        {
            ((PictureBox)ui["statusIcon"]).Image = art.Get(state == "complete" ? "assets/icons/success-jade-1x.png" : (state == "error" ? "assets/icons/error-red-1x.png" : "assets/icons/retry-jade-1x.png"));
        }

        /// <summary>
        /// Puts the form into a sample state by name. "downloading" shows 43% and disables both
        /// buttons, "error" shows the failure text and a retry label, and any other name falls back
        /// to the ready look. Busy flags are not touched.
        /// </summary>
        internal void PreviewState(string state)
        {
            ShowNewsTab(state == "events" ? "events" : (state == "guides" ? "guides" : "news"));
            progressMax = 100;
            progressValue = state == "complete" ? 100 : (state == "downloading" ? 43 : 0);
            lblStatus.Text = state == "complete" ? "Cập nhật hoàn tất" : (state == "error" ? "Cập nhật thất bại" : (state == "downloading" ? "Đang tải dữ liệu…" : "Sẵn sàng cập nhật"));
            txtLog.Text = state == "complete" ? "Cập nhật đã kiểm tra đầy đủ.\r\nSẵn sàng vào game." : (state == "error" ? "Ví dụ trạng thái lỗi: gói tải thiếu dữ liệu. File cũ được giữ nguyên." : "");
            btnUpdate.Text = state == "error" ? "Thử lại" : "Cập nhật game";
            btnUpdate.Enabled = state != "downloading";
            btnOpenGame.Enabled = state != "downloading" && state != "error";
            progressBar.Invalidate();
            SetStatusIcon(state);
        }

        /// <summary>
        /// Stops the timers, detaches the background bitmap before base disposal, then disposes
        /// that bitmap, the asset store and every font that FontFor created.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && windowTimer != null) windowTimer.Dispose();
            if (disposing && glowTimer != null) glowTimer.Dispose();
            var bg = BackgroundImage; BackgroundImage = null; base.Dispose(disposing);
            if (disposing) { if (bg != null) bg.Dispose(); PaintCanvas = null; if (art != null) art.Dispose(); foreach (var f in ownedFonts) f.Dispose(); }
        }

        /// <summary>
        /// Runs a manifest-driven update on a BackgroundWorker. It downloads and parses the XML,
        /// then for each Item resolves a local destination, reads the expected metadata and builds
        /// the download link. UpdateFiles.ApplySelected writes the file with a per-run backup path.
        /// Per-item failures are counted, and the completion handler marks success only when the
        /// run finished with zero failed items.
        /// </summary>
        private void StartVerifiedUpdate(string xmlFile)
        {
            if (updateBusy || loginBusy) return;
            updateBusy = true; hadUpdateError = false; UpdateOperationControls(); txtLog.Clear(); lblStatus.Text = "Đang kết nối…"; progressMax = 100; progressValue = 0; progressBar.Invalidate(); SetStatusIcon("ready");
            var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            // Captured by the worker so the completion handler can report the journal path and
            // append a fatal exception to the journal.
            string journalPath = null; UpdateJournal runJournal = null;
            worker.DoWork += (sender, args) => {
                BackgroundWorker w = (BackgroundWorker)sender;
                string root = AppDomain.CurrentDomain.BaseDirectory;
                var journal = new UpdateJournal(root); runJournal = journal; journalPath = journal.PathName;
                int currentPercent = 0;
                // Every line goes to the journal and to the log. Lines with the download or
                // network-interruption prefix also set the status label, with Substring(10)
                // dropping the 10-character download prefix to leave the file path.
                var log = new TransferLog(delegate (string text) { journal.Add(text); w.ReportProgress(currentPercent, "log:" + text); if (text.StartsWith("Đang tải: ")) w.ReportProgress(currentPercent, "status:Đang tải " + Path.GetFileName(text.Substring(10))); else if (text.StartsWith("Mạng gián đoạn: ")) w.ReportProgress(currentPercent, "status:Mạng gián đoạn — đang tự thử lại…"); });
                // Strict mode decides whether Size and SHA256 from the XML are checked against
                // downloaded files.
                bool strict = ManifestPolicy.StrictMode();
                log("AutoUpdate tương thích V4. Chờ kết nối 60 giây, chờ đọc 120 giây; tối đa 3 lần tải mỗi tệp.");
                log(strict ? "Chế độ StrictManifest: đối chiếu Size/SHA256 khi có trong XML." : "Chế độ LegacyCompatible: dùng Path/Link như bản cũ; không đối chiếu Size/SHA256 cũ trong XML. Vẫn kiểm tra tải đủ HTTP và cấu trúc PAK/EXE/DLL.");
                var doc = new XmlDocument(); doc.XmlResolver = null; var manifest = ReliableTransfer.ReadManifest(baseUrl + xmlFile, log, TransferPolicy.Default);
                // Prohibiting DTDs and removing the resolver keeps manifest parsing from
                // processing document type declarations or fetching external resources.
                var settings = new XmlReaderSettings(); settings.ProhibitDtd = true; settings.XmlResolver = null;
                using (var ms = new MemoryStream(manifest)) using (var rd = XmlReader.Create(ms, settings)) doc.Load(rd);
                XmlNodeList items = doc.SelectNodes("//Item");
                // An empty item list throws, so the run ends through args.Error as a failure
                // instead of as a successful update of nothing.
                if (items == null || items.Count == 0) throw new IOException("Danh sách cập nhật không có tệp.");
                // An item whose file name equals the running launcher's file name is counted as
                // skipped.
                string self = Path.GetFileName(Application.ExecutablePath);
                // Each run gets its own backup folder, named with the local time plus eight hex
                // characters of a new Guid, so two runs within the same second do not share one.
                string backupRoot = Path.Combine(root, "_update_backups", DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                int skipped = 0, failed = 0;
                for (int i = 0; i < items.Count; i++) {
                    // Base percentage for item i: with 4 items, item 1 starts at 25.
                    currentPercent = 100 * i / items.Count;
                    XmlNode item = items[i];
                    // This check is outside the per-item try, so one item missing Path or Link
                    // aborts the whole run.
                    if (item["Path"] == null || item["Link"] == null) throw new IOException("Item thiếu Path hoặc Link.");
                    string path = item["Path"].InnerText;
                    if (Path.GetFileName(path).Equals(self, StringComparison.OrdinalIgnoreCase)) {
                        skipped++; continue;
                    }
                    // Copies for the progress closure, which is called while the transfer runs.
                    int current = i;
                    int total = items.Count;
                    int last = -1;
                    w.ReportProgress(currentPercent, "status:Đang kiểm tra " + Path.GetFileName(path));
                    try {
                        string destination = UpdateFiles.Resolve(root, path);
                        ManifestMetadata expected = ManifestPolicy.ReadItem(item, strict);
                        // The link is resolved against baseUrl after backslashes become slashes;
                        // any scheme other than http or https makes this item fail.
                        Uri link = new Uri(new Uri(baseUrl), item["Link"].InnerText.Replace('\\','/')); if (link.Scheme != "http" && link.Scheme != "https") throw new IOException("Giao thức tải không hợp lệ.");
                        // Overall percentage = (100·current + min(99, 100·got/length)) / total.
                        // With current = 1, total = 4 and 50 of 200 bytes, that is (100 + 25) / 4
                        // = 31. The 99 cap keeps an item from claiming its full share before it
                        // finishes, and a report is sent only when the value changes.
                        bool did = UpdateFiles.ApplySelected(link.AbsoluteUri, destination, path, UpdateFiles.Resolve(backupRoot, path), expected.Size, expected.SHA256, delegate (long got, long length) { if (length > 0) { int pct = (int)((100L * current + Math.Min(99L, 100L * got / length)) / total); if (pct != last) { last = pct; w.ReportProgress(pct); } } }, log, TransferPolicy.Default, strict);
                        // ApplySelected returns false when the existing file already matches,
                        // which counts as skipped.
                        if (!did) skipped++;
                        currentPercent = 100 * (i + 1) / items.Count; log((did ? "OK: " : "Đã đúng bản, không tải lại: ") + path);
                    }
                    catch (Exception ex) { failed++; log("Lỗi " + path + ": " + ex.Message); }
                }
                // Updated files are those neither skipped nor failed; for example, 10 items with 3
                // skipped and 1 failed gives 6.
                log("Kết thúc: " + (items.Count - skipped - failed) + " tệp cập nhật, " + skipped + " tệp không cần tải, " + failed + " tệp lỗi.");
                args.Result = new int[] { items.Count, skipped, failed };
            };
            // Every report, including plain log and status messages, overwrites progressValue with
            // the percentage it carries before the bar is repainted.
            worker.ProgressChanged += (sender, args) => { progressValue = args.ProgressPercentage; string state = args.UserState as string; if (state != null) { if (state.StartsWith("log:")) Log(state.Substring(4)); else if (state.StartsWith("status:")) lblStatus.Text = state.Substring(7); } progressBar.Invalidate(); };
            // Success requires no exception, a result array and zero failed items. hadUpdateError
            // takes the opposite value, which blocks launch and login until a later run succeeds.
            worker.RunWorkerCompleted += (sender, args) => { updateBusy = false; int[] result = args.Error == null ? args.Result as int[] : null; bool ok = args.Error == null && result != null && result[2] == 0; hadUpdateError = !ok; btnUpdate.Text = ok ? "Cập nhật game" : "Thử lại"; lblStatus.ForeColor = ok ? InkPaint.Jade : Color.FromArgb(177, 46, 40); lblStatus.Text = ok ? "Cập nhật hoàn tất" : "Cập nhật thất bại"; SetStatusIcon(ok ? "complete" : "error");
                // The success count is total minus skipped, so 10 items with 3 skipped reports 7.
                if (ok) { progressValue = 100; Log("Thành công " + (result[0] - result[1]) + " tệp, bỏ qua " + result[1] + ". Sẵn sàng vào game."); }
                else if (args.Error != null) Log("Lỗi: " + args.Error.Message);
                else Log(result[2] + " tệp lỗi. Bấm Thử lại; chưa thể vào game.");
                // Only a fatal exception is appended to the journal in full; per-item errors are
                // already there through the log delegate.
                if (args.Error != null && runJournal != null) runJournal.Add("Lỗi kết thúc: " + args.Error.ToString());
                if (journalPath != null) Log("Nhật ký: " + journalPath);
                // Recomputing enablement after updateBusy is cleared re-enables the controls, with
                // launch and auto-login enabled only after a successful run.
                progressBar.Invalidate(); UpdateOperationControls(); }; worker.RunWorkerAsync();
        }
    }
}
