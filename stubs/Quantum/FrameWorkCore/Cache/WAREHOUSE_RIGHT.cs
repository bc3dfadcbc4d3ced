// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache), which can't be had: a warehouse the user may work in.
namespace Quantum.FrameWorkCore.Cache
{
    public class WAREHOUSE_RIGHT
    {
        public string WH_GID { get; set; }
        public string WH_ID { get; set; }
        public string IS_AUTHORIZATION { get; set; }
        public string IS_DEFAULT { get; set; }
    }
}
