/*
 * Runs two demonstrations in turn: a property-change listener that prints a thermometer's new
 * reading, then a loopback TCP exchange in which a server answers a client's bytes reversed.
 * Thermometer raises change notifications through the Set helper of its base class. ReverseMaker
 * builds the reply for each command the server receives. Main subscribes and starts the listener
 * before changing the property, and starts the server before the client connects, so neither the
 * change nor the request arrives with nobody listening.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Velrano.CommonUtilities.ComponentModel;
using Velrano.CommonUtilities.Net;
using Velrano.CommonUtilities.Net.Socket;

namespace Velrano.CommonUtilities.Example
{
    public class Thermometer : NotificationObject
    {
        private double celsius;

        public double Celsius { get => this.celsius; set => this.Set(ref this.celsius, value); }
    }

    /// <summary>
    /// Answers every request with the same text reversed.
    /// </summary>
    public class ReverseMaker : ISocketResponseMaker
    {
        public bool MakeResponse(EndPoint remoteEndPoint, byte[] command, out byte[] response)
        {
            // Cloning leaves the received command untouched while the copy is reversed in place,
            // so "hello" becomes "olleh". Returning true asks for the copy to be sent back.
            response = (byte[])command.Clone();
            Array.Reverse(response);
            return true;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var thermometer = new Thermometer();
            using (var listener = new PropertyChangedListener(thermometer))
            {
                listener.AddHandler((sender, e) => Console.WriteLine("{0} changed to {1}", e.PropertyName, thermometer.Celsius), nameof(Thermometer.Celsius));
                listener.Start();
                thermometer.Celsius = 21.5;
            }

            // PortGetter supplies a free TCP port, so the loopback server does not collide with a
            // port that is already bound.
            var endPoint = new IPEndPoint(IPAddress.Loopback, PortGetter.GetAvailableTcpPort());
            using (var server = new AsyncnousTcpListener<ReverseMaker>(endPoint, new ReverseMaker()))
            using (var client = new TcpClient())
            {
                server.StartListening();
                client.Connect(endPoint);
                var stream = client.GetStream();
                var request = Encoding.ASCII.GetBytes("hello");
                stream.Write(request, 0, request.Length);
                var reply = new byte[request.Length];
                int read = 0, count;
                // One Read may return fewer bytes than asked for, so the loop keeps reading until
                // all five reply bytes are in or the stream ends with a zero-byte read.
                while (read < reply.Length && (count = stream.Read(reply, read, reply.Length - read)) > 0)
                    read += count;
                Console.WriteLine("TCP {0} answered: {1}", endPoint, Encoding.ASCII.GetString(reply));
                server.StopListening();
            }
        }
    }
}
