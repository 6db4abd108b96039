/*
 * Wraps an IPv4 TCP socket that connects to a host and port, then sends bytes and reads replies
 * either synchronously by polling or asynchronously through callbacks. Connect builds a fresh
 * socket and endpoint and hands off to Reconnect, which starts BeginConnect and waits up to 200 ms
 * for ConnectCallback to set connectDone. Send and ReadRespond first call connect, which rebuilds
 * a dropped socket from the stored address and port. Synchronous reads gather their chunks in the
 * ResponseBytes property; asynchronous receives gather them in a StateObject, raise OnDataRecieved
 * and then start the next receive. Failures are reported through OnError and the console instead
 * of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace TCPSockets
{
    /// <summary>
    /// Raised with the header given to ReceiveASync and all bytes collected for one asynchronous
    /// message.
    /// </summary>
    public delegate void DataRecievedEvent(string sHeader, byte[] b);
    public delegate void ReturnMessageEvent(string sMessage);
    public delegate void ErrorEvent(string sError);
    /// <summary>
    /// iProgress is the running count of bytes ReadRespond has collected, not a percentage.
    /// </summary>
    public delegate void DataProgressEvent(string sFileName, int iProgress);
    
    public class SocketClient : IDisposable
    {
        /// <summary>
        /// Size of the receive buffer used by ReadRespond for each synchronous Receive call.
        /// </summary>
        private const int iByteSize = 8192;
        /// <summary>
        /// Base delay in milliseconds: the connect wait and the initial read wait use it whole,
        /// sendSync sleeps 10 ms (200/20) and each read loop pass sleeps 50 ms (200/4) twice.
        /// </summary>
        private const int iSleepTime = 200;

        public event DataRecievedEvent OnDataRecieved;
        public event ErrorEvent OnError;
        public event ReturnMessageEvent OnReturnMessage;
        public event DataProgressEvent OnProgressEvent;

        // ManualResetEvent instances signal completion.
        public ManualResetEvent connectDone = new ManualResetEvent(false);
        private ManualResetEvent sendDone = new ManualResetEvent(false);
        /// <summary>
        /// Set by recieved just before OnDataRecieved fires, so callers can wait on it for an
        /// asynchronous message.
        /// </summary>
        public  ManualResetEvent receiveDone = new ManualResetEvent(false);

        private string ipAddress = string.Empty;
        Socket socket;
        private int iPort = 0;

        private IPEndPoint remoteEP;

        /// <summary>
        /// Accumulator for ReadRespond; it is emptied at the end of each successful read so the
        /// next call starts empty.
        /// </summary>
        private byte[] responseBytes = null;

        private string IpAddress
        {
            get { return  ipAddress; }
            set {  ipAddress = value; }
        }
        private int Port
        {
            get { return  iPort; }
            set { iPort = value; }
        }

        /// <summary>
        /// Any exception, such as one from a null socket, yields false instead of propagating.
        /// </summary>
        public bool Connected()
        {
            bool b = false;
            try
            {
                b = socket.Connected;
            }
            catch
            { }
            return b;
        }

        /// <summary>
        /// Returns a new client that shares this socket, so disposing either one closes it for
        /// both. The constructor may first connect its own socket, which is closed as it is replaced.
        /// </summary>
        public SocketClient Accept
        {
            get {

                // With a non-empty address this constructor connects a socket of its own; with an
                // empty one it creates none, so there is nothing to close.
                SocketClient s = new SocketClient(ipAddress, iPort);
                if (s.socket != null)
                    s.socket.Close();
                s.socket = socket;

                return s;
            }
        }

        /// <summary>
        /// An empty address skips connecting, so the socket stays null until Connect is called
        /// directly or through connect.
        /// </summary>
        public SocketClient(string sIpAddress, int iPort)
        {

            try
            {
                IpAddress = sIpAddress;
                Port = iPort;

                if (sIpAddress != string.Empty)
                {
                    Connect(IpAddress, Port );
                }
            }
            catch (Exception ex)
            {
                onError(ex);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed path does work; a call with disposing false leaves the socket
        /// untouched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (socket != null)
                {
                    try
                    {
                        // Shutdown comes before Close so both directions are ended first. Failures
                        // are reported, not thrown, and Close runs either way.
                        socket.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception ex)
                    {
                        onError(ex);
                    }
                    finally
                    {
                        socket.Close();
                    }
                }
            }
        }

        /// <summary>
        /// A null socket throws here, and the exception is reported through onError. When
        /// connected, the socket is disconnected and then reconnected to the stored endpoint.
        /// </summary>
        public void Reconnect()
        {
            try
            {
                if (socket.Connected)
                {
                    // Passing true lets the same socket object be used for the BeginConnect below.
                    socket.Disconnect(true);

                    connectDone.Close();
                    // A ManualResetEvent stays set once signalled, so a fresh one is needed or the
                    // wait below would return at once.
                    connectDone = new ManualResetEvent(false);
                    Thread.Sleep(50);
                }

                socket.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), socket);
                // The wait result is ignored, so this returns after at most 200 ms whether or not
                // ConnectCallback has run yet.
                connectDone.WaitOne(iSleepTime);
            }
            catch (Exception ex)
            {
                onError(ex ); 
            }
        }
        

        /// <summary>
        /// Returns early if already connected, even when the requested address or port differs from
        /// the current ones.
        /// </summary>
        public void Connect( string sIpAddress, int iPort)
        {
            try
            {
                // Connect to a remote device.
                // Establish the remote endpoint for the socket.
                if (socket != null)
                {
                    if (socket.Connected)
                    {
                        return;

                    }
                    else
                    {
                        socket.Close();
                    }
                }
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                // These timeouts, 2 s for send and 5 s for receive, affect only the blocking Send
                // and Receive calls.
                socket.SendTimeout = 2000;
                socket.ReceiveTimeout = 5000;

                // Only the first resolved IPv4 address is used, on an InterNetwork stream socket.
                IPAddress ipAddress = Array.Find(Dns.GetHostEntry(sIpAddress).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork);
                // If the host has no IPv4 address, Array.Find returns null and this constructor
                // throws; the exception goes to onError.
                remoteEP = new IPEndPoint(ipAddress, iPort);
                Reconnect();
                
                
            }
            catch (Exception ex)
            {
                onError(ex ); 
            }
        }
        /// <summary>
        /// Rebuilds the connection from the stored address and port only when the socket is missing
        /// or disconnected.
        /// </summary>
        private void connect()
        {
            if (socket != null && socket.Connected)
                return;

            Connect(ipAddress, iPort);
        }

        /// <summary>
        /// EndConnect throws when the connection attempt failed; connectDone then stays unset and
        /// Reconnect's wait simply times out.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;
                client.EndConnect(ar);
                onReturnMessage(string.Format("Socket connected to {0}", client.RemoteEndPoint.ToString()));
                // Signal that the connection has been made.
                connectDone.Set();
            }
            catch (Exception ex)
            {
                onError(ex ); 
            }
        }

        /// <summary>
        /// The asynchronous path always returns null; any reply must come through ReceiveASync and
        /// OnDataRecieved. The synchronous path returns the reply bytes, or null.
        /// </summary>
        public byte[] Send(byte[] bytes, bool doASync)
        {
            connect(); 

            byte []b=null;
            
            if (doASync)
                b = sendASync(bytes);
            else
                b = sendSync(bytes);

            return b;
        }
        /// <summary>
        /// Sleeps 10 ms before and after sending, then polls for a reply; it returns null if the
        /// send or the read throws.
        /// </summary>
        private byte[] sendSync(byte[] bytes)
        {
            try
            {
                Thread.Sleep(iSleepTime/20);
                socket.Send(bytes, 0, bytes.Length, SocketFlags.None);
                Thread.Sleep(iSleepTime/20);
                return ReadRespond();
            }
            catch (Exception ex)
            {
                onError(ex );
            }
            return null;
        }
        /// <summary>
        /// Only starts the send; completion is reported later by SendCallback on another thread.
        /// </summary>
        private byte[] sendASync(byte[] bytes)
        {
            try
            {
                onReturnMessage(string.Format("Sending {0} bytes to server " + socket.RemoteEndPoint.ToString(), bytes.Length)); 
                socket.BeginSend(bytes, 0, bytes.Length, SocketFlags.None, new AsyncCallback(SendCallback), socket);
            }
            catch (Exception ex)
            {
                onError(ex );
            }
            return null;
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                int bytesSent = client.EndSend(ar);
                onReturnMessage(string.Format("Sent {0} bytes to server " + client.RemoteEndPoint.ToString(), bytesSent)); 

                // Signal that all bytes have been sent.
                sendDone.Set();
            }
            catch (Exception ex)
            {
                onError(ex ); 
            }
        }

        public byte[] ReadRespond()
        {
            return ReadRespond("");
        }
        /// <summary>
        /// Waits 200 ms once if nothing has arrived, then loops while bytes are available. A name
        /// other than the default empty string turns on progress reports.
        /// </summary>
        public byte[] ReadRespond(string sFileName )
        {
            connect(); 
            if (socket.Available == 0 )
            {
                Thread.Sleep(iSleepTime);
            }
            byte[] _responseBytes = new byte[iByteSize];
            
            // Example: with 20000 bytes pending, receives of 8192, 8192 and 3616 give progress
            // reports of 8192, 16384 and 20000 and a 20000-byte result.
            int i = 1;
            try
            {
                while (socket.Available > 0 )
                {
                    Thread.Sleep(iSleepTime / 4);
                    i = socket.Receive(_responseBytes, _responseBytes.Length, SocketFlags.None);
                    if (i>0)
                    {
                        if (i < iByteSize)
                        {
                            // The shrunk buffer is kept for later passes, so further receives in
                            // this call take at most i bytes each.
                            Array.Resize(ref _responseBytes, i);
                            i = 0;
                        }                           
                        // The setter appends a copy, so the same buffer can be reused for the next
                        // Receive.
                        ResponseBytes = _responseBytes;
                    }
                    if (sFileName.Length > 0)
                        onProgressEvent(sFileName, ResponseBytes.Length);
                    Thread.Sleep(iSleepTime / 4);
                }
                // If the loop never ran, the accumulator is still null and null is returned.
                _responseBytes = ResponseBytes;
                ResponseBytes = null;
            }
            catch (Exception ex)
            {
                onError(ex );
            }
            return _responseBytes;
        }

        private byte[] ResponseBytes
        {
            get { return responseBytes; }
            // Assigning appends rather than replaces, and null clears. Example: holding 8192 bytes
            // and given 3616, it builds a new 11808-byte array with the old bytes first.
            set
            {
                try
                {
                    int len = 0;

                    if (value == null)
                    {
                        responseBytes = null;
                        return;
                    }

                    if (responseBytes != null)
                        len = responseBytes.Length;

                    byte[] tarray = new byte[len + value.Length];

                    if (responseBytes != null)
                        responseBytes.CopyTo(tarray, 0);

                    value.CopyTo(tarray, len);

                    responseBytes = tarray;
                }
                catch (Exception ex)
                {
                    onError(ex ); 
                }
            }
        }

        /// <summary>
        /// The finally block starts a new receive with the same header whenever bytes were
        /// collected, so listening continues after each message. A zero-byte read with nothing
        /// collected ends the chain.
        /// </summary>
        private void recieved(StateObject state)
        {
            try
            {
                try { receiveDone.Set(); }
                catch { }
                onDataRecieved(state); 
            }
            catch (Exception ex)
            {
                onError(ex ); 
            }
            finally
            {
                if (state.ResponseBytes != null)
                    ReceiveASync(state.Header); 
            }
        }

        /// <summary>
        /// A fresh StateObject per call means each message starts with an empty accumulator. It
        /// reads from whichever socket is current.
        /// </summary>
        public void ReceiveASync(string sHeader )
        {
            try
            {
                // Create the state object.
                StateObject state = new StateObject();
                state.Header = sHeader; 
                state.workSocket = socket;

                // Begin receiving the data from the remote device.
                socket.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(receiveCallback), state);
            }
            catch (Exception ex)
            {
                onError(ex ); 
            }
        }

        /// <summary>
        /// Holds the state of one asynchronous message: the socket, a 16384-byte buffer, the
        /// caller's header and the bytes collected so far.
        /// </summary>
        public class StateObject
        {
            // Size of receive buffer.
            public const int BufferSize = 16384;

            // Client socket.
            public Socket workSocket = null;

            private byte[] responseBytes;

            // Receive buffer.
            public byte[] buffer = new byte[BufferSize];
            public string Header = string.Empty;

            /// <summary>
            /// Appends like the outer ResponseBytes, but any exception is swallowed without a
            /// report.
            /// </summary>
            public byte[] ResponseBytes
            {
                get { return responseBytes; }
                set
                {
                    try
                    {
                        int len = 0;

                        if (value == null)
                        {
                            responseBytes = null;
                            return;
                        }

                        if (responseBytes != null)
                            len = responseBytes.Length;

                        byte[] tarray = new byte[len + value.Length];

                        if (responseBytes != null)
                            responseBytes.CopyTo(tarray, 0);

                        value.CopyTo(tarray, len);
                        responseBytes = tarray;
                    }
                    catch
                    { }
                }
            }
        }

        /// <summary>
        /// A read that fills the whole buffer is taken to mean more data follows, so another
        /// receive is posted into the same buffer. A shorter read ends the message.
        /// </summary>
        private void receiveCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the state object and the client socket 
                // from the asynchronous state object.
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;

                // Read data from the remote device.
                int bytesRead = client.EndReceive(ar);
                // This is reported for every completion, including zero-byte reads.
                onReturnMessage(string.Format("Received {0} bytes from server " + client.RemoteEndPoint.ToString(), bytesRead));
                if (bytesRead > 0)
                {
                    // There might be more data, so store the data received so far.          
                    try
                    {
                        // Example: a 40000-byte message arriving at once reads 16384, 16384, then
                        // 7232, and OnDataRecieved gets 40000 bytes. A length that is an exact
                        // multiple of 16384 is delivered only with a later shorter or zero-byte
                        // read.
                        if (bytesRead < state.buffer.Length)
                        {
                            // Shrinking replaces this state's buffer only; the next message gets a
                            // new StateObject with a full-size buffer.
                            Array.Resize(ref state.buffer, bytesRead);
                            state.ResponseBytes = state.buffer;
                            recieved(state);
                        }
                        else
                        {
                            state.ResponseBytes = state.buffer;

                            //  Get the rest of the data.
                            client.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(receiveCallback), state);
                        }
                    }
                    catch (Exception ex)
                    {
                        onError(ex);
                    }
                }
                else
                {
                    recieved(state);
                }
            }
            catch (Exception ex)
            {
                onError(ex ); 
            }
        }

        /// <summary>
        /// Passes the header and the collected bytes, which are null if nothing was collected.
        /// </summary>
        internal void onDataRecieved(StateObject state)
        {
            if (OnDataRecieved != null)
                OnDataRecieved(state.Header, state.ResponseBytes);
        }
        internal void onReturnMessage(string sMessage)
        {
            if (OnReturnMessage != null)
                OnReturnMessage(sMessage);
        }
        /// <summary>
        /// Subscribers get only the message text, and the message is written to the console whether
        /// or not anyone subscribes.
        /// </summary>
        internal void onError(Exception ex)
        {
            if (OnError  != null)
                OnError (ex.Message);
            Console.WriteLine(ex.Message); 
        }
        internal void onProgressEvent(string sFileName, int iProgress)
        {
            if (OnProgressEvent != null)
                OnProgressEvent(sFileName, iProgress);
        }
    }
    
}
