using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace lorriRo.Data
{
    /// <summary>
    /// This class encapsulates logic for making a hole to receive a broadcast response.
    /// </summary>
    public static class HolePuncher
    {
        /// <summary>
        /// Computed once and cached. A null result is not cached, so the next call tries again.
        /// </summary>
        static IPAddress _localHostIp;
        /// <summary>
        /// A port is recorded before the attempt, so a failed attempt is not retried for that port
        /// in this session.
        /// </summary>
        static List<int> _portsAppliedDuringThisSession = new List<int>();


        /// <summary>
        /// Figure out what the first IPv4 address for this computer is.
        /// </summary>
        static IPAddress HostIp
        {
            // Does a DNS lookup on every access and returns the first IPv4 address in list order.
            get
            {
                string hostName = Dns.GetHostName();
                IPHostEntry hostEntry = Dns.GetHostEntry(hostName);
                IPAddress[] myIpAddresses = hostEntry.AddressList;
                for (int ii = 0; ii < myIpAddresses.Length; ii++)
                {
                    IPAddress ipAddress = myIpAddresses[ii];

                    if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ipAddress;
                    }
                }

                Log.Warn("Unable to get the host IP address from ", hostName, hostEntry.AddressList.Length);

                return null; //if not found
            }
        }

        /// <summary>
        /// Returns the host's IPv4 address with the last octet set to 1, or null if there is none
        /// or the host address already ends in 1.
        /// </summary>
        static IPAddress HostZeroConfigurationIp
        {
            get
            {
                IPAddress defaultHostIp = HostIp;
                if (defaultHostIp != null)
                {
                    byte[] octets = defaultHostIp.GetAddressBytes();

                    if (octets.Length == 4 && octets[3] != 1)
                    {
                        octets[3] = 1;
                        return new IPAddress(octets);
                    }

                    Log.Warn("Found an IPv6 address in data sharing: ", octets.Length);
                }

                return null;
            }
        }

        /// <summary>
        /// Sends a packet from the given port so the local system will accept UDP broadcasts on it.
        /// 
        /// This is only done the first time a port is received so we don't do it repeatedly.
        /// </summary>
        /// <param name="port">Port number to start listening on.</param>
        public static void PunchHole(int port)
        {
            if (_portsAppliedDuringThisSession.Contains(port))
                return;       // Quick exit - no need to repeatedly send data

            _portsAppliedDuringThisSession.Add(port);
            // Negative ports are recorded too, so repeat calls stop at the first check.
            if (port < 0)
            {
                Log.Info("Port is negative, so no firewall port needs opened for it");
                return;       // We listen for negative numbers, but must not set any port in the firewall.
            }

            try
            {
                // DNS errors from HostIp end up in the outer catch.
                if (_localHostIp == null)
                {
                    _localHostIp = HostZeroConfigurationIp;
                    if (_localHostIp == null)
                    {
                        Log.Warn("Unable to determine the local host interface in HolePuncher.  Bailing out on making a hole!");
                        return;
                    }
                }

                try
                {
                    IPEndPoint endPoint = new IPEndPoint(_localHostIp, port);
                    // Binding throws if another socket already holds this port without address
                    // reuse. The inner catch logs that, and the port stays recorded.
                    using (UdpClient udpClient = new UdpClient(port))
                    {
                        udpClient.EnableBroadcast = true;
                        byte[] sendBuffer = new byte[] { 1, 2 };

                        // This temporary UDP packet won't necessarily go anywhere but
                        // lets the local system accept other UDP broadcasts on this port.
                        udpClient.Send(sendBuffer, sendBuffer.Length, endPoint);

                        udpClient.Close();
                        Log.Info("Made a Udp Hole for app data sharing on Port ", port);
                    }

                    Thread.Sleep(100);
                }
                catch (Exception ex)
                {
                    // Log the error, but we don't need to fail everything because this time it did not create the hole
                    Log.ErrorLimited("Trying to create a firewall hole for UDP packets", ex);
                }

            }
            catch (Exception ex)
            {
                Log.Warn("Could not punch a hole to receive lorriRo Data Sharing broadcasts for Port ", port, ex.Message);
            }
        }
    }
}
