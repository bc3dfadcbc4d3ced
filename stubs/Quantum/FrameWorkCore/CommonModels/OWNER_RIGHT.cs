// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: an owner the user may work for.
namespace Quantum.FrameWorkCore.CommonModels
{
    public class OWNER_RIGHT
    {
        public string OWNER_GID { get; set; }
        public string OWNER_ID { get; set; }
        public string IS_AUTHORIZATION { get; set; }
        public string IS_DEFAULT { get; set; }
    }
}
