/*
 * Caches one hash per file path with its size and modification ticks, plus a manifest serial, and
 * persists them as tab-separated text. Load replaces memory from disk, CachedHash returns a hash
 * only while size and ticks still match, and Save writes everything back, with methods locking on
 * the dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FensaRex {
	// .syrovik\state.txt: "<path>\t<size>\t<mtime-ticks>\t<sha256>" per known file,
	// plus the serial of the last fully applied manifest.
	class LocalState {
		readonly string file;
		/// <summary>
		/// Ordinal case-insensitive keys make paths that differ only in letter case share one
		/// record.
		/// </summary>
		readonly Dictionary<string, Rec> recs = new Dictionary<string, Rec>(StringComparer.OrdinalIgnoreCase);

		struct Rec { public long Size, Mtime; public string Hash; }

		public long Serial;

		public LocalState(string file) { this.file = file; }

		public void Load() {
			lock (recs) {
				recs.Clear();
				if (!File.Exists(file)) return;
				foreach (var line in File.ReadAllLines(file, Encoding.UTF8)) {
					var p = line.Split('\t');
					// A failed parse leaves Serial at 0, and lines with other field counts or bad
					// numbers are skipped.
					if (p.Length == 2 && p[0] == "#serial") { long.TryParse(p[1], out Serial); continue; }
					long s, t;
					if (p.Length == 4 && long.TryParse(p[1], out s) && long.TryParse(p[2], out t))
						recs[p[0]] = new Rec { Size = s, Mtime = t, Hash = p[3] };
				}
			}
		}

		public void Save() {
			lock (recs) {
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				var sb = new StringBuilder();
				sb.Append("#serial\t").Append(Serial).Append('\n');
				foreach (var kv in recs)
					sb.Append(kv.Key).Append('\t').Append(kv.Value.Size).Append('\t')
					  .Append(kv.Value.Mtime).Append('\t').Append(kv.Value.Hash).Append('\n');
				var tmp = file + ".tmp";
				File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
				// The old file is deleted only after the new text is fully written to the
				// temporary file.
				if (File.Exists(file)) File.Delete(file);
				File.Move(tmp, file);
				// Hiding the folder is best-effort, so any failure here is ignored.
				try { File.SetAttributes(Path.GetDirectoryName(file), FileAttributes.Hidden | FileAttributes.Directory); }
				catch (Exception) { }
			}
		}

		public string CachedHash(string path, long size, long mtime) {
			lock (recs) {
				Rec r;
				// With a stored size of 100 and ticks of 5, asking with ticks 6 returns null, so
				// the caller must rehash.
				return recs.TryGetValue(path, out r) && r.Size == size && r.Mtime == mtime ? r.Hash : null;
			}
		}

		public void Put(string path, long size, long mtime, string hash) {
			lock (recs) { recs[path] = new Rec { Size = size, Mtime = mtime, Hash = hash }; }
		}

		public void Remove(string path) { lock (recs) { recs.Remove(path); } }
	}
}
