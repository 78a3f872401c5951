using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaRex {
    class Options {
        public string Dir;
        public string Manifest;
        public List<string> Mirrors = new List<string>();
        public bool Headless;
        public bool Full;
        public bool NoSelfUpdate;
        public bool Updated;
        public string[] Raw;

        public static Options Parse(string[] args) {
            var o = new Options { Raw = args };
            for (int i = 0; i < args.Length; i++) {
                // Flags match in any case, but their values keep their own. A value flag in last
                // position is ignored and unknown arguments are skipped. A repeated --dir or
                // --manifest keeps the last value, and every --mirror adds one.
                string a = args[i].ToLowerInvariant();
                if (a == "--dir" && i + 1 < args.Length) o.Dir = args[++i];
                else if (a == "--manifest" && i + 1 < args.Length) o.Manifest = args[++i];
                else if (a == "--mirror" && i + 1 < args.Length) o.Mirrors.Add(args[++i]);
                else if (a == "--headless") o.Headless = true;
                else if (a == "--full") o.Full = true;
                else if (a == "--no-self-update") o.NoSelfUpdate = true;
                else if (a == "--updated") o.Updated = true;
            }
            return o;
        }

        /// <summary>Аргументы для перезапуска после обновления лаунчера: без --updated.</summary>
        public string RestartArgs() {
            // Arguments with a space are quoted again, so a folder like My Client survives the
            // restart as one argument. Trailing backslashes are doubled, so a folder like
            // "My Client\" does not escape its closing quote.
            return string.Join(" ", Raw
                .Where(a => !a.Equals("--updated", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Contains(" ") ? "\"" + a + new string('\\', a.Length - a.TrimEnd('\\').Length) + "\"" : a));
        }
    }
}
