/*
 * The operating system seen from the program: where its data lives, who runs it, how busy the PC
 * is, other running copies, the serial ports and their USB adapters, opening files and links,
 * keeping the PC awake and starting the program again. WindowsSystem and LinuxSystem implement it,
 * and PlatformServices.System holds the one for this PC.
 */
using System.Collections.Generic;

namespace windowsClubProject.Platform
{
    public interface ISystemPlatform
    {
        string DefaultDataRoot();
        string OsDescription();
        string RuntimeDescription();
        string UserName();
        string QualifiedUserName();
        float CpuPercent();
        float AvailableRamMb();
        List<int> FindOtherInstances();
        string[] GetPortNames();
        List<UsbSerialInfo> GetUsbSerialInfo();
        List<SerialPortChoice> GetPortChoices();
        string DescribePort(string value);
        string PortDevice(string value);
        bool PortGone(string value, string openedDevice);
        void OpenWithDesktop(string target);
        void KeepSystemAwake();
        void ScheduleRestart(string exe, string[] args);
    }
}
