// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: a menu entry the user's roles grant ("0" is the root parent).
namespace Quantum.FrameWorkCore.CommonModels
{
    public class MenuRole
    {
        public string MenuID { get; set; }
        public string ParentID { get; set; }
        public string MenuName { get; set; }
        public string DefaultUrl { get; set; }
        public string SysID { get; set; }
    }
}
