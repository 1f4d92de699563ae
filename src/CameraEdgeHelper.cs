/*
 * Runs a touch calibration that collects touch ranges at the bottom-left and bottom-right of the
 * screen and writes fitted camera edges to each up-down device. OnStart loads the screen
 * parameters and enters BottomLeft. OnReceiveRaw then feeds single-range frames from one chosen
 * device into edcLeft or edcRight, and moves the step forward through SetStatus, whose handlers
 * raise DrawStatus and set status. A gap of at least 200 ms between touch frames counts as a lift.
 * FitEdge turns each camera's position and the median range into edges, stores them on the
 * devices, then resets and restarts them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;

using Gardenor.Otd;
using Gardenor.Otd.Client;
using Gardenor.Client.Helper;

namespace Gardenor.Client.Tuner
{
    public class CameraEdgeHelper : DeviceControllerBase
    {
        /// <summary>
        /// Steps in the order they are visited: collect left, wait for a lift, collect right, wait
        /// for a lift, fit. StatusNone ignores all input.
        /// </summary>
        public enum EdgeStep
        {
            StatusNone,
            BottomLeft,
            NoLeftTouch,
            BottomRight,
            NoRightTouch,
            FitEdge,
        }

        /// <summary>
        /// 200 ms, the gap that counts as the finger having lifted.
        /// </summary>
        private static readonly TimeSpan MAX_TIME_SPAN = new TimeSpan(200 * TimeSpan.TicksPerMillisecond);
        private EdgeStep status { get; set; }
        /// <summary>
        /// status -> Action
        /// </summary>
        private Dictionary<EdgeStep, Handle> statusMap;

        /// <summary>
        /// Updated only by frames that hold a touch range. It starts at DateTime.MinValue, so the
        /// very first frame sees a long gap, which changes nothing while in BottomLeft.
        /// </summary>
        private DateTime lastReceive; //上一次接收的时间
        /// <summary>
        /// Filled during BottomLeft and BottomRight; this class never resets them.
        /// </summary>
        private EdgePointCollector edcLeft, edcRight;
        public event Action<EdgeStep> DrawStatus;

        public Graphics g { get; set; }	//用于处理绘制的 画布Graphics

        private delegate void Handle();

        /// <summary>
        /// 将触摸数据转换为像素区间
        /// </summary>
        /// <param name="x">传入的定位点的X坐标</param>
        /// <returns></returns>
        private TouchRange GetRange(double x)
        {
            // A camera in the left half gets the right step's range, and one in the right half
            // gets the left step's range. With MaxX = 1920, X = 960 counts as left.
            if (x <= screenParam.ActiveArea.MaxX / 2)
            {//如果小于有效屏幕的一半，相当于是左边，返回右边无响应区
                return edcRight.getRange();
            }
            else
            {
                return edcLeft.getRange();
            }
        }

        #region CameraEdge

        public CameraEdgeHelper()
        {
            edcLeft = new EdgePointCollector();
            edcRight = new EdgePointCollector();
            // Each handler raises DrawStatus before assigning status, so if the event throws,
            // status keeps its old value. The FitEdge handler runs the whole fit synchronously in
            // the caller.
            statusMap = new Dictionary<EdgeStep, Handle>();
            //状态->执行
            statusMap.Add(EdgeStep.StatusNone, () =>
            {
                status = EdgeStep.StatusNone;
            });
            statusMap.Add(EdgeStep.BottomLeft, () =>
            {
                DrawStatus(EdgeStep.BottomLeft);
                status = EdgeStep.BottomLeft;
            });
            statusMap.Add(EdgeStep.NoLeftTouch, () =>
            {
                DrawStatus(EdgeStep.NoLeftTouch);
                status = EdgeStep.NoLeftTouch;
            });
            statusMap.Add(EdgeStep.BottomRight, () =>
            {
                DrawStatus(EdgeStep.BottomRight);
                status = EdgeStep.BottomRight;
            });
            statusMap.Add(EdgeStep.NoRightTouch, () =>
            {
                DrawStatus(EdgeStep.NoRightTouch);
                status = EdgeStep.NoRightTouch;
            });
            statusMap.Add(EdgeStep.FitEdge, () =>
            {
                DrawStatus(EdgeStep.FitEdge);
                status = EdgeStep.FitEdge;
                FitCameraEdge();
            });
            deviceManager = null;
            // The StatusNone handler raises no event, so this works before DrawStatus has any
            // subscribers.
            SetStatus(EdgeStep.StatusNone);
        }

        #endregion CameraEdge

        /// <summary>
        /// 计算特定点相对校正区矩形的弧度(可优化)
        /// </summary>
        /// <param name="validArea">校正区矩形</param>
        /// <param name="point">参考点</param>
        /// <returns>弧度</returns>
        private float GetRadian(X_RectangleF validArea, X_PointD point)
        {
            float cx = (validArea.MinX + validArea.MaxX) / 2f;
            float cy = (validArea.MinY + validArea.MaxY) / 2f;
            float minX = validArea.MinX, maxX = validArea.MaxX;
            float minY = validArea.MinY, maxY = validArea.MaxY;
            double px = point.X, py = point.Y;

            // Picks the corner diagonally opposite the point; a coordinate equal to the centre
            // picks MaxX or MaxY. Example: an area of 0–100 by 0–50 and a camera at (-5, 55) give
            // corner (100, 0) and Atan2(-55, 105) ≈ -0.482 rad.
            double x = px > cx ? minX : maxX;
            double y = py > cy ? minY : maxY;

            return (float)Math.Atan2(y - py, x - px);
        }

        public ScreenParameter screenParam;

        /// <summary>
        /// 计算高光角度（以倾斜线与y轴正方方向逆时针形成的角度为单位），结果输出到cameraEdge
        /// </summary>
        private void CalculateCameraEdge(out CameraEdge[] cameraEdge)
        {
            List<CameraEdge> cameraEdgeList = new List<CameraEdge>();
            // Results are appended in the order FilterDeviceID yields up-down devices. Each is
            // built from one pair: the angle to the opposite corner and the median range for the
            // camera's side.
            foreach (DeviceID id in DeviceIDHelper.FilterDeviceID(DeviceUsageType.UpDown, deviceManager.DeviceIDCollection))
            {
                int deviceID = (int)id;
                X_RectangleF validArea = new X_RectangleF();
                validArea.MinX = screenParam.ActiveArea.MinX;
                validArea.MaxX = screenParam.ActiveArea.MaxX;
                validArea.MinY = screenParam.ActiveArea.MinY;
                validArea.MaxY = screenParam.ActiveArea.MaxY;
                X_PointD point = new X_PointD();
                point.X = screenParam.CameraAttribute[deviceID].Position.X;
                point.Y = screenParam.CameraAttribute[deviceID].Position.Y;
                float radian = GetRadian(validArea, point);
                RadianTouchRangePair[] pair = new RadianTouchRangePair[1];
                pair[0] = RadianTouchRangePair.Default;
                pair[0].radian = radian;
                pair[0].touch = GetRange(point.X);
                CameraEdge ce = default(CameraEdge);
                FitHelper.CalculateCameraEdge(screenParam.CameraAttribute[deviceID], cpec.Data[deviceID].CameraParameter, pair, ref ce);
                cameraEdgeList.Add(ce); // 在 cameraEdge 结果格式整理好前 是列表元素赋值
            }
            cameraEdge = cameraEdgeList.ToArray();
        }

        private void FitCameraEdge()
        {
            try
            {
                CameraEdge[] cameraEdge;
                CalculateCameraEdge(out cameraEdge);
                foreach (DeviceID id in DeviceIDHelper.FilterDeviceID(DeviceUsageType.UpDown, deviceManager.DeviceIDCollection))
                {
                    int deviceID = (int)id;
                    using (DeviceImageProcessorHelper helper = new DeviceImageProcessorHelper(deviceManager, id))
                    {
                        // Each edge is set twice: on the live context, and in the cached setting,
                        // which is loaded before the change and saved after it.
                        helper.DirectCommand.Context.SetEdge((float)cameraEdge[deviceID].Left, (float)cameraEdge[deviceID].Right, null);
                        helper.ByCacheCommand.LoadSetting();
                        helper.ByCacheCommand.Setting.SetEdge((float)cameraEdge[deviceID].Left, (float)cameraEdge[deviceID].Right, null);
                        helper.ByCacheCommand.SaveSetting();
                    }
                }
            }
            catch (Exception e)
            {
                OnSendError(string.Format("FitCameraEdge:{0}", e.Message));
            }
            finally
            {
                // Runs after success or failure, so every FitEdge ends with a reset and restart.
                deviceManager.Reset();
                OnRestartDevice();
            }
        }

        private void SetStatus(EdgeStep ts)
        {
            try
            {
                // Any exception from the lookup or the handler is reported with the step and not
                // rethrown.
                statusMap[ts]();
            }
            catch (Exception e)
            {
                OnSendError(string.Format("SetStatus {0}:{1}", ts, e.Message));
            }
        }

        // Double-Dispose
        ~CameraEdgeHelper()
        {
            this.Dispose();
        }

        protected override void OnStart(DeviceManager dm)
        {
            try
            {
                // screenParam must be set before BottomLeft, since the receive path reads it. If
                // loading fails on first start, status stays StatusNone and every frame is
                // ignored.
                this.screenParam = dm.GetCcbParameters().ScreenParameter;
                SetStatus(EdgeStep.BottomLeft);
            }
            catch (Exception ex)
            {
                OnSendError(string.Format("Start:{0}", ex.Message));
            }
        }

        /// <summary>
        /// 策略模式，返回用于定位的设备 ID
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private DeviceID GetEdgeDeviceID(EdgeStep status)
        {
            // Judged from camera 0 alone. With camera 0 in the left half, BottomLeft reads device
            // 1 and BottomRight reads device 0; otherwise the two swap.
            bool isCameraEdgeLeft = screenParam.CameraAttribute[0].Position.X <= screenParam.ActiveArea.MaxX / 2;
            switch (status)
            {
                case EdgeStep.BottomLeft:
                    return isCameraEdgeLeft ? DeviceID.DeviceID1 : DeviceID.DeviceID0;
                case EdgeStep.BottomRight:
                    return isCameraEdgeLeft ? DeviceID.DeviceID0 : DeviceID.DeviceID1;
                default:
                    return DeviceID.DeviceIDNone;
            }
        }

        protected override void OnReceiveRaw(byte deviceId, byte frameIndex, ProcessedImageCodeHelper.PollingData pollingData)
        {
            base.OnReceiveRaw(deviceId, frameIndex, pollingData);

            if (status == EdgeStep.StatusNone || status == EdgeStep.FitEdge) return;

            if (pollingData.Type != ProcessedImageCodeHelper.PollingDataType.ProcessedImageCodeData) return;

            DateTime now = DateTime.Now;
            // A lift is only noticed when a frame arrives, so the step moves on at the first
            // processed frame after a 200 ms gap in frames that held a range.
            if (now - lastReceive >= MAX_TIME_SPAN)
            {
                //超过200毫秒没有新数据，认为触摸已离开，进入下一步
                if (status == EdgeStep.NoLeftTouch)
                {
                    SetStatus(EdgeStep.BottomRight);
                }
                else if (status == EdgeStep.NoRightTouch)
                {
                    SetStatus(EdgeStep.FitEdge);
                }
            }

            TouchRanges rct = default(TouchRanges);
            FitHelper.GetTouchRanges(pollingData.Data.ProcessedImageCodeTouch, ref rct); //接收信号解包
            // Returns before lastReceive is updated, so empty frames let the gap grow.
            if (rct.count == 0) return;
            lastReceive = now;
            // Multi-range frames keep the lift timer fresh but are not collected.
            if (rct.count > 1) return;
            if (status == EdgeStep.BottomLeft)
            {
                // pushPoint turns true once enough ranges are held, which moves on to waiting for
                // the lift.
                if (deviceId == (byte)GetEdgeDeviceID(EdgeStep.BottomLeft) && edcLeft.pushPoint(rct.Data[0]))
                    SetStatus(EdgeStep.NoLeftTouch);
            }
            // Not an else: the frame that moved NoLeftTouch to BottomRight above can already be
            // collected here.
            if (status == EdgeStep.BottomRight)
            {
                if (deviceId == (byte)GetEdgeDeviceID(EdgeStep.BottomRight) && edcRight.pushPoint(rct.Data[0]))
                    SetStatus(EdgeStep.NoRightTouch);
            }
        }
    }
}
