// Stand-in for the maker's framework (Quantum.FrameWorkCore.Utility), which can't be had: yes/no as stored.
namespace Quantum.FrameWorkCore.Utility
{
    public static class BoolString
    {
        public const string Y = "Y";
        public const string N = "N";
    }
}
