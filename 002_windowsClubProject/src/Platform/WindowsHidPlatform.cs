/*
 * Lets the dock boards be found and opened on Windows. It only forwards to WindowsHidDevice, which
 * goes through the HidSharp package.
 */
using System.Collections.Generic;

namespace windowsClubProject.Platform
{
    /// <summary>
    /// Windows backend for the dock boards, through HidSharp.
    /// </summary>
    public sealed class WindowsHidPlatform : IHidPlatform
    {
        public List<HidDeviceInfo> Enumerate()
            => WindowsHidDevice.Enumerate();

        public IHidDevice Open(string devicePath, out string error)
            => WindowsHidDevice.Open(devicePath, out error);

        /// <summary>
        /// Shown with open errors; on Windows a board that is listed but won't open is usually held
        /// by another program.
        /// </summary>
        public string OpenFailureHint => "Close any other program that uses the docking station, or unplug its USB cable and plug it in again.";
    }
}
