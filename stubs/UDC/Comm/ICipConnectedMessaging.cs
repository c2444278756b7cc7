// Stand-in for TELVEVIO.UDC's ICipConnectedMessaging: a CIP connection and its messages
using System;
using System.Threading.Tasks;
using TELVEVIO.UDC.Utilities.Message;

namespace TELVEVIO.UDC.Comm
{
    public interface ICipConnectedMessaging
    {
        bool IsCipConnected { get; }

        Task<Response<ConnectionStatus>> ConnectAsync(byte[] ioi, int messageTimeout, int inactivityTimeout, int passThroughTimeout, int connectionSerialNumber, Action<Response<ConnectionStatus>> statusCallback);

        Task DisconnectAsync();

        /// <summary>The response's Status is the CIP general status, its Data the reply data</summary>
        Task<Response<byte[]>> SendMessageAsync(byte service, byte[] ioi, byte[] data);
    }
}
