/*
 * Lets the timing control boxes be found and used on Linux through the kernel's hidraw character
 * devices. LinuxHidPlatform only forwards to LinuxHidDevice: Enumerate reads each device's uevent
 * file in sysfs, and Open returns an instance that holds a libc file descriptor. That instance
 * then writes reports and reads them with poll and read until Dispose closes the descriptor, after
 * which every call fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace windowsClubProject.Platform
{
    /// <summary>
    /// Linux backend for the timing control boxes, through the kernel's hidraw devices.
    /// </summary>
    public sealed class LinuxHidPlatform : IHidPlatform
    {
        /// <summary>
        /// Lists the /dev/hidrawN devices.
        /// </summary>
        public List<HidDeviceInfo> Enumerate()
            => LinuxHidDevice.Enumerate();

        public IHidDevice Open(string devicePath, out string error)
            => LinuxHidDevice.Open(devicePath, out error);

        /// <summary>
        /// Shown with open errors; opening /dev/hidrawN with read and write access needs permission
        /// on the device.
        /// </summary>
        public string OpenFailureHint => "Check the udev rule in /etc/udev/rules.d/70-melviza.rules is installed.";
    }

    /// <summary>
    /// A control box opened as a /dev/hidrawN character device.
    /// Devices are listed from /sys/class/hidraw/hidraw*/device/uevent, whose HID_ID line reads
    /// bus:vendor:product, for example:
    ///   HID_ID=0003:000005F8:00000002
    /// </summary>
    public sealed class LinuxHidDevice : IHidDevice
    {
        /// <summary>
        /// libc flag values: open for read and write, and close the descriptor across exec.
        /// </summary>
        private const int O_RDWR = 0x0002, O_CLOEXEC = 0x80000;
        /// <summary>
        /// poll event bits: data ready, and the error, hang-up and bad-descriptor states that Read
        /// treats as the device gone.
        /// </summary>
        private const short POLLIN = 0x0001, POLLERR = 0x0008, POLLHUP = 0x0010, POLLNVAL = 0x0020;

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int open([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string pathname, int flags);
        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);
        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern long read(int fd, byte[] buf, nuint count);
        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern long write(int fd, byte[] buf, nuint count);
        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, nuint nfds, int timeout);

        /// <summary>
        /// The device's path, /dev/hidrawN.
        /// </summary>
        public string DevicePath { get; }
        /// <summary>
        /// -1 means closed; Dispose sets it back to -1 so that later calls fail at once.
        /// </summary>
        private int fd = -1;

        private LinuxHidDevice(string devicePath, int fd)
        {
            this.DevicePath = devicePath;
            this.fd = fd;
        }

        public bool IsOpen => fd >= 0;

        /// <summary>
        /// Every /dev/hidrawN with its vendor and product id, sorted by path.
        /// </summary>
        public static List<HidDeviceInfo> Enumerate()
        {
            var devices = new List<HidDeviceInfo>();
            if (!Directory.Exists("/sys/class/hidraw"))
            {
                return devices;
            }
            foreach (var dir in Directory.GetDirectories("/sys/class/hidraw"))
            {
                try
                {
                    var ueventPath = Path.Combine(dir, "device", "uevent");
                    if (!File.Exists(ueventPath))
                    {
                        continue;
                    }
                    foreach (var line in File.ReadAllLines(ueventPath))
                    {
                        if (!line.StartsWith("HID_ID="))
                        {
                            continue;
                        }
                        // In the example, the vendor part is "000005F8" and its last four hex
                        // digits "05F8" give 0x05F8; the product part "00000002" gives 2. A line
                        // without three parts ends the search for that device.
                        var parts = line.Substring(7).Split(':');
                        if (parts.Length != 3)
                        {
                            break;
                        }
                        ushort vendorId = Convert.ToUInt16(parts[1].Substring(parts[1].Length - 4), 16);
                        ushort productId = Convert.ToUInt16(parts[2].Substring(parts[2].Length - 4), 16);
                        devices.Add(new HidDeviceInfo("/dev/" + Path.GetFileName(dir), vendorId, productId));
                        break;
                    }
                }
                catch
                {
                }
            }
            // The sort is ordinal, so "/dev/hidraw10" comes before "/dev/hidraw2".
            devices.Sort((a, b) => string.CompareOrdinal(a.DevicePath, b.DevicePath));
            return devices;
        }

        public static LinuxHidDevice Open(string devicePath, out string error)
        {
            error = null;
            int fd = open(devicePath, O_RDWR | O_CLOEXEC);
            if (fd < 0)
            {
                // The errno is read right after the failed open and turned into text, for example
                // a permission error when no rule grants access.
                int errno = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
                error = System.Runtime.InteropServices.Marshal.GetPInvokeErrorMessage(errno) + " (errno " + errno + ")";
                return null;
            }
            return new LinuxHidDevice(devicePath, fd);
        }

        public bool Write(byte[] buffer, int length)
        {
            if (fd < 0)
            {
                return false;
            }
            // A short write or an error (-1) returns false; only a write of the full length
            // counts.
            return write(fd, buffer, (nuint)length) == length;
        }

        public bool Read(byte[] buffer, int timeoutMs, out bool deviceGone)
        {
            deviceGone = false;
            if (fd < 0)
            {
                deviceGone = true;
                return false;
            }
            var fds = new PollFd { fd = fd, events = POLLIN };
            // One descriptor is passed, and the wait lasts up to timeoutMs milliseconds. Zero
            // means timeout and a negative value means error; neither marks the device as gone.
            int result = poll(ref fds, 1, timeoutMs);
            if (result <= 0)
            {
                return false; // timeout, or EINTR
            }
            // An error, hang-up or invalid descriptor means the box was unplugged or closed.
            if ((fds.revents & (POLLERR | POLLHUP | POLLNVAL)) != 0)
            {
                deviceGone = true;
                return false;
            }
            // One HID report per read. A report that fills the buffer already starts with its report id;
            // a shorter one is unnumbered and is stored after a 0 report id.
            byte[] raw = new byte[buffer.Length];
            // raw is the same size as buffer, so a report that fills raw is copied as it is.
            long n = read(fd, raw, (nuint)raw.Length);
            if (n <= 0)
            {
                deviceGone = true;
                return false;
            }
            // With a 65-byte buffer, a 65-byte read is copied straight across, while a 64-byte
            // report is stored after a 0 in buffer[0], in bytes 1 to 64.
            if (n >= buffer.Length)
            {
                Array.Copy(raw, 0, buffer, 0, buffer.Length); // already tagged
            }
            else
            {
                buffer[0] = 0;                                // unnumbered
                Array.Copy(raw, 0, buffer, 1, Math.Min((int)n, buffer.Length - 1));
            }
            return true;
        }

        public void Dispose()
        {
            if (fd >= 0)
            {
                // Closing only once and then setting fd to -1 makes a second Dispose do nothing.
                close(fd);
                fd = -1;
            }
        }

        /// <summary>
        /// Same layout as libc's struct pollfd: an int descriptor followed by two shorts for
        /// requested and returned events.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }
    }
}
