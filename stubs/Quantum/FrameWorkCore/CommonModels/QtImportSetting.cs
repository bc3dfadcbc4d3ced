// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: one field of an import template.
namespace Quantum.FrameWorkCore.CommonModels
{
    public class QtImportSetting
    {
        public string ImportFieldID { get; set; }
        public string IsImport { get; set; }
    }
}
