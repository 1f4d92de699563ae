/*
 * Drives TunerHelper through generated captures. Each test builds frame lines from lens pixels,
 * plugs them in through Capture, and lets Run record what the helper raises. It then checks the
 * points drawn, the progress, the event order and the camera parameters left in the state file.
 * The header lens values differ from Cameras, so only a successful fit moves the stored parameters
 * to Cameras' values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;

using Gardenor.Otd;
using Xunit;

namespace Gardenor.Client.Tuner.Tests
{
    public class TunerHelperTests
    {
        /// <summary>
        /// Each entry holds x, y, angle offset and radians per pixel, in the order Pixel reads
        /// them.
        /// </summary>
        static readonly double[][] Cameras = { new[] { -10, 610, -1.6, 0.00078 }, new[] { 1010, 610, -3.15, 0.00078 } };

        /// <summary>
        /// The pixel at which a camera of the given lens sees the target at 10, 50 or 90 % of the
        /// area 0 0 1000 600.
        /// </summary>
        static int Pixel(double[] camera, int target)
        {
            // Target t lies in column t % 3 and row t / 3, so target 4 lies at (500, 300).
            double x = 1000 * new[] { 0.1, 0.5, 0.9 }[target % 3], y = 600 * new[] { 0.1, 0.5, 0.9 }[target / 3];
            // Takes the angle from the camera to the point, subtracts the offset and divides by
            // radians per pixel. For target 0 and camera 0, atan2(-550, 110) ≈ -1.3734; adding 1.6
            // gives 0.2266, and 0.2266 / 0.00078 ≈ 290.5, which rounds to 291.
            return (int)Math.Round((Math.Atan2(y - camera[1], x - camera[0]) - camera[2]) / camera[3]);
        }

        static string Touch(int frames, int pixel0, int pixel1)
        {
            // Each touch spans pixel ± 4, so 291 becomes "287-295".
            return string.Format("{0} {1}-{2} {3}-{4}\n", frames, pixel0 - 4, pixel0 + 4, pixel1 - 4, pixel1 + 4);
        }

        static DeviceDescription Plug(string frames)
        {
            return Capture.Plug("area 0 0 1000 600\ncamera -10 610 -1.58 0.0008\ncamera 1010 610 -3.13 0.0008\n" + frames);
        }

        class Run
        {
            /// <summary>
            /// Targets at 10 % and 50 % of a 1000 × 500 screen land at (100, 50) and (500, 250).
            /// </summary>
            public readonly TunerHelper Helper = new TunerHelper { screenSize = new Size(1000, 500) };
            public readonly List<DrawPointEvenArgs> Points = new List<DrawPointEvenArgs>();
            public readonly List<int> Progress = new List<int>();
            public readonly List<string> Events = new List<string>();
            public readonly ManualResetEvent Restarted = new ManualResetEvent(false);

            public Run(DeviceDescription device)
            {
                Helper.DrawPointRequested += (s, e) => { lock (Points) Points.Add(e); };
                // Every target's progress runs to 30.
                Helper.ProgressCallbackRequested += (s, e) => { Assert.Equal(30, e.MaxProgressValue); Progress.Add(e.CurrentProgressValue); };
                Helper.ShowProgressBar += show => Events.Add(show ? "show" : "hide");
                Helper.SendError += e => Events.Add("error");
                Helper.drawUndo = () => Events.Add("undo");
                // Records whether the device had already vanished from enumeration when the tuner
                // was asked to restart.
                Helper.restartTuner = () => Events.Add(DeviceManager.EnumDevices().Length == 0 ? "restart after reset" : "restart");
                Helper.RestartDevice += d => Restarted.Set();
                Helper.Start(device);
            }

            public int Done(Point p)
            {
                // Preview 3 marks a finished target.
                lock (Points) return Points.Count(e => e.Preview == 3 && e.Point == p);
            }
        }

        [Fact]
        public void NineTargetsFitTheLens()
        {
            var frames = new StringBuilder();
            for (int t = 0; t < 9; ++t)
                frames.Append(Touch(35, Pixel(Cameras[0], t), Pixel(Cameras[1], t))).Append("10 - -\n");
            var run = new Run(Plug(frames.ToString()));
            Assert.True(run.Restarted.WaitOne(15000));
            run.Helper.Dispose();

            var state = Capture.State();
            // The fit recovers Cameras' offsets to 2 places and their radians per pixel to 6
            // places.
            Assert.Equal(-1.6, state["camera0 parameter"][0], 2);
            Assert.Equal(0.00078, state["camera0 parameter"][1], 6);
            Assert.Equal(-3.15, state["camera1 parameter"][0], 2);
            Assert.Equal(0.00078, state["camera1 parameter"][1], 6);
            // The first frame draws all nine targets: eight pending and the first as current.
            Assert.Equal(new[] { 2, 1, 0, 0, 0, 0, 0, 0, 0, 0 }, run.Points.Take(10).Select(e => e.Preview).ToArray());
            Assert.Equal(new Point(500, 250), run.Points[5].Point);
            Assert.Equal(9, run.Points.Count(e => e.Preview == 3));
            // Progress stops at 30 even though each touch lasts 35 frames.
            Assert.Equal(Enumerable.Repeat(Enumerable.Range(1, 30), 9).SelectMany(p => p), run.Progress);
            Assert.Equal(Enumerable.Repeat(new[] { "show", "hide" }, 9).SelectMany(e => e), run.Events);
        }

        [Fact]
        public void EarlyLiftDropsTheSamples()
        {
            int p0 = Pixel(Cameras[0], 0), p1 = Pixel(Cameras[1], 0);
            // Frames with two touches neither count nor lift.
            string twoTouches = string.Format("5 {0}-{1},{2}-{3} {4}-{5},{6}-{7}\n", p0 - 4, p0 + 4, 10, 20, p1 - 4, p1 + 4, 30, 40);
            // The sequence is 10 touch frames, 5 two-touch frames, 5 empty frames, then 35 touch
            // frames and 10 empty frames.
            var run = new Run(Plug(Touch(10, p0, p1) + twoTouches + "5 - -\n" + Touch(35, p0, p1) + "10 - -\n"));
            Capture.Wait(() => run.Done(new Point(100, 50)) == 1);
            Thread.Sleep(200);
            run.Helper.Dispose();

            // The first 10 samples are dropped by an undo, and the target then starts counting
            // again from 1.
            Assert.Equal(Enumerable.Range(1, 10).Concat(Enumerable.Range(1, 30)), run.Progress);
            Assert.Equal(new[] { "show", "hide", "undo", "show", "hide" }, run.Events.ToArray());
        }

        [Fact]
        public void UnfittablePixelsRestartTheTuner()
        {
            var frames = new StringBuilder();
            for (int t = 0; t < 9; ++t)
                frames.Append(Touch(35, 500, 600)).Append("10 - -\n");
            var run = new Run(Plug(frames.ToString()));
            Capture.Wait(() => run.Events.Contains("error"));
            run.Helper.Dispose();

            // The nine targets produce 18 show and hide events first.
            Assert.Equal(new[] { "restart after reset", "error" }, run.Events.Skip(18).ToArray());
            Assert.False(run.Restarted.WaitOne(0));
            // The state file keeps the header's offset because no fit was written.
            Assert.Equal(-1.58, Capture.State()["camera0 parameter"][0], 6);
        }
    }
}
