// Stand-in for the TCP server that a SocketClient user talks to: a small echo server on
// 127.0.0.1 that writes every chunk it receives straight back until the peer closes.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EchoServer
{
    public class Server
    {
        private TcpListener listener;

        /// <summary>
        /// Starts listening on 127.0.0.1; port 0 takes a free port, which Port then tells.
        /// </summary>
        public Server(int iPort)
        {
            listener = new TcpListener(IPAddress.Loopback, iPort);
            listener.Start();
            startThread(acceptLoop);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        private static void startThread(ThreadStart start)
        {
            Thread t = new Thread(start);
            t.IsBackground = true;
            t.Start();
        }

        private void acceptLoop()
        {
            while (true)
            {
                Socket client = listener.AcceptSocket();
                startThread(() => echo(client));
            }
        }

        private static void echo(Socket client)
        {
            byte[] buffer = new byte[8192];
            try
            {
                int i;
                while ((i = client.Receive(buffer)) > 0)
                {
                    client.Send(buffer, 0, i, SocketFlags.None);
                }
            }
            catch (SocketException)
            { }
            client.Close();
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]));
            Console.WriteLine("Echo server listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
