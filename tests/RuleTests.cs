/*
 * Checks the rules that the end-to-end jobs rest on by calling Manifest, Updater, LocalState,
 * Options and Strings in-process, mostly against a Harness server. Each test sets up one condition
 * and asserts the outcome or the exact UpdateException message. The conditions include a bad path,
 * a swapped download, a running game, a stale serial and a cache fooled by an unchanged size and
 * time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FensaRex {
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests {
        static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public void ManifestParseRules() {
            using (var h = new Harness()) {
                var upper = h.File("a", "x");
                // An uppercase hash must come back lowercase, matching Harness.Hash.
                upper["h"] = ((string)upper["h"]).ToUpperInvariant();
                // once given as the string "true" does not count; only the JSON boolean sets Once,
                // as the second entry shows.
                upper["once"] = "true";
                var once = h.File("b", "y");
                once["once"] = true;
                // An exe of null falls back to system/L2.exe, and keys left out take defaults: an
                // empty NewsEn, a null Launcher and an empty Delete.
                h.Publish(4, new[] { upper, once }, Harness.JsonObject("exe", null));
                var m = Manifest.Parse(h.Served["/manifest.json"]);
                Assert.Equal(Harness.Hash(Encoding.UTF8.GetBytes("x")), m.Files[0].Hash);
                Assert.False(m.Files[0].Once);
                Assert.True(m.Files[1].Once);
                Assert.Equal("system/L2.exe", m.Exe);
                Assert.Equal("https://game-server.example", m.Site);
                Assert.Equal("", m.NewsEn);
                Assert.Null(m.Launcher);
                Assert.Empty(m.Delete);

                // Overriding base with an empty list leaves no download base, which Parse rejects.
                h.Publish(4, new object[0], Harness.JsonObject("base", new string[0]));
                Assert.Equal("manifest has no download base",
                    Assert.Throws<UpdateException>(() => Manifest.Parse(h.Served["/manifest.json"])).Message);
            }
        }

        [Fact]
        public void PathsOutsideTheFolderAreRefused() {
            using (var h = new Harness()) {
                // A parent step, a dot segment, an empty segment, a rooted path and a drive
                // prefix.
                foreach (string bad in new[] { "../x", "a/./b", "a//b", "/etc/x", "c:x" }) {
                    var u = new Updater(h.Dir) { ManifestUrl = h.Publish(1, new[] { h.File(bad, "x") }) };
                    Assert.Equal("The update list has a bad path: " + bad, Assert.Throws<UpdateException>(() => u.Run(None)).Message);
                }
            }
        }

        [Fact]
        public void DeadBaseFallsOverAndDamagedFileFails() {
            using (var h = new Harness()) {
                string url = h.Publish(1, new[] { h.File("a.txt", "fine") },
                    Harness.JsonObject("base", new[] { h.Url + "dead/", h.Url + "files/" }));
                new Updater(h.Dir) { ManifestUrl = url }.Run(None);
                Assert.Equal("fine", File.ReadAllText(Path.Combine(h.Dir, "a.txt")));

                var good = h.File("b.txt", "good");
                var evil = h.File("c.txt", "evil");
                // good's URL now serves evil's gzip, so the unpacked bytes miss good's hash.
                h.Served["/files/" + good["h"] + ".gz"] = h.Served["/files/" + evil["h"] + ".gz"];
                var u = new Updater(h.Dir) { ManifestUrl = h.Publish(2, new[] { good }) };
                Assert.Contains("b.txt arrived damaged", Assert.Throws<UpdateException>(() => u.Run(None)).Message);
                Assert.False(File.Exists(Path.Combine(h.Dir, "b.txt")));
            }
        }

        [Fact]
        public async Task UpdateWaitsForTheGameFromItsOwnFolderOnly() {
            using (var h = new Harness()) {
                string client = Path.Combine(h.Dir, "client"), a = Path.Combine(client, "a.txt");
                string url = h.Publish(1, new[] { h.File("a.txt", "a") });
                // First the game runs from this client's system folder for 2 seconds, then a game
                // of the same name runs from another folder for 20 seconds.
                foreach (bool own in new[] { true, false }) {
                    // The default exe system/L2.exe makes the game's process name "L2".
                    string system = Path.Combine(own ? client : Path.Combine(h.Dir, "other"), "system");
                    Directory.CreateDirectory(system);
                    // A copy of /bin/sleep named L2 gives a process that runs for the given number
                    // of seconds.
                    File.Copy("/bin/sleep", Path.Combine(system, "L2"));
                    // Removing a.txt forces a download on each pass, including the second, after
                    // the first pass has written it.
                    File.Delete(a);
                    using (var game = Process.Start(Path.Combine(system, "L2"), own ? "2" : "20")) {
                        try {
                            var u = Program.NewUpdater(client, Options.Parse(new[] { "--manifest", url }));
                            var run = Task.Run(() => u.Run(None));
                            if (own) {
                                // While its own game runs, the updater holds in WaitGame and a.txt
                                // is not yet written.
                                Harness.WaitFor(() => u.Phase == Phase.WaitGame);
                                Assert.False(File.Exists(a));
                            }
                            Assert.Equal(Outcome.UpToDate, await run);
                            // Only the game from this client is awaited, so the run ends after it
                            // exits but while the 20-second foreign one is still running.
                            Assert.Equal(own, game.HasExited);
                            Assert.True(File.Exists(a));
                        } finally {
                            if (!game.HasExited) game.Kill();
                        }
                    }
                }
            }
        }

        [Fact]
        public void MirrorThatAnsweredServesItsOwnFilesAndIsAskedFirstNextTime() {
            using (var h = new Harness()) {
                // Nothing listens on port 1, so the main manifest always fails.
                string exe = h.CopyProgram(), client = Path.Combine(h.Dir, "client"), closed = "http://127.0.0.1:1/manifest.json", output;
                // The mirror's base is dead, yet a.txt still arrives, so the file must come from
                // files/ on the server that answered.
                string mirror = h.Publish(1, new[] { h.File("a.txt", "from the mirror") }, Harness.JsonObject("base", new[] { h.Url + "dead/" }));
                Assert.Equal(0, h.Run(exe, out output, "--headless", "--dir", client, "--manifest", closed, "--mirror", mirror));
                Assert.Contains("manifest " + closed + " failed", output);
                Assert.Equal("from the mirror", File.ReadAllText(Path.Combine(client, "a.txt")));
                Assert.Equal(mirror, File.ReadAllText(Path.Combine(client, ".syrovik", "source.txt")));

                Assert.Equal(0, h.Run(exe, out output, "--headless", "--dir", client, "--manifest", closed, "--mirror", mirror));
                // On the next run the saved mirror is asked first, so the closed URL is never
                // tried or printed.
                Assert.DoesNotContain(closed, output);
            }
        }

        [Fact]
        public void ListLargerThanTheDiskStopsBeforeDownloading() {
            using (var h = new Harness()) {
                var huge = h.File("huge.bin", "x");
                // 1 << 60 bytes, about an exbibyte, is more than any disk holds, so the check
                // fails before any download and leaves neither the file nor its .gpart partial.
                huge["s"] = 1L << 60;
                var u = new Updater(h.Dir) { ManifestUrl = h.Publish(1, new[] { huge }) };
                Assert.StartsWith("Not enough disk space", Assert.Throws<UpdateException>(() => u.Run(None)).Message);
                Assert.False(File.Exists(Path.Combine(h.Dir, "huge.bin")));
                Assert.False(File.Exists(Path.Combine(h.Dir, "huge.bin.gpart")));
            }
        }

        [Fact]
        public void ManifestOlderThanTheSavedSerialIsRefused() {
            using (var h = new Harness()) {
                Directory.CreateDirectory(Path.Combine(h.Dir, ".syrovik"));
                // A saved serial of 9 against a manifest serial of 8 marks the list as outdated.
                File.WriteAllText(Path.Combine(h.Dir, ".syrovik", "state.txt"), "#serial\t9\n");
                var u = new Updater(h.Dir) { ManifestUrl = h.Publish(8, new object[0]) };
                Assert.Contains("outdated update list", Assert.Throws<UpdateException>(() => u.Run(None)).Message);
            }
        }

        [Fact]
        public void FullCheckRehashesWhatTheCacheWouldTrust() {
            using (var h = new Harness()) {
                string url = h.Publish(1, new[] { h.File("a.txt", "good") }), a = Path.Combine(h.Dir, "a.txt");
                Func<string[], Updater> run = args => {
                    var u = Program.NewUpdater(h.Dir, Options.Parse(args.Concat(new[] { "--manifest", url }).ToArray()));
                    u.Run(None);
                    return u;
                };
                var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.WriteAllText(a, "good");
                File.SetLastWriteTimeUtc(a, written);
                Assert.Equal(0, run(new string[0]).FilesToDownload);
                // evil has the same four-byte length as good and the time is reset, so the cache
                // still trusts the file and nothing is downloaded.
                File.WriteAllText(a, "evil");
                File.SetLastWriteTimeUtc(a, written);
                Assert.Equal(0, run(new string[0]).FilesToDownload);
                // --full ignores the cache and rehashes, finds the mismatch and downloads one
                // file, which restores good.
                Assert.Equal(1, run(new[] { "--full" }).FilesToDownload);
                Assert.Equal("good", File.ReadAllText(a));
            }
        }

        [Fact]
        public void LocalStateRoundTripSkipsMalformedLines() {
            using (var h = new Harness()) {
                string file = Path.Combine(h.Dir, "s", "state.txt");
                var saved = new LocalState(file) { Serial = 12 };
                // A lookup must match both numbers exactly, while the path matches in any letter
                // case, as the asserts below show.
                saved.Put("Maps/A.txt", 5, 99, "abc");
                saved.Put("b.txt", 1, 1, "def");
                saved.Save();
                // b.txt's first number becomes x and a two-field line is appended; Load drops both
                // lines, and Save does not write them back.
                File.WriteAllText(file, File.ReadAllText(file).Replace("b.txt\t1", "b.txt\tx") + "broken\tline\n");
                var loaded = new LocalState(file);
                loaded.Load();
                Assert.Equal(12, loaded.Serial);
                Assert.Equal("abc", loaded.CachedHash("maps/a.txt", 5, 99));
                Assert.Null(loaded.CachedHash("Maps/A.txt", 5, 98));
                loaded.Save();
                Assert.DoesNotContain("b.txt", File.ReadAllText(file));
                Assert.DoesNotContain("broken", File.ReadAllText(file));
            }
        }

        [Fact]
        public void SizeAndEtaFollowTheirExamples() {
            // Invariant culture fixes the decimal separator to a dot.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // Units step by 1024: 1536/1024 is 1.5 KB, 53687091/1048576 is about 51.2 MB, and 2 <<
            // 40 stays in GB as 2048 GB.
            Assert.Equal(new[] { "800 B", "1.5 KB", "51.2 MB", "500 KB", "2048 GB" },
                new long[] { 800, 1536, 53687091, 512000, 2L << 40 }.Select(Strings.Size));
            // 125.9 seconds truncates to 2:05 rather than rounding up, 3725 seconds gains an hours
            // field, and NaN and 360000 seconds (100 hours) both give a dash.
            Assert.Equal(new[] { "2:05", "1:02:05", "—", "—" }, new[] { 125.9, 3725, double.NaN, 360000 }.Select(Strings.Eta));
        }
    }
}
