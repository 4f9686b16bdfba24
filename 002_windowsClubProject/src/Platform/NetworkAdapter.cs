/*
 * Names the PC's network adapter and its MAC address for registration and the health report. The
 * adapter is the one in use: working, with a real (Ethernet-style) hardware address, and
 * preferably with a default gateway. The text ends with the twelve hex digits of the MAC, which
 * registration cuts off and sends.
 */
using System.Linq;
using System.Net.NetworkInformation;

namespace windowsClubProject.Platform
{
    public static class NetworkAdapter
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(NetworkAdapter));

        // @example Describe() = "eth0 0050B6A1C2D3"; "" when no adapter has a MAC address
        public static string Describe()
        {
            try
            {
                NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                        && IsMac(n.GetPhysicalAddress().GetAddressBytes()))
                    // Working adapters first, then the ones with a way out, each kept in the
                    // system's order.
                    .OrderBy(n => n.OperationalStatus == OperationalStatus.Up ? 0 : 1)
                    .ThenBy(n => n.GetIPProperties().GatewayAddresses.Count > 0 ? 0 : 1)
                    .FirstOrDefault();
                return adapter == null ? "" : adapter.Name + " " + adapter.GetPhysicalAddress();
            }
            catch (System.Exception ex)
            {
                log.Info("Couldn't read the network adapters: " + ex.Message);
                return "";
            }
        }

        // six bytes, not all zero
        private static bool IsMac(byte[] address) => address.Length == 6 && address.Any(b => b != 0);
    }
}
