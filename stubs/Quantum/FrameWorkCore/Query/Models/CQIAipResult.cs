// Stand-in for the maker's framework (Quantum.FrameWorkCore.Query.Models), which can't be had: the acknowledgement sent back for an inspection-release callback.
namespace Quantum.FrameWorkCore.Query.Models
{
    public class CQIAipResult
    {
        public string transNo { get; set; }
        public string apprType { get; set; }
        public string recvTime { get; set; }
        public string rtnCode { get; set; }
        public string rtnDesc { get; set; }
        public string spt1 { get; set; }
        public string spt2 { get; set; }
        public string spt3 { get; set; }
    }
}
