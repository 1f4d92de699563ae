/*
 * Polls DeviceManager.EnumDevices every 100 ms until at least one device is found, then passes
 * that list once to hd on the polling thread and returns. If no device ever appears, it never
 * ends.
 */
using System.Threading;

using Gardenor.Otd;

namespace Gardenor.Client.Tuner
{
    public class DeviceMonitor
    {
        public delegate void HandleDevice(DeviceDescription[] devices);

        public HandleDevice hd;

        public DeviceMonitor(HandleDevice hd)
        {
            this.hd = hd;
        }

        public void ThreadProc()
        {
            while (true)
            {
                DeviceDescription[] devices = DeviceManager.EnumDevices();
                if (devices.Length > 0) //有数据传入
                {
                    hd(devices); //调用委托对象
                    break;
                }
                Thread.Sleep(100); //没数据传入的话，就等100毫秒
            }
        }
    }
}
