// Stand-in for TELVEVIO.UDC's StatusConnection: the state of a comm connection
namespace TELVEVIO.UDC.Comm
{
    public enum StatusConnection
    {
        STATUS_CONNECTION_DISCONNECTED,
        STATUS_CONNECTION_CONNECTED
    }
}
