/*
 * Holds the state of one connection in public fields that other code writes directly, and reads it
 * back through virtual getters that return each field unchanged. It covers byte counts, the
 * connected flag, the last error, a status text and timestamps for connect, disconnect, send and
 * receive. A field that was never written returns its default. That is default(DateTime) for
 * timestamps, 0 for counts, false for the flag and null for the error message.
 */
using System;

namespace Till.Browser.Connector
{
    public class SimpleConnectionStatus : ConnectionStatus
    {
        public int _bytesReceived;

        public int _bytesSend;

        public bool _connected;

        public string _errorMessage;

        public DateTime _timeConnected;

        public DateTime _timeDisconnected;

        public DateTime _timeReceiveEnd;

        public DateTime _timeReceiveStart;

        public DateTime _timeSendEnd;

        public DateTime _timeSendStart;

        /// <summary>
        /// The status text starts as an empty string rather than null, so getStatusText returns ""
        /// before anything sets it.
        /// </summary>
        public string _statusText = "";

        public virtual DateTime getConnectedTimestamp ()
        {
            return this._timeConnected;
        }

        public virtual DateTime getDisconnectedTimestamp ()
        {
            return this._timeDisconnected;
        }

        public virtual string getLastErrorMessage ()
        {
            return this._errorMessage;
        }

        public virtual DateTime getLastReceivedEndTimestamp ()
        {
            return this._timeReceiveEnd;
        }

        public virtual DateTime getLastReceivedStartTimestamp ()
        {
            return this._timeReceiveStart;
        }

        public virtual int getLastRecievedByteCount ()
        {
            return this._bytesReceived;
        }

        public virtual int getLastSendByteCount ()
        {
            return this._bytesSend;
        }

        public virtual DateTime getLastSendEndTimestamp ()
        {
            return this._timeSendEnd;
        }

        public virtual DateTime getLastSendStartTimestamp ()
        {
            return this._timeSendStart;
        }

        public virtual string getStatusText ()
        {
            return this._statusText;
        }

        public virtual bool isConnected ()
        {
            return this._connected;
        }
    }
}
