/*
 * Reads machine identity details: the MAC of an Ethernet adapter, an IPv4 address for the host
 * name and a numeric ID from the registry. The MAC and ID lookups catch and log their own errors
 * and fall back to an empty string or zero. The IP lookup returns the fixed text "NOT CONNECTED"
 * instead.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DeviceService
{
    public static class DeviceHelper
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static string GetMacAddress()
        {
            string MAC = string.Empty;
            try
            {
                // Takes the first Ethernet-type adapter in enumeration order, whether or not it is
                // up; Wi-Fi and other adapter types are skipped.
                NetworkInterface Network = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet).FirstOrDefault();

                if (Network != null)
                {
                    var physicalAddress = Network.GetPhysicalAddress();

                    if (physicalAddress != null)
                    {
                        MAC = physicalAddress.ToString();
                    }
                    else
                    {
                        logger.Error("Ethernet Network Interface lacks physical address");
                    }
                }
                else
                {
                    logger.Error("No Ethernet Network Interfaces found");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "GetMacAddress - An unhandled exception has occurred while determining MAC");
            }

            return MAC;
        }

        public static string GetIpAddress()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return "NOT CONNECTED";
            }

            // Exceptions from the DNS lookup are not caught here and reach the caller.
            var host = Dns.GetHostEntry(Dns.GetHostName());

            // Only IPv4 addresses qualify, so a host with only IPv6 addresses also yields "NOT
            // CONNECTED".
            var ip = host.AddressList.FirstOrDefault(p => p.AddressFamily == AddressFamily.InterNetwork);

            return ip?.ToString() ?? "NOT CONNECTED";
        }

        public static long GetTeamViewerId()
        {
            long tvid = 0;

            try
            {
                // Both paths are read in turn, so when both exist the second one's value is the
                // one returned.
                foreach (string registryPath in new[] { @"SOFTWARE\TeamViewer", @"SOFTWARE\Wow6432Node\TeamViewer" })
                {
                    using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryPath))
                    {
                        if (registryKey != null)
                        {
                            // A missing value converts from null to 0.
                            tvid = Convert.ToInt64(registryKey.GetValue("ClientID"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "GetTeamViewerId - An unhandled exception has occurred while attempting to get TVID");
            }
            return tvid;
        }
    }
}
