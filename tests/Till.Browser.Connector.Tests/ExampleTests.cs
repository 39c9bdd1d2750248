/*
 * Runs the example program on a free port, captures its console output, and checks the exit code
 * and one line from each pair. It is in the shared-memory tests' collection, so xUnit does not run
 * it in parallel with them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Till.Browser.Connector.Example;
using Xunit;

namespace Till.Browser.Connector.Tests
{
    [Collection(SharedMemoryConnectorTests.Collection)]
    public class ExampleTests
    {
        /// <summary>
        /// Main runs on the thread pool, as in the program itself.
        /// </summary>
        [Fact]
        public async Task example_printsWhatBothPairsReceivedAndExitsZero()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            // The port was free when it was chosen but is not reserved until Main uses it.
            var port = ConnectorPair.socketDescriptor().PortToListen;

            Assert.Equal(0, await Task.Run(() => Program.Main(new[] { port.ToString() })));

            var printed = output.ToString();
            Assert.Contains("socket second received parameters 'exposure=20ms' (session none)", printed);
            Assert.Contains("shared memory second received session deleted '' (session PROT:", printed);
            Assert.Contains("socket: done", printed);
            Assert.Contains("shared memory: done", printed);
        }
    }
}
