/*
 * Checks DeviceHelper against the host: the MAC address must belong to an Ethernet interface, the
 * IP must be one of the host's IPv4 addresses, and GetTeamViewerId must give 0.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DeviceService.Tests
{
    public class DeviceHelperTests
    {
        [Fact]
        public void HostIdentityIsWhatTheMachineReports()
        {
            // Interface type 1 is Ethernet. Addresses are compared without colons and in upper
            // case, so 02:42:ac:11:00:02 becomes 0242AC110002.
            var ethernetAddresses = Directory.GetDirectories("/sys/class/net")
                .Where(d => File.ReadAllText(Path.Combine(d, "type")).Trim() == "1")
                .Select(d => File.ReadAllText(Path.Combine(d, "address")).Trim().Replace(":", "").ToUpperInvariant());
            Assert.Contains(DeviceHelper.GetMacAddress(), ethernetAddresses);

            var ip = IPAddress.Parse(DeviceHelper.GetIpAddress());
            Assert.Equal(AddressFamily.InterNetwork, ip.AddressFamily);
            Assert.Contains(ip, Dns.GetHostAddresses(Dns.GetHostName()));

            Assert.Equal(0, DeviceHelper.GetTeamViewerId());
        }
    }
}
