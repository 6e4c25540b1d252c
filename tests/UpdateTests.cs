/*
 * Runs MainForm's startup settings load and its update button end to end, against a TestServer
 * that publishes a version.xml manifest and two files. Open points the form's baseUrl at the
 * server before the form is shown, so the startup work fetches from it. The manifest places both
 * targets under updtest in the program's output folder. Dispose removes that folder along with the
 * backup and log folders the update creates, so each test starts fresh.
 */
using System;
using System.IO;
using System.Text;
using AutoUpdateApp;
using Xunit;

namespace AutoUpdate.Tests
{
    /// <summary>The settings load and "Cập nhật game" as the window runs them, against a local server.</summary>
    public class UpdateTests : IDisposable
    {
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Notes = Path.Combine(Root, "updtest", "notes.txt");
        private readonly TestServer server = new TestServer();

        public UpdateTests()
        {
            // Target paths mix a backslash and a slash, and both should resolve under the root;
            // links are relative to the server URL.
            server.Files["version.xml"] = Encoding.UTF8.GetBytes("<Update><Settings><HomeUrl>http://home.test/</HomeUrl><GameExe>client.exe</GameExe></Settings><Items>"
                + "<Item><Path>updtest\\data\\maps.pak</Path><Link>data/maps.pak</Link></Item>"
                + "<Item><Path>updtest/notes.txt</Path><Link>notes.txt</Link></Item></Items></Update>");
            // The pak body starts with PACK, so it passes the structure check.
            server.Files["data/maps.pak"] = Encoding.ASCII.GetBytes("PACK new maps");
            server.Files["notes.txt"] = Encoding.ASCII.GetBytes("new notes");
            Directory.CreateDirectory(Path.GetDirectoryName(Notes));
            File.WriteAllText(Notes, "old notes");
        }

        public void Dispose()
        {
            server.Dispose();
            foreach (var dir in new[] { "updtest", "_update_backups", "_update_logs" })
                if (Directory.Exists(Path.Combine(Root, dir))) Directory.Delete(Path.Combine(Root, dir), true);
        }

        private MainForm Open()
        {
            return Launcher.Open(form => Launcher.Set(form, "baseUrl", server.Url));
        }

        [Fact]
        public void StartReadsSettingsFromTheManifestOrKeepsDefaults()
        {
            using (var form = Open())
            {
                Launcher.PumpUntil(() => form.Controls["log"].Text.Contains("Đã kết nối máy chủ thành công."));
                Assert.Equal("client.exe", Launcher.Get<string>(form, "gameExe"));
                Assert.Equal("http://home.test/", Launcher.Get<string>(form, "homeUrl"));
            }
            // HomeUrl is not an absolute URL and GameExe leads out of the root, so the form is
            // expected to keep its defaults.
            server.Files["version.xml"] = Encoding.UTF8.GetBytes("<Update><Settings><HomeUrl>notes.txt</HomeUrl><GameExe>../client.exe</GameExe></Settings></Update>");
            using (var form = Open())
            {
                Launcher.PumpUntil(() => form.Controls["log"].Text.Contains("Đã kết nối máy chủ thành công."));
                Assert.Equal("game.exe", Launcher.Get<string>(form, "gameExe"));
                Assert.Equal("https://home.example", Launcher.Get<string>(form, "homeUrl"));
            }
            // With the server closed, the form reports that it falls back to its default settings.
            server.Dispose();
            using (var form = Open())
            {
                Launcher.PumpUntil(() => form.Controls["log"].Text.Contains("Sử dụng cấu hình mặc định."));
                Assert.Equal("game.exe", Launcher.Get<string>(form, "gameExe"));
            }
        }

        [Fact]
        public void UpdateButtonReplacesFilesAndKeepsBackups()
        {
            using (var form = Open())
            {
                Launcher.Click(form, "update");
                // Waits for both the final status and a full bar, since the percent label only
                // changes when the bar repaints.
                Launcher.PumpUntil(() => form.Controls["status"].Text == "Cập nhật hoàn tất" && form.Controls["percent"].Text == "100%");
                Assert.Equal("PACK new maps", File.ReadAllText(Path.Combine(Root, "updtest", "data", "maps.pak")));
                Assert.Equal("new notes", File.ReadAllText(Notes));
                // Exactly one backup of notes.txt exists somewhere under the backups folder, and
                // it holds the old text.
                var backups = Directory.GetFiles(Path.Combine(Root, "_update_backups"), "notes.txt", SearchOption.AllDirectories);
                Assert.Equal("old notes", File.ReadAllText(Assert.Single(backups)));
                string log = form.Controls["log"].Text;
                Assert.Contains("Đang tải: updtest\\data\\maps.pak", log);
                // The log names the folder of the run's journal.
                Assert.Contains("Nhật ký: " + Path.Combine(Root, "_update_logs"), log);
                Assert.Equal("Cập nhật game", form.Controls["update"].Text);
                Assert.True(form.Controls["launch"].Enabled);
            }
        }

        [Fact]
        public void MissingFileFailsTheUpdateAndKeepsTheOldFile()
        {
            // Without notes.txt the server answers 404; the update fails, the button offers a
            // retry, launch stays disabled and the old file is kept.
            server.Files.Remove("notes.txt");
            using (var form = Open())
            {
                Launcher.Click(form, "update");
                Launcher.PumpUntil(() => form.Controls["status"].Text == "Cập nhật thất bại");
                Assert.Equal("Thử lại", form.Controls["update"].Text);
                Assert.False(form.Controls["launch"].Enabled);
                Assert.Equal("old notes", File.ReadAllText(Notes));
                Assert.Contains("Mạng gián đoạn: ", form.Controls["log"].Text);
            }
        }
    }
}
