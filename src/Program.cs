/*
 * Starts the launcher: it widens TLS and the connection limit, parses the command line, applies
 * the saved interface language, then either runs one update pass on the console for --headless or
 * finds the client folder and opens MainForm with an Updater. NewUpdater is shared by both paths
 * and attaches a size-capped log file in the updater's state folder. The folder comes from --dir,
 * from where the launcher exe sits, from a remembered choice, or, in the window only, from a
 * folder dialog whose answer is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace FensaRex {
    static class Program {
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);

        [STAThread]
        static int Main(string[] args) {
            // TLS 1.2 и 1.3 для систем, где они ещё не включены по умолчанию
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            // Allows 16 concurrent connections per host instead of the low client default, so the
            // four download threads are not queued behind each other.
            ServicePointManager.DefaultConnectionLimit = 16;

            var opts = Options.Parse(args);
            string lang = Settings.Get("lang");
            // Only a saved value changes the language: "ru" selects Russian and any other saved
            // value English; with none saved, Strings.Ru keeps its default.
            if (lang != null) Strings.Ru = lang == "ru";
            if (opts.Headless) return RunHeadless(opts);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string dir = ResolveGameDir(opts);
            // null means the folder dialog was cancelled; the launcher exits with 0 without
            // opening a window.
            if (dir == null) return 0;
            Application.Run(new MainForm(NewUpdater(dir, opts), opts));
            return 0;
        }

        /// <summary>Ключи запуска — общие для окна и консоли.</summary>
        public static Updater NewUpdater(string root, Options opts) {
            var u = new Updater(root) {
                FullCheck = opts.Full,
                AllowSelfUpdate = !opts.NoSelfUpdate && !opts.Updated,
                RestartArgs = opts.RestartArgs()
            };
            if (opts.Manifest != null) u.ManifestUrl = opts.Manifest;
            u.ExtraMirrors.AddRange(opts.Mirrors);
            u.Log = FileLog(u.StateDir);
            return u;
        }

        /// <summary>Журнал launcher.log в папке состояния, до 1 МБ, затем сбрасывается.</summary>
        static Action<string> FileLog(string dir) {
            string path = Path.Combine(dir, "launcher.log");
            var gate = new object();
            try {
                Directory.CreateDirectory(dir);
                // The size is checked only here, when the logger is built: a file over 1 MiB is
                // deleted and the log starts anew, and it can grow past that during the run.
                // Failures are ignored so logging never stops startup.
                if (File.Exists(path) && new FileInfo(path).Length > 1_048_576) File.Delete(path);
            } catch (Exception) {}
            return msg => {
                // The gate serialises appends from the download threads, which all log through
                // this one delegate.
                lock (gate) {
                    try { File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + Environment.NewLine); }
                    catch (Exception) {}
                }
            };
        }

        static int RunHeadless(Options opts) {
            // -1 attaches to the console of the parent process, so output appears in the window
            // the command was typed in.
            AttachConsole(-1);   // родительская консоль; при запуске через ярлык её нет — и не нужна
            string dir = opts.Dir ?? DefaultRoot();
            if (dir == null) { Console.Error.WriteLine("no game folder: pass --dir"); return 1; }
            var u = NewUpdater(dir, opts);
            var fileLog = u.Log;
            // Each message still goes to the log file and is echoed to standard output as well.
            u.Log = m => { fileLog(m); Console.WriteLine(m); };
            try {
                Outcome result = u.Run(CancellationToken.None);
                u.Log("result: " + result);
                // Exit codes: 0 for up to date or restarting, 2 when the manifest could not be
                // reached, 1 for an error or a missing folder.
                return result == Outcome.Offline ? 2 : 0;
            } catch (Exception e) {
                u.Log("error: " + e);
                return 1;
            }
        }

        /// <summary>Папка, в которой лежит лаунчер. В финальной раскладке это {client}\system.</summary>
        static string ExeDir {
            get { return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location); }
        }

        /// <summary>Похожа ли папка на клиент Lineage II — по папкам system и maps.</summary>
        static bool LooksLikeClient(string dir) {
            // Either subfolder is enough here, unlike the dialog check below, which asks for maps.
            return Directory.Exists(Path.Combine(dir, "system")) || Directory.Exists(Path.Combine(dir, "maps"));
        }

        /// <summary>Корень, подразумеваемый раскладкой, или null, если она не подходит.</summary>
        static string DefaultRoot() {
            string exe = ExeDir;
            if (LooksLikeClient(exe)) return exe;                       // exe лежит в корне клиента
            DirectoryInfo parent = Directory.GetParent(exe);
            // Example: the exe in C:\Game\system, where C:\Game has system or maps, gives C:\Game.
            if (parent != null && Path.GetFileName(exe).Equals("system", StringComparison.OrdinalIgnoreCase)
                    && LooksLikeClient(parent.FullName)) return parent.FullName;
            string saved = Settings.Get("dir");
            return saved != null && Directory.Exists(saved) ? saved : null;
        }

        /// <summary>Папка с клиентом: из раскладки/запомненного, при первом запуске — спрашиваем.</summary>
        static string ResolveGameDir(Options opts) {
            if (opts.Dir != null) return opts.Dir;
            string d = DefaultRoot();
            if (d != null) return d;

            while (true) {
                using (var fb = new FolderBrowserDialog {
                    Description = Strings.T("ask.folder"), ShowNewFolderButton = false
                }) {
                    if (fb.ShowDialog() != DialogResult.OK) return null;
                    string chosen = fb.SelectedPath;
                    // Answering No to the warning reopens the dialog; Yes keeps a folder without
                    // maps.
                    if (!Directory.Exists(Path.Combine(chosen, "maps"))
                            && MessageBox.Show(Strings.T("ask.notclient", chosen), Strings.T("title"),
                                   MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                        continue;
                    // Saved so DefaultRoot finds it on later launches, as long as the folder still
                    // exists.
                    Settings.Set("dir", chosen);
                    return chosen;
                }
            }
        }
    }
}
