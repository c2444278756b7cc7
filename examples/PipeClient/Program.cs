/*
 * Runs the pipe server and a client in one process. The server's loop runs on its own thread, and
 * the main thread sends transactions to it through the pipe, each waiting up to 10 seconds on the
 * server's ready event. The order is connect, poll, a CIP general status request, disconnect and
 * stop. Stop must come last, because the loop thread ends after it and is joined before the using
 * block disposes the server.
 */
using System;
using System.Threading;
using TELVEVIO.CCW.PipeBase;
using TELVEVIO.CCW.PipeServer;

namespace TELVEVIO.CCW.PipeClient
{
    /// <summary>
    /// A client that drives the pipe server from the server's own process, as the workbench does when it hosts it
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Writes the server's trace to the console
        /// </summary>
        private class ConsoleTraceProvider : ITraceProvider
        {
            public void WriteInfo(string message)
            {
                Console.WriteLine("trace: {0}", message);
            }
        }

        /// <param name="args">the CIP path and the RSLinx edition</param>
        public static void Main(string[] args)
        {
            using (Server server = new Server())
            {
                server.TraceProvider = new ConsoleTraceProvider();
                Thread loop = new Thread(server.ProcessPipeLoop);
                loop.Start();

                // args must hold at least two entries, the CIP path and then the RSLinx edition.
                var connect = Send(server, new SetPathAndConnectTransaction(args[0], args[1]));
                Console.WriteLine(connect.Connected ? "connected" : "not connected");

                var poll = Send(server, new IsConnectedTransaction());
                Console.WriteLine("is connected: {0}, general status: {1}", poll.IsConnected, poll.GeneralStatus);

                var status = Send(server, CIPMessageTransaction.GeneralStatusTransaction);
                // Without a connection the transaction returns early with error code 4 and
                // ResponseData stays null, which BitConverter.ToString would reject with an
                // ArgumentNullException.
                if (status.ErrorObjects.Count == 0)
                    Console.WriteLine("general status: 0x{0:x2}, data: {1}", status.GeneralStatus, BitConverter.ToString(status.ResponseData));

                Send(server, new DisconnectTransaction());
                Console.WriteLine("disconnected");

                Send(server, new StopTransaction());
                // Waits for the loop to return after the stop, so the server is disposed only once
                // its loop is done.
                loop.Join();
                Console.WriteLine("stopped");
            }
        }

        /// <summary>
        /// SendPipeMessage takes the message by ref, so it may hand back the transaction the server
        /// returned; the cast gives the caller its own type again, and any error objects are
        /// printed first.
        /// </summary>
        private static T Send<T>(Server server, T txn) where T : PipeTransaction
        {
            PipeTransaction message = txn;
            Server.SendPipeMessage(ref message, server.ServerReadyEvent, 10000);
            foreach (CCWNamedPipeErrorObject error in message.ErrorObjects)
                Console.WriteLine("error {0}: {1}", error.Code, error.Message);
            return (T)message;
        }
    }
}
