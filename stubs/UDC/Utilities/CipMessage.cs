// Stand-in for TELVEVIO.UDC's CipMessage: builds the IOI (path) of a CIP request
namespace TELVEVIO.UDC.Utilities
{
    public static class CipMessage
    {
        /// <summary>Logical segments: 0x20 class, then 0x24 instance when withInstance</summary>
        public static byte[] CreateIoi(int classId, int instanceId, bool withInstance)
        {
            return withInstance ? new byte[] { 0x20, (byte)classId, 0x24, (byte)instanceId } : new byte[] { 0x20, (byte)classId };
        }
    }
}
