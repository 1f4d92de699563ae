using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Gardenor.Otd;
using Gardenor.Otd.Client;
using Gardenor.Client.Helper;

namespace Gardenor.Client.Tuner
{
    /// <summary>
    /// Runs the lens tuning: nine targets are touched one by one, then every up/down camera's lens
    /// is fitted from them and written to the device.
    /// </summary>
    public class TunerHelper : DeviceControllerBase
    {
        /// <summary>
        /// Targets lie at 10 %, 50 % and 90 % of the width and height, left to right and top to
        /// bottom.
        /// </summary>
        private static readonly float[] TARGET_RATIOS = { 0.1f, 0.5f, 0.9f };
        private static readonly int SAMPLE_COUNT = 30;

        public Size screenSize { get; set; }
        public event EventHandler<DrawPointEvenArgs> DrawPointRequested;
        public event Action<bool> ShowProgressBar;
        public event EventHandler<ProgressCallbackEventArgs> ProgressCallbackRequested;
        public Action drawUndo;
        public Action restartTuner;

        private ScreenParameter screenParam;
        private CodePackerHelper packer;
        private Point[] screenTargets;
        private X_PointD[] deviceTargets;
        private double[][] targetPixels; //每个目标点各摄像头的平均像素
        private List<double[]> samples = new List<double[]>();
        private int current;
        private bool waitLift;
        private bool drawn;

        protected override void OnStart(DeviceManager dm)
        {
            try
            {
                this.screenParam = dm.GetCcbParameters().ScreenParameter;
                X_RectangleF area = screenParam.ActiveArea;
                var ratios = (from y in TARGET_RATIOS from x in TARGET_RATIOS select new PointF(x, y)).ToArray();
                screenTargets = ratios.Select(r => new Point((int)(screenSize.Width * r.X), (int)(screenSize.Height * r.Y))).ToArray();
                deviceTargets = ratios.Select(r => new X_PointD { X = area.MinX + (area.MaxX - area.MinX) * r.X, Y = area.MinY + (area.MaxY - area.MinY) * r.Y }).ToArray();
                targetPixels = new double[ratios.Length][];
                packer = new CodePackerHelper((byte)dm.DeviceIDCollection.Length);
                samples.Clear();
                current = 0;
                waitLift = false;
                drawn = false;
            }
            catch (Exception ex)
            {
                OnSendError(string.Format("Start:{0}", ex.Message));
            }
        }

        protected override void OnReceiveRaw(byte deviceId, byte frameIndex, ProcessedImageCodeHelper.PollingData pollingData)
        {
            base.OnReceiveRaw(deviceId, frameIndex, pollingData);

            if (packer == null || current >= screenTargets.Length) return;

            if (pollingData.Type != ProcessedImageCodeHelper.PollingDataType.ProcessedImageCodeData) return;

            if (!drawn)
            {
                drawn = true;
                Redraw(null);
            }

            CodeCollection collection;
            packer.Process(deviceId, frameIndex, pollingData.Data.ProcessedImageCodeTouch, out collection);
            if (collection.Complete == 0) return;
            if (collection.Count == 0)
            {
                // The finger has lifted: a target not yet done starts again.
                if (!waitLift && samples.Count > 0)
                {
                    samples.Clear();
                    OnShowProgressBar(false);
                    drawUndo();
                }
                waitLift = false;
                return;
            }
            if (collection.Count > 1 || waitLift) return;

            samples.Add(collection.Groups[0].Ranges.Select(r => (r.min + r.max) / 2.0).ToArray());
            if (samples.Count == 1)
            {
                OnShowProgressBar(true);
            }
            if (ProgressCallbackRequested != null)
            {
                ProgressCallbackRequested(this, new ProgressCallbackEventArgs(samples.Count, SAMPLE_COUNT));
            }
            if (samples.Count < SAMPLE_COUNT) return;

            targetPixels[current] = Enumerable.Range(0, samples[0].Length).Select(c => samples.Average(s => s[c])).ToArray();
            samples.Clear();
            OnShowProgressBar(false);
            DrawPoint(current, 3);
            ++current;
            waitLift = true;
            if (current < screenTargets.Length)
            {
                DrawCurrentPoint();
            }
            else
            {
                FitLens();
            }
        }

        /// <summary>
        /// Fits each up/down camera's lens from the mean pixels of the targets and writes it to the
        /// device. On failure the device is reset and the tuner restarted before the error is sent,
        /// so that the error is drawn after the restart has cleared the screen.
        /// </summary>
        private void FitLens()
        {
            try
            {
                foreach (DeviceID id in DeviceIDHelper.FilterDeviceID(DeviceUsageType.UpDown, deviceManager.DeviceIDCollection))
                {
                    int deviceID = (int)id;
                    double[] pixels = targetPixels.Select(p => p[deviceID]).ToArray();
                    FitHelper.FitCameraParameter(screenParam.CameraAttribute[deviceID], deviceTargets, pixels, ref cpec.Data[deviceID].CameraParameter);
                }
                deviceManager.SetCameraParameters(cpec);
            }
            catch (Exception e)
            {
                deviceManager.Reset();
                restartTuner();
                OnSendError(string.Format("FitLens:{0}", e.Message));
                return;
            }
            deviceManager.Reset();
            OnRestartDevice();
        }

        private void OnShowProgressBar(bool show)
        {
            if (ShowProgressBar != null)
            {
                ShowProgressBar(show);
            }
        }

        private void DrawPoint(int index, int preview)
        {
            if (DrawPointRequested != null)
            {
                DrawPointRequested(this, new DrawPointEvenArgs(screenTargets[index], preview));
            }
        }

        private void DrawCurrentPoint()
        {
            DrawPoint(current, 2);
            DrawPoint(current, 1);
        }

        public void CleanUp(Graphics g)
        {
            g.Clear(Color.DimGray);
        }

        /// <summary>
        /// Raises the markers of every target and the instruction again: done, current, then
        /// pending.
        /// </summary>
        public void Redraw(Graphics g)
        {
            for (int i = 0; i < screenTargets.Length; ++i)
            {
                if (i == current)
                    DrawCurrentPoint();
                else
                    DrawPoint(i, i < current ? 3 : 0);
            }
            OnSendMessage(Gardenor.Client.Tuner.Properties.Resources.TouchTarget);
        }

        /// <summary>
        /// Resets the device, so it drops off and comes back.
        /// </summary>
        public static void Reset(DeviceDescription device)
        {
            DeviceManager.Create(device).Reset();
        }
    }
}
