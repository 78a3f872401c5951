/*
 * Brings a client folder up to date with a signed manifest. Run fetches the manifest from the
 * configured URL, built-in mirrors and extra mirrors, may replace and restart the launcher itself,
 * hashes local files against the manifest with hashes cached in LocalState, waits for the game to
 * exit, then downloads changed files in parallel as gzip blobs named by their hash and applies
 * deletions. Progress is written to Phase, Done, Total, CurrentFile and FilesToDownload while Run
 * works, so another thread can poll them. The manifest source that last worked is kept in a static
 * field and in source.txt and tried first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FensaRex {
	enum Phase { Idle, Manifest, SelfUpdate, Scan, WaitGame, Download, Done, Offline, Error }
	/// <summary>
	/// Restarting means a new launcher process has been started with --updated.
	/// </summary>
	enum Outcome { UpToDate, Restarting, Offline }

	/// <summary>
	/// Wraps the response stream, checks cancellation before each read and reports how many
	/// compressed bytes each read returned; it is read-only, cannot seek, and disposes the inner
	/// stream with itself.
	/// </summary>
	class CountingStream : Stream {
		readonly Stream inner;
		readonly Action<long> onRead;
		readonly CancellationToken ct;

		public CountingStream(Stream inner, Action<long> onRead, CancellationToken ct) {
			this.inner = inner; this.onRead = onRead; this.ct = ct;
		}
		public override int Read(byte[] buffer, int offset, int count) {
			ct.ThrowIfCancellationRequested();
			int n = inner.Read(buffer, offset, count);
			// The final zero-length read at end of stream is not reported.
			if (n > 0) onRead(n);
			return n;
		}
		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
		public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		protected override void Dispose(bool disposing) {
			if (disposing) inner.Dispose();
			base.Dispose(disposing);
		}
	}

	class Updater {
		public const string DefaultManifestUrl = "https://files.syrovik.example/manifest.json";
		static readonly string[] MirrorManifestUrls = { "https://game.syrovik.example/updates/manifest.json" };
		const string MirrorSite = "https://game.syrovik.example";
		static readonly string UserAgent = "FensaRex/" + Assembly.GetExecutingAssembly().GetName().Version;

		// Which manifest URL the last update actually got one from.
		static volatile string goodManifestUrl;
		/// <summary>
		/// Shared by all download threads through Volatile and Interlocked; being static, it
		/// carries over to later runs in the same process.
		/// </summary>
		static int goodBase;       // m.Base index that worked last

		// The site the game is launched from: not whatever address the manifest
		// claims, but the mirror when that is where the manifest was fetched from.
		public static string SiteFor(Manifest m) {
			string claimed = m == null ? "https://syrovik.example" : m.Site;
			string good = goodManifestUrl;
			// Example: a manifest fetched from the built-in mirror URL sends play to the mirror
			// site even if its body names another site.
			if (good != null && Array.IndexOf(MirrorManifestUrls, good) >= 0)
				return MirrorSite;
			return claimed;
		}

		public readonly string Root;
		public string ManifestUrl = DefaultManifestUrl;
		public readonly List<string> ExtraMirrors = new List<string>();
		public bool FullCheck;
		public bool AllowSelfUpdate = true;
		public string RestartArgs = "";

		public Action<string> Log = delegate { };
		public volatile string CurrentFile = "";
		public volatile Phase Phase;
		public long Done, Total;
		public volatile int FilesToDownload;
		public Manifest Manifest;
		public string OfflineReason;

		readonly string stateDir;
		readonly LocalState state;

		public Updater(string root) {
			// Trimmed so the Root + separator prefix checks in Target and GameRunning match paths
			// under it: "C:\Game\" becomes "C:\Game".
			Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
			stateDir = Path.Combine(Root, ".syrovik");
			state = new LocalState(Path.Combine(stateDir, "state.txt"));
		}

		public string StateDir { get { return stateDir; } }

		// Returns Offline only when the manifest cannot be reached, so that the
		// game may start with what is already on disk.
		public Outcome Run(CancellationToken ct) {
			// Resets the counters so a second Run in the same process starts from zero.
			Done = Total = 0; FilesToDownload = 0;
			CleanupOldLauncher();
			Phase = Phase.Manifest;
			// This first load gives FetchManifest the last saved serial to compare against.
			state.Load();
			Manifest m;
			try { m = FetchManifest(ct); }
			catch (Exception e) when (e is WebException || e is IOException) {
				OfflineReason = e.Message;
				Log("manifest unavailable: " + e.Message);
				// Only network and IO failures count as offline; a bad signature or any other
				// error propagates to the caller.
				return Outcome.Offline;
			}
			Manifest = m;
			// Another launcher may have saved a newer state while we were fetching
			// the manifest.
			state.Load();
			// A stale manifest that FetchManifest fell back to after its rounds ends here as
			// err.old.
			if (m.Serial < state.Serial)
				throw new UpdateException(Strings.T("err.old"), null);
			Log("manifest serial " + m.Serial + ", " + m.Files.Count + " files");

			if (AllowSelfUpdate && SelfUpdate(m, ct)) return Outcome.Restarting;

			try {
				var todo = Scan(m, ct);
				FilesToDownload = todo.Count;
				if (todo.Count > 0) {
					CheckDiskSpace(todo);
					WaitForGameExit(m, ct);
					Download(m, todo, ct);
				}
				// Runs even when nothing was downloaded.
				ApplyDeletes(m);
			} catch (UnauthorizedAccessException e) {
				// Permission errors from scan, download or delete all become this one message with
				// NeedsAdmin set; Download rethrows them unwrapped so they reach this catch.
				throw new UpdateException(Strings.T("err.access", Root), e) { NeedsAdmin = true };
			} finally {
				// Saves the hashes recorded so far even on failure, so the next scan need not hash
				// those files again; the serial is advanced only after success, below.
				state.Save();
			}
			state.Serial = m.Serial;
			state.Save();
			Phase = Phase.Done;
			return Outcome.UpToDate;
		}

		Manifest FetchManifest(CancellationToken ct) {
			var urls = new List<string> { ManifestUrl };
			// Built-in mirrors are added only for the default URL; a --manifest override keeps
			// just itself and the --mirror entries.
			if (ManifestUrl == DefaultManifestUrl) urls.AddRange(MirrorManifestUrls);
			urls.AddRange(ExtraMirrors);
			// The last source that actually worked is tried first, also on a later
			// launch.
			string good = goodManifestUrl ?? ReadSavedSource();
			// If the saved source is no longer among the candidates, Remove returns false and the
			// order stays as built.
			if (good != null && urls.Remove(good)) urls.Insert(0, good);

			Exception last = null;
			Manifest stale = null;
			// Up to three rounds over all sources. A round that only found manifests
			// older than the last one seen ends with the newest of them.
			for (int attempt = 0; attempt < 3; attempt++) {
				// At the start of rounds two and three, a stale manifest found in the previous
				// round is returned instead of retrying.
				if (stale != null) return stale;
				foreach (string u in urls) {
					// A distinct URL each time, so that no cache answers for it.
					string url = u + (u.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
					try {
						var req = NewRequest(url, ct, 10000, 10000, out var abort);
						using (abort)
						using (var resp = req.GetResponse())
						using (var stream = resp.GetResponseStream())
						using (var ms = new MemoryStream()) {
							stream.CopyTo(ms);
							var m = Manifest.Parse(ms.ToArray());
							// An older manifest does not stop the round: the other sources are
							// tried, and only the newest stale one is kept.
							if (m.Serial < state.Serial) {
								Log("manifest " + u + " is older than the last one seen (" +
									m.Serial + " < " + state.Serial + ")");
								if (stale == null || m.Serial > stale.Serial) stale = m;
								continue;
							}
							UseSource(m, u);
							return m;
						}
					} catch (Exception e) when (e is WebException || e is IOException) {
						last = e;
						Log("manifest " + u + " failed: " + e.Message);
						// A cancelled token aborts the request, which surfaces as a WebException;
						// it is turned back into cancellation here so no further source is tried.
						if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
					}
				}
				// Waits 1.5 seconds after the first round and 3 after the second, not after the
				// last.
				if (stale == null && attempt < 2) Sleep(1500 * (attempt + 1), ct);
			}
			if (stale != null) return stale;
			// last is set here, since a round that neither returned nor found a stale manifest
			// failed on each source.
			throw last;
		}

		string SourceFile { get { return Path.Combine(stateDir, "source.txt"); } }

		// Which server the last update worked against.
		string ReadSavedSource() {
			try { return File.Exists(SourceFile) ? File.ReadAllText(SourceFile).Trim() : null; }
			catch (Exception) { return null; }
		}

		// Remembers the server the manifest came from; for any other than the
		// configured one, files are fetched from that server first.
		void UseSource(Manifest m, string manifestUrl) {
			// The file is rewritten only when the source changes.
			if (goodManifestUrl != manifestUrl) {
				Log("update server: " + manifestUrl);
				try {
					Directory.CreateDirectory(stateDir);
					File.WriteAllText(SourceFile, manifestUrl);
				} catch (Exception) { }
			}
			goodManifestUrl = manifestUrl;
			// For the configured URL the bases stay in the manifest's own order.
			if (manifestUrl == ManifestUrl) return;
			int slash = manifestUrl.LastIndexOf('/') + 1;
			// Example: ".../updates/manifest.json" yields the base ".../updates/files/", moved to
			// the front and used first from now on.
			string byNewSource = manifestUrl.Substring(0, slash) + "files/";
			m.Base.Remove(byNewSource);
			m.Base.Insert(0, byNewSource);
			Interlocked.Exchange(ref goodBase, 0);
		}

		static string LauncherPath { get { return Assembly.GetEntryAssembly().Location; } }

		// The running executable cannot be overwritten, but it can be renamed:
		// the new one takes its place and is started.
		bool SelfUpdate(Manifest m, CancellationToken ct) {
			if (m.Launcher == null) return false;
			string exe = LauncherPath;
			// No launcher entry, or an exe whose hash already matches, leaves the launcher alone.
			if (Sha256File(exe) == m.Launcher.Hash) return false;

			Phase = Phase.SelfUpdate;
			Total = m.Launcher.GzSize;
			Done = 0;
			string next = exe + ".new";
			string old = exe + ".old";
			try {
				// Lands beside the exe as .new, with size and hash checked by DownloadFile.
				DownloadFile(m, m.Launcher, next, ct);
				TryDelete(old);
				// Renaming the running exe frees its name; if moving .new into place then fails,
				// the old exe is renamed back before the error goes on.
				File.Move(exe, old);
				try {
					File.Move(next, exe);
				} catch {
					File.Move(old, exe);
					throw;
				}
			} catch (Exception e) when (e is UnauthorizedAccessException || e is IOException || e is UpdateException) {
				// Not fatal: the update goes on with the current launcher.
				Log("launcher self-update skipped: " + e.Message);
				// Removes a .new left by a failed download or move.
				TryDelete(next);
				return false;
			}
			Log("launcher updated, restarting");
			// Appends --updated so the new process skips self-update; Trim drops the leading space
			// when RestartArgs is empty.
			Process.Start(new ProcessStartInfo(exe, (RestartArgs + " --updated").Trim()) {
				UseShellExecute = false,
				WorkingDirectory = Path.GetDirectoryName(exe)
			});
			return true;
		}

		// Left behind by SelfUpdate. While the old process is still exiting, retry for a while.
		static void CleanupOldLauncher() {
			string old = LauncherPath + ".old";
			// Up to 10 attempts 300 ms apart, about three seconds in all.
			for (int i = 0; i < 10 && File.Exists(old); i++) {
				if (TryDelete(old)) break;
				Thread.Sleep(300);
			}
		}

		List<FileEntry> Scan(Manifest m, CancellationToken ct) {
			Phase = Phase.Scan;
			// At least 1, so a ratio Done/Total is defined even when every listed size is zero.
			Total = Math.Max(1, m.Files.Sum(f => f.Size));
			Done = 0;
			var todo = new List<FileEntry>();
			foreach (var f in m.Files) {
				ct.ThrowIfCancellationRequested();
				string target = Target(f.Path);
				CurrentFile = f.Path;
				// A leftover part of an interrupted download must not be reused.
				TryDelete(target + ".gpart");
				var fi = new FileInfo(target);
				bool ok;
				// Order of decisions: missing means download; present with Once means keep
				// whatever it holds; wrong length means download without hashing; only the rest
				// are hashed.
				if (!fi.Exists) ok = false;
				else if (f.Once) ok = true;
				else if (fi.Length != f.Size) ok = false;
				else {
					long mtime = fi.LastWriteTimeUtc.Ticks;
					// The cache matches on path, length and write time; FullCheck ignores it and
					// hashes every remaining file.
					string hash = FullCheck ? null : state.CachedHash(f.Path, fi.Length, mtime);
					if (hash == null) {
						hash = Sha256File(target, n => { Interlocked.Add(ref Done, n); }, ct);
						state.Put(f.Path, fi.Length, mtime, hash);
						// Done rose by the bytes read for live progress during hashing; removing
						// them here lets the addition below count this file exactly once. Example:
						// a 10 MB file adds 10 MB while hashing, loses 10 MB here, then gains its
						// 10 MB size.
						Interlocked.Add(ref Done, -fi.Length); // counted below instead
					}
					ok = hash == f.Hash;
				}
				// Progress counts each file by its size.
				Interlocked.Add(ref Done, f.Size);
				if (!ok) todo.Add(f);
			}
			Log("scan: " + todo.Count + " files to download");
			return todo;
		}

		void CheckDiskSpace(List<FileEntry> todo) {
			try {
				// Unpacked sizes plus a 64 MiB margin: 100 MiB of files needs 164 MiB free.
				long need = todo.Sum(f => f.Size) + 64L * 1024 * 1024;
				var di = new DriveInfo(Path.GetPathRoot(Root));
				if (di.AvailableFreeSpace < need)
					throw new UpdateException(Strings.T("err.disk", Strings.Size(need)), null);
			} catch (ArgumentException) { }
		}

		// A running game keeps its files locked; wait until it has exited.
		void WaitForGameExit(Manifest m, CancellationToken ct) {
			while (GameRunning(m)) {
				Phase = Phase.WaitGame;
				// Phase shows WaitGame only if the game was found running at least once.
				Sleep(1000, ct);
			}
		}

		// Only a game process running from this folder counts. A process whose
		// image cannot be inspected at all is treated as the game.
		bool GameRunning(Manifest m) {
			// Matches by the game exe's file name without extension, then by folder below.
			foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(m.Exe))) {
				using (p) {
					string path = ImagePath(p.Id);
					// The trailing separator keeps a sibling folder such as Root + "2" from
					// matching.
					if (path == null || path.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
						return true;
				}
			}
			return false;
		}

		const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern IntPtr OpenProcess(int access, bool inherit, int pid);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

		[DllImport("kernel32.dll")]
		static extern bool CloseHandle(IntPtr handle);

		static string ImagePath(int pid) {
			IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
			// Returning null here counts the process as the game in GameRunning.
			if (h == IntPtr.Zero) return null;
			try {
				var sb = new StringBuilder(1024);
				int n = sb.Capacity;
				// n goes in as the buffer capacity and comes back as the number of characters
				// written.
				return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString(0, n) : null;
			} finally { CloseHandle(h); }
		}

		void Download(Manifest m, List<FileEntry> todo, CancellationToken ct) {
			Phase = Phase.Download;
			// Progress here counts compressed bytes, as CountingStream sees them on the wire.
			Total = Math.Max(1, todo.Sum(f => f.GzSize));
			Done = 0;
			// Largest downloads first, so the longest ones start early.
			var queue = new ConcurrentQueue<FileEntry>(todo.OrderByDescending(f => f.GzSize));
			Exception fatal = null;
			var threads = new List<Thread>();
			// Up to four worker threads; with fewer files, one per file.
			for (int i = 0; i < Math.Min(4, todo.Count); i++) {
				var t = new Thread(() => {
					FileEntry f;
					// Workers stop taking new files after the first error or on cancel; files
					// already in progress on other threads run to their end.
					while (fatal == null && !ct.IsCancellationRequested && queue.TryDequeue(out f)) {
						try {
							string target = Target(f.Path);
							CurrentFile = f.Path;
							DownloadFile(m, f, target, ct);
							var fi = new FileInfo(target);
							// Stores the manifest hash that the download just verified, so the
							// next scan can skip hashing this file.
							state.Put(f.Path, fi.Length, fi.LastWriteTimeUtc.Ticks, f.Hash);
							Log("updated " + f.Path);
						} catch (Exception e) {
							// Only the first error is kept; later ones are dropped.
							Interlocked.CompareExchange(ref fatal, e, null);
						}
					}
				});
				t.IsBackground = true;
				t.Start();
				threads.Add(t);
			}
			foreach (var t in threads) t.Join();
			if (fatal is UnauthorizedAccessException) throw fatal;
			if (fatal is UpdateException || fatal is OperationCanceledException) throw fatal;
			// Any other error is wrapped, so Run sees an UpdateException or one of the two kinds
			// rethrown above.
			if (fatal != null) throw new UpdateException(fatal.Message, fatal);
			ct.ThrowIfCancellationRequested();
		}

		// Tries the bases in turn, starting with the one that worked last.
		void DownloadFile(Manifest m, FileEntry f, string dest, CancellationToken ct) {
			string part = dest + ".gpart";
			Directory.CreateDirectory(Path.GetDirectoryName(dest));
			Exception last = null;
			for (int attempt = 0; attempt < 6; attempt++) {
				ct.ThrowIfCancellationRequested();
				// Rotates through the bases from the last good one: with goodBase 1 and three
				// bases, the six attempts use 1, 2, 0, 1, 2, 0.
				int idx = (Volatile.Read(ref goodBase) + attempt) % m.Base.Count;
				string url = m.Base[idx] + f.Hash + ".gz";
				long counted = 0;
				try {
					var req = NewRequest(url, ct, 15000, 20000, out var abort);
					using (abort)
					using (var resp = req.GetResponse())
					using (var raw = new CountingStream(resp.GetResponseStream(), n => { counted += n; Interlocked.Add(ref Done, n); }, ct))
					using (var gz = new GZipStream(raw, CompressionMode.Decompress))
					using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
					using (var sha = new SHA256CryptoServiceProvider()) {
						var buf = new byte[64 * 1024];
						long size = 0;
						int n;
						while ((n = gz.Read(buf, 0, buf.Length)) > 0) {
							size += n;
							// Stops as soon as the output grows past the declared size instead of
							// writing the whole stream first.
							if (size > f.Size) throw new InvalidDataException(Strings.T("err.hash", f.Path));
							sha.TransformBlock(buf, 0, n, null, 0);
							fs.Write(buf, 0, n);
						}
						sha.TransformFinalBlock(buf, 0, 0);
						if (size != f.Size || Hex(sha.Hash) != f.Hash)
							throw new InvalidDataException(Strings.T("err.hash", f.Path));
					}
					// Only a part file of the right size and hash replaces the destination.
					ReplaceFile(part, dest);
					// A success makes this base the first tried for every later file.
					Volatile.Write(ref goodBase, idx);
					return;
				} catch (Exception e) when (e is WebException || e is IOException || e is InvalidDataException) {
					TryDelete(part);
					if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
					last = e;
					Interlocked.Add(ref Done, -counted);
					Log("download " + f.Path + " from " + url + " failed: " + e.Message);
					// 1s, 2s, ... 6s apart instead of hammering immediately.
					Sleep(Math.Min(8000, 1000 * (attempt + 1)), ct);
				} catch {
					// Errors outside the retried kinds, such as denied access or cancellation,
					// drop the part file and propagate at once.
					TryDelete(part);
					throw;
				}
			}
			// Reached after six failed attempts; last carries the final error.
			throw new UpdateException(Strings.T("err.download", f.Path, last == null ? "?" : last.Message), last);
		}

		static void ReplaceFile(string tmp, string dest) {
			// Up to eleven attempts: ten IO failures each wait 500 ms, and the eleventh becomes
			// err.locked. A read-only attribute is cleared first, since it would block the delete.
			for (int i = 0; ; i++) {
				try {
					if (File.Exists(dest)) {
						File.SetAttributes(dest, FileAttributes.Normal);
						File.Delete(dest);
					}
					File.Move(tmp, dest);
					return;
				} catch (IOException) when (i < 10) {
					Thread.Sleep(500);
				} catch (IOException e) {
					throw new UpdateException(Strings.T("err.locked", dest), e);
				}
			}
		}

		void ApplyDeletes(Manifest m) {
			foreach (var rel in m.Delete) {
				string target = Target(rel);
				if (File.Exists(target)) {
					File.SetAttributes(target, FileAttributes.Normal);
					File.Delete(target);
					Log("deleted " + rel);
				}
				// The cached hash is dropped even when the file was already gone.
				state.Remove(rel);
			}
		}

		string Target(string rel) {
			// Rejects empty paths, drive letters, rooted paths, empty segments and . or ..:
			// "system/../x" and "a//b" both fail.
			if (string.IsNullOrEmpty(rel) || rel.Contains(":") || rel.StartsWith("/") || rel.StartsWith("\\") ||
				rel.Split(new[] { '/', '\\' }).Any(s => s == ".." || s == "." || s.Length == 0))
				throw new UpdateException(Strings.T("err.path", rel), null);
			string target = Path.GetFullPath(Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar)));
			// A second check on the normalised full path, so the result has to lie below Root.
			if (!target.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				throw new UpdateException(Strings.T("err.path", rel), null);
			return target;
		}

		// Uncached, and aborted when the update is cancelled until the caller disposes abort.
		static HttpWebRequest NewRequest(string url, CancellationToken ct, int timeout, int readTimeout, out CancellationTokenRegistration abort) {
			var req = (HttpWebRequest)WebRequest.Create(url);
			req.UserAgent = UserAgent;
			req.Timeout = timeout;
			req.ReadWriteTimeout = readTimeout;
			// No automatic decompression, so the .gz bytes reach GZipStream unchanged and the
			// counted bytes are compressed ones.
			req.AutomaticDecompression = DecompressionMethods.None;
			req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
			// Abort makes a blocked GetResponse or Read throw WebException; disposing the
			// registration stops a later cancel from aborting a finished request.
			abort = ct.Register(req.Abort);
			return req;
		}

		public static string Sha256File(string path, Action<long> progress = null, CancellationToken ct = default(CancellationToken)) {
			using (var sha = new SHA256CryptoServiceProvider())
			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20)) {
				var buf = new byte[1 << 20];
				int n;
				while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
					// Cancellation is checked between blocks, so a large file stops within one
					// block.
					ct.ThrowIfCancellationRequested();
					sha.TransformBlock(buf, 0, n, null, 0);
					if (progress != null) progress(n);
				}
				sha.TransformFinalBlock(buf, 0, 0);
				return Hex(sha.Hash);
			}
		}

		static string Hex(byte[] b) {
			var sb = new StringBuilder(b.Length * 2);
			// Two lowercase hex digits per byte, the same form the manifest hashes are lower-cased
			// to.
			foreach (var x in b) sb.Append(x.ToString("x2"));
			return sb.ToString();
		}

		static bool TryDelete(string path) {
			// Returns true when the file is absent too; false only when the delete threw.
			try { if (File.Exists(path)) File.Delete(path); return true; }
			catch (Exception) { return false; }
		}

		// Waits, but ends early with OperationCanceledException on cancel.
		static void Sleep(int ms, CancellationToken ct) {
			// WaitOne returns true when the token is cancelled before the time runs out.
			if (ct.WaitHandle.WaitOne(ms)) throw new OperationCanceledException(ct);
		}
	}
}
