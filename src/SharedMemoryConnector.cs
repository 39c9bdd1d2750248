/*
 * A connector whose transport is a SharedMemorySupport object named after the connector.
 * startupConnection creates it, wires its connect, disconnect, error, received and sent events
 * into the base class handlers, and acquires it. Outgoing data is written as the 100-byte header
 * plus payload while a channel is reserved. Incoming buffers are split at offset 100 into header
 * and payload, decoded into a DeviceData object and dispatched through notifyAboutReceivedData.
 * Shutdown releases the instance; only disposing the connector frees it.
 */
using System;
using System.IO;

namespace Till.Browser.Connector
{
    public class SharedMemoryConnector : Connector
    {
        private SharedMemorySupport _sharedMemory;

        public SharedMemoryConnector(string name, SharedMemoryConnectionDescriptor connectionDescriptor)
            : base(name, connectionDescriptor)
        {
        }

        private void disposeSharedMemory()
        {
            if (_sharedMemory == null)
            {
                return;
            }
            _sharedMemory.Dispose();
            _sharedMemory = null;
        }

        /// <summary>
        /// Only explicit disposal frees the shared memory; the finalizer path skips it, since other
        /// managed objects may already be finalized then. The finally clause clears the events even
        /// if freeing throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    disposeSharedMemory();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        protected override void connectionEstablished()
        {
        }

        /// <summary>
        /// Times the receive, then decodes: the header yields type and session, the factory builds
        /// an object for the type, and the bytes after offset 100 become its payload. Each failing
        /// step reports through handleError and stops, so a bad buffer raises no data event;
        /// unexpected exceptions are logged.
        /// </summary>
        protected unsafe void handleDataReceived(ByteBuffer dataBuffer)
        {
            try
            {
                Status._timeReceiveStart = DateTime.Now;

                ConnectionSession session = null;
                DeviceData deviceData;
                DeviceDataType type = DeviceDataType.Unknown;

                var headerBuffer = parseHeader(dataBuffer.Bytes, dataBuffer.Size, ref type, ref session);
                if (headerBuffer == null)
                {
                    handleError("Invalid Data buffer received: No header information found.");
                    return;
                }

                try
                {
                    deviceData = DeviceDataFactory.createDeviceData(type, headerBuffer);
                }
                catch (Exception ex)
                {
                    handleError(string.Format("Error on decoding data header for {0} data: {1}", type, ex));
                    return;
                }

                if (deviceData == null)
                {
                    handleError("Unknown data type received.");
                    return;
                }

                byte[] deviceDataBuffer;
                // A buffer of 100 bytes or fewer carries only the header and gets an empty
                // payload. For example, a 128-byte buffer gives 28 payload bytes copied from
                // offset 100.
                if (dataBuffer.Size <= 100)
                {
                    deviceDataBuffer = new byte[0];
                }
                else
                {
                    var stSource = new UnmanagedMemoryStream(dataBuffer.Bytes + 100, dataBuffer.Size - 100);
                    var binReader = new BinaryReader(stSource);
                    deviceDataBuffer = binReader.ReadBytes(dataBuffer.Size - 100);
                    binReader.Dispose();
                }

                try
                {
                    deviceData.setDataFromByteBuffer(deviceDataBuffer);
                }
                catch (Exception ex)
                {
                    handleError(string.Format("Error on decoding playload for {0}: {1}", type, ex));
                    return;
                }

                Status._timeReceiveEnd = DateTime.Now;
                // The received count covers the whole buffer including the 100-byte header, while
                // submit counts payload bytes only.
                Status._bytesReceived = dataBuffer.Size;

                notifyAboutReceivedData(deviceData, session);

                // The object is disposed right after the events return, so subscribers must not
                // keep a disposable object beyond their handler.
                if (deviceData is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            catch (Exception ex)
            {
                log.Error("*** Error: Exception: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        protected void handleDataSent(int bytes)
        {
            try
            {
                Status._timeSendEnd = DateTime.Now;
                Status._bytesSend = bytes;

                raise_SentDataEvent(bytes);
            }
            catch (Exception ex)
            {
                log.Error("*** Error: Exception: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Releases but keeps the SharedMemorySupport object, so only Dispose frees it; returns
        /// true even when nothing was started.
        /// </summary>
        protected override bool shutdownConnection()
        {
            if (_sharedMemory == null)
            {
                return true;
            }

            _sharedMemory.release();
            return true;
        }

        /// <summary>
        /// Handlers are attached before acquire so events raised while acquiring reach the base
        /// class. A true result does not itself mark the connector connected; that waits for
        /// ConnectEvent to reach handleConnect.
        /// </summary>
        protected override bool startupConnection()
        {
            _sharedMemory = new SharedMemorySupport(name_);
            _sharedMemory.ConnectEvent += handleConnect;
            _sharedMemory.DisconnectEvent += handleDisconnect;
            _sharedMemory.ErrorOccurredEvent += handleError;
            _sharedMemory.DataReceivedEvent += handleDataReceived;
            _sharedMemory.DataSentEvent += handleDataSent;

            return _sharedMemory.acquire();
        }

        protected override bool submit(DeviceData data, ConnectionSession session)
        {
            if (!isConnected())
            {
                handleError("Unable to send data: not connected.");
                return false;
            }

            // The channel is reserved before writing and released in the finally clause, so a
            // failed or throwing write still frees it.
            if (!_sharedMemory.reserveChannel())
            {
                handleError("Unable to send data: could not reserve communication channel");
                return false;
            }

            string errorMessage = null;

            Status._timeSendStart = DateTime.Now;
            
            // send data
            try
            {
                var headerBytes = createManagedHeader(data, session);
                var buffer = data.getDataAsByteBuffer();
                var success = _sharedMemory.write(headerBytes, buffer);
                // When write reports failure, false is returned without calling handleError, and
                // no send end time or byte count is recorded.
                if (success == false)
                {
                    return false;
                }

                Status._timeSendEnd = DateTime.Now;
                Status._bytesSend = buffer.Length;

                raise_SentDataEvent(buffer.Length);
            }
			catch (Exception ex)
			{
                errorMessage = "An error occurred during send of device data:" + ex;
            }
            finally
            {
                _sharedMemory.releaseChannel();
            }

            if (errorMessage != null)
            {
                handleError(errorMessage);
            }

            // A caught exception is reported through handleError and returns false.
            return errorMessage == null;
        }

    }
}
