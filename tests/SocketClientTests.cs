/*
 * Exercises SocketClient against one in-process echo server on a free loopback port, shared by all
 * tests through a static field. Each test connects through connectedClient, which waits on
 * connectDone. The tests then check a refused connect, synchronous sends, ReadRespond progress,
 * asynchronous receive events, Reconnect and the socket shared by Accept. The server writes back
 * every chunk, so each reply must equal what was sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EchoServer;
using TCPSockets;
using Xunit;

namespace Tests
{
    public class SocketClientTests
    {
        /// <summary>
        /// Port 0 lets the listener choose a free port, which Port then reports, so no fixed port
        /// can clash.
        /// </summary>
        private static readonly Server server = new Server(0);

        private static byte[] large = Encoding.ASCII.GetBytes(new string('x', 20000));

        // The constructor waits only 200 ms for the connect, so a cold start may need longer.
        private static SocketClient connectedClient()
        {
            SocketClient client = new SocketClient("127.0.0.1", server.Port);
            client.connectDone.WaitOne(5000);
            return client;
        }

        [Fact]
        public void ConnectsToTheServerAndReportsARefusedConnect()
        {
            using (SocketClient client = connectedClient())
            {
                Assert.True(client.Connected());
            }

            // Binds a listener only to learn a free port, then stops it, so a later connect there
            // finds nothing listening and is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iFreePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // This client has no real target; the test calls Connect itself so it can watch
            // OnError fire for the refusal.
            using (SocketClient client = new SocketClient(string.Empty, 0))
            {
                ManualResetEvent errorRaised = new ManualResetEvent(false);
                client.OnError += sError => errorRaised.Set();
                client.Connect("127.0.0.1", iFreePort);
                Assert.True(errorRaised.WaitOne(5000));
                Assert.False(client.Connected());
                // After a failed connect, Send returns null rather than throwing.
                Assert.Null(client.Send(Encoding.ASCII.GetBytes("lost"), true));
            }
        }

        [Fact]
        public void SendSyncReturnsTheWholeReply()
        {
            using (SocketClient client = connectedClient())
            {
                Assert.Equal("hello", Encoding.ASCII.GetString(client.Send(Encoding.ASCII.GetBytes("hello"), false)));
                // The server echoes in chunks of at most 8192 bytes, so 20000 bytes come back in
                // at least three pieces; equality shows Send assembles the whole reply.
                Assert.Equal(large, client.Send(large, false));
            }
        }

        [Fact]
        public void ReadRespondReportsARunningTotalForTheFile()
        {
            using (SocketClient client = connectedClient())
            {
                List<string> progress = new List<string>();
                client.OnProgressEvent += (sFileName, iProgress) => progress.Add(sFileName + " " + iProgress);

                client.Send(large, true);
                Assert.Equal(large, client.ReadRespond("large.bin"));

                // Each progress value is a running total tagged with the file name. Totals never
                // decrease and end at 20000, and more than one event shows the reply was read in
                // pieces.
                Assert.True(progress.Count > 1);
                Assert.All(progress, p => Assert.StartsWith("large.bin ", p));
                List<int> totals = progress.Select(p => int.Parse(p.Split(' ')[1])).ToList();
                Assert.Equal(totals.OrderBy(i => i), totals);
                Assert.Equal(large.Length, totals.Last());
            }
        }

        [Fact]
        public void ReceiveASyncRaisesDataRecievedForEachMessage()
        {
            using (SocketClient client = connectedClient())
            {
                List<string> recieved = new List<string>();
                // Auto-reset, so each WaitOne consumes one signal and the second wait needs a
                // second DataRecieved.
                AutoResetEvent dataRecieved = new AutoResetEvent(false);
                client.OnDataRecieved += (sHeader, b) =>
                {
                    // The handler may run on another thread, so both the add and the final check
                    // lock the list.
                    lock (recieved)
                    {
                        recieved.Add(sHeader + " " + Encoding.ASCII.GetString(b));
                    }
                    dataRecieved.Set();
                };

                // Receiving starts before either send so no echo is missed; one ReceiveASync call
                // serves both messages, each tagged with the header.
                client.ReceiveASync("header");
                client.Send(Encoding.ASCII.GetBytes("first"), true);
                Assert.True(dataRecieved.WaitOne(5000));
                client.Send(Encoding.ASCII.GetBytes("second"), true);
                Assert.True(dataRecieved.WaitOne(5000));

                lock (recieved)
                {
                    Assert.Equal(new[] { "header first", "header second" }, recieved);
                }
            }
        }

        [Fact]
        public void ReconnectReportsTheServerAndStaysUsable()
        {
            using (SocketClient client = connectedClient())
            {
                List<string> messages = new List<string>();
                client.OnReturnMessage += sMessage => messages.Add(sMessage);

                client.Reconnect();
                // Reconnect completes asynchronously too, so the test waits on connectDone again
                // before checking.
                client.connectDone.WaitOne(5000);

                Assert.Contains("Socket connected to 127.0.0.1:" + server.Port, messages);
                Assert.True(client.Connected());
                Assert.Equal("again", Encoding.ASCII.GetString(client.Send(Encoding.ASCII.GetBytes("again"), false)));
            }
        }

        [Fact]
        public void AcceptSharesTheSocketUntilDisposed()
        {
            SocketClient client = connectedClient();
            SocketClient accepted = client.Accept;

            Assert.Equal("shared", Encoding.ASCII.GetString(accepted.Send(Encoding.ASCII.GetBytes("shared"), false)));

            // Accept returns a client over the same socket, so disposing it also disconnects the
            // original client.
            accepted.Dispose();
            Assert.False(accepted.Connected());
            Assert.False(client.Connected());
        }
    }
}
