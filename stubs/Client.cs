// Stand-in for the maker's Gardenor.Otd.Client, not the real SDK: the controller base that starts
// the replayed device and hands its frames on, and the image-processor commands that set the edges.
using System;
using System.Threading;

using Gardenor.Client.Helper;

namespace Gardenor.Otd.Client
{
    public abstract class DeviceControllerBase : IDisposable
    {
        protected DeviceManager deviceManager;
        protected CameraParameterCollection cpec;
        private DeviceDescription device;
        private volatile bool disposed;

        public event Action<string> SendMessage;
        public event Action<string> SendError;
        public event Action<DeviceDescription> RestartDevice;

        /// <summary>
        /// Creates the manager, switches the device into the polling modes that deliver raw codes,
        /// loads the camera parameters and calls OnStart; then a background thread delivers a
        /// frame every 10 ms, one call per camera, until Dispose or a reset of the device.
        /// </summary>
        public void Start(DeviceDescription device)
        {
            this.device = device;
            DeviceManager manager = DeviceManager.Create(device);
            deviceManager = manager;
            manager.SetTouchScreenDataMode(TouchScreenDataMode.ProcessedImageCode);
            manager.SetTouchScreenWorkingMode(TouchScreenWorkingMode.Polling);
            cpec = manager.GetCameraParameters();
            OnStart(manager);
            var thread = new Thread(() => Poll(manager));
            thread.IsBackground = true;
            thread.Start();
        }

        private void Poll(DeviceManager manager)
        {
            byte frameIndex;
            ProcessedImageCodeHelper.ProcessedImageCode[] codes;
            while (!disposed)
            {
                Thread.Sleep(10);
                if (!manager.ReadFrame(out frameIndex, out codes))
                    break;
                for (int i = 0; i < codes.Length && !disposed; ++i)
                {
                    var data = new ProcessedImageCodeHelper.PollingData { Type = ProcessedImageCodeHelper.PollingDataType.ProcessedImageCodeData };
                    data.Data.ProcessedImageCodeTouch = codes[i];
                    try
                    {
                        OnReceiveRaw((byte)i, frameIndex, data);
                    }
                    catch (Exception e)
                    {
                        OnSendError(e.Message);
                    }
                }
            }
        }

        public bool IsSameDevice(DeviceDescription other)
        {
            return device != null && other != null && device.Path == other.Path;
        }

        protected virtual void OnStart(DeviceManager dm)
        {
        }

        protected virtual void OnReceiveRaw(byte deviceId, byte frameIndex, ProcessedImageCodeHelper.PollingData pollingData)
        {
        }

        protected void OnSendMessage(string message)
        {
            if (SendMessage != null)
                SendMessage(message);
        }

        protected void OnSendError(string error)
        {
            if (SendError != null)
                SendError(error);
        }

        protected void OnRestartDevice()
        {
            if (RestartDevice != null)
                RestartDevice(device);
        }

        /// <summary>
        /// Only tells the frame thread to stop; it never waits for it, and may be called again.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
        }
    }

    public class DeviceImageProcessorHelper : IDisposable
    {
        public DeviceImageProcessorHelper(DeviceManager manager, DeviceID id)
        {
            DirectCommand = new ImageProcessorDirectCommand { Context = new ImageProcessorSetting(manager, id) };
            ByCacheCommand = new ImageProcessorByCacheCommand(manager, id);
        }

        public ImageProcessorDirectCommand DirectCommand { get; private set; }
        public ImageProcessorByCacheCommand ByCacheCommand { get; private set; }

        public void Dispose()
        {
        }
    }

    public class ImageProcessorDirectCommand
    {
        /// <summary>
        /// The live context: a change takes effect on the device at once.
        /// </summary>
        public ImageProcessorSetting Context { get; internal set; }
    }

    public class ImageProcessorByCacheCommand
    {
        private readonly DeviceManager manager;
        private readonly DeviceID id;

        internal ImageProcessorByCacheCommand(DeviceManager manager, DeviceID id)
        {
            this.manager = manager;
            this.id = id;
        }

        /// <summary>
        /// A copy of the saved setting, written back only by SaveSetting.
        /// </summary>
        public ImageProcessorSetting Setting { get; private set; }

        public void LoadSetting()
        {
            Setting = new ImageProcessorSetting(null, id) { Edge = manager.GetSavedEdge(id) };
        }

        public void SaveSetting()
        {
            manager.SetEdge(id, true, (float)Setting.Edge.Left, (float)Setting.Edge.Right);
        }
    }

    public class ImageProcessorSetting
    {
        private readonly DeviceManager manager;
        private readonly DeviceID id;

        /// <summary>
        /// With a manager each change goes to the device's live context; without, it stays in this copy.
        /// </summary>
        internal ImageProcessorSetting(DeviceManager manager, DeviceID id)
        {
            this.manager = manager;
            this.id = id;
        }

        internal CameraEdge Edge;

        /// <summary>
        /// The stand-in ignores the third argument, which the Tuner passes as null.
        /// </summary>
        public void SetEdge(float left, float right, object reserved)
        {
            Edge = new CameraEdge { Left = left, Right = right };
            if (manager != null)
                manager.SetEdge(id, false, left, right);
        }
    }
}
