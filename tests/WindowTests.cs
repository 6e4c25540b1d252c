/*
 * Checks MainForm's look and behaviour: tab switching between the news, events and guides rows,
 * the percent label tracking the progress bar in a preview state, and the --preview entry point
 * writing a picture of the window. The preview test reads back chosen pixels to confirm that the
 * controls were drawn over the art, not just the backdrop.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using AutoUpdateApp;
using Xunit;

namespace AutoUpdate.Tests
{
    public class WindowTests
    {
        [Fact]
        public void NewsTabsSwitchRowsAndRowClickLogs()
        {
            using (var form = Launcher.Open())
            {
                // Choosing a tab marks it selected and shows only that tab's rows.
                Launcher.Click(form, "tab_events");
                Assert.True(((InkButton)form.Controls["tab_events"]).Selected);
                Assert.False(((InkButton)form.Controls["tab_news"]).Selected);
                Assert.True(form.Controls["eventsRow1"].Visible);
                Assert.False(form.Controls["newsRow1"].Visible);
                Launcher.Click(form, "tab_guides");
                Assert.True(form.Controls["guidesRow2"].Visible);
                Assert.False(form.Controls["eventsRow2"].Visible);
                Launcher.Click(form, "guidesRow1");
                // Clicking a row only writes a message to the log.
                Launcher.PumpUntil(() => form.Controls["log"].Text.Contains("Nội dung minh họa: chưa cấu hình nguồn bài viết."));
            }
        }

        [Fact]
        public void PercentLabelFollowsTheBar()
        {
            using (var form = new MainForm(true, 0.5f))
            {
                form.Show();
                Application.DoEvents();
                Assert.Equal("0%", form.Controls["percent"].Text);
                // The label reaches 43% only after the bar repaints, so the test pumps messages
                // until it does.
                form.PreviewState("downloading");
                Launcher.PumpUntil(() => form.Controls["percent"].Text == "43%");
            }
        }

        [Fact]
        public void PreviewWritesTheWindowInItsState()
        {
            string file = Path.Combine(Path.GetTempPath(), "autoupdate-preview-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // Runs the program's entry point with the preview arguments, naming the tab and
                // the output file.
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--preview", "events", file } });
                using (var picture = new Bitmap(file))
                {
                    Assert.Equal(new Size(1575, 998), picture.Size);
                    // The selected 1024 × 768 segment is filled with ink, so the controls were drawn.
                    Assert.Equal(InkPaint.Ink.ToArgb(), picture.GetPixel(1080, 472).ToArgb());
                    // The events tab carries the selected tab's jade underline.
                    Assert.Equal(InkPaint.Jade.ToArgb(), picture.GetPixel(276, 653).ToArgb());
                }
            }
            finally { File.Delete(file); }
        }
    }
}
