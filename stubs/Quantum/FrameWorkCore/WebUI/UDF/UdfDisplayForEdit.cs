// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.UDF), which can't be had: how a UDF
// property of a table is shown for editing (display type Number / Date / Dropdownlist and its source).
namespace Quantum.FrameWorkCore.WebUI.UDF
{
    public class UdfDisplayForEdit
    {
        public string PropName { get; set; }
        public string DisplayType { get; set; }
        public string DropdownlistSource { get; set; }
    }
}
