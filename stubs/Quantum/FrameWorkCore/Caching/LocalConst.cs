// Stand-in for the maker's framework (Quantum.FrameWorkCore.Caching), which can't be had: the yes/no flags as stored.
namespace Quantum.FrameWorkCore.Caching
{
    public static class LocalConst
    {
        public const string Y = "Y";
        public const string N = "N";
    }
}
