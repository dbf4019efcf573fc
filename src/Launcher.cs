/*
 * Installs a signed game release into a versioned folder beneath a root directory.
 * SignedRelease.Parse checks the RSA signature and every path and size limit before any file is
 * touched. Transport fetches the signed manifest and content-addressed file blobs over HTTPS from
 * one fixed location. Installer compares the new release with the one recorded in active.json,
 * then fills releases/<id> by reusing verified files or downloading them through a partial/<id>
 * staging cache. It writes active.json only after every file has been verified. All disk paths are
 * built through Trust.Under, which keeps them inside the root and refuses reparse points.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace A3TOW
{
    internal static class Trust
    {
        internal const string BaseUrl = "https://downloads.example/assets/launcher/";
        internal const string PublicKey = "<RSAKeyValue><Modulus>6bB2lXrz7sv0oqxGfxVEjTLeBHexfLE0xK9IOSiydGZXDuEAYGKPcrblrafVwQAB0JYqFrzrtpCPIwEOakWvxSBEFw0tQHJX28RywvatVeqIjZQPCKFO3czdV0e6HY97uK8b2f2bMuQgtw73Z4vLJ6pVbx2qLZAEtzJP9CLu3eWwWSv9eJwxdSQl86dTFembXTH6tRvzG5Q/g9XcSzxS+9S+W/nR/KNcoQkmhdLc1bFko5iP6I+1MBqmJKQNE2N0cYabuBUk//11zLPo5y5q1iJeGfLztmxVgueat6xu4g44CCMyJ4fX7WRvgIZk96ZdwZZMPVo5YIANITOxxOnxZVwG3qmrlneWhlwmUkUz3MtqCXlB1FfOgiT87cGOmF2hqsz+MNKNBuCgoT44EWDxMxfn2VCC8B93oKAAVr5h3ZibmC8lTUDNYWEu+shJDDufSeTgN2Ew3PSNkU5A1F79PadKtdh/3gAjA9wW4pD6Y3yCGt+cwY80NCMINoCyFkUR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// The 24,000,000-character limit matches the raw manifest caps in Parse and FetchManifest,
        /// so a manifest that passes those caps is not rejected by the serializer.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 24000000, RecursionLimit = 12 };
        internal static void Require(bool v, string error) { if (!v) throw new InvalidDataException(error); }
        /// <summary>
        /// Produces 64 lowercase hex characters, the same form that Parse requires for
        /// FileSpec.sha256, so results can be compared with plain string equality.
        /// </summary>
        internal static string Hash(string file) { using (SHA256 s = SHA256.Create()) using (FileStream f = File.OpenRead(file)) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
        internal static string Hash(byte[] data) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// The 3072-bit size corresponds to the 384-byte signature length that Parse requires. With
        /// PersistKeyInCsp false, the imported public key is not kept in a key container after
        /// disposal.
        /// </summary>
        internal static RSACryptoServiceProvider Rsa(string xml) { RSACryptoServiceProvider r = new RSACryptoServiceProvider(3072, new CspParameters(24)); r.PersistKeyInCsp = false; r.FromXmlString(xml); return r; }
        internal static string SafeRelative(string p) {
            // Only forward slashes are accepted as separators, so a manifest path has one spelling
            // and can be checked segment by segment below.
            Require(!string.IsNullOrWhiteSpace(p) && p.Length <= 220 && !Path.IsPathRooted(p) && p.IndexOf('\\') < 0, "Unsafe release path.");
            foreach (string s in p.Split('/')) {
                // Trailing dots and spaces are refused because Windows strips them, which would
                // let two different manifest names map to the same file.
                Require(s.Length > 0 && s.Length <= 100 && s != "." && s != ".." && !s.EndsWith(".") && !s.EndsWith(" ") && s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0, "Unsafe release path segment.");
                // Matches a device name alone or followed by an extension, for example "nul" or
                // "COM1.txt", because both refer to the device rather than to a file.
                Require(!Regex.IsMatch(s, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "Reserved Windows file name.");
                Require(!s.Equals(".git", StringComparison.OrdinalIgnoreCase), "Unexpected repository directory.");
            } return p;
        }
        internal static string SafeVersion(string p) { Require(p != null && Regex.IsMatch(p, "^[A-Za-z0-9][A-Za-z0-9_-]{0,47}$") && !Regex.IsMatch(p, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$", RegexOptions.IgnoreCase), "Invalid release ID."); return p; }
        /// <summary>
        /// Walks from the full path up to the drive root, for example releases\r1 then releases
        /// then the install root then upward. Each component that exists must not be a reparse
        /// point. The loop ends when GetDirectoryName returns null or returns the same path.
        /// </summary>
        internal static void NoLinks(string p) { string full = Path.GetFullPath(p); for (string x = full; !string.IsNullOrEmpty(x); x = Path.GetDirectoryName(x)) { if (File.Exists(x) || Directory.Exists(x)) Require((File.GetAttributes(x) & FileAttributes.ReparsePoint) == 0, "Linked install directories are not supported."); string parent = Path.GetDirectoryName(x); if (string.Equals(parent, x, StringComparison.OrdinalIgnoreCase)) break; } }
        /// <summary>
        /// Appending the separator to the root before the prefix test stops a root of C:\G from
        /// accepting C:\Gx\file. Resolving with GetFullPath first means any normalised path that
        /// leaves the root fails the test.
        /// </summary>
        internal static string Under(string root, string rel) { SafeRelative(rel); string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; string c = Path.GetFullPath(Path.Combine(r, rel.Replace('/', Path.DirectorySeparatorChar))); Require(c.StartsWith(r, StringComparison.OrdinalIgnoreCase), "Release path escaped install root."); NoLinks(c); return c; }
        /// <summary>
        /// The size is checked before hashing, so a file with the wrong length is rejected without
        /// being read in full.
        /// </summary>
        internal static bool Matches(string p, FileSpec f) { return File.Exists(p) && new FileInfo(p).Length == f.size && Hash(p) == f.sha256; }
        /// <summary>
        /// Writes to a uniquely named sibling file and then replaces or moves it into place, so
        /// readers of the path see either the old text or the new text. The finally block removes
        /// the temporary file if either step threw.
        /// </summary>
        internal static void AtomicText(string path, string text) { NoLinks(path); string tmp = path + ".tmp-" + Guid.NewGuid().ToString("N"); File.WriteAllText(tmp, text, new UTF8Encoding(false)); try { if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); } finally { if (File.Exists(tmp)) File.Delete(tmp); } }
    }
    public sealed class FileSpec { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }
    public sealed class Manifest { public int schema { get; set; } public bool available { get; set; } public long serial { get; set; } public string release { get; set; } public string entry { get; set; } public string message { get; set; } public System.Collections.Generic.List<FileSpec> files { get; set; } }
    public sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
    internal sealed class SignedRelease {
        internal Manifest Data; internal string Raw;
        /// <summary>
        /// The signature is verified over the decoded payload bytes before any manifest JSON is
        /// parsed. The raw envelope text is kept so Installer can compare releases byte for byte
        /// and store it unchanged in active.json.
        /// </summary>
        internal static SignedRelease Parse(string raw, string key) {
            Trust.Require(raw != null && raw.Length <= 24000000, "Manifest exceeds limit.");
            Envelope e = Trust.Json.Deserialize<Envelope>(raw); Trust.Require(e != null && e.payload != null && e.signature != null, "Invalid signed manifest.");
            // Invalid base64 throws FormatException here rather than InvalidDataException.
            byte[] payload = Convert.FromBase64String(e.payload), sig = Convert.FromBase64String(e.signature);
            Trust.Require(payload.Length <= 16000000 && sig.Length == 384, "Invalid signature format.");
            using (RSACryptoServiceProvider rsa = Trust.Rsa(key)) Trust.Require(rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig), "Release signature is invalid.");
            // The UTF-8 decoder is built to throw on invalid byte sequences instead of silently
            // replacing them.
            Manifest m = Trust.Json.Deserialize<Manifest>(new UTF8Encoding(false, true).GetString(payload));
            Trust.Require(m != null && m.schema == 1 && m.serial >= 0, "Unsupported release format.");
            // An unavailable release is accepted with only the schema and serial checks, so the
            // release ID, entry and file checks below never apply to it.
            if (!m.available) { Trust.Require(m.files == null || m.files.Count == 0, "Unavailable release has files."); return new SignedRelease { Data = m, Raw = raw }; }
            Trust.SafeVersion(m.release); Trust.SafeRelative(m.entry);
            Trust.Require(m.serial > 0 && m.entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && m.files != null && m.files.Count > 0 && m.files.Count <= 30000, "Incomplete release.");
            var paths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            // Each file is capped at 34,359,738,368 bytes (32 GiB) and the release at
            // 107,374,182,400 bytes (100 GiB). The checked addition throws OverflowException
            // before the running total could wrap. Path duplicates are detected
            // case-insensitively, matching the Windows file system.
            foreach (FileSpec f in m.files) { Trust.Require(f != null, "Invalid file record."); Trust.SafeRelative(f.path); Trust.Require(paths.Add(f.path) && f.size >= 0 && f.size <= 34359738368L && f.sha256 != null && Regex.IsMatch(f.sha256, "^[a-f0-9]{64}$"), "Invalid or duplicate release file."); total = checked(total + f.size); Trust.Require(total <= 107374182400L, "Release exceeds size limit."); }
            // For every path, each directory prefix must not also be a file. For example,
            // "data/a.pbo" checks "data", so a release cannot list both "data" and "data/a.pbo".
            foreach (string path in paths) { int i = path.IndexOf('/'); while (i >= 0) { Trust.Require(!paths.Contains(path.Substring(0, i)), "File/directory path collision."); i = path.IndexOf('/', i + 1); } }
            Trust.Require(paths.Contains(m.entry), "Signed launch entry is missing.");
            return new SignedRelease { Data = m, Raw = raw };
        }
    }
    internal static class Transport {
        static System.Net.HttpWebResponse Request(string relative) {
            // The built URI is checked for scheme, host and path prefix, so a relative part that
            // changes any of them is refused before a request is made.
            Uri u = new Uri(Trust.BaseUrl + relative); Trust.Require(u.Scheme == "https" && u.Host == "downloads.example" && u.AbsolutePath.StartsWith("/assets/launcher/", StringComparison.Ordinal), "Unapproved download URL.");
            // This sets the protocol for the whole process, not only for this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // With redirects disabled, a 3xx reply comes back as a response rather than being
            // followed, and the status test below then rejects it.
            System.Net.HttpWebRequest r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(u); r.AllowAutoRedirect = false; r.Timeout = 20000; r.ReadWriteTimeout = 30000; r.AutomaticDecompression = System.Net.DecompressionMethods.None; r.UserAgent = "A3-TOW-Launcher/1.0"; r.Proxy = System.Net.WebRequest.DefaultWebProxy;
            System.Net.HttpWebResponse res = (System.Net.HttpWebResponse)r.GetResponse(); if (res.StatusCode != System.Net.HttpStatusCode.OK) { res.Dispose(); throw new IOException("Release server returned an unexpected response."); } return res;
        }
        /// <summary>
        /// The manifest is read in 32 KB chunks, and the 24,000,000-byte cap is checked before each
        /// write, so an oversized reply stops downloading early.
        /// </summary>
        internal static string FetchManifest() { using (System.Net.HttpWebResponse res = Request("release.json")) using (Stream s = res.GetResponseStream()) using (MemoryStream m = new MemoryStream()) { byte[] b = new byte[32768]; int n; while ((n = s.Read(b, 0, b.Length)) > 0) { Trust.Require(m.Length + n <= 24000000, "Manifest exceeds download limit."); m.Write(b, 0, n); } return new UTF8Encoding(false, true).GetString(m.ToArray()); } }
        internal static void FetchFile(FileSpec spec, string temp, Action<long> progress, Func<bool> canceled) {
            // ContentLength is -1 when the server sends none, so the size is then enforced only by
            // the running total. CreateNew makes the call fail rather than overwrite an existing
            // temporary file. Progress receives the cumulative byte count, and Flush(true) pushes
            // the data to disk before the caller hashes it.
            using (System.Net.HttpWebResponse res = Request("files/" + spec.sha256 + ".bin")) { if (res.ContentLength >= 0) Trust.Require(res.ContentLength == spec.size, "Unexpected file size from server."); using (Stream s = res.GetResponseStream()) using (FileStream f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { byte[] b = new byte[131072]; long total = 0; int n; while ((n = s.Read(b, 0, b.Length)) > 0) { if (canceled()) throw new OperationCanceledException(); total = checked(total + n); Trust.Require(total <= spec.size, "Download exceeds signed size."); f.Write(b, 0, n); progress(total); } Trust.Require(total == spec.size, "Incomplete file download."); f.Flush(true); } }
        }
    }
    internal sealed class Installer {
        /// <summary>
        /// The root is checked for links both before and after it is created, so a link that
        /// appears while it is being created is still refused.
        /// </summary>
        internal string Root, Key; internal Installer(string root, string key) { Root = Path.GetFullPath(root); Key = key; Trust.NoLinks(Root); Directory.CreateDirectory(Root); Trust.NoLinks(Root); }
        string Releases { get { return Trust.Under(Root, "releases"); } }
        string State { get { return Trust.Under(Root, "active.json"); } }
        /// <summary>
        /// The stored record is re-verified with the signing key each time it is read, so an edited
        /// active.json throws instead of steering later installs.
        /// </summary>
        internal SignedRelease Active() { if (!File.Exists(State)) return null; SignedRelease r = SignedRelease.Parse(File.ReadAllText(State), Key); Trust.Require(r.Data.available, "Invalid installed release record."); return r; }
        internal string Folder(Manifest m) { return Trust.Under(Releases, Trust.SafeVersion(m.release)); }
        internal string Entry(Manifest m) { return Trust.Under(Folder(m), m.entry); }
        internal void Install(SignedRelease release, Fetch fetch, Action<string,int> report, Func<bool> canceled) {
            Manifest m = release.Data; Trust.Require(m.available, "Game release is not available yet.");
            // Worked case with the current release at serial 5 and ID "r5": serial 4 is refused;
            // serial 5 must be the same raw text; serial 6 must use an ID other than "r5", so it
            // lands in a new folder.
            SignedRelease current = Active(); if (current != null) { Trust.Require(m.serial >= current.Data.serial, "Older release refused."); if (m.serial == current.Data.serial) Trust.Require(release.Raw == current.Raw, "Release ID reused with different signed content."); else Trust.Require(m.release != current.Data.release, "Release ID must change for updates."); }
            // Staging lives under partial/<id> rather than inside the release folder, so cached
            // blobs never appear among the release files checked below.
            Directory.CreateDirectory(Releases); string final = Folder(m); string staging = Trust.Under(Root, "partial/" + Trust.SafeVersion(m.release));
            Directory.CreateDirectory(staging); Directory.CreateDirectory(final); long total = 0, done = 0; foreach (FileSpec f in m.files) total = checked(total + f.size);
            int downloaded = 0, reused = 0;
            foreach (FileSpec f in m.files) {
                if (canceled()) throw new OperationCanceledException(); string dst = Trust.Under(final, f.path); Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // Percentages are byte-weighted: with 300 of 1,200 bytes done this reports 25.
                // Math.Max avoids division by zero when every file size is zero.
                int pct = (int)(done * 100 / Math.Max(total, 1)); report("Checking " + f.path, pct);
                if (!Trust.Matches(dst, f)) {
                    // The cache is named by hash, so a blob verified during an earlier interrupted
                    // run is reused without downloading it again.
                    string old=current==null?null:Trust.Under(Folder(current.Data),f.path); string cache=Trust.Under(staging, f.sha256 + ".bin");
                    if(Trust.Matches(cache,f)) reused++; else {
                        string tmp = Trust.Under(staging, Guid.NewGuid().ToString("N") + ".part");
                        try {
                            // A matching file in the previous release folder is copied instead of
                            // downloaded. The progress callback adds the bytes fetched so far to
                            // the bytes already done.
                            if(old!=null&&Trust.Matches(old,f)){File.Copy(old,tmp,false);reused++;} else {fetch(f,tmp,n=>report("Downloading "+f.path,(int)((done+n)*100/Math.Max(total,1))),canceled);downloaded++;}
                            Trust.Require(Trust.Matches(tmp,f),"Downloaded file failed SHA-256 verification: "+f.path);
                            if(File.Exists(cache))File.Replace(tmp,cache,null);else File.Move(tmp,cache);
                        } finally {if(File.Exists(tmp))File.Delete(tmp);}
                    }
                    if(canceled())throw new OperationCanceledException();
                    // Installing goes through a fresh verified copy, so the cache blob stays
                    // intact until the destination has been written.
                    string instTemp=Trust.Under(staging,Guid.NewGuid().ToString("N")+".install");
                    try{File.Copy(cache,instTemp,false);Trust.Require(Trust.Matches(instTemp,f),"Staged file integrity failure.");
                        if(File.Exists(dst))File.Replace(instTemp,dst,null);else File.Move(instTemp,dst);
                    }finally{if(File.Exists(instTemp))File.Delete(instTemp);}
                    if(File.Exists(cache))File.Delete(cache);
                } else reused++;
                done += f.size; report("Verified " + f.path, (int)(done * 100 / Math.Max(total, 1)));
            }
            if (canceled()) throw new OperationCanceledException();
            var expected = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (FileSpec f in m.files) expected.Add(f.path);
            var stack = new System.Collections.Generic.Stack<string>(); stack.Push(final);
            // Every directory and file is rechecked for links. Files not named in the manifest
            // fail only when there is no active release or the active release has a different ID;
            // reinstalling the same ID tolerates them.
            while (stack.Count > 0) { string d=stack.Pop(); Trust.NoLinks(d); foreach(string sub in Directory.GetDirectories(d)){Trust.NoLinks(sub);stack.Push(sub);} foreach(string file in Directory.GetFiles(d)){Trust.NoLinks(file); string rel=file.Substring(final.TrimEnd(Path.DirectorySeparatorChar).Length+1).Replace('\\','/'); if(current==null||current.Data.release!=m.release)Trust.Require(expected.Contains(rel),"Unexpected file in new release.");} }
            // The active record is written last, so a cancelled or failed install leaves the
            // previous release recorded as active.
            Trust.AtomicText(State, release.Raw); report("Ready - " + downloaded + " downloaded, " + reused + " reused / verified", 100);
        }
    }
}
