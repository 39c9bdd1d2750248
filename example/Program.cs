/*
 * Main runs the same exchange over two transports and returns 0 only when both succeed, and 1
 * otherwise. For each pair, run subscribes printing handlers to both ends and opens them. It then
 * waits on countdown events that those handlers signal: first the two opens, then eight received
 * items at the second end, then that end's close. The first end only sends and the second only
 * receives, so only the second end's handlers count messages. The using blocks dispose both
 * connectors when run returns, whether it succeeded or timed out.
 */
using System;
using System.Threading;

namespace Till.Browser.Connector.Example
{
    /// <summary>
    /// Opens a pair of socket connectors on 127.0.0.1 (the descriptor's port, or the first argument)
    /// and a pair of shared-memory connectors, sends one message of each kind over each pair, prints
    /// what each end receives and closes both pairs.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each of the three waits in run may take this long, so a failing pair can take up to 30
        /// seconds before run reports it.
        /// </summary>
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(10);

        public static int Main(string[] args)
        {
            var socketDescriptor = new SocketConnectionDescriptor();
            // With an argument, one port serves for both listening and connecting; a non-numeric
            // argument makes int.Parse throw, which ends Main.
            if (args.Length > 0)
            {
                socketDescriptor.PortToConnect = int.Parse(args[0]);
                socketDescriptor.PortToListen = socketDescriptor.PortToConnect;
            }
            // run blocks until the pair has finished or timed out, so the socket pair is done
            // before the shared-memory pair starts.
            var socketsDone = run("socket", new SocketConnector("first", socketDescriptor), new SocketConnector("second", socketDescriptor));

            var sharedMemoryDescriptor = new SharedMemoryConnectionDescriptor();
            // Both ends are given the same name, so they meet on one channel.
            var sharedMemoryDone = run("shared memory", new SharedMemoryConnector("example", sharedMemoryDescriptor), new SharedMemoryConnector("example", sharedMemoryDescriptor));

            // Both runs have already happened, so the shared-memory pair is tried even when the
            // socket pair failed.
            return socketsDone && sharedMemoryDone ? 0 : 1;
        }

        private static bool run(string link, Connector first, Connector second)
        {
            using (first)
            using (second)
            {
                // Both ends must open; then the second end must receive eight messages and the close.
                var opened = new CountdownEvent(2);
                // Eight is the number of message-handler calls that the sends below cause at the
                // second end: text, trigger, acknowledge, script, parameters, parameter request,
                // session created and session deleted. One missing item makes the wait time out,
                // and one extra would throw, because CountdownEvent.Signal throws once the count
                // is zero.
                var received = new CountdownEvent(8);
                var closed = new ManualResetEventSlim();
                subscribe(link + " first", first, opened, null);
                subscribe(link + " second", second, opened, received);
                // The close is judged at the second end, so closing the first end must reach its
                // peer.
                second.ConnectionClosedEvent += closed.Set;

                first.openConnection();
                second.openConnection();
                // On a timeout only the first end's status text is printed; both ends are still
                // disposed.
                if (!opened.Wait(timeout))
                {
                    Console.WriteLine("{0}: the pair did not connect ({1})", link, first.getConnectionStatus().getStatusText());
                    return false;
                }

                first.sendTextMessage("Hello, second end");
                first.sendTrigger("start");
                first.sendAcknowledge("ok");
                first.sendScript("print('\u00e4\u00f6\u00fc')");
                first.sendParameters(new DeviceParameterData("exposure=20ms"));
                first.requestParameters();
                // Creating and deleting the session each produce one event at the second end, and
                // both count among the eight.
                var session = first.createSession();
                first.deleteSession(session);

                // Waiting for every message before closing keeps the close from cutting off
                // messages still in transit.
                var allReceived = received.Wait(timeout);
                first.closeConnection();
                var allClosed = closed.Wait(timeout);
                Console.WriteLine("{0}: {1}", link, allReceived && allClosed ? "done" : "messages or the close were lost");
                return allReceived && allClosed;
            }
        }

        private static void subscribe(string end, Connector connector, CountdownEvent opened, CountdownEvent received)
        {
            // Every line is labelled with transport and side, for example "socket second received
            // trigger 'start' (session none)", which is the form that ExampleTests searches for.
            Action<string> print = text => Console.WriteLine("{0} received {1}", end, text);
            Action<string, ConnectionSession, string> message = (kind, session, text) =>
            {
                print(string.Format("{0} '{1}' (session {2})", kind, text, session?.ToString() ?? "none"));
                // received is null for the first end, so that end's messages are printed but not
                // counted.
                received?.Signal();
            };
            connector.ConnectionOpenedEvent += () =>
            {
                print("connection opened: " + connector.getConnectionStatus().getStatusText());
                opened.Signal();
            };
            connector.ConnectionClosedEvent += () => print("connection closed");
            connector.ErrorOccurredEvent += error => print("error: " + error);
            connector.ReceivedTextMessageEvent += (session, text) => message("text message", session, text);
            connector.ReceivedTriggerEvent += (session, text) => message("trigger", session, text);
            connector.ReceivedAcknowledgeEvent += (session, text) => message("acknowledge", session, text);
            connector.ReceivedScriptEvent += (session, text) => message("script", session, text);
            connector.ReceivedParametersEvent += (session, parameters) => message("parameters", session, parameters.getParameterDescription());
            connector.ReceivedParameterRequestEvent += session => message("parameter request", session, "");
            connector.SessionCreatedEvent += session => message("session created", session, "");
            connector.SessionDeletedEvent += session => message("session deleted", session, "");
        }
    }
}
