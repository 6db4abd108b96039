/*
 * Runs a SocketClient end to end. It connects and sends each message synchronously, printing the
 * reply. It then sends a 20000-byte block and reads it back, which raises progress events. After a
 * reconnect it starts asynchronous receiving and waits up to five seconds for one DataRecieved
 * event before disposing.
 */
using System;
using System.Text;
using System.Threading;
using TCPSockets;

namespace SocketExample
{
    // Usage: SocketExample HOST PORT MESSAGE [MESSAGE ...]
    public class Program
    {
        public static void Main(string[] args)
        {
            // The DataRecieved handler sets this, so the final wait ends as soon as the
            // asynchronous reply arrives.
            ManualResetEvent dataRecieved = new ManualResetEvent(false);
            SocketClient client = new SocketClient(args[0], int.Parse(args[1]));
            // The constructor waits only 200 ms for the connect to complete.
            client.connectDone.WaitOne(5000);
            client.OnReturnMessage += sMessage => Console.WriteLine("OnReturnMessage: " + sMessage);
            client.OnError += sError => Console.WriteLine("OnError: " + sError);
            client.OnProgressEvent += (sFileName, iProgress) => Console.WriteLine("OnProgressEvent: " + sFileName + " " + iProgress);
            client.OnDataRecieved += (sHeader, b) =>
            {
                // A null payload prints as empty instead of making GetString throw.
                Console.WriteLine("OnDataRecieved: " + sHeader + " " + Encoding.ASCII.GetString(b ?? new byte[0]));
                dataRecieved.Set();
            };

            for (int i = 2; i < args.Length; i++)
            {
                // With false, Send itself waits for the reply and returns its bytes.
                byte[] b = client.Send(Encoding.ASCII.GetBytes(args[i]), false);
                Console.WriteLine("Reply: " + Encoding.ASCII.GetString(b));
            }

            byte[] large = Encoding.ASCII.GetBytes(new string('x', 20000));
            // With true, the reply is not returned here; ReadRespond collects it next and raises
            // progress events tagged with the name it is given.
            client.Send(large, true);
            Console.WriteLine("Large reply: " + client.ReadRespond("large.bin").Length + " bytes");

            client.Reconnect();
            Console.WriteLine("Connected: " + client.Connected());

            client.ReceiveASync("header");
            client.Send(Encoding.ASCII.GetBytes(args[2]), true);
            dataRecieved.WaitOne(5000);

            client.Dispose();
        }
    }
}
