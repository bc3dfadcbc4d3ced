// Stand-in for the maker's framework (Quantum.FrameWorkCore.RequestModels), which can't be had: the main records (ids of one field) a license check covers.
namespace Quantum.FrameWorkCore.RequestModels
{
    using global::System.Collections.Generic;

    public class LisenceMainData
    {
        public string TYPE { get; set; }
        public string FIELD { get; set; }
        public List<string> MAIN_IDS { get; set; }
    }
}
