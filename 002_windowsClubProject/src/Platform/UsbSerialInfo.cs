/*
 * The USB adapter behind one serial port, as GetUsbSerialInfo reports it: the port, the vendor
 * and product IDs as upper-case hex, and the adapter's manufacturer and product names.
 */
namespace windowsClubProject.Platform
{
    public class UsbSerialInfo
    {
        public string Port { get; set; }
        public string VID { get; set; }
        public string PID { get; set; }
        public string Manufacturer { get; set; }
        public string Product { get; set; }
    }
}
