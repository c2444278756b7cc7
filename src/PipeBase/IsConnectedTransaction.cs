using System;

namespace TELVEVIO.CCW.PipeBase
{
    /// <summary>
    /// Poll whether the connection is valid, and the general status of its last keep alive
    /// </summary>
    [Serializable]
    public class IsConnectedTransaction : PipeTransaction
    {
        public bool IsConnected { get; private set; }

        protected override void ExecuteTransaction(IPipeServer server)
        {
            IsConnected = server.IsConnected;
            // This is the last keep alive's status; nothing is sent to the controller here.
            GeneralStatus = server.KeepAlive.GeneralStatus;
        }
    }
}
