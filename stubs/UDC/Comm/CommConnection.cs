// Stand-in for TELVEVIO.UDC's CommConnection: a connection through RSLinx to the stand-in controller, with no network
using System;
using System.Threading.Tasks;
using TELVEVIO.UDC.Utilities.Message;

namespace TELVEVIO.UDC.Comm
{
    public class CommConnection : ICipConnectedMessaging
    {
        private Action<Response<ConnectionStatus>> statusCallback_;

        public StatusConnection Status { get; private set; }
        public string ConnectionPath { get; private set; }
        public bool IsCipConnected { get; private set; }

        public Response Open(string path)
        {
            ConnectionPath = path;
            Status = StatusConnection.STATUS_CONNECTION_CONNECTED;
            return new Response();
        }

        public Task<Response<ConnectionStatus>> ConnectAsync(byte[] ioi, int messageTimeout, int inactivityTimeout, int passThroughTimeout, int connectionSerialNumber, Action<Response<ConnectionStatus>> statusCallback)
        {
            statusCallback_ = statusCallback;
            IsCipConnected = true;
            var established = new Response<ConnectionStatus> { Data = ConnectionStatus.Established };
            statusCallback_(established);
            return Task.FromResult(established);
        }

        public Task DisconnectAsync()
        {
            IsCipConnected = false;
            Status = StatusConnection.STATUS_CONNECTION_DISCONNECTED;
            if (statusCallback_ != null)
                statusCallback_(new Response<ConnectionStatus> { Data = ConnectionStatus.ClosedManually });
            return Task.FromResult(0);
        }

        public Task<Response<byte[]>> SendMessageAsync(byte service, byte[] ioi, byte[] data)
        {
            return Task.FromResult(Controller.Answer(service, ioi, data));
        }
    }
}
