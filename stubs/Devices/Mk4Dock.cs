/*
 * Stands in for the MK4 dock on USB HID (being written).
 */
namespace DeviceStubs
{
    public static class Mk4Dock
    {
        public static int Run(string[] args) => 2;
    }
}
