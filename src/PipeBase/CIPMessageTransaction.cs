using System;
using TELVEVIO.CCW.CCWCommsExceptions;
using TELVEVIO.UDC.Comm;
using TELVEVIO.UDC.Utilities;
using TELVEVIO.UDC.Utilities.Message;

namespace TELVEVIO.CCW.PipeBase
{
    /// <summary>
    /// One CIP request (service, IOI, data) sent over the server's connection; the response's general status and data come back
    /// </summary>
    [Serializable]
    public class CIPMessageTransaction : PipeTransaction
    {
        public byte Service { get; private set; }
        public byte[] Ioi { get; private set; }
        public byte[] RequestData { get; private set; }
        /// <summary>
        /// Stays null when the request is refused for having no connection, or when the driver
        /// fails.
        /// </summary>
        public byte[] ResponseData { get; private set; }

        public CIPMessageTransaction(byte service, byte[] ioi, byte[] requestData)
        {
            Service = service;
            Ioi = ioi;
            RequestData = requestData;
        }

        /// <summary>
        /// A new general status request: Get_Attributes_All to the Identity object
        /// </summary>
        public static CIPMessageTransaction GeneralStatusTransaction
        {
            // A new object on each get, so results from one send never show in another.
            get { return new CIPMessageTransaction(0x01, CipMessage.CreateIoi(1, 1, true), new byte[0]); }
        }

        protected override void ExecuteTransaction(IPipeServer server)
        {
            if (!server.IsConnected)
            {
                // Nothing is sent and GeneralStatus stays 0, so a client must check ErrorObjects
                // before trusting it.
                AddErrorObject(new CCWNamedPipeErrorObject(4, "No CIP connection"));
                return;
            }
            Response<byte[]> response;
            try
            {
                // GetResult blocks the pipe thread and rethrows the task's own exception. If the
                // driver is not ICipConnectedMessaging, the as cast gives null, and the
                // NullReferenceException ends up as an RSLinxException too.
                response = (server.CommDriver as ICipConnectedMessaging).SendMessageAsync(Service, Ioi, RequestData).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // A failure of the driver comes back to the client as an error object
                throw new RSLinxException(ex.HResult, ex, ex.Message);
            }
            // Runs only when the send has returned a response.
            server.UpdateLastSent();
            GeneralStatus = response.Status;
            ResponseData = response.Data;
        }
    }
}
