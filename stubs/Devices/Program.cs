/*
 * Stand-ins for the devices the program talks to, run as one console program inside the private
 * mount namespace of stubs/run-with-stand-ins.sh. The first argument picks the device:
 *   mk4     the MK4 dock on USB HID (master tower, optionally a second tower)   Mk4Dock.cs
 *   reader  a card reader on a serial port                                     CardReader.cs
 * Each takes its orders through its control socket (Control.cs).
 */
namespace DeviceStubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "mk4": return Mk4Dock.Run(args);
                case "reader": return CardReader.Run(args);
                default:
                    Console.Error.WriteLine("usage: DeviceStubs mk4|reader [options]");
                    return 2;
            }
        }
    }
}
