/*
 * Runs a device-data link over one SocketSupport instance, first trying to connect out and falling
 * back to listening for an incoming connection. Outgoing data is framed as a managed header
 * followed by the payload and sent either synchronously or asynchronously. In asynchronous mode
 * with the queue enabled, a counter limits how many sends are in flight, and the rest wait in a
 * queue that the send-completion handler drains. Incoming data arrives in two phases: a 100-byte
 * buffer is parsed as a header, and the data object chosen from that header supplies the buffer
 * for the payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace Till.Browser.Connector {
    public class SocketConnector : Connector {
        private SocketSupport m_socketSupport;
        private readonly SocketConnectionDescriptor _connectionDescriptor;
        /// <summary>
        /// Non-null between a parsed header and its payload; handleDataReceived uses it to tell
        /// which phase an incoming buffer belongs to.
        /// </summary>
        private DeviceData _receivingData;
        /// <summary>
        /// Session taken from the current header, passed along with the payload and cleared
        /// together with it.
        /// </summary>
        private ConnectionSession _receivingSession;
        /// <summary>
        /// Allocated by clearSendQueue only while UseSendQueue is on; in queued asynchronous mode
        /// it also serves as the lock for queue and counter updates.
        /// </summary>
        private Queue<QueueItem> _sendQueue;
        private bool _useSendQueue;
        private bool _useAsynchronousSend;
        /// <summary>
        /// Number of sends started but not yet completed; reset to zero whenever the queue is
        /// cleared.
        /// </summary>
        private int _sendingInProgress;

        /// <summary>
        /// Constructs a SocketConnector
        /// </summary>
        /// <param name="socketConnectionDescriptor">The connection properties this connector uses for connection</param>
        public SocketConnector(String name, SocketConnectionDescriptor socketConnectionDescriptor)
            : base(name, socketConnectionDescriptor) {
            this._connectionDescriptor = socketConnectionDescriptor;
            this.m_socketSupport = null;
            this._receivingData = null;
            this._receivingSession = null;
            this._sendQueue = null;
            this._useSendQueue = false;
            this._useAsynchronousSend = false;
        }

        /// <summary>
        /// Shutdown errors are swallowed so that base disposal still runs.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                try {
                    this.shutdownConnection();
                }
                catch (Exception) {
                    //ignore
                }
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Generic Connector handles state and calls this method to leave to the implementation
        /// to handle the long-term connection bits.
        /// The return value should indicate if the connection status really changed or not.
        /// </summary>
        /// <returns>true, if connection stated really changed from disconnected to any of the connected states</returns>
        protected override bool startupConnection() {
            // A fresh SocketSupport is created on each startup, and its handlers and the 100-byte
            // header buffer are set before any connect or listen attempt.
            this.m_socketSupport = new SocketSupport();
            this.m_socketSupport.ErrorOccurredEvent += handleError;
            this.m_socketSupport.setReceivingBuffer(new byte[100]);
            this.m_socketSupport.ConnectEvent += handleConnect;
            this.m_socketSupport.DisconnectEvent += handleDisconnect;
            this.m_socketSupport.DataReceivedEvent += handleDataReceived;
            this.m_socketSupport.DataSentEvent += handleDataSent;
            // An outgoing connection is tried first; listening on PortToListen is only the
            // fallback when connecting fails.
            if (this.m_socketSupport.startConnect(this._connectionDescriptor.HostToConnect, this._connectionDescriptor.PortToConnect))
                return true;

            this.Status._statusText = "listening for connections on port " + this._connectionDescriptor.PortToListen;
            if (this.m_socketSupport.startListen(this._connectionDescriptor.PortToListen))
                return true;
            // When both connect and listen fail, every handler is detached again so the failed
            // SocketSupport no longer calls back into this connector, and its sockets are released.
            this.m_socketSupport.ConnectEvent -= handleConnect;
            this.m_socketSupport.DataSentEvent -= handleDataSent;
            this.m_socketSupport.DataReceivedEvent -= handleDataReceived;
            this.m_socketSupport.DisconnectEvent -= handleDisconnect;
            this.m_socketSupport.setReceivingBuffer(null);
            this.m_socketSupport.ErrorOccurredEvent -= handleError;
            this.m_socketSupport.Dispose();
            this.m_socketSupport = null;
            return false;
        }

        /// <summary>
        /// Generic Connector handles state and calls this method to leave to the implementation
        /// to handle long-term connection bits.
        /// The return value should indicate if the connection status really changed or not.
        /// </summary>
        /// <returns>true, if connection state really changed to disconnected</returns>
        protected override bool shutdownConnection() {
            // Returns false when nothing is running, telling the base class that the state did not
            // change.
            if (this.m_socketSupport == null)
                return false;
            this.m_socketSupport.stop();
            this.m_socketSupport.Dispose();
            this.m_socketSupport = null;

            // Pending queued items are dropped, and reported, only after the socket has been
            // stopped and disposed.
            this.clearSendQueue();
            return true;
        }

        protected override bool submit(DeviceData data, ConnectionSession session) {
            // Throttling applies only when queueing and asynchronous sending are both on;
            // otherwise every call sends immediately.
            if (this._useSendQueue && this._useAsynchronousSend) {
                //occupied? add to queue!
                lock (this._sendQueue) {
                    // Up to six sends may be in flight: with the counter at 5 this call still
                    // sends and raises it to 6, so the next call is queued.
                    if (this._sendingInProgress <= 5) {
                        this._sendingInProgress++;
                        doSend(createManagedHeader(data, session), data.getDataAsByteBuffer());
                    }
                    else {
                        this._sendQueue.Enqueue(new QueueItem(createManagedHeader(data, session), data.getDataAsByteBuffer()));
                    }
                }
            }
            else {
                // Synchronous doSend decrements the counter itself before returning; in
                // asynchronous mode without the queue, handleDataSent does it.
                this._sendingInProgress++;
                this.doSend(createManagedHeader(data, session), data.getDataAsByteBuffer());
            }
            return true;
        }

        private void clearSendQueue() {
            // Dropping a non-empty queue is reported through handleError together with the number
            // of lost items.
            if (this._sendQueue != null && this._sendQueue.Count > 0) {
                this.handleError("Unsent items (" + _sendQueue.Count + ") from outgoing queue deleted!");
                this._sendQueue = null;
            }
            // A queue with initial capacity 50 is created only when queueing is enabled and no
            // queue exists.
            if (this._useSendQueue && this._sendQueue == null)
                this._sendQueue = new Queue<QueueItem>(50);
            // The in-flight counter restarts at zero together with the queue.
            this._sendingInProgress = 0;
        }

        /// <summary>
        /// Each new connection starts with an empty queue and a zero in-flight count.
        /// </summary>
        protected override void connectionEstablished() {
            this.clearSendQueue();
        }

        private void doSend(byte[] header, byte[] data) {
            // The start time is stamped before sending; the end time, byte count and SentData
            // event come from here in synchronous mode and from handleDataSent in asynchronous
            // mode.
            this.Status._timeSendStart = DateTime.Now;
            if (this._useAsynchronousSend) {
                // Header and payload go out as two separate asynchronous operations, header first.
                this.m_socketSupport.sendBytesAsynchronous(header, 0, header.Length, true);
                this.m_socketSupport.sendBytesAsynchronous(data, 0, data.Length, false);
            }
            else {
                this.m_socketSupport.sendBytesSynchronous(header, 0, header.Length);
                this.m_socketSupport.sendBytesSynchronous(data, 0, data.Length);
                this.Status._timeSendEnd = DateTime.Now;
                // Only the payload length is recorded, not the header's.
                this.Status._bytesSend = data.Length;
                this._sendingInProgress--;
                this.raise_SentDataEvent(data.Length);
            }
        }

        /// <summary>
        /// Unlike UseSendQueue, changing this neither clears the queue nor resets the counter.
        /// </summary>
        public bool UseAsynchronousSend {
            get { 
                return _useAsynchronousSend; 
            }
            set { 
                _useAsynchronousSend = value; 
            }
        }

        public bool UseSendQueue {
            get { return _useSendQueue; }
            set {
                // Only an actual change clears the queue, dropping pending items and resetting the
                // in-flight count.
                if (_useSendQueue != value) {
                    _useSendQueue = value;
                    this.clearSendQueue();
                }
            }
        }

        /// <summary>
        /// Completion of an asynchronous send: records timing and byte count, then either starts
        /// the next queued item, which reuses the freed slot so the counter stays the same, or
        /// decrements the counter.
        /// </summary>
        private void handleDataSent(int byteCount) {
            this.Status._timeSendEnd = DateTime.Now;
            this.Status._bytesSend = byteCount;
            this.raise_SentDataEvent(byteCount);
            if (this._useSendQueue) {
                lock (this._sendQueue) {
                    if (this._sendQueue.Count > 0) {
                        QueueItem item = this._sendQueue.Dequeue();
                        this.doSend(item.header, item.data);
                    }
                    else {
                        this._sendingInProgress--;
                    }
                }
            }
            else {
                this._sendingInProgress--;
            }
        }

        private void handleDataReceived(Byte[] buffer) {
            // Data arriving while the status says disconnected is ignored.
            if (!this.Status._connected)
                return;

            // Second phase: this buffer is the payload for the header parsed earlier.
            if (this._receivingData != null) {
                this._receivingData.setDataFromByteBuffer(buffer);
                this.Status._timeReceiveEnd = DateTime.Now;
                this.Status._bytesReceived = buffer.Length;
                this.notifyAboutReceivedData(this._receivingData, this._receivingSession);
                // Reset currently receiving
                this.m_socketSupport.setReceivingBuffer(new byte[100]);
                // Data objects that implement IDisposable are disposed after listeners have been
                // notified.
                if (this._receivingData is IDisposable disposable) {
                    disposable.Dispose();
                }
                this._receivingData = null;
                this._receivingSession = null;
                return;
            }

            this.Status._timeReceiveStart = DateTime.Now;
            // Parse header & create receivingData & dissect protocol
            DeviceDataType type = DeviceDataType.Unknown;
            // parseHeader fills in the data type and the receiving session; a null result closes
            // the connection.
            byte[] singleHeader = this.parseHeader(buffer, ref type, ref this._receivingSession);
            if (singleHeader == null) {
               // Fell off bed while reading data, probably connection problems, close connection
                this.closeConnection();
                return;
            }
            try {
                // The factory builds the data object from the type and header; a null result or an
                // exception is reported, and the header buffer then stays in place for the next
                // read.
                this._receivingData = DeviceDataFactory.createDeviceData(type, singleHeader);
                if (this._receivingData == null)
                    this.handleError("Unknown data type received!");
            }
            catch (Exception) {
                this.handleError(String.Format("Error on decoding data header for {0} data!", type));
            }
            // The data object's createDataByteBuffer decides the buffer used for the payload read.
            if (this._receivingData != null)
                this.m_socketSupport.setReceivingBuffer(this._receivingData.createDataByteBuffer());
        }
    }
}
