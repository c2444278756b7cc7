/*
 * Tests the server end to end through its pipe. Each test gets a new Server with its loop on a
 * thread, because xUnit builds the class once per test. Dispose disconnects and stops the loop if
 * it still runs, then joins it and disposes the server. Every request goes through SendPipeMessage
 * with a 10 second wait. These tests run against the stub comm driver and controller, so
 * connecting needs no network.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TELVEVIO.CCW.CCWCommsExceptions;
using TELVEVIO.CCW.PipeBase;
using TELVEVIO.UDC.Utilities;
using Xunit;

namespace TELVEVIO.CCW.PipeServer.Tests
{
    /// <summary>
    /// The server's jobs through the pipe, its loop on a thread as a host runs it; one server at a time
    /// </summary>
    public class ServerTests : IDisposable
    {
        private const string CipPath = @"ETH-1\localhost\Backplane\0";

        /// <summary>
        /// Only one server can exist at a time (see SecondServerIsRefused), so this field's server
        /// must be disposed before the next test builds its own.
        /// </summary>
        private Server server_ = new Server();
        private Thread loop_;

        public ServerTests()
        {
            loop_ = new Thread(server_.ProcessPipeLoop);
            loop_.Start();
        }

        public void Dispose()
        {
            // After StopEndsTheLoop no loop is left to answer, so the cleanup messages are sent
            // only while it runs.
            if (loop_.IsAlive)
            {
                Send(new DisconnectTransaction());
                Send(new StopTransaction());
            }
            // Fails the test if the loop has not ended within 10 seconds.
            Assert.True(loop_.Join(10000));
            server_.Dispose();
        }

        private T Send<T>(T txn) where T : PipeTransaction
        {
            PipeTransaction message = txn;
            Server.SendPipeMessage(ref message, server_.ServerReadyEvent, 10000);
            return (T)message;
        }

        private void Connect()
        {
            Assert.True(Send(new SetPathAndConnectTransaction(CipPath, "RSLinx Classic")).Connected);
        }

        [Fact]
        public void SecondServerIsRefused()
        {
            // While server_ is alive, a second server throws NamedPipeException with HResult 3.
            Assert.Equal(3, Assert.Throws<NamedPipeException>(() => new Server()).HResult);
        }

        [Fact]
        public void ConnectsThroughThePipe()
        {
            Connect();
            Assert.True(Send(new IsConnectedTransaction()).IsConnected);
        }

        [Fact]
        public void WrongConnectInputsDoNotConnectAndTheServerGoesOn()
        {
            // An edition that is not in the browser list gives Connected false and a single error
            // object with code 1.
            var unknown = Send(new SetPathAndConnectTransaction(CipPath, "RSLinx Unknown"));
            Assert.False(unknown.Connected);
            Assert.Equal(1, unknown.ErrorObjects.Single().Code);

            // An empty path also fails to connect, but adds no error object.
            var emptyPath = Send(new SetPathAndConnectTransaction("", "RSLinx Classic"));
            Assert.False(emptyPath.Connected);
            Assert.Empty(emptyPath.ErrorObjects);
            Assert.False(Send(new IsConnectedTransaction()).IsConnected);
        }

        [Fact]
        public void CipMessageGetsGeneralStatusAndIdentity()
        {
            Connect();
            var reply = Send(CIPMessageTransaction.GeneralStatusTransaction);
            Assert.Empty(reply.ErrorObjects);
            Assert.Equal(0, reply.GeneralStatus);
            // Get_Attributes_All joins the identity attributes: 2+2+2+2+2+4 = 14 bytes, then the
            // length byte 10 at offset 14, so the name is the 10 bytes from offset 15.
            Assert.Equal("Controller", Encoding.ASCII.GetString(reply.ResponseData, 15, 10));
        }

        [Fact]
        public void CipMessageFailures()
        {
            // Before Connect the transaction stops early with error code 4.
            Assert.Equal(4, Send(CIPMessageTransaction.GeneralStatusTransaction).ErrorObjects.Single().Code);

            Connect();
            // A class 2 path is not the controller's Identity object, so it comes back as general
            // status 0x05 rather than as an error object.
            Assert.Equal(0x05, Send(new CIPMessageTransaction(0x01, CipMessage.CreateIoi(2, 1, true), new byte[0])).GeneralStatus);

            // The driver fails on a request with no IOI: an error object, and the server goes on
            Assert.Single(Send(new CIPMessageTransaction(0x01, null, new byte[0])).ErrorObjects);
            // The driver failure became an error object, and the connection is still up.
            Assert.True(Send(new IsConnectedTransaction()).IsConnected);
        }

        [Fact]
        public void DisconnectClosesTheConnection()
        {
            Connect();
            Send(new DisconnectTransaction());
            Assert.False(Send(new IsConnectedTransaction()).IsConnected);
        }

        [Fact]
        public void StopEndsTheLoop()
        {
            Send(new StopTransaction());
            Assert.True(loop_.Join(10000));
        }

        [Fact]
        public void KeepAliveSendsGeneralStatusOnceIdle()
        {
            Connect();
            // Setting -1 lets the wait pass only once the keep alive stores a new status of 0,
            // within 20 seconds.
            server_.KeepAlive.GeneralStatus = -1;
            Assert.True(SpinWait.SpinUntil(() => server_.KeepAlive.GeneralStatus == 0, 20000));
        }

        [Fact]
        public async Task BackToBackAndConcurrentMessagesAreServed()
        {
            Connect();
            for (int i = 0; i < 100; i++)
                Assert.Empty(Send(new IsConnectedTransaction()).ErrorObjects);

            // Four tasks of 25 CIP requests each share one pipe at once, and each request must get
            // general status 0.
            await Task.WhenAll(Enumerable.Range(0, 4).Select(t => Task.Run(() =>
            {
                for (int i = 0; i < 25; i++)
                    Assert.Equal(0, Send(CIPMessageTransaction.GeneralStatusTransaction).GeneralStatus);
            })));
        }
    }
}
