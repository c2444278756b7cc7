// Stand-in for the controller behind a connection: it answers each request from its Identity object (class 1, instance 1)
using System.Linq;
using System.Text;
using TELVEVIO.UDC.Utilities;
using TELVEVIO.UDC.Utilities.Message;

namespace TELVEVIO.UDC.Comm
{
    internal static class Controller
    {
        // Identity attributes 1 to 7: vendor, device type, product code, revision, status, serial number, product name
        private static readonly byte[][] identity_ =
        {
            new byte[] { 0x00, 0x00 },
            new byte[] { 0x0E, 0x00 },
            new byte[] { 0x01, 0x00 },
            new byte[] { 0x01, 0x01 },
            new byte[] { 0x00, 0x00 },
            new byte[] { 0x78, 0x56, 0x34, 0x12 },
            new byte[] { 10 }.Concat(Encoding.ASCII.GetBytes("Controller")).ToArray()
        };

        public static Response<byte[]> Answer(byte service, byte[] ioi, byte[] data)
        {
            if (!ioi.Take(4).SequenceEqual(CipMessage.CreateIoi(1, 1, true)))
                return Reply(0x05, null);   // path destination unknown
            int attribute = ioi.Length >= 6 && ioi[4] == 0x30 ? ioi[5] : 0;
            switch (service)
            {
                case 0x01:  // Get_Attributes_All
                    return Reply(0, identity_.SelectMany(a => a).ToArray());
                case 0x0E:  // Get_Attribute_Single
                    return attribute >= 1 && attribute <= identity_.Length ? Reply(0, identity_[attribute - 1]) : Reply(0x14, null);
                default:    // service not supported
                    return Reply(0x08, null);
            }
        }

        private static Response<byte[]> Reply(uint generalStatus, byte[] data)
        {
            return new Response<byte[]> { Status = generalStatus, Data = data ?? new byte[0] };
        }
    }
}
