/*
 * Exercises the shared library used by the service and the application. It covers a request with
 * response over a named pipe, a one-way message, the "Type: Data" message format and the event log
 * writer. Each test gets a fresh event log folder, and each pipe test uses a pipe name of its own.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrivacyWall.Common;
using Xunit;

namespace Tests
{
    public class PrivacyWallCommonTests
    {
        public PrivacyWallCommonTests()
        {
            TestEnvironment.UseNewEventLog();
        }

        [Fact]
        public async Task SendMessageWithResponse_GetsTheListenersResponse_ThenNoListenerAfterStopListening()
        {
            const string pipeName = "RequestAndResponseTest";
            var listener = new NamedPipeService(pipeName);
            // The reply carries the received length, so "OK: 100000" proves the whole message
            // crossed the pipe.
            listener.StartListenWithResponse(message => string.Format("{0}: {1}", Constants.SuccessResponse, message.Length));
            var sender = new NamedPipeService(pipeName);
            Exception thrown = null;
            sender.ExceptionThrown += (s, e) => thrown = e.Exception;

            // A listener that died leaves the sender waiting for ever: the test waits 10 s
            var response = Task.Run(() => sender.SendMessageWithResponse(new string('x', 100000)));
            // If no response arrives within 10 seconds, WhenAny returns the delay task and Same
            // fails instead of the test hanging.
            Assert.Same(response, await Task.WhenAny(response, Task.Delay(10000)));
            Assert.Equal("OK: 100000", await response);
            Assert.Null(thrown);

            // Lets the listener wait for its next connection, which StopListening ends
            Thread.Sleep(200);
            listener.StopListening();
            // Gives the listener time to stop before the next send.
            Thread.Sleep(200);

            // With no listener the send returns null and reports a TimeoutException through
            // ExceptionThrown instead of throwing.
            Assert.Null(sender.SendMessageWithResponse("Hello"));
            Assert.IsType<TimeoutException>(thrown);
        }

        [Fact]
        public void SendMessage_ReachesStartListensHandler()
        {
            const string pipeName = "OneWayTest";
            var received = new ManualResetEvent(false);
            string receivedMessage = null;
            var listener = new NamedPipeService(pipeName);
            listener.StartListen(message =>
            {
                receivedMessage = message;
                received.Set();
            }, Encoding.UTF8);

            // A second instance with the same pipe name sends. The one-way call waits for no
            // reply.
            new NamedPipeService(pipeName).SendMessage("Quit: now", Encoding.UTF8);

            // The handler runs on the listener's side, so the test waits up to 5 seconds for its
            // signal.
            Assert.True(received.WaitOne(5000));
            Assert.Equal("Quit: now", receivedMessage);
            listener.StopListening();
        }

        [Fact]
        public void NamedPipeMessage_ParsesAndFormatsTypeAndData()
        {
            var plain = new NamedPipeMessage("Quit");
            Assert.Equal("Quit", plain.Type);
            Assert.False(plain.HasData);
            Assert.Equal("Quit", plain.ToString());

            // Only the first ": " splits type from data; later colons stay in Data.
            var withData = new NamedPipeMessage("Error: file: not found");
            Assert.Equal("Error", withData.Type);
            Assert.Equal("file: not found", withData.Data);
            Assert.Equal("Error: file: not found", withData.ToString());

            Assert.Equal("OK: done", new NamedPipeMessage("OK", "done").ToString());
        }

        [Fact]
        public void EventLogger_WritesErrorAndInfoEntries()
        {
            EventLogger.Error(new Exception("disk full"), "Update failed");
            EventLogger.Info("Update found");

            // Each entry begins with the source name, then the caller's text and the exception
            // message on following lines, joined by CRLF.
            Assert.True(TestEnvironment.HasEntry(EventLogEntryType.Error, "PrivacyWall.Common\r\nUpdate failed\r\ndisk full"));
            Assert.True(TestEnvironment.HasEntry(EventLogEntryType.Information, "PrivacyWall.Common\r\nUpdate found"));
        }
    }
}
