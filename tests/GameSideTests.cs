using System;
using System.IO;
using System.Reflection;
using AutoUpdateApp;
using Xunit;

namespace AutoUpdate.Tests
{
    /// <summary>The right-hand column's jobs that run without a modal dialog in the way.</summary>
    public class GameSideTests : IDisposable
    {
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Accounts = Path.Combine(Root, "accounts.txt");
        private static readonly string Config = Path.Combine(Root, "Config.ini");
        private static readonly string Saved = Path.Combine(Root, "accfile_path.dat");

        public void Dispose()
        {
            foreach (var file in new[] { Accounts, Config, Saved }) File.Delete(file);
        }

        [Fact]
        public void AutoLoginNamesAMissingOrEmptyAccountsFile()
        {
            using (var form = Launcher.Open())
            {
                Launcher.Click(form, "autoLogin");
                Assert.Contains("Khong tim thay file accounts.txt. Vui long chon file.", form.Controls["log"].Text);
                File.WriteAllText(Accounts, "# accounts\r\n\r\n// hero|secret\r\nnameonly\r\n|nopass\r\n");
                Launcher.Click(form, "autoLogin");
                Assert.Contains("Khong tim thay tai khoan nao trong file.", form.Controls["log"].Text);
                Assert.True(form.Controls["autoLogin"].Enabled);
            }
        }

        [Fact]
        public void ChosenAccountsFileIsShownAgainAtStart()
        {
            File.WriteAllText(Accounts, "hero|secret\r\n");
            File.WriteAllText(Saved, Accounts);
            using (var form = Launcher.Open()) Assert.Equal(Accounts, form.Controls["accountsPath"].Text);
        }

        [Fact]
        public void KillAllWithNoGameRunningSaysSo()
        {
            using (var form = Launcher.Open())
            {
                Launcher.Call(form, "btnKillGame_Click");
                Assert.Contains("Khong tim thay game.exe dang chay.", form.Controls["log"].Text);
            }
        }

        [Fact]
        public void ResolutionSegmentFollowsConfigIniAtStart()
        {
            File.WriteAllText(Config, "[Client]\r\nWideWindow=0\r\n");
            using (var form = Launcher.Open())
            {
                Assert.True(((InkButton)form.Controls["res800"]).Selected);
                Assert.False(((InkButton)form.Controls["res1024"]).Selected);
            }
        }

        [Fact]
        public void WideWindowIsWrittenOnlyInTheClientSection()
        {
            using (var form = Launcher.Open())
            {
                MethodInfo set = typeof(MainForm).GetMethod("SetWideWindow", BindingFlags.Instance | BindingFlags.NonPublic);
                Assert.False((bool)set.Invoke(form, new object[] { 0 }));
                File.WriteAllText(Config, "[Other]\r\nWideWindow=1\r\n[Client]\r\nWideWindow=1\r\n");
                Assert.True((bool)set.Invoke(form, new object[] { 0 }));
                Assert.Equal(new[] { "[Other]", "WideWindow=1", "[Client]", "WideWindow=0" }, File.ReadAllLines(Config));
                Assert.True(((InkButton)form.Controls["res800"]).Selected);
            }
        }
    }
}
