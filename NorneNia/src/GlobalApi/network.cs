using System;
using System.Net;
using System.Net.Sockets;

namespace NorneNia.GlobalApi
{
    public class network
    {
        /// <summary>
        /// The local address this machine uses to reach the server, "" when it cannot reach it.
        /// </summary>
        public static string getDeviceIp(string serverIp, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(serverIp, port).Wait(5000))
                    {
                        return "";
                    }
                    return ((IPEndPoint)client.Client.LocalEndPoint).Address.ToString();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
