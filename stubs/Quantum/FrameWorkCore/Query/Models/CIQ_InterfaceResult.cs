// Stand-in for the maker's framework (Quantum.FrameWorkCore.Query.Models), which can't be had: an inspection-release callback from customs.
namespace Quantum.FrameWorkCore.Query.Models
{
    public class CIQ_InterfaceResult
    {
        public string transNo { get; set; }
        public string apprType { get; set; }
        public string apprRtn { get; set; }
        public string apprAdvice { get; set; }
    }
}
