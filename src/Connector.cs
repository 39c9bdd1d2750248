/*
 * Base for connectors that exchange typed device data over some transport. Subclasses supply
 * startupConnection, shutdownConnection, connectionEstablished and submit; this class keeps one
 * shared status object, turns public send calls into DeviceData objects for submit, and raises
 * events for connection changes, errors and received data. Opening takes two steps: openConnection
 * only starts the transport, and the connected flag is set later when the subclass calls
 * handleConnect. Outgoing messages start with a 100-byte header built by writeHeader, which
 * readHeader decodes on receipt before notifyAboutReceivedData dispatches the decoded object by
 * its type.
 */
using System;
using System.Net.Sockets;
using System.IO;
using log4net;
using System.Linq;

namespace Till.Browser.Connector
{
    public abstract class Connector : IDisposable
    {
        /// <summary>
        /// Stored unchanged by the constructor; the shared-memory subclass uses it as the name of
        /// its shared memory.
        /// </summary>
        protected string name_;
        private readonly ConnectionDescriptor _connectionDescriptor;
        /// <summary>
        /// One status instance for the connector's lifetime. getConnectionStatus hands out this
        /// same object, so callers see its fields change as the connection opens, closes and
        /// transfers data.
        /// </summary>
        private readonly SimpleConnectionStatus _status;
        /// <summary>
        /// Static, so every connector instance shares it; used to log exceptions that the handle
        /// methods catch instead of rethrowing.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(typeof(SharedMemoryConnector));
        protected SimpleConnectionStatus Status => _status;

        protected Connector(string name, ConnectionDescriptor connectionDescriptor)
        {
            name_ = name;

            _connectionDescriptor = connectionDescriptor;
            _status = new SimpleConnectionStatus();
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization; it
        /// passes false so subclasses skip touching other managed objects.
        /// </summary>
        ~Connector()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Detaches every subscriber from all thirteen events, so after disposal the connector no
        /// longer holds handlers and later raises reach nobody. Subclass overrides free their
        /// transport and then call this base version.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
			ConnectionClosedEvent = null;
			SessionCreatedEvent = null;
			SessionDeletedEvent = null;
			ConnectionOpenedEvent = null;
			ErrorOccurredEvent = null;
			ReceivedTriggerEvent = null;
			ReceivedTextMessageEvent = null;
			ReceivedAcknowledgeEvent = null;
			ReceivedScriptEvent = null;
			ReceivedParametersEvent = null;
			ReceivedParameterRequestEvent = null;
			ReceivedDataEvent = null;
			SentDataEvent = null;
		}

        public event Action ConnectionClosedEvent;
        public event Action<ConnectionSession> SessionCreatedEvent;
        public event Action<ConnectionSession> SessionDeletedEvent;
        public event Action ConnectionOpenedEvent;
        public event Action<string> ErrorOccurredEvent;
        public event Action<ConnectionSession, string> ReceivedTriggerEvent;
        public event Action<ConnectionSession, string> ReceivedTextMessageEvent;
        public event Action<ConnectionSession, string> ReceivedAcknowledgeEvent;
        public event Action<ConnectionSession, string> ReceivedScriptEvent;
        public event Action<ConnectionSession, DeviceParameters> ReceivedParametersEvent;
        public event Action<ConnectionSession> ReceivedParameterRequestEvent;
        public event Action<ConnectionSession, DeviceData> ReceivedDataEvent;
        public event Action<int> SentDataEvent;

        /// <summary>
        /// Each raise_ helper invokes its subscribers synchronously on the calling thread, and the
        /// null-conditional call makes raising with no subscribers a no-op. Only this one is
        /// protected, because subclasses report sends themselves.
        /// </summary>
        protected void raise_SentDataEvent(int len) => SentDataEvent?.Invoke(len);
        private void raise_ConnectionClosedEvent() => ConnectionClosedEvent?.Invoke();
        private void raise_SessionCreatedEvent(ConnectionSession session) => SessionCreatedEvent?.Invoke(session);
        private void raise_SessionDeletedEvent(ConnectionSession session) => SessionDeletedEvent?.Invoke(session);
        private void raise_ConnectionOpenedEvent() => ConnectionOpenedEvent?.Invoke();
        private void raise_ErrorOccurredEvent(string errorMessage) => ErrorOccurredEvent?.Invoke(errorMessage);
        private void raise_ReceivedTriggerEvent(ConnectionSession session, string trigger) => ReceivedTriggerEvent?.Invoke(session, trigger);
        private void raise_ReceivedTextMessageEvent(ConnectionSession session, string message) => ReceivedTextMessageEvent?.Invoke(session, message);
        private void raise_ReceivedAcknowledgeEvent(ConnectionSession session, string ack) => ReceivedAcknowledgeEvent?.Invoke(session, ack);
        private void raise_ReceivedScriptEvent(ConnectionSession session, string script) => ReceivedScriptEvent?.Invoke(session, script);
        private void raise_ReceivedParametersEvent(ConnectionSession session, DeviceParameters dp) => ReceivedParametersEvent?.Invoke(session, dp);
        private void raise_ReceivedParameterRequestEvent(ConnectionSession session) => ReceivedParameterRequestEvent?.Invoke(session);
        private void raise_ReceivedDataEvent(ConnectionSession session, DeviceData data) => ReceivedDataEvent?.Invoke(session, data);

        /// <summary>
        /// startupConnection reports whether the transport could be started, not whether a peer is
        /// connected; submit receives already-built data plus an optional session and returns
        /// whether it was sent.
        /// </summary>
        protected abstract bool startupConnection();
        protected abstract bool shutdownConnection();
        protected abstract void connectionEstablished();
        protected abstract bool submit(DeviceData data, ConnectionSession session);

        /// <summary>
        /// Returns false without any error event when no descriptor was given, and true without
        /// restarting the transport when already connected. A failed startup replaces the status
        /// text and reports it through handleError. A true result only means startup succeeded;
        /// isConnected stays false until handleConnect runs.
        /// </summary>
        public virtual bool openConnection()
        {
            if (_connectionDescriptor == null)
            {
                return false;
            }
            if (_status._connected)
            {
                return true;
            }
            _status._statusText = "try to connect to " + _connectionDescriptor.getConnectionDescription();
            var success = startupConnection();
            if (!success)
            {
                _status._statusText = "Unable to open connection";
                handleError(_status._statusText);
            }
            return success;
        }

        public virtual bool closeConnection()
        {
            // The flag is cleared before shutdownConnection runs, so if the transport reports a
            // disconnect back through handleDisconnect during shutdown, that call finds the
            // connection closed and returns early, and ConnectionClosedEvent is raised once, here.
            if (_status._connected)
            {
                _status._statusText = "Connection closed";
                _status._timeDisconnected = DateTime.Now;
                _status._connected = false;

                shutdownConnection();
                raise_ConnectionClosedEvent();
                return true;
            }
            else
            {
                // A started but unconnected transport is still shut down here, but no event is
                // raised and false is returned.
                shutdownConnection();

                return false;
            }
        }

        /// <summary>
        /// Builds the fixed 100-byte header that precedes every payload: writeHeader fills the
        /// first 20 bytes and appends the data's own header, and unreached bytes stay zero. The
        /// MemoryStream over a fixed array cannot grow, so a type-specific header longer than 80
        /// bytes makes the write throw, surfacing as the wrapped fatal exception.
        /// </summary>
        protected static byte[] createManagedHeader(DeviceData data, ConnectionSession session)
        {
            var memBuffer = new byte[100];

            var binWriter = new BinaryWriter(new MemoryStream(memBuffer));
            try
            {
                writeHeader(binWriter, data, session);
                return memBuffer;
            }
            catch (Exception ex)
            {
                throw new Exception("Fatal Error - Unable to create header.", ex);
            }
            finally
            {
                binWriter.Close();
            }
        }

        public virtual ConnectionSession createSession()
        {
            return createSession(ConnectionProtocol.Default);
        }

        /// <summary>
        /// SessionCreatedEvent fires locally before the connection is checked, so subscribers hear
        /// of the session even when it cannot be announced to the peer. In that case an error is
        /// reported and the session is still returned. When connected, a created-session message
        /// carrying this session in its header is sent.
        /// </summary>
        public virtual ConnectionSession createSession(ConnectionProtocol protocol)
        {
            var session = new SimpleConnectionSession(protocol);
            raise_SessionCreatedEvent(session);

            if (!_status._connected)
            {
                handleError("Not connected - unable to send session");
                return session;
            }

            var sessionData = new SessionLifecycleData(true);
            submit(sessionData, session);
            return session;
        }

        /// <summary>
        /// Mirror of createSession: the deleted-session message is sent only when connected, but
        /// SessionDeletedEvent is raised in both cases, after the send attempt.
        /// </summary>
        public virtual void deleteSession(ConnectionSession session)
        {
            if (!_status._connected)
            {
                handleError("Not connected - unable to send session");
            }
            else
            {
                var sessionData = new SessionLifecycleData(false);
                submit(sessionData, session);
            }

            raise_SessionDeletedEvent(session);
        }

        public virtual ConnectionDescriptor getConnectionDescriptor()
        {
            return _connectionDescriptor;
        }

        public virtual ConnectionStatus getConnectionStatus()
        {
            return _status;
        }

        /// <summary>
        /// Called by the subclass when its transport reports a peer; this sets the connected flag.
        /// Status is updated before connectionEstablished and ConnectionOpenedEvent, so both
        /// already see the connector as connected. Exceptions from the hook or from subscribers are
        /// logged, not rethrown.
        /// </summary>
        protected virtual void handleConnect(string connectedHost)
        {
            try
            {
                _status._connected = true;
                _status._timeConnected = DateTime.Now;
                _status._statusText = "Connected to " + connectedHost;

                connectionEstablished();

                raise_ConnectionOpenedEvent();
            }
            catch (Exception ex)
            {
                log.Error("*** Error: Exception: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// The early return makes repeated disconnect reports harmless: only the first one after a
        /// connect updates status, shuts the transport down and raises ConnectionClosedEvent.
        /// </summary>
        protected virtual void handleDisconnect(string reason)
        {
            try
            {
                if (!_status._connected)
                {
                    return;
                }
                _status._connected = false;
                _status._timeDisconnected = DateTime.Now;
                _status._statusText = "Disconnected (" + reason + ")";

                shutdownConnection();

                raise_ConnectionClosedEvent();
            }
			catch (Exception ex)
			{
                log.Error("*** Error: Exception: " + ex.Message + "\n" + ex.StackTrace);
            }

		}

		/// <summary>
		/// Records the message as the latest error in the shared status and raises
		/// ErrorOccurredEvent. A subscriber's exception is logged, so it does not throw back into
		/// the code that reported the error.
		/// </summary>
		protected virtual void handleError(string errorMessage)
        {
            try
            {
                _status._errorMessage = errorMessage;

                raise_ErrorOccurredEvent(errorMessage);
            }
			catch (Exception ex)
			{
                log.Error("*** Error: Exception: " + ex.Message + "\n" + ex.StackTrace);
            }

        }

        public virtual bool isConnected()
        {
            return _status.isConnected();
        }

        /// <summary>
        /// Maps a decoded object to one event by its type tag and returns false only for null data.
        /// Each branch casts to the class that tag is expected to carry. Received session data
        /// raises the same created or deleted events as local createSession and deleteSession, and
        /// any unlisted type goes to ReceivedDataEvent.
        /// </summary>
        protected virtual bool notifyAboutReceivedData(DeviceData receivedData, ConnectionSession receivingSession)
        {
            if (receivedData == null)
            {
                return false;
            }

            if (receivedData.getType() == DeviceDataType.Trigger)
            {
                raise_ReceivedTriggerEvent(receivingSession, (receivedData as TriggerDeviceData).getTrigger());
            }
            else if (receivedData.getType() == DeviceDataType.TextMessage)
            {
                raise_ReceivedTextMessageEvent(receivingSession, (receivedData as TextMessage).getMessage());
            }
            else if (receivedData.getType() == DeviceDataType.Session)
            {
                if ((receivedData as SessionLifecycleData).isSessionCreated())
                {
                    raise_SessionCreatedEvent(receivingSession);
                }
                else
                {
                    raise_SessionDeletedEvent(receivingSession);
                }
            }
            else if (receivedData.getType() == DeviceDataType.Acknowledge)
            {
                raise_ReceivedAcknowledgeEvent(receivingSession, (receivedData as AcknowledgeDeviceData).getAcknowledge());
            }
            else if (receivedData.getType() == DeviceDataType.Script)
            {
                raise_ReceivedScriptEvent(receivingSession, (receivedData as ScriptDeviceData).getScript());
            }
            else if (receivedData.getType() == DeviceDataType.Parameters)
            {
                // An object that is not DeviceParameters, or whose description is empty, counts as
                // a request for parameters; requestParameters sends exactly such an empty
                // description.
                var deviceParameters = receivedData as DeviceParameters;
                if (deviceParameters != null && !string.IsNullOrEmpty(deviceParameters.getParameterDescription()))
                {
                    raise_ReceivedParametersEvent(receivingSession, deviceParameters);
                }
                else
                {
                    raise_ReceivedParameterRequestEvent(receivingSession);
                }
            }
            else
            {
                raise_ReceivedDataEvent(receivingSession, receivedData);
            }

            return true;
        }

        /// <summary>
        /// Both overloads wrap the buffer in a reader and delegate to readHeader. Exceptions, such
        /// as a buffer too short for the fixed fields, are rethrown wrapped; a wrong check value or
        /// version instead returns null after handleError.
        /// </summary>
        protected byte[] parseHeader(byte[] buffer, ref DeviceDataType type, ref ConnectionSession session)
        {
            var binReader = new BinaryReader(new MemoryStream(buffer));
            try
            {
                return readHeader(binReader, ref type, ref session);
            }
            catch (Exception ex)
            {
                throw new Exception("Fatal error on decoding data pre header: ", ex);
            }
            finally
            {
                binReader.Close();
            }
        }

        /// <summary>
        /// Reads the header straight from unmanaged memory; bytes must not exceed the memory the
        /// pointer refers to, since the stream reads up to that length.
        /// </summary>
        protected unsafe byte[] parseHeader(byte* buffer, int bytes, ref DeviceDataType type, ref ConnectionSession session)
        {
            var binReader = new BinaryReader(new UnmanagedMemoryStream(buffer, bytes));
            try
            {
                return readHeader(binReader, ref type, ref session);
            }
            catch (Exception ex)
            {
                throw new Exception("Fatal error on decoding data pre header.", ex);
            }
            finally
            {
                binReader.Close();
            }
        }

        /// <summary>
        /// Decodes the layout writeHeader produces, in the same order: two 16-bit check values, the
        /// type byte, four protocol bytes, the 32-bit session id and seven padding bytes. It
        /// returns the remaining 80 bytes of the 100-byte header as the type-specific header.
        /// </summary>
        private byte[] readHeader(BinaryReader binReader, ref DeviceDataType type, ref ConnectionSession session)
        {
            var tester = binReader.ReadInt16();
            if (tester != 0x1234)
            {
                handleError("Fatal error - Unable to parse data header, the magic bytes are missing!");
                return null;
            }
            tester = binReader.ReadInt16();
            if (tester != 0x205)
            {
                handleError("Error - Version mismatch. Received a valid header frame but from an unknown protocol version. Please update your software setup.");
                return null;
            }

            type = (DeviceDataType)binReader.ReadByte();

            var protocolBytes = binReader.ReadBytes(4);
            var sessionId = (uint)binReader.ReadInt32();

            // Session id 0 means no session, so it decodes to null rather than a session object.
            session = (sessionId != 0) ? new ReceivedConnectionSession(protocolBytes, sessionId) : null;

            binReader.ReadBytes(7);
            // BinaryReader returns fewer than 80 bytes, without throwing, if the buffer ends
            // early.
            return binReader.ReadBytes(80);
        }

        public virtual void requestParameters()
        {
            requestParameters(null);
        }

        /// <summary>
        /// The request is a parameters message with an empty description, which the receiving
        /// notifyAboutReceivedData turns into ReceivedParameterRequestEvent.
        /// </summary>
        public virtual void requestParameters(ConnectionSession session)
        {
            if (!_status._connected)
            {
                handleError("Not connected - unable to request parameters");
            }
            else
            {
                DeviceData data = new DeviceParameterData("");
                submit(data, session);
            }
        }

        public virtual void sendAcknowledge(string acknowledge)
        {
            sendAcknowledge(acknowledge, null);
        }

        public virtual void sendAcknowledge(string acknowledge, ConnectionSession session)
        {
            if (!_status._connected)
            {
                handleError("Not connected - unable to send acknowledge");
            }
            else
            {
                DeviceData data = new AcknowledgeDeviceData(acknowledge);
                submit(data, session);
            }
        }

        public virtual void sendData(DeviceData data)
        {
            sendData(data, null);
        }

        /// <summary>
        /// Each public send method follows this pattern: when not connected it reports through
        /// handleError and sends nothing; otherwise it wraps its argument and calls submit. The
        /// result of submit is discarded, so callers get no success value.
        /// </summary>
        public virtual void sendData(DeviceData data, ConnectionSession session)
        {
            if (!_status._connected)
            {
                handleError("Not connected - unable to send data");
            }
            else
            {
                submit(data, session);
            }
        }

        public virtual void sendParameters(DeviceParameters parameters)
        {
            sendParameters(parameters, null);
        }

        /// <summary>
        /// Only the description string is sent, and parameters must be non-null, since its
        /// description is read before sending.
        /// </summary>
        public virtual void sendParameters(DeviceParameters parameters, ConnectionSession session)
        {
            if (!_status._connected)
            {
                handleError("Not connected - unable to send parameters");
            }
            else
            {
                TextDeviceData data = new DeviceParameterData(parameters.getParameterDescription());
                submit(data, session);
            }
        }

        public virtual void sendScript(string script)
        {
            sendScript(script, null);
        }

        public virtual void sendScript(string script, ConnectionSession session)
        {
            if (!_status._connected)
            {
                handleError("Not connected - unable to send script");
            }
            else
            {
                DeviceData data = new ScriptDeviceData(script);
                submit(data, session);
            }
        }

        /// <summary>
        /// Lets a subclass announce a session to the peer without raising any local session event.
        /// </summary>
        protected void sendSession(ConnectionSession session, bool created)
        {
            if (!_status._connected)
            {
                handleError("Not connected - unable to send session");
            }
            else
            {
                DeviceData sessionData = new SessionLifecycleData(created);
                submit(sessionData, session);
            }
        }

        public virtual void sendTextMessage(string message)
        {
            sendTextMessage(message, null);
        }

        public virtual void sendTextMessage(string message, ConnectionSession session)
        {
            if (!_status._connected)
            {
                handleError("Not connected - unable to send text message");
            }
            else
            {
                DeviceData data = new TextMessage(message);
                submit(data, session);
            }
        }

        public virtual void sendTrigger(string trigger)
        {
            sendTrigger(trigger, null);
        }

        public virtual void sendTrigger(string trigger, ConnectionSession session)
        {
            if (!_status._connected)
            {
                handleError("Not connected - unable to send trigger");
            }
            else
            {
                TextDeviceData data = new TriggerDeviceData(trigger);
                submit(data, session);
            }
        }

        /// <summary>
        /// Little-endian, as BinaryWriter writes: offsets 0 and 2 hold the two 16-bit values
        /// readHeader checks, 4 the type byte, 5 to 8 the protocol bytes, 9 to 12 the session id,
        /// 13 to 19 zero padding, and from 20 the data's own header. For a session-created message
        /// that header is the text byte length 28, so bytes 20 to 23 are 1C 00 00 00.
        /// </summary>
        private static void writeHeader(BinaryWriter binWriter, DeviceData data, ConnectionSession session)
        {
            if (binWriter == null)
            {
                throw new NullReferenceException("Fatal Error - given BinaryWriter must be not null");
            }

            // Without a session, id 0 and four zero protocol bytes are written, which readHeader
            // decodes back to a null session.
            uint sessionId = (session != null) ? session.getSessionId() : 0;
            var protocolBytes = (session != null) ? session.getProtocol().getAsBuffer() : new byte[4];

            binWriter.Write((ushort)0x1234);
            binWriter.Write((ushort)0x205);
            binWriter.Write((byte)data.getType());
            binWriter.Write(protocolBytes);
            binWriter.Write(sessionId);
            binWriter.Write(new byte[7]);
            binWriter.Write(data.getHeaderAsByteBuffer());
        }
    }

}
