/*
 * Keeps string settings in a key=value text file under the user's local application data folder,
 * loaded lazily on first access and rewritten whole on each Set. Read and write failures are
 * swallowed: a missing or unreadable file acts as empty, and a failed save keeps the value only in
 * memory for this run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FensaRex {
    /// <summary>Запомненная папка с клиентом — рядом в %LocalAppData%\FensaRex.</summary>
    static class Settings {
        static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FensaRex", "settings.txt");

        static Dictionary<string, string> values;

        static Dictionary<string, string> Values {
            get {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                try {
                    foreach (string line in File.ReadAllLines(SettingsFile)) {
                        int i = line.IndexOf('=');
                        // Splits at the first '=', so values may contain '='; lines without one,
                        // or starting with it, are skipped, and a later duplicate key wins.
                        if (i > 0) values[line.Substring(0, i)] = line.Substring(i + 1);
                    }
                } catch (Exception) {}
                return values;
            }
        }

        public static string Get(string key) {
            string v;
            return Values.TryGetValue(key, out v) ? v : null;
        }

        public static void Set(string key, string value) {
            Values[key] = value;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                File.WriteAllLines(SettingsFile, Values.Select(kv => kv.Key + "=" + kv.Value));
            } catch (Exception) {}
        }
    }
}
