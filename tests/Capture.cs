/*
 * Runs the code under test against a capture file of each test's own. Plug writes the capture text
 * to a fresh temp file, points the process-wide GARDENOR_DEVICE variable at it, and returns the
 * one device that enumeration then reports. State and Mode read the sibling ".state" file, so Plug
 * must run first. Wait polls a condition every 20 ms until it holds or the deadline passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using Gardenor.Otd;

namespace Gardenor.Client.Tuner.Tests
{
    /// <summary>
    /// Writes a capture of a test's own, points GARDENOR_DEVICE at it and reads back the state.
    /// </summary>
    static class Capture
    {
        public static DeviceDescription Plug(string text)
        {
            // The "N" format gives 32 hex digits without hyphens, so each call writes a file no
            // other call shares.
            string path = Path.Combine(Path.GetTempPath(), "tuner-" + Guid.NewGuid().ToString("N") + ".capture");
            File.WriteAllText(path, text);
            Environment.SetEnvironmentVariable("GARDENOR_DEVICE", path);
            // Single throws unless enumeration yields exactly one device.
            return DeviceManager.EnumDevices().Single();
        }

        public static Dictionary<string, double[]> State()
        {
            string path = Environment.GetEnvironmentVariable("GARDENOR_DEVICE") + ".state";
            // Only four-field lines count; "camera0 parameter -1.6 0.00078" becomes key "camera0
            // parameter" with value {-1.6, 0.00078}.
            return File.ReadAllLines(path).Select(l => l.Split(' ')).Where(f => f.Length == 4)
                .ToDictionary(f => f[0] + " " + f[1], f => new[] { double.Parse(f[2], CultureInfo.InvariantCulture), double.Parse(f[3], CultureInfo.InvariantCulture) });
        }

        public static string Mode(string name)
        {
            string path = Environment.GetEnvironmentVariable("GARDENOR_DEVICE") + ".state";
            // Single throws InvalidOperationException when no line or several lines match, which
            // Done reads as not ready.
            return File.ReadAllLines(path).Select(l => l.Split(' ')).Single(f => f[0] == name)[1];
        }

        /// <summary>
        /// A state file caught while it is being written counts as not done yet.
        /// </summary>
        static bool Done(Func<bool> done)
        {
            try
            {
                return done();
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public static void Wait(Func<bool> done, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!Done(done))
            {
                // The condition is checked before the deadline, so one that already holds never
                // times out.
                if (DateTime.Now > end)
                    throw new TimeoutException();
                Thread.Sleep(20);
            }
        }
    }
}
