/*
 * Opens MainForm and drives it from tests. Open constructs and shows the form; Get, Set and Call
 * reach its non-public fields and event handlers by name through reflection. Click fires a button
 * by control name, and PumpUntil spins the message loop while background work finishes. The
 * assembly attribute turns off parallel test runs, since the tests share files, processes and the
 * window message loop.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using AutoUpdateApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoUpdate.Tests
{
    /// <summary>Opens the launcher as Program does and reaches into it the way its handlers do.</summary>
    internal static class Launcher
    {
        public static MainForm Open(Action<MainForm> beforeShow = null)
        {
            var form = new MainForm();
            // beforeShow runs before Show, so fields such as baseUrl can be changed before the
            // form's startup work reads them.
            if (beforeShow != null) beforeShow(form);
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static T Get<T>(MainForm form, string field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        public static void Set(MainForm form, string field, object value)
        {
            typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, value);
        }

        public static void Call(MainForm form, string method)
        {
            // Handlers receive the form as sender and empty event args; a wrong name makes
            // GetMethod return null, and the Invoke call then throws.
            typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { form, EventArgs.Empty });
        }

        public static void Click(MainForm form, string id)
        {
            ((Button)form.Controls[id]).PerformClick();
            // Processes the messages the click posted before the caller checks results.
            Application.DoEvents();
        }

        /// <summary>Pumps the form's messages until done() holds, for at most 20 seconds.</summary>
        public static void PumpUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(20)) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            // The condition is checked again after the loop, so a timeout fails the test with
            // "timed out".
            Assert.True(done(), "timed out");
        }
    }
}
