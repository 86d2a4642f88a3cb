/*
 * Checks IPv4 address text, and lists this machine's IPv4 addresses on up interfaces of one type
 * that lie in a server's subnet, found by masking both addresses with each local address's own
 * mask.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ManuelSetup.Util
{
    public class NetworkUtil
    {
        /// <summary>
        /// True for a dotted IPv4 address of four numbers from 0 to 255, such as "192.168.1.2".
        /// </summary>
        public static bool isValidateIPv4(string ip)
        {
            // Each octet allows 0 to 255 with no leading zeros: "01" and "256" both fail, as does
            // text with spaces or a fifth part.
            return ip != null && Regex.IsMatch(ip, @"^((25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)$");
        }

        /// <summary>
        /// This machine's IPv4 addresses on up interfaces of the given type that share a subnet with
        /// the server.
        /// </summary>
        public static string[] GetAllLocalIPv4(NetworkInterfaceType type, string serverIP)
        {
            List<string> list = new List<string>();
            // IPAddress.Parse throws when serverIP is not an address, and that exception leaves
            // this method.
            byte[] server = IPAddress.Parse(serverIP).GetAddressBytes();
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType != type || item.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily != AddressFamily.InterNetwork || ip.IPv4Mask == null)
                    {
                        continue;
                    }
                    byte[] local = ip.Address.GetAddressBytes();
                    byte[] mask = ip.IPv4Mask.GetAddressBytes();
                    bool same = true;
                    for (int i = 0; i < 4; i++)
                    {
                        same &= (local[i] & mask[i]) == (server[i] & mask[i]);
                    }
                    if (same)
                    {
                        list.Add(ip.Address.ToString());
                    }
                }
            }
            return list.ToArray();
        }
    }
}
