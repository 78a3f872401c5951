/*
 * Drives the program end to end. Most tests copy the test output and run it as a separate Mono
 * process against the harness server, then check exit codes, printed lines and the files left in
 * the game folder. The window test instead builds the main form on its own thread and works it
 * through private fields. Tests run one at a time, which matters because some change process-wide
 * state such as PATH and Strings.Ru.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FensaRex {
    /// <summary>One test a job, through the program as it joins its own parts.</summary>
    public class JobTests {
        [Fact]
        public void HeadlessUpdateDownloadsDeletesAndSavesState() {
            using (var h = new Harness()) {
                string exe = h.CopyProgram(), client = Path.Combine(h.Dir, "client"), output;
                Directory.CreateDirectory(client);
                // old.txt is listed under delete in the manifest below, so the run must remove it.
                File.WriteAllText(Path.Combine(client, "old.txt"), "old");
                // Serial 7, with paths one and two folders deep, so the run has to create the
                // missing folders.
                string url = h.Publish(7, new[] { h.File("system/L2.exe", "game"), h.File("maps/a/b.txt", "nested"), h.File("readme.txt", "read me") },
                    Harness.JsonObject("delete", new[] { "old.txt" }));
                Assert.Equal(0, h.Run(exe, out output, "--headless", "--dir", client, "--manifest", url));
                Assert.Equal("game", File.ReadAllText(Path.Combine(client, "system", "L2.exe")));
                Assert.Equal("nested", File.ReadAllText(Path.Combine(client, "maps", "a", "b.txt")));
                Assert.Equal("read me", File.ReadAllText(Path.Combine(client, "readme.txt")));
                Assert.False(File.Exists(Path.Combine(client, "old.txt")));
                // The saved state opens with a tab-separated serial line holding the manifest's
                // serial.
                Assert.StartsWith("#serial\t7\n", File.ReadAllText(Path.Combine(client, ".syrovik", "state.txt")));
                Assert.Contains("result: UpToDate", File.ReadAllText(Path.Combine(client, ".syrovik", "launcher.log")));

                // A second run over an unchanged folder must find every file already correct and
                // download nothing.
                Assert.Equal(0, h.Run(exe, out output, "--headless", "--dir", client, "--manifest", url));
                Assert.Contains("scan: 0 files to download", output);
                Assert.DoesNotContain("updated ", output);
            }
        }

        [Fact]
        public void HeadlessFindsTheClientByLayoutThenBySavedFolder() {
            using (var h = new Harness()) {
                string client = Path.Combine(h.Dir, "client"), output;
                string url = h.Publish(1, new[] { h.File("readme.txt", "hi") });
                // The copy sits in client/system and gets no --dir, yet the file lands in client,
                // so the game folder is taken as the parent of the launcher's own folder.
                Assert.Equal(0, h.Run(h.CopyProgram(Path.Combine(client, "system")), out output, "--headless", "--manifest", url));
                Assert.Equal("hi", File.ReadAllText(Path.Combine(client, "readme.txt")));

                string elsewhere = h.CopyProgram(Path.Combine(h.Dir, "elsewhere"));
                // From a folder with no such layout and no saved setting, the run exits 1 and asks
                // for --dir.
                Assert.Equal(1, h.Run(elsewhere, out output, "--headless", "--manifest", url));
                Assert.Contains("no game folder: pass --dir", output);
                // Run points HOME at Dir/home, so the next run reads this dir= line; its zero
                // downloads show that it reused the client filled above.
                Directory.CreateDirectory(Path.Combine(h.Dir, "home", "FensaRex"));
                File.WriteAllText(Path.Combine(h.Dir, "home", "FensaRex", "settings.txt"), "dir=" + client + "\n");
                Assert.Equal(0, h.Run(elsewhere, out output, "--headless", "--manifest", url));
                Assert.Contains("scan: 0 files to download", output);
            }
        }

        [Fact]
        public void HeadlessOfflineExits2AndForeignSignatureExits1() {
            using (var h = new Harness())
            using (var foreign = RSA.Create()) {
                string exe = h.CopyProgram(), output;
                // Nothing listens on loopback port 1, so the fetch fails and the exit code is 2.
                Assert.Equal(2, h.Run(exe, out output, "--headless", "--dir", h.Dir, "--manifest", "http://127.0.0.1:1/manifest.json"));
                Assert.Contains("manifest unavailable", output);
                // Signed with a fresh key instead of key.xml, so verification fails, the run exits
                // 1 and nothing is written.
                string url = h.Publish(1, new[] { h.File("a.txt", "a") }, null, foreign);
                Assert.Equal(1, h.Run(exe, out output, "--headless", "--dir", h.Dir, "--manifest", url));
                Assert.Contains("The update list has an invalid signature", output);
                Assert.False(File.Exists(Path.Combine(h.Dir, "a.txt")));
            }
        }

        [Fact]
        public void SelfUpdateSwapsTheExeAndTheNewOneFinishes() {
            using (var h = new Harness()) {
                string exe = h.CopyProgram(), client = Path.Combine(h.Dir, "client"), output;
                // The new launcher is the current exe with four bytes appended, so the swapped
                // file can be told apart byte for byte.
                byte[] next = File.ReadAllBytes(exe).Concat(Encoding.ASCII.GetBytes("next")).ToArray();
                string url = h.Publish(3, new[] { h.File("readme.txt", "hi") }, Harness.JsonObject("launcher", h.File("launcher", next)));
                // The restarted launcher writes into the same pipe, so its run is over when the
                // output ends.
                Assert.Equal(0, h.Run(exe, out output, "--headless", "--dir", client, "--manifest", url));
                Assert.Contains("launcher updated, restarting", output);
                Assert.Contains("result: UpToDate", output);
                // The exe path now holds the new bytes, and no .old backup is left once the
                // restarted launcher has finished.
                Assert.Equal(next, File.ReadAllBytes(exe));
                Assert.Equal("hi", File.ReadAllText(Path.Combine(client, "readme.txt")));
                Assert.False(File.Exists(exe + ".old"));
            }
        }

        [Fact]
        public void WindowUpdatesOpensTheSiteSwitchesLanguageAndPlays() {
            using (var h = new Harness()) {
                string client = Path.Combine(h.Dir, "client"), bin = Path.Combine(h.Dir, "bin");
                Directory.CreateDirectory(Path.Combine(client, "system"));
                Directory.CreateDirectory(bin);
                // With bin first on PATH, opening the site runs the stub xdg-open, which the test
                // expects to write opened.txt beside itself; PATH stays changed for the rest of
                // the process.
                File.Copy(Path.Combine(Harness.Stubs(), "client", "system", "L2.exe"), Path.Combine(client, "system", "L2.exe"));
                File.Copy(Path.Combine(Harness.Stubs(), "xdg-open"), Path.Combine(bin, "xdg-open"));
                Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
                // news and newsEn give the news text for each language; the form starts in
                // English, so newsEn is shown.
                string url = h.Publish(2, new[] { h.File("readme.txt", "hi") }, Harness.JsonObject("site", h.Url + "site", "news", "Новости", "newsEn", "News"));
                var opts = Options.Parse(new[] { "--dir", client, "--manifest", url });
                MainForm form = null;
                // The form needs its own thread with a message loop; form is set there and used
                // here only after WaitFor sees its handle created.
                var ui = new Thread(() => { form = new MainForm(Program.NewUpdater(client, opts), opts); Application.Run(form); });
                ui.Start();
                Harness.WaitFor(() => form != null && form.IsHandleCreated);
                // Controls belong to the UI thread, so every read and click goes through Invoke,
                // which blocks until the call has run there.
                Func<string, string> text = name => (string)form.Invoke((Func<string>)(() => Harness.Field<Control>(form, name).Text));
                Action<Action> onUi = a => form.Invoke(a);

                Harness.WaitFor(() => text("status") == "The game is up to date");
                Assert.Equal("News", text("news"));
                onUi(() => Harness.Field<GoldButton>(form, "site").PerformClick());
                Harness.WaitFor(() => File.Exists(Path.Combine(bin, "opened.txt")));
                Assert.Contains(h.Url + "site/?lang=en", File.ReadAllText(Path.Combine(bin, "opened.txt")));

                onUi(() => {
                    var lang = Harness.Field<LinkLabel>(form, "lang");
                    // OnLinkClicked is protected, so reflection raises the link click as a user
                    // would, switching the form to Russian.
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(lang, new object[] { new LinkLabelLinkClickedEventArgs(lang.Links[0]) });
                });
                Assert.Equal("ИГРАТЬ", text("play"));
                Assert.Equal("Игра обновлена", text("status"));
                Assert.Equal("Новости", text("news"));
                // The form runs in-process with the variables from Harness's static constructor,
                // so its settings file is under Harness.Home rather than Dir/home.
                Assert.Contains("lang=ru", File.ReadAllLines(Path.Combine(Harness.Home, "data", "FensaRex", "settings.txt")));
                // Strings.Ru is static, so it is reset here to keep later tests in English.
                Strings.Ru = false;

                onUi(() => Harness.Field<GoldButton>(form, "play").PerformClick());
                // Play must close the form, ending Application.Run and its thread within ten
                // seconds, and start the game, which the stub records in started.txt.
                Assert.True(ui.Join(10000));
                string started = Path.Combine(client, "system", "started.txt");
                Harness.WaitFor(() => File.Exists(started));
                Assert.Contains("started in " + Path.Combine(client, "system"), File.ReadAllText(started));
            }
        }

        [Fact]
        public void OptionsTakeFlagsInAnyCaseAndRebuildTheRestartLine() {
            // The flags mix letter cases, --mirror is repeated, and --manifest comes last with no
            // value.
            var o = Options.Parse(new[] { "--HEADLESS", "--Dir", "My Client", "--mirror", "http://a/", "--MIRROR", "http://b/",
                                          "--UPDATED", "--Full", "--no-self-update", "--manifest" });
            Assert.True(o.Headless && o.Full && o.NoSelfUpdate && o.Updated);
            Assert.Equal("My Client", o.Dir);
            Assert.Null(o.Manifest);
            Assert.Equal(new[] { "http://a/", "http://b/" }, o.Mirrors);
            // RestartArgs keeps each flag as typed, quotes the value that has a space, keeps the
            // bare trailing --manifest and leaves out --UPDATED.
            Assert.Equal("--HEADLESS --Dir \"My Client\" --mirror http://a/ --MIRROR http://b/ --Full --no-self-update --manifest", o.RestartArgs());
        }
    }
}
