/*
 * Read-only view of a connection's state: connect and disconnect times, last send and receive
 * timings and byte counts, last error and a status text.
 */
using System;

namespace Till.Browser.Connector {
    public interface ConnectionStatus {
        DateTime getConnectedTimestamp();
        DateTime getDisconnectedTimestamp();
        String getLastErrorMessage();
        DateTime getLastReceivedEndTimestamp();
        DateTime getLastReceivedStartTimestamp();
        int getLastRecievedByteCount();
        int getLastSendByteCount();
        DateTime getLastSendEndTimestamp();
        DateTime getLastSendStartTimestamp();
        string getStatusText();
        bool isConnected();
    }
}
