using System;

namespace TELVEVIO.CCW.PipeBase
{
    /// <summary>
    /// Connect the server to the controller at a CIP path through an RSLinx edition
    /// </summary>
    [Serializable]
    public class SetPathAndConnectTransaction : PipeTransaction
    {
        public string CipPath { get; private set; }
        public string RSLinxEdition { get; private set; }
        public bool Connected { get; private set; }

        public SetPathAndConnectTransaction(string cipPath, string rslinxEdition)
        {
            CipPath = cipPath;
            RSLinxEdition = rslinxEdition;
        }

        protected override void ExecuteTransaction(IPipeServer server)
        {
            // False both for an unknown edition, which adds error 1 (per the tests), and for an
            // empty path, which adds no error object.
            Connected = server.SetPathAndConnect(CipPath, RSLinxEdition);
        }
    }
}
