using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Velrano.CommonUtilities.Net
{
    /// <summary>
    /// Available port getter.
    /// </summary>
    public static class PortGetter
    {
        /// <summary>
        /// プロセス解放されたポート番号を、TIME_WAIT状態の規定時間内に、
        /// 再度取得してしまうことによって通信トラブルが起きるのを防止するための、
        /// TIME_WAIT状態規定値（単位：ミリ秒）。
        /// <see cref="http://postd.cc/will-kill-your-performance/"/>
        /// </summary>
        private const int ReservedTimeout = 5000;
        /// <summary>
        /// The default search range is 40000 through 65535.
        /// </summary>
        private const int MinPort = 40000;
        private const int MaxPort = 65535;

        /// <summary>
        /// There is one lock per protocol, so a TCP search and a UDP search never block each other.
        /// </summary>
        private static readonly ExclusingActionHelper TcpReservedPortNumberDicExclusingActionHelper = new ExclusingActionHelper();
        private static readonly ExclusingActionHelper UdpReservedPortNumberDicExclusingActionHelper = new ExclusingActionHelper();

        #region Static The Port Number of Tcp/Udp Is Already Reserved / Is in User Open Process

        /// <summary>
        /// 占有中のTCPポート番号と、[プロセス解放済]ためTIME_WAITを待つポート番号のWorking。
        /// <see cref="http://postd.cc/will-kill-your-performance/"/>
        /// </summary>
        private static readonly Dictionary<int, DateTime> ReservedTcpPortNumberDic = new Dictionary<int, DateTime>();

        /// <summary>
        /// 占有中のUDPポート番号と、[プロセス解放済]ためTIME_WAITを待つポート番号のWorking。
        /// <see cref="http://postd.cc/will-kill-your-performance/"/>
        /// </summary>
        private static readonly Dictionary<int, DateTime> ReservedUdpPortNumberDic = new Dictionary<int, DateTime>();

        #endregion

        /// <summary>
        /// Try to get available tcp port.
        /// </summary>
        /// <param name="port">Available port.</param>
        /// <param name="minPort">Minimum port number in the range to search for.</param>
        /// <param name="maxPort">Maximum port number in the range to search for.</param>
        /// <returns>Get result.</returns>
        public static bool TryGetAvailableTcpPort(out int port, int minPort = MinPort, int maxPort = MaxPort)
        {
            // Get active TCP connections.
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            // The snapshot of OS ports is taken outside the lock. A port taken by another process
            // after this point can still be returned.
            TcpConnectionInformation[] activeTcpConnections = ipGlobalProperties.GetActiveTcpConnections();
            // Get Active TCP Listener.
            IPEndPoint[] activeTcpListeners = ipGlobalProperties.GetActiveTcpListeners();

            // Make List.
            List<int> activePorts = new List<int>();
            // Both connected sockets and listeners count as busy, including sockets in TIME_WAIT
            // that are still reported as connections.
            activePorts.AddRange(activeTcpConnections.Select(tcpConnInfo => tcpConnInfo.LocalEndPoint.Port));
            activePorts.AddRange(activeTcpListeners.Select(listener => listener.Port));

            bool found = false;
            int foundPort = 0;

            TcpReservedPortNumberDicExclusingActionHelper.LockForWrite(() =>
            {
                // Reservations older than ReservedTimeout are dropped first, so a port can be
                // handed out again five seconds after it was last returned.
                RemoveTimeoverReservedPort(ReservedTcpPortNumberDic);
                for (int i = minPort; i <= maxPort; ++i)
                {
                    if (!activePorts.Contains(i) && !ReservedTcpPortNumberDic.ContainsKey(i))
                    {
                        foundPort = i;
                        found = true;
                        // The port is recorded before it is returned, so a concurrent caller
                        // within the timeout skips it even though nothing is bound to it yet.
                        ReservedTcpPortNumberDic.Add(i, DateTime.Now);
                        break;
                    }
                }
            });
            // When no port is free, or minPort is greater than maxPort, this returns false with
            // port set to 0.
            port = foundPort;
            return found;
        }

        /// <summary>
        /// Get available tcp port.
        /// </summary>
        /// <param name="minPort">Minimum port number in the range to search for.</param>
        /// <param name="maxPort">Maximum port number in the range to search for.</param>
        /// <returns>Available port.</returns>
        /// <exception cref="AvailablePortNotFoundException" />
        public static int GetAvailableTcpPort(int minPort = MinPort, int maxPort = MaxPort)
        {
            if (TryGetAvailableTcpPort(out int port, minPort, maxPort))
            {
                return port;
            }

            throw new AvailablePortNotFoundException();
        }

        /// <summary>
        /// Try to get available udp port.
        /// </summary>
        /// <param name="port">Available port.</param>
        /// <param name="minPort">Minimum port number in the range to search for.</param>
        /// <param name="maxPort">Maximum port number in the range to search for.</param>
        /// <returns>Get result.</returns>
        public static bool TryGetAvailableUdpPort(out int port, int minPort = MinPort, int maxPort = MaxPort)
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] udpConnInfoArray = ipGlobalProperties.GetActiveUdpListeners();

            // This query runs lazily, and each Contains inside the loop enumerates the array
            // again.
            IEnumerable<int> activePorts = udpConnInfoArray.Select(listener => listener.Port);

            bool found = false;
            int foundPort = 0;

            UdpReservedPortNumberDicExclusingActionHelper.LockForWrite(() =>
            {
                RemoveTimeoverReservedPort(ReservedUdpPortNumberDic);

                for (int i = minPort; i <= maxPort; ++i)
                {
                    if (!activePorts.Contains(i) && !ReservedUdpPortNumberDic.ContainsKey(i))
                    {
                        foundPort = i;
                        found = true;
                        ReservedUdpPortNumberDic.Add(i, DateTime.Now);
                        break;
                    }
                }
            });
            port = foundPort;
            return found;
        }

        /// <summary>
        /// Get available udp port.
        /// </summary>
        /// <param name="minPort">Minimum port number in the range to search for.</param>
        /// <param name="maxPort">Maximum port number in the range to search for.</param>
        /// <returns>Available port.</returns>
        /// <exception cref="AvailablePortNotFoundException" />
        public static int GetAvailableUdpPort(int minPort = MinPort, int maxPort = MaxPort)
        {
            if (TryGetAvailableUdpPort(out int port, minPort, maxPort))
            {
                return port;
            }

            throw new AvailablePortNotFoundException();
        }

        private static void RemoveTimeoverReservedPort(IDictionary<int, DateTime> target)
        {
            // ToList takes a copy of the expired entries, so removing them does not change the
            // collection while it is being enumerated.
            var removeTargetList = target.Where(pair => pair.IsTimeover(timeout: ReservedTimeout)).ToList();
            foreach (var removeTarget in removeTargetList)
            {
                target.Remove(removeTarget.Key);
            }
        }
    }

    internal static class ReservedPortNumberPairExt
    {
        internal static bool IsTimeover(this KeyValuePair<int, DateTime> target, int timeout)
        {
            // Uses local time, so a clock change can shorten or extend a reservation.
            return (DateTime.Now - target.Value).TotalMilliseconds > timeout;
        }
    }
}
