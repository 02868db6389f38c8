/*
 * Checks that the program's private readStream keeps reading until the newline: a loopback peer
 * sends one reply in two writes 300 ms apart, and the method, reached by reflection, must return
 * both parts joined.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace NI_cycletime_csharp.Tests
{
    public class ReadStreamTests
    {
        [Fact]
        public void AReplyThatArrivesInTwoPiecesIsReadWhole()
        {
            // Port 0 lets the system choose a free port, so this test does not clash with the
            // fixed port 5025.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
                using (var server = listener.AcceptTcpClient())
                {
                    var serverStream = server.GetStream();
                    serverStream.Write(Encoding.ASCII.GetBytes("-0.5,0,"));
                    var rest = new Thread(() => { Thread.Sleep(300); serverStream.Write(Encoding.ASCII.GetBytes("-1,0\n")); });
                    rest.Start();
                    var readStream = Type.GetType("NI_cycletime_csharp.Program, NI_cycletime_csharp")
                        .GetMethod("readStream", BindingFlags.NonPublic | BindingFlags.Static);

                    var reply = (String)readStream.Invoke(null, new Object[] { client.GetStream(), client });

                    rest.Join();
                    Assert.Equal("-0.5,0,-1,0\n", reply);
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
