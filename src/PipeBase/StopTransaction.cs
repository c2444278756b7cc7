using System;

namespace TELVEVIO.CCW.PipeBase
{
    /// <summary>
    /// Stop the server's pipe loop after this message
    /// </summary>
    [Serializable]
    public class StopTransaction : PipeTransaction
    {
        protected override void ExecuteTransaction(IPipeServer server)
        {
            // The clients shown disconnect first, then send this, then join the loop thread.
            server.Stop();
        }
    }
}
