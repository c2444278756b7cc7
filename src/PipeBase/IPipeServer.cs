using TELVEVIO.CCW.PipeServer;
using TELVEVIO.UDC.Comm;

namespace TELVEVIO.CCW.PipeBase
{
    /// <summary>
    /// The server as the transactions see it on the pipe thread
    /// </summary>
    public interface IPipeServer
    {
        /// <summary>
        /// CIPMessageTransaction casts this to ICipConnectedMessaging for its requests.
        /// </summary>
        CommConnection CommDriver { get; }
        KeepAlive KeepAlive { get; }
        bool IsConnected { get; }
        bool SetPathAndConnect(string cipPath, string rslinxEdition);
        void Disconnect();
        void Stop();
        void UpdateLastSent();
    }
}
