using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;

using Xunit;

namespace Gardenor.Client.Tuner.Tests
{
    /// <summary>
    /// Runs Tuner.exe itself, since the arrows load from beside the program, and presses its keys
    /// with xdotool on the display that xvfb-run gives the tests.
    /// </summary>
    public class MainFormTests
    {
        static void Press(string key)
        {
            Process.Start(new ProcessStartInfo("xdotool", "key " + key) { UseShellExecute = false }).WaitForExit();
        }

        [Fact]
        public void DeleteStartsOverAndEscapeRestoresTheModes()
        {
            // The bottom-left corner is held for five seconds, so the edge step stays at its first corner.
            Capture.Plug("area 0 0 1000 600\ncamera -10 610 -1.58 0.0008\ncamera 1010 610 -3.13 0.0008\n500 1040-1048 19-27\n");
            string state = Environment.GetEnvironmentVariable("GARDENOR_DEVICE") + ".state";
            var start = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["GARDENOR_DEVICE"] = Environment.GetEnvironmentVariable("GARDENOR_DEVICE");
            using (Process tuner = Process.Start(start))
            {
                try
                {
                    Capture.Wait(() => Capture.Mode("datamode") == "ProcessedImageCode");
                    Thread.Sleep(1000);
                    DateTime started = File.GetLastWriteTimeUtc(state);

                    // The device drops off; once it is back the edge step starts again and switches it into polling.
                    Press("Delete");
                    Capture.Wait(() => File.GetLastWriteTimeUtc(state) > started);
                    Assert.Equal("ProcessedImageCode", Capture.Mode("datamode"));
                    Thread.Sleep(200);

                    Press("Escape");
                    Assert.True(tuner.WaitForExit(10000));
                    Assert.Equal("Image", Capture.Mode("datamode"));
                    Assert.Equal("CreatePacket", Capture.Mode("workingmode"));
                }
                finally
                {
                    if (!tuner.HasExited)
                        tuner.Kill();
                }
            }
        }

        [Fact]
        public void PanelOfAMinimizedFormKeepsADrawingSurface()
        {
            using (var panel = new ImagePanel())
            {
                // Docked in a minimized form, the panel gets a zero size.
                panel.Size = Size.Empty;
                using (Graphics g = panel.CreateCacheGraphics())
                {
                    Assert.NotNull(g);
                }
            }
        }
    }
}
