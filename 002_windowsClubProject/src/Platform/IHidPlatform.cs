/*
 * Finds and opens the MK4 dock boards, which are USB HID devices. LinuxHidPlatform does it through
 * hidraw, WindowsHidPlatform through HidSharp; PlatformServices.Hid holds the one for this PC.
 */
using System.Collections.Generic;

namespace windowsClubProject.Platform
{
    public interface IHidPlatform
    {
        // Every HID device present now, with its path and USB IDs
        List<HidDeviceInfo> Enumerate();

        // The opened device, or null with the reason in error
        IHidDevice Open(string devicePath, out string error);

        // Shown after an open error: what to check on this platform
        string OpenFailureHint { get; }
    }
}
