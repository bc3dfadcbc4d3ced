// Stand-in for the maker's framework (Quantum.FrameWorkCore.FastCode.Model), which can't be had: yes/no as stored.
namespace Quantum.FrameWorkCore.FastCode.Model
{
    public static class ConstString
    {
        public const string YES = "Y";
        public const string NO = "N";
    }
}
