/*
 * Replays a two-camera capture in which a finger rests on one bottom corner, lifts, rests on the
 * other and lifts again, runs CameraEdgeHelper on it until it asks for a device restart, then
 * checks the steps it drew and the edges left in the state file.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Xunit;

namespace Gardenor.Client.Tuner.Tests
{
    public class CameraEdgeHelperTests
    {
        // The left camera sees the bottom-left corner at 100-110 and the bottom-right at 500-510,
        // the right camera at 300-310 and 700-710; each edge comes from the far corner.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BothCornersSetTheSavedEdges(bool leftCameraSecond)
        {
            // Each camera line gives a position and a lens A and B, so the cameras sit just
            // outside the left and right sides of the area, at y 610.
            string left = "camera -10 610 -1.58 0.0008\n", right = "camera 1010 610 -3.13 0.0008\n";
            // Frame columns follow camera order, so when the right camera is listed first the
            // ranges swap too and each range stays with its camera.
            Func<string, string, string> frame = (a, b) => leftCameraSecond ? b + " " + a : a + " " + b;
            var device = Capture.Plug("area 0 0 1000 600\n" + (leftCameraSecond ? right + left : left + right)
                + "90 " + frame("100-110", "300-310") + "\n30 - -\n90 " + frame("500-510", "700-710") + "\n30 - -\n");
            var steps = new List<CameraEdgeHelper.EdgeStep>();
            var errors = new List<string>();
            var restarted = new ManualResetEvent(false);
            var helper = new CameraEdgeHelper();
            helper.DrawStatus += steps.Add;
            helper.SendError += errors.Add;
            helper.RestartDevice += d => restarted.Set();
            helper.Start(device);
            // Fails if no restart is requested within 10 s.
            Assert.True(restarted.WaitOne(10000));
            helper.Dispose();

            Assert.Empty(errors);
            Assert.Equal(new[] { CameraEdgeHelper.EdgeStep.BottomLeft, CameraEdgeHelper.EdgeStep.NoLeftTouch, CameraEdgeHelper.EdgeStep.BottomRight,
                CameraEdgeHelper.EdgeStep.NoRightTouch, CameraEdgeHelper.EdgeStep.FitEdge }, steps.ToArray());
            var state = Capture.State();
            string l = leftCameraSecond ? "camera1" : "camera0", r = leftCameraSecond ? "camera0" : "camera1";
            // The live edge and the saved edge must both hold the same pair.
            foreach (string kind in new[] { " edge", " savededge" })
            {
                // 505 is the centre of 500-510, which the left camera sees for the far,
                // bottom-right corner.
                Assert.Equal(505, state[l + kind][0]);
                // Right is (angle - A) / B for the angle from (-10, 610) to (1000, 0): (-0.5434 +
                // 1.58) / 0.0008 gives about 1296, checked to one decimal place.
                Assert.Equal((Math.Atan2(-610, 1010) + 1.58) / 0.0008, state[l + kind][1], 1);
                Assert.Equal(305, state[r + kind][0]);
                // From (1010, 610) to (0, 0) the angle is about -2.598, so (-2.598 + 3.13) /
                // 0.0008 gives about 665.
                Assert.Equal((Math.Atan2(-610, -1010) + 3.13) / 0.0008, state[r + kind][1], 1);
            }
        }
    }
}
