// Stand-in for TELVEVIO.UDC's CommBrowser: the RSLinx editions that a connection can be made through
using System.Collections.Generic;

namespace TELVEVIO.UDC.Comm
{
    public class CommBrowser
    {
        private string edition_;

        private CommBrowser(string edition)
        {
            edition_ = edition;
        }

        public static List<CommBrowser> GetBrowserList()
        {
            return new List<CommBrowser> { new CommBrowser("RSLinx Classic"), new CommBrowser("RSLinx Enterprise") };
        }

        public CommConnection CreateComm()
        {
            return new CommConnection();
        }

        public override string ToString()
        {
            return edition_;
        }
    }
}
