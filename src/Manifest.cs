/*
 * Reads a signed update manifest: the outer JSON holds a body string and a base64 sig, and the
 * body is parsed only after its UTF-8 bytes pass an RSA SHA-256 PKCS#1 check against the built-in
 * public key. The body then fills a Manifest with a serial, download bases, optional exe, site and
 * news texts, an optional launcher entry, and the lists of files to keep and delete. A missing
 * required key or a value of the wrong type ends in the exception from the dictionary lookup or
 * cast.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace FensaRex {
    class UpdateException: Exception {
        /// <summary>
        /// Set when a write was refused for lack of permission, as with the err.access message.
        /// </summary>
        public bool NeedsAdmin;
        public UpdateException(string msg, Exception inner = null): base(msg, inner) {}
    }

    /// <summary>
    /// Path is relative to the client root, Size is the unpacked length, Hash the lowercase hex
    /// SHA-256 of the unpacked bytes, GzSize the compressed download length, and Once marks a file
    /// that is left alone whenever it already exists.
    /// </summary>
    class FileEntry {
        public string Path;
        public long Size;
        public string Hash;
        public long GzSize;
        public bool Once;
    }

    class Manifest {
        public long Serial;
        public List<string> Base = new List<string>();
        public string Exe = "system/L2.exe";
        public string Site = "https://game-server.example";
        public string News = "";
        public string NewsEn = "";
        public FileEntry Launcher;                       // новый .exe лаунчера, если есть
        public List<FileEntry> Files = new List<FileEntry>();
        public List<string> Delete = new List<string>();

        /// <summary>
        /// Keys are p, s, h, z and the optional once; a non-null path argument replaces p, which is
        /// how the launcher entry gets the name launcher. The hash is lower-cased so it compares
        /// equal to the lowercase hex computed locally, and once counts only when it is a JSON
        /// true.
        /// </summary>
        static FileEntry Entry(Dictionary<string, object> f, string path) {
            object once;
            return new FileEntry {
                Path = path ?? (string)f["p"],
                Size = Convert.ToInt64(f["s"]),
                Hash = ((string)f["h"]).ToLowerInvariant(),
                GzSize = Convert.ToInt64(f["z"]),
                Once = f.TryGetValue("once", out once) && once is bool && (bool)once
            };
        }

        public static Manifest Parse(byte[] raw) {
            // The serializer's default length limit would reject a large file list.
            var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            var env = ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw));
            string body = (string)env["body"];
            // The signature covers the body string itself, so nothing from the body is parsed or
            // used until this check passes.
            if (!Verify(Encoding.UTF8.GetBytes(body), Convert.FromBase64String((string)env["sig"])))
                throw new UpdateException(Strings.T("err.signature"));
            var d = ser.Deserialize<Dictionary<string, object>>(body);
            var m = new Manifest { Serial = Convert.ToInt64(d["serial"]) };
            foreach (string b in (System.Collections.ArrayList)d["base"]) m.Base.Add(b);
            // Downloads pick a base by index modulo Base.Count, so an empty list cannot be used.
            if (m.Base.Count == 0) throw new UpdateException("manifest has no download base");
            object v;
            if (d.TryGetValue("exe", out v) && v != null) m.Exe = (string)v;
            if (d.TryGetValue("site", out v) && v != null) m.Site = (string)v;
            if (d.TryGetValue("news", out v) && v != null) m.News = (string)v;
            if (d.TryGetValue("newsEn", out v) && v != null) m.NewsEn = (string)v;
            if (d.TryGetValue("launcher", out v) && v != null)
                m.Launcher = Entry((Dictionary<string, object>)v, "launcher");
            foreach (Dictionary<string, object> f in (System.Collections.ArrayList)d["files"])
                m.Files.Add(Entry(f, null));
            if (d.TryGetValue("delete", out v) && v != null)
                foreach (string p in (System.Collections.ArrayList)v) m.Delete.Add(p);
            return m;
        }

        /// <summary>
        /// Builds the public key from the base64 modulus and exponent in PublicKey and checks a
        /// SHA-256 PKCS#1 v1.5 signature over the given bytes.
        /// </summary>
        static bool Verify(byte[] data, byte[] sig) {
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters {
                    Modulus = Convert.FromBase64String(PublicKey.Modulus),
                    Exponent = Convert.FromBase64String(PublicKey.Exponent),
                });
                return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
