/*
 * Manages one IPv4 TCP connection and reports what happens to it through events. The connection is
 * either accepted on a listening port (startListen, then onClientConnect, then acceptConnection)
 * or opened with startConnect. Receiving uses a fixed-size buffer that the caller supplies through
 * setReceivingBuffer before connecting. readyToReceive asks for the whole buffer, onRecievingData
 * adds up partial reads until the buffer is full, and onRecievedAllData raises DataReceivedEvent
 * and starts the next cycle. Sends are synchronous, or asynchronous and marked as header or data.
 * Once stop sets _isStopping, every entry point returns early.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Till.Browser.Connector
{
    public class SocketSupport : IDisposable
    {
        public string Name = null;

        /// <summary>
        /// This is the connected peer socket that every send and receive uses. After startConnect
        /// it is the same object as _localSocket.
        /// </summary>
        private Socket _clientSocket;

        /// <summary>
        /// stop sets this flag and nothing clears it, so a stopped instance cannot be started
        /// again.
        /// </summary>
        private bool _isStopping;

        /// <summary>
        /// This is the listening socket after startListen, or the outgoing socket after
        /// startConnect.
        /// </summary>
        private Socket _localSocket;

        /// <summary>
        /// This is the full buffer length. A receive cycle ends when _receivedBytes reaches it.
        /// </summary>
        private int _awaitingBytes;

        private int _receivedBytes;

        private byte[] _receivingBuffer;

        /// <summary>
        /// The handler receives the peer's IP address as text.
        /// </summary>
        public event Action<string> ConnectEvent;

        /// <summary>
        /// The handler receives the receive buffer itself, not a copy, and the next receive writes
        /// into that same array.
        /// </summary>
        public event Action<byte[]> DataReceivedEvent;

        /// <summary>
        /// This fires only for asynchronous data sends, with the byte count that EndSend returned.
        /// Header sends do not raise it.
        /// </summary>
        public event Action<int> DataSentEvent;

        public event Action<string> DisconnectEvent;

        public event Action<string> ErrorOccurredEvent;

        /// <summary>
        /// The finalizer passes false, which only clears the handlers and leaves the sockets alone.
        /// </summary>
        ~SocketSupport ()
        {
            this.Dispose (false);
        }

        public void Dispose ()
        {
            this.Dispose (true);
            GC.SuppressFinalize (this);
        }

        /// <summary>
        /// The handlers are cleared before stop runs, so error events raised while stopping during
        /// disposal reach no one.
        /// </summary>
        protected virtual void Dispose (bool disposing)
        {
            this.ConnectEvent = null;
            this.DataReceivedEvent = null;
            this.DataSentEvent = null;
            this.DisconnectEvent = null;
            this.ErrorOccurredEvent = null;

            if (disposing == false) {
                return;
            }

            if (this._isStopping) {
                return;
            }

            this.stop ();
        }

        public void acceptConnection (Socket sockClient)
        {
            if (this._isStopping) {
                return;
            }
            // The cast assumes an IP endpoint, which holds for the InterNetwork sockets that
            // createSocket makes. The address is read before the socket is stored.
            string remoteAddress = ((IPEndPoint)sockClient.RemoteEndPoint).Address.ToString ();
            this._clientSocket = sockClient;
            // The first receive is started before ConnectEvent is raised, so data can arrive while
            // the connect handlers are still running.
            this.readyToReceive ();
            this.raise_ConnectEvent (remoteAddress);
        }

        protected static Socket createSocket ()
        {
            // createSocket sets keep-alive probes and linger off, so Close returns at once.
            // ReuseAddress lets a port be bound again while an earlier connection on it is still
            // closing. Both buffers are 0x19000, which is 102400 bytes.
            Socket socket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            socket.LingerState = new LingerOption (false, 0);
            socket.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.SendBufferSize = 0x19000;
            socket.ReceiveBufferSize = 0x19000;
            return socket;
        }

        public void onClientConnect (IAsyncResult ar)
        {
            if (this._isStopping) {
                this.raise_DisconnectEvent ("stopping...");
                return;
            }
            try {
                // AsyncState is the listening socket that startListen passed to BeginAccept.
                // Nothing here calls BeginAccept again, so each startListen accepts a single
                // client.
                Socket listeningSocket = (Socket)ar.AsyncState;
                this.acceptConnection (listeningSocket.EndAccept (ar));
            }
            catch (SocketException exception) {
                this.raise_ErrorOccurredEvent ("Client Connect Problem: " + exception.Message);
            }
        }

        private void raise_ConnectEvent (string host)
        {
            // The delegate is copied to a local first, so a handler removed between the null check
            // and the call cannot cause a null invocation. The other raise_ helpers follow the
            // same pattern.
            var connectEvent = this.ConnectEvent;
            if (connectEvent == null) {
                return;
            }
            connectEvent (host);
        }

        private void raise_ErrorOccurredEvent (string msg)
        {
            var errorOccurredEvent = this.ErrorOccurredEvent;
            if (errorOccurredEvent == null) {
                return;
            }
            errorOccurredEvent (msg);
        }

        private void raise_DisconnectEvent (string msg)
        {
            var disconnectEvent = this.DisconnectEvent;
            if (disconnectEvent == null) {
                return;
            }
            disconnectEvent (msg);
        }

        private void raise_DataSentEvent (int byteCount)
        {
            var dataSentEvent = this.DataSentEvent;
            if (dataSentEvent == null) {
                return;
            }
            dataSentEvent (byteCount);
        }

        private void raise_DataReceivedEvent (byte[] buffer)
        {
            var dataReceivedEvent = this.DataReceivedEvent;
            if (dataReceivedEvent == null) {
                return;
            }
            dataReceivedEvent (buffer);
        }

        public void onRecievedAllData ()
        {
            // The same array is refilled by the receive that readyToReceive starts next, so a
            // handler must copy any bytes it wants to keep.
            this.raise_DataReceivedEvent (this._receivingBuffer);
            this.readyToReceive ();
        }

        public void onRecievingData (IAsyncResult ar)
        {
            if (this._isStopping) {
                return;
            }
            int length = 0;
            try {
                // A length of 0 from EndReceive means the peer closed its side of the connection.
                length = this._clientSocket.EndReceive (ar);
            }
            catch (SocketException exception) {
                // A connection reset by the peer (Winsock code 10054) is reported as a disconnect
                // rather than an error.
                if (exception.NativeErrorCode == (int)SocketError.ConnectionReset) {
                    this.raise_DisconnectEvent ("remote party disconnected");
                    return;
                }
                // After a non-reset error, length stays 0. The method therefore falls through and
                // also raises a disconnect.
                this.raise_ErrorOccurredEvent ("Socket Communication End Receive Problem " + exception.NativeErrorCode + ": " + exception.Message);
            }
            catch (Exception exception) {
                this.raise_ErrorOccurredEvent ("Communication End Receive Problem: " + exception.Message);
            }
            if (length == 0) {
                this.raise_DisconnectEvent ("remote party disconnected");
                return;
            }
            // For example, with a 10-byte buffer a first read of 4 bytes leaves 6 awaited. The
            // next receive starts at offset 4 for 6 bytes, and a read of 6 then completes the
            // buffer.
            this._receivedBytes += length;
            if (this._receivedBytes < this._awaitingBytes) {
                this.receivingData (this._receivedBytes, this._awaitingBytes - this._receivedBytes);
                return;
            }
            this.onRecievedAllData ();
        }

        public void onSentData (IAsyncResult ar)
        {
            if (this._isStopping) {
                return;
            }
            try {
                int sentBytes = this._clientSocket.EndSend (ar);
                this.raise_DataSentEvent (sentBytes);
            }
            catch (SocketException exception) {
                if (exception.NativeErrorCode == (int)SocketError.ConnectionReset) {
                    this.raise_DisconnectEvent ("remote party disconnected");
                    return;
                }
                this.raise_ErrorOccurredEvent ("Communication Socket Asynchronous End Send Problem " + exception.NativeErrorCode + ": " + exception.Message);
            }
            catch (Exception exception) {
                this.raise_ErrorOccurredEvent ("Communication Asynchronous End Send Problem: " + exception.Message);
            }
        }

        public void onSentHeader (IAsyncResult ar)
        {
            if (this._isStopping) {
                return;
            }
            try {
                // A header send only finishes the operation and raises no DataSentEvent. Errors
                // are handled the same way as for data sends.
                this._clientSocket.EndSend (ar);
            }
            catch (SocketException exception) {
                if (exception.NativeErrorCode == (int)SocketError.ConnectionReset) {
                    this.raise_DisconnectEvent ("remote party disconnected");
                    return;
                }
                this.raise_ErrorOccurredEvent ("Communication Socket Asynchronous End Send Header Problem " + exception.NativeErrorCode + ": " + exception.Message);
            }
            catch (Exception exception) {
                this.raise_ErrorOccurredEvent ("Communication Asynchronous End Send Header Problem: " + exception.Message);
            }
        }

        public void readyToReceive ()
        {
            if (this._isStopping) {
                return;
            }
            // Without a buffer set, no receive is started and nothing is reported. The connection
            // then sits idle until setReceivingBuffer is called and this method runs again.
            byte[] data = this._receivingBuffer;
            if (data == null) {
                return;
            }
            // Each cycle starts from offset 0 and expects the whole buffer length, whatever was
            // received before.
            this._awaitingBytes = data.Length;
            this._receivedBytes = 0;
            if (this._awaitingBytes > 0) {
                this.receivingData (0, this._awaitingBytes);
                return;
            }
            this.onRecievedAllData ();
        }

        public void receivingData (int offset, int bytes)
        {
            if (this._isStopping) {
                return;
            }
            try {
                AsyncCallback callback = new AsyncCallback (this.onRecievingData);
                // The callback reads the socket and counters from the fields, not from the state
                // object passed here.
                this._clientSocket.BeginReceive (this._receivingBuffer, offset, bytes, SocketFlags.None, callback, this);
            }
            catch (SocketException exception) {
                if (exception.NativeErrorCode == (int)SocketError.ConnectionReset) {
                    this.raise_DisconnectEvent ("remote party disconnected");
                    return;
                }
                this.raise_ErrorOccurredEvent ("Communication Socket Begin Receive Problem " + exception.NativeErrorCode + ": " + exception.Message);
            }
            catch (Exception exception) {
                this.raise_ErrorOccurredEvent ("Communication Begin Receive Problem: " + exception.Message);
            }
        }

        public void sendBytesAsynchronous (byte[] buffer, int offset, int bytes, bool isHeader)
        {
            // With no connected socket, the send is dropped without raising any event.
            if (this._isStopping || this._clientSocket == null) {
                return;
            }
            try {
                // The isHeader flag only picks the completion callback, and with it whether
                // DataSentEvent fires.
                AsyncCallback callback = isHeader ? new AsyncCallback (this.onSentHeader) : new AsyncCallback (this.onSentData);
                this._clientSocket.BeginSend (buffer, offset, bytes, SocketFlags.None, callback, this);
            }
            catch (SocketException exception) {
                if (exception.NativeErrorCode == (int)SocketError.ConnectionReset) {
                    this.raise_DisconnectEvent ("remote party disconnected");
                    return;
                }
                this.raise_ErrorOccurredEvent ("Communication Socket Asynchronous Begin Send Problem " + exception.NativeErrorCode + ": " + exception.Message);
            }
            catch (Exception exception) {
                this.raise_ErrorOccurredEvent ("Communication Begin Asynchronous Send Problem: " + exception.Message);
            }
        }

        public void sendBytesSynchronous (byte[] buffer, int offset, int bytes)
        {
            if (this._isStopping || this._clientSocket == null) {
                return;
            }
            try {
                // The return value of Send is not checked here.
                this._clientSocket.Send (buffer, offset, bytes, SocketFlags.None);
            }
            catch (SocketException exception) {
                if (exception.NativeErrorCode == (int)SocketError.ConnectionReset) {
                    this.raise_DisconnectEvent ("remote party disconnected");
                    return;
                }
                this.raise_ErrorOccurredEvent ("Communication Socket Synchronous Send Problem " + exception.NativeErrorCode + ": " + exception.Message);
            }
            catch (Exception exception) {
                this.raise_ErrorOccurredEvent ("Communication Synchronous Send Problem: " + exception.Message);
            }
        }

        public void setReceivingBuffer (byte[] receivingBuffer)
        {
            // The buffer length fixes how many bytes make up one DataReceivedEvent. It takes
            // effect when readyToReceive next runs.
            this._receivingBuffer = receivingBuffer;
        }

        /// <summary>
        /// Connects synchronously. A failure closes the socket and returns false without raising an
        /// error event.
        /// </summary>
        public bool startConnect (string host, int port)
        {
            if (this._isStopping) {
                return false;
            }
            try {
                // The socket is stored before Connect, so a failed connect can still close it.
                // Only SocketException is caught, so other exceptions from Connect reach the
                // caller.
                Socket socket = createSocket ();
                this._localSocket = socket;
                socket.Connect (host, port);
                this.acceptConnection (this._localSocket);
                return true;
            }
            catch (SocketException) {
                this._localSocket?.Close ();
            }
            return false;
        }

        public bool startListen (int port)
        {
            if (this._isStopping) {
                return false;
            }
            try {
                this._localSocket = createSocket ();
                // The socket binds to every local IPv4 interface. A backlog of 1 queues at most
                // one pending connection.
                IPEndPoint localEP = new IPEndPoint (IPAddress.Any, port);
                this._localSocket.Bind (localEP);
                this._localSocket.Listen (1);
                this._localSocket.BeginAccept (new AsyncCallback (this.onClientConnect), this._localSocket);
                return true;
            }
            catch (Exception exception) {
                // Unlike startConnect, a listen failure is reported through ErrorOccurredEvent
                // before false is returned.
                this.raise_ErrorOccurredEvent ("Communication Start Listening Problem: " + exception.Message);
                this._localSocket?.Close ();
            }
            return false;
        }

        /// <summary>
        /// Probes the link with a zero-length non-blocking send. WouldBlock (10035) still counts
        /// as connected, and the original blocking mode is restored afterwards.
        /// </summary>
        public bool stillConnected ()
        {
            if (this._isStopping) {
                return false;
            }
            Socket clientSocket = this._clientSocket;
            if (clientSocket == null) {
                return false;
            }
            // The blocking mode is saved up front so the finally block can put it back even when
            // the probe throws.
            bool blocking = clientSocket.Blocking;
            try {
                try {
                    byte[] buffer = new byte[1];
                    this._clientSocket.Blocking = false;
                    // This sends zero bytes, so no data reaches the peer. Only an error shows that
                    // the link is gone.
                    this._clientSocket.Send (buffer, 0, SocketFlags.None);
                    return true;
                } catch (SocketException exception) {
                    // Any other error code, such as a connection reset, counts as disconnected.
                    return exception.NativeErrorCode == (int)SocketError.WouldBlock;
                }
            } finally {
                this._clientSocket.Blocking = blocking;
            }
        }

        public void stop ()
        {
            // The flag is set first so that receive and send callbacks completing during Close
            // return early instead of raising events.
            this._isStopping = true;
            if (this._clientSocket != null) {
                try {
                    this._clientSocket.Shutdown (SocketShutdown.Both);
                }
                catch (SocketException exception) {
                    // NotConnected (10057) is expected on shutdown and is not reported.
                    if (exception.NativeErrorCode != (int)SocketError.NotConnected) {
                        this.raise_ErrorOccurredEvent ("Communication Shutdown Problem: " + exception.Message);
                    }
                }
                try {
                    // Passing false means the socket cannot be reused after disconnecting.
                    this._clientSocket.Disconnect (false);
                }
                catch (SocketException exception) {
                    if (exception.NativeErrorCode != (int)SocketError.NotConnected) {
                        this.raise_ErrorOccurredEvent ("Communication Shutdown Problem: " + exception.Message);
                    }
                }
                try {
                    this._clientSocket.Close ();
                    // A socket that still reports Connected after Close is logged with the last
                    // Win32 error code.
                    if (this._clientSocket.Connected) {
                        this.raise_ErrorOccurredEvent ("Socket error: " + Convert.ToString (Marshal.GetLastWin32Error ()));
                    }
                } catch (SocketException) {
                }
                // Clearing the field makes later send calls return early through their null check.
                this._clientSocket = null;
            }
            else {
                // The listening or outgoing socket is closed here only when no client socket
                // existed.
                if (this._localSocket != null) {
                    try {
                        this._localSocket.Close ();
                        if (this._localSocket.Connected) {
                            this.raise_ErrorOccurredEvent ("Socket error: " + Convert.ToString (Marshal.GetLastWin32Error ()));
                        }
                    } catch (SocketException) {
                    }
                }
            }
            // The local socket is disposed in both branches, including the startConnect case where
            // it is the same object as the client socket.
            if (this._localSocket != null) {
                this._localSocket.Dispose ();
                this._localSocket = null;
            }
        }
    }
}
