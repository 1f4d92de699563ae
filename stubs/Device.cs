// Stand-in for the maker's Gardenor.Otd, not the real SDK: the touch screen is a replay of the
// capture file that the environment variable GARDENOR_DEVICE names, and every change to the device
// is written at once to "<capture file>.state".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Gardenor.Client.Helper;

namespace Gardenor.Otd
{
    public enum TouchScreenDataMode
    {
        Image,
        ProcessedImageCode,
    }

    public enum TouchScreenWorkingMode
    {
        CreatePacket,
        Polling,
    }

    public enum DeviceID : byte
    {
        DeviceID0 = 0,
        DeviceID1 = 1,
        DeviceIDNone = 0xFF,
    }

    public enum DeviceUsageType
    {
        UpDown,
    }

    public class DeviceDescription
    {
        public DeviceDescription(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public struct CameraAttribute
    {
        public X_PointD Position;
    }

    public class ScreenParameter
    {
        public X_RectangleF ActiveArea;
        public CameraAttribute[] CameraAttribute;
    }

    public class CcbParameters
    {
        public ScreenParameter ScreenParameter;
    }

    /// <summary>
    /// The lens: sensor pixel p looks along the angle A + B * p.
    /// </summary>
    public struct CameraParameter
    {
        public double A;
        public double B;
    }

    public struct CameraParameterData
    {
        public CameraParameter CameraParameter;
    }

    public class CameraParameterCollection
    {
        public CameraParameterData[] Data;
    }

    public class DeviceManager
    {
        private readonly Device device;
        private readonly int generation;

        private DeviceManager(Device device)
        {
            this.device = device;
            generation = device.Generation;
        }

        public static DeviceDescription[] EnumDevices()
        {
            Device d = Device.Find();
            return d == null ? new DeviceDescription[0] : new[] { new DeviceDescription(d.Path) };
        }

        /// <summary>
        /// Null when the device is not present.
        /// </summary>
        public static DeviceManager Create(DeviceDescription description)
        {
            Device d = Device.Find();
            return d != null && d.Path == description.Path ? new DeviceManager(d) : null;
        }

        public DeviceID[] DeviceIDCollection
        {
            get { return Enumerable.Range(0, device.Cameras.Length).Select(i => (DeviceID)i).ToArray(); }
        }

        public CcbParameters GetCcbParameters()
        {
            var screen = new ScreenParameter { ActiveArea = device.Area, CameraAttribute = (CameraAttribute[])device.Cameras.Clone() };
            return new CcbParameters { ScreenParameter = screen };
        }

        public CameraParameterCollection GetCameraParameters()
        {
            lock (device)
            {
                return new CameraParameterCollection { Data = device.Parameters.Select(p => new CameraParameterData { CameraParameter = p }).ToArray() };
            }
        }

        public void SetCameraParameters(CameraParameterCollection cpec)
        {
            device.Change(() =>
            {
                for (int i = 0; i < device.Parameters.Length; ++i)
                    device.Parameters[i] = cpec.Data[i].CameraParameter;
            });
        }

        public void SetTouchScreenDataMode(TouchScreenDataMode mode)
        {
            device.Change(() => device.DataMode = mode);
        }

        public void SetTouchScreenWorkingMode(TouchScreenWorkingMode mode)
        {
            device.Change(() => device.WorkingMode = mode);
        }

        /// <summary>
        /// The device drops off for 500 ms, and this manager and every other one made before the
        /// reset deliver no more frames.
        /// </summary>
        public void Reset()
        {
            lock (device)
            {
                device.Generation++;
                device.DroppedUntil = DateTime.Now.AddMilliseconds(500);
            }
        }

        /// <summary>
        /// The next frame of the replay, one code per camera; false once the device was reset.
        /// </summary>
        internal bool ReadFrame(out byte frameIndex, out ProcessedImageCodeHelper.ProcessedImageCode[] codes)
        {
            lock (device)
            {
                frameIndex = 0;
                codes = null;
                if (generation != device.Generation)
                    return false;
                frameIndex = device.FrameIndex++;
                TouchRange[][] frame = device.Cursor < device.Frames.Count ? device.Frames[device.Cursor++] : null;
                codes = new ProcessedImageCodeHelper.ProcessedImageCode[device.Cameras.Length];
                for (int i = 0; i < codes.Length; ++i)
                {
                    TouchRange[] ranges = frame == null ? new TouchRange[0] : frame[i];
                    codes[i].Count = (ushort)ranges.Length;
                    codes[i].Ranges = new TouchRange[ProcessedImageCodeHelper.MaxRanges];
                    Array.Copy(ranges, codes[i].Ranges, ranges.Length);
                }
                return true;
            }
        }

        internal CameraEdge GetSavedEdge(DeviceID id)
        {
            lock (device)
            {
                return device.SavedEdges[(int)id];
            }
        }

        internal void SetEdge(DeviceID id, bool saved, float left, float right)
        {
            device.Change(() => (saved ? device.SavedEdges : device.Edges)[(int)id] = new CameraEdge { Left = left, Right = right });
        }
    }

    /// <summary>
    /// The replayed device: the parsed capture, the replay position and the device's state.
    /// </summary>
    internal class Device
    {
        private static readonly object sync = new object();
        private static Device current;

        public readonly string Path;
        public X_RectangleF Area;
        public CameraAttribute[] Cameras;
        public CameraParameter[] Parameters;
        public CameraEdge[] Edges, SavedEdges;
        public readonly List<TouchRange[][]> Frames = new List<TouchRange[][]>();
        public int Cursor;
        public byte FrameIndex;
        public int Generation;
        public DateTime DroppedUntil;
        public TouchScreenDataMode DataMode = TouchScreenDataMode.Image;
        public TouchScreenWorkingMode WorkingMode = TouchScreenWorkingMode.CreatePacket;

        /// <summary>
        /// The device of GARDENOR_DEVICE, read afresh when the variable names another file; null
        /// when there is none or it has dropped off after a reset.
        /// </summary>
        public static Device Find()
        {
            string path = Environment.GetEnvironmentVariable("GARDENOR_DEVICE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            path = System.IO.Path.GetFullPath(path);
            lock (sync)
            {
                if (current == null || current.Path != path)
                    current = new Device(path);
                lock (current)
                {
                    return DateTime.Now < current.DroppedUntil ? null : current;
                }
            }
        }

        private Device(string path)
        {
            Path = path;
            var cameras = new List<CameraAttribute>();
            var parameters = new List<CameraParameter>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0)
                    continue;
                if (f[0] == "area")
                {
                    Area = new X_RectangleF { MinX = (float)Number(f[1]), MinY = (float)Number(f[2]), MaxX = (float)Number(f[3]), MaxY = (float)Number(f[4]) };
                }
                else if (f[0] == "camera")
                {
                    cameras.Add(new CameraAttribute { Position = new X_PointD { X = Number(f[1]), Y = Number(f[2]) } });
                    parameters.Add(new CameraParameter { A = Number(f[3]), B = Number(f[4]) });
                }
                else
                {
                    TouchRange[][] frame = f.Skip(1).Select(ParseRanges).ToArray();
                    for (int n = int.Parse(f[0], CultureInfo.InvariantCulture); n > 0; --n)
                        Frames.Add(frame);
                }
            }
            Cameras = cameras.ToArray();
            Parameters = parameters.ToArray();
            Edges = new CameraEdge[Cameras.Length];
            SavedEdges = new CameraEdge[Cameras.Length];
            WriteState();
        }

        private static double Number(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        private static TouchRange[] ParseRanges(string column)
        {
            if (column == "-")
                return new TouchRange[0];
            return column.Split(',').Select(r => r.Split('-')).Select(r => new TouchRange
            {
                min = ushort.Parse(r[0], CultureInfo.InvariantCulture),
                max = ushort.Parse(r[1], CultureInfo.InvariantCulture),
            }).ToArray();
        }

        public void Change(Action change)
        {
            lock (this)
            {
                change();
                WriteState();
            }
        }

        private void WriteState()
        {
            var lines = new List<string> { "datamode " + DataMode, "workingmode " + WorkingMode };
            for (int i = 0; i < Cameras.Length; ++i)
            {
                lines.Add(string.Format(CultureInfo.InvariantCulture, "camera{0} parameter {1:R} {2:R}", i, Parameters[i].A, Parameters[i].B));
                lines.Add(string.Format(CultureInfo.InvariantCulture, "camera{0} edge {1:R} {2:R}", i, Edges[i].Left, Edges[i].Right));
                lines.Add(string.Format(CultureInfo.InvariantCulture, "camera{0} savededge {1:R} {2:R}", i, SavedEdges[i].Left, SavedEdges[i].Right));
            }
            File.WriteAllLines(Path + ".state", lines);
        }
    }
}
