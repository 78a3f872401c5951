/*
 * Gives each test a throwaway folder and an HTTP server on a free loopback port that answers from
 * the Served map, plus helpers that gzip files into manifest entries and publish signed manifests
 * into that map. Tests build entries with File and pass them to Publish. They then call the
 * program in-process, or copy the test output with CopyProgram and start the copy through Run. The
 * server thread reads Served under a lock while tests write to it, and Dispose closes the
 * listener, which ends that thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FensaRex {
    /// <summary>A temp folder, an update server on 127.0.0.1 and signed manifests for one test.</summary>
    class Harness : IDisposable {
        /// <summary>
        /// Shared by every harness in the process; the static constructor points HOME and
        /// XDG_DATA_HOME here, so code running in-process keeps its settings out of the real home.
        /// </summary>
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "fensarex-home-" + Guid.NewGuid().ToString("N"));
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "fensarex-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Maps a request's absolute path, such as /manifest.json, to the exact bytes returned, and
        /// any other path gets 404. Writers lock on the map because the server thread reads it.
        /// </summary>
        public readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();
        public readonly string Url;
        readonly HttpListener http = new HttpListener();

        static Harness() {
            // Settings live in a temp home; each run of a copy gets its own.
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        }

        public Harness() {
            Directory.CreateDirectory(Dir);
            // Binding port 0 lets the OS pick a free loopback port, and the listener is stopped
            // again so HttpListener can claim that port under its prefix.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            http.Prefixes.Add(Url);
            http.Start();
            new Thread(() => {
                while (true) {
                    HttpListenerContext c;
                    // GetContext throws once Dispose closes the listener, and that is the thread's
                    // only way out of the loop.
                    try { c = http.GetContext(); } catch (Exception) { return; }
                    byte[] body;
                    lock (Served) Served.TryGetValue(c.Request.Url.AbsolutePath, out body);
                    c.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() {
            http.Close();
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }

        /// <summary>
        /// Lowercase hex, two digits per byte, so always 64 characters; manifest entries carry this
        /// form.
        /// </summary>
        public static string Hash(byte[] data) {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        /// <summary>Serves data gzipped under files/, as its manifest entry names it.</summary>
        public Dictionary<string, object> File(string path, string text) { return File(path, Encoding.UTF8.GetBytes(text)); }

        public Dictionary<string, object> File(string path, byte[] data) {
            var gz = new MemoryStream();
            // The GZipStream is disposed before ToArray so that its footer is flushed into the
            // buffer.
            using (var z = new GZipStream(gz, CompressionMode.Compress)) z.Write(data, 0, data.Length);
            string hash = Hash(data);
            byte[] packed = gz.ToArray();
            // Keyed by the hash of the unpacked data, so entries with equal content share one URL
            // and the later write wins.
            lock (Served) Served["/files/" + hash + ".gz"] = packed;
            // p is the path inside the game folder, s the unpacked length, h its hash and z the
            // gzipped length; for the text "hi", s is 2.
            return JsonObject("p", path, "s", data.Length, "h", hash, "z", packed.Length);
        }

        /// <summary>A JSON object from key, value, key, value...</summary>
        public static Dictionary<string, object> JsonObject(params object[] kv) {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>Serves a manifest signed with key (the tests' key by default); returns its URL.</summary>
        public string Publish(long serial, IEnumerable<object> files, Dictionary<string, object> more = null, RSA key = null) {
            var d = JsonObject("serial", serial, "base", new[] { Url + "files/" }, "files", files);
            // Entries in more replace the defaults, which is how tests swap base, serial or add
            // keys such as delete or launcher.
            if (more != null) foreach (var kv in more) d[kv.Key] = kv.Value;
            var ser = new JavaScriptSerializer();
            string body = ser.Serialize(d);
            using (var own = RSA.Create()) {
                own.FromXmlString(System.IO.File.ReadAllText(Path.Combine(Out, "key.xml")));
                byte[] sig = (key ?? own).SignData(Encoding.UTF8.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The signature covers the UTF-8 bytes of the body string, and the envelope keeps
                // that string exactly as signed rather than as a nested object.
                lock (Served) Served["/manifest.json"] = Encoding.UTF8.GetBytes(ser.Serialize(JsonObject("body", body, "sig", Convert.ToBase64String(sig))));
            }
            return Url + "manifest.json";
        }

        public static string Out { get { return Path.GetDirectoryName(typeof(Harness).Assembly.Location); } }

        /// <summary>
        /// CallerFilePath fills self with this source file's path at build time; two levels up from
        /// tests/Harness.cs is the folder that holds stubs.
        /// </summary>
        public static string Stubs([CallerFilePath] string self = "") {
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(self)), "stubs");
        }

        /// <summary>A copy of the tests' output, whose entry point is the program's Main.</summary>
        public string CopyProgram(string dir = null) {
            dir = dir ?? Path.Combine(Dir, "launcher");
            Directory.CreateDirectory(dir);
            foreach (var f in Directory.GetFiles(Out)) System.IO.File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            return Path.Combine(dir, Path.GetFileName(typeof(Harness).Assembly.Location));
        }

        /// <summary>Runs the copy under Mono; gives its exit code and everything it printed.</summary>
        public int Run(string exe, out string output, params string[] args) {
            // Every argument, the exe included, is wrapped in double quotes so that paths with
            // spaces survive.
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""))) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Both variables point at Dir/home, so a copy's settings land there whichever one the
            // program reads.
            psi.EnvironmentVariables["HOME"] = psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Dir, "home");
            using (var p = Process.Start(psi)) {
                // Stderr drains in the background while stdout is read, so neither pipe can fill
                // and stall the child; output is all of stdout followed by all of stderr, not
                // interleaved.
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static void WaitFor(Func<bool> done) {
            // Polls at most 300 times with 100 ms sleeps, about 30 seconds, then asserts one last
            // check so that a timeout fails the test.
            for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
            Xunit.Assert.True(done());
        }

        public static T Field<T>(object o, string name) {
            // Reads a non-public instance field by name from the object's runtime type; the cast
            // throws if T does not match.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }
    }
}
