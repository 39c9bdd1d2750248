/*
 * Links two processes on one Windows machine through a shared memory segment and named kernel
 * objects whose names all start with the constructor's prefix. acquire creates or opens those
 * objects, and a two-slot semaphore decides the role: the first instance becomes the server and
 * the second the client. write splits a buffer into parts that go through a single segment with a
 * 12-byte header, and access is gated by a mutex and a free-to-use event. On the other side,
 * readPart reassembles the parts on a receive worker, queues the buffer, and a second worker
 * raises DataReceivedEvent. A watchdog worker detects a peer arriving through the free-to-use
 * event and leaving through a freed semaphore slot. acquire must succeed before read or write do
 * anything, and release or Dispose tears everything down.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using log4net;


namespace Till.Browser.Connector
{
    /// <summary>
    /// Declared unsafe because the mapped segment and the ByteBuffer contents are read and written
    /// through raw byte and int pointers.
    /// </summary>
    public unsafe class SharedMemorySupport : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SharedMemorySupport));

        #region Events

        /// <summary>
        /// Some events are raised from background worker code, for example DataReceivedEvent from
        /// the handling worker's DoWork, so handlers cannot assume they run on the thread that
        /// called acquire.
        /// </summary>
        public event Action<string> ConnectEvent;
        /// <summary>
        /// Receives one reassembled message per call, whose Size is the total size announced in the
        /// first part's header.
        /// </summary>
        public event Action<ByteBuffer> DataReceivedEvent;
        /// <summary>
        /// Reports how many bytes write copied into the segment, which can be less than the buffer
        /// size when a part times out and the loop aborts.
        /// </summary>
        public event Action<int> DataSentEvent;
        /// <summary>
        /// On the peer-loss path this fires twice: signOut sends "connection closed", then
        /// peerDisconnected sends "remote party disconnected".
        /// </summary>
        public event Action<string> DisconnectEvent;
        public event Action<string> ErrorOccurredEvent;

        /// <summary>
        /// Every raise helper skips the call when no handler is attached; Dispose sets all five
        /// events to null so later raises become no-ops.
        /// </summary>
        private void raise_ConnectEvent(string host)
        {
            if (ConnectEvent != null)
            {
                ConnectEvent(host);
            }
        }
        private void raise_ErrorOccurredEvent(string msg)
        {
            if (ErrorOccurredEvent != null)
            {
                ErrorOccurredEvent(msg);
            }
        }
        private void raise_DisconnectEvent(string msg)
        {
            if (DisconnectEvent != null)
            {
                DisconnectEvent(msg);
            }
        }
        private void raise_DataSentEvent(int byteCount)
        {
            if (DataSentEvent != null)
            {
                DataSentEvent(byteCount);
            }
        }
        private void raise_DataReceivedEvent(ByteBuffer buffer)
        {
            if (DataReceivedEvent != null)
            {
                DataReceivedEvent(buffer);
            }
        }

        #endregion


        #region Public properties for the shared common data

        /// <summary>
        /// Specifies whether a peer is already connected to the
        /// shared memory segment
        /// </summary>
        public bool IsConnected
        {
            // Backed by _connectedToPeer, which peerConnected sets and disconnecting clears; it
            // says nothing about whether acquire succeeded.
            get { return _connectedToPeer; }
        }

        /// <summary>
        /// Returns whether the shared memory connection has been 
        /// established by the peer.
        /// </summary>
        public bool IsClient { get; private set; }

        /// <summary>
        /// Returns whether the shared memory connection has been 
        /// established by the application itself (instead of established by a peer), e.g.
        /// whether access to the channel has been granted.
        /// </summary>
        public bool IsServer { get { return !IsClient; } }

        /// <summary>
        /// Specifies whether Acquire had been called and whether the communication
        /// channels have been set up.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Changes the maximum size of a memory segment
        /// available for data transfer. If this function is called and 
        /// a there is already an live connection the connection will be
        /// restarted and all connected peers will be forcefully
        /// disconnected.
        /// 
        /// default value: 5242880 (5 MB)
        /// </summary>
        public int MaxSharedDataSize
        {
            get { return _sharedDataSize; }
            // When a connection is live, the setter only calls release; no new acquire happens
            // here. The next acquire rebuilds m_sharedData, because its Size no longer equals the
            // new value plus 12.
            protected set
            {
                this._sharedDataSize = value;
                if (IsInitialized)
                {
                    // release sets IsInitialized to false first, so the watchdog completion
                    // handler and the start helpers do nothing while the old objects are closed.
                    release(); // disconnects all connected peers and enforces a restart of the whole connection
                }
            }
        }

        #endregion

        #region Construction & destruction

        /// <summary>
        /// Builds only the three reusable workers and the receive queue; no kernel object exists
        /// until acquire runs. The prefix becomes part of every object name, so only instances
        /// built with the same prefix find each other.
        /// </summary>
        public SharedMemorySupport(string prefix)
        {
            prefix_ = prefix;

            // The capacity covers payload only; the mapped segment is this value plus the 12-byte
            // header.
            _sharedDataSize = 5 * 1024 * 1024; // 5 MB shared memory segment
            _receivedDataQueue = new Queue<ByteBuffer>();

            _connectionWatchdogWorker = new BackgroundWorker();
            _connectionWatchdogWorker.WorkerSupportsCancellation = true;
            _connectionWatchdogWorker.DoWork +=
                new DoWorkEventHandler(ConnectionWatchdogWorkerDoWork);
            _connectionWatchdogWorker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(ConnectionWatchdogWorkerStopped);

            _receiveWorker = new BackgroundWorker();
            _receiveWorker.WorkerSupportsCancellation = true;
            _receiveWorker.DoWork +=
                new DoWorkEventHandler(receiveWorker_DoWork);
            _receiveWorker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(receiveWorker_Stopped);

            _handleReceivedDataWorker = new BackgroundWorker();
            _handleReceivedDataWorker.WorkerSupportsCancellation = true;
            _handleReceivedDataWorker.DoWork +=
                new DoWorkEventHandler(handleReceivedDataWorker_DoWork);
            _handleReceivedDataWorker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(handleReceivedDataWorker_Stopped);

            // The sender numbers parts from 0, and readPart expects each id to equal the previous
            // one plus 1, so starting at -1 makes the first expected id 0.
            _sendPartIdCounter = 0;
            _lastReceivedPartId = -1;

            // Stays false unless acquire finds that the semaphore already exists and wins a slot.
            IsClient = false; // by default
            IsInitialized = false;
        }

    /// <summary>
    /// The finalizer calls release directly instead of Dispose(false), so the workers are not
    /// disposed here; it does nothing when acquire never succeeded.
    /// </summary>
    ~SharedMemorySupport()
    {
        if (IsInitialized)
        {
            release();
        }
    }
    /// <summary>
    /// release runs before the workers are disposed, because disconnecting cancels those same
    /// workers and waits for them.
    /// </summary>
    private void cleanup()
    {
        if (IsInitialized)
        {
            release();
        }

        if (_connectionWatchdogWorker != null)
        {
            _connectionWatchdogWorker.Dispose();
        }

        if (_receiveWorker != null)
        {
            _receiveWorker.Dispose();
        }

        if (_handleReceivedDataWorker != null)
        {
            _handleReceivedDataWorker.Dispose();
        }
    }


        #endregion Construction & destruction

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because cleanup has already released the kernel objects.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the disposing path touches the managed workers; event handlers are cleared
                // on both paths.
                cleanup();
            }


		ConnectEvent = null;
		DataReceivedEvent = null;
		DataSentEvent = null;
		DisconnectEvent = null;
		ErrorOccurredEvent = null;

        }

        #endregion // Destruction


        #region Connection state management and watchdog

        /// <summary>
        /// The message carries the module tag and the number, for example ("sem", 87) gives
        /// "Unknown error during create or connect shared memory connection (sem 87).".
        /// </summary>
        protected void notifyError(string module, int err)
        {
            string msg = "Unknown error during create or connect shared memory connection" +
                                " (" + module+ " " + err + ").";
            raise_ErrorOccurredEvent(msg);
        }


        protected void notifyErrorAccessDenied(string module, int err)
        {
            string msg = "Access denied for shared memory connection" +
                                " (" + module + " " + err + ").";
            raise_ErrorOccurredEvent(msg);
        }

        protected void notifyErrorCreate(string module, int err)
        {
            string msg = "Unable to create shared memory connection" +
                            " (" + module + " " + err + ").";
            raise_ErrorOccurredEvent(msg);
        }

        /// <summary>
        /// Takes a uint, unlike the other helpers; acquire passes the literal 183 from the
        /// semaphore switch.
        /// </summary>
        protected void notifyErrorOpen(string module, uint err)
        {
            string msg = "Unable to connect to shared memory" +
                            " (" + module + " " + err + ").";
            raise_ErrorOccurredEvent(msg);
        }

        /// <summary>
        /// Creates or opens every named object in a fixed order. The semaphore block must come
        /// before the two data events, because it sets IsClient, and IsClient picks which event
        /// name each side uses for sending and receiving. Failures in single objects only raise
        /// ErrorOccurredEvent. The return value and IsInitialized depend only on whether the
        /// segment view was mapped. The server then waits for a peer through the watchdog, while
        /// the client connects at once.
        /// </summary>
        public bool acquire()
        {
            Win32.SECURITY_DESCRIPTOR fileMapSecurityDescriptor;
            // Revision 1 is the Win32 SECURITY_DESCRIPTOR_REVISION value that
            // InitializeSecurityDescriptor accepts.
            bool ok = Win32.InitializeSecurityDescriptor(
                out fileMapSecurityDescriptor, 1);
            if (!ok)
            {
                // Both early returns happen before any CoTaskMem allocation, so nothing leaks on
                // these paths.
                return false;
            }
            // No DACL present: the objects get the default DACL of the creator's token, not the
            // null DACL that would let everyone open them.
            ok = Win32.SetSecurityDescriptorDacl(ref fileMapSecurityDescriptor,
                false, IntPtr.Zero, false);
            if (!ok)
            {
                return false;
            }

            IntPtr lpsecurity;
            Win32.SECURITY_ATTRIBUTES securityAttributes = new Win32.SECURITY_ATTRIBUTES();
            securityAttributes.nLength = Marshal.SizeOf(securityAttributes);
            // A nonzero bInheritHandle makes the created handles inheritable by child processes
            // started with handle inheritance.
            securityAttributes.bInheritHandle = 1;

            // IMPORTANT: the following allocated memory must be released in all cases!!
            lpsecurity = Marshal.AllocCoTaskMem(Marshal.SizeOf(fileMapSecurityDescriptor));
            // The descriptor copy must stay allocated until the last Create call below has used
            // it; it is freed only after the file mapping is created.
            Marshal.StructureToPtr(fileMapSecurityDescriptor, lpsecurity, false);
            securityAttributes.lpSecurityDescriptor = lpsecurity;

            // The ByteBuffer is kept across acquire calls and rebuilt only when the payload size
            // changed; its Bytes pointer is replaced later by the mapped view.
            if (m_sharedData == null || m_sharedData.Size != _sharedDataSize + 12)
            {
                // the protocol is
                // 4 byte: id of data record
                // 4 byte: remaining transfer part, or 0xFFFFFFFF to signalize that the remote party wishes to receive data from the local instance
                // 4 byte: total size of record data in this data part
                // xyz:    data
                m_sharedData = new ByteBuffer(_sharedDataSize + 12, null);
            }

            // IMPORTANT: the following allocated memory must be released in all cases!!
            IntPtr securityAttributesPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(securityAttributes));
            // CreateMutex takes the attributes as a pointer, while the semaphore, events and file
            // mapping take them by ref, so both forms are kept until the end of acquire.
            Marshal.StructureToPtr(securityAttributes, securityAttributesPtr, false);

            // Each handle is created only while it is zero, so calling acquire again after a
            // partial failure fills in just the missing objects; release zeroes every handle
            // again.
            if (_channelMutex == IntPtr.Zero)
            {
                // Not initially owned, so neither side holds the channel until reserveChannel
                // waits on it.
                _channelMutex = Win32.CreateMutex(securityAttributesPtr, false,
                    string.Format("{0}_{1}", prefix_, "till_channel_mutex_asdifjh3i4jrhisudfhgbu"));
                if (_channelMutex == IntPtr.Zero)
                {
                    checkLastErrorAndNotify("chm");
                }
            }
            if (_connectionSemaphore == IntPtr.Zero)
            {
                // Initial and maximum counts are both 2: one slot for each side. While both sides
                // are connected the count is 0, which lets the watchdog read a free slot as a
                // departed peer.
                _connectionSemaphore = Win32.CreateSemaphore(ref securityAttributes,
                    2, 2, string.Format("{0}_{1}", prefix_, "till_connection_semaphore_asdfaskldfj3wejbjjijihj"));
                // Read right after the call so that no other API call overwrites the last error.
                int lastError = Marshal.GetLastWin32Error();
                switch (lastError)
                {
                    // With no error the code treats the semaphore as freshly created, so this
                    // instance is the server and takes its own slot with a zero timeout.
                    case 0:
                        if (_connectionSemaphore != IntPtr.Zero
                            && Win32.WaitForSingleObject(_connectionSemaphore, 0) == 0)
                        {
                            IsClient = false;
                        }
                        else
                        {
                            notifyErrorCreate("sem", 0);
                        }
                        break;
                    // 183 is ERROR_ALREADY_EXISTS: another instance created the semaphore, so this
                    // one signs in as client. If both slots are already held, signIn fails and
                    // IsClient stays false.
                    case 183:
                        if (signIn())
                        {
                            IsClient = true;
                        }
                        else
                        {
                            notifyErrorOpen("sem", 183);
                        }
                        break;
                    // 5 is the Win32 access-denied code, which the code reports through its own
                    // message.
                    case 5:
                        notifyErrorAccessDenied("sem", 5);
                        break;
                    default:
                        notifyError("sem", lastError);
                        break;
                }
            }



            //////////////
            if (_fileMappingMutex == IntPtr.Zero)
            {
                // Guards the 12-byte header and the data area: readPart and writePart take it
                // together with their event before touching the segment.
                _fileMappingMutex = Win32.CreateMutex(securityAttributesPtr, false,
                    string.Format("{0}_{1}", prefix_, "till_filemapping_mutex_asdfjwerthikashdfiuhuij"));
                if (_fileMappingMutex == IntPtr.Zero)
                {
                    checkLastErrorAndNotify("mut");
                }
            }
            if (_freeToUseEvent == IntPtr.Zero)
            {
                // Auto-reset and initially unsignaled. Each SetEvent lets exactly one waiter
                // through, either a writer in writePart or the server's watchdog, and the wait
                // consumes the signal.
                _freeToUseEvent = Win32.CreateEvent(ref securityAttributes, false, false,
                    string.Format("{0}_{1}", prefix_, "till_free_to_use_event_asdfasdklfjqwkejhrkj"));
                if (_freeToUseEvent == IntPtr.Zero)
                {
                    checkLastErrorAndNotify("evf");
                }
            }


            // The two names are assigned crosswise: the client writes on event 1 and reads on
            // event 2, and the server does the opposite. Each side's _dataWrittenEvent is
            // therefore the other side's _dataFromPeerAvailableEvent.
            string sendEventName = string.Format("{0}_{1}", prefix_, "till_event_1_asdasdfaskldfjbwjeuiefwef");
            string receiveEventName = string.Format("{0}_{1}", prefix_, "till_event_2_asdfvvvsadfasdfweddfqwert44");
            if (_dataWrittenEvent == IntPtr.Zero)
            {
                string evtName = IsClient ? sendEventName : receiveEventName;
                _dataWrittenEvent = Win32.CreateEvent(ref securityAttributes, false, false, evtName);
                if (_dataWrittenEvent == IntPtr.Zero)
                {
                    checkLastErrorAndNotify("evt");
                }
            }
            if (_dataFromPeerAvailableEvent == IntPtr.Zero)
            {
                string evtName = !IsClient ? sendEventName : receiveEventName;
                _dataFromPeerAvailableEvent = Win32.CreateEvent(ref securityAttributes, false, false, evtName);
                if (_dataFromPeerAvailableEvent == IntPtr.Zero)
                {
                    checkLastErrorAndNotify("evt");
                }
            }
            if (!_fileMappingCreated)
            {
                // A handle of -1 is INVALID_HANDLE_VALUE, so the mapping is backed by the paging
                // file rather than a disk file. Its size is the payload capacity plus the 12-byte
                // header.
                _fileMapping = Win32.CreateFileMapping(new IntPtr(-1), ref securityAttributes, Win32.FileMapProtection.
                    PageReadWrite, 0, (uint)m_sharedData.Size, string.Format("{0}_{1}", prefix_, "map1"));
                if (_fileMapping == IntPtr.Zero)
                {
                    checkLastErrorAndNotify("mem");
                }
                if (_fileMapping != IntPtr.Zero)
                {
                    // Offset 0 and length 0 map the whole mapping.
                    IntPtr map = Win32.MapViewOfFile(_fileMapping, Win32.FileMapAccess.FileMapWrite | Win32.FileMapAccess.FileMapRead,
                        0, 0, 0);
                    m_sharedData.Bytes = (byte*)map.ToPointer();
                    if (m_sharedData.Bytes == null)
                    {
                        checkLastErrorAndNotify("mem");
                        // When mapping the view fails, the mapping handle is closed again so that
                        // a later acquire retries the whole segment.
                        closeHandle(ref _fileMapping);
                    }
                    else
                    {
                        _fileMappingCreated = true;
                    }
                }
            }


            // Both CoTaskMem blocks are freed on every path past their allocation, because acquire
            // has no return between the allocations and this point.
            Marshal.FreeCoTaskMem(securityAttributesPtr);
            Marshal.FreeCoTaskMem(lpsecurity);

            // Success hinges only on the mapped view; mutexes or events that failed earlier were
            // only reported and stay zero.
            IsInitialized = m_sharedData.Bytes != null;

            if (IsInitialized)
            {
                // A client only exists when a server already holds the semaphore, so it connects
                // immediately. A server starts the watchdog and waits for the client's free-to-use
                // signal.
                if (IsClient)
                {
                    peerConnected();
                }
                else
                {
                    startConnectionWatchdog();
                }
            }

            return IsInitialized;
        }

        private void checkLastErrorAndNotify(string msg)
        {
            // The last Win32 error is read immediately after the failed create call so that
            // nothing in between can overwrite it.
            int lastError = Marshal.GetLastWin32Error();
            notifyLastError(lastError, msg);
        }

        private void notifyLastError(int err, string msg)
        {
            // An error of 0 produces no event.
            if (err == 0)
            {
                //normal
            }
            else if (err == 5)
            {
                notifyErrorAccessDenied(msg, 5);
            }
            else
            {
                notifyError(msg, err);
            }
        }

        /// <summary>
        /// Takes one semaphore slot without waiting. The result is true only when the wait returns
        /// 0 (signaled), and it is also true when no semaphore handle exists at all.
        /// </summary>
        protected bool signIn()
        {
            if (_connectionSemaphore == IntPtr.Zero)
            {
                return true;
            }
            return Win32.WaitForSingleObject(_connectionSemaphore, 0) == 0;
        }

        protected void startConnectionWatchdog()
        {
            // Without a semaphore the watchdog could not detect departure, so it is never started.
            if (_connectionSemaphore == IntPtr.Zero)
            {
                return;
            }
            if (_connectionWatchdogWorker == null || _connectionWatchdogWorker.IsBusy)
            {
                return;
            }
            _connectionWatchdogWorker.RunWorkerAsync();
        }

       /// <summary>
       /// Runs a single watch cycle and then returns, and the completion handler turns that return
       /// into a state change. While connected, it polls the semaphore in 100 ms steps. A free slot
       /// means the peer signed out, so the slot is handed straight back and the worker ends. While
       /// not connected, it waits on the free-to-use event instead, and any result other than a
       /// timeout ends the worker.
       /// </summary>
       protected void ConnectionWatchdogWorkerDoWork(object sender, DoWorkEventArgs e)
{
    try
    {
        BackgroundWorker worker = (BackgroundWorker)sender;
        if (worker.CancellationPending)
        {
            return;
        }

        uint waitResult;
        do
        {
            if (_connectedToPeer)
            {
                waitResult = Win32.WaitForSingleObject(_connectionSemaphore, 100);
                // 258 is WAIT_TIMEOUT, so no slot is free yet; continue jumps to the cancellation
                // check of the do-while.
                if (waitResult == 258) continue;
                // The slot is released immediately, so that this side's own signOut in
                // disconnecting finds the count it expects.
                Win32.ReleaseSemaphore(_connectionSemaphore, 1, IntPtr.Zero);
                return;
            }
            else
            {
                // peer - local instance actully not connected
                // limit to 10 times a second, but wait at most 100ms
                if (258 != Win32.WaitForSingleObject(_freeToUseEvent, 100)) return;
            }
        } while (!worker.CancellationPending);
    }
    catch (Exception exc)
    {
        log.Error("*** Error: Exception: " + exc.Message + "\n" + exc.StackTrace);
    }
}

        /// <summary>
        /// Decides what the finished watch cycle meant. A connected side treats it as the peer
        /// leaving, and an unconnected side treats it as a peer arriving. Nothing happens after
        /// release, because release clears IsInitialized first.
        /// </summary>
        protected void ConnectionWatchdogWorkerStopped(object sender,
            RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Cancelled)
                {
                    // ok, nothing to do
                    return;
                }
                if (!IsInitialized)
                {
                    return;
                }
                if (_connectedToPeer)
                {
                    peerDisconnected();
                }
                else
                {
                    peerConnected();
                }
            }
            catch (Exception exc)
            {
                log.Error("*** Error: Exception: " + exc.Message + "\n" + exc.StackTrace);
            }
        }

        /// <summary>
        /// Can run from acquire on the client or from the watchdog completion handler on the
        /// server. In both cases it restarts the watchdog, which now watches the semaphore because
        /// _connectedToPeer is already true.
        /// </summary>
        protected void peerConnected() // the other module connected to the shared memory
        {
            _connectedToPeer = true;
            if (_connectionSemaphore != IntPtr.Zero
                && _connectionWatchdogWorker != null && !_connectionWatchdogWorker.IsBusy)
            {
                _connectionWatchdogWorker.RunWorkerAsync();
            }
            // This signal serves two purposes: it wakes the server's waiting watchdog, and it
            // marks the segment free for the first writePart.
            Win32.SetEvent(_freeToUseEvent);
            Thread.Sleep(200);
            // The handling worker is started before the receive worker, so queued buffers always
            // have a consumer.
            if (IsInitialized && _handleReceivedDataWorker != null && !_handleReceivedDataWorker.IsBusy)
            {
                _handleReceivedDataWorker.RunWorkerAsync();
            }
            startReceiveWorker();
            // The host name is always the fixed string "localhost", because both peers share one
            // machine.
            raise_ConnectEvent("localhost");
        }

        protected void startReceiveWorker()
        {
            // Both conditions must hold; readPart's finally block also depends on _connectedToPeer
            // to hand the segment back to writers.
            if (!IsInitialized || !_connectedToPeer)
            {
                return;
            }
            if (_receiveWorker == null || _receiveWorker.IsBusy)
            {
                return;
            }
            _receiveWorker.RunWorkerAsync();
        }

        protected void peerDisconnected()
        {
            // disconnecting runs first, so its own "connection closed" event precedes the one
            // raised here.
            disconnecting();
            raise_DisconnectEvent("remote party disconnected");
        }

        /// <summary>
        /// Can be called by all peers, sets memory as unused IF the call does NOT
        /// come from a peer who has not connected yet.
        /// 
        /// Well, shared memory should not just be released. Instead this function should only 
        /// lead to releasing the own connection to the memory. Anyway, anytime 
        /// the (actually) communicating peer releases or terminates, every peer 
        /// will be told to terminate. So, the remaining question was how someone 
        /// can find out that another peer has terminated without being actually told 
        /// about it.
        /// </summary>
        protected void disconnecting()
        {
            // When there is no peer, disconnecting returns at once without signOut, so this
            // instance's semaphore slot stays taken until release closes the handle.
            if (!_connectedToPeer)
            {
                return;
            }
            _connectedToPeer = false;
            // Resetting the event blocks new writePart calls from this side until a peer connects
            // again.
            Win32.ResetEvent(_freeToUseEvent);
            if (_handleReceivedDataWorker != null && _handleReceivedDataWorker.IsBusy)
            {
                _handleReceivedDataWorker.CancelAsync();
            }
            if (_receiveWorker != null && _receiveWorker.IsBusy)
            {
                _receiveWorker.CancelAsync();
                // The receive loop checks cancellation only after read returns, and each readPart
                // wait lasts up to 1000 ms, so this sleep covers one full wait.
                Thread.Sleep(1000);
            }
            if (_connectionWatchdogWorker != null && _connectionWatchdogWorker.IsBusy)
            {
                _connectionWatchdogWorker.CancelAsync();
                // The watchdog's waits last 100 ms, so after this pause it has had one chance to
                // see the cancellation.
                Thread.Sleep(100); // wait until the connectionwatchdog has stopped
            }

            // Returning the slot raises the semaphore count, which the peer's watchdog takes as
            // this side leaving.
            signOut();
        }

        /// <summary>
        /// Releases the semaphore which manages the number of connected peers.
        /// 
        /// The semaphore has only one free slot. That way a peer is notified when the
        /// peering party closes but does not do shut down, for example when 
        /// debugging and not correctly terminating the application.
        /// </summary>
        /// <returns>true if the shared memory connection is released</returns>
        protected bool signOut()
        {
            if (_connectionSemaphore == IntPtr.Zero)
            {
                return false;
            }
            // Adds one to the count. If the count would exceed the maximum of 2, the Win32 call
            // fails and isOk is false.
            bool isOk = Win32.ReleaseSemaphore(_connectionSemaphore, 1, IntPtr.Zero);
            // The pause gives the peer's 100 ms watchdog poll time to see the free slot.
            Thread.Sleep(200);
            raise_DisconnectEvent("connection closed");

            return isOk;
        }

        #endregion // Connection state management and watchdog


        #region Send/Receive worker & Send/Receive logic

        /// <summary>
        /// Polls read in a loop and hands each complete buffer to the handling worker through the
        /// queue. Pulse wakes a handler blocked in Monitor.Wait. Cancellation is noticed only
        /// between reads, so stopping can take up to about one readPart timeout.
        /// </summary>
        protected void receiveWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                BackgroundWorker worker = (BackgroundWorker)sender;
                if (worker.CancellationPending)
                {
                    return;
                }
                while (true)
                {
                    // read returns null when no part arrived within its one-second wait, so the
                    // loop simply polls again.
                    ByteBuffer buffer = read();
                    if (buffer != null)
                    {
                        lock (_receivedDataQueue)
                        {
                            _receivedDataQueue.Enqueue(buffer);
                            Monitor.Pulse(_receivedDataQueue);
                        }
                    }
                    if (worker.CancellationPending) break;
                }
            }
            catch (Exception exc)
            {
                log.Error("*** Error: Exception: " + exc.Message + "\n" + exc.StackTrace);
            }
        }

        /// <summary>
        /// Calls readPart until it reports zero remaining parts and accumulates into one buffer
        /// through offset. A timeout in the middle of a message also ends the loop, and the partial
        /// buffer is then reported through the size check and still returned.
        /// </summary>
        public ByteBuffer read()
        {
            if (!IsInitialized)
            {
                return null;
            }

            ByteBuffer buffer = null;
            int offset = 0;
            int number;
            do
            {
                number = readPart(ref buffer, ref offset);
            } while (number > 0); // swallow all parts

            if (buffer != null)
            {
                // Example: a 12,000,000-byte message arrives in parts of 5,242,880, 5,242,880 and
                // 1,514,240 bytes; after the third part offset reaches 12,000,000, so no error is
                // raised.
                if (offset != buffer.Size)
                {
                    raise_ErrorOccurredEvent("Error on reading parts of the transfered data.");
                }
            }
            return buffer;
        }

        /// <summary>
        /// Reads one part and returns its remaining-parts count, or 0 on timeout or any rejected
        /// header, which ends the loop in read. The first part allocates targetBuffer from the
        /// header's size field, which the sender fills with the whole message size. Later parts
        /// carry their own length there.
        /// </summary>
        protected int readPart(ref ByteBuffer targetBuffer, ref int offset)
        {

            int read = 0;

            // wait at most 1 second
            uint waitEventResult =
                Win32.WaitForMultipleObjects(2, new IntPtr[] { _fileMappingMutex, _dataFromPeerAvailableEvent },
                true, 1000);
            // With bWaitAll true, 0 means the mutex is owned and the auto-reset data event has
            // been consumed. A timeout or any other result leaves nothing owned, so returning
            // before the try block is required.
            switch (waitEventResult)
            {
                case 0:
                    break;
                default:
                    return 0;
            }
            
            try
            {
                // The header is three ints: part id, remaining parts, then the size field.
                int* pDataInfo = (int*)(m_sharedData.Bytes);
                int dataId = *pDataInfo;
                int remainingParts = *(pDataInfo + 1);
                int totalDataSize = *(pDataInfo + 2);

                // The early returns inside the try block still run the finally, which releases the
                // mutex and hands the segment back.
                if (totalDataSize < 0 || remainingParts < 0)
                {
                    raise_ErrorOccurredEvent("Error on reading parts of the transfered data.");
                    return read;
                }

                if (targetBuffer == null)
                {
                    targetBuffer = new ByteBuffer(totalDataSize);
                }

                // A gap in the ids is only reported; _lastReceivedPartId then resynchronizes to
                // the id received.
                if (_lastReceivedPartId + 1 != dataId)
                {
                    raise_ErrorOccurredEvent("Warning: parts seems to be mixed up.");
                }
                _lastReceivedPartId = dataId;
                // Example with the default size and a 12,000,000-byte message: part 1 gives
                // min(12,000,000, min(12,000,000, 5,242,880)) = 5,242,880. The last part declares
                // 1,514,240 bytes, and its count is therefore 1,514,240.
                int count = Math.Min(targetBuffer.Size,
                    Math.Min(totalDataSize, _sharedDataSize));

                // A part is accepted only when its count equals a full segment or its whole
                // declared size; otherwise it is dropped and the read ends.
                if (count != _sharedDataSize && count != totalDataSize)
                {
                    return read;
                }

                // This bound keeps the copy inside targetBuffer, for example when a later part
                // would run past the size announced by the first part.
                if (offset < 0 || count > targetBuffer.Size - offset)
                {
                    raise_ErrorOccurredEvent("Error on reading parts of the transfered data.");
                    return read;
                }

                if (count > 0)
                {
                    IntPtr target = new IntPtr(targetBuffer.Bytes + offset);
                    // Data starts after the 12-byte header.
                    IntPtr source = new IntPtr(m_sharedData.Bytes + 12);
                    Win32.CopyMemory(target, source, (uint)count);
                }
                else
                {
                    raise_ErrorOccurredEvent("Received empty part???.");
                }
                offset += count;
                // The return value is the header's remaining-parts count, so the last part returns
                // 0 and ends the loop in read.
                read = remainingParts;
            }
            finally
            {
                Win32.ReleaseMutex(_fileMappingMutex);
                if (_connectedToPeer)
                {
                    // Signaling only while connected lets the peer's next writePart proceed. After
                    // disconnecting, writers to this side stay blocked.
                    Win32.SetEvent(_freeToUseEvent);
                }
            }

            return read;
        }
        protected void receiveWorker_Stopped(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Drains the queue on its own thread, so slow DataReceivedEvent handlers do not delay
        /// reading the segment. The Wait uses 100 ms slices so that cancellation is noticed while
        /// the queue is idle. Cancellation is checked before each dequeue, so buffers still queued
        /// at that point are not delivered.
        /// </summary>
        protected void handleReceivedDataWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                BackgroundWorker worker = (BackgroundWorker)sender;
                while (true)
                {
                    if (worker.CancellationPending)
                    {
                        break;
                    }

                    ByteBuffer buffer;

                    lock (_receivedDataQueue)
                    {
                        if (_receivedDataQueue.Count == 0)
                        {
                            do
                            {
                                Monitor.Wait(_receivedDataQueue, 100);
                            } while (_receivedDataQueue.Count == 0 && !worker.CancellationPending);
                        }
                        // The queue can still be empty here only when the wait loop ended because
                        // of cancellation.
                        if (_receivedDataQueue.Count == 0)
                        {
                            break;
                        }

                        buffer = _receivedDataQueue.Dequeue();
                    }

                    if (buffer == null)
                    {
                        raise_ErrorOccurredEvent("Internal error occurred: receiving queue is empty");
                        continue;
                    }

                    try
                    {
                        // The event is raised outside the lock, so the receive worker can enqueue
                        // while a handler runs.
                        raise_DataReceivedEvent(buffer);
                    }
                    catch (Exception exc)
                    {
                        // A failing handler becomes an ErrorOccurredEvent, and the loop continues
                        // with the next buffer.
                        raise_ErrorOccurredEvent("Internal error occurred while handling received data: " + exc);
                    }
                }
            }
            catch (Exception exc)
            {
                log.Error("*** Error: Exception: " + exc.Message + "\n" + exc.StackTrace);
            }
        }

        protected void handleReceivedDataWorker_Stopped(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        #endregion // Send/Receive worker & Send/Receive logic


        #region Instance logic and shared memory management
        /// <summary>
        /// Unmaps the view before closing the mapping handle, and closes every handle through
        /// closeHandle so that a later acquire recreates them all. Each closed handle is zeroed, so
        /// calling release twice does nothing the second time.
        /// </summary>
        public void release()
        {
            // Set before disconnecting, so the watchdog completion handler and the start helpers
            // stop at once.
            IsInitialized = false;
            disconnecting();
            if (m_sharedData != null && m_sharedData.Bytes != null)
            {
                IntPtr ptr = new IntPtr(m_sharedData.Bytes);
                Win32.UnmapViewOfFile(ptr);
                m_sharedData.Bytes = null;
            }
            closeHandle(ref _fileMapping);
            _fileMappingCreated = false;
            closeHandle(ref _fileMappingMutex);
            closeHandle(ref _channelMutex);
            closeHandle(ref _dataWrittenEvent);
            closeHandle(ref _dataFromPeerAvailableEvent);
            closeHandle(ref _freeToUseEvent);
            closeHandle(ref _connectionSemaphore);
        }

        /// <summary>
        /// Zeroing the handle through ref is what makes release repeatable and lets acquire's zero
        /// checks recreate the object.
        /// </summary>
        private static void closeHandle(ref IntPtr handle)
        {
            if (handle == IntPtr.Zero) return;
            Win32.CloseHandle(handle);
            handle = IntPtr.Zero;
        }

        /// <summary>
        /// Returns whether the caller is allowed to 
        /// access the share memory and can send data.
        /// Call releaseChannel when having finished sending data.
        /// 
        /// Note that receiving data does NOT require reserving the channel
        /// explicitely.
        /// </summary>
        public bool reserveChannel()
        {
            // Waits up to 5000 ms and returns true only when the wait returns 0. A Win32 mutex is
            // owned by a thread, so releaseChannel must be called on the same thread. write does
            // not reserve the channel itself.
            return Win32.WaitForSingleObject(_channelMutex, 5000) == 0;
        }

        /// <summary>
        /// Releases the channel after having send its data.
        /// </summary>
        /// <returns>true on success</returns>
        public bool releaseChannel()
        {
            // Fails when the calling thread does not own the mutex.
            return Win32.ReleaseMutex(_channelMutex);
        }


        #endregion // Instance logic

        #region Protected worker methods


        protected void startHandleReceivedDataWorker()
        {
            if (!IsInitialized) return;
            if (_handleReceivedDataWorker == null || _handleReceivedDataWorker.IsBusy)
            {
                return;
            }
            _handleReceivedDataWorker.RunWorkerAsync();
        }

        protected void stopConnectionWatchdog()
        {
            if (_connectionWatchdogWorker == null || !_connectionWatchdogWorker.IsBusy)
            {
                return;
            }
            _connectionWatchdogWorker.CancelAsync();
            // The pause matches the watchdog's 100 ms poll interval, as in disconnecting.
            Thread.Sleep(100); // very short sleep
        }

        protected void stopHandleReceivedDataWorker()
        {
            if (_handleReceivedDataWorker == null || !_handleReceivedDataWorker.IsBusy)
            {
                return;
            }
            _handleReceivedDataWorker.CancelAsync();
        }

        protected void stopReceiveWorker()
        {
            if (_receiveWorker == null || !_receiveWorker.IsBusy)
            {
                return;
            }
            _receiveWorker.CancelAsync();
            // One second matches readPart's longest wait, as in disconnecting.
            Thread.Sleep(1000);
        }

        #endregion // Protected Worker Methods

        #region Send methods

        /// <summary>
        /// Splits buffer into parts of at most _sharedDataSize bytes and counts remainingParts down
        /// to 0 on the last part. Example: a 12,000,000-byte buffer gives 12,000,000 / 5,242,880 =
        /// 2 with a remainder, so the parts go out with counts 2, 1 and 0. A 0-byte buffer gives
        /// -1, writes nothing and returns true.
        /// </summary>
        protected bool write(ByteBuffer buffer)
        {
            if (!IsInitialized)
            {
                return false;
            }
            int written = 0;
            int writtenInPart;

            int remainingData = buffer.Size;
            int remainingParts = remainingData / _sharedDataSize;

            // When the size is an exact multiple, the last full part is the final one. For
            // example, exactly 5,242,880 bytes gives 1 and then 0, which makes a single part.
            if (remainingData % _sharedDataSize == 0)
            {
                remainingParts--;
            }
            while (remainingData > 0)
            {
                int toWrite = Math.Min(remainingData, _sharedDataSize);
                // Only the first part of a multi-part message passes the full buffer size.
                // writePart copies at most one segment from it but writes the full size into the
                // header, which readPart uses to allocate the target buffer.
                int count = written == 0 && remainingParts != 0 ?
                    buffer.Size : toWrite;
                writtenInPart = writePart(buffer.Bytes + written, count, remainingParts);
                // A part ends the send when its wait failed (0) or when it copied less than
                // expected. The remaining parts are not sent, and the return value becomes false.
                if (writtenInPart == 0 || toWrite != writtenInPart)
                {
                    // abort
                    break;
                }
                written += writtenInPart;
                remainingData -= writtenInPart;
                --remainingParts;
            }
            if (written > 0)
            {
                raise_DataSentEvent(written);
            }
            return written == buffer.Size;
        }

        /// <summary>
        /// Concatenates header and payload into one buffer and sends it as one message. The header
        /// must contain at least one byte, because fixed takes the address of element 0. The
        /// payload may be empty, and then only the header is sent. Example: a 4-byte header and a
        /// 10-byte payload give a 14-byte buffer with the payload at offset 4.
        /// </summary>
        public bool write(byte[] header, byte[] payload)
        {
            if (header == null)
            {
                return false;
            }
            int headerLen = header.Length;
            if (headerLen == 0)
            {
                return false;
            } 
            if (payload == null)
            {
                return false;
            }
            // The buffer is disposed only after write returns, which is possible because writePart
            // has already copied every part into the segment by then.
            using (ByteBuffer buffer = new ByteBuffer(payload.Length + headerLen))
            {
                fixed (byte* pHeader = &header[0])
                {
                    IntPtr targetHeader = new IntPtr(buffer.Bytes);
                    IntPtr sourceHeader = new IntPtr(pHeader);
                    Win32.CopyMemory(targetHeader, sourceHeader, (uint)header.Length);
                }
                if (payload.Length > 0)
                {
                    fixed (byte* pData = &payload[0])
                    {
                        IntPtr targetContent = new IntPtr(buffer.Bytes + header.Length);
                        IntPtr sourceContent = new IntPtr(pData);
                        Win32.CopyMemory(targetContent, sourceContent, (uint)payload.Length);
                    }
                }
                return write(buffer);
            }
        }
        
        /// <summary>
        /// Writes one part. It waits up to 5 seconds for the mutex and the free-to-use event
        /// together, fills the header and copies the data, then signals the peer's data event. It
        /// returns the number of bytes copied, or 0 when the wait fails.
        /// </summary>
        protected int writePart(byte* sourcedata, int bytecount, int remainingParts)
        {
            // The capacity is the mapped segment minus its header, which equals _sharedDataSize
            // after acquire.
            int written = bytecount < m_sharedData.Size-12 ? bytecount : m_sharedData.Size-12;
            // Only the final part can carry more data than fits; the excess is not sent, and write
            // then sees a short count and returns false.
            if (remainingParts == 0 && written != bytecount)
            {
                raise_ErrorOccurredEvent("Warning - data to send is larger than shared memory segment");
            }

            // wait at most 5 seconds
            uint waitEventResult =
                Win32.WaitForMultipleObjects(2, new IntPtr[] { _fileMappingMutex, _freeToUseEvent },
                true, 5000);
            // 0 means both objects were acquired, the mutex owned and the auto-reset event
            // consumed. Any other result returns before the try block, so neither is released or
            // signaled.
            switch (waitEventResult)
            {
                case 0:
                    break;
                default:
                    return 0;
            }

            try
            {
                // In a multi-part message the size field carries bytecount: the whole message size
                // for the first part and a full segment for middle parts. The last part stores the
                // bytes actually copied.
                int sentBytes = remainingParts > 0 ? bytecount : written;

                int* pDataId = (int*)(m_sharedData.Bytes);
                int* pNumberParts = pDataId + 1;
                int* pSize = pNumberParts + 1;

                *pDataId = _sendPartIdCounter;
                *pNumberParts = remainingParts;
                *pSize = sentBytes;

                // Incremented once per part, matching the receiver's check that each id follows
                // the previous one.
                ++_sendPartIdCounter;

                if (sentBytes > 0)
                {
                    IntPtr target = new IntPtr(m_sharedData.Bytes + 12);
                    IntPtr source = new IntPtr(sourcedata);

                    Win32.CopyMemory(target, source, (uint)written);
                }
            }
            finally
            {
                Win32.ReleaseMutex(_fileMappingMutex);
                // This signals the event the peer waits on in readPart, even when copying failed,
                // so the peer reads whatever header is present.
                Win32.SetEvent(_dataWrittenEvent);
            }
            return written;
        }
        #endregion

        #region Data for shared memory connection

        /// <summary>
        /// Prepended to every kernel object name, so only instances with the same prefix share
        /// objects.
        /// </summary>
        private string prefix_;

        private readonly BackgroundWorker _connectionWatchdogWorker;
        private readonly BackgroundWorker _handleReceivedDataWorker;
        /// <summary>
        /// Reads parts on its own thread; disconnecting and stopReceiveWorker cancel it, and
        /// peerConnected starts it.
        /// </summary>
        private readonly BackgroundWorker _receiveWorker;
        /// <summary>
        /// Shared between the receive worker and the handling worker; it is also the lock object
        /// for Monitor.Wait and Monitor.Pulse.
        /// </summary>
        private readonly Queue<ByteBuffer> _receivedDataQueue;
        /// <summary>
        /// Its Bytes pointer is the mapped view while initialized and null after release; Size
        /// includes the 12-byte header.
        /// </summary>
        private ByteBuffer m_sharedData;
        private bool _connectedToPeer;
        /// <summary>
        /// Tracks whether the mapping and view exist, so acquire does not map a second view over a
        /// live one.
        /// </summary>
        private bool _fileMappingCreated;
        private IntPtr _channelMutex;
        private IntPtr _connectionSemaphore;
        private IntPtr _dataFromPeerAvailableEvent;
        private IntPtr _dataWrittenEvent;
        private IntPtr _fileMapping;
        private IntPtr _fileMappingMutex;
        private IntPtr _freeToUseEvent;
        /// <summary>
        /// Holds the id of the last part read; it starts at -1 so the first expected id is 0.
        /// </summary>
        private int _lastReceivedPartId;
        private int _sendPartIdCounter;
        /// <summary>
        /// Payload bytes per part, excluding the 12-byte header; the sender splits by this value
        /// and readPart clamps by it.
        /// </summary>
        private int _sharedDataSize;

        #endregion
    }
}
