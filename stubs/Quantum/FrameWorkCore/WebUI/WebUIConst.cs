// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI), which can't be had: flag values as stored.
namespace Quantum.FrameWorkCore.WebUI
{
    public static class WebUIConst
    {
        public static class YesOrNo
        {
            public const string YES = "Y";
            public const string NO = "N";
        }
    }
}
