/*
 * One HID device found by IHidPlatform.Enumerate: the path it opens by and its USB vendor and
 * product IDs. It is a value type, so a search that finds nothing gives a default entry whose
 * DevicePath is null.
 */
namespace windowsClubProject.Platform
{
    public readonly struct HidDeviceInfo
    {
        public HidDeviceInfo(string devicePath, ushort vendorId, ushort productId)
        {
            DevicePath = devicePath;
            VendorId = vendorId;
            ProductId = productId;
        }

        public string DevicePath { get; }
        public ushort VendorId { get; }
        public ushort ProductId { get; }
    }
}
