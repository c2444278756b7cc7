/*
 * Asks the server, on the pipe thread, to close its connection; nothing but the base results comes
 * back.
 */
using System;

namespace TELVEVIO.CCW.PipeBase
{
    /// <summary>
    /// Close the server's connection
    /// </summary>
    [Serializable]
    public class DisconnectTransaction : PipeTransaction
    {
        protected override void ExecuteTransaction(IPipeServer server)
        {
            server.Disconnect();
        }
    }
}
