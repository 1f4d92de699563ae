// Stand-in for the maker's Gardenor.Client.Helper, not the real SDK: the value types and helpers
// that the Tuner calls, with only the members it uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Gardenor.Otd;

namespace Gardenor.Client.Helper
{
    /// <summary>
    /// One run of lit sensor pixels, shared in layout with the C struct of CodePacker.c.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TouchRange
    {
        public ushort min;
        public ushort max;
    }

    public struct TouchRanges
    {
        public int count;
        public TouchRange[] Data;
    }

    public struct RadianTouchRangePair
    {
        public static readonly RadianTouchRangePair Default = new RadianTouchRangePair();
        public float radian;
        public TouchRange touch;
    }

    public struct X_RectangleF
    {
        public float MinX;
        public float MinY;
        public float MaxX;
        public float MaxY;
    }

    public struct X_PointD
    {
        public double X;
        public double Y;
    }

    public struct CameraEdge
    {
        public double Left;
        public double Right;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CodeGroup
    {
        /// <summary>
        /// One range per camera, indexed by the camera index given to CodePacker.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = CodeCollection.MaxCameras)]
        public TouchRange[] Ranges;
    }

    /// <summary>
    /// The groups of one frame, shared in layout with the C struct of CodePacker.c.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CodeCollection
    {
        public const int MaxCameras = 2;
        public const int MaxGroups = ProcessedImageCodeHelper.MaxRanges * ProcessedImageCodeHelper.MaxRanges;
        /// <summary>
        /// 0 until every camera has delivered the frame.
        /// </summary>
        public byte Complete;
        public byte Count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxGroups)]
        public CodeGroup[] Groups;
    }

    public static class ProcessedImageCodeHelper
    {
        public const int MaxRanges = 4;

        public enum PollingDataType
        {
            ProcessedImageCodeData,
        }

        /// <summary>
        /// One camera's processed-image code, shared in layout with the C struct of CodePacker.c.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessedImageCode
        {
            public ushort Count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxRanges)]
            public TouchRange[] Ranges;
        }

        public struct PollingDataContent
        {
            public ProcessedImageCode ProcessedImageCodeTouch;
        }

        public struct PollingData
        {
            public PollingDataType Type;
            public PollingDataContent Data;
        }
    }

    public static class DeviceIDHelper
    {
        /// <summary>
        /// DeviceID0 and DeviceID1 are the up/down cameras.
        /// </summary>
        public static DeviceID[] FilterDeviceID(DeviceUsageType usage, IEnumerable<DeviceID> ids)
        {
            return ids.Where(id => id == DeviceID.DeviceID0 || id == DeviceID.DeviceID1).ToArray();
        }
    }

    public static class FitHelper
    {
        public static void GetTouchRanges(ProcessedImageCodeHelper.ProcessedImageCode code, ref TouchRanges ranges)
        {
            ranges.count = code.Count;
            ranges.Data = code.Ranges.Take(code.Count).ToArray();
        }

        /// <summary>
        /// Left is the centre of pairs[0].touch, where the far bottom corner lies on the sensor;
        /// Right is the pixel at which the lens puts pairs[0].radian.
        /// </summary>
        public static void CalculateCameraEdge(CameraAttribute attribute, CameraParameter parameter, RadianTouchRangePair[] pairs, ref CameraEdge edge)
        {
            edge.Left = (pairs[0].touch.min + pairs[0].touch.max) / 2.0;
            edge.Right = (pairs[0].radian - parameter.A) / parameter.B;
        }

        /// <summary>
        /// Least squares of angle = A + B * pixel, the angle taken from the camera to each point.
        /// </summary>
        public static void FitCameraParameter(CameraAttribute attribute, X_PointD[] points, double[] pixels, ref CameraParameter parameter)
        {
            if (pixels.Distinct().Count() < 2)
                throw new ArgumentException("at least two distinct pixels are needed to fit a lens");
            double[] angles = points.Select(p => Math.Atan2(p.Y - attribute.Position.Y, p.X - attribute.Position.X)).ToArray();
            double meanPixel = pixels.Average(), meanAngle = angles.Average();
            double sxy = 0, sxx = 0;
            for (int i = 0; i < pixels.Length; ++i)
            {
                sxy += (pixels[i] - meanPixel) * (angles[i] - meanAngle);
                sxx += (pixels[i] - meanPixel) * (pixels[i] - meanPixel);
            }
            parameter.B = sxy / sxx;
            parameter.A = meanAngle - parameter.B * meanPixel;
        }
    }
}
