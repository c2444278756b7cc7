// Stand-in for TELVEVIO.UDC's messages: the connection status and the responses of a comm connection
namespace TELVEVIO.UDC.Utilities.Message
{
    public enum ConnectionStatus : uint
    {
        Established = 1,
        ClosedManually,
        ClosedWithError,
        CreationFailed,
        ClosedByTimeout
    }

    public class Response
    {
        /// <summary>0 on success, else the error or CIP general status</summary>
        public uint Status { get; set; }

        public bool IsSuccess()
        {
            return Status == 0;
        }

        public override string ToString()
        {
            return IsSuccess() ? "Success" : string.Format("Failed with status 0x{0:x2}", Status);
        }
    }

    public class Response<T> : Response
    {
        public T Data { get; set; }
    }
}
