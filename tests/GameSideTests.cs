/*
 * Exercises the launcher's game-side buttons with real files, processes and the current user's
 * registry in the program's output folder. The tests cover launching and killing game.exe, the
 * compatibility-layer change, auto-login over accounts.txt, the remembered accounts-file path and
 * the WideWindow setting in Config.ini. Each test opens MainForm through Launcher and checks the
 * lines the handlers write to the log control. Dispose runs after every test and kills any game
 * process, deletes the files the tests create and removes the registry value. Because the tests
 * share these paths, they rely on the assembly's disabled parallelization.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AutoUpdateApp;
using Microsoft.Win32;
using Xunit;

namespace AutoUpdate.Tests
{
    /// <summary>The right-hand column's jobs, with the stand-in game client where one is needed.</summary>
    public class GameSideTests : IDisposable
    {
        /// <summary>
        /// The form reads and writes these files beside the program, so the tests place them in the
        /// output folder.
        /// </summary>
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Accounts = Path.Combine(Root, "accounts.txt");
        private static readonly string Config = Path.Combine(Root, "Config.ini");
        private static readonly string Saved = Path.Combine(Root, "accfile_path.dat");
        private static readonly string Game = Path.Combine(Root, "game.exe");
        /// <summary>
        /// Per-user compatibility-layers key, whose values are named by an executable's full path.
        /// </summary>
        private const string Layers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

        public void Dispose()
        {
            // Each kill is followed by a wait so that game.exe can be deleted next; File.Delete
            // does not throw for a file that is absent.
            foreach (var p in Process.GetProcessesByName("game")) { p.Kill(); p.WaitForExit(); }
            foreach (var file in new[] { Accounts, Config, Saved, Game }) File.Delete(file);
            // Passing false to DeleteValue keeps it from throwing when the value was never
            // written.
            using (var key = Registry.CurrentUser.OpenSubKey(Layers, true)) if (key != null) key.DeleteValue(Game, false);
        }

        /// <summary>Builds the stand-in game client (stubs/game/game.c) into the program's folder, as stubs/run does.</summary>
        private static void BuildGame()
        {
            // Climbs four folders from the output folder to reach stubs, so the build output's
            // depth must match.
            string source = Path.GetFullPath(Path.Combine(Root, "..", "..", "..", "..", "stubs", "game", "game.c"));
            // Needs gcc on the PATH; a non-zero exit code fails the test before the form opens.
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-O2 -o \"" + Game + "\" \"" + source + "\"") { UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
        }

        [Fact]
        public void LaunchStartsTheGame()
        {
            BuildGame();
            using (var form = Launcher.Open())
            {
                Launcher.Click(form, "launch");
                Assert.Contains("Đang khởi động game...", form.Controls["log"].Text);
                // Launch starts the process asynchronously, so the test pumps messages until
                // exactly one game process exists.
                Launcher.PumpUntil(() => Process.GetProcessesByName("game").Length == 1);
            }
        }

        [Fact]
        public void KillAllEndsTheRunningGame()
        {
            BuildGame();
            using (Process.Start(Game))
            using (var form = Launcher.Open())
            {
                // Waits until the started process is visible by name before asking the form to
                // kill it.
                Launcher.PumpUntil(() => Process.GetProcessesByName("game").Length == 1);
                // Invokes the handler by reflection instead of through a button.
                Launcher.Call(form, "btnKillGame_Click");
                Assert.Contains("Da tat 1 tien trinh game.exe", form.Controls["log"].Text);
                Launcher.PumpUntil(() => Process.GetProcessesByName("game").Length == 0);
            }
        }

        [Fact]
        public void FixCrashMarksTheGameFor16BitColor()
        {
            using (var form = Launcher.Open())
            using (var closer = new Timer { Interval = 200 })
            {
                // The handler ends in a message box; the timer closes it.
                closer.Tick += delegate { foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) dialog.Close(); };
                closer.Start();
                Launcher.Click(form, "fixCrash");
                Assert.Contains("Đã chuyển game.exe sang 16-bit color.", form.Controls["log"].Text);
                // The handler stores the layer string under game.exe's full path.
                using (var key = Registry.CurrentUser.OpenSubKey(Layers)) Assert.Equal("~ 16BITCOLOR", key.GetValue(Game));
            }
        }

        [Fact]
        public void AutoLoginNamesAMissingOrEmptyAccountsFile()
        {
            using (var form = Launcher.Open())
            {
                Launcher.Click(form, "autoLogin");
                Assert.Contains("Khong tim thay file accounts.txt. Vui long chon file.", form.Controls["log"].Text);
                // Every line is one the parser is expected to skip: a comment, a blank line, a
                // commented account, a name without a password and a password without a name. The
                // second click therefore reports no accounts rather than a missing file.
                File.WriteAllText(Accounts, "# accounts\r\n\r\n// hero|secret\r\nnameonly\r\n|nopass\r\n");
                Launcher.Click(form, "autoLogin");
                Assert.Contains("Khong tim thay tai khoan nao trong file.", form.Controls["log"].Text);
                // The button must be enabled again after a run that found nothing.
                Assert.True(form.Controls["autoLogin"].Enabled);
            }
        }

        [Fact]
        public void AutoLoginCountsOnlyTheAccountsThatLoggedIn()
        {
            // The file is not runnable, so every login attempt fails; the test expects three tries
            // for the account and a final count of zero.
            File.WriteAllText(Game, "not a program");
            File.WriteAllText(Accounts, "hero|secret\r\n");
            using (var form = Launcher.Open())
            {
                Launcher.Click(form, "autoLogin");
                Launcher.PumpUntil(() => form.Controls["log"].Text.Contains("Hoan tat!"));
                Assert.Contains("Bo qua Acc 1 (hero) sau 3 lan thu.", form.Controls["log"].Text);
                Assert.Contains("Hoan tat! Da dang nhap 0 tai khoan.", form.Controls["log"].Text);
            }
        }

        [Fact]
        public void ChosenAccountsFileIsShownAgainAtStart()
        {
            File.WriteAllText(Accounts, "hero|secret\r\n");
            // The saved file holds the path of the chosen accounts file.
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
            // WideWindow=0 under [Client] should select the 800 segment when the form starts.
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
                // With no Config.ini present, the setter reports false.
                Assert.False((bool)set.Invoke(form, new object[] { 0 }));
                File.WriteAllText(Config, "[Other]\r\nWideWindow=1\r\n[Client]\r\nWideWindow=1\r\n");
                Assert.True((bool)set.Invoke(form, new object[] { 0 }));
                // Only the key in [Client] changes; the same key under [Other] stays 1, and the
                // selected segment follows the new value.
                Assert.Equal(new[] { "[Other]", "WideWindow=1", "[Client]", "WideWindow=0" }, File.ReadAllLines(Config));
                Assert.True(((InkButton)form.Controls["res800"]).Selected);
            }
        }
    }
}
