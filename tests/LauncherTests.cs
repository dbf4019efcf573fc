/*
 * Runs the launcher's jobs through its own classes as Window joins them: Transport fetches from
 * the stand-in release server (stubs/serve sets RELEASE_FOLDER to the folder it serves),
 * SignedRelease.Parse checks, and Installer installs. Releases are signed with a key pair made at
 * run time, whose public XML goes through the key parameters that the code already has.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace A3TOW
{
    /// <summary>
    /// Each test gets a fresh instance of this class, so every test installs into its own temporary
    /// root and Dispose removes that folder afterwards; the served release folder, by contrast, is
    /// shared by all tests.
    /// </summary>
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// One 3072-bit key pair is made per test run and shared by all tests; with PersistKeyInCsp
        /// off, the key stays in memory and is not saved to a key container.
        /// </summary>
        static readonly RSACryptoServiceProvider Signer = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false };
        /// <summary>
        /// Passing false exports only the public parameters, which is all that SignedRelease.Parse
        /// and Installer are given to verify signatures.
        /// </summary>
        static readonly string Key = Signer.ToXmlString(false);
        static readonly string Served = Environment.GetEnvironmentVariable("RELEASE_FOLDER");
        /// <summary>
        /// A new GUID per instance keeps the installs of separate tests apart.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        string Active { get { return Path.Combine(root, "active.json"); } }

        /// <summary>Builds a release of "path=content" files and puts their blobs on the server.</summary>
        static Manifest Release(long serial, string id, params string[] files)
        {
            // The entry is always "Game.exe", so a release is only complete when one of its files
            // has that path.
            var m = new Manifest { schema = 1, available = true, serial = serial, release = id, entry = "Game.exe", files = new List<FileSpec>() };
            Directory.CreateDirectory(Path.Combine(Served, "files"));
            foreach (string file in files)
            {
                // The text is split at the first '=', so "data/a.pbo=alpha" gives path
                // "data/a.pbo" and the 5 UTF-8 bytes of "alpha"; any later '=' stays part of the
                // content.
                byte[] content = Encoding.UTF8.GetBytes(file.Substring(file.IndexOf('=') + 1));
                var spec = new FileSpec { path = file.Substring(0, file.IndexOf('=')), size = content.Length, sha256 = Trust.Hash(content) };
                // Blobs are stored under their hash, so files with identical content in different
                // releases share one blob on the server.
                File.WriteAllBytes(Path.Combine(Served, "files", spec.sha256 + ".bin"), content);
                m.files.Add(spec);
            }
            return m;
        }

        /// <summary>
        /// The default of 384 bytes is the exact size of a signature from a 3072-bit key;
        /// Array.Resize pads with zeros or cuts the signature off, so passing 256 gives a signature
        /// of the wrong length.
        /// </summary>
        static string Sign(Manifest m, int signatureBytes = 384)
        {
            // The signature covers these exact serialized bytes, which travel base64-encoded in
            // the envelope next to it.
            byte[] payload = Encoding.UTF8.GetBytes(Trust.Json.Serialize(m));
            byte[] signature = Signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Array.Resize(ref signature, signatureBytes);
            return Trust.Json.Serialize(new Envelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
        }

        /// <summary>Publishes the release and checks it as Run does, against the test key.</summary>
        static SignedRelease Check(Manifest m)
        {
            // Every call overwrites release.json, so only the most recently checked release is
            // served.
            File.WriteAllText(Path.Combine(Served, "release.json"), Sign(m));
            return SignedRelease.Parse(Transport.FetchManifest(), Key);
        }

        /// <summary>Installs as Run does and returns the last report.</summary>
        static string Install(Installer installer, SignedRelease release, Func<bool> canceled = null)
        {
            string last = null;
            // Only the last progress report is kept, formatted as "text @percent"; when no cancel
            // check is given, the install is never canceled.
            installer.Install(release, Transport.FetchFile, delegate (string text, int percent) { last = text + " @" + percent; }, canceled ?? delegate { return false; });
            return last;
        }

        /// <summary>
        /// Checks both the exception type and its exact message.
        /// </summary>
        static void Refused(string message, Action action) { Assert.Equal(message, Assert.Throws<InvalidDataException>(action).Message); }

        [Fact]
        public void ReleaseCheckRefusesOtherKeysAndKeepsTheUnpublishedMessage()
        {
            File.WriteAllText(Path.Combine(Served, "release.json"), Sign(new Manifest { schema = 1, available = false, serial = 3, message = "Season two opens soon." }));
            string raw = Transport.FetchManifest();
            // Trust.PublicKey is not the test key, so the same correctly signed text must be
            // rejected.
            Refused("Release signature is invalid.", delegate { SignedRelease.Parse(raw, Trust.PublicKey); });
            // This manifest has no files, release ID or entry and still parses, keeping its
            // message.
            SignedRelease unpublished = SignedRelease.Parse(raw, Key);
            Assert.False(unpublished.Data.available);
            Assert.Equal("Season two opens soon.", unpublished.Data.message);
        }

        [Fact]
        public void InstallUpdateAndRepair()
        {
            var installer = new Installer(root, Key);
            SignedRelease first = Check(Release(1, "r1", "Game.exe=game one", "data/a.pbo=alpha", "data/sub/b.pbo=beta"));
            // All three files are new, so all three are downloaded.
            Assert.Equal("Ready - 3 downloaded, 0 reused / verified @100", Install(installer, first));
            Assert.Equal(first.Raw, File.ReadAllText(Active));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(root, "releases", "r1", "data", "sub", "b.pbo")));

            SignedRelease update = Check(Release(2, "r2", "Game.exe=game two", "data/a.pbo=alpha", "data/sub/b.pbo=beta"));
            // Only Game.exe changed, so one file is downloaded and the two unchanged files are
            // reused.
            Assert.Equal("Ready - 1 downloaded, 2 reused / verified @100", Install(installer, update));
            Assert.Equal("game two", File.ReadAllText(installer.Entry(update.Data)));

            string altered = Path.Combine(root, "releases", "r2", "data", "a.pbo");
            // "alphA" has the same length as "alpha", so only the hash reveals the change.
            File.WriteAllText(altered, "alphA");
            // Reinstalling the same release repairs it: a.pbo is downloaded again and the other
            // two files count as reused.
            Assert.Equal("Ready - 1 downloaded, 2 reused / verified @100", Install(installer, update));
            Assert.Equal("alpha", File.ReadAllText(altered));
            Assert.Equal(update.Raw, File.ReadAllText(Active));
        }

        [Fact]
        public void CancelEndsThePassAndKeepsThePreviousRelease()
        {
            var installer = new Installer(root, Key);
            SignedRelease first = Check(Release(1, "r1", "Game.exe=game one"));
            Install(installer, first);
            SignedRelease update = Check(Release(2, "r2", "Game.exe=game two", "data/a.pbo=alpha"));
            int checks = 0;
            // The cancel check answers true from its third call on, so the update stops partway.
            Assert.Throws<OperationCanceledException>(delegate { Install(installer, update, delegate { return ++checks > 2; }); });
            Assert.Equal(first.Raw, File.ReadAllText(Active));
        }

        [Fact]
        public void PlayVerifiesTheEntryBeforeLaunch()
        {
            var installer = new Installer(root, Key);
            // The entry is listed second, so it is looked up by path below rather than by index.
            SignedRelease release = Check(Release(1, "r1", "data/a.pbo=alpha", "Game.exe=game one"));
            Install(installer, release);
            string target = installer.Entry(release.Data);
            FileSpec entry = release.Data.files.Find(delegate (FileSpec f) { return f.path == release.Data.entry; });
            Assert.True(Trust.Matches(target, entry));
            // "game 0ne" keeps the size of "game one", so only the hash comparison can tell them
            // apart.
            File.WriteAllText(target, "game 0ne");
            Assert.False(Trust.Matches(target, entry));
        }

        [Fact]
        public void InstallRefusesReleasesThatBreakTheRules()
        {
            var installer = new Installer(root, Key);
            SignedRelease current = Check(Release(5, "r5", "Game.exe=game five"));
            Install(installer, current);
            // The serial 4 is lower than the installed serial 5.
            Refused("Older release refused.", delegate { Install(installer, Check(Release(4, "r4", "Game.exe=game four"))); });
            // Same ID and serial as the installed release, but the file content differs.
            Refused("Release ID reused with different signed content.", delegate { Install(installer, Check(Release(5, "r5", "Game.exe=game 5"))); });
            // A higher serial that keeps the old ID.
            Refused("Release ID must change for updates.", delegate { Install(installer, Check(Release(6, "r5", "Game.exe=game six"))); });

            SignedRelease tampered = Check(Release(6, "r6", "Game.exe=game five", "data/a.pbo=alpha"));
            // Replaces the served blob of data/a.pbo while the signed hash stays the same, so the
            // download no longer matches it.
            File.WriteAllText(Path.Combine(Served, "files", tampered.Data.files[1].sha256 + ".bin"), "alphA");
            Refused("Downloaded file failed SHA-256 verification: data/a.pbo", delegate { Install(installer, tampered); });
            // A failed install leaves active.json pointing at the previous release.
            Assert.Equal(current.Raw, File.ReadAllText(Active));

            // Changing one character of the stored base64 payload breaks its signature, so reading
            // the active release must fail.
            File.WriteAllText(Active, current.Raw.Replace("\"payload\":\"ey", "\"payload\":\"fy"));
            Refused("Release signature is invalid.", delegate { installer.Active(); });
        }

        [Fact]
        public void ParseRefusesUnsafeReleases()
        {
            // Each change breaks a different rule for paths, the entry, availability or hash
            // format; all are expected to fail in Parse.
            var unsafeReleases = new List<Action<Manifest>>
            {
                m => m.files[1].path = "../a.pbo",
                m => m.files[1].path = "data\\a.pbo",
                m => m.files[1].path = "/data/a.pbo",
                m => m.files[1].path = "data/nul.txt",
                m => m.files[1].path = "data/a.",
                m => m.files[1].path = "data/a ",
                m => m.files[1].path = ".git/config",
                m => m.files.Add(new FileSpec { path = "DATA/A.PBO", size = 5, sha256 = m.files[1].sha256 }),
                m => m.files.Add(new FileSpec { path = "data", size = 5, sha256 = m.files[1].sha256 }),
                m => m.entry = "Other.exe",
                m => m.entry = "data/a.pbo",
                m => { m.available = false; m.entry = null; m.release = null; },
                m => m.files[1].sha256 = m.files[1].sha256.ToUpperInvariant(),
            };
            foreach (Action<Manifest> change in unsafeReleases)
            {
                // A fresh manifest is built for each change, because the changes modify it in
                // place.
                Manifest m = Release(1, "r1", "Game.exe=game one", "data/a.pbo=alpha");
                change(m);
                Assert.Throws<InvalidDataException>(delegate { SignedRelease.Parse(Sign(m), Key); });
            }
            Refused("Invalid signature format.", delegate { SignedRelease.Parse(Sign(Release(1, "r1", "Game.exe=game one"), 256), Key); });
            // A relative path that climbs out of the base folder must be refused.
            Assert.Throws<InvalidDataException>(delegate { Trust.Under(Path.Combine(root, "releases"), "../active.json"); });
        }
    }
}
