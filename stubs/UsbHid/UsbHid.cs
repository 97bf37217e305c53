// Stand-in for the UsbHid USB HID library (not served): only what Sv2Updater calls. Devices are
// found through Linux hidraw: each /sys/class/hidraw/<name>/device/uevent whose HID_ID names the
// vendor and product gives the node /dev/<name>. The settings USBHID_SYSFS_ROOT and
// USBHID_DEV_ROOT move those two roots.
namespace UsbHid.USB
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    public static class DeviceDiscovery
    {
        public static int numberOfDevicesFound;

        public static string[] listOfDevicePathNames = new string[0];

        /// <summary>
        /// Finds the HID devices of the vendor and product, filling numberOfDevicesFound and listOfDevicePathNames.
        /// </summary>
        public static bool FindHidDevices(int vendorId, int productId)
        {
            string sysfsRoot = Environment.GetEnvironmentVariable("USBHID_SYSFS_ROOT") ?? "/sys/class/hidraw";
            string devRoot = Environment.GetEnvironmentVariable("USBHID_DEV_ROOT") ?? "/dev";
            List<string> paths = new List<string>();
            if (Directory.Exists(sysfsRoot))
            {
                foreach (string deviceFolder in Directory.GetDirectories(sysfsRoot).OrderBy(d => d, StringComparer.Ordinal))
                {
                    string uevent = Path.Combine(deviceFolder, "device", "uevent");
                    string hidId = File.Exists(uevent) ? File.ReadAllLines(uevent).FirstOrDefault(l => l.StartsWith("HID_ID=")) : null;
                    string[] ids = hidId?.Substring("HID_ID=".Length).Split(':');
                    if (ids != null && ids.Length == 3 &&
                        int.Parse(ids[1], NumberStyles.HexNumber) == vendorId && int.Parse(ids[2], NumberStyles.HexNumber) == productId)
                    {
                        paths.Add(Path.Combine(devRoot, Path.GetFileName(deviceFolder)));
                    }
                }
            }

            listOfDevicePathNames = paths.ToArray();
            numberOfDevicesFound = paths.Count;
            return numberOfDevicesFound > 0;
        }
    }
}

namespace UsbHid.USB.Classes
{
    using System;
    using Mono.Unix.Native;

    /// <summary>
    /// Report input and output on one HID device node.
    /// </summary>
    public sealed class HidDevice : IDisposable
    {
        private int handle;

        private HidDevice(int handle)
        {
            this.handle = handle;
        }

        /// <summary>
        /// Opens the device node; null when it can't be opened.
        /// </summary>
        public static HidDevice Open(string devicePath)
        {
            int handle = Syscall.open(devicePath, OpenFlags.O_RDWR | OpenFlags.O_NOCTTY);
            return handle < 0 ? null : new HidDevice(handle);
        }

        /// <summary>
        /// Writes one whole report.
        /// </summary>
        public unsafe bool WriteReport(byte[] report)
        {
            fixed (byte* data = report)
            {
                return Syscall.write(this.handle, data, (ulong)report.Length) == report.Length;
            }
        }

        /// <summary>
        /// Reads one whole report, waiting at most timeoutMilliseconds; false on timeout or error.
        /// </summary>
        public unsafe bool ReadReport(byte[] report, int timeoutMilliseconds)
        {
            int received = 0;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (received < report.Length)
            {
                int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                Pollfd[] poll = { new Pollfd { fd = this.handle, events = PollEvents.POLLIN } };
                if (left <= 0 || Syscall.poll(poll, 1, left) <= 0)
                {
                    return false;
                }

                fixed (byte* data = &report[received])
                {
                    long count = Syscall.read(this.handle, data, (ulong)(report.Length - received));
                    if (count <= 0)
                    {
                        return false;
                    }

                    received += (int)count;
                }
            }

            return true;
        }

        public void Dispose()
        {
            if (this.handle >= 0)
            {
                Syscall.close(this.handle);
                this.handle = -1;
            }
        }
    }
}
