/*
 * Checks PortGetter's search for free TCP and UDP ports within a range: ports it has handed out
 * are not handed out again, ports bound by other sockets are skipped, and a failed search throws
 * or returns false with port 0.
 */
using System.Net;
using System.Net.Sockets;
using Velrano.CommonUtilities.Net;
using Xunit;

namespace Velrano.CommonUtilities.Tests
{
    public class PortGetterTests
    {
        [Fact]
        public void PortGetter_HandsOutEachFreePortOncePerReservation()
        {
            // A search that starts at the port just returned must find a larger one, and a range
            // made of that port alone must find nothing, so a handed-out port is not returned
            // twice.
            int tcp = PortGetter.GetAvailableTcpPort(41000, 41999);
            Assert.True(PortGetter.TryGetAvailableTcpPort(out int nextTcp, tcp, 41999));
            int udp = PortGetter.GetAvailableUdpPort(41000, 41999);
            Assert.True(PortGetter.TryGetAvailableUdpPort(out int nextUdp, udp, 41999));

            Assert.InRange(tcp, 41000, 41999);
            Assert.InRange(udp, 41000, 41999);
            Assert.True(nextTcp > tcp);
            Assert.True(nextUdp > udp);
            Assert.Throws<AvailablePortNotFoundException>(() => PortGetter.GetAvailableTcpPort(tcp, tcp));
            Assert.Throws<AvailablePortNotFoundException>(() => PortGetter.GetAvailableUdpPort(udp, udp));
        }

        [Fact]
        public void PortGetter_SkipsPortsInUse()
        {
            // Port 0 lets the system pick a free port. Keeping the listener and the client open
            // holds those ports in use for the checks below.
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            using (var udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int tcp = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
                int udp = ((IPEndPoint)udpClient.Client.LocalEndPoint).Port;

                Assert.False(PortGetter.TryGetAvailableTcpPort(out int port, tcp, tcp));
                // When no port is found, the Try form returns false and sets the out value to 0.
                Assert.Equal(0, port);
                Assert.False(PortGetter.TryGetAvailableUdpPort(out port, udp, udp));
                Assert.Throws<AvailablePortNotFoundException>(() => PortGetter.GetAvailableTcpPort(tcp, tcp));
            }
            tcpListener.Stop();
        }
    }
}
