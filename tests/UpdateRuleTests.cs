/*
 * Tests UpdateFiles.ApplySelected, UpdateFiles.Resolve and ManifestPolicy.ReadItem one file at a
 * time, against a TestServer and a fresh temporary root. Apply publishes a body on the server and
 * applies it with the default transfer policy, collecting the log lines. Old seeds a file with
 * "old" so tests can check what survives. Together the tests pin down retries on truncated bodies,
 * strict size and hash checks with backups, structure checks on exe, dll and pak files,
 * containment of target paths, skipping of current files, and which manifest fields strict mode
 * reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using AutoUpdateApp;
using Xunit;

namespace AutoUpdate.Tests
{
    /// <summary>The rules each file of an update passes through.</summary>
    public class UpdateRuleTests : IDisposable
    {
        private readonly TestServer server = new TestServer();
        private readonly string root = Path.Combine(Path.GetTempPath(), "autoupdate-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects every line ApplySelected logs, through log.Add.
        /// </summary>
        private readonly List<string> log = new List<string>();

        public UpdateRuleTests() { Directory.CreateDirectory(root); }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(root, true);
        }

        private bool Apply(string name, string body, long size, string sha, bool strict)
        {
            server.Files[name] = Encoding.ASCII.GetBytes(body);
            // Backups go under root\backup with the same name; -1 and null are the size and hash
            // that ReadItem yields when it reads none.
            return UpdateFiles.ApplySelected(server.Url + name, Path.Combine(root, name), name, Path.Combine(root, "backup", name), size, sha, null, log.Add, TransferPolicy.Default, strict);
        }

        private string Old(string name)
        {
            File.WriteAllText(Path.Combine(root, name), "old");
            return Path.Combine(root, name);
        }

        private static string Sha(string text)
        {
            // Lowercase hex without dashes, the same form that ReadItem returns.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void ShortBodyIsTriedAgainThenFailsLeavingTheOldFile()
        {
            string file = Old("a.txt");
            server.Short.Add("a.txt");
            // Three requests in all, with two of them logged as network interruptions before the
            // call gives up.
            Assert.Throws<IOException>(() => Apply("a.txt", "new content", -1, null, false));
            Assert.Equal(3, server.Requests);
            Assert.Equal(2, log.Count(line => line.StartsWith("Mạng gián đoạn: ")));
            Assert.Equal("old", File.ReadAllText(file));
            // Only the original file remains: no partial download and no backup folder.
            Assert.Equal(new[] { file }, Directory.GetFiles(root));
        }

        [Fact]
        public void StrictSizeOrShaMismatchIsRefused()
        {
            string file = Old("b.txt");
            // The first call has the right hash but the wrong size (4 against 3 bytes); the second
            // has the right size but the wrong hash.
            Assert.Throws<IOException>(() => Apply("b.txt", "new", 4, Sha("new"), true));
            Assert.Throws<IOException>(() => Apply("b.txt", "new", 3, Sha("other"), true));
            Assert.Equal("old", File.ReadAllText(file));
            // Non-strict mode ignores both values, replaces the file and keeps the old content as
            // the backup.
            Assert.True(Apply("b.txt", "new", 4, Sha("other"), false));
            Assert.Equal("new", File.ReadAllText(file));
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "backup", "b.txt")));
        }

        [Fact]
        public void StructureOfExeDllAndPakIsChecked()
        {
            // An MZ start without a PE header is refused, and a pak must begin with PACK.
            Assert.Throws<IOException>(() => Apply("game.exe", "MZ but no PE header", -1, null, false));
            Assert.Throws<IOException>(() => Apply("maps.pak", "JUNK", -1, null, false));
            Assert.True(Apply("maps2.pak", "PACK", -1, null, false));
            string pe = Path.Combine(root, "lib.dll");
            // The assembly that holds UpdateFiles serves as a valid PE image.
            server.Files["lib.dll"] = File.ReadAllBytes(typeof(UpdateFiles).Assembly.Location);
            Assert.True(UpdateFiles.ApplySelected(server.Url + "lib.dll", pe, "lib.dll", pe + ".bak", -1, null, null, log.Add, TransferPolicy.Default, false));
            // The refused exe leaves nothing behind in root.
            Assert.False(File.Exists(Path.Combine(root, "game.exe")));
        }

        [Fact]
        public void PathsLeadingOutOfRootAreRefused()
        {
            // Both separators resolve to the same path under root.
            Assert.Equal(Path.Combine(root, "data", "a.pak"), UpdateFiles.Resolve(root, "data\\a.pak"));
            Assert.Equal(Path.Combine(root, "data", "a.pak"), UpdateFiles.Resolve(root, "data/a.pak"));
            Assert.Throws<IOException>(() => UpdateFiles.Resolve(root, "..\\evil.txt"));
            Assert.Throws<IOException>(() => UpdateFiles.Resolve(root, "data/../../evil.txt"));
            // An absolute path is refused as well.
            Assert.Throws<IOException>(() => UpdateFiles.Resolve(root, Path.GetFullPath("/evil.txt")));
        }

        [Fact]
        public void CurrentFileIsSkippedOnlyInStrictMode()
        {
            Old("c.txt");
            // In strict mode a file that already matches size and hash returns false without any
            // request; non-strict mode downloads it anyway.
            Assert.False(Apply("c.txt", "new", 3, Sha("old"), true));
            Assert.Equal(0, server.Requests);
            Assert.True(Apply("c.txt", "new", 3, Sha("old"), false));
            Assert.Equal(1, server.Requests);
        }

        [Fact]
        public void ManifestSizeAndShaAreReadOnlyInStrictMode()
        {
            var doc = new XmlDocument();
            // The hash is given in uppercase; strict reading returns it in lowercase.
            doc.LoadXml("<Item><Path>a</Path><Link>a</Link><Size>12</Size><SHA256>" + Sha("x").ToUpperInvariant() + "</SHA256></Item>");
            ManifestMetadata strict = ManifestPolicy.ReadItem(doc.DocumentElement, true);
            Assert.Equal(12, strict.Size);
            Assert.Equal(Sha("x"), strict.SHA256);
            ManifestMetadata legacy = ManifestPolicy.ReadItem(doc.DocumentElement, false);
            Assert.Equal(-1, legacy.Size);
            Assert.Null(legacy.SHA256);
            doc.DocumentElement["Size"].InnerText = "12kB";
            // A size carrying a unit is refused, and so next is a hash of the wrong form.
            Assert.Throws<IOException>(() => ManifestPolicy.ReadItem(doc.DocumentElement, true));
            doc.DocumentElement["Size"].InnerText = "12";
            doc.DocumentElement["SHA256"].InnerText = "abc";
            Assert.Throws<IOException>(() => ManifestPolicy.ReadItem(doc.DocumentElement, true));
        }
    }
}
