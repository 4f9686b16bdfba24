/*
 * Shared plumbing of the device stand-ins: a pseudo-terminal pair in raw mode, which stands in for
 * a device node (/dev/hidrawN, /dev/ttyACMn) once SysfsDevice has bind-mounted its slave there.
 * The stand-in keeps the slave open too, so the master never sees a hang-up when the program
 * closes and reopens the node. With minRead > 1 (VMIN) a reader on the slave side waits until
 * that many bytes are there, so a HID report of that size always arrives in one read.
 */
using System.Runtime.InteropServices;

namespace DeviceStubs
{
    public sealed class Pty : IDisposable
    {
        private const int O_RDWR = 0x0002, O_NOCTTY = 0x0100, O_CLOEXEC = 0x80000;
        private const short POLLIN = 0x0001;
        private const int TCSANOW = 0, VTIME = 5, VMIN = 6, CcOffset = 17;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buf, nuint len);
        [DllImport("libc", SetLastError = true)] private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern long read(int fd, byte[] buf, nuint count);
        [DllImport("libc", SetLastError = true)] private static extern long write(int fd, byte[] buf, nuint count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, nuint nfds, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        /// <summary>The master side, which the stand-in reads and writes.</summary>
        public int MasterFd { get; private set; } = -1;
        /// <summary>The slave's own path, /dev/pts/N: SysfsDevice bind-mounts it over the device node.</summary>
        public string SlavePath { get; }
        private int slaveFd = -1;

        private Pty(int master, string slavePath, int slave)
        {
            MasterFd = master;
            SlavePath = slavePath;
            slaveFd = slave;
        }

        /// <summary>A new pair in raw mode; minRead is the slave side's VMIN (1 for a serial port, 64 for a HID report).</summary>
        public static Pty Open(int minRead = 1)
        {
            int master = posix_openpt(O_RDWR | O_NOCTTY | O_CLOEXEC);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("posix_openpt failed: errno " + Marshal.GetLastPInvokeError());
            var name = new byte[128];
            if (ptsname_r(master, name, (nuint)name.Length) != 0)
                throw new IOException("ptsname_r failed");
            string path = System.Text.Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            int slave = open(path, O_RDWR | O_NOCTTY | O_CLOEXEC);
            if (slave < 0)
                throw new IOException("open " + path + " failed: errno " + Marshal.GetLastPInvokeError());
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            termios[CcOffset + VMIN] = (byte)minRead;
            termios[CcOffset + VTIME] = 0;
            if (tcsetattr(slave, TCSANOW, termios) != 0)
                throw new IOException("tcsetattr failed: errno " + Marshal.GetLastPInvokeError());
            return new Pty(master, path, slave);
        }

        /// <summary>Waits up to timeoutMs for bytes from the program; true when some are there.</summary>
        public bool WaitReadable(int timeoutMs)
        {
            var fds = new PollFd { fd = MasterFd, events = POLLIN };
            return poll(ref fds, 1, timeoutMs) > 0 && (fds.revents & POLLIN) != 0;
        }

        /// <summary>Reads what the program wrote: up to count bytes into buffer at offset, 0 after timeoutMs without data.</summary>
        public int Read(byte[] buffer, int offset, int count, int timeoutMs)
        {
            if (!WaitReadable(timeoutMs)) return 0;
            var tmp = new byte[count];
            long n = read(MasterFd, tmp, (nuint)count);
            if (n <= 0) return 0;
            Array.Copy(tmp, 0, buffer, offset, n);
            return (int)n;
        }

        /// <summary>Reads exactly count bytes (one report the program wrote); false when the wait runs out first.</summary>
        public bool ReadExact(byte[] buffer, int count, int timeoutMs)
        {
            var deadline = Environment.TickCount64 + timeoutMs;
            int got = 0;
            while (got < count)
            {
                int left = (int)(deadline - Environment.TickCount64);
                if (left <= 0) return false;
                got += Read(buffer, got, count - got, left);
            }
            return true;
        }

        /// <summary>Sends bytes to the program.</summary>
        public void Write(byte[] data) => Write(data, data.Length);

        public void Write(byte[] data, int length)
        {
            var tmp = data.Length == length ? data : data[..length];
            if (write(MasterFd, tmp, (nuint)length) != length)
                throw new IOException("pty write failed: errno " + Marshal.GetLastPInvokeError());
        }

        public void Dispose()
        {
            if (slaveFd >= 0) { close(slaveFd); slaveFd = -1; }
            if (MasterFd >= 0) { close(MasterFd); MasterFd = -1; }
        }
    }
}
