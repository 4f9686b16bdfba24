/*
 * One opened dock board. Reports go out and come back as 65-byte buffers whose first byte is the
 * report id (0). Read waits up to a timeout and says through deviceGone when the board has been
 * unplugged; Dispose closes it.
 */
using System;

namespace windowsClubProject.Platform
{
    public interface IHidDevice : IDisposable
    {
        string DevicePath { get; }

        bool Write(byte[] buffer, int length);

        bool Read(byte[] buffer, int timeoutMs, out bool deviceGone);
    }
}
