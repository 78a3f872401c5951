/*
 * A desktop launcher window that runs the updater on a background task and mirrors its progress on
 * screen. On show, MainForm starts Updater.Run with a cancellation token. A 100 ms UI timer then
 * reads the updater's shared fields (Phase, Done, Total, CurrentFile, Manifest) and redraws the
 * status line, the detail line, the progress bar and the news text. When the task ends, a
 * continuation is marshalled back to the UI thread, which enables Play if the executable exists,
 * restarts elevated, or closes the form. Play adjusts the input language and the registry
 * compatibility flags before launching. Header and Bar paint themselves entirely from Palette
 * colours.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FensaRex
{
    static class Palette
    {
        public static readonly Color Bg = ColorTranslator.FromHtml("#0c0b0a");
        public static readonly Color Raised = ColorTranslator.FromHtml("#121110");
        public static readonly Color Panel = ColorTranslator.FromHtml("#151412");
        public static readonly Color PanelHover = ColorTranslator.FromHtml("#1c1a17");
        public static readonly Color Edge = ColorTranslator.FromHtml("#2a2620");
        public static readonly Color EdgeBright = ColorTranslator.FromHtml("#3d362b");
        public static readonly Color Line = ColorTranslator.FromHtml("#6b5636");
        public static readonly Color LineBright = ColorTranslator.FromHtml("#a8875a");
        public static readonly Color Gold = ColorTranslator.FromHtml("#d1a95e");
        public static readonly Color GoldBright = ColorTranslator.FromHtml("#f2d79b");
        public static readonly Color GoldDim = ColorTranslator.FromHtml("#8f6b31");
        public static readonly Color Text = ColorTranslator.FromHtml("#c6bba8");
        public static readonly Color TextBright = ColorTranslator.FromHtml("#f3ece0");
        public static readonly Color Muted = ColorTranslator.FromHtml("#8c8272");
        public static readonly Color Green = ColorTranslator.FromHtml("#5cd18a");
        public static readonly Color Red = ColorTranslator.FromHtml("#e2574c");
        public static readonly Color Amber = ColorTranslator.FromHtml("#ecca80");
        public const string Serif = "Palatino Linotype";
        public const string Sans = "Segoe UI";
    }

    // ─── the window ──────────────────────────────────────────────────────

    class MainForm : Form
    {
        /// <summary>
        /// This updater is shared with the background task: Run mutates it while the form only
        /// reads it, using Interlocked for the Done and Total counters.
        /// </summary>
        Updater updater;
        readonly Options opts;
        /// <summary>
        /// A new source is created for each run, and closing the form cancels whichever one is
        /// current.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// Null until the first run; while it is incomplete, both StartUpdate and the close
        /// confirmation treat an update as in progress.
        /// </summary>
        Task<Outcome> worker;
        /// <summary>
        /// Set only on successful completion and cleared at the start of each run.
        /// </summary>
        Outcome? outcome;
        string error;
        /// <summary>
        /// lastDone, speed and lastTick hold the sampling state for the smoothed rate computed in
        /// RefreshView.
        /// </summary>
        long lastDone;
        double speed;

        // Layout sizes are given for 96 dpi and scaled to the screen's dpi.
        float k = 1;
        /// <summary>
        /// Rounds instead of truncating: at 120 dpi k is 1.25, so S(760) is 950 and S(8) is 10.
        /// </summary>
        int S(int v) { return (int)Math.Round(v * k); }
        Rectangle R(int x, int y, int w, int h) { return new Rectangle(S(x), S(y), S(w), S(h)); }

        readonly Label status = new Label();
        readonly Label detail = new Label();
        readonly Bar bar = new Bar();
        readonly TextBox news = new TextBox();
        readonly GoldButton play = new GoldButton { Primary = true };
        readonly GoldButton check = new GoldButton();
        readonly GoldButton site = new GoldButton();
        readonly LinkLabel lang = new LinkLabel();
        /// <summary>
        /// Ticks only while a run is active, because StartUpdate starts it and Finished stops it.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        DateTime lastTick = DateTime.UtcNow;

        public MainForm(Updater updater, Options opts)
        {
            this.updater = updater;
            this.opts = opts;

            // Automatic scaling is off so that WinForms does not scale a second time on top of k.
            // k is measured here, before any of the layout below uses S or R.
            AutoScaleMode = AutoScaleMode.None;
            using (var g = CreateGraphics()) k = g.DpiX / 96f;

            Text = Strings.T("title");
            ClientSize = new Size(S(760), S(470));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Palette.Bg;
            ForeColor = Palette.Text;
            Font = new Font(Palette.Sans, 9.75f);
            DoubleBuffered = true;

            // A missing or unreadable icon resource falls back to the executable's associated
            // icon. Any exception leaves the default icon.
            try
            {
                using (Stream s = GetType().Assembly.GetManifestResourceStream("FensaRex.syrovik.ico"))
                    Icon = s != null ? new Icon(s) : Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            }
            catch (Exception) { }

            var header = new Header { Bounds = R(0, 0, 760, 120) };
            Controls.Add(header);

            lang.Bounds = R(660, 14, 86, 20);
            lang.TextAlign = ContentAlignment.MiddleRight;
            lang.ActiveLinkColor = lang.VisitedLinkColor = lang.LinkColor = Palette.Muted;
            lang.LinkBehavior = LinkBehavior.HoverUnderline;
            lang.BackColor = Color.Transparent;
            lang.LinkClicked += (s, e) => ToggleLanguage();
            header.Controls.Add(lang);

            var newsPanel = new Panel { Bounds = R(24, 136, 712, 178), BackColor = Palette.Panel, Padding = new Padding(S(16), S(12), S(16), S(12)) };
            // Draws a 1 px border, then a 1 px top highlight that peaks at the centre and fades to
            // transparent at both ends.
            newsPanel.Paint += (s, e) =>
            {
                using (var p = new Pen(Palette.Edge)) e.Graphics.DrawRectangle(p, 0, 0, newsPanel.Width - 1, newsPanel.Height - 1);
                using (var g = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, 0, newsPanel.Width, 1), Color.FromArgb(0, Palette.Gold), Palette.Line, System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                {
                    g.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
                    {
                        Colors = new[] { Color.FromArgb(0, Palette.Gold), Palette.LineBright, Color.FromArgb(0, Palette.Gold) },
                        Positions = new[] { 0f, 0.5f, 1f }
                    };
                    e.Graphics.FillRectangle(g, 0, 0, newsPanel.Width, 1);
                }
            };
            // The text is read-only and fills the panel; whether it gets a scroll bar is decided
            // in ApplyNews each time the text changes.
            news.Multiline = true; news.ReadOnly = true; news.BorderStyle = BorderStyle.None;
            news.BackColor = Palette.Panel; news.ForeColor = Palette.Text;
            news.Dock = DockStyle.Fill; news.TabStop = false;
            newsPanel.Controls.Add(news);
            Controls.Add(newsPanel);

            status.Bounds = R(24, 330, 712, 24);
            status.Font = new Font(Palette.Serif, 12f);
            status.ForeColor = Palette.TextBright;
            Controls.Add(status);

            detail.Bounds = R(24, 354, 712, 20);
            detail.ForeColor = Palette.Muted;
            detail.AutoEllipsis = true;
            Controls.Add(detail);

            bar.Bounds = R(24, 380, 712, 8);
            Controls.Add(bar);

            play.Bounds = R(536, 402, 200, 50);
            play.Font = new Font(Palette.Serif, 14f);
            play.Click += (s, e) => Play();
            Controls.Add(play);

            check.Bounds = R(24, 412, 180, 36);
            check.Font = new Font(Palette.Serif, 10f);
            // The button always requests a full check, whatever opts.Full says.
            check.Click += (s, e) => StartUpdate(true);
            Controls.Add(check);

            site.Bounds = R(214, 412, 130, 36);
            site.Font = new Font(Palette.Serif, 10f);
            site.Click += (s, e) => OpenSite();
            Controls.Add(site);

            // Enter triggers Play, which returns at once while the button is disabled.
            AcceptButton = play;
            timer.Tick += (s, e) => RefreshView();
            ApplyTexts();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting here rather than in the constructor means the window handle exists, which
            // the continuation's BeginInvoke requires.
            StartUpdate(false);
        }

        void StartUpdate(bool full)
        {
            // Ignores the request while a run is still going; the check button is also disabled
            // during a run.
            if (worker != null && !worker.IsCompleted) return;
            updater.FullCheck = full || opts.Full;
            outcome = null; error = null;
            play.Enabled = false; check.Enabled = false;
            cts = new CancellationTokenSource();
            var token = cts.Token;
            var u = updater;
            worker = Task.Run(() => u.Run(token));
            // The continuation runs whether the task succeeds, faults or is cancelled. BeginInvoke
            // moves Finished onto the UI thread, because controls must not be touched from the
            // worker.
            worker.ContinueWith(t => BeginInvoke((Action)(() => Finished(t))));
            timer.Start();
        }

        void Finished(Task<Outcome> t)
        {
            // The timer stops and check is re-enabled in every case. Play is re-enabled only on
            // the success path below.
            timer.Stop();
            check.Enabled = true;
            if (t.IsFaulted)
            {
                var ex = t.Exception.GetBaseException();
                // A cancellation that surfaces as a fault returns silently, like the IsCanceled
                // branch, so the last drawn status stays on screen.
                if (ex is OperationCanceledException) return;
                // UpdateException messages are shown as they are; anything else is prefixed with
                // its type, as in "IOException: ...".
                error = ex is UpdateException ? ex.Message : ex.GetType().Name + ": " + ex.Message;
                updater.Log("error: " + ex);
                updater.Phase = Phase.Error;
                var u = ex as UpdateException;
                // The elevation prompt appears only when the exception sets NeedsAdmin, and the
                // restart happens only if the user answers Yes.
                if (u != null && u.NeedsAdmin && MessageBox.Show(this, Strings.T("ask.admin", updater.Root),
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    RestartAsAdmin();
            }
            else if (t.IsCanceled) { return; }
            else
            {
                outcome = t.Result;
                if (outcome == Outcome.Restarting) { Close(); return; }   // the helper replaces us and comes back
                if (outcome == Outcome.Offline) updater.Phase = Phase.Offline;
                // Play depends only on the file being present, so an Offline outcome still lets
                // the user play when the executable exists.
                play.Enabled = File.Exists(GameExe());
                if (play.Enabled) play.Focus();
            }
            RefreshView();
        }

        string GameExe()
        {
            // Until a manifest is loaded, the default exe path is used. Manifest paths use '/',
            // which is converted to the system's separator.
            string exe = updater.Manifest != null ? updater.Manifest.Exe : "system/L2.exe";
            // With no manifest and a Root of C:\Game on Windows, this gives C:\Game\system\L2.exe.
            return Path.Combine(updater.Root, exe.Replace('/', Path.DirectorySeparatorChar));
        }

        void RefreshView()
        {
            Phase ph = updater.Phase;
            // Total is clamped to at least 1 so the division is always defined, and pct is capped
            // at 100 if Done overshoots. For example, done 512 of 2048 gives 25.
            long done = Interlocked.Read(ref updater.Done), total = Math.Max(1, Interlocked.Read(ref updater.Total));
            int pct = (int)Math.Min(100, done * 100 / total);

            // speed: sampled twice a second and smoothed; ETA is NaN when unknown
            DateTime now = DateTime.UtcNow;
            double dt = (now - lastTick).TotalSeconds;
            if (dt >= 0.5)
            {
                // A drop in Done counts as zero. Example: 1,000,000 over 0.5 s gives inst
                // 2,000,000, and a previous speed of 1,000,000 becomes 1,000,000·0.7 +
                // 2,000,000·0.3 = 1,300,000. The first positive sample seeds speed directly.
                double inst = Math.Max(0, done - lastDone) / dt;
                speed = speed <= 0 ? inst : speed * 0.7 + inst * 0.3;
                lastDone = done; lastTick = now;
            }

            status.ForeColor = Palette.TextBright;
            // Colour and detail are reset on every refresh, so only the phases below that set them
            // show anything.
            detail.Text = "";
            switch (ph)
            {
                case Phase.Idle:
                case Phase.Manifest:
                    status.Text = Strings.T("st.manifest");
                    // A negative value switches Bar to its moving sweep.
                    bar.Value = -1; break;
                case Phase.SelfUpdate:
                    status.Text = Strings.T("st.self");
                    bar.Value = pct; break;
                case Phase.Scan:
                    status.Text = Strings.T("st.scan", pct);
                    detail.Text = updater.CurrentFile;
                    bar.Value = pct; break;
                case Phase.WaitGame:
                    status.Text = Strings.T("st.wait");
                    status.ForeColor = Palette.Amber;
                    detail.Text = Strings.T("scan.files", updater.FilesToDownload);
                    bar.Value = -1; break;
                case Phase.Download:
                    status.Text = Strings.T("st.download", pct);
                    // The ETA is the remaining amount divided by speed, computed only once speed
                    // exceeds 1 per second; otherwise NaN is passed.
                    detail.Text = Strings.T("dl.detail", Strings.Size(done), Strings.Size(total), Strings.Size((long)speed), Strings.Eta(speed > 1 ? (total - done) / speed : double.NaN))
                                + "   ·   " + updater.CurrentFile;
                    bar.Value = pct; break;
                case Phase.Done:
                    status.Text = Strings.T("st.done");
                    status.ForeColor = Palette.Green;
                    bar.Value = 100; break;
                case Phase.Offline:
                    // The wording depends on whether the executable is already on disk.
                    status.Text = File.Exists(GameExe()) ? Strings.T("st.offline") : Strings.T("st.noexe");
                    status.ForeColor = Palette.Amber;
                    detail.Text = updater.OfflineReason;
                    bar.Value = 0; break;
                case Phase.Error:
                    status.Text = Strings.T("st.error");
                    status.ForeColor = Palette.Red;
                    detail.Text = error;
                    bar.Value = 0; break;
            }
            // Assigning Bar.Value does not repaint, so the bar has to be invalidated here.
            bar.Invalidate();
            // News is rechecked on every tick because the manifest can appear partway through a
            // run.
            ApplyNews();
        }

        void ApplyNews()
        {
            Manifest m = updater.Manifest;
            // Fallback order: the text for the current language, then the other language's text,
            // then the built-in welcome string.
            string n = m == null ? "" : (Strings.Ru ? m.News : m.NewsEn);
            if (string.IsNullOrWhiteSpace(n) && m != null) n = Strings.Ru ? m.NewsEn : m.News;
            if (string.IsNullOrWhiteSpace(n)) n = Strings.T("welcome");
            // Collapsing to "\n" first keeps existing CRLF pairs from becoming "\r\r\n"; the
            // multiline TextBox needs CRLF to break lines.
            n = n.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Skipping identical text matters because this runs every 100 ms, and reassigning Text
            // would jump the view back to the top.
            if (news.Text == n) return;
            news.Text = n;
            // Measures the wrapped height at the box's width and adds a vertical scroll bar only
            // when the text overflows.
            Size sz = TextRenderer.MeasureText(n, news.Font, new Size(news.ClientSize.Width, 0), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            news.ScrollBars = sz.Height > news.ClientSize.Height ? ScrollBars.Vertical : ScrollBars.None;
        }

        void ApplyTexts()
        {
            play.Text = Strings.T("play");
            check.Text = Strings.T("check");
            site.Text = Strings.T("site");
            // The link always shows the name of the language it switches to.
            lang.Text = Strings.Ru ? "English" : "Русский";
            RefreshView();
        }

        void ToggleLanguage()
        {
            Strings.Ru = !Strings.Ru;
            // The choice is persisted so that later sessions can read the "lang" setting.
            Settings.Set("lang", Strings.Ru ? "ru" : "en");
            ApplyTexts();
        }

        void Play()
        {
            if (!play.Enabled) return;
            string exe = GameExe();
            try
            {
                // Both preparation steps swallow their own errors, so neither can block the
                // launch.
                SwitchToEnglishLayout();
                KeepWindowsScaling(exe);
                Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
                // The form closes only after a successful start; a failure shows err.start and
                // keeps the window open.
                Close();
            }
            catch (Exception e) { MessageBox.Show(this, Strings.T("err.start", e.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        // Before the game starts, the first installed English input language
        // is made the active one.
        static void SwitchToEnglishLayout()
        {
            try
            {
                // Installed languages are scanned in order and the first English culture wins. If
                // there is none, the current language stays.
                foreach (InputLanguage il in InputLanguage.InstalledInputLanguages)
                    if (il.Culture.TwoLetterISOLanguageName == "en") { InputLanguage.CurrentInputLanguage = il; return; }
            }
            catch (Exception) { }
        }

        // A HIGHDPIAWARE compatibility flag on the game exe keeps Windows from
        // scaling it; that flag is dropped and any other flags are kept.
        static void KeepWindowsScaling(string exe)
        {
            try
            {
                // The per-user Layers key is opened for writing; if the key is absent there is
                // nothing to change.
                using (RegistryKey layers = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", true))
                {
                    if (layers == null) return;
                    string full = Path.GetFullPath(exe);
                    foreach (string name in layers.GetValueNames())
                    {
                        // Only the value named by the executable's full path is edited, matched
                        // case-insensitively.
                        if (!string.Equals(name, full, StringComparison.OrdinalIgnoreCase)) continue;
                        string flags = layers.GetValue(name) as string;
                        if (flags == null) continue;
                        var kept = new List<string>();
                        bool found = false;
                        // Example: "~ HIGHDPIAWARE RUNASADMIN" is rewritten as "~ RUNASADMIN",
                        // while "~ HIGHDPIAWARE" leaves only "~" and the value is deleted.
                        foreach (string f in flags.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (f.Equals("HIGHDPIAWARE", StringComparison.OrdinalIgnoreCase)) found = true;
                            else kept.Add(f);
                        }
                        // Values that lack the flag are left untouched.
                        if (!found) continue;
                        if (kept.Count == 0 || (kept.Count == 1 && kept[0] == "~")) layers.DeleteValue(name, false);
                        else layers.SetValue(name, string.Join(" ", kept));
                    }
                }
            }
            catch (Exception) { }
        }

        void OpenSite()
        {
            string url = Updater.SiteFor(updater.Manifest);
            // The English query is appended only when the address has no query string already.
            if (!Strings.Ru && !url.Contains("?")) url += "/?lang=en";
            // Mono on Linux gives up before it hands a URL on to xdg-open, so there xdg-open is named.
            var start = Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", url)
                      : new ProcessStartInfo { FileName = url, UseShellExecute = true };
            try { Process.Start(start); } catch (Exception) { }
        }

        void RestartAsAdmin()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = System.Windows.Forms.Application.ExecutablePath,
                    Arguments = (opts.RestartArgs() + " --dir \"" + updater.Root + "\"").Trim(),
                    UseShellExecute = true, Verb = "runas"
                });
                Close();
            }
            catch (System.ComponentModel.Win32Exception) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Confirmation is asked only during Download; in any other phase, closing cancels the
            // run without asking.
            if (worker != null && !worker.IsCompleted && updater.Phase == Phase.Download)
            {
                if (MessageBox.Show(this, Strings.T("ask.cancel"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                { e.Cancel = true; return; }
            }
            // Signals the worker's token. Its continuation still runs Finished afterwards.
            if (cts != null) cts.Cancel();
            base.OnFormClosing(e);
        }
    }

    // ─── header: logo + wordmark ──────────────────────────────────────────

    class Header : Control
    {
        /// <summary>
        /// The logo is loaded once and shared by every Header. It is null when the resource is
        /// missing or unreadable, and the wordmark then starts at the left margin.
        /// </summary>
        static readonly Image Logo = LoadLogo();

        static Image LoadLogo()
        {
            try
            {
                using (Stream s = typeof(Header).Assembly.GetManifestResourceStream("FensaRex.logo.png"))
                    return s == null ? null : new Bitmap(s);
            }
            catch (Exception) { return null; }
        }

        public Header()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            Rectangle r = ClientRectangle;

            g.Clear(Palette.Bg);
            // a warm glow behind the emblem
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // The ellipse is far larger than the control and is centred horizontally at W/2
                // and vertically at −H/2, above the top edge, so only its faint lower rim shows.
                path.AddEllipse(-r.Width / 4, -r.Height * 2, r.Width * 3 / 2, r.Height * 3);
                using (var b = new System.Drawing.Drawing2D.PathGradientBrush(path))
                {
                    // Alpha 34 at the centre fades to fully transparent at the ellipse edge.
                    b.CenterColor = Color.FromArgb(34, Palette.Gold);
                    b.SurroundColors = new[] { Color.FromArgb(0, Palette.Gold) };
                    g.FillPath(b, path);
                }
            }
            // bottom separator gradient
            using (var line = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, r.Bottom - 1, r.Width, 1), Palette.Gold, Palette.Gold, System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
            {
                line.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
                {
                    Colors = new[] { Color.FromArgb(0, Palette.Gold), Palette.LineBright, Color.FromArgb(0, Palette.Gold) },
                    Positions = new[] { 0f, 0.5f, 1f }
                };
                g.FillRectangle(line, 0, r.Bottom - 1, r.Width, 1);
            }

            // Sizes here scale by the Graphics' DpiX rather than the form's factor. At 120 dpi the
            // logo is 110 px.
            int logo = (int)(88 * g.DpiX / 96f), x = (int)(24 * g.DpiX / 96f), gap = (int)(18 * g.DpiX / 96f);
            if (Logo != null)
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(Logo, new Rectangle(x, (r.Height - logo) / 2, logo, logo));
                x += logo + gap;
            }

            using (var serif = new Font(Palette.Serif, 30f))
            using (var smallSans = new Font(Palette.Sans, 9f))
            using (var sub = new SolidBrush(Palette.Muted))
            {
                string subtitle = Strings.T("subtitle").ToUpperInvariant();
                float tracking = 4 * g.DpiX / 96f;
                SizeF title = MeasureTracked(g, "SYROVIK.CC", serif, tracking);
                SizeF subtitleSize = MeasureTracked(g, subtitle, smallSans, 2 * g.DpiX / 96f);
                // Centres the block made of the title, a 4 px gap and the subtitle vertically in
                // the header.
                float top = (r.Height - title.Height - subtitleSize.Height - 4) / 2;
                // The brush spans exactly the title's bounds, so the four colour bands follow the
                // height of the text.
                using (var grad = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new RectangleF(x, top, title.Width, title.Height),
                    Palette.GoldBright, Palette.GoldDim, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                {
                    grad.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
                    {
                        Colors = new[] { ColorTranslator.FromHtml("#fff1c9"), ColorTranslator.FromHtml("#ecc87d"),
                                         ColorTranslator.FromHtml("#b0802f"), ColorTranslator.FromHtml("#e5c071") },
                        Positions = new[] { 0f, 0.38f, 0.72f, 1f }
                    };
                    DrawTracked(g, "SYROVIK.CC", serif, grad, x, top, tracking);
                }
                // The subtitle sits 2 px right of the title and 4 px below it, with tighter
                // tracking.
                DrawTracked(g, subtitle, smallSans, sub, x + 2, top + title.Height + 4, 2 * g.DpiX / 96f);
            }
        }

        /// <summary>
        /// Adds each character's width plus tracking, then removes the trailing tracking: widths 10
        /// and 12 with tracking 4 give 26. Spaces are measured as non-breaking spaces because the
        /// typographic format trims plain spaces to zero width.
        /// </summary>
        static SizeF MeasureTracked(Graphics g, string s, Font f, float tracking)
        {
            StringFormat sf = StringFormat.GenericTypographic;
            float w = 0, h = 0;
            foreach (char c in s)
            {
                SizeF sz = g.MeasureString(c == ' ' ? "\u00A0" : c.ToString(), f, PointF.Empty, sf);
                w += sz.Width + tracking; h = Math.Max(h, sz.Height);
            }
            return new SizeF(w - tracking, h);
        }

        /// <summary>
        /// Advances by the same per-character measurement as MeasureTracked, so the drawn width
        /// matches the measured one used for layout.
        /// </summary>
        static void DrawTracked(Graphics g, string s, Font f, Brush b, float x, float y, float tracking)
        {
            StringFormat sf = StringFormat.GenericTypographic;
            foreach (char c in s)
            {
                string ch = c == ' ' ? "\u00A0" : c.ToString();
                g.DrawString(ch, f, b, x, y, sf);
                x += g.MeasureString(ch, f, PointF.Empty, sf).Width + tracking;
            }
        }
    }

    // ─── download bar: parchment trough, gold fill ────────────────────────

    class Bar : Control
    {
        /// <summary>
        /// Fill percentage: values above 100 are capped when painting, and any negative value
        /// selects the sweep.
        /// </summary>
        public int Value;            // -1 = indeterminate
        /// <summary>
        /// Sweep position cycling from 0 to Width + Width/3 − 1. Because the segment starts at
        /// phase − seg, it enters from the left and fully leaves before wrapping; for Width 712,
        /// seg is 237 and the cycle is 949.
        /// </summary>
        int phase;
        readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer { Interval = 30 };
        public Bar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The timer runs for the control's whole life but moves and repaints the segment only
            // while Value is negative, by 8 px every 30 ms.
            anim.Tick += (s, e) => { if (Value < 0) { phase = (phase + 8) % (Width + Width / 3); Invalidate(); } };
            anim.Start();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle r = ClientRectangle, fill;
            using (var trough = new SolidBrush(Palette.PanelHover)) g.FillRectangle(trough, r);
            if (Value < 0)
            {
                int seg = Width / 3;
                fill = new Rectangle(phase - seg, 0, seg, Height);
            }
            else fill = new Rectangle(0, 0, (int)(Width * Math.Min(100, Value) / 100.0), Height);
            // At 0 % there is nothing to draw, so only the trough shows.
            if (fill.Width <= 0) return;
            // The gradient rectangle starts at fill.X, so the colour ramp travels with the
            // sweeping segment rather than staying fixed to the trough.
            using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(fill.X, 0, Math.Max(1, fill.Width), Height), Palette.GoldDim, Palette.GoldBright, System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                g.FillRectangle(b, fill);
        }
        protected override void Dispose(bool disposing)
        {
            // The animation timer is released together with the control.
            if (disposing) anim.Dispose();
            base.Dispose(disposing);
        }
    }
}
