// Stand-in for the maker's framework (Quantum.FrameWorkCore.FileEx), which can't be had: how an FTP server
// is reached. FtpServerIP may carry the port ("host:port"); else Port (21 by default) is used.
namespace Quantum.FrameWorkCore.FileEx
{
    public class FtpInfo
    {
        public string FtpServerIP { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; } = 21;
        public string FtpUserID { get; set; }
        public string UserName { get; set; }
        public string FtpPassword { get; set; }
        public string PassWord { get; set; }
        /// <summary>The folder on the server that paths are relative to.</summary>
        public string RootFoler { get; set; }
    }
}
