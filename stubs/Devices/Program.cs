/*
 * Stand-ins for the devices the program talks to, run as one console program inside the private
 * mount namespace of stubs/run-with-stand-ins.sh. The first argument picks the device:
 *   mk4     the MK4 dock on USB HID (master tower, optionally a second tower)   Mk4Dock.cs
 *   reader  a card reader on a serial port                                     CardReader.cs
 *   mk3     the MK3 dock on a serial port                                      Mk3Dock.cs
 *   dongle  the band-firmware update dongle on a USB serial port               DongleStub.cs
 * Each takes its orders through its control socket (Control.cs); "send <name> <command...>"
 * passes one command to a running stand-in and prints its answer.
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
                case "mk3": return Mk3Dock.Run(args);
                case "dongle": return DongleStub.Run(args);
                case "send" when args.Length > 2:
                    string answer = Control.Send(args[1], string.Join(' ', args[2..]));
                    Console.WriteLine(answer);
                    return answer != null && answer.StartsWith("ok") ? 0 : 1;
                default:
                    Console.Error.WriteLine("usage: DeviceStubs mk4|reader|mk3|dongle [options] | send <name> <command...>");
                    return 2;
            }
        }
    }
}
