/*
 * A dock board opened on Windows through HidSharp. Enumerate lists the HID devices with their
 * paths and USB IDs, and Open returns an instance that holds the HidStream. Reports go out and
 * come back with their report id in the first byte, as on Linux. A read that times out leaves the
 * device open; any other read failure means the board was unplugged or closed. After Dispose every
 * call fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace windowsClubProject.Platform
{
    /// <summary>
    /// A control box opened through HidSharp's HidStream.
    /// </summary>
    public sealed class WindowsHidDevice : IHidDevice
    {
        /// <summary>
        /// The Windows device interface path HidSharp lists the box under.
        /// </summary>
        public string DevicePath { get; }

        /// <summary>
        /// Null once disposed, so later calls fail at once.
        /// </summary>
        private HidStream stream;

        private WindowsHidDevice(string devicePath, HidStream stream)
        {
            this.DevicePath = devicePath;
            this.stream = stream;
        }

        /// <summary>
        /// Every HID device with its vendor and product id, sorted by path.
        /// </summary>
        public static List<HidDeviceInfo> Enumerate()
        {
            var devices = new List<HidDeviceInfo>();
            foreach (HidDevice device in DeviceList.Local.GetHidDevices())
            {
                devices.Add(new HidDeviceInfo(device.DevicePath, (ushort)device.VendorID, (ushort)device.ProductID));
            }
            devices.Sort((a, b) => string.CompareOrdinal(a.DevicePath, b.DevicePath));
            return devices;
        }

        public static WindowsHidDevice Open(string devicePath, out string error)
        {
            error = null;
            try
            {
                HidDevice device = DeviceList.Local.GetHidDevices().FirstOrDefault(d => d.DevicePath == devicePath);
                if (device == null)
                {
                    error = "not found";
                    return null;
                }
                // Open throws with the reason, for example when another program holds the box.
                return new WindowsHidDevice(devicePath, device.Open());
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        public bool Write(byte[] buffer, int length)
        {
            HidStream s = stream;
            if (s == null)
            {
                return false;
            }
            try
            {
                // buffer[0] is the report id, 0 for the boards' unnumbered reports.
                s.Write(buffer, 0, length);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Read(byte[] buffer, int timeoutMs, out bool deviceGone)
        {
            deviceGone = false;
            HidStream s = stream;
            if (s == null)
            {
                deviceGone = true;
                return false;
            }
            try
            {
                s.ReadTimeout = timeoutMs;
                // One input report per read, with its report id first, so a 64-byte report arrives
                // as 65 bytes starting with 0.
                byte[] raw = new byte[Math.Max(buffer.Length, s.Device.GetMaxInputReportLength())];
                int n = s.Read(raw, 0, raw.Length);
                if (n <= 0)
                {
                    deviceGone = true;
                    return false;
                }
                Array.Copy(raw, 0, buffer, 0, Math.Min(n, buffer.Length));
                return true;
            }
            catch (TimeoutException)
            {
                // Nothing arrived in time; the box is still there.
                return false;
            }
            catch
            {
                // An I/O error or a closed stream: the box was unplugged or closed.
                deviceGone = true;
                return false;
            }
        }

        public void Dispose()
        {
            HidStream s = stream;
            stream = null;
            s?.Dispose();
        }
    }
}
